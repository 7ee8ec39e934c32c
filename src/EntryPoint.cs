/*
 * Runs a push-to-talk radio dispatch as an LSPDFR plugin. A game fiber polls the talk key, records
 * the microphone while it is held, and on release queues the WAV to a thread-pool worker. The
 * worker calls GeminiClient.AnalyzeAudio and post-processes the DispatchCommand, then starts a new
 * game fiber for HandleCommandOnGameFiber. That method runs the command through transcript,
 * confidence and safe-mode gates before executing it and playing audio feedback. _processing,
 * _requestSerial and _activeRequestSerial are shared by the loop, worker and handler fiber so one
 * request runs at a time and interrupted results can be dropped.
 */
using System;
using System.Threading;
using LSPD_First_Response.Mod.API;
using Rage;

namespace AIDispatch
{
    /// <summary>
    /// Everything is static, so the state below is shared by the main loop fiber, thread-pool
    /// workers and handler fibers.
    /// </summary>
    public class EntryPoint : Plugin
    {
        private static string _baseFolder;
        private static string _iniPath;
        /// <summary>
        /// Volatile because Finally writes these while the main loop fiber, worker threads and
        /// handler fibers read them; each loop iteration and scheduled fiber checks both before
        /// doing work.
        /// </summary>
        private static volatile bool _running;
        private static volatile bool _unloading = false;
        /// <summary>
        /// True from the moment a recording is queued for analysis until the handler for the
        /// still-active request finishes; while set, a new key press starts no recording unless an
        /// interrupt clears it first.
        /// </summary>
        private static volatile bool _processing;
        /// <summary>
        /// Key state from the previous iteration, so press and release are detected as edges rather
        /// than as levels.
        /// </summary>
        private static bool _lastKeyDown = false;
        private static AudioRecorder _recorder;
        /// <summary>
        /// Set in StartRecording and read in StopRecordingAndProcess to measure duration by wall
        /// clock, not from the WAV data.
        /// </summary>
        private static DateTime _recordingStartedUtc;
        /// <summary>
        /// Only the duty-state event updates this, so it starts false and OnlyWhileOnDuty blocks
        /// key handling until LSPDFR reports a change to on duty.
        /// </summary>
        private static bool _isOnDuty = false;

        // Per-request ID. Used to ignore Gemini results if the user interrupted/cancelled an older request.
        private static int _requestSerial = 0;
        /// <summary>
        /// The id a worker's result must match. StartRecording and InterruptCurrentRequest both
        /// bump _requestSerial and copy it here. Example: request 3 is processing and the player
        /// presses again; the interrupt makes the active id 4 and the new recording makes it 5, so
        /// result 3 no longer matches.
        /// </summary>
        private static int _activeRequestSerial = 0;

        /// <summary>
        /// Paths are relative to the game's working directory. Logger.Init runs before
        /// Settings.Load, so the log is ready before settings are read. Any exception is logged and
        /// swallowed, and if it comes before GameFiber.StartNew the main loop never starts.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                _baseFolder = System.IO.Path.Combine("plugins", "LSPDFR", "AIDispatch");
                Logger.Init(_baseFolder);
                _iniPath = System.IO.Path.Combine("plugins", "LSPDFR", "AIDispatch.ini");
                Settings.Load(_iniPath);

                Functions.OnOnDutyStateChanged += OnOnDutyStateChanged;
                DispatchReturnChainManager.Initialize();

                // Both flags are set before the fiber starts because MainLoop exits as soon as it
                // sees _running false or _unloading true.
                _unloading = false;
                _running = true;
                GameFiber.StartNew(delegate { MainLoop(); }, "AIDispatch.MainLoop");
                DispatchActions.DumpPublicApiMethodsIfEnabled();
                Logger.Log("AI Dispatch v" + Settings.Version + " initialized as an LSPDFR plugin.");
                if (Settings.ShowStartupNotification)
                {
                    Game.DisplayNotification("~b~AI Dispatch v" + Settings.Version + "~s~ loaded. Hold ~y~" + Settings.DispatchTalkKey + "~s~ to talk to dispatch.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Initialize failed: " + ex);
            }
        }

