/*
 * Draws a radio-wave HUD widget, a PIT authorization line and a colored duty-status indicator with
 * GTA V native draw calls, and provides an in-game editor that moves and scales them. Other code
 * feeds in state through SetStatus, the pursuit methods, ShowDispatchReply and the public
 * IsTalking and IsProcessing flags. Update reads that state and decides what to draw, and it has
 * to run every game frame because native draws and control disables last only one frame. All state
 * lives in static fields, so the whole plugin shares one UI. While the editor is open, drags and
 * wheel steps write straight into Settings and are saved to the ini through SaveUiSettings,
 * throttled during drags and done in full when the editor closes.
 */
using Rage;
using Rage.Native;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace AIDispatch
{
    internal static class DispatchRadioUi
    {
        /// <summary>
        /// True while the editor is open. Update toggles it on the rising edge of the menu key.
        /// </summary>
        private static bool _menuOpen = false;
        /// <summary>
        /// Holds the menu key state from the previous frame, so a held key toggles the editor once
        /// rather than on every frame.
        /// </summary>
        private static bool _lastMenuKey = false;

        /// <summary>
        /// Set when a left press finds the cursor over the selected element's hit box, and cleared
        /// as soon as the button is up. While it is set, the element follows the mouse even after
        /// the cursor leaves the box.
        /// </summary>
        private static bool _dragging = false;

        /// <summary>
        /// Previous-frame key states used for edge detection in HandleEditorHotkeys. Each action
        /// fires only on the frame its key goes from up to down.
        /// </summary>
        private static bool _lastTabKey = false;
        private static bool _lastPageUpKey = false;
        private static bool _lastPageDownKey = false;
        private static bool _lastUpKey = false;
        private static bool _lastDownKey = false;
        private static bool _lastEnterKey = false;

        private static int _editorMode = 0; // 0 Radio, 1 Top Text, 2 PIT Text, 3 Bars, 4 Status, 5 Debug, 6 Widget
        /// <summary>
        /// Anchor minus mouse position, captured when the grab starts. It keeps the element at the
        /// same distance from the cursor instead of snapping the anchor onto the cursor.
        /// </summary>
        private static float _dragOffsetX = 0f;
        private static float _dragOffsetY = 0f;
        /// <summary>
        /// Time of the last throttled save. MinValue makes the first ThrottledSave call write at
        /// once.
        /// </summary>
        private static DateTime _lastSaveUtc = DateTime.MinValue;

        /// <summary>
        /// Written by other code. These flags drive widget visibility, the label text and the bar
        /// intensity, and talking takes priority over processing in each of those.
        /// </summary>
        public static bool IsTalking = false;
        public static bool IsProcessing = false;
        private static bool _pursuitActive = false;
        private static bool _pitAuthorized = false;
        /// <summary>
        /// SetStatus always stores this trimmed and lower-case, so the string comparisons in
        /// StatusTextForKind and DrawStatusWidget match.
        /// </summary>
        private static string _statusKind = "available";
        private static string _statusText = "10-8 AVAILABLE";
        /// <summary>
        /// End of the current dispatch-reply window. Update treats the reply as active while the
        /// current time is before this value.
        /// </summary>
        private static DateTime _replyUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Used only by DrawBars, which draws fresh jitter from it on every frame.
        /// </summary>
        private static Random _random = new Random();

        /// <summary>
        /// EndPursuitStatus leaves this set and only stamps the end time, so PursuitElapsedSeconds
        /// keeps counting from the last start after the pursuit ends.
        /// </summary>
        private static DateTime _pursuitStartedUtc = DateTime.MinValue;
        /// <summary>
        /// A non-MinValue end time keeps the PIT line visible for PitAutoHideAfterPursuitSeconds
        /// after a pursuit. MinValue means there is no lingering display.
        /// </summary>
        private static DateTime _pursuitEndedUtc = DateTime.MinValue;

        public static bool IsPursuitActive { get { return _pursuitActive; } }
        public static bool IsPitAuthorized { get { return _pitAuthorized; } }
        public static DateTime PursuitStartedUtc { get { return _pursuitStartedUtc; } }

        /// <summary>
        /// A blank kind becomes busy, and blank text falls back to the configured text for the
        /// kind. For example, SetStatus(" OnScene ", null) stores the kind onscene with
        /// Settings.StatusWidgetTextOnScene. Any exception is swallowed.
        /// </summary>
        public static void SetStatus(string kind, string text)
        {
            try
            {
                _statusKind = string.IsNullOrWhiteSpace(kind) ? "busy" : kind.Trim().ToLowerInvariant();
                _statusText = string.IsNullOrWhiteSpace(text) ? StatusTextForKind(_statusKind) : text.Trim();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a normalized kind to its configured label. Every unrecognized kind, busy included,
        /// gets the busy text.
        /// </summary>
        private static string StatusTextForKind(string kind)
        {
            if (kind == "available") return Settings.StatusWidgetTextAvailable;
            if (kind == "offduty") return Settings.StatusWidgetTextOffDuty;
            if (kind == "trafficstop") return Settings.StatusWidgetTextTrafficStop;
            if (kind == "onscene") return Settings.StatusWidgetTextOnScene;
            return Settings.StatusWidgetTextBusy;
        }

        /// <summary>
        /// Only the first call in a pursuit stamps the start time, so repeated calls keep the
        /// original start. Every call still clears the end time and the PIT authorization.
        /// </summary>
        public static void StartPursuitStatus()
        {
            if (!_pursuitActive) _pursuitStartedUtc = DateTime.UtcNow;
            _pursuitActive = true;
            _pursuitEndedUtc = DateTime.MinValue;
            _pitAuthorized = false;
        }

        /// <summary>
        /// The end time is stamped only when a pursuit was active, so a redundant call does not
        /// restart the PIT linger window.
        /// </summary>
        public static void EndPursuitStatus()
        {
            if (_pursuitActive) _pursuitEndedUtc = DateTime.UtcNow;
            _pursuitActive = false;
            _pitAuthorized = false;
        }

        /// <summary>
        /// Authorizing outside a pursuit starts one first. StartPursuitStatus resets authorization,
        /// which is why the assignment has to come after it.
        /// </summary>
        public static void SetPitAuthorized(bool authorized)
        {
            if (!_pursuitActive) StartPursuitStatus();
            _pitAuthorized = authorized;
        }

        /// <summary>
        /// Returns 0 before any pursuit has started. After that it returns seconds since the last
        /// recorded start, whether or not the pursuit is still active.
        /// </summary>
        public static double PursuitElapsedSeconds()
        {
            if (_pursuitStartedUtc == DateTime.MinValue) return 0.0;
            return (DateTime.UtcNow - _pursuitStartedUtc).TotalSeconds;
        }

        /// <summary>
        /// Opens a reply window of at least 250 ms, so a request for 100 becomes 250. A new call
        /// replaces the window rather than extending it. Calls are ignored while the radio wave is
        /// disabled.
        /// </summary>
        public static void ShowDispatchReply(int milliseconds)
        {
            if (!Settings.RadioWaveEnabled) return;
            int ms = milliseconds;
            if (ms < 250) ms = 250;
            _replyUntilUtc = DateTime.UtcNow.AddMilliseconds(ms);
        }

        /// <summary>
        /// Per frame, this toggles the editor, runs it, draws the status widget, expires the PIT
        /// linger window, and then draws either the full radio widget or only the PIT line. While
        /// RadioWaveEnabled is off, nothing is drawn (the status widget included) and the editor
        /// cannot open.
        /// </summary>
        public static void Update()
        {
            if (!Settings.RadioWaveEnabled) return;

            try
            {
                bool menuDown = NativeKey.IsRadioEditorMenuDown();
                // Acts on the rising edge only. Closing the editor saves every UI setting, which
                // also writes any drag or wheel change that a throttled save skipped.
                if (menuDown && !_lastMenuKey)
                {
                    _menuOpen = !_menuOpen;
                    if (_menuOpen)
                        Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Radio editor opened. Use Up/Down or Tab to select. Drag with mouse, wheel scales, PageUp/PageDown changes animation.");
                    else
                    {
                        SaveUiSettings();
                        Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Radio UI editor closed and saved.");
                    }
                }
                _lastMenuKey = menuDown;

                if (_menuOpen)
                {
                    UpdateEditor();
                }

                // The status widget is forced on while editing, so it can be dragged in mode 4
                // even when settings disable it.
                if (Settings.StatusWidgetEnabled || _menuOpen)
                {
                    DrawStatusWidget();
                }

                // Clears the end time once the linger period has passed. With 10 seconds
                // configured and a pursuit that ended at time T, the PIT line hides on the first
                // frame after T plus 10 s.
                if (!_pursuitActive && _pursuitEndedUtc != DateTime.MinValue && Settings.PitAutoHideAfterPursuitSeconds > 0)
                {
                    if ((DateTime.UtcNow - _pursuitEndedUtc).TotalSeconds > Settings.PitAutoHideAfterPursuitSeconds)
                        _pursuitEndedUtc = DateTime.MinValue;
                }

                bool replyActive = DateTime.UtcNow < _replyUntilUtc;
                // After a pursuit, the PIT line stays only while the end time is set and a linger
                // time is configured. With a linger of 0 it disappears the moment the pursuit
                // ends.
                bool pitVisible = Settings.PitStatusEnabled && (_pursuitActive || (_pursuitEndedUtc != DateTime.MinValue && Settings.PitAutoHideAfterPursuitSeconds > 0));
                bool widgetVisible;
                // In talk-key-only mode, processing and reply activity no longer show the widget.
                // The editor and the always-visible setting still do.
                if (Settings.RadioWaveVisibleOnlyWhileTalkKeyHeld)
                    widgetVisible = _menuOpen || IsTalking || Settings.RadioWaveAlwaysVisible;
                else
                    widgetVisible = _menuOpen || IsTalking || IsProcessing || replyActive || Settings.RadioWaveAlwaysVisible;

                // If the widget is hidden or its visibility toggle is off, the PIT line alone can
                // still be drawn when it is set to stay up during pursuits.
                if (widgetVisible && Settings.RadioWaveWidgetVisible)
                {
                    DrawWidget(replyActive, pitVisible);
                }
                else if (pitVisible && Settings.PitStatusAlwaysVisibleDuringPursuit)
                {
                    DrawPitOnly();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("DispatchRadioUi.Update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs each frame while the editor is open. It takes over the mouse, handles hotkeys and
        /// digit keys, then drags or scales the element chosen by _editorMode and draws the help
        /// panel. Hotkeys are processed before the digit keys, so a digit held in the same frame
        /// overrides a Tab or arrow change.
        /// </summary>
        private static void UpdateEditor()
        {
            try
            {
                ShowCursorThisFrame();
                // Controls are disabled before the mouse is read because the readers use the
                // disabled-control natives, which still report input for disabled actions.
                DisableEditorControls();

                HandleEditorHotkeys();

                // Digit keys are checked by level, not by edge, so the mode is forced on every
                // frame while a digit is held. If several digits are held, the highest one wins.
                if (NativeKey.IsDown(Keys.D1)) _editorMode = 0;
                if (NativeKey.IsDown(Keys.D2)) _editorMode = 1;
                if (NativeKey.IsDown(Keys.D3)) _editorMode = 2;
                if (NativeKey.IsDown(Keys.D4)) _editorMode = 3;
                if (NativeKey.IsDown(Keys.D5)) _editorMode = 4;
                if (NativeKey.IsDown(Keys.D6)) _editorMode = 5;
                if (NativeKey.IsDown(Keys.D7)) _editorMode = 6;

                float mx = GetMouseX();
                float my = GetMouseY();
                bool mouseDown = IsLeftMouseDown();

                // h here equals baseH in DrawWidget, so the anchor formulas below reproduce where
                // each element is drawn.
                float s = Settings.RadioWaveScale;
                float w = Settings.RadioWaveWidth * s;
                float h = Settings.RadioWaveHeight * s;

                float anchorX = Settings.RadioWaveX;
                float anchorY = Settings.RadioWaveY;

                // Each mode anchors to the drawn position of its element. The factors 0.47, 0.72
                // and 0.02 of h must match DrawWidget and DrawPitOnly, or grabs will miss the
                // element. Modes 5 and 6 keep the radio widget anchor.
                if (_editorMode == 1)
                {
                    anchorX = Settings.RadioWaveX + Settings.RadioWaveLabelOffsetX;
                    anchorY = Settings.RadioWaveY + Settings.RadioWaveLabelOffsetY - h * 0.47f;
                }
                else if (_editorMode == 2)
                {
                    anchorX = Settings.RadioWaveX + Settings.RadioWavePitOffsetX;
                    anchorY = Settings.RadioWaveY + Settings.RadioWavePitOffsetY + h * 0.72f;
                }
                else if (_editorMode == 3)
                {
                    anchorX = Settings.RadioWaveX + Settings.RadioWaveBarsOffsetX;
                    anchorY = Settings.RadioWaveY + Settings.RadioWaveBarsOffsetY + h * 0.02f;
                }
                else if (_editorMode == 4)
                {
                    anchorX = Settings.StatusWidgetX;
                    anchorY = Settings.StatusWidgetY;
                    // The status widget hit box uses fixed sizes scaled by its own scale, not by
                    // the radio widget's size.
                    w = 0.16f * Settings.StatusWidgetScale;
                    h = 0.035f * Settings.StatusWidgetScale;
                }

                // The box spans a full w and h on each side of the anchor, so it is twice the
                // drawn rectangle in each axis.
                bool overWidget = mx >= anchorX - w && mx <= anchorX + w &&
                                  my >= anchorY - h && my <= anchorY + h;

                // Every frame with the button held and no drag in progress checks the hit box.
                // Sliding onto the element with the button already held therefore also starts a
                // drag.
                if (mouseDown && !_dragging)
                {
                    if (overWidget)
                    {
                        _dragging = true;
                        _dragOffsetX = anchorX - mx;
                        _dragOffsetY = anchorY - my;
                    }
                }

                if (!mouseDown) _dragging = false;

                if (_dragging)
                {
                    // Example: an anchor at 0.50 grabbed with the mouse at 0.52 stores an offset
                    // of -0.02, and the mouse at 0.60 then gives 0.58. Clamping to 0.02..0.98
                    // keeps the anchor on screen.
                    float nx = Clamp(mx + _dragOffsetX, 0.02f, 0.98f);
                    float ny = Clamp(my + _dragOffsetY, 0.02f, 0.98f);

                    if (_editorMode == 0)
                    {
                        Settings.RadioWaveX = nx;
                        Settings.RadioWaveY = ny;
                    }
                    else if (_editorMode == 1)
                    {
                        // The offsets invert the anchor formulas: label Y offset = ny - RadioWaveY
                        // + 0.47h. With RadioWaveY 0.90, h 0.10 and ny 0.84, the offset is -0.013.
                        // Offsets are limited to ±0.35 from the widget.
                        Settings.RadioWaveLabelOffsetX = Clamp(nx - Settings.RadioWaveX, -0.35f, 0.35f);
                        Settings.RadioWaveLabelOffsetY = Clamp(ny - Settings.RadioWaveY + h * 0.47f, -0.35f, 0.35f);
                    }
                    else if (_editorMode == 2)
                    {
                        Settings.RadioWavePitOffsetX = Clamp(nx - Settings.RadioWaveX, -0.35f, 0.35f);
                        Settings.RadioWavePitOffsetY = Clamp(ny - Settings.RadioWaveY - h * 0.72f, -0.35f, 0.35f);
                    }
                    else if (_editorMode == 3)
                    {
                        Settings.RadioWaveBarsOffsetX = Clamp(nx - Settings.RadioWaveX, -0.35f, 0.35f);
                        Settings.RadioWaveBarsOffsetY = Clamp(ny - Settings.RadioWaveY - h * 0.02f, -0.35f, 0.35f);
                    }
                    else if (_editorMode == 4)
                    {
                        Settings.StatusWidgetX = nx;
                        Settings.StatusWidgetY = ny;
                    }
                    // While dragging, this writes to the ini at most every 500 ms.
                    ThrottledSave();
                }

                // The delta is +1 or -1 only on the frame a wheel notch registers. One notch up in
                // mode 0 turns a scale of 1.00 into 1.08, capped at 2.25. Text scales step by
                // 0.025.
                float wheel = GetMouseWheelDelta();
                if (Math.Abs(wheel) > 0.001f)
                {
                    if (_editorMode == 0)
                    {
                        Settings.RadioWaveScale = Clamp(Settings.RadioWaveScale + wheel * 0.08f, 0.45f, 2.25f);
                    }
                    else if (_editorMode == 1)
                    {
                        Settings.RadioWaveLabelTextScale = Clamp(Settings.RadioWaveLabelTextScale + wheel * 0.025f, 0.18f, 1.60f);
                    }
                    else if (_editorMode == 2)
                    {
                        Settings.RadioWavePitTextScale = Clamp(Settings.RadioWavePitTextScale + wheel * 0.025f, 0.18f, 1.60f);
                    }
                    else if (_editorMode == 3)
                    {
                        Settings.RadioWaveBarsScale = Clamp(Settings.RadioWaveBarsScale + wheel * 0.08f, 0.35f, 2.50f);
                    }
                    else if (_editorMode == 4)
                    {
                        Settings.StatusWidgetScale = Clamp(Settings.StatusWidgetScale + wheel * 0.05f, 0.45f, 2.25f);
                    }
                    ThrottledSave();
                }

                DrawEditorHelp();
            }
            catch (Exception ex)
            {
                Logger.Log("DispatchRadioUi.UpdateEditor failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tab and Down step forward through modes 0 to 6 with wraparound, and Up steps back. Enter
        /// toggles something only in modes 5 and 6. PageUp and PageDown cycle the animation mode.
        /// Each toggle saves immediately.
        /// </summary>
        private static void HandleEditorHotkeys()
        {
            bool tab = NativeKey.IsDown(Keys.Tab);
            bool down = NativeKey.IsDown(Keys.Down);
            bool up = NativeKey.IsDown(Keys.Up);
            // Tab and Down pressed together in one frame advance the mode only once, since both
            // feed a single condition.
            if ((tab && !_lastTabKey) || (down && !_lastDownKey))
            {
                _editorMode++;
                if (_editorMode > 6) _editorMode = 0;
            }
            if (up && !_lastUpKey)
            {
                _editorMode--;
                if (_editorMode < 0) _editorMode = 6;
            }

            bool enter = NativeKey.IsDown(Keys.Enter);
            if (enter && !_lastEnterKey)
            {
                // The debug toggle copies its value into the three Show flags and always clears
                // TesterDebugOnScreen, which SaveUiSettings does not write.
                if (_editorMode == 5)
                {
                    Settings.DebugNotifications = !Settings.DebugNotifications;
                    Settings.ShowHeardText = Settings.DebugNotifications;
                    Settings.ShowIntent = Settings.DebugNotifications;
                    Settings.ShowConfidence = Settings.DebugNotifications;
                    Settings.TesterDebugOnScreen = false;
                    SaveUiSettings();
                    Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Debug notifications: " + (Settings.DebugNotifications ? "~g~ON" : "~r~OFF"));
                }
                else if (_editorMode == 6)
                {
                    Settings.RadioWaveWidgetVisible = !Settings.RadioWaveWidgetVisible;
                    SaveUiSettings();
                    Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Radio wave widget: " + (Settings.RadioWaveWidgetVisible ? "~g~ON" : "~r~OFF"));
                }
            }

            // These are stored after the checks, so the comparisons above see last frame's state.
            _lastTabKey = tab;
            _lastUpKey = up;
            _lastDownKey = down;
            _lastEnterKey = enter;

            bool pageUp = NativeKey.IsDown(Keys.PageUp);
            if (pageUp && !_lastPageUpKey)
            {
                Settings.RadioAnimationMode = RadioAnimation.NextMode(Settings.RadioAnimationMode);
                SaveUiSettings();
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Radio animation: ~y~" + RadioAnimation.DisplayMode(Settings.RadioAnimationMode));
            }
            _lastPageUpKey = pageUp;

            bool pageDown = NativeKey.IsDown(Keys.PageDown);
            if (pageDown && !_lastPageDownKey)
            {
                Settings.RadioAnimationMode = RadioAnimation.PreviousMode(Settings.RadioAnimationMode);
                SaveUiSettings();
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Radio animation: ~y~" + RadioAnimation.DisplayMode(Settings.RadioAnimationMode));
            }
            _lastPageDownKey = pageDown;
        }

        /// <summary>
        /// Draws a small colored square with the status text beside it, colored by kind. An
        /// unrecognized kind gets the green shade of the final branch, while its fallback text from
        /// StatusTextForKind is the busy text. Exceptions are swallowed.
        /// </summary>
        private static void DrawStatusWidget()
        {
            try
            {
                float s = Settings.StatusWidgetScale;
                float x = Settings.StatusWidgetX;
                float y = Settings.StatusWidgetY;
                int r = 125, g = 205, b = 125;
                string kind = _statusKind;
                string txt = string.IsNullOrWhiteSpace(_statusText) ? StatusTextForKind(kind) : _statusText;

                if (kind == "offduty") { r = 210; g = 95; b = 95; }
                else if (kind == "trafficstop") { r = 80; g = 125; b = 195; }
                else if (kind == "onscene") { r = 85; g = 200; b = 205; }
                else if (kind == "busy") { r = 210; g = 185; b = 80; }
                else { r = 110; g = 195; b = 120; }

                // The highlight box appears only when the status widget is the selected editor
                // element.
                if (_menuOpen && _editorMode == 4)
                {
                    DrawRect(x + 0.070f * s, y + 0.010f * s, 0.165f * s, 0.034f * s, 255, 255, 255, 38);
                }

                // DRAW_RECT positions by center, so the dot is placed 0.010 (scaled) below y to
                // sit beside text drawn from y.
                DrawRect(x, y + 0.010f * s, 0.010f * s, 0.010f * s, r, g, b, Settings.StatusWidgetAlpha);
                DrawTextStroke(txt, x + 0.014f * s, y, 0.285f * s, r, g, b, Settings.StatusWidgetAlpha, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws the background, an optional border, the label, the animated bars and, when
        /// pitVisible is set, the PIT line below the bars. Everything is placed relative to
        /// RadioWaveX/Y and scaled by RadioWaveScale.
        /// </summary>
        private static void DrawWidget(bool replyActive, bool pitVisible)
        {
            float s = Settings.RadioWaveScale;
            float x = Settings.RadioWaveX;
            float y = Settings.RadioWaveY;
            float w = Settings.RadioWaveWidth * s;
            float baseH = Settings.RadioWaveHeight * s;
            // With PIT visible, the background grows to 1.62 baseH and its center moves down by
            // 0.27 baseH. The top edge moves from y-0.50 baseH to y-0.54 baseH, and the bottom
            // reaches y+1.08 baseH, covering the PIT text at y+0.72 baseH.
            float totalH = pitVisible ? baseH * 1.62f : baseH;
            float centerY = pitVisible ? y + baseH * 0.27f : y;
            int alpha = _menuOpen ? Settings.RadioWaveEditAlpha : Settings.RadioWaveAlpha;

            DrawRect(x, centerY, w, totalH,
                Settings.RadioWaveBackgroundR,
                Settings.RadioWaveBackgroundG,
                Settings.RadioWaveBackgroundB,
                alpha);

            // The border frames only the base area, not the extended PIT area.
            if (Settings.RadioWaveBorderEnabled)
            {
                DrawRect(x, y - baseH / 2f, w, 0.0035f * s, Settings.RadioWaveBorderR, Settings.RadioWaveBorderG, Settings.RadioWaveBorderB, Settings.RadioWaveBorderA);
                DrawRect(x, y + baseH / 2f, w, 0.0035f * s, Settings.RadioWaveBorderR, Settings.RadioWaveBorderG, Settings.RadioWaveBorderB, Settings.RadioWaveBorderA);
                DrawRect(x - w / 2f, y, 0.0025f * s, baseH, Settings.RadioWaveBorderR, Settings.RadioWaveBorderG, Settings.RadioWaveBorderB, Settings.RadioWaveBorderA);
                DrawRect(x + w / 2f, y, 0.0025f * s, baseH, Settings.RadioWaveBorderR, Settings.RadioWaveBorderG, Settings.RadioWaveBorderB, Settings.RadioWaveBorderA);
            }

            // Priority is talking, then processing, then reply. The reply label also shows
            // whenever neither flag is set, for example under always-visible. The editor label
            // overrides all of them.
            string label = IsTalking ? Settings.RadioWaveTalkingLabel :
                           (IsProcessing ? Settings.RadioWaveProcessingLabel :
                           Settings.RadioWaveReplyLabel);
            if (_menuOpen) label = Settings.RadioWaveEditorLabel;

            DrawText(label, x + Settings.RadioWaveLabelOffsetX, y - baseH * 0.47f + Settings.RadioWaveLabelOffsetY,
                Settings.RadioWaveLabelTextScale * s,
                Settings.RadioWaveTextR, Settings.RadioWaveTextG, Settings.RadioWaveTextB, Settings.RadioWaveTextA, true);

            // Bars take 78% of the widget width and up to 38% of its height, both multiplied by
            // the bars scale.
            DrawBars(x + Settings.RadioWaveBarsOffsetX, y + baseH * 0.02f + Settings.RadioWaveBarsOffsetY,
                w * 0.78f * Settings.RadioWaveBarsScale, baseH * 0.38f * Settings.RadioWaveBarsScale, s, replyActive);

            if (pitVisible)
            {
                DrawPitStatus(x + Settings.RadioWavePitOffsetX, y + baseH * 0.72f + Settings.RadioWavePitOffsetY, s, true);
            }
        }

        /// <summary>
        /// Draws the PIT line where it sits inside the full widget, over a strip background at
        /// least 0.020 tall, so the text does not jump when the widget hides.
        /// </summary>
        private static void DrawPitOnly()
        {
            float s = Settings.RadioWaveScale;
            float x = Settings.RadioWaveX + Settings.RadioWavePitOffsetX;
            float y = Settings.RadioWaveY + Settings.RadioWaveHeight * s * 0.72f + Settings.RadioWavePitOffsetY;
            float w = Settings.RadioWaveWidth * s;
            // Example: a height of 0.05 at scale 1 gives 0.017, which is raised to 0.020.
            float backgroundHeight = Math.Max(0.020f, Settings.RadioWaveHeight * s * 0.34f);
            int alpha = _menuOpen ? Settings.RadioWaveEditAlpha : Settings.RadioWaveAlpha;
            DrawRect(x, y + 0.010f * s, w, backgroundHeight, Settings.RadioWaveBackgroundR, Settings.RadioWaveBackgroundG, Settings.RadioWaveBackgroundB, alpha);
            DrawPitStatus(x, y, s, true);
        }

        /// <summary>
        /// Both the text and the color follow _pitAuthorized. Blank configured texts fall back to
        /// fixed wording.
        /// </summary>
        private static void DrawPitStatus(float x, float y, float scale, bool centered)
        {
            try
            {
                string txt = _pitAuthorized ? Settings.PitAuthorizedText : Settings.PitUnauthorizedText;
                if (string.IsNullOrWhiteSpace(txt)) txt = _pitAuthorized ? "PIT AUTHORIZED" : "PIT UNAUTHORIZED";

                int r = _pitAuthorized ? Settings.PitAuthorizedR : Settings.PitUnauthorizedR;
                int g = _pitAuthorized ? Settings.PitAuthorizedG : Settings.PitUnauthorizedG;
                int b = _pitAuthorized ? Settings.PitAuthorizedB : Settings.PitUnauthorizedB;

                DrawText(txt, x, y, Settings.RadioWavePitTextScale * scale, r, g, b, Settings.PitStatusA, centered);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The bar count is clamped to 6..64, and each bar sits centered in an equal slot. Its
        /// height mixes two sine waves, offset by bar index and game time, and is scaled by an
        /// intensity chosen from the current activity.
        /// </summary>
        private static void DrawBars(float centerX, float centerY, float totalW, float maxH, float scale, bool replyActive)
        {
            int bars = Settings.RadioWaveBars;
            if (bars < 6) bars = 6;
            if (bars > 64) bars = 64;

            float slotW = totalW / bars;
            // The minimum width keeps bars visible even with a zero or negative width factor.
            float barW = Math.Max(0.001f, slotW * Settings.RadioWaveBarWidthFactor);

            // Game time in seconds. The animation speed multiplies it, so a speed of 0 freezes the
            // wave.
            double t = Game.GameTime / 1000.0;

            // The intensity order mirrors the label priority: talking 0.95, processing 0.45, reply
            // 0.75, editor 0.55, otherwise 0.18.
            float intensity = 0.18f;
            if (IsTalking) intensity = 0.95f;
            else if (IsProcessing) intensity = 0.45f;
            else if (replyActive) intensity = 0.75f;
            else if (_menuOpen) intensity = 0.55f;

            for (int i = 0; i < bars; i++)
            {
                // The 0.55-radian step per index shifts neighboring bars, so the wave travels
                // across them.
                double phase = i * 0.55 + t * Settings.RadioWaveAnimationSpeed;
                float wave1 = (float)((Math.Sin(phase) + 1.0) * 0.5);
                float wave2 = (float)((Math.Sin(phase * 2.13 + 1.7) + 1.0) * 0.5);
                // mixed stays within 0.25..1.00, because both waves run 0..1 and 0.25 + 0.55 +
                // 0.20 sums to 1.00.
                float mixed = 0.25f + wave1 * 0.55f + wave2 * 0.20f;

                // Idle (0.18) gives 0.225..0.36 of maxH. Talking (0.95) gives 0.4175..1.13, which
                // the clamp below cuts to maxH.
                float bh = maxH * (0.18f + mixed * intensity);

                if (Settings.RadioWaveRandomJitter > 0.001f)
                {
                    // Jitter adds up to plus or minus half of RadioWaveRandomJitter times maxH,
                    // resampled on every frame.
                    bh += (float)(_random.NextDouble() - 0.5) * maxH * Settings.RadioWaveRandomJitter;
                }

                // The final height stays within 12%..100% of maxH whatever the jitter.
                if (bh < maxH * 0.12f) bh = maxH * 0.12f;
                if (bh > maxH) bh = maxH;

                // Slot center: with 8 bars across 0.16, slots are 0.02 wide, bar 0 sits at -0.07
                // and bar 7 at +0.07.
                float offset = -totalW / 2f + slotW * i + slotW / 2f;
                DrawRect(centerX + offset, centerY, barW, bh,
                    Settings.RadioWaveBarR, Settings.RadioWaveBarG, Settings.RadioWaveBarB, Settings.RadioWaveBarA);
            }
        }

        /// <summary>
        /// Draws the editor panel at a fixed top-left position that ignores widget scale. Rows are
        /// 0.030 apart, and the row indexes match the _editorMode values.
        /// </summary>
        private static void DrawEditorHelp()
        {
            try
            {
                float editorX = 0.020f;
                float editorY = 0.145f;
                float w = 0.320f;
                float h = 0.365f;

                // DRAW_RECT takes a center point, so half the size is added to the panel's corner.
                DrawRect(editorX + w / 2f, editorY + h / 2f, w, h, 0, 0, 0, 170);
                DrawRect(editorX + w / 2f, editorY + 0.028f, w, 0.050f, 8, 18, 28, 225);

                DrawTextStroke("AI Dispatch Editor", editorX + 0.014f, editorY + 0.006f, 0.390f, 255, 255, 255, 245, false);
                DrawTextStroke("HUD Widgets", editorX + 0.015f, editorY + 0.055f, 0.265f, 165, 205, 235, 245, false);

                DrawEditorLine(0, "Radio Widget", "Scale " + Settings.RadioWaveScale.ToString("0.00"), editorX + 0.015f, editorY + 0.080f);
                DrawEditorLine(1, "Top Text", "Scale " + Settings.RadioWaveLabelTextScale.ToString("0.00"), editorX + 0.015f, editorY + 0.110f);
                DrawEditorLine(2, "PIT Text", "Scale " + Settings.RadioWavePitTextScale.ToString("0.00"), editorX + 0.015f, editorY + 0.140f);
                DrawEditorLine(3, "Wave Bars", "Scale " + Settings.RadioWaveBarsScale.ToString("0.00"), editorX + 0.015f, editorY + 0.170f);
                DrawEditorLine(4, "Status Dot", "Scale " + Settings.StatusWidgetScale.ToString("0.00"), editorX + 0.015f, editorY + 0.200f);

                DrawTextStroke("Options", editorX + 0.015f, editorY + 0.238f, 0.265f, 165, 205, 235, 245, false);
                DrawEditorLine(5, "Debug Popups", Settings.DebugNotifications ? "ON" : "OFF", editorX + 0.015f, editorY + 0.263f);
                DrawEditorLine(6, "Radio Widget", Settings.RadioWaveWidgetVisible ? "ON" : "OFF", editorX + 0.015f, editorY + 0.293f);
                DrawTextStroke("Anim: " + RadioAnimation.DisplayMode(Settings.RadioAnimationMode), editorX + 0.015f, editorY + 0.326f, 0.260f, 205, 230, 255, 245, false);

                DrawTextStroke("Tab/Up/Down: Select  Enter: Toggle  Wheel: Scale", editorX + 0.015f, editorY + 0.346f, 0.215f, 235, 235, 235, 235, false);
                DrawTextStroke("Mouse: Move  PgUp/PgDn: Anim  F12: Save/Close", editorX + 0.015f, editorY + 0.364f, 0.215f, 235, 235, 235, 235, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The selected row gets a faint highlight bar, a "&gt; " marker and pure white text. The
        /// value column starts 0.145 to the right.
        /// </summary>
        private static void DrawEditorLine(int mode, string title, string value, float x, float y)
        {
            bool selected = _editorMode == mode;
            if (selected)
            {
                DrawRect(x + 0.120f, y + 0.014f, 0.235f, 0.028f, 235, 235, 235, 52);
            }

            string prefix = selected ? "> " : "  ";
            int r = selected ? 255 : 220;
            int g = selected ? 255 : 220;
            int b = selected ? 255 : 220;

            DrawTextStroke(prefix + title, x, y, 0.305f, r, g, b, 245, false);
            DrawTextStroke(value, x + 0.145f, y, 0.285f, 205, 230, 255, 235, false);
        }

        /// <summary>
        /// Writes at most once per 500 ms, so a steady two-second drag writes about four times.
        /// Changes made after the last write are picked up by the full save when the editor closes.
        /// </summary>
        private static void ThrottledSave()
        {
            if ((DateTime.UtcNow - _lastSaveUtc).TotalMilliseconds < 500) return;
            _lastSaveUtc = DateTime.UtcNow;
            SaveUiSettings();
        }

        /// <summary>
        /// Writes only the editor-controlled keys to the plugin ini, using a relative path resolved
        /// against the process working directory. Failures are logged, and the in-memory Settings
        /// keep the new values either way.
        /// </summary>
        private static void SaveUiSettings()
        {
            try
            {
                string path = System.IO.Path.Combine("plugins", "LSPDFR", "AIDispatch.ini");
                Rage.InitializationFile f = new Rage.InitializationFile(path);
                // Invariant culture keeps "." as the decimal separator whatever the system locale.
                f.Write("RadioWave", "X", Settings.RadioWaveX.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "Y", Settings.RadioWaveY.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "Scale", Settings.RadioWaveScale.ToString("0.0000", CultureInfo.InvariantCulture));
                // bool.ToString writes True or False.
                f.Write("RadioWave", "WidgetVisible", Settings.RadioWaveWidgetVisible.ToString());
                f.Write("RadioWave", "LabelTextScale", Settings.RadioWaveLabelTextScale.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "PitTextScale", Settings.RadioWavePitTextScale.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "LabelOffsetX", Settings.RadioWaveLabelOffsetX.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "LabelOffsetY", Settings.RadioWaveLabelOffsetY.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "PitOffsetX", Settings.RadioWavePitOffsetX.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "PitOffsetY", Settings.RadioWavePitOffsetY.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "BarsOffsetX", Settings.RadioWaveBarsOffsetX.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "BarsOffsetY", Settings.RadioWaveBarsOffsetY.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("RadioWave", "BarsScale", Settings.RadioWaveBarsScale.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("StatusWidget", "X", Settings.StatusWidgetX.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("StatusWidget", "Y", Settings.StatusWidgetY.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("StatusWidget", "Scale", Settings.StatusWidgetScale.ToString("0.0000", CultureInfo.InvariantCulture));
                f.Write("General", "DebugNotifications", Settings.DebugNotifications.ToString());
                f.Write("Debug", "ShowHeardText", Settings.ShowHeardText.ToString());
                f.Write("Debug", "ShowIntent", Settings.ShowIntent.ToString());
                f.Write("Debug", "ShowConfidence", Settings.ShowConfidence.ToString());
                f.Write("RadioAnimation", "Mode", Settings.RadioAnimationMode);
            }
            catch (Exception ex)
            {
                Logger.Log("DispatchRadioUi.SaveUiSettings failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Coordinates and sizes are normalized screen units, with (x, y) as the center. Exceptions
        /// are swallowed, so one failed draw does not stop the rest of the frame's drawing.
        /// </summary>
        private static void DrawRect(float x, float y, float w, float h, int r, int g, int b, int a)
        {
            try
            {
                NativeFunction.Natives.DRAW_RECT(x, y, w, h, r, g, b, a);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Text settings apply only to the next text draw, so they are set again on every call
        /// before the display command.
        /// </summary>
        private static void DrawText(string text, float x, float y, float scale, int r, int g, int b, int a, bool centered)
        {
            try
            {
                NativeFunction.Natives.SET_TEXT_FONT(4);
                NativeFunction.Natives.SET_TEXT_SCALE(scale, scale);
                NativeFunction.Natives.SET_TEXT_COLOUR(r, g, b, a);
                NativeFunction.Natives.SET_TEXT_CENTRE(centered);
                NativeFunction.Natives.SET_TEXT_DROPSHADOW(1, 0, 0, 0, 180);

                // The STRING entry with a player-name component displays the given text as-is
                // rather than looking up a label.
                NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
                NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(text);
                NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(x, y);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws six black copies offset by 0.0019 (left, right, up, down and two diagonals) as an
        /// outline, then the colored text last so it sits on top. That makes seven draw calls per
        /// string.
        /// </summary>
        private static void DrawTextStroke(string text, float x, float y, float scale, int r, int g, int b, int a, bool centered)
        {
            float off = 0.0019f;
            DrawText(text, x - off, y, scale, 0, 0, 0, 255, centered);
            DrawText(text, x + off, y, scale, 0, 0, 0, 255, centered);
            DrawText(text, x, y - off, scale, 0, 0, 0, 255, centered);
            DrawText(text, x, y + off, scale, 0, 0, 0, 255, centered);
            DrawText(text, x - off, y - off, scale, 0, 0, 0, 255, centered);
            DrawText(text, x + off, y + off, scale, 0, 0, 0, 255, centered);
            DrawText(text, x, y, scale, r, g, b, a, centered);
        }

        /// <summary>
        /// Separate try blocks, so a failure in one native still lets the other run.
        /// </summary>
        private static void ShowCursorThisFrame()
        {
            try { NativeFunction.Natives.SET_MOUSE_CURSOR_THIS_FRAME(); } catch { }
            try { NativeFunction.Natives.SHOW_CURSOR_THIS_FRAME(); } catch { }
        }

        /// <summary>
        /// Control disables last one frame, so this runs on every editor frame. Among the disabled
        /// IDs, 24, 241 and 242 are the ones read back through the disabled-control queries below.
        /// </summary>
        private static void DisableEditorControls()
        {
            try
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 1, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 2, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 24, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 25, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 12, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 13, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 14, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 15, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 37, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 157, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 158, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 159, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 160, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 161, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 162, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 163, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 164, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 165, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 261, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 262, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 44, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 45, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 69, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 70, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 92, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 140, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 141, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 142, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 257, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 263, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 264, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 16, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 17, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 99, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 100, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 14, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 15, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 16, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 17, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 37, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 241, true);
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(2, 242, true);

                // Firing is also suppressed, but only when this setting asks for it.
                if (Settings.LockPlayerControlsInRadioWaveEditor)
                {
                    try { NativeFunction.Natives.DISABLE_PLAYER_FIRING(Game.LocalPlayer.Character, true); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the normalized 0..1 cursor position, falling back to 0.5 if the native call
        /// throws.
        /// </summary>
        private static float GetMouseX()
        {
            try { return NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, 239); } catch { return 0.5f; }
        }

        private static float GetMouseY()
        {
            try { return NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, 240); } catch { return 0.5f; }
        }

        private static bool IsLeftMouseDown()
        {
            // Uses the disabled-control query because DisableEditorControls disables control 24.
            try { return NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, 24); } catch { return false; }
        }

        /// <summary>
        /// JUST_PRESSED yields one step per notch. 241 is checked first, so if both register in one
        /// frame the result is +1.
        /// </summary>
        private static float GetMouseWheelDelta()
        {
            try
            {
                if (NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, 241)) return 1f;
                if (NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, 242)) return -1f;
            }
            catch
            {
            }
            return 0f;
        }

        /// <summary>
        /// min is checked first, so when min is greater than max the result is min.
        /// </summary>
        private static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
    }
}
