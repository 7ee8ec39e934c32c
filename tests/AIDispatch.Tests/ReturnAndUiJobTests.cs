using System.Collections.Generic;
using System.IO;
using Xunit;
using static AIDispatch.Tests.VoiceJobTests;

namespace AIDispatch.Tests
{
    // Jobs 17 to 24: return chains, scanner and radio audio, the widgets and their editor, custom
    // phrases, side files, context memory and the API dump.
    public class ReturnAndUiJobTests
    {
        /// <summary>
        /// Sets all three chain return delays to zero, so the danger follow-up and the clean ped
        /// and vehicle return lines are queued without a wait.
        /// </summary>
        private const string NoReturnDelays = "[ChainCommands]\nDangerFollowupDelayMilliseconds=0\nCleanPedReturnDelayMilliseconds=0\nCleanVehicleReturnDelayMilliseconds=0";

        [Fact]
        public void Job17_ReturnChainsAfterPolicingRedefinedChecks()
        {
            // One vehicle record whose registration is None; checking that vehicle is expected to
            // raise the attention line for vehicle registration.
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "ReportsPlus/data/worldCars.data", "licenseplate=REG123&registration=None&insurance=Valid&owner=Ann Lee|" }
            };
            // The first Talk runs the wanted ped, which must look up the ped's persona and log a
            // danger return with the warrant audio key. The second Talk runs the plate, which must
            // queue the registration attention line. Waiting between the two keeps the replies
            // consumed in order.
            using (HostSession s = new HostSession(NoReturnDelays, new[] { R("run_nearest_ped", "run this guy"), R("run_plate", "run the plate") }, files))
            {
                s.Ready().Send("ped Tony Stark wanted", "vehicle REG123 Ann Lee");
                s.Talk();
                s.WaitFor("[LSPDFR] GetPersonaForPed(Ped#");
                s.WaitFor("Danger return detected.");
                s.WaitForLog("audioKey=danger_ped_warrant");
                s.Talk();
                s.WaitForLog("Attention return line queued: key=attention_vehicle_registration");
            }