        /// <summary>
        /// Flags are cleared first so the main loop, workers and handler fibers stop at their next
        /// check. Then UI, sounds and animation stop, the chain manager shuts down, the duty event
        /// is unhooked and any live recorder is disposed. Every error is swallowed.
        /// </summary>
        public override void Finally()
        {
            try
            {
                _unloading = true;
                _running = false;
                // The request serials are left as they are; a worker still running checks _running
                // and _unloading before it schedules its handler fiber.
                _processing = false;

                DispatchRadioUi.IsTalking = false;
                DispatchRadioUi.IsProcessing = false;
                RadioSounds.StopStaticLoop();
                RadioAnimation.Stop();

                DispatchReturnChainManager.Shutdown();

                Functions.OnOnDutyStateChanged -= OnOnDutyStateChanged;

                // Dispose errors are ignored so the reference is still cleared and the unload log
                // line still runs.
                if (_recorder != null)
                {
                    try { _recorder.Dispose(); } catch { }
                    _recorder = null;
                }

                Logger.Log("AI Dispatch unloaded.");
            }
            catch { }
        }

        /// <summary>
        /// Stores the state read by the main loop's OnlyWhileOnDuty gate and switches the status
        /// widget text. UI errors are caught so the state is still logged.
        /// </summary>
        private static void OnOnDutyStateChanged(bool onDuty)
        {
            _isOnDuty = onDuty;
            try
            {
                DispatchRadioUi.SetStatus(onDuty ? "available" : "offduty",
                    onDuty ? Settings.StatusWidgetTextAvailable : Settings.StatusWidgetTextOffDuty);
            }
            catch { }

            Logger.Log("On duty state changed: " + onDuty);
        }

        /// <summary>
        /// Polls once per game tick after a 2.5 s start delay. When disabled or off duty it still
        /// updates the radio UI but skips key handling, and those continue statements also skip the
        /// _lastKeyDown update at the end of the iteration.
        /// </summary>
        private static void MainLoop()
        {
            // If the fiber is aborted during the start delay, the loop is never entered.
            try { GameFiber.Wait(2500); }
            catch { return; }

            while (_running && !_unloading)
            {
                try
                {
                    // Checked on both sides of Yield because Finally can run while this fiber is
                    // suspended.
                    if (_unloading || !_running) break;
                    GameFiber.Yield();
                    if (_unloading || !_running) break;

                    DispatchRadioUi.Update();

                    if (!Settings.Enabled) continue;
                    if (Settings.OnlyWhileOnDuty && !_isOnDuty) continue;

                    bool down = NativeKey.IsDispatchTalkDown();

                    // PTT press edge.
                    if (down && !_lastKeyDown)
                    {
                        // Do not record while the plugin is speaking an OGG callout voice.
                        // This prevents the mic from capturing LSPDFR/OGG audio and returning gibberish.
                        if (Settings.BlockRecordingWhileCustomAudioPlaying && ScannerAudio.IsCustomAudioBusy())
                        {
                            // Forcing false makes the next iteration see a fresh press edge while
                            // the key is still held, so recording starts as soon as the custom
                            // audio stops.
                            Logger.Log("PTT held while AIDispatch custom audio is playing; delaying recording until audio finishes.");
                            _lastKeyDown = false;
                            continue;
                        }

                        // New PTT press while a previous request is processing = cancel the old request.
                        if (_processing && Settings.AllowInterruptWhileProcessing && Settings.CancelPreviousRequestOnNewPTT)
                        {
                            // Clears _processing, so the check below lets this same press start a
                            // new recording.
                            InterruptCurrentRequest();
                        }

                        // Without interruption, a press during processing is ignored. Because
                        // _lastKeyDown then becomes true, recording waits for the key to be
                        // released and pressed again.
                        if (!_processing)
                        {
                            StartRecording();
                        }
                    }

                    // Safety: stop long recordings before Gemini request size becomes ridiculous.
                    if (down && _recorder != null && _recorder.IsRecording && _recorder.ElapsedMilliseconds > Settings.MaximumRecordingMilliseconds)
                    {
                        // StopRecordingAndProcess nulls _recorder, so this fires once per
                        // recording; keeping the key held afterwards starts nothing because there
                        // is no new press edge.
                        StopRecordingAndProcess();
                    }

                    // Release handling with a small tail, so quick PTT taps do not cut off.
                    if (!down && _lastKeyDown && _recorder != null && _recorder.IsRecording)
                    {
                        // The recorder keeps running through the tail sleep, so audio is still
                        // captured. Example: with a 300 ms tail, releasing and re-pressing within
                        // 300 ms yields a single recording.
                        if (Settings.ReleaseTailMilliseconds > 0)
                        {
                            if (_unloading || !_running) break;
                            GameFiber.Sleep(Settings.ReleaseTailMilliseconds);
                            if (_unloading || !_running) break;
                            // If the player re-held quickly, continue recording instead of finishing.
                            if (NativeKey.IsDown(Settings.DispatchTalkKey))
                            {
                                // Setting true and skipping the rest of the iteration means the
                                // next iteration sees a held key with no press edge, so the same
                                // recording simply continues.
                                _lastKeyDown = true;
                                continue;
                            }
                        }

                        StopRecordingAndProcess();
                    }

                    // Reached only when no earlier continue or break ran; those paths keep the
                    // previous value.
                    _lastKeyDown = down;
                }
                catch (ThreadAbortException)
                {
                    // An aborted fiber and an invalid fiber state both end the loop instead of
                    // retrying.
                    break;
                }
                catch (InvalidOperationException ex)
                {
                    Logger.Log("Main loop stopped during unload/invalid fiber state: " + ex.Message);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and the loop retries after 1 s; if that sleep
                    // throws, the loop ends.
                    if (_unloading || !_running) break;
                    Logger.Log("Main loop exception: " + ex);
                    try { GameFiber.Sleep(1000); }
                    catch { break; }
                }
            }
        }

