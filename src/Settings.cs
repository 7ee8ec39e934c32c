/*
 * Holds every tunable of the dispatch add-on as public static fields, whose initializers serve as
 * the defaults, and fills them from one INI file in a single call to Load. Load walks the file
 * section by section and passes each field's current value as the fallback, so a missing key
 * leaves the field unchanged. Numbers and key names stored as text go through TryParse and are
 * assigned only when parsing succeeds; decimals are read with a dot whatever the system's
 * culture. A few values are clamped or remapped as they are read, and
 * phrase text is pulled from a side file once its switch and file name are known. The last step
 * overwrites the speech-model fields with fixed values whatever the file held, and any exception
 * is logged and ends the remaining reads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Rage;

namespace AIDispatch
{
    /// <summary>
    /// All state is static and shared by the whole process: nothing is instantiated, every reader
    /// sees the same fields, and a call to Load changes them in place for all callers at once. The
    /// field initializers give the values in use before Load runs, and the fallbacks Load hands the
    /// INI reader for keys that are missing.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// This is a compile-time constant, so Load never touches it and no INI entry can change
        /// it; code compiled against it gets the text built in.
        /// </summary>
        public const string Version = "0.90.0-alpha-g25-public-calloutendfix-pr-v1.0.0.5";

        /// <summary>
        /// These four are read from the [General] section under the same key names as the fields.
        /// </summary>
        public static bool Enabled = true;
        public static bool ShowStartupNotification = true;
        public static bool DebugNotifications = false;
        public static bool OnlyWhileOnDuty = false;

        /// <summary>
        /// Stored as a Windows Forms Keys value. Load reads it as text from [Controls]
        /// DispatchTalkKey and parses it case-insensitively, so "capital", "CAPITAL" and the enum
        /// alias "CapsLock" all give the same key, while an unknown name leaves the current key in
        /// place.
        /// </summary>
        public static Keys DispatchTalkKey = Keys.Capital;
        public static bool HoldToTalk = true;
        /// <summary>
        /// Both recording limits and the release tail are plain integer milliseconds read from
        /// [Controls] under the same names as the fields.
        /// </summary>
        public static int MinimumRecordingMilliseconds = 800;
        public static int MaximumRecordingMilliseconds = 12000;

        // v0.89.17: short tail after PTT. Lets the last word finish and captures follow-up words
        // such as "stage a mile from there. Code 3" before the WAV is submitted.
        public static int ReleaseTailMilliseconds = 260;

        // v0.89.17: controller support is offered via keyboard-service control model.
        // The game resolves control input into keyboard events; if no compatible XInput P2 controller
        // is connected, keyboard remains the safe fallback.
        public static bool ControllerSupportEnabled = false;
        /// <summary>
        /// The control numbers are kept as raw integers read from [Controls] ControllerTalkControl
        /// and ControllerMenuControl; Load neither translates nor checks them.
        /// </summary>
        public static int ControllerTalkControl = 249;
        public static int ControllerMenuControl = 244;

        // v0.89.18: dispatch request lifecycle/interrupt.
        public static bool AllowInterruptWhileProcessing = true;
        /// <summary>
        /// The three interrupt switches come from the [DispatchInterrupt] section, with key names
        /// equal to the field names.
        /// </summary>
        public static bool CancelPreviousRequestOnNewPTT = true;
        public static bool IgnoreCanceledResults = true;

        // v0.89.20: no-speech / silence guard.
        // If a PTT recording appears silent or nearly silent, do not submit it to Gemini.
        // This avoids hallucinated dispatch actions like code 3 backup after a null transmission.
        public static bool NoSpeechDetectionEnabled = true;
        /// <summary>
        /// The master switch above is read from [NoSpeechDetection] under the key Enabled rather
        /// than its field name; this switch and FeedbackOnNoSpeech keep their own names in that
        /// section.
        /// </summary>
        public static bool SkipSilentRecordings = true;
        /// <summary>
        /// The three silence thresholds are doubles read as text and parsed with double.TryParse
        /// with a dot as the decimal mark, whatever the system's culture, so a blank or non-numeric
        /// entry keeps the value shown here. The fallback text given to ReadString is the value's
        /// own ToString, so an absent key leaves the value as it is.
        /// </summary>
        public static double SilenceRmsThreshold = 0.0045;
        public static double SilencePeakThreshold = 0.020;
        public static double SilencePercentThreshold = 94.0;
        public static bool FeedbackOnNoSpeech = true;

        /// <summary>
        /// Read verbatim from [Gemini] ApiKey; Load does not trim or check the text.
        /// </summary>
        public static string ApiKey = "PUT_YOUR_GEMINI_API_KEY_HERE";
        /// <summary>
        /// Whatever [Gemini] Model holds, a Load that completes ends by overwriting this with the
        /// fixed native-audio model name set in EnforceBuildChannelModelLock, so the INI entry
        /// never outlasts Load.
        /// </summary>
        public static string Model = "gemini-2.5-flash";
        /// <summary>
        /// Also set to an empty string by the model lock at the end of Load, whatever the INI
        /// holds.
        /// </summary>
        public static string FallbackModels = "";
        /// <summary>
        /// The template contains {MODEL} and {API_KEY} tokens and is stored exactly as read from
        /// [Gemini] ApiEndpoint; nothing in this class substitutes them.
        /// </summary>
        public static string ApiEndpoint = "https://generativelanguage.googleapis.com/v1beta/models/{MODEL}:generateContent?key={API_KEY}";
        /// <summary>
        /// The request timeout in integer milliseconds from [Gemini] TimeoutMilliseconds, stored as
        /// read.
        /// </summary>
        public static int TimeoutMilliseconds = 25000;
        /// <summary>
        /// Read from [LiveApi] UseLiveApi and then forced to true by the model lock, so after a
        /// Load that completes it is always true.
        /// </summary>
        public static bool UseLiveApi = false;
        /// <summary>
        /// Cleared twice during Load: once right after NativeAudioOnly is read if that switch is
        /// on, and again unconditionally by the model lock. A completed Load therefore always
        /// leaves it false.
        /// </summary>
        public static bool FallbackToGenerateContentOnLiveFailure = false;
        /// <summary>
        /// Forced to true by the model lock after being read. The earlier check in Load acts on the
        /// value taken from the INI, before the lock runs.
        /// </summary>
        public static bool NativeAudioOnly = false;
        /// <summary>
        /// The tool-call and intent-recovery switches are plain booleans from [LiveApi] under the
        /// same key names, and the model lock leaves them untouched.
        /// </summary>
        public static bool ExecuteOnFirstValidToolCall = true;
        public static bool CancelLiveAfterToolCall = true;
        public static bool RecoverIntentFromLiveText = true;
        public static bool RecoverIntentFromInputTranscript = true;
        /// <summary>
        /// The [LiveApi] timeouts and waits are integer milliseconds stored as read, with no
        /// ordering enforced between them.
        /// </summary>
        public static int LiveToolCallTimeoutMilliseconds = 8000;
        public static int LiveOverallTimeoutMilliseconds = 12000;
        /// <summary>
        /// Empty by default. The model lock sets it to the same model name as Model, so both fields
        /// hold the same identifier after Load.
        /// </summary>
        public static string LiveModel = "";
        /// <summary>
        /// Stored as read from [LiveApi] LiveEndpoint; the model lock does not touch it.
        /// </summary>
        public static string LiveEndpoint = "wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent";
        public static bool LiveApiKeyInQuery = true;
        public static int LiveTimeoutMilliseconds = 12000;
        public static int LiveSetupWaitMilliseconds = 8000;
        public static int LiveResponseWaitMilliseconds = 8000;
        /// <summary>
        /// The chunk size in bytes and the delay between chunks are integers from [LiveApi], stored
        /// as read.
        /// </summary>
        public static int LiveAudioChunkBytes = 6400;
        public static int LiveChunkDelayMilliseconds = 5;
        /// <summary>
        /// These three are read from [LiveApi] and then reset by the model lock to true, false and
        /// "AUDIO", so the INI values only last until the end of Load.
        /// </summary>
        public static bool LiveUseCompactPrompt = true;
        public static bool LiveIncludeCustomPhrasesInPrompt = false;
        public static string LiveResponseModality = "AUDIO";

        /// <summary>
        /// Parsed from the text of [Recognition] MinimumConfidence with double.TryParse; text that
        /// cannot be parsed keeps 0.50.
        /// </summary>
        public static double MinimumConfidence = 0.50;
        /// <summary>
        /// Read from [Recognition] under the same key name as the field.
        /// </summary>
        public static bool LogRawGeminiResponse = false;

        /// <summary>
        /// The device and format integers come from [Audio], while the clean-up switches and
        /// thresholds below come from [AudioClarity]. In both sections the key names match the
        /// field names.
        /// </summary>
        public static int DeviceNumber = 0;
        public static int SampleRate = 16000;
        public static int Channels = 1;
        public static bool AudioPreProcessingEnabled = false;
        public static bool TrimSilence = false;
        /// <summary>
        /// Each double in this group is read as text and assigned only if it parses. The booleans
        /// and TrimSilencePaddingMilliseconds use the INI reader's typed calls instead.
        /// </summary>
        public static double TrimSilenceThreshold = 0.006;
        public static bool NoiseGateEnabled = false;
        public static double NoiseGateThreshold = 0.004;
        public static int TrimSilencePaddingMilliseconds = 180;
        public static bool NormalizeAudio = false;
        public static double NormalizeTargetPeak = 0.82;
        public static double MaxNormalizeGain = 2.75;
        public static double InputGain = 1.0;
        public static bool SoftLimitAudio = false;
        public static bool LogAudioStats = false;

        /// <summary>
        /// UsePolicingRedefined and NotifyUnknownCommand come from [Actions]; ShowHeardText through
        /// VerboseActionLogging come from [Debug].
        /// </summary>
        public static bool UsePolicingRedefined = true;
        public static bool NotifyUnknownCommand = true;

        public static bool ShowHeardText = false;
        public static bool ShowIntent = false;
        public static bool ShowConfidence = false;
        public static bool ShowFailureNotifications = true;
        public static bool ShowActionFailuresOnScreen = true;
        public static bool ShowActionSuccessOnScreen = true;
        public static bool VerboseActionLogging = true;

        /// <summary>
        /// The two Block flags are read from [Recognition], while the other flags in this group
        /// come from [Debug].
        /// </summary>
        public static bool BlockWeakTranscripts = false;
        public static bool BlockEmptyTranscriptActions = true;
        public static bool LogVerboseLiveJson = false;
        public static bool LogHeardText = true;
        public static bool TesterDebugMode = true;
        public static bool TesterDebugOnScreen = false;

        // v0.89.17: contextual follow-up memory. Ambiguous follow-ups ("send two units", "tonight",
        // "call that number") can use the most recent known target/location/action without weakening
        // safety gates or old-memory freshness checks.
        public static bool ContextMemoryEnabled = true;
        /// <summary>
        /// Read from [ContextMemory] under the shorter keys Enabled, MemorySeconds and
        /// AffectsVagueBackup rather than the field names.
        /// </summary>
        public static int ContextMemorySeconds = 240;
        public static bool ContextAffectsVagueBackup = true;

        // v0.89.14: controlled multi-unit follow-ups. If the model explicitly returns unit_count/unit_quantity=2 or 3, AIDispatch issues the same backup action a small number of times while keeping backup_type unique and non-conflicting.
        public static bool MultiUnitRequestsEnabled = true;
        /// <summary>
        /// Load clamps this to the range 1 to 3 after reading [MultiUnitRequests] MaxPerRequest: a
        /// stored 0 or a negative number becomes 1, and a stored 5 becomes 3. The neighbouring
        /// settings use keys such as DelayBetweenRequestsMs, AllowVagueQuantity, CoupleMeans and
        /// FewMeans.
        /// </summary>
        public static int MultiUnitMaximumPerRequest = 3;
        public static int MultiUnitDelayMilliseconds = 800;
        public static bool MultiUnitAllowVagueQuantity = true;
        /// <summary>
        /// Read as plain integers from [MultiUnitRequests] CoupleMeans and FewMeans; of the
        /// multi-unit values, only the maximum above is clamped.
        /// </summary>
        public static int MultiUnitCoupleMeans = 2;
        public static int MultiUnitFewMeans = 3;
        /// <summary>
        /// Read from [MultiUnitRequests] under the keys UsePrDirectApiWithoutDispatchAudio and
        /// PlaySingleCustomAck, without the MultiUnit prefix.
        /// </summary>
        public static bool MultiUnitUsePrDirectApiWithoutDispatchAudio = true;
        public static bool MultiUnitPlaySingleCustomAck = true;
        // v0.89.18.25: stable multi-step scanner chains. This layer tracks last known traffic-stop/PIT/scene context and drives cautious follow-up prompts, including multiple injured and fire escalation.
        public static bool ChainCommandsEnabled = true;
        /// <summary>
        /// The [ChainCommands] keys drop the Chain prefix, so ChainRequireAudio is read from
        /// RequireAudio and ChainCommandsEnabled from Enabled.
        /// </summary>
        public static bool ChainRequireAudio = true;
        public static int ChainPromptTimeoutSeconds = 25;
        public static bool ChainMultipleInjuredEnabled = true;
        public static bool ChainFireEscalationEnabled = true;
        public static bool ChainDangerReturnEnabled = true;
        public static bool ChainCleanReturnEnabled = true;
        /// <summary>
        /// The general clean-return delay is stored as read, while the ped and vehicle delays below
        /// are adjusted after reading.
        /// </summary>
        public static int ChainCleanReturnDelayMilliseconds = 8500;
        /// <summary>
        /// After reading, a value of exactly 4500 is replaced with 2500, the default shown here,
        /// and any negative value becomes 0. So 4500 gives 2500, -100 gives 0, and 4499 or 4600
        /// stay as written.
        /// </summary>
        public static int ChainCleanPedReturnDelayMilliseconds = 2500;
        /// <summary>
        /// A negative value read from the INI is raised to 0; zero and positive values are kept.
        /// </summary>
        public static int ChainCleanVehicleReturnDelayMilliseconds = 8000;
        public static bool ChainCleanReturnRequireAudio = true;
        public static bool ChainDangerFollowupOnlyAfterPrReturn = false;
        /// <summary>
        /// Raised to 0 if the INI gives a negative number.
        /// </summary>
        public static int ChainDangerFollowupDelayMilliseconds = 4500;
        /// <summary>
        /// A lookup name stored as read from DangerFollowupAudioKey; Load does not check it against
        /// any file or table.
        /// </summary>
        public static string ChainDangerFollowupAudioKey = "danger_backup_question";
        /// <summary>
        /// Read from [ChainCommands] as DangerAskBackupYesNoFirst,
        /// DangerAskQuantityAndCodeOnlyAfterYes and BackupCodePromptEnabled.
        /// </summary>
        public static bool ChainDangerAskBackupYesNoFirst = true;
        public static bool ChainDangerAskQuantityAndCodeOnlyAfterYes = true;
        public static bool ChainBackupCodePromptEnabled = true;
        /// <summary>
        /// Kept as a file name read from [ChainCommands] AudioFile. Load passes the INI path, not
        /// this value, to DispatchChainAudio.Load.
        /// </summary>
        public static string ChainAudioFile = "AIDispatch_ChainAudio.txt";
        /// <summary>
        /// Read from [CalloutVoice] under the key AcceptEnabled.
        /// </summary>
        public static bool CalloutVoiceAcceptEnabled = true;

        // PolicingRedefined SeenCallout key defaults are Y / Left Control. Voice accept presses
        // the LSPDFR callout accept key only after a real spoken acceptance is parsed.
        // Default safe mode prefers real key sends and can fall back to reflection only if keys are unavailable.
        public static bool CalloutAcceptPreferApi = false;
        /// <summary>
        /// The [CalloutVoice] keys drop the CalloutAccept prefix: PreferApi, UseKeyFallback,
        /// ReadLspdfrKeysIni, AcceptKeyHoldMilliseconds and VerifyDelayMilliseconds.
        /// </summary>
        public static bool CalloutAcceptUseKeyFallback = true;
        public static bool CalloutAcceptReadLspdfrKeysIni = true;
        /// <summary>
        /// Kept as text and not parsed into Keys here. Four INI keys can set it: AcceptKey,
        /// AcceptCalloutKey, CalloutAcceptKey and LSPDFRAcceptCalloutKey. They are read in that
        /// order, each with the previous result as fallback, so the last one present wins.
        /// </summary>
        public static string CalloutAcceptKey = "Y";
        /// <summary>
        /// Two keys can set it: AcceptModifierKey, then AcceptCalloutModifierKey, and the second
        /// wins when both are present. The text "None" is kept as plain text.
        /// </summary>
        public static string CalloutAcceptModifierKey = "None";
        public static int CalloutAcceptKeyHoldMilliseconds = 220;
        public static int CalloutAcceptVerifyDelayMilliseconds = 900;

        /// <summary>
        /// A comma-separated order list stored as one string from [ReturnChains]
        /// ReturnDataPriority; Load neither splits it nor checks the names.
        /// </summary>
        public static string ReturnDataPriority = "PolicingRedefined,ReportsPlus,LSPDFR";
        public static bool ReportsPlusLookupEnabled = true;
        /// <summary>
        /// Relative folder text stored as read; Load does not resolve it against any base
        /// directory.
        /// </summary>
        public static string ReportsPlusDataFolder = @"ReportsPlus\data";
        /// <summary>
        /// Read from [ReturnChains] under the key AllowLspdfrFallback.
        /// </summary>
        public static bool AllowLspdfrReturnFallback = true;

        /// <summary>
        /// The feedback switches and FailureText come from [FailureFeedback] under the same key
        /// names as the fields.
        /// </summary>
        public static bool FeedbackOnTooShort = false;
        public static bool FeedbackOnUnknown = true;
        public static bool FeedbackOnLowConfidence = true;
        public static bool FeedbackOnApiError = true;
        public static string FailureText = "10-9, repeat your last transmission.";

        /// <summary>
        /// The [RadioSounds] keys drop the Radio prefix, so this switch is read from Enabled and
        /// the static switch from StaticWhileRecording.
        /// </summary>
        public static bool RadioSoundsEnabled = false;
        public static bool RadioStaticWhileRecording = false;
        /// <summary>
        /// Relative sound paths stored as read from [RadioSounds] KeyDownSound, KeyUpSound,
        /// FailSound and StaticLoopSound.
        /// </summary>
        public static string RadioKeyDownSound = @"sounds\radio_start.wav";
        public static string RadioKeyUpSound = @"sounds\radio_end.wav";
        public static string RadioFailSound = @"sounds\radio_fail.wav";
        /// <summary>
        /// Read from [RadioSounds] Volume as text and parsed with double.TryParse; text that cannot
        /// be parsed keeps 1.0.
        /// </summary>
        public static double RadioSoundVolume = 1.0;
        public static string RadioStaticLoopSound = @"sounds\radio_static_loop.wav";

        /// <summary>
        /// The [RadioWave] keys drop the RadioWave prefix, so these switches come from Enabled,
        /// WidgetVisible and AlwaysVisible.
        /// </summary>
        public static bool RadioWaveEnabled = true;
        public static bool RadioWaveWidgetVisible = true;
        public static bool RadioWaveAlwaysVisible = false;
        /// <summary>
        /// Parsed case-insensitively from [RadioWave] MenuKey into Keys; an unknown name keeps F12.
        /// </summary>
        public static Keys RadioWaveMenuKey = Keys.F12;
        /// <summary>
        /// The position and size floats come from [RadioWave] X, Y, Width, Height and Scale. Each
        /// is parsed with float.TryParse and left unchanged if its text does not parse. The
        /// defaults are fractions below 1, such as X 0.235 and Width 0.125.
        /// </summary>
        public static float RadioWaveX = 0.235f;
        public static float RadioWaveY = 0.790f;
        public static float RadioWaveWidth = 0.125f;
        public static float RadioWaveHeight = 0.058f;
        public static float RadioWaveScale = 1.0f;
        /// <summary>
        /// The alpha and colour channels are plain integers from [RadioWave] with the prefix
        /// dropped, such as Alpha, BackgroundR, BarA and BorderG; Load stores them as read.
        /// </summary>
        public static int RadioWaveAlpha = 150;
        public static int RadioWaveEditAlpha = 200;
        public static int RadioWaveBackgroundR = 8;
        public static int RadioWaveBackgroundG = 18;
        public static int RadioWaveBackgroundB = 28;
        public static int RadioWaveTextR = 255;
        public static int RadioWaveTextG = 255;
        public static int RadioWaveTextB = 255;
        public static int RadioWaveTextA = 235;
        public static int RadioWaveBarR = 205;
        public static int RadioWaveBarG = 230;
        public static int RadioWaveBarB = 255;
        public static int RadioWaveBarA = 235;
        public static bool RadioWaveBorderEnabled = false;
        public static int RadioWaveBorderR = 220;
        public static int RadioWaveBorderG = 235;
        public static int RadioWaveBorderB = 255;
        public static int RadioWaveBorderA = 185;
        /// <summary>
        /// An integer bar count from [RadioWave] Bars. The three floats below come from
        /// BarWidthFactor, AnimationSpeed and RandomJitter and keep their values on a failed parse.
        /// </summary>
        public static int RadioWaveBars = 26;
        public static float RadioWaveBarWidthFactor = 0.36f;
        public static float RadioWaveAnimationSpeed = 8.0f;
        public static float RadioWaveRandomJitter = 0.04f;
        /// <summary>
        /// Milliseconds read from [RadioWave] ReplyMilliseconds.
        /// </summary>
        public static int RadioWaveReplyMilliseconds = 3000;
        /// <summary>
        /// All four labels default to the same text, but each has its own key (TalkingLabel,
        /// ProcessingLabel, ReplyLabel, EditorLabel), so they can be set to different texts.
        /// </summary>
        public static string RadioWaveTalkingLabel = "DISPATCH RADIO";
        public static string RadioWaveProcessingLabel = "DISPATCH RADIO";
        public static string RadioWaveReplyLabel = "DISPATCH RADIO";
        public static string RadioWaveEditorLabel = "DISPATCH RADIO";
        /// <summary>
        /// These two scales, the six offsets and BarsScale below are parsed from [RadioWave]
        /// through one shared scratch variable. Each keeps its old value if its own text fails to
        /// parse.
        /// </summary>
        public static float RadioWaveLabelTextScale = 0.42f;
        public static float RadioWavePitTextScale = 0.46f;
        public static bool RadioWaveVisibleOnlyWhileTalkKeyHeld = true;
        public static float RadioWaveLabelOffsetX = 0.0f;
        public static float RadioWaveLabelOffsetY = 0.0f;
        public static float RadioWavePitOffsetX = 0.0f;
        public static float RadioWavePitOffsetY = 0.0f;
        public static float RadioWaveBarsOffsetX = 0.0f;
        public static float RadioWaveBarsOffsetY = 0.0f;
        public static float RadioWaveBarsScale = 1.0f;
        /// <summary>
        /// Read from the [RadioWave] section under the same key name, even though the other pit
        /// settings sit in [PitAuthorization].
        /// </summary>
        public static bool PitStatusAlwaysVisibleDuringPursuit = true;

        /// <summary>
        /// Read from [RadioWave] under the key LockPlayerControlsInEditor.
        /// </summary>
        public static bool LockPlayerControlsInRadioWaveEditor = true;

        /// <summary>
        /// The [StatusWidget] keys drop the StatusWidget prefix: Enabled, X, Y, Scale, Alpha, and
        /// TextAvailable through TextOnScene.
        /// </summary>
        public static bool StatusWidgetEnabled = true;
        /// <summary>
        /// The position and scale are parsed as floats and reuse the scratch variable from the
        /// radio-wave reads, keeping their values when parsing fails.
        /// </summary>
        public static float StatusWidgetX = 0.155f;
        public static float StatusWidgetY = 0.900f;
        public static float StatusWidgetScale = 0.90f;
        public static string StatusWidgetTextAvailable = "10-8 AVAILABLE";
        public static string StatusWidgetTextOffDuty = "10-7 OFF DUTY";
        public static string StatusWidgetTextBusy = "BUSY";
        public static string StatusWidgetTextTrafficStop = "TRAFFIC STOP";
        public static string StatusWidgetTextOnScene = "ON SCENE";
        public static int StatusWidgetAlpha = 220;

        /// <summary>
        /// The [RadioAnimation] switches are read as Enabled, OnlyOnFoot, DisableInVehicle and
        /// MouthAnimationEnabled.
        /// </summary>
        public static bool RadioAnimationEnabled = true;
        /// <summary>
        /// The mode name is kept as text from [RadioAnimation] Mode; Load does not check it against
        /// a list.
        /// </summary>
        public static string RadioAnimationMode = "ShoulderMic";
        public static bool RadioAnimationOnlyOnFoot = true;
        public static bool RadioAnimationDisableInVehicle = true;
        public static int RadioAnimationStartDelayMilliseconds = 0;
        /// <summary>
        /// The model, dictionary and clip names are strings read from [RadioAnimation] with the
        /// Radio or RadioAnimation prefix dropped, such as PropModel, PropBone, InHandAnimDict and
        /// MouthAnimName.
        /// </summary>
        public static string RadioAnimationPropModel = "prop_cs_hand_radio";
        public static int RadioAnimationPropBone = 57005;
        public static string RadioInHandAnimDict = "cellphone@";
        public static string RadioInHandAnimName = "cellphone_text_read_base";
        public static bool RadioMouthAnimationEnabled = true;
        public static string RadioMouthAnimDict = "mp_facial";
        public static string RadioMouthAnimName = "mic_chatter";
        /// <summary>
        /// The offsets and rotations come from [RadioAnimation] PropOffsetX to PropOffsetZ and
        /// PropRotX to PropRotZ. They are parsed as floats and left as they are on a failed parse.
        /// </summary>
        public static float RadioPropOffsetX = 0.080f;
        public static float RadioPropOffsetY = 0.020f;
        public static float RadioPropOffsetZ = -0.020f;
        public static float RadioPropRotX = -80.0f;
        public static float RadioPropRotY = 0.0f;
        public static float RadioPropRotZ = 10.0f;

        /// <summary>
        /// Read from [PitAuthorization] Enabled. The fields below drop the Pit prefix there, as in
        /// EarlySeconds, AuthorizedAfterSeconds, RequestCooldownSeconds and UnauthorizedText.
        /// </summary>
        public static bool PitStatusEnabled = true;
        public static int PitEarlySeconds = 120;
        /// <summary>
        /// Parsed as a double from [PitAuthorization] EarlyAuthorizationChance; text that cannot be
        /// parsed keeps 0.05.
        /// </summary>
        public static double PitEarlyAuthorizationChance = 0.05;
        public static int PitAuthorizedAfterSeconds = 120;
        public static int PitRequestCooldownSeconds = 15;
        public static int PitAutoHideAfterPursuitSeconds = 30;
        public static string PitUnauthorizedText = "PIT: UNAUTHORIZED";
        public static string PitAuthorizedText = "PIT: AUTHORIZED";
        /// <summary>
        /// The colour channels come from [PitAuthorization] keys such as TextR, UnauthorizedG,
        /// AuthorizedB and StatusA, and are stored as read.
        /// </summary>
        public static int PitTextR = 255;
        public static int PitTextG = 255;
        public static int PitTextB = 255;
        public static int PitTextA = 235;
        public static int PitUnauthorizedR = 255;
        public static int PitUnauthorizedG = 0;
        public static int PitUnauthorizedB = 0;
        public static int PitAuthorizedR = 0;
        public static int PitAuthorizedG = 255;
        public static int PitAuthorizedB = 0;
        public static int PitStatusA = 245;

        /// <summary>
        /// Read from [PursuitDetection] under the key EnableVoicePursuitStart rather than its field
        /// name.
        /// </summary>
        public static bool VoicePursuitEnabled = false;
        /// <summary>
        /// The distance, speed and angle floats in this group are parsed with float.TryParse from
        /// [PursuitDetection] keys without the Pursuit prefix, such as SearchRadiusMeters and
        /// ForwardConeDegrees. A value that does not parse keeps the default.
        /// </summary>
        public static float PursuitSearchRadiusMeters = 65.0f;
        public static float PursuitMinimumSpeedMph = 0.0f;
        /// <summary>
        /// The pursuit booleans come from [PursuitDetection] under names such as
        /// IgnoreEmergencyVehicles, RequirePulloverTarget and EndAnyActiveLspdfrPursuit.
        /// </summary>
        public static bool PursuitIgnoreEmergencyVehicles = true;
        public static bool PursuitIgnoreParkedVehicles = false;
        public static bool PursuitRequireForwardCone = true;
        public static float PursuitForwardConeDegrees = 45.0f;
        public static bool PursuitPreferVehicleAhead = true;
        public static bool PursuitCreateFallbackBlip = true;
        public static bool PursuitRequestBackupAfterStart = true;
        public static bool PursuitUseSpeedAsPrimaryTarget = false;
        public static float PursuitMaxTargetDistanceMeters = 45.0f;
        public static float PursuitMaxLateralMeters = 7.0f;
        public static bool PursuitPreferCenteredTarget = true;
        public static float PursuitCenteredStationaryDistanceMeters = 40.0f;
        public static float PursuitCenteredStationaryLateralMeters = 6.0f;
        public static bool PursuitRequirePulloverTarget = true;
        public static bool PursuitAllowWorldFallback = false;
        public static bool PursuitEndAnyActiveLspdfrPursuit = true;

        /// <summary>
        /// Read from [PursuitIntegration] UsePolicingRedefinedStartPursuitHotkey. The key, modifier
        /// and hold time come from StartPursuitKey, StartPursuitModifier and
        /// StartPursuitHoldMilliseconds.
        /// </summary>
        public static bool PursuitUsePrHotkey = false;
        public static Keys PursuitPrHotkey = Keys.T;
        /// <summary>
        /// Keys.RButton is the right mouse button value of the Windows Forms Keys enum. The INI
        /// text is parsed case-insensitively, and an unknown name keeps the current value.
        /// </summary>
        public static Keys PursuitPrHotkeyModifier = Keys.RButton;
        public static int PursuitPrHotkeyHoldMilliseconds = 120;
        /// <summary>
        /// Read from [PursuitIntegration] DumpPublicApiMethods.
        /// </summary>
        public static bool PursuitDumpPublicApiMethods = false;

        /// <summary>
        /// The two safety flags come from [Safety] under their own names.
        /// </summary>
        public static bool SafeModeEnabled = true;
        public static bool ConfirmDangerousActions = false;
        /// <summary>
        /// Parsed as a double from [Safety] DangerousActionMinimumConfidence; text that cannot be
        /// parsed keeps 0.75.
        /// </summary>
        public static double DangerousActionMinimumConfidence = 0.75;

        public static bool EnableCustomPhrases = true;
        /// <summary>
        /// LoadCustomPhrases resolves a bare file name against the INI file's folder and uses a
        /// rooted path as it stands.
        /// </summary>
        public static string CustomPhrasesFile = "AIDispatch_CustomPhrases.txt";
        /// <summary>
        /// Never read from the INI. LoadCustomPhrases resets it to empty and then fills it with the
        /// trimmed file text, so it is empty whenever phrases are off, the file name is blank, the
        /// file is missing or reading fails.
        /// </summary>
        public static string CustomPhrasesText = "";

        /// <summary>
        /// The switches from here to PlayAudioForUnknownOrClarify are read from [ScannerAudio]
        /// under the same key names as the fields.
        /// </summary>
        public static bool EnableScannerAcknowledgements = true;
        public static bool PlayAudioForStatusChanges = true;
        public static bool PlayAudioForBackupRequests = false;
        public static bool PlayAudioForChecks = false;
        public static bool PlayAudioForNavigation = false;
        public static bool PlayAudioForTrafficControl = false;
        public static bool PlayAudioForUnknownOrClarify = true;

        /// <summary>
        /// Each audio entry is a string of one or more items with a file: prefix, with several
        /// items joined by |, as in ScannerCode6Audio. Load stores the whole string from
        /// [ScannerAudio] without splitting it.
        /// </summary>
        public static string ScannerAckAudio = "file:AIDispatch/General/copy_that.wav";
        public static string ScannerStatusAvailableAudio = "file:AIDispatch/Status/status_available.wav";
        public static string ScannerStatusBusyAudio = "file:AIDispatch/Status/status_busy.wav";
        public static string ScannerStatusUnavailableAudio = "file:AIDispatch/Status/status_unavailable.wav";
        public static string ScannerCode4Audio = "file:AIDispatch/Status/status_code4.wav";
        public static string ScannerCode6Audio = "file:AIDispatch/Status/status_code6_investigating.wav|file:AIDispatch/Status/status_code6.wav";
        public static string ScannerEnRouteAudio = "file:AIDispatch/Status/status_enroute.wav";
        public static string ScannerEnRouteStationAudio = "file:AIDispatch/Status/status_enroute_station.wav";
        public static string ScannerEnRouteHospitalAudio = "file:AIDispatch/Status/status_enroute_hospital.wav";
        public static string ScannerOnSceneAudio = "file:AIDispatch/Status/status_on_scene.wav";
        public static string ScannerOne95CustodyAudio = "file:AIDispatch/Status/status_one95_custody.wav|file:AIDispatch/Status/status_suspect_apprehended.wav";
        public static string ScannerTrafficStopAudio = "file:AIDispatch/Status/status_traffic_stop.wav";
        public static string ScannerBackupAudio = "file:AIDispatch/Backup/backup_responding.wav";
        public static string ScannerCheckAudio = "file:AIDispatch/General/standby.wav";
        public static string ScannerMedicalAudio = "file:AIDispatch/Services/ems_requested.wav";
        public static string ScannerTowAudio = "file:AIDispatch/Services/tow_requested.wav";
        public static string ScannerFelonyStopAudio = "file:AIDispatch/Backup/felony_stop_question.wav";
        public static string ScannerPursuitAudio = "file:AIDispatch/Backup/backup_responding.wav";
        public static string ScannerNavigationAudio = "file:AIDispatch/Status/status_enroute.wav";
        public static string ScannerTrafficControlAudio = "file:AIDispatch/General/copy.wav";
        public static string ScannerClarifyAudio = "file:AIDispatch/General/repeat_last.wav";
        /// <summary>
        /// Integer milliseconds from [ScannerAudio] under the same key name.
        /// </summary>
        public static int ScannerAudioDelayMilliseconds = 0;
        /// <summary>
        /// The two-step switch and its delay below are read one after the other from [ScannerAudio]
        /// under their field names.
        /// </summary>
        public static bool ScannerTwoStepEnabled = false;

        public static int ScannerTwoStepDelayMilliseconds = 650;

        public static string ScannerStandByAudio = "file:AIDispatch/General/standby.wav";
        public static string ScannerUnitEnRouteAudio = "file:AIDispatch/Backup/backup_responding.wav";
        /// <summary>
        /// Read from [ScannerAudio] under the key UseVariedResponses, without the Scanner prefix.
        /// </summary>
        public static bool ScannerUseVariedResponses = true;
        /// <summary>
        /// Read from [ScannerAudio] under its own name, not from [CustomVoice].
        /// </summary>
        public static bool BlockRecordingWhileCustomAudioPlaying = true;

        // v1.0.0.0: CustomVoice Studio final mode support.
        // ScannerReplacement is the original, recommended mode: custom audio replaces Dispatch's scanner voice when enabled.
        // Optional playback modes are experimental and use Rage.Game.PlaySound where available; they are not guaranteed simultaneous.
        public static string CustomVoiceMode = "ScannerReplacement";
        /// <summary>
        /// The mode comes from [CustomVoice] Mode as plain text. This switch and the next two come
        /// from PlayBeforeBackendAction, AlsoPlayAfterBackendAction and PreActionPauseMilliseconds
        /// in that section.
        /// </summary>
        public static bool CustomVoicePlayBeforeBackendAction = false;
        public static bool CustomVoiceAlsoPlayAfterBackendAction = false;
        public static int CustomVoicePreActionPauseMilliseconds = 0;
        /// <summary>
        /// Load reads these audio strings right after the [CustomVoice] reads, but from
        /// [ScannerAudio], under the same names as the fields.
        /// </summary>
        public static string ScannerLocalCode1Audio = "file:AIDispatch/Backup/send_units_code2.wav";
        public static string ScannerLocalCode2Audio = "file:AIDispatch/Backup/send_units_code2.wav";
        public static string ScannerLocalCode3Audio = "file:AIDispatch/Backup/send_units_code3.wav";
        public static string ScannerPanicAudio = "file:AIDispatch/Backup/send_multiple_units_code3.wav";
        public static string ScannerTrafficStopBackupAudio = "file:AIDispatch/Backup/send_units_code2.wav";
        public static string ScannerCode3TrafficStopBackupAudio = "file:AIDispatch/Backup/send_units_code3.wav";
        public static string ScannerDismissBackupAudio = "file:AIDispatch/Backup/units_dismissed.wav";
        public static string ScannerPitAuthorizedAudio = "file:AIDispatch/Backup/pit_approved.wav";
        public static string ScannerPitDeniedAudio = "file:AIDispatch/Backup/pit_denied.wav";
        public static string ScannerFireAudio = "file:AIDispatch/Services/fire_requested.wav";
        public static string ScannerEmsAudio = "file:AIDispatch/Services/ems_requested.wav";
        public static string ScannerPedCheckAudio = "file:AIDispatch/Checks/ped_check_standby.wav";
        public static string ScannerPlateCheckAudio = "file:AIDispatch/Checks/plate_check_standby.wav";
        public static string ScannerCoronerAudio = "file:AIDispatch/Services/coroner_requested.wav";
        public static string ScannerPrisonerTransportAudio = "file:AIDispatch/Services/prisoner_transport_requested.wav";
        public static string ScannerAirSupportAudio = "file:AIDispatch/Services/air_support_requested.wav";
        public static string ScannerSpikeStripsAudio = "file:AIDispatch/Services/spikes_requested.wav";
        public static string ScannerCalloutAcceptedAudio = "file:AIDispatch/Status/callout_accepted.wav";
        public static string ScannerCalloutDeclinedAudio = "file:AIDispatch/Status/status_unavailable.wav";
        public static string ScannerCalloutUnableAudio = "file:AIDispatch/Status/unable_to_accept_callout.wav";
        /// <summary>
        /// Three items joined by |, stored as one string like the other audio entries.
        /// </summary>
        public static string ScannerThankYouAudio = "file:AIDispatch/General/ten_four.wav|file:AIDispatch/General/no_problem.wav|file:AIDispatch/General/copy_that.wav";

        /// <summary>
        /// Each read hands the INI reader the field's current value as the fallback, so a missing
        /// key leaves the field as it was. On the first call that is the initializer; on a later
        /// call it is whatever the previous Load left, including the pinned model values. Numbers
        /// and key names stored as text are parsed with TryParse and assigned only on success. The
        /// whole body runs in one try block, so an exception stops all later reads and skips the
        /// model lock, while fields already assigned keep their new values.
        /// </summary>
        public static void Load(string iniPath)
        {
            try
            {
                // Create is RagePluginHook's call to make the INI file when it does not exist yet.
                // With a new empty file, every read below returns its fallback and all fields keep
                // their initializers.
                InitializationFile ini = new InitializationFile(iniPath);
                ini.Create();

                Enabled = ini.ReadBoolean("General", "Enabled", Enabled);
                ShowStartupNotification = ini.ReadBoolean("General", "ShowStartupNotification", ShowStartupNotification);
                DebugNotifications = ini.ReadBoolean("General", "DebugNotifications", DebugNotifications);
                OnlyWhileOnDuty = ini.ReadBoolean("General", "OnlyWhileOnDuty", OnlyWhileOnDuty);

                // The fallback text is the enum's own name, so a missing key reads back as
                // "Capital" and parses to the same key.
                string dispatchKey = ini.ReadString("Controls", "DispatchTalkKey", DispatchTalkKey.ToString());
                Keys parsedKey;
                // Enum.TryParse is called with ignoreCase set to true. On failure DispatchTalkKey
                // is not assigned, so a typo such as "Capitl" keeps Capital.
                if (Enum.TryParse(dispatchKey, true, out parsedKey)) DispatchTalkKey = parsedKey;

                HoldToTalk = ini.ReadBoolean("Controls", "HoldToTalk", HoldToTalk);
                // ReadInt32 returns its fallback for a missing key, so these keep their current
                // values when absent.
                MinimumRecordingMilliseconds = ini.ReadInt32("Controls", "MinimumRecordingMilliseconds", MinimumRecordingMilliseconds);
                MaximumRecordingMilliseconds = ini.ReadInt32("Controls", "MaximumRecordingMilliseconds", MaximumRecordingMilliseconds);
                ReleaseTailMilliseconds = ini.ReadInt32("Controls", "ReleaseTailMilliseconds", ReleaseTailMilliseconds);
                ControllerSupportEnabled = ini.ReadBoolean("Controls", "ControllerSupportEnabled", ControllerSupportEnabled);
                ControllerTalkControl = ini.ReadInt32("Controls", "ControllerTalkControl", ControllerTalkControl);
                ControllerMenuControl = ini.ReadInt32("Controls", "ControllerMenuControl", ControllerMenuControl);
                // The interrupt switches sit in [DispatchInterrupt], although they are read
                // alongside the [Controls] values.
                AllowInterruptWhileProcessing = ini.ReadBoolean("DispatchInterrupt", "AllowInterruptWhileProcessing", AllowInterruptWhileProcessing);
                CancelPreviousRequestOnNewPTT = ini.ReadBoolean("DispatchInterrupt", "CancelPreviousRequestOnNewPTT", CancelPreviousRequestOnNewPTT);
                IgnoreCanceledResults = ini.ReadBoolean("DispatchInterrupt", "IgnoreCanceledResults", IgnoreCanceledResults);

                // The section key is Enabled, not NoSpeechDetectionEnabled.
                NoSpeechDetectionEnabled = ini.ReadBoolean("NoSpeechDetection", "Enabled", NoSpeechDetectionEnabled);
                SkipSilentRecordings = ini.ReadBoolean("NoSpeechDetection", "SkipSilentRecordings", SkipSilentRecordings);
                // A scratch variable shared by the three threshold parses; each assignment happens
                // only when its own parse succeeds.
                double noSpeechReadNumber;
                // With no SilenceRmsThreshold key, the reader returns the default's own text,
                // which parses back to 0.0045. With "loud" the parse fails and the field keeps
                // 0.0045.
                if (double.TryParse(ini.ReadString("NoSpeechDetection", "SilenceRmsThreshold", SilenceRmsThreshold.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out noSpeechReadNumber)) SilenceRmsThreshold = noSpeechReadNumber;
                if (double.TryParse(ini.ReadString("NoSpeechDetection", "SilencePeakThreshold", SilencePeakThreshold.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out noSpeechReadNumber)) SilencePeakThreshold = noSpeechReadNumber;
                if (double.TryParse(ini.ReadString("NoSpeechDetection", "SilencePercentThreshold", SilencePercentThreshold.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out noSpeechReadNumber)) SilencePercentThreshold = noSpeechReadNumber;
                FeedbackOnNoSpeech = ini.ReadBoolean("NoSpeechDetection", "FeedbackOnNoSpeech", FeedbackOnNoSpeech);

                // The [Gemini] strings are stored as read, without trimming; Model and
                // FallbackModels are replaced later by the model lock.
                ApiKey = ini.ReadString("Gemini", "ApiKey", ApiKey);
                Model = ini.ReadString("Gemini", "Model", Model);
                FallbackModels = ini.ReadString("Gemini", "FallbackModels", FallbackModels);
                ApiEndpoint = ini.ReadString("Gemini", "ApiEndpoint", ApiEndpoint);
                TimeoutMilliseconds = ini.ReadInt32("Gemini", "TimeoutMilliseconds", TimeoutMilliseconds);
                UseLiveApi = ini.ReadBoolean("LiveApi", "UseLiveApi", UseLiveApi);
                // Read one line before NativeAudioOnly, so the check below can clear it once both
                // INI values are known.
                FallbackToGenerateContentOnLiveFailure = ini.ReadBoolean("LiveApi", "FallbackToGenerateContentOnLiveFailure", FallbackToGenerateContentOnLiveFailure);
                NativeAudioOnly = ini.ReadBoolean("LiveApi", "NativeAudioOnly", NativeAudioOnly);

                // Build 22: hard safety override. While NativeAudioOnly is enabled, Dispatch must never
                // complete by heuristic transcript parsing or by falling back to Gemini text/action extraction.
                if (NativeAudioOnly)
                {
                    // This runs after both switches are read: with NativeAudioOnly=true in the
                    // INI, FallbackToGenerateContentOnLiveFailure ends false even when set to
                    // true. Moving this check above the read of the fallback key would let the INI
                    // value back in.
                    FallbackToGenerateContentOnLiveFailure = false;
                }
                // The live tool-call and recovery switches are plain booleans from [LiveApi] that
                // the model lock leaves as read.
                ExecuteOnFirstValidToolCall = ini.ReadBoolean("LiveApi", "ExecuteOnFirstValidToolCall", ExecuteOnFirstValidToolCall);
                CancelLiveAfterToolCall = ini.ReadBoolean("LiveApi", "CancelLiveAfterToolCall", CancelLiveAfterToolCall);
                RecoverIntentFromLiveText = ini.ReadBoolean("LiveApi", "RecoverIntentFromLiveText", RecoverIntentFromLiveText);
                RecoverIntentFromInputTranscript = ini.ReadBoolean("LiveApi", "RecoverIntentFromInputTranscript", RecoverIntentFromInputTranscript);
                LiveToolCallTimeoutMilliseconds = ini.ReadInt32("LiveApi", "LiveToolCallTimeoutMilliseconds", LiveToolCallTimeoutMilliseconds);
                LiveOverallTimeoutMilliseconds = ini.ReadInt32("LiveApi", "LiveOverallTimeoutMilliseconds", LiveOverallTimeoutMilliseconds);
                // Read here but replaced by EnforceBuildChannelModelLock at the end of Load.
                LiveModel = ini.ReadString("LiveApi", "LiveModel", LiveModel);
                LiveEndpoint = ini.ReadString("LiveApi", "LiveEndpoint", LiveEndpoint);
                LiveApiKeyInQuery = ini.ReadBoolean("LiveApi", "LiveApiKeyInQuery", LiveApiKeyInQuery);
                LiveTimeoutMilliseconds = ini.ReadInt32("LiveApi", "LiveTimeoutMilliseconds", LiveTimeoutMilliseconds);
                LiveSetupWaitMilliseconds = ini.ReadInt32("LiveApi", "LiveSetupWaitMilliseconds", LiveSetupWaitMilliseconds);
                LiveResponseWaitMilliseconds = ini.ReadInt32("LiveApi", "LiveResponseWaitMilliseconds", LiveResponseWaitMilliseconds);
                LiveAudioChunkBytes = ini.ReadInt32("LiveApi", "LiveAudioChunkBytes", LiveAudioChunkBytes);
                LiveChunkDelayMilliseconds = ini.ReadInt32("LiveApi", "LiveChunkDelayMilliseconds", LiveChunkDelayMilliseconds);
                // These three are read here and then overwritten by the model lock.
                LiveUseCompactPrompt = ini.ReadBoolean("LiveApi", "LiveUseCompactPrompt", LiveUseCompactPrompt);
                LiveIncludeCustomPhrasesInPrompt = ini.ReadBoolean("LiveApi", "LiveIncludeCustomPhrasesInPrompt", LiveIncludeCustomPhrasesInPrompt);
                LiveResponseModality = ini.ReadString("LiveApi", "LiveResponseModality", LiveResponseModality);

                // A scratch double reused for the confidence, the audio clean-up values and
                // RadioSoundVolume.
                double readNumber;
                if (double.TryParse(ini.ReadString("Recognition", "MinimumConfidence", MinimumConfidence.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) MinimumConfidence = readNumber;
                LogRawGeminiResponse = ini.ReadBoolean("Recognition", "LogRawGeminiResponse", LogRawGeminiResponse);

                // The integer device and format values are stored as read from [Audio].
                DeviceNumber = ini.ReadInt32("Audio", "DeviceNumber", DeviceNumber);
                SampleRate = ini.ReadInt32("Audio", "SampleRate", SampleRate);
                Channels = ini.ReadInt32("Audio", "Channels", Channels);
                AudioPreProcessingEnabled = ini.ReadBoolean("AudioClarity", "AudioPreProcessingEnabled", AudioPreProcessingEnabled);
                TrimSilence = ini.ReadBoolean("AudioClarity", "TrimSilence", TrimSilence);
                // Each parse writes only on success: TrimSilenceThreshold=0.01 gives 0.01, and
                // TrimSilenceThreshold=abc keeps 0.006.
                if (double.TryParse(ini.ReadString("AudioClarity", "TrimSilenceThreshold", TrimSilenceThreshold.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) TrimSilenceThreshold = readNumber;
                NoiseGateEnabled = ini.ReadBoolean("AudioClarity", "NoiseGateEnabled", NoiseGateEnabled);
                if (double.TryParse(ini.ReadString("AudioClarity", "NoiseGateThreshold", NoiseGateThreshold.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) NoiseGateThreshold = readNumber;
                TrimSilencePaddingMilliseconds = ini.ReadInt32("AudioClarity", "TrimSilencePaddingMilliseconds", TrimSilencePaddingMilliseconds);
                NormalizeAudio = ini.ReadBoolean("AudioClarity", "NormalizeAudio", NormalizeAudio);
                if (double.TryParse(ini.ReadString("AudioClarity", "NormalizeTargetPeak", NormalizeTargetPeak.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) NormalizeTargetPeak = readNumber;
                if (double.TryParse(ini.ReadString("AudioClarity", "MaxNormalizeGain", MaxNormalizeGain.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) MaxNormalizeGain = readNumber;
                if (double.TryParse(ini.ReadString("AudioClarity", "InputGain", InputGain.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) InputGain = readNumber;
                SoftLimitAudio = ini.ReadBoolean("AudioClarity", "SoftLimitAudio", SoftLimitAudio);
                LogAudioStats = ini.ReadBoolean("AudioClarity", "LogAudioStats", LogAudioStats);

                UsePolicingRedefined = ini.ReadBoolean("Actions", "UsePolicingRedefined", UsePolicingRedefined);
                NotifyUnknownCommand = ini.ReadBoolean("Actions", "NotifyUnknownCommand", NotifyUnknownCommand);
                // The [Debug] flags use the same key names as their fields.
                ShowHeardText = ini.ReadBoolean("Debug", "ShowHeardText", ShowHeardText);
                ShowIntent = ini.ReadBoolean("Debug", "ShowIntent", ShowIntent);
                ShowConfidence = ini.ReadBoolean("Debug", "ShowConfidence", ShowConfidence);
                ShowFailureNotifications = ini.ReadBoolean("Debug", "ShowFailureNotifications", ShowFailureNotifications);
                ShowActionFailuresOnScreen = ini.ReadBoolean("Debug", "ShowActionFailuresOnScreen", ShowActionFailuresOnScreen);
                ShowActionSuccessOnScreen = ini.ReadBoolean("Debug", "ShowActionSuccessOnScreen", ShowActionSuccessOnScreen);
                VerboseActionLogging = ini.ReadBoolean("Debug", "VerboseActionLogging", VerboseActionLogging);
                // These two come from [Recognition], unlike the [Debug] reads around them.
                BlockWeakTranscripts = ini.ReadBoolean("Recognition", "BlockWeakTranscripts", BlockWeakTranscripts);
                BlockEmptyTranscriptActions = ini.ReadBoolean("Recognition", "BlockEmptyTranscriptActions", BlockEmptyTranscriptActions);
                LogVerboseLiveJson = ini.ReadBoolean("Debug", "LogVerboseLiveJson", LogVerboseLiveJson);
                LogHeardText = ini.ReadBoolean("Debug", "LogHeardText", LogHeardText);
                TesterDebugMode = ini.ReadBoolean("Debug", "TesterDebugMode", TesterDebugMode);
                TesterDebugOnScreen = ini.ReadBoolean("Debug", "TesterDebugOnScreen", TesterDebugOnScreen);

                // The [ContextMemory] key names differ from the field names.
                ContextMemoryEnabled = ini.ReadBoolean("ContextMemory", "Enabled", ContextMemoryEnabled);
                ContextMemorySeconds = ini.ReadInt32("ContextMemory", "MemorySeconds", ContextMemorySeconds);
                ContextAffectsVagueBackup = ini.ReadBoolean("ContextMemory", "AffectsVagueBackup", ContextAffectsVagueBackup);

                MultiUnitRequestsEnabled = ini.ReadBoolean("MultiUnitRequests", "Enabled", MultiUnitRequestsEnabled);
                // Read first, then clamped once all [MultiUnitRequests] keys are in.
                MultiUnitMaximumPerRequest = ini.ReadInt32("MultiUnitRequests", "MaxPerRequest", MultiUnitMaximumPerRequest);
                MultiUnitDelayMilliseconds = ini.ReadInt32("MultiUnitRequests", "DelayBetweenRequestsMs", MultiUnitDelayMilliseconds);
                MultiUnitAllowVagueQuantity = ini.ReadBoolean("MultiUnitRequests", "AllowVagueQuantity", MultiUnitAllowVagueQuantity);
                MultiUnitCoupleMeans = ini.ReadInt32("MultiUnitRequests", "CoupleMeans", MultiUnitCoupleMeans);
                MultiUnitFewMeans = ini.ReadInt32("MultiUnitRequests", "FewMeans", MultiUnitFewMeans);
                MultiUnitUsePrDirectApiWithoutDispatchAudio = ini.ReadBoolean("MultiUnitRequests", "UsePrDirectApiWithoutDispatchAudio", MultiUnitUsePrDirectApiWithoutDispatchAudio);
                MultiUnitPlaySingleCustomAck = ini.ReadBoolean("MultiUnitRequests", "PlaySingleCustomAck", MultiUnitPlaySingleCustomAck);
                // Clamps to the range 1 to 3: 0 becomes 1, 7 becomes 3, and 2 stays 2. Only this
                // multi-unit value is bounded.
                if (MultiUnitMaximumPerRequest < 1) MultiUnitMaximumPerRequest = 1;
                if (MultiUnitMaximumPerRequest > 3) MultiUnitMaximumPerRequest = 3;
                // The [ChainCommands] section starts here, and its keys drop the Chain prefix.
                ChainCommandsEnabled = ini.ReadBoolean("ChainCommands", "Enabled", ChainCommandsEnabled);
                ChainRequireAudio = ini.ReadBoolean("ChainCommands", "RequireAudio", ChainRequireAudio);
                ChainPromptTimeoutSeconds = ini.ReadInt32("ChainCommands", "PromptTimeoutSeconds", ChainPromptTimeoutSeconds);
                ChainMultipleInjuredEnabled = ini.ReadBoolean("ChainCommands", "MultipleInjuredEnabled", ChainMultipleInjuredEnabled);
                ChainFireEscalationEnabled = ini.ReadBoolean("ChainCommands", "FireEscalationEnabled", ChainFireEscalationEnabled);
                ChainDangerReturnEnabled = ini.ReadBoolean("ChainCommands", "DangerReturnEnabled", ChainDangerReturnEnabled);
                ChainCleanReturnEnabled = ini.ReadBoolean("ChainCommands", "CleanReturnEnabled", ChainCleanReturnEnabled);
                ChainCleanReturnDelayMilliseconds = ini.ReadInt32("ChainCommands", "CleanReturnDelayMilliseconds", ChainCleanReturnDelayMilliseconds);
                ChainCleanPedReturnDelayMilliseconds = ini.ReadInt32("ChainCommands", "CleanPedReturnDelayMilliseconds", ChainCleanPedReturnDelayMilliseconds);
                ChainCleanVehicleReturnDelayMilliseconds = ini.ReadInt32("ChainCommands", "CleanVehicleReturnDelayMilliseconds", ChainCleanVehicleReturnDelayMilliseconds);
                // Remaps a stored 4500 to 2500 before the negative check, so the two checks never
                // conflict. For example, 4500 becomes 2500 and -5 becomes 0.
                if (ChainCleanPedReturnDelayMilliseconds == 4500) ChainCleanPedReturnDelayMilliseconds = 2500;
                if (ChainCleanPedReturnDelayMilliseconds < 0) ChainCleanPedReturnDelayMilliseconds = 0;
                if (ChainCleanVehicleReturnDelayMilliseconds < 0) ChainCleanVehicleReturnDelayMilliseconds = 0;
                ChainCleanReturnRequireAudio = ini.ReadBoolean("ChainCommands", "CleanReturnRequireAudio", ChainCleanReturnRequireAudio);
                ChainDangerFollowupOnlyAfterPrReturn = ini.ReadBoolean("ChainCommands", "DangerFollowupOnlyAfterPrReturn", ChainDangerFollowupOnlyAfterPrReturn);
                // Read, together with the audio key, before the clamp two lines down.
                ChainDangerFollowupDelayMilliseconds = ini.ReadInt32("ChainCommands", "DangerFollowupDelayMilliseconds", ChainDangerFollowupDelayMilliseconds);
                ChainDangerFollowupAudioKey = ini.ReadString("ChainCommands", "DangerFollowupAudioKey", ChainDangerFollowupAudioKey);
                // Negative follow-up delays become 0; zero and positive delays are kept.
                if (ChainDangerFollowupDelayMilliseconds < 0) ChainDangerFollowupDelayMilliseconds = 0;
                ChainDangerAskBackupYesNoFirst = ini.ReadBoolean("ChainCommands", "DangerAskBackupYesNoFirst", ChainDangerAskBackupYesNoFirst);
                ChainDangerAskQuantityAndCodeOnlyAfterYes = ini.ReadBoolean("ChainCommands", "DangerAskQuantityAndCodeOnlyAfterYes", ChainDangerAskQuantityAndCodeOnlyAfterYes);
                ChainBackupCodePromptEnabled = ini.ReadBoolean("ChainCommands", "BackupCodePromptEnabled", ChainBackupCodePromptEnabled);
                ChainAudioFile = ini.ReadString("ChainCommands", "AudioFile", ChainAudioFile);
                CalloutVoiceAcceptEnabled = ini.ReadBoolean("CalloutVoice", "AcceptEnabled", CalloutVoiceAcceptEnabled);
                CalloutAcceptPreferApi = ini.ReadBoolean("CalloutVoice", "PreferApi", CalloutAcceptPreferApi);
                CalloutAcceptUseKeyFallback = ini.ReadBoolean("CalloutVoice", "UseKeyFallback", CalloutAcceptUseKeyFallback);
                CalloutAcceptReadLspdfrKeysIni = ini.ReadBoolean("CalloutVoice", "ReadLspdfrKeysIni", CalloutAcceptReadLspdfrKeysIni);
                CalloutAcceptKey = ini.ReadString("CalloutVoice", "AcceptKey", CalloutAcceptKey);
                // Each later key uses the previous result as its fallback. With AcceptKey=U and
                // CalloutAcceptKey=T, the result is T, and LSPDFRAcceptCalloutKey, when present,
                // overrides all three.
                CalloutAcceptKey = ini.ReadString("CalloutVoice", "AcceptCalloutKey", CalloutAcceptKey);
                CalloutAcceptKey = ini.ReadString("CalloutVoice", "CalloutAcceptKey", CalloutAcceptKey);
                CalloutAcceptKey = ini.ReadString("CalloutVoice", "LSPDFRAcceptCalloutKey", CalloutAcceptKey);
                CalloutAcceptModifierKey = ini.ReadString("CalloutVoice", "AcceptModifierKey", CalloutAcceptModifierKey);
                // AcceptCalloutModifierKey wins over AcceptModifierKey when both are present.
                CalloutAcceptModifierKey = ini.ReadString("CalloutVoice", "AcceptCalloutModifierKey", CalloutAcceptModifierKey);
                CalloutAcceptKeyHoldMilliseconds = ini.ReadInt32("CalloutVoice", "AcceptKeyHoldMilliseconds", CalloutAcceptKeyHoldMilliseconds);
                CalloutAcceptVerifyDelayMilliseconds = ini.ReadInt32("CalloutVoice", "VerifyDelayMilliseconds", CalloutAcceptVerifyDelayMilliseconds);
                ReturnDataPriority = ini.ReadString("ReturnChains", "ReturnDataPriority", ReturnDataPriority);
                ReportsPlusLookupEnabled = ini.ReadBoolean("ReturnChains", "ReportsPlusLookupEnabled", ReportsPlusLookupEnabled);
                ReportsPlusDataFolder = ini.ReadString("ReturnChains", "ReportsPlusDataFolder", ReportsPlusDataFolder);
                AllowLspdfrReturnFallback = ini.ReadBoolean("ReturnChains", "AllowLspdfrFallback", AllowLspdfrReturnFallback);
                // DispatchChainAudio.Load receives the same INI path, not ChainAudioFile. It runs
                // inside the same try, so an exception from it ends the load before the failure
                // feedback, radio and scanner settings are read.
                DispatchChainAudio.Load(iniPath);

                FeedbackOnTooShort = ini.ReadBoolean("FailureFeedback", "FeedbackOnTooShort", FeedbackOnTooShort);
                FeedbackOnUnknown = ini.ReadBoolean("FailureFeedback", "FeedbackOnUnknown", FeedbackOnUnknown);
                FeedbackOnLowConfidence = ini.ReadBoolean("FailureFeedback", "FeedbackOnLowConfidence", FeedbackOnLowConfidence);
                FeedbackOnApiError = ini.ReadBoolean("FailureFeedback", "FeedbackOnApiError", FeedbackOnApiError);
                FailureText = ini.ReadString("FailureFeedback", "FailureText", FailureText);

                RadioSoundsEnabled = ini.ReadBoolean("RadioSounds", "Enabled", RadioSoundsEnabled);
                RadioStaticWhileRecording = ini.ReadBoolean("RadioSounds", "StaticWhileRecording", RadioStaticWhileRecording);
                RadioKeyDownSound = ini.ReadString("RadioSounds", "KeyDownSound", RadioKeyDownSound);
                RadioKeyUpSound = ini.ReadString("RadioSounds", "KeyUpSound", RadioKeyUpSound);
                RadioFailSound = ini.ReadString("RadioSounds", "FailSound", RadioFailSound);
                RadioStaticLoopSound = ini.ReadString("RadioSounds", "StaticLoopSound", RadioStaticLoopSound);
                // Volume is the only double in [RadioSounds], and it reuses the shared scratch
                // double.
                if (double.TryParse(ini.ReadString("RadioSounds", "Volume", RadioSoundVolume.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out readNumber)) RadioSoundVolume = readNumber;

                RadioWaveEnabled = ini.ReadBoolean("RadioWave", "Enabled", RadioWaveEnabled);
                RadioWaveWidgetVisible = ini.ReadBoolean("RadioWave", "WidgetVisible", RadioWaveWidgetVisible);
                RadioWaveAlwaysVisible = ini.ReadBoolean("RadioWave", "AlwaysVisible", RadioWaveAlwaysVisible);
                // The fallback is the current key's name, so a missing MenuKey parses back to F12.
                string waveMenuKey = ini.ReadString("RadioWave", "MenuKey", RadioWaveMenuKey.ToString());
                Keys parsedWaveKey;
                if (Enum.TryParse(waveMenuKey, true, out parsedWaveKey)) RadioWaveMenuKey = parsedWaveKey;
                // A scratch float reused by the [RadioWave] position, size and bar floats, and
                // later by [StatusWidget].
                float waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "X", RadioWaveX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveX = waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "Y", RadioWaveY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveY = waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "Width", RadioWaveWidth.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveWidth = waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "Height", RadioWaveHeight.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveHeight = waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "Scale", RadioWaveScale.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveScale = waveReadNumber;
                RadioWaveAlpha = ini.ReadInt32("RadioWave", "Alpha", RadioWaveAlpha);
                RadioWaveEditAlpha = ini.ReadInt32("RadioWave", "EditAlpha", RadioWaveEditAlpha);
                RadioWaveBackgroundR = ini.ReadInt32("RadioWave", "BackgroundR", RadioWaveBackgroundR);
                RadioWaveBackgroundG = ini.ReadInt32("RadioWave", "BackgroundG", RadioWaveBackgroundG);
                RadioWaveBackgroundB = ini.ReadInt32("RadioWave", "BackgroundB", RadioWaveBackgroundB);
                RadioWaveTextR = ini.ReadInt32("RadioWave", "TextR", RadioWaveTextR);
                RadioWaveTextG = ini.ReadInt32("RadioWave", "TextG", RadioWaveTextG);
                RadioWaveTextB = ini.ReadInt32("RadioWave", "TextB", RadioWaveTextB);
                RadioWaveTextA = ini.ReadInt32("RadioWave", "TextA", RadioWaveTextA);
                RadioWaveBarR = ini.ReadInt32("RadioWave", "BarR", RadioWaveBarR);
                RadioWaveBarG = ini.ReadInt32("RadioWave", "BarG", RadioWaveBarG);
                RadioWaveBarB = ini.ReadInt32("RadioWave", "BarB", RadioWaveBarB);
                RadioWaveBarA = ini.ReadInt32("RadioWave", "BarA", RadioWaveBarA);
                RadioWaveBorderEnabled = ini.ReadBoolean("RadioWave", "BorderEnabled", RadioWaveBorderEnabled);
                RadioWaveBorderR = ini.ReadInt32("RadioWave", "BorderR", RadioWaveBorderR);
                RadioWaveBorderG = ini.ReadInt32("RadioWave", "BorderG", RadioWaveBorderG);
                RadioWaveBorderB = ini.ReadInt32("RadioWave", "BorderB", RadioWaveBorderB);
                RadioWaveBorderA = ini.ReadInt32("RadioWave", "BorderA", RadioWaveBorderA);
                RadioWaveBars = ini.ReadInt32("RadioWave", "Bars", RadioWaveBars);
                if (float.TryParse(ini.ReadString("RadioWave", "BarWidthFactor", RadioWaveBarWidthFactor.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveBarWidthFactor = waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "AnimationSpeed", RadioWaveAnimationSpeed.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveAnimationSpeed = waveReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "RandomJitter", RadioWaveRandomJitter.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) RadioWaveRandomJitter = waveReadNumber;
                RadioWaveReplyMilliseconds = ini.ReadInt32("RadioWave", "ReplyMilliseconds", RadioWaveReplyMilliseconds);
                RadioWaveTalkingLabel = ini.ReadString("RadioWave", "TalkingLabel", RadioWaveTalkingLabel);
                RadioWaveProcessingLabel = ini.ReadString("RadioWave", "ProcessingLabel", RadioWaveProcessingLabel);
                RadioWaveReplyLabel = ini.ReadString("RadioWave", "ReplyLabel", RadioWaveReplyLabel);
                RadioWaveEditorLabel = ini.ReadString("RadioWave", "EditorLabel", RadioWaveEditorLabel);
                // Another scratch float, shared by the label and pit text scales, the offsets and
                // BarsScale.
                float layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "LabelTextScale", RadioWaveLabelTextScale.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWaveLabelTextScale = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "PitTextScale", RadioWavePitTextScale.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWavePitTextScale = layoutReadNumber;
                RadioWaveVisibleOnlyWhileTalkKeyHeld = ini.ReadBoolean("RadioWave", "VisibleOnlyWhileTalkKeyHeld", RadioWaveVisibleOnlyWhileTalkKeyHeld);
                if (float.TryParse(ini.ReadString("RadioWave", "LabelOffsetX", RadioWaveLabelOffsetX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWaveLabelOffsetX = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "LabelOffsetY", RadioWaveLabelOffsetY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWaveLabelOffsetY = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "PitOffsetX", RadioWavePitOffsetX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWavePitOffsetX = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "PitOffsetY", RadioWavePitOffsetY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWavePitOffsetY = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "BarsOffsetX", RadioWaveBarsOffsetX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWaveBarsOffsetX = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "BarsOffsetY", RadioWaveBarsOffsetY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWaveBarsOffsetY = layoutReadNumber;
                if (float.TryParse(ini.ReadString("RadioWave", "BarsScale", RadioWaveBarsScale.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out layoutReadNumber)) RadioWaveBarsScale = layoutReadNumber;
                PitStatusAlwaysVisibleDuringPursuit = ini.ReadBoolean("RadioWave", "PitStatusAlwaysVisibleDuringPursuit", PitStatusAlwaysVisibleDuringPursuit);
                LockPlayerControlsInRadioWaveEditor = ini.ReadBoolean("RadioWave", "LockPlayerControlsInEditor", LockPlayerControlsInRadioWaveEditor);

                StatusWidgetEnabled = ini.ReadBoolean("StatusWidget", "Enabled", StatusWidgetEnabled);
                // Reuses the radio-wave scratch float; each StatusWidget value is assigned only if
                // its own text parses.
                if (float.TryParse(ini.ReadString("StatusWidget", "X", StatusWidgetX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) StatusWidgetX = waveReadNumber;
                if (float.TryParse(ini.ReadString("StatusWidget", "Y", StatusWidgetY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) StatusWidgetY = waveReadNumber;
                if (float.TryParse(ini.ReadString("StatusWidget", "Scale", StatusWidgetScale.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out waveReadNumber)) StatusWidgetScale = waveReadNumber;
                StatusWidgetTextAvailable = ini.ReadString("StatusWidget", "TextAvailable", StatusWidgetTextAvailable);
                StatusWidgetTextOffDuty = ini.ReadString("StatusWidget", "TextOffDuty", StatusWidgetTextOffDuty);
                StatusWidgetTextBusy = ini.ReadString("StatusWidget", "TextBusy", StatusWidgetTextBusy);
                StatusWidgetTextTrafficStop = ini.ReadString("StatusWidget", "TextTrafficStop", StatusWidgetTextTrafficStop);
                StatusWidgetTextOnScene = ini.ReadString("StatusWidget", "TextOnScene", StatusWidgetTextOnScene);
                StatusWidgetAlpha = ini.ReadInt32("StatusWidget", "Alpha", StatusWidgetAlpha);

                RadioAnimationEnabled = ini.ReadBoolean("RadioAnimation", "Enabled", RadioAnimationEnabled);
                RadioAnimationMode = ini.ReadString("RadioAnimation", "Mode", RadioAnimationMode);
                RadioAnimationOnlyOnFoot = ini.ReadBoolean("RadioAnimation", "OnlyOnFoot", RadioAnimationOnlyOnFoot);
                RadioAnimationDisableInVehicle = ini.ReadBoolean("RadioAnimation", "DisableInVehicle", RadioAnimationDisableInVehicle);
                RadioAnimationStartDelayMilliseconds = ini.ReadInt32("RadioAnimation", "StartDelayMilliseconds", RadioAnimationStartDelayMilliseconds);
                RadioAnimationPropModel = ini.ReadString("RadioAnimation", "PropModel", RadioAnimationPropModel);
                RadioAnimationPropBone = ini.ReadInt32("RadioAnimation", "PropBone", RadioAnimationPropBone);
                RadioInHandAnimDict = ini.ReadString("RadioAnimation", "InHandAnimDict", RadioInHandAnimDict);
                RadioInHandAnimName = ini.ReadString("RadioAnimation", "InHandAnimName", RadioInHandAnimName);
                RadioMouthAnimationEnabled = ini.ReadBoolean("RadioAnimation", "MouthAnimationEnabled", RadioMouthAnimationEnabled);
                RadioMouthAnimDict = ini.ReadString("RadioAnimation", "MouthAnimDict", RadioMouthAnimDict);
                RadioMouthAnimName = ini.ReadString("RadioAnimation", "MouthAnimName", RadioMouthAnimName);
                // A scratch float for the six prop offset and rotation parses.
                float radioAnimReadNumber;
                if (float.TryParse(ini.ReadString("RadioAnimation", "PropOffsetX", RadioPropOffsetX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out radioAnimReadNumber)) RadioPropOffsetX = radioAnimReadNumber;
                if (float.TryParse(ini.ReadString("RadioAnimation", "PropOffsetY", RadioPropOffsetY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out radioAnimReadNumber)) RadioPropOffsetY = radioAnimReadNumber;
                if (float.TryParse(ini.ReadString("RadioAnimation", "PropOffsetZ", RadioPropOffsetZ.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out radioAnimReadNumber)) RadioPropOffsetZ = radioAnimReadNumber;
                if (float.TryParse(ini.ReadString("RadioAnimation", "PropRotX", RadioPropRotX.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out radioAnimReadNumber)) RadioPropRotX = radioAnimReadNumber;
                if (float.TryParse(ini.ReadString("RadioAnimation", "PropRotY", RadioPropRotY.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out radioAnimReadNumber)) RadioPropRotY = radioAnimReadNumber;
                if (float.TryParse(ini.ReadString("RadioAnimation", "PropRotZ", RadioPropRotZ.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out radioAnimReadNumber)) RadioPropRotZ = radioAnimReadNumber;

                PitStatusEnabled = ini.ReadBoolean("PitAuthorization", "Enabled", PitStatusEnabled);
                PitEarlySeconds = ini.ReadInt32("PitAuthorization", "EarlySeconds", PitEarlySeconds);
                double pitReadNumber;
                // Parsed as a double; a value that does not parse keeps the current chance.
                if (double.TryParse(ini.ReadString("PitAuthorization", "EarlyAuthorizationChance", PitEarlyAuthorizationChance.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out pitReadNumber)) PitEarlyAuthorizationChance = pitReadNumber;
                PitAuthorizedAfterSeconds = ini.ReadInt32("PitAuthorization", "AuthorizedAfterSeconds", PitAuthorizedAfterSeconds);
                PitRequestCooldownSeconds = ini.ReadInt32("PitAuthorization", "RequestCooldownSeconds", PitRequestCooldownSeconds);
                PitAutoHideAfterPursuitSeconds = ini.ReadInt32("PitAuthorization", "AutoHideAfterPursuitSeconds", PitAutoHideAfterPursuitSeconds);
                PitUnauthorizedText = ini.ReadString("PitAuthorization", "UnauthorizedText", PitUnauthorizedText);
                PitAuthorizedText = ini.ReadString("PitAuthorization", "AuthorizedText", PitAuthorizedText);
                PitTextR = ini.ReadInt32("PitAuthorization", "TextR", PitTextR);
                PitTextG = ini.ReadInt32("PitAuthorization", "TextG", PitTextG);
                PitTextB = ini.ReadInt32("PitAuthorization", "TextB", PitTextB);
                PitTextA = ini.ReadInt32("PitAuthorization", "TextA", PitTextA);
                PitUnauthorizedR = ini.ReadInt32("PitAuthorization", "UnauthorizedR", PitUnauthorizedR);
                PitUnauthorizedG = ini.ReadInt32("PitAuthorization", "UnauthorizedG", PitUnauthorizedG);
                PitUnauthorizedB = ini.ReadInt32("PitAuthorization", "UnauthorizedB", PitUnauthorizedB);
                PitAuthorizedR = ini.ReadInt32("PitAuthorization", "AuthorizedR", PitAuthorizedR);
                PitAuthorizedG = ini.ReadInt32("PitAuthorization", "AuthorizedG", PitAuthorizedG);
                PitAuthorizedB = ini.ReadInt32("PitAuthorization", "AuthorizedB", PitAuthorizedB);
                PitStatusA = ini.ReadInt32("PitAuthorization", "StatusA", PitStatusA);

                VoicePursuitEnabled = ini.ReadBoolean("PursuitDetection", "EnableVoicePursuitStart", VoicePursuitEnabled);
                // A scratch float for the [PursuitDetection] distances, speed and cone angle.
                float targetReadNumber;
                if (float.TryParse(ini.ReadString("PursuitDetection", "SearchRadiusMeters", PursuitSearchRadiusMeters.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitSearchRadiusMeters = targetReadNumber;
                if (float.TryParse(ini.ReadString("PursuitDetection", "MinimumSpeedMph", PursuitMinimumSpeedMph.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitMinimumSpeedMph = targetReadNumber;
                PursuitIgnoreEmergencyVehicles = ini.ReadBoolean("PursuitDetection", "IgnoreEmergencyVehicles", PursuitIgnoreEmergencyVehicles);
                PursuitIgnoreParkedVehicles = ini.ReadBoolean("PursuitDetection", "IgnoreParkedVehicles", PursuitIgnoreParkedVehicles);
                PursuitRequireForwardCone = ini.ReadBoolean("PursuitDetection", "RequireForwardCone", PursuitRequireForwardCone);
                if (float.TryParse(ini.ReadString("PursuitDetection", "ForwardConeDegrees", PursuitForwardConeDegrees.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitForwardConeDegrees = targetReadNumber;
                PursuitPreferVehicleAhead = ini.ReadBoolean("PursuitDetection", "PreferVehicleAhead", PursuitPreferVehicleAhead);
                PursuitCreateFallbackBlip = ini.ReadBoolean("PursuitDetection", "CreateFallbackBlip", PursuitCreateFallbackBlip);
                PursuitRequestBackupAfterStart = ini.ReadBoolean("PursuitDetection", "RequestBackupAfterStart", PursuitRequestBackupAfterStart);
                PursuitUseSpeedAsPrimaryTarget = ini.ReadBoolean("PursuitDetection", "UseSpeedAsPrimaryTarget", PursuitUseSpeedAsPrimaryTarget);
                if (float.TryParse(ini.ReadString("PursuitDetection", "MaxTargetDistanceMeters", PursuitMaxTargetDistanceMeters.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitMaxTargetDistanceMeters = targetReadNumber;
                if (float.TryParse(ini.ReadString("PursuitDetection", "MaxLateralMeters", PursuitMaxLateralMeters.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitMaxLateralMeters = targetReadNumber;
                PursuitPreferCenteredTarget = ini.ReadBoolean("PursuitDetection", "PreferCenteredTarget", PursuitPreferCenteredTarget);
                if (float.TryParse(ini.ReadString("PursuitDetection", "CenteredStationaryDistanceMeters", PursuitCenteredStationaryDistanceMeters.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitCenteredStationaryDistanceMeters = targetReadNumber;
                if (float.TryParse(ini.ReadString("PursuitDetection", "CenteredStationaryLateralMeters", PursuitCenteredStationaryLateralMeters.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out targetReadNumber)) PursuitCenteredStationaryLateralMeters = targetReadNumber;
                PursuitRequirePulloverTarget = ini.ReadBoolean("PursuitDetection", "RequirePulloverTarget", PursuitRequirePulloverTarget);
                PursuitAllowWorldFallback = ini.ReadBoolean("PursuitDetection", "AllowWorldFallback", PursuitAllowWorldFallback);
                PursuitEndAnyActiveLspdfrPursuit = ini.ReadBoolean("PursuitDetection", "EndAnyActiveLspdfrPursuit", PursuitEndAnyActiveLspdfrPursuit);
                PursuitUsePrHotkey = ini.ReadBoolean("PursuitIntegration", "UsePolicingRedefinedStartPursuitHotkey", PursuitUsePrHotkey);
                string pursuitPrKeyRaw = ini.ReadString("PursuitIntegration", "StartPursuitKey", PursuitPrHotkey.ToString());
                Keys parsedPursuitPrKey;
                // Parsed case-insensitively; an unknown name keeps the current hotkey.
                if (Enum.TryParse(pursuitPrKeyRaw, true, out parsedPursuitPrKey)) PursuitPrHotkey = parsedPursuitPrKey;
                string pursuitPrModifierRaw = ini.ReadString("PursuitIntegration", "StartPursuitModifier", PursuitPrHotkeyModifier.ToString());
                Keys parsedPursuitPrModifier;
                // The modifier is parsed the same way and falls back to its current value, RButton
                // by default.
                if (Enum.TryParse(pursuitPrModifierRaw, true, out parsedPursuitPrModifier)) PursuitPrHotkeyModifier = parsedPursuitPrModifier;
                PursuitPrHotkeyHoldMilliseconds = ini.ReadInt32("PursuitIntegration", "StartPursuitHoldMilliseconds", PursuitPrHotkeyHoldMilliseconds);
                PursuitDumpPublicApiMethods = ini.ReadBoolean("PursuitIntegration", "DumpPublicApiMethods", PursuitDumpPublicApiMethods);

                SafeModeEnabled = ini.ReadBoolean("Safety", "SafeModeEnabled", SafeModeEnabled);
                ConfirmDangerousActions = ini.ReadBoolean("Safety", "ConfirmDangerousActions", ConfirmDangerousActions);
                double dangerousReadNumber;
                // Assigned only when the text parses as a double.
                if (double.TryParse(ini.ReadString("Safety", "DangerousActionMinimumConfidence", DangerousActionMinimumConfidence.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out dangerousReadNumber)) DangerousActionMinimumConfidence = dangerousReadNumber;

                EnableCustomPhrases = ini.ReadBoolean("CustomPhrases", "EnableCustomPhrases", EnableCustomPhrases);
                CustomPhrasesFile = ini.ReadString("CustomPhrases", "CustomPhrasesFile", CustomPhrasesFile);
                // Must follow the two reads above, because LoadCustomPhrases checks
                // EnableCustomPhrases and resolves CustomPhrasesFile. It catches its own file
                // errors, so a bad phrases file does not stop the scanner reads that follow.
                LoadCustomPhrases(iniPath);

                EnableScannerAcknowledgements = ini.ReadBoolean("ScannerAudio", "EnableScannerAcknowledgements", EnableScannerAcknowledgements);
                PlayAudioForStatusChanges = ini.ReadBoolean("ScannerAudio", "PlayAudioForStatusChanges", PlayAudioForStatusChanges);
                PlayAudioForBackupRequests = ini.ReadBoolean("ScannerAudio", "PlayAudioForBackupRequests", PlayAudioForBackupRequests);
                PlayAudioForChecks = ini.ReadBoolean("ScannerAudio", "PlayAudioForChecks", PlayAudioForChecks);
                PlayAudioForNavigation = ini.ReadBoolean("ScannerAudio", "PlayAudioForNavigation", PlayAudioForNavigation);
                PlayAudioForTrafficControl = ini.ReadBoolean("ScannerAudio", "PlayAudioForTrafficControl", PlayAudioForTrafficControl);
                PlayAudioForUnknownOrClarify = ini.ReadBoolean("ScannerAudio", "PlayAudioForUnknownOrClarify", PlayAudioForUnknownOrClarify);
                // The audio strings are stored whole; Load does not split the | lists or check
                // that the files exist.
                ScannerAckAudio = ini.ReadString("ScannerAudio", "ScannerAckAudio", ScannerAckAudio);
                ScannerStatusAvailableAudio = ini.ReadString("ScannerAudio", "ScannerStatusAvailableAudio", ScannerStatusAvailableAudio);
                ScannerStatusBusyAudio = ini.ReadString("ScannerAudio", "ScannerStatusBusyAudio", ScannerStatusBusyAudio);
                ScannerStatusUnavailableAudio = ini.ReadString("ScannerAudio", "ScannerStatusUnavailableAudio", ScannerStatusUnavailableAudio);
                ScannerCode4Audio = ini.ReadString("ScannerAudio", "ScannerCode4Audio", ScannerCode4Audio);
                ScannerCode6Audio = ini.ReadString("ScannerAudio", "ScannerCode6Audio", ScannerCode6Audio);
                ScannerEnRouteAudio = ini.ReadString("ScannerAudio", "ScannerEnRouteAudio", ScannerEnRouteAudio);
                ScannerEnRouteStationAudio = ini.ReadString("ScannerAudio", "ScannerEnRouteStationAudio", ScannerEnRouteStationAudio);
                ScannerEnRouteHospitalAudio = ini.ReadString("ScannerAudio", "ScannerEnRouteHospitalAudio", ScannerEnRouteHospitalAudio);
                ScannerOnSceneAudio = ini.ReadString("ScannerAudio", "ScannerOnSceneAudio", ScannerOnSceneAudio);
                ScannerOne95CustodyAudio = ini.ReadString("ScannerAudio", "ScannerOne95CustodyAudio", ScannerOne95CustodyAudio);
                ScannerTrafficStopAudio = ini.ReadString("ScannerAudio", "ScannerTrafficStopAudio", ScannerTrafficStopAudio);
                ScannerBackupAudio = ini.ReadString("ScannerAudio", "ScannerBackupAudio", ScannerBackupAudio);
                ScannerCheckAudio = ini.ReadString("ScannerAudio", "ScannerCheckAudio", ScannerCheckAudio);
                ScannerMedicalAudio = ini.ReadString("ScannerAudio", "ScannerMedicalAudio", ScannerMedicalAudio);
                ScannerTowAudio = ini.ReadString("ScannerAudio", "ScannerTowAudio", ScannerTowAudio);
                ScannerFelonyStopAudio = ini.ReadString("ScannerAudio", "ScannerFelonyStopAudio", ScannerFelonyStopAudio);
                ScannerPursuitAudio = ini.ReadString("ScannerAudio", "ScannerPursuitAudio", ScannerPursuitAudio);
                ScannerNavigationAudio = ini.ReadString("ScannerAudio", "ScannerNavigationAudio", ScannerNavigationAudio);
                ScannerTrafficControlAudio = ini.ReadString("ScannerAudio", "ScannerTrafficControlAudio", ScannerTrafficControlAudio);
                ScannerClarifyAudio = ini.ReadString("ScannerAudio", "ScannerClarifyAudio", ScannerClarifyAudio);
                ScannerAudioDelayMilliseconds = ini.ReadInt32("ScannerAudio", "ScannerAudioDelayMilliseconds", ScannerAudioDelayMilliseconds);
                ScannerTwoStepEnabled = ini.ReadBoolean("ScannerAudio", "ScannerTwoStepEnabled", ScannerTwoStepEnabled);
                ScannerTwoStepDelayMilliseconds = ini.ReadInt32("ScannerAudio", "ScannerTwoStepDelayMilliseconds", ScannerTwoStepDelayMilliseconds);
                ScannerStandByAudio = ini.ReadString("ScannerAudio", "ScannerStandByAudio", ScannerStandByAudio);
                ScannerUnitEnRouteAudio = ini.ReadString("ScannerAudio", "ScannerUnitEnRouteAudio", ScannerUnitEnRouteAudio);
                ScannerUseVariedResponses = ini.ReadBoolean("ScannerAudio", "UseVariedResponses", ScannerUseVariedResponses);
                BlockRecordingWhileCustomAudioPlaying = ini.ReadBoolean("ScannerAudio", "BlockRecordingWhileCustomAudioPlaying", BlockRecordingWhileCustomAudioPlaying);
                // [CustomVoice] values are read here, between two runs of [ScannerAudio] reads.
                CustomVoiceMode = ini.ReadString("CustomVoice", "Mode", CustomVoiceMode);
                CustomVoicePlayBeforeBackendAction = ini.ReadBoolean("CustomVoice", "PlayBeforeBackendAction", CustomVoicePlayBeforeBackendAction);
                CustomVoiceAlsoPlayAfterBackendAction = ini.ReadBoolean("CustomVoice", "AlsoPlayAfterBackendAction", CustomVoiceAlsoPlayAfterBackendAction);
                CustomVoicePreActionPauseMilliseconds = ini.ReadInt32("CustomVoice", "PreActionPauseMilliseconds", CustomVoicePreActionPauseMilliseconds);
                // Back to [ScannerAudio] for the remaining audio strings.
                ScannerLocalCode1Audio = ini.ReadString("ScannerAudio", "ScannerLocalCode1Audio", ScannerLocalCode1Audio);
                ScannerLocalCode2Audio = ini.ReadString("ScannerAudio", "ScannerLocalCode2Audio", ScannerLocalCode2Audio);
                ScannerLocalCode3Audio = ini.ReadString("ScannerAudio", "ScannerLocalCode3Audio", ScannerLocalCode3Audio);
                ScannerPanicAudio = ini.ReadString("ScannerAudio", "ScannerPanicAudio", ScannerPanicAudio);
                ScannerTrafficStopBackupAudio = ini.ReadString("ScannerAudio", "ScannerTrafficStopBackupAudio", ScannerTrafficStopBackupAudio);
                ScannerCode3TrafficStopBackupAudio = ini.ReadString("ScannerAudio", "ScannerCode3TrafficStopBackupAudio", ScannerCode3TrafficStopBackupAudio);
                ScannerDismissBackupAudio = ini.ReadString("ScannerAudio", "ScannerDismissBackupAudio", ScannerDismissBackupAudio);
                ScannerPitAuthorizedAudio = ini.ReadString("ScannerAudio", "ScannerPitAuthorizedAudio", ScannerPitAuthorizedAudio);
                ScannerPitDeniedAudio = ini.ReadString("ScannerAudio", "ScannerPitDeniedAudio", ScannerPitDeniedAudio);
                ScannerFireAudio = ini.ReadString("ScannerAudio", "ScannerFireAudio", ScannerFireAudio);
                ScannerEmsAudio = ini.ReadString("ScannerAudio", "ScannerEmsAudio", ScannerEmsAudio);
                ScannerPedCheckAudio = ini.ReadString("ScannerAudio", "ScannerPedCheckAudio", ScannerPedCheckAudio);
                ScannerPlateCheckAudio = ini.ReadString("ScannerAudio", "ScannerPlateCheckAudio", ScannerPlateCheckAudio);
                ScannerCoronerAudio = ini.ReadString("ScannerAudio", "ScannerCoronerAudio", ScannerCoronerAudio);
                ScannerPrisonerTransportAudio = ini.ReadString("ScannerAudio", "ScannerPrisonerTransportAudio", ScannerPrisonerTransportAudio);
                ScannerAirSupportAudio = ini.ReadString("ScannerAudio", "ScannerAirSupportAudio", ScannerAirSupportAudio);
                ScannerSpikeStripsAudio = ini.ReadString("ScannerAudio", "ScannerSpikeStripsAudio", ScannerSpikeStripsAudio);
                ScannerCalloutAcceptedAudio = ini.ReadString("ScannerAudio", "ScannerCalloutAcceptedAudio", ScannerCalloutAcceptedAudio);
                ScannerCalloutDeclinedAudio = ini.ReadString("ScannerAudio", "ScannerCalloutDeclinedAudio", ScannerCalloutDeclinedAudio);
                ScannerCalloutUnableAudio = ini.ReadString("ScannerAudio", "ScannerCalloutUnableAudio", ScannerCalloutUnableAudio);
                ScannerThankYouAudio = ini.ReadString("ScannerAudio", "ScannerThankYouAudio", ScannerThankYouAudio);

                // v0.89.18.31 hard pin: build 27 keeps the working Live Native Audio channel.
                // Do not let old ScannerDispatch.ini model/fallback/generateContent/JSON values re-enable broken endpoints.
                EnforceBuildChannelModelLock();
            }
            catch (Exception ex)
            {
                // Logs the whole exception text, including type and stack trace, then returns
                // normally, so callers get no signal that loading stopped.
                Logger.Log("Settings load failed: " + ex);
            }
        }


        /// <summary>
        /// Sets nine fields to fixed values with no conditions. The general and live model names
        /// get the same native-audio identifier, fallback models are cleared, and the live channel
        /// and native-audio-only mode are switched on. The content fallback is switched off, the
        /// compact prompt is kept on, custom phrases are left out of the prompt, and the response
        /// modality is "AUDIO". It is private and called only at the end of Load, so each completed
        /// Load reapplies it.
        /// </summary>
        private static void EnforceBuildChannelModelLock()
        {
            Model = "gemini-2.5-flash-native-audio-preview-12-2025";
            FallbackModels = "";
            UseLiveApi = true;
            NativeAudioOnly = true;
            FallbackToGenerateContentOnLiveFailure = false;
            LiveModel = "gemini-2.5-flash-native-audio-preview-12-2025";
            LiveUseCompactPrompt = true;
            LiveIncludeCustomPhrasesInPrompt = false;
            LiveResponseModality = "AUDIO";
        }

        /// <summary>
        /// Fills CustomPhrasesText from the text file named by CustomPhrasesFile, using the INI
        /// path only to find the folder for a relative name. It clears the text first, then leaves
        /// it empty when phrases are off, the name is blank, the file is absent or reading throws.
        /// Errors are logged with the message only and never reach Load.
        /// </summary>
        private static void LoadCustomPhrases(string iniPath)
        {
            // The reset comes first, so a reload that ends early also clears phrases left by an
            // earlier load.
            CustomPhrasesText = "";
            if (!EnableCustomPhrases) return;

            try
            {
                string configuredFile = CustomPhrasesFile;
                // A blank or whitespace-only file name returns quietly, without logging.
                if (string.IsNullOrWhiteSpace(configuredFile)) return;

                string resolvedPath = configuredFile;
                // With iniPath plugins\LSPDFR\AIDispatch.ini and the default file name, the result
                // is plugins\LSPDFR\AIDispatch_CustomPhrases.txt. A rooted name such as
                // D:\phrases.txt skips this block.
                if (!Path.IsPathRooted(resolvedPath))
                {
                    string baseDir = Path.GetDirectoryName(iniPath);
                    // Path.GetDirectoryName returns an empty string for a bare file name such as
                    // AIDispatch.ini. The folder then becomes plugins\LSPDFR, relative to the
                    // working directory.
                    if (string.IsNullOrWhiteSpace(baseDir)) baseDir = Path.Combine("plugins", "LSPDFR");
                    resolvedPath = Path.Combine(baseDir, resolvedPath);
                }

                // A missing file is logged with the fully resolved path, and the text stays empty.
                if (!File.Exists(resolvedPath))
                {
                    Logger.Log("Custom phrases file not found: " + resolvedPath);
                    return;
                }

                // The whole file is read and trimmed; a file holding only whitespace gives empty
                // text and no success log.
                CustomPhrasesText = File.ReadAllText(resolvedPath).Trim();
                if (!string.IsNullOrWhiteSpace(CustomPhrasesText)) Logger.Log("Loaded custom phrases from " + resolvedPath);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and CustomPhrasesText stays empty, because
                // the assignment above happens only after a successful read.
                Logger.Log("LoadCustomPhrases failed: " + ex.Message);
            }
        }
    }
}