            // A fresh session with a clean ped holding a valid licence covers the third kind of
            // return, the clean line.
            using (HostSession s = new HostSession(NoReturnDelays, new[] { R("run_nearest_ped", "run this guy") }))
            {
                s.Ready().Send("ped Clara Clean valid");
                s.Talk();
                s.WaitForLog("Clean return line queued: key=clean_ped_license_valid");
            }
        }

        [Fact]
        public void Job18_ScannerAcknowledgementClips()
        {
            // Both clips exist on disk, so the tow clip staying out of the log comes from the
            // setting and not from a missing file.
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "lspdfr/audio/scanner/AIDispatch/Status/status_busy.wav", "300" },
                { "lspdfr/audio/scanner/AIDispatch/Services/tow_requested.wav", "300" }
            };
            // [ScannerAudio] PlayAudioForBackupRequests is off by default, so the tow request has no clip.
            using (HostSession s = new HostSession("", new[] { R("request_tow", "send me a tow truck"), R("status_busy", "show me busy") }, files))
            {
                // The tow request is sent first; PR's RequestTowServiceBackup must still run even
                // though no clip plays for it.
                s.Ready().Talk();
                s.WaitFor("[PR] BackupDispatchAPI.RequestTowServiceBackup()");
                s.Talk();
                s.WaitForLog("Played custom scanner WAV: lspdfr/audio/scanner/AIDispatch/Status/status_busy.wav");
                Assert.DoesNotContain("tow_requested.wav", s.Log);
            }
        }

        // Mono finds no file through a relative path written with backslashes, as the defaults are.
        private const string RadioSounds = "[RadioSounds]\nEnabled=true\nStaticWhileRecording=true\nKeyDownSound=sounds/radio_start.wav\n" +
            "KeyUpSound=sounds/radio_end.wav\nFailSound=sounds/radio_fail.wav\nStaticLoopSound=sounds/radio_static_loop.wav";

        [Fact]
        public void Job19_RadioFeedbackSoundsAndAnimation()
        {
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "plugins/LSPDFR/AIDispatch/sounds/radio_start.wav", "125" },
                { "plugins/LSPDFR/AIDispatch/sounds/radio_end.wav", "250" },
                { "plugins/LSPDFR/AIDispatch/sounds/radio_fail.wav", "375" },
                { "plugins/LSPDFR/AIDispatch/sounds/radio_static_loop.wav", "50" }
            };
            using (HostSession s = new HostSession(RadioSounds, null, files))
            {
                // Talking with silence.wav runs the whole radio cycle: the radio chatter animation
                // starts while the key is down, stops after it, and the empty recording ends in
                // the no-speech message.
                s.Ready().Talk("silence.wav");
                s.WaitFor("[Native] TASK_PLAY_ANIM(Ped#");
                s.WaitFor("\"random@arrests\", \"generic_radio_chatter\"");
                s.WaitFor("[Native] STOP_ANIM_TASK(Ped#");
                s.WaitFor("no clear speech detected");
                s.Quit();
                s.WaitFor("[Sound] played 4000 bytes");
                s.WaitFor("[Sound] played 8000 bytes");
                s.WaitFor("[Sound] played 12000 bytes");
            }
        }

        [Fact]
        public void Job20_WidgetsAndTheEditorSavingToTheIni()
        {
            using (HostSession s = new HostSession())
            {
                // The idle widget shows 10-8 AVAILABLE; holding Capital, the talk key Job01 also
                // releases, switches it to DISPATCH RADIO.
                s.Ready().WaitFor("\"10-8 AVAILABLE\"");
                s.Send("key down Capital");
                s.WaitFor("\"DISPATCH RADIO\"");
                // F12 after key up opens the editor, PageUp inside it steps the radio animation
                // mode, and the second F12 closes the editor and writes the INI.
                s.Send("key up Capital", "wait 500", "key tap F12");
                s.WaitFor("Radio editor opened.");
                s.Send("wait 300", "key tap PageUp");
                s.WaitFor("Radio animation: ~y~Hand-To-Ear");
                s.Send("key tap F12");
                s.WaitFor("Radio UI editor closed and saved.");
                // Carriage returns are stripped before the section check, so it holds for CRLF and
                // LF files alike; the widget X value is expected with four decimals.
                string ini = File.ReadAllText(Path.Combine(s.Game, "plugins", "LSPDFR", "AIDispatch.ini"));
                Assert.Contains("[RadioAnimation]\nMode=HandToEar", ini.Replace("\r", ""));
                Assert.Contains("X=0.2350", ini);
            }
        }

        [Fact]
        public void Job21_CustomPhraseOverridesTheIntent()
        {
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "plugins/LSPDFR/AIDispatch_CustomPhrases.txt", "paycheck = run_plate" }
            };
            using (HostSession s = new HostSession("", new[] { R("clarify", "dispatch paycheck on this car", 0.4) }, files))
            {
                s.Ready().Send("vehicle 77XYZ001");
                s.Talk();
                s.WaitFor("[PR] InfoDispatchAPI.RunNearestVehiclePlateThroughDispatch(): plate 77XYZ001");
                Assert.Contains("Custom phrase override matched: phrase='paycheck' intent=run_plate", s.Log);
            }
        }

        [Fact]
        public void Job22_SettingsAndSideFiles()
        {
            // keys.ini sets the LSPDFR accept-callout key to U, the chain audio file points
            // prompt_backup_code at a WAV that is not on disk, and the road name file adds Test
            // Lane.
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "lspdfr/keys.ini", "[Keys]\nACCEPT_CALLOUT_Key=U" },
                { "plugins/LSPDFR/AIDispatch_ChainAudio.txt", "prompt_backup_code=file:Custom/ask_code.wav" },
                { "plugins/LSPDFR/AIDispatch_PursuitRoadNames.txt", "test_lane|Test Lane|test lane" }
            };
            string[] replies =
            {
                R("pursuit_location_update", "suspect heading northbound on Test Lane"),
                R("accept_callout", "show me responding"),
                R("request_local_code2", "send me backup")
            };
            // The talk key is written in lower case as f9 and must still be read and shown as F9.
            using (HostSession s = new HostSession("[Controls]\nDispatchTalkKey=f9", replies, files))
            {
                s.WaitFor("Hold ~y~F9~s~ to talk to dispatch.");
                s.Ready().Send("talk speech.wav F9");
                s.WaitFor("Pursuit location update: ~y~northbound on Test Lane");
                // A callout must be active for accept_callout, which then presses the key read
                // from keys.ini.
                s.Send("callout Shots Fired 1 2 3", "talk speech.wav F9");
                s.WaitFor("[Key] U down");
                s.WaitFor("Action sent: ~g~accept_callout");
                // 'send me backup' names no response code, which post-processing turns into
                // ask_backup_response_code, as RuleTests checks. The expected log line shows the
                // prompt looking for the custom WAV mapped to prompt_backup_code.
                s.Send("talk speech.wav F9");
                s.WaitForLog("Custom scanner WAV not found: file:Custom/ask_code.wav");
            }
        }

        [Fact]
        public void Job23_ContextMemoryRecoversAVagueFollowUp()
        {
            // The second reply carries only heard text and no intent. The traffic-stop scene
            // remembered from the first command must turn it into local code 2 traffic stop
            // backup, logged with the live_transcript_context source.
            string[] replies = { R("status_traffic_stop", "show me on a traffic stop"), "{\"heard\":\"can you send someone for this\"}" };
            using (HostSession s = new HostSession("", replies))
            {
                s.Ready().Talk();
                s.WaitForLog("Context memory updated: scene=traffic_stop");
                s.Talk();
                s.WaitFor("[PR] BackupAPI.RequestTrafficStopBackup(Local, Code2, True, True, True)");
                Assert.Contains("source=live_transcript_context", s.Log);
            }
        }

        [Fact]
        public void Job24_PublicApiDump()
        {
            // With DumpPublicApiMethods on, the log lists the matched methods of LSPDFR.Functions
            // by signature, ForceEndPursuit among them.
            using (HostSession s = new HostSession("[PursuitIntegration]\nDumpPublicApiMethods=true"))
            {
                s.WaitForLog("Public API dump: LSPDFR.Functions matched methods=");
                Assert.Contains("Public API dump: LSPDFR.Functions.Void ForceEndPursuit(LHandle handle)", s.Log);
            }
        }
    }
}
