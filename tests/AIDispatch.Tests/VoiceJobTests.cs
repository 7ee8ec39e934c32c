using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

namespace AIDispatch.Tests
{
    // One test a job, each a short session in the host stand-in: the plugin loads, the player
    // talks, the Gemini Live stand-in answers with the reply lines, and the test checks what the
    // plugin asked of the police mod, the game and Policing Redefined.
    public class VoiceJobTests
    {
        /// <summary>
        /// Builds one reply object. Confidence is written with the invariant culture so it keeps a
        /// dot, heard is left out when null, and quantity appears only above 1. For example,
        /// R("run_plate", "run it") gives {"intent":"run_plate","confidence":0.92,"heard":"run
        /// it"}.
        /// </summary>
        internal static string R(string intent, string heard, double confidence = 0.92, int quantity = 1)
        {
            return "{\"intent\":\"" + intent + "\",\"confidence\":" + confidence.ToString(CultureInfo.InvariantCulture) +
                (heard == null ? "" : ",\"heard\":\"" + heard + "\"") + (quantity > 1 ? ",\"quantity\":" + quantity : "") + "}";
        }

        [Fact]
        public void Job01_LoadsNotifiesFollowsDutyAndUnloads()
        {
            // With OnlyWhileOnDuty set, talking before duty on opens no microphone; the test waits
            // for the key release, then checks that waveInStart was never printed.
            using (HostSession s = new HostSession("[General]\nOnlyWhileOnDuty=true", new[] { R("status_busy", "show me busy") }))
            {
                s.WaitFor("[Game] Notification: ~b~AI Dispatch v0.90.0");
                s.Ready().Talk();
                s.WaitFor("[Host] Capital up");
                Assert.Equal(0, s.Count("[Mic] waveInStart"));

                // After duty on, the status_busy reply marks the player unavailable, and going off
                // duty shows the 10-7 widget.
                s.Send("duty on");
                s.Talk();
                s.WaitFor("[LSPDFR] SetPlayerAvailableForCalls(False)");
                s.Send("duty off");
                s.WaitFor("\"10-7 OFF DUTY\"");
                s.Quit();
                Assert.Contains("AI Dispatch unloaded.", s.Log);
            }
        }

        [Fact]
        public void Job02_PushToTalkRunsTheLiveRequestAndCarriesOutTheIntent()
        {
            // The reply runs the plate of the vehicle set up by the host command after a Live
            // request whose audio is not empty; the debug log line shows that the intent came as a
            // live tool call.
            using (HostSession s = new HostSession("", new[] { R("run_plate", "dispatch run this plate", 0.93) }))
            {
                s.Ready().Send("vehicle 46EEK572 Mary Jones");
                s.Talk();
                string audio = s.WaitFor("[Gemini] audio:");
                s.WaitFor("[PR] InfoDispatchAPI.RunNearestVehiclePlateThroughDispatch(): plate 46EEK572");
                s.WaitFor("Action sent: ~g~run_plate");
                Assert.Contains("model=models/gemini-2.5-flash-native-audio-preview-12-2025", s.Output);
                Assert.DoesNotContain(" 0 bytes", audio);
                // No message about work inside the WIM_DATA callback may appear.
                Assert.Equal(0, s.Count("inside the WIM_DATA callback"));
                Assert.Contains("TESTER DEBUG | source=live_tool_call | intent=run_plate | confidence=0.93", s.Log);
            }
        }

        [Fact]
        public void Job03_FailuresGiveFeedback()
        {
            // The three replies are used in turn by the last three Talk calls: one with no heard
            // text, a weak word for SWAT, and confidence 0.3.
            string[] replies =
            {
                R("request_local_code3", null, 0.9),
                R("request_swat_code3", "especially", 0.95),
                R("run_plate", "run the plate", 0.3)
            };
            using (HostSession s = new HostSession("[FailureFeedback]\nFeedbackOnTooShort=true\n[Recognition]\nBlockWeakTranscripts=true", replies))
            {
                // A tap is too short to record, and silence.wav is caught by no-speech detection.
                // The later messages come from the empty heard text, the weak transcript and the
                // low confidence, and no call reaches Policing Redefined.
                s.Ready().Send("key tap Capital");
                s.WaitFor("Transmission too short.");
                s.Talk("silence.wav");
                s.WaitFor("10-9, no clear speech detected.");
                s.Talk();
                s.WaitFor("No clear speech detected.");
                s.Talk();
                s.WaitFor("Unclear transmission.");
                s.Talk();
                s.WaitFor("Confidence 0.30");
                Assert.Equal(0, s.Count("[PR]"));
            }

            // A Live endpoint that the test expects to fail must end in the AI service error.
            using (HostSession s = new HostSession("[LiveApi]\nLiveEndpoint=ws://127.0.0.1:9/ws"))
            {
                s.Ready().Talk();
                s.WaitFor("AI service error. Live API failed");
            }
        }

