/*
 * Calls the plugin's rules directly in the test process, on top of InProcess. Before each test,
 * InProcess reruns the static initializers, moves into a temporary folder and captures console
 * output into Printed. Most tests build a DispatchCommand, pass it through a rule such as
 * CommandPostProcessor.Apply or GeminiClient.ParseCommandJson, and check the fields that come
 * back. Private static members of EntryPoint, DispatchRadioUi and PursuitLocationAudio are reached
 * by name through reflection, so renaming one breaks a test at run time rather than at build time.
 * Settings changed in a test last only until the next test's base constructor resets them, and the
 * InProcess collection runs these tests one at a time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PolicingRedefined.API;
using Xunit;

namespace AIDispatch.Tests
{
    // The rules the jobs rest on, called in this process.
    public class RuleTests : InProcess
    {
        [Fact]
        public void SettingsLoad_ReadsRenamedKeys_ClampsAndLocksTheModel()
        {
            // Each value tests one rule: capslock is an accepted name for Keys.Capital, an
            // unreadable threshold keeps the default, out-of-range counts and delays are clamped,
            // CalloutAcceptKey wins over AcceptKey, and the [Gemini] and [LiveApi] values that
            // would leave the native audio Live path are overridden.
            LoadIni("[Controls]\nDispatchTalkKey=capslock\n[NoSpeechDetection]\nEnabled=false\nSilenceRmsThreshold=loud\n" +
                "[ContextMemory]\nMemorySeconds=99\n[MultiUnitRequests]\nMaxPerRequest=7\n" +
                "[ChainCommands]\nCleanPedReturnDelayMilliseconds=4500\nCleanVehicleReturnDelayMilliseconds=-5\nDangerFollowupDelayMilliseconds=-1\n" +
                "[CalloutVoice]\nAcceptKey=U\nCalloutAcceptKey=T\n" +
                "[Gemini]\nModel=gemini-1.0-pro\nFallbackModels=a,b\n[LiveApi]\nUseLiveApi=false\nNativeAudioOnly=false\nFallbackToGenerateContentOnLiveFailure=true\nLiveResponseModality=TEXT\nLiveChunkDelayMilliseconds=40\n");

            Assert.Equal(Keys.Capital, Settings.DispatchTalkKey);
            Assert.False(Settings.NoSpeechDetectionEnabled);
            // 'loud' does not parse as a number, so the default 0.0045 stays.
            Assert.Equal(0.0045, Settings.SilenceRmsThreshold);
            Assert.Equal(99, Settings.ContextMemorySeconds);
            // 7 is clamped down to 3.
            Assert.Equal(3, Settings.MultiUnitMaximumPerRequest);
            // The delays are clamped into a range: 4500 falls to 2500, and both -5 and -1 rise to
            // 0.
            Assert.Equal(2500, Settings.ChainCleanPedReturnDelayMilliseconds);
            Assert.Equal(0, Settings.ChainCleanVehicleReturnDelayMilliseconds);
            Assert.Equal(0, Settings.ChainDangerFollowupDelayMilliseconds);
            // Both keys are set; the value under CalloutAcceptKey, T, is the one kept.
            Assert.Equal("T", Settings.CalloutAcceptKey);
            Assert.Equal(40, Settings.LiveChunkDelayMilliseconds);
            // UseLiveApi=false, NativeAudioOnly=false and the fallback switch are not honoured.
            Assert.True(Settings.UseLiveApi && Settings.NativeAudioOnly);
            Assert.False(Settings.FallbackToGenerateContentOnLiveFailure);
            // The configured model and fallbacks are ignored: the model stays the native audio
            // preview model, the Live model follows it, and the fallback list is emptied.
            Assert.Equal("gemini-2.5-flash-native-audio-preview-12-2025", Settings.Model);
            Assert.Equal(Settings.Model, Settings.LiveModel);
            Assert.Equal("", Settings.FallbackModels);
            Assert.Equal("AUDIO", Settings.LiveResponseModality);

            // A second load keeps what the first set for keys the file no longer holds.
            LoadIni("[MultiUnitRequests]\nMaxPerRequest=0\n[Controls]\nDispatchTalkKey=Capitl\n");
            // MaxPerRequest=0 rises to the minimum of 1. The misspelt value Capitl leaves the talk
            // key at Capital, and the absent MemorySeconds leaves 99.
            Assert.Equal(1, Settings.MultiUnitMaximumPerRequest);
            Assert.Equal(99, Settings.ContextMemorySeconds);
            Assert.Equal(Keys.Capital, Settings.DispatchTalkKey);

            // Dot decimals read and written the same on a system whose culture uses a decimal comma.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so reading 0.02 or saving 0.25 with
            // culture-dependent formatting would break the round trip. The finally block restores
            // the culture for later tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                LoadIni("[NoSpeechDetection]\nSilenceRmsThreshold=0.02\n[RadioWave]\nX=0.5\n");
                Assert.Equal(0.02, Settings.SilenceRmsThreshold);
                Settings.RadioWaveX = 0.25f;
                // SaveUiSettings is private; its write of the radio wave position into the INI is
                // checked by loading the file again and reading back 0.25.
                CallPrivate(typeof(DispatchRadioUi), "SaveUiSettings");
                Settings.Load(Path.Combine("plugins", "LSPDFR", "AIDispatch.ini"));
                Assert.Equal(0.25f, Settings.RadioWaveX);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PostProcessor_OverridesIntentsFromWhatWasHeard()
        {
            // Each line pairs the intent Gemini returned with the heard text, and the heard words
            // decide. For example, 'send me backup' without a code becomes
            // ask_backup_response_code, while 'send me backup code 2' keeps request_local_code2.
            Assert.Equal("clear_callout", Apply("code_four", "the callout is code 4").Intent);
            Assert.Equal("traffic_stop_code4", Apply("status_available", "clear on my traffic stop").Intent);
            Assert.Equal("ask_backup_response_code", Apply("request_local_code2", "send me backup").Intent);
            Assert.Equal("request_local_code2", Apply("request_local_code2", "send me backup code 2").Intent);
            Assert.Equal("chain_prompt_multi_ems", Apply("request_ems_code3", "multiple people injured").Intent);
            Assert.Equal("chain_prompt_multi_fire", Apply("request_fire_code3", "we have a large fire").Intent);
            Assert.Equal("pursuit_update_ramming", Apply("request_local_code3", "suspect is ramming cars").Intent);
            Assert.Equal("pursuit_lost_visual_location", Apply("unknown", "lost visual last seen on Alta Street").Intent);
            Assert.Equal("pursuit_location_update", Apply("unknown", "suspect heading northbound").Intent);
            Assert.Equal("accept_callout", Apply("status_busy", "I'll take it").Intent);
            Assert.Equal("clear_callout", Apply("status_available", "end the call").Intent);
            // Talk of the call or the traffic stop that does not mean clearing or accepting leaves
            // the returned intent as it was.
            Assert.Equal("request_ems_code2", Apply("request_ems_code2", "send EMS code 2 to the call for a cut hand").Intent);
            Assert.Equal("accept_callout", Apply("accept_callout", "I'm closest, I'll take the call").Intent);
            Assert.Equal("traffic_stop_location", Apply("status_busy", "I'm on a traffic stop and unavailable").Intent);
            Assert.Equal("request_local_code3", Apply("request_local_code3", "send backup to my traffic stop code 3 immediately").Intent);
            // ArmPending is private; arming a pending vehicle_description question lets the vague
            // 'it seems to be a red sedan' become the pursuit vehicle description.
            CallPrivate(typeof(PursuitLocationAudio), "ArmPending", "vehicle_description", 18);
            Assert.Equal("pursuit_vehicle_description", Apply("unknown", "it seems to be a red sedan").Intent);
        }

        [Fact]
        public void PostProcessor_QuantitiesFromNumbersAndVagueWords()
        {
            // No number means one unit; the number word two, couple and few give 2, 2 and 3.
            Assert.Equal(1, Apply("request_local_code3", "send units code 3").Quantity);
            Assert.Equal(2, Apply("request_local_code3", "send two units code three").Quantity);
            Assert.Equal(2, Apply("request_local_code3", "send a couple units code 3").Quantity);
            Assert.Equal(3, Apply("request_local_code3", "send a few units code 3").Quantity);
            // With the maximum lowered to 2, three is clamped to 2; with vague quantities turned
            // off, 'a few' falls back to 1.
            Settings.MultiUnitMaximumPerRequest = 2;
            Assert.Equal(2, Apply("request_local_code3", "send three units code 3").Quantity);
            Settings.MultiUnitAllowVagueQuantity = false;
            Assert.Equal(1, Apply("request_local_code3", "send a few units code 3").Quantity);
        }

        [Fact]
        public void CustomPhrases_ParsedFromTheFileAndBestMatchWins()
        {
            // The text mixes the separators =, => and :, a # comment line and a quantity suffix.
            Settings.CustomPhrasesText = "# comment\nplay check = run_plate\nbig trouble => request_swat_code3 quantity 2\n" +
                "big => request_local_code2\nnothing: clarify\nvin check: run_vin";
            // Both 'big trouble' and 'big' occur in the heard text; the longer phrase wins, sets
            // quantity 2 and lifts confidence from 0.2 to 0.96.
            DispatchCommand swat = Apply("unknown", "we are in big trouble here", 0.2);
            Assert.Equal("request_swat_code3", swat.Intent);
            Assert.Equal(2, swat.Quantity);
            Assert.Equal(0.96, swat.Confidence);
            // 'playcheck' still matches the phrase 'play check', so missing spaces in the heard
            // text do not block a match.
            Assert.Equal("run_plate", Apply("unknown", "dispatch playcheck").Intent);
            Assert.Equal("run_vin", Apply("unknown", "vin check please").Intent);
            // A phrase mapped to clarify does not override: the intent stays unknown.
            Assert.Equal("unknown", Apply("unknown", "nothing to report").Intent);

            Settings.EnableCustomPhrases = false;
            // With custom phrases disabled, even a phrase heard exactly as written has no effect.
            Assert.Equal("unknown", Apply("unknown", "dispatch play check").Intent);
        }

        [Fact]
        public void GeminiJson_CleanedUpAndRecoveredFromMalformedText()
        {
            // A fenced reply with a second object after the first: only the first object is read,
            // and heard is trimmed.
            DispatchCommand fenced = Parse("```json\n{\"intent\":\"run_plate\",\"confidence\":0.9,\"heard\":\" run it \"} trailing {\"x\":1}\n```", true);
            Assert.Equal("run_plate", fenced.Intent);
            Assert.Equal("run it", fenced.HeardText);

            // Leading prose, the key names action and transcript, and a confidence given as a
            // string are all accepted.
            DispatchCommand renamed = Parse("Sure: {\"action\":\"run_vin\",\"confidence\":\"0.7\",\"transcript\":\"vin\",\"quantity\":2};", true);
            Assert.Equal("run_vin", renamed.Intent);
            Assert.Equal(0.7, renamed.Confidence);
            Assert.Equal(2, renamed.Quantity);

            // JSON cut off after heard still yields the intent, with confidence set to 0.82 and a
            // note recording the recovery.
            DispatchCommand broken = Parse("{\"intent\":\"request_tow\",\"heard\":\"send a tow\",", true);
            Assert.Equal("request_tow", broken.Intent);
            Assert.Equal(0.82, broken.Confidence);
            Assert.Contains("Recovered from malformed Gemini JSON.", broken.Notes);

            // Text with no JSON makes ParseCommandJson return false and leaves the intent unknown,
            // while whitespace returns true with only the empty-response note.
            Assert.Equal("unknown", Parse("no json at all", false).Intent);
            Assert.Equal("Empty Gemini response.", Parse("  ", true).Notes);
        }

        [Fact]
        public void SpeechDetector_SilenceRmsAndSilentShareRules()
        {
            AudioSpeechStats stats;
            // The three HostSession.Wav clips differ only in their second argument: 0 and 60 count
            // as no speech, and 9000 counts as speech with RMS above 0.1 and peak above 0.25.
            Assert.True(AudioSpeechDetector.LooksLikeNoSpeech(HostSession.Wav(500, 0), out stats));
            Assert.True(AudioSpeechDetector.LooksLikeNoSpeech(HostSession.Wav(500, 60), out stats));
            Assert.False(AudioSpeechDetector.LooksLikeNoSpeech(HostSession.Wav(500, 9000), out stats));
            Assert.True(stats.Rms > 0.1 && stats.Peak > 0.25);

            // A loud click in a second of silence is still no speech: 94% or more of it is silent.
            byte[] click = HostSession.Wav(1000, 0);
            // Copies 1280 bytes of a loud clip's samples over the start of the silent clip, past
            // the 44-byte header of a canonical PCM WAV, and leaves the rest silent.
            Array.Copy(HostSession.Wav(40, 20000), 44, click, 44, 1280);
            Assert.True(AudioSpeechDetector.LooksLikeNoSpeech(click, out stats));

            // With detection off, even pure silence is not reported as no speech.
            Settings.NoSpeechDetectionEnabled = false;
            Assert.False(AudioSpeechDetector.LooksLikeNoSpeech(HostSession.Wav(500, 0), out stats));
        }

        [Fact]
        public void TranscriptAndSafetyGates()
        {
            // The three gates are private static methods of EntryPoint, wrapped as delegates so
            // the asserts read as plain calls.
            Func<DispatchCommand, bool> weak = c => (bool)CallPrivate(typeof(EntryPoint), "IsWeakTranscriptForIntent", c);
            Func<DispatchCommand, bool> empty = c => (bool)CallPrivate(typeof(EntryPoint), "IsEmptyTranscriptAction", c);
            Func<string, bool> dangerous = i => (bool)CallPrivate(typeof(EntryPoint), "IsDangerousIntent", i);

            // A transcript is weak when its words do not fit the intent, such as 'especially' or
            // 'show me something' for a backup request. run_plate with just 'plate' passes, and
            // unknown with 'especially' is not judged weak.
            Assert.True(weak(Command("request_swat_code3", "especially")));
            Assert.True(weak(Command("request_local_code3", "Dispatch, hmm.")));
            Assert.True(weak(Command("request_local_code3", "show me something")));
            Assert.False(weak(Command("request_local_code3", "show me backup")));
            Assert.False(weak(Command("run_plate", "plate")));
            Assert.False(weak(Command("unknown", "especially")));

            // An empty heard text counts as an empty-transcript action for a request but not for
            // clarify. For a generate_content result with no heard text, confidence decides: 0.9
            // passes and 0.3 does not.
            Assert.True(empty(Command("request_local_code3", "")));
            Assert.False(empty(Command("clarify", "")));
            Assert.False(empty(new DispatchCommand { Intent = "run_plate", Confidence = 0.9, Source = "generate_content" }));
            Assert.True(empty(new DispatchCommand { Intent = "run_plate", Confidence = 0.3, Source = "generate_content" }));

            // PIT, NOOSE air pursuit and code 5 count as dangerous; local code 3 backup and en
            // route to hospital do not.
            Assert.True(dangerous("request_pit_maneuver") && dangerous("request_noose_air_pursuit") && dangerous("status_code5"));
            Assert.False(dangerous("request_local_code3") || dangerous("status_enroute_hospital"));
        }

        [Fact]
        public void CustomVoiceModesDecideWhenAcknowledgementsPlay()
        {
            // after takes the intent and whether the custom voice already played before the
            // backend call.
            Func<string, bool, bool> after = (intent, pre) => (bool)CallPrivate(typeof(EntryPoint), "ShouldPlayCustomVoiceAfterBackend", Command(intent, "x"), pre);
            Func<string, bool> before = intent => (bool)CallPrivate(typeof(EntryPoint), "ShouldPlayCustomVoiceBeforeBackend", Command(intent, "x"));

            // In the default mode, status changes, tow requests and thanks get an acknowledgement
            // after the backend action, backup requests do not, and nothing plays before it.
            Assert.True(after("status_busy", false) && after("request_tow", false) && after("thank_you", false));
            Assert.False(after("request_local_code3", false));
            Assert.False(before("status_busy"));

            // In Takeover mode with play-before on, a backup request plays before the backend and
            // not again after it, unless it did not play before. accept_callout still does not
            // play before.
            Settings.CustomVoiceMode = "Takeover";
            Settings.CustomVoicePlayBeforeBackendAction = true;
            Assert.True(before("request_local_code3"));
            Assert.False(before("accept_callout"));
            Assert.False(after("request_local_code3", true));
            Assert.True(after("request_local_code3", false));
        }

        [Fact]
        public void DispatchActions_MapEachRequestToItsPolicingRedefinedCall()
        {
            string[,] map =
            {
                { "request_local_code1", "BackupDispatchAPI.RequestCode1Backup()" },
                { "request_state_code3", "BackupDispatchAPI.RequestStateCode3Backup()" },
                { "request_female_code2", "BackupDispatchAPI.RequestFemaleCode2Backup()" },
                { "request_state_female_code1", "BackupDispatchAPI.RequestStateFemaleCode1Backup()" },
                { "request_state_k9_code3", "BackupDispatchAPI.RequestStateK9Code3Backup()" },
                { "request_ems_code1", "BackupDispatchAPI.RequestEMSCode1Backup()" },
                { "request_fire_code2", "BackupDispatchAPI.RequestFireCode2Backup()" },
                { "request_swat_code1", "BackupDispatchAPI.RequestSWATCode1Backup()" },
                { "request_noose_code2", "BackupDispatchAPI.RequestNOOSECode2Backup()" },
                { "request_prisoner_transport", "BackupDispatchAPI.RequestPoliceTransportBackup()" },
                { "request_coroner", "BackupDispatchAPI.RequestCoronerBackup()" },
                { "request_animal_control", "BackupDispatchAPI.RequestAnimalControlBackup()" },
                { "request_panic_backup", "BackupDispatchAPI.RequestPanicBackup()" },
                { "request_group_backup", "BackupDispatchAPI.RequestGroupBackup()" },
                { "request_officer_down", "BackupDispatchAPI.RequestOfficerDownBackup()" },
                { "request_spike_strips", "BackupDispatchAPI.RequestSpikeStripsBackup()" },
                { "request_air_pursuit", "BackupDispatchAPI.RequestAirPursuitBackup()" },
                { "request_noose_air_pursuit", "BackupDispatchAPI.RequestNooseAirPursuitBackup()" },
                { "traffic_control_stop", "TrafficControlAPI.Stop()" },
                { "traffic_control_clear", "TrafficControlAPI.Clear()" },
                { "status_code5", "BackupDispatchAPI.InitiateFelonyStop()" }
            };
            for (int i = 0; i < map.GetLength(0); i++)
            {
                Assert.True(DispatchActions.Execute(map[i, 0]), map[i, 0]);
                Assert.Contains("[PR] " + map[i, 1], Printed);
            }
            // An intent with no mapping returns false.
            Assert.False(DispatchActions.Execute("no_such_intent"));
        }

        [Fact]
        public void MultiUnitRequests_RepeatOnlyRepeatableIntentsUpToTheMaximum()
        {
            // Puts 100 ms between repeats. The tow request asks for 5 and gets 3 calls, through
            // BackupAPI.RequestBackup while the direct PR API setting is on.
            Settings.MultiUnitDelayMilliseconds = 100;
            Assert.True(MultiUnitRequests.Execute(new DispatchCommand { Intent = "request_tow", Quantity = 5 }));
            Assert.Equal(3, Count(Printed, "[PR] BackupAPI.RequestBackup(Tow, Code1, False, False, False)"));

            // With the direct API off, each repeat uses the intent's own BackupDispatchAPI call
            // instead. Pursuit backup is not repeatable, so quantity 3 gives one call.
            Settings.MultiUnitUsePrDirectApiWithoutDispatchAudio = false;
            Assert.True(MultiUnitRequests.Execute(new DispatchCommand { Intent = "request_k9_code3", Quantity = 2 }));
            Assert.Equal(2, Count(Printed, "[PR] BackupDispatchAPI.RequestK9Code3Backup()"));

            Assert.True(MultiUnitRequests.Execute(new DispatchCommand { Intent = "request_pursuit_backup", Quantity = 3 }));
            Assert.Equal(1, Count(Printed, "RequestPursuitBackup()"));
        }

        [Fact]
        public void MultiUnitServiceRequest_AcknowledgedOncePerTransmission()
        {
            // The side file is written after the base constructor has loaded chain audio, so
            // DispatchChainAudio.Load must run again to pick up the mapping to UNITS_RESPONDING.
            File.WriteAllText(Path.Combine("plugins", "LSPDFR", "AIDispatch_ChainAudio.txt"), "multiple_ems_responding = UNITS_RESPONDING\n");
            DispatchChainAudio.Load(Path.Combine("plugins", "LSPDFR", "AIDispatch.ini"));
            Settings.MultiUnitDelayMilliseconds = 100;
            DispatchCommand cmd = Command("request_ems_code3", "send two ambulances code 3");
            cmd.Quantity = 2;
            // HandleCommandOnGameFiber is private and takes the whole command path, so the two EMS
            // requests and the single acknowledgement both come from one command.
            CallPrivate(typeof(EntryPoint), "HandleCommandOnGameFiber", cmd);
            Assert.Equal(2, Count(Printed, "[PR] BackupAPI.RequestBackup(EMS, Code3"));
            Assert.Equal(1, Count(Printed, "PlayScannerAudio(\"UNITS_RESPONDING\")"));
        }

        private static DispatchCommand Apply(string intent, string heard, double confidence = 0.9)
        {
            // Runs the post-processor in place on a fresh command and returns it for the asserts.
            DispatchCommand cmd = Command(intent, heard, confidence);
            CommandPostProcessor.Apply(cmd);
            return cmd;
        }

        private static DispatchCommand Parse(string text, bool parses)
        {
            // Checks ParseCommandJson's return value against parses before handing back the filled
            // command.
            DispatchCommand cmd = new DispatchCommand();
            Assert.Equal(parses, GeminiClient.ParseCommandJson(text, cmd));
            return cmd;
        }

        internal static int Count(string text, string part)
        {
            // Counts non-overlapping occurrences of part from how many characters removing them
            // takes away; for example, 'abab' with 'ab' gives (4 - 0) / 2 = 2. part must not be
            // empty, since string.Replace rejects an empty value to replace.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }
    }
}