        /// <summary>
        /// Bumps the serial so the in-flight worker's requestId no longer matches. Its result is
        /// then dropped when IgnoreCanceledResults is on, and its finally no longer clears
        /// _processing. _processing is cleared here so a new recording can start at once.
        /// </summary>
        private static void InterruptCurrentRequest()
        {
            try
            {
                _requestSerial++;
                _activeRequestSerial = _requestSerial;
                _processing = false;
                DispatchRadioUi.IsProcessing = false;
                Logger.Log("Dispatch request interrupted by new PTT. New active request id=" + _activeRequestSerial);
                RadioSounds.StopStaticLoop();
                RadioAnimation.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Creates and starts a fresh recorder, stamps the start time and takes a new request id.
        /// The id is taken after Start, so a failed start leaves the serials unchanged; the catch
        /// disposes the partial recorder and gives failure feedback.
        /// </summary>
        private static void StartRecording()
        {
            try
            {
                _recorder = new AudioRecorder();
                _recorder.Start();
                _recordingStartedUtc = DateTime.UtcNow;
                _requestSerial++;
                _activeRequestSerial = _requestSerial;
                Logger.Log("Recording started. requestId=" + _activeRequestSerial);

                DispatchRadioUi.IsTalking = true;
                RadioSounds.PlayKeyDown();
                RadioAnimation.Start();
                if (Settings.RadioStaticWhileRecording) RadioSounds.PlayStaticLoop();
                if (Settings.DebugNotifications)
                {
                    Game.DisplayHelp("AI Dispatch listening... release key to send.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("StartRecording failed: " + ex);
                if (_recorder != null)
                {
                    _recorder.Dispose();
                    _recorder = null;
                }
                RadioAnimation.Stop();
                RadioSounds.PlayFail();
                Game.DisplayNotification("~r~AI Dispatch mic failed~s~~n~" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the main loop fiber. It stops and disposes the recorder, plays key-up feedback,
        /// then drops recordings that are too short or look silent. Audio that passes raises
        /// _processing and is queued to the thread pool with the request id captured at that
        /// moment.
        /// </summary>
        private static void StopRecordingAndProcess()
        {
            int durationMs = 0;
            AudioSpeechStats speechStats;
            try
            {
                // Includes any release tail. Example: a 180 ms tap with a 300 ms tail measures
                // about 480 ms, which passes a 300 ms minimum.
                durationMs = (int)(DateTime.UtcNow - _recordingStartedUtc).TotalMilliseconds;
                byte[] wav = _recorder.StopAndGetWav();
                _recorder.Dispose();
                _recorder = null;
                Logger.Log("Recording stopped. ms=" + durationMs + " bytes=" + (wav == null ? 0 : wav.Length));

                DispatchRadioUi.IsTalking = false;
                RadioSounds.StopStaticLoop();
                RadioAnimation.Stop();
                RadioSounds.PlayKeyUp();

                // Returning here and in the silence branch leaves _processing untouched, so the
                // next press works right away.
                if (durationMs < Settings.MinimumRecordingMilliseconds)
                {
                    Logger.Log("Recording ignored, too short.");
                    if (Settings.FeedbackOnTooShort)
                    {
                        RadioSounds.PlayFail();
                        ScannerAudio.PlayClarify();
                        DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
                        if (Settings.ShowFailureNotifications) Game.DisplayNotification("~o~AI Dispatch~s~~n~Transmission too short.");
                    }
                    return;
                }

                // Both settings must be on; otherwise no speech stats are computed and
                // LogAudioStats has no effect.
                if (Settings.NoSpeechDetectionEnabled && Settings.SkipSilentRecordings)
                {
                    if (AudioSpeechDetector.LooksLikeNoSpeech(wav, out speechStats))
                    {
                        Logger.Log("Recording skipped before Gemini: no speech detected. rms=" + speechStats.Rms.ToString("0.0000") +
                            " peak=" + speechStats.Peak.ToString("0.0000") +
                            " silence=" + speechStats.SilencePercent.ToString("0.0") + "%");
                        RadioSounds.PlayFail();
                        ScannerAudio.PlayClarify();
                        DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
                        if (Settings.FeedbackOnNoSpeech && Settings.ShowFailureNotifications) Game.DisplayNotification("~o~AI Dispatch~s~~n~10-9, no clear speech detected.");
                        return;
                    }

                    if (Settings.LogAudioStats)
                    {
                        Logger.Log("Recording speech stats: rms=" + speechStats.Rms.ToString("0.0000") +
                            " peak=" + speechStats.Peak.ToString("0.0000") +
                            " silence=" + speechStats.SilencePercent.ToString("0.0") + "%");
                    }
                }

                // A recording that finishes while another request is still marked processing is
                // dropped here without feedback.
                if (_unloading || !_running) return;
                if (_processing) return;
                // Raised on this fiber before the worker is queued, so the next loop iteration
                // already treats a press as arriving during processing.
                _processing = true;
                DispatchRadioUi.IsProcessing = true;

                if (Settings.DebugNotifications)
                {
                    Game.DisplayNotification("~b~AI Dispatch~s~~n~Processing radio traffic...");
                }

                // Copied into a local so the closure keeps this request's id even after
                // _activeRequestSerial moves on.
                int requestId = _activeRequestSerial;
                ThreadPool.QueueUserWorkItem(delegate(object param)
                {
                    ProcessAudioWorker(wav, requestId);
                });
            }
            catch (Exception ex)
            {
                // Clears the flag in case the failure came after it was raised, so the loop can
                // record again.
                _processing = false;
                DispatchRadioUi.IsProcessing = false;
                Logger.Log("StopRecordingAndProcess failed: " + ex);
                RadioAnimation.Stop();
                RadioSounds.PlayFail();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so only analysis and logging happen here; game-side work
        /// goes to a new GameFiber. _processing is cleared in that fiber's finally or in the catch
        /// below, and in both places only while requestId is still active, so an old request never
        /// clears a newer request's flag.
        /// </summary>
        private static void ProcessAudioWorker(byte[] wav, int requestId)
        {
            try
            {
                // A null result is allowed; the log line and HandleCommandOnGameFiber both handle
                // null.
                DispatchCommand cmd = GeminiClient.AnalyzeAudio(wav);

                // If the user canceled this request while Gemini was still thinking, ignore the result.
                if (Settings.IgnoreCanceledResults && requestId != _activeRequestSerial)
                {
                    Logger.Log("Ignoring canceled dispatch result. requestId=" + requestId + " active=" + _activeRequestSerial);
                    return;
                }

                // Runs before logging, so the log shows post-processed values.
                CommandPostProcessor.Apply(cmd);

                Logger.Log("Gemini command: heard='" + Safe(cmd == null ? "" : cmd.HeardText) + "' intent=" + (cmd == null ? "null" : cmd.Intent) + " confidence=" + (cmd == null ? "0" : cmd.Confidence.ToString("0.00")) + " source=" + (cmd == null ? "" : cmd.Source) + " quantity=" + (cmd == null ? "0" : cmd.Quantity.ToString()) + " notes=" + (cmd == null ? "" : cmd.Notes));
                TesterDebug.LogCommand(cmd);

                if (_unloading || !_running) return;

                // LSPDFR/Policing Redefined handlers are now scheduled on a GameFiber, not directly on the worker thread.
                GameFiber.StartNew(delegate
                {
                    try
                    {
                        // Returning here still runs the finally, so the active request's flag is
                        // released during unload too.
                        if (_unloading || !_running) return;
                        HandleCommandOnGameFiber(cmd);
                    }
                    finally
                    {
                        if (requestId == _activeRequestSerial)
                        {
                            _processing = false;
                            DispatchRadioUi.IsProcessing = false;
                        }
                    }
                }, "AIDispatch.HandleCommand");
            }
            catch (Exception ex)
            {
                Logger.Log("ProcessAudioWorker failed: " + ex);
                // Cleared before scheduling feedback, so a failed request does not leave the loop
                // blocked even if unloading stops the feedback fiber.
                if (requestId == _activeRequestSerial)
                {
                    _processing = false;
                    DispatchRadioUi.IsProcessing = false;
                }

                if (_unloading || !_running) return;
                // Failure sounds and notifications go through a game fiber because this catch runs
                // on the worker thread.
                GameFiber.StartNew(delegate
                {
                    if (_unloading || !_running) return;
                    RadioSounds.PlayFail();
                    ScannerAudio.PlayClarify();
                    DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
                    if (Settings.ShowFailureNotifications) Game.DisplayNotification("~o~AI Dispatch~s~~n~" + Settings.FailureText);
                }, "AIDispatch.ProcessAudioFailure");
            }
        }

        /// <summary>
        /// Gates run in a fixed order, each ending in Failure feedback: null command, API error,
        /// empty transcript, weak transcript, minimum confidence and safe-mode high-risk
        /// confidence. Only a command that passes them all reaches MultiUnitRequests.Execute, whose
        /// bool selects success or failure feedback.
        /// </summary>
        private static void HandleCommandOnGameFiber(DispatchCommand cmd)
        {
            if (cmd == null)
            {
                Failure("No command detected.", true);
                return;
            }

            // With FeedbackOnApiError off, an API-error command is not stopped here and goes on
            // through the remaining gates.
            if (cmd.ApiError && Settings.FeedbackOnApiError)
            {
                Failure("AI service error. " + Shorten(cmd.Notes, 90), true);
                return;
            }

            if (Settings.BlockEmptyTranscriptActions && IsEmptyTranscriptAction(cmd))
            {
                Logger.Log("Command blocked: empty transcript returned actionable intent='" + Safe(cmd.Intent) + "' source=" + Safe(cmd.Source));
                Failure(Settings.FailureText + " No clear speech detected.", true);
                return;
            }

            // These run before the weak-transcript and confidence gates, so chain state and the
            // next prompt quantity are updated even for commands rejected below.
            DispatchChainState.TryHandlePending(cmd);
            DispatchActions.ApplyCalloutPendingContext(cmd);
            DispatchChainState.SetNextPromptQuantity(cmd.Quantity);

            // Safety gate: Gemini sometimes returns a plausible-looking action from
            // empty/near-empty/generic audio. Treat weak transcript + actionable intent
            // as bogus and ask for a clear repeat instead of firing backup/NOOSE/pursuit gear.
            if (Settings.BlockWeakTranscripts && IsWeakTranscriptForIntent(cmd))
            {
                Logger.Log("Command blocked: weak/unclear transcript heard='" + Safe(cmd.HeardText) + "' intent=" + Safe(cmd.Intent) + " confidence=" + cmd.Confidence.ToString("0.00"));
                Failure(Settings.FailureText + " Unclear transmission.", true);
                return;
            }

            // Example: with MinimumConfidence 0.6, a command at 0.55 stops here. The failure
            // sounds always play; the notification appears only when FeedbackOnLowConfidence is
            // on.
            if (cmd.Confidence < Settings.MinimumConfidence)
            {
                Logger.Log("Command confidence too low: " + cmd.Confidence);
                Failure(Settings.FailureText + " Confidence " + cmd.Confidence.ToString("0.00"), Settings.FeedbackOnLowConfidence);
                return;
            }

            // Example: a noose intent at 0.7 with DangerousActionMinimumConfidence 0.85 is blocked
            // here even if it passed the general minimum.
            if (Settings.SafeModeEnabled && IsDangerousIntent(cmd.Intent) && cmd.Confidence < Settings.DangerousActionMinimumConfidence)
            {
                Logger.Log("Dangerous intent blocked by safe mode: " + cmd.Intent + " confidence=" + cmd.Confidence);
                Failure("Confirm high-risk request. Say it again clearly.", true);
                return;
            }

            bool preActionAudioPlayed = false;
            if (ShouldPlayCustomVoiceBeforeBackend(cmd))
            {
                preActionAudioPlayed = ScannerAudio.PlayForCommand(cmd);
                if (preActionAudioPlayed && Settings.CustomVoicePreActionPauseMilliseconds > 0)
                {
                    // A failed pause is ignored so the action still runs.
                    try { GameFiber.Sleep(Settings.CustomVoicePreActionPauseMilliseconds); }
                    catch { }
                }
            }
            bool ok = MultiUnitRequests.Execute(cmd);
            if (ok)
            {
                if (Settings.VerboseActionLogging)
                {
                    Logger.Log("Action result: intent=" + Safe(cmd.Intent) +
                        " success=True" +
                        " status=INVOKED_UNVERIFIED" +
                        " note=Handler returned success. Some Policing Redefined/LSPDFR requests do not expose a verification result.");
                }
                // Dispatch context changes only after a successful action.
                DispatchContext.UpdateAfterCommand(cmd.Intent, cmd.HeardText);
                // A command marked AcknowledgementPlayed skips this second playback; otherwise the
                // mode and the pre-action result decide.
                if (!cmd.AcknowledgementPlayed && ShouldPlayCustomVoiceAfterBackend(cmd, preActionAudioPlayed))
                {
                    ScannerAudio.PlayForCommand(cmd);
                }
                DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
                ShowDebugResult(cmd);
                if (Settings.ShowActionSuccessOnScreen)
                {
                    // Policing Redefined/LSPDFR calls are invocation-level here; some modded calls return false internally
                    // or do not expose a verifiable status. Keep this as "sent/requested" rather than over-claiming proof.
                    Game.DisplayNotification("~b~AI Dispatch~s~~n~Action sent: ~g~" + Safe(cmd.Intent) + "~s~");
                }
            }
            else
            {
                Logger.Log("Action result: intent=" + Safe(cmd.Intent) + " success=False reason=No matching/working handler returned success.");
                if (Settings.ShowActionFailuresOnScreen)
                {
                    Game.DisplayNotification("~o~AI Dispatch~s~~n~Request understood, but action could not be completed.~n~Intent: " + Safe(cmd.Intent));
                }
                // Failure sounds always play; FeedbackOnUnknown only controls the notification.
                Failure(Settings.FailureText, Settings.FeedbackOnUnknown);
            }
        }

        /// <summary>
        /// ScannerReplacement and ChainsOnly speak only for status changes, safe service
        /// confirmations and thanks. Any other mode speaks after the action unless pre-action audio
        /// already played and replay is not enabled. Example: ChainsOnly with request_tow returns
        /// true, with request_backup false. Any exception returns false.
        /// </summary>
        private static bool ShouldPlayCustomVoiceAfterBackend(DispatchCommand cmd, bool preActionAudioPlayed)
        {
            try
            {
                if (cmd == null) return false;

                if (!Settings.EnableScannerAcknowledgements) return false;

                string mode = Settings.CustomVoiceMode == null ? "" : Settings.CustomVoiceMode.Trim();
                string intent = cmd.Intent == null ? "" : cmd.Intent.Trim().ToLowerInvariant();

                // Scanner replacement modes speak only for status changes, safe service
                // confirmations and thanks.
                if (string.Equals(mode, "ScannerReplacement", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(mode, "ChainsOnly", StringComparison.OrdinalIgnoreCase))
                {
                    if (Settings.PlayAudioForStatusChanges && IsStatusIntent(intent)) return true;
                    if (IsSafeServiceConfirmationIntent(intent)) return true;
                    return intent == "thank_you";
                }

                // Takeover mode: custom audio is already played before the action when safe.
                // Do not replay unless the user opts in.
                if (preActionAudioPlayed && !Settings.CustomVoiceAlsoPlayAfterBackendAction)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsStatusIntent(string intent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(intent)) return false;
                intent = intent.Trim().ToLowerInvariant();
                // Example: " Status_Busy " becomes "status_busy" and matches the prefix;
                // "code_four" and "one_95_in_custody" need exact matches.
                return intent.StartsWith("status_") || intent == "code_four" || intent == "one_95_in_custody";
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSafeServiceConfirmationIntent(string intent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(intent)) return false;
                intent = intent.Trim().ToLowerInvariant();

                // These are operational confirmations. They are useful as scanner
                // replacement acknowledgements: the requested resource actually went out
                // through Policing Redefined/LSPDFR, so dispatch may safely confirm it.
                // Do not make destructive or pure-conversation actions speak this way.
                if (intent.StartsWith("request_ems")) return true;
                if (intent.StartsWith("request_fire")) return true;
                if (intent == "request_tow") return true;
                if (intent == "request_coroner") return true;
                if (intent == "request_prisoner_transport") return true;
                if (intent == "request_air_pursuit" || intent == "request_noose_air_pursuit") return true;
                if (intent == "request_spike_strips") return true;
                if (intent == "request_pit" || intent == "request_pit_maneuver") return true;
                if (intent == "traffic_control_stop" || intent == "traffic_control_slow" || intent == "traffic_control_clear") return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pre-action audio plays only in Takeover mode with both acknowledgement settings on.
        /// Empty, unknown, clarify, callout accept/decline and chain prompt intents are excluded,
        /// so those keep their normal order.
        /// </summary>
        private static bool ShouldPlayCustomVoiceBeforeBackend(DispatchCommand cmd)
        {
            try
            {
                if (cmd == null) return false;
                if (!Settings.EnableScannerAcknowledgements) return false;
                if (!Settings.CustomVoicePlayBeforeBackendAction) return false;
                if (!string.Equals(Settings.CustomVoiceMode, "Takeover", StringComparison.OrdinalIgnoreCase)) return false;

                string intent = cmd.Intent == null ? "" : cmd.Intent.Trim().ToLowerInvariant();
                if (intent.Length == 0) return false;
                if (intent == "unknown" || intent == "clarify") return false;

                // Do not interrupt important clarification/queue prompts. These are part
                // of the transcript-only return chain and should stay fast and clean.
                if (intent == "accept_callout" || intent == "decline_callout") return false;
                if (intent == "ask_backup_response_code" || intent == "chain_prompt_multi_ems" || intent == "chain_prompt_multi_fire") return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the message from the enabled parts. If all are off or empty, a plain accepted
        /// line is shown instead. The quantity suffix appears only above 1, e.g. " x2".
        /// </summary>
        private static void ShowDebugResult(DispatchCommand cmd)
        {
            if (!Settings.DebugNotifications) return;
            try
            {
                string msg = "";
                if (Settings.ShowHeardText && !String.IsNullOrWhiteSpace(cmd.HeardText)) msg += "Heard: ~y~" + Shorten(cmd.HeardText, 80) + "~s~~n~";
                if (Settings.ShowIntent) msg += "Intent: ~g~" + cmd.Intent + "~s~" + (cmd.Quantity > 1 ? " x" + cmd.Quantity.ToString() : "");
                if (Settings.ShowConfidence) msg += "  Conf: ~b~" + cmd.Confidence.ToString("0.00") + "~s~";
                if (String.IsNullOrWhiteSpace(msg)) msg = "Command accepted: ~g~" + cmd.Intent + "~s~";
                Game.DisplayNotification("~b~AI Dispatch~s~~n~" + msg);
            }
            catch { }
        }

        /// <summary>
        /// Sounds and the radio-wave reply always play; show and ShowFailureNotifications together
        /// only decide the notification.
        /// </summary>
        private static void Failure(string message, bool show)
        {
            Logger.Log("Failure feedback: " + message);
            RadioSounds.PlayFail();
            ScannerAudio.PlayClarify();
            DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
            if (show && Settings.ShowFailureNotifications) Game.DisplayNotification("~o~AI Dispatch~s~~n~" + message);
        }

        /// <summary>
        /// True only for a blank transcript with an actionable intent. The exception is source
        /// "generate_content" with confidence at or above MinimumConfidence. Example: heard "",
        /// intent request_tow, source "" gives true; the same with generate_content at 0.9 against
        /// a 0.6 minimum gives false.
        /// </summary>
        private static bool IsEmptyTranscriptAction(DispatchCommand cmd)
        {
            try
            {
                if (cmd == null) return false;

                string heard = Safe(cmd.HeardText).Trim();
                if (heard.Length > 0) return false;

                string intent = Safe(cmd.Intent).Trim().ToLowerInvariant();
                if (intent.Length == 0 || intent == "unknown" || intent == "clarify" || intent == "chain_noop") return false;

                string source = Safe(cmd.Source).Trim().ToLowerInvariant();
                if (source == "generate_content" && cmd.Confidence >= Settings.MinimumConfidence) return false;

                return true;
            }
            catch { return false; }
        }

        private static bool IsWeakTranscriptForIntent(DispatchCommand cmd)
        {
            try
            {
                if (cmd == null) return false;
                string intent = Safe(cmd.Intent).ToLowerInvariant();
                if (intent == "unknown" || intent == "clarify") return false;
                string heard = Safe(cmd.HeardText).ToLowerInvariant();
                // Blank transcripts return false here and are left to the empty-transcript gate.
                if (string.IsNullOrWhiteSpace(heard)) return false;

                // Normalize punctuation to spaces so the transcript splits into plain words.
                string safeHeard = heard;
                // Hyphens are not replaced, so "10-4" stays whole and still matches the "10-"
                // radio term.
                char[] punctuation = new char[] { '.', ',', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']' };
                for (int p = 0; p < punctuation.Length; p++) safeHeard = safeHeard.Replace(punctuation[p], ' ');
                while (safeHeard.Contains("  ")) safeHeard = safeHeard.Replace("  ", " ");
                safeHeard = safeHeard.Trim();
                if (safeHeard.Length == 0) return false;

                string[] words = safeHeard.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int meaningfulWords = 0;
                for (int i = 0; i < words.Length; i++)
                {
                    string w = words[i].Trim();
                    // Call-sign fillers are skipped and one-letter words are not counted. Example:
                    // "dispatch, show me" keeps only "show", so meaningfulWords is 1.
                    if (w == "dispatch" || w == "despatch" || w == "this" || w == "the" || w == "a" || w == "an" || w == "me" || w == "my") continue;
                    if (w.Length >= 2) meaningfulWords++;
                }

                string[] radioTerms = new string[] {
                    "10-", "code", "plate", "ped", "person", "run", "check", "warrant", "vin", "tow", "ems", "medic", "ambulance",
                    "fire", "k9", "dog", "backup", "unit", "officer", "panic", "swat", "noose", "coroner", "transport", "traffic",
                    "stop", "slow", "clear", "available", "busy", "responding", "route", "station", "hospital", "jail", "court",
                    "gas", "impound", "pursuit", "chase", "fleeing", "pit", "spike", "air", "heli", "helicopter", "felony", "custody", "arrest" };
                bool hasRadioOrSituationTerms = false;
                for (int k = 0; k < radioTerms.Length; k++)
                {
                    // Matching is by substring with no case distinction, so "ems" also matches
                    // inside "items" and "stop" inside "stopped".
                    if (safeHeard.IndexOf(radioTerms[k], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasRadioOrSituationTerms = true;
                        break;
                    }
                }

                // A one-word transcript with no known radio context is rejected
                // even if Gemini reports higher confidence.
                if (meaningfulWords <= 1 && !hasRadioOrSituationTerms) return true;

                // Very short generic fillers that previously caused false actions.
                string[] weakFillers = new string[] { "especially", "show me", "dispatch show me", "dispatch in", "dispatching", "this batch", "this patch", "this special", "specialment" };
                for (int i = 0; i < weakFillers.Length; i++)
                {
                    // An exact filler match is always weak; a filler followed by more words is
                    // weak only without radio terms. Example: "show me a tow" has a radio term, so
                    // it passes and falls through to false.
                    if (safeHeard == weakFillers[i] || (safeHeard.StartsWith(weakFillers[i] + " ") && !hasRadioOrSituationTerms)) return true;
                }
            }
            catch { }
            // Exceptions also land here, so a failed check lets the command through.
            return false;
        }

        private static bool IsDangerousIntent(string intent)
        {
            if (string.IsNullOrWhiteSpace(intent)) return false;
            intent = intent.ToLowerInvariant();
            // Substring matching, so "request_noose_air_pursuit" matches twice. Some of these
            // intents also count as safe service confirmations for after-action audio.
            return intent.Contains("panic") || intent.Contains("officer_down") || intent.Contains("swat") || intent.Contains("noose") ||
                intent.Contains("felony") || intent.Contains("code5") || intent.Contains("spike") || intent.Contains("air_pursuit") || intent.Contains("request_pit");
        }

        /// <summary>
        /// Collapses line breaks and repeated spaces, then cuts to max characters including the
        /// ellipsis. Example: max 10 turns "Request backup now" into "Request...". A max below 3
        /// yields only "...".
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (String.IsNullOrWhiteSpace(text)) return "";
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            while (text.Contains("  ")) text = text.Replace("  ", " ");
            if (text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Null or whitespace becomes "", so callers can chain string methods and log without null
        /// checks.
        /// </summary>
        private static string Safe(string text)
        {
            if (String.IsNullOrWhiteSpace(text)) return "";
            return text.Replace("\r", " ").Replace("\n", " ").Trim();
        }

    }

    /// <summary>
    /// The defaults describe an empty, non-actionable result: intent "unknown", confidence 0 and
    /// quantity 1.
    /// </summary>
    internal sealed class DispatchCommand
    {
        public string Intent = "unknown";
        public double Confidence = 0;
        public string Notes = "";
        /// <summary>
        /// Checked by the first gates in HandleCommandOnGameFiber; with FeedbackOnApiError off the
        /// flag does not stop the command.
        /// </summary>
        public bool ApiError = false;
        public string RawText = "";
        public string HeardText = "";
        /// <summary>
        /// Only "generate_content" is compared against, in IsEmptyTranscriptAction.
        /// </summary>
        public string Source = "";
        /// <summary>
        /// Passed to DispatchChainState.SetNextPromptQuantity; the debug notification shows it only
        /// when above 1.
        /// </summary>
        public int Quantity = 1;
        /// <summary>
        /// When true, HandleCommandOnGameFiber skips the after-action acknowledgement.
        /// </summary>
        public bool AcknowledgementPlayed = false;
    }
}