        [Fact]
        public void Job04_NewPushToTalkInterruptsAndTheLateResultIsIgnored()
        {
            string[] replies = { R("request_local_code3", "send backup code 3"), R("status_busy", "show me busy") };
            // The 400 ms chunk delay slows the first Live request, so a second push to talk after
            // 1000 ms interrupts it. The first result is then ignored, and only status_busy takes
            // effect.
            using (HostSession s = new HostSession("[LiveApi]\nLiveChunkDelayMilliseconds=400", replies))
            {
                s.Ready().Talk();
                s.Send("wait 1000");
                s.Talk();
                s.WaitForLog("Dispatch request interrupted by new PTT");
                s.WaitForLog("Ignoring canceled dispatch result");
                s.WaitFor("[LSPDFR] SetPlayerAvailableForCalls(False)");
                Assert.Equal(0, s.Count("RequestCode3Backup"));
            }
        }

        [Fact]
        public void Job05_ChecksRunThroughPolicingRedefined()
        {
            string[] replies =
            {
                R("run_nearest_ped", "run this guy"),
                R("run_plate", "run the plate"),
                R("run_nearest_vehicle", "run the vehicle"),
                R("run_vin", "run the vin")
            };
            using (HostSession s = new HostSession("", replies))
            {
                // The host commands set up the ped and the vehicle the four checks run against.
                s.Ready().Send("ped John Smith", "vehicle 12ABC345");
                s.Talk();
                s.WaitFor("[PR] PedAPI.RunPedThroughDispatch(Ped#");
                s.Talk();
                s.WaitFor("[PR] InfoDispatchAPI.RunNearestVehiclePlateThroughDispatch(): plate 12ABC345");
                s.Talk();
                s.WaitFor("[PR] InfoDispatchAPI.RunNearestVehicleThroughDispatch(True): plate 12ABC345");
                s.Talk();
                s.WaitFor("[PR] InfoDispatchAPI.RunNearestVehicleVINThroughDispatch(): plate 12ABC345");
            }
        }

        [Fact]
        public void Job06_BackupAndServicesWithSafeMode()
        {
            // The NOOSE request at 0.6 confidence must be confirmed rather than sent, while the
            // felony stop at 0.9 goes through.
            string[] replies =
            {
                R("request_k9_code2", "send me a K9 unit code 2"),
                R("request_noose_code3", "send noose code 3", 0.6),
                R("initiate_felony_stop", "initiate a felony stop", 0.9)
            };
            using (HostSession s = new HostSession("", replies))
            {
                s.Ready().Talk();
                s.WaitFor("[PR] BackupDispatchAPI.RequestK9Code2Backup()");
                s.Talk();
                s.WaitFor("Confirm high-risk request. Say it again clearly.");
                s.Talk();
                s.WaitFor("[PR] BackupDispatchAPI.InitiateFelonyStop()");
                Assert.Equal(0, s.Count("NOOSE"));
            }
        }

        [Fact]
        public void Job07_TrafficStopBackupAndK9()
        {
            string[] replies =
            {
                R("request_traffic_stop_backup_code3", "need backup on my traffic stop code 3"),
                R("request_traffic_stop_k9_code2", "send a K9 to my traffic stop code 2")
            };
            using (HostSession s = new HostSession("", replies))
            {
                s.Ready().Talk();
                // Both replies go to RequestTrafficStopBackup, with the unit type and code taken
                // from the intent.
                s.WaitFor("[PR] BackupAPI.RequestTrafficStopBackup(Local, Code3, True, True, True)");
                s.Talk();
                s.WaitFor("[PR] BackupAPI.RequestTrafficStopBackup(K9, Code2, True, True, True)");
            }
        }

        [Fact]
        public void Job08_MultiUnitRequestRepeatsWithOneAcknowledgement()
        {
            // Quantity 2 in the reply gives two backup calls but only one acknowledgement clip in
            // the log.
            using (HostSession s = new HostSession("", new[] { R("request_local_code3", "send two units code 3", 0.92, 2) }))
            {
                s.Ready().Talk();
                s.WaitFor("Requested ~y~2x~s~ request_local_code3");
                Assert.Equal(2, s.Count("[PR] BackupAPI.RequestBackup(Local, Code3, False, False, False)"));
                s.WaitForLog("Action result: intent=request_local_code3 success=True");
                Assert.Equal(1, RuleTests.Count(s.Log, "send_multiple_units_code3.wav"));
            }
        }
    }
}
