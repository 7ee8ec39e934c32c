/*
 * In-process tests that call the plugin's classes directly instead of going through the host. They
 * cover the Live client against a GeminiLive server object or a raw socket, the chain state's
 * follow-up questions and the context memory's recovery of vague requests. They also cover lookups
 * in ReportsPlus data files, the return chain's danger flags reached through private methods by
 * reflection, and the talk key driven through a stubbed key state. Each test sets the Settings it
 * depends on before calling.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GeminiLive;
using LSPD_First_Response.Mod.API;
using Xunit;

namespace AIDispatch.Tests
{
    // Rules of the Live request, the chains, the context memory, the return data and the keyboard.
    public class ChainRuleTests : InProcess
    {
        /// <summary>
        /// This is not a Windows user32 export. The test's user32 library provides it, and it sets
        /// a virtual key as down (1) or up (0) so NativeKey reads that state.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void StubSetKeyState(int vKey, int down);

        internal DispatchCommand Live(string reply, byte[] wav = null)
        {
            // Port 0 lets the system choose a free port, read back through server.Port for the
            // endpoint.
            GeminiLiveServer server = new GeminiLiveServer(0, new[] { reply });
            server.Start();
            try
            {
                Settings.ApiKey = "test-key";
                Settings.LiveEndpoint = "ws://127.0.0.1:" + server.Port + "/ws";
                // With no clip given, a 600 ms tone at amplitude 9000 is used. That is 16 × 600 =
                // 9,600 samples, or 19,200 bytes of PCM after the 44-byte header.
                return LiveGeminiClient.AnalyzeAudio(wav ?? HostSession.Wav(600, 9000));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LiveRequest_ToolCallTranscriptAndRecovery()
        {
            // A reply with intent fields arrives as a tool call. Its confidence, quantity and
            // heard text are carried into the command, with source live_tool_call.
            DispatchCommand tool = Live("{\"intent\":\"request_tow\",\"confidence\":0.8,\"heard\":\"send a tow\",\"quantity\":2,\"notes\":\"n\"}");
            Assert.Equal("request_tow", tool.Intent);
            Assert.Equal(0.8, tool.Confidence);
            Assert.Equal(2, tool.Quantity);
            Assert.Equal("send a tow", tool.HeardText);
            Assert.Equal("live_tool_call", tool.Source);
            Assert.False(tool.ApiError);
            // 19200 bytes equals the clip's PCM data alone, so the 44-byte WAV header is not
            // counted as audio sent.
            Assert.Contains("[Gemini] audio: 19200 bytes in 3 chunks", Printed);
            // The test expects the request to declare one tool taking five arguments, with
            // quantity last.
            Assert.Contains("tools=report_dispatch_intent(intent, confidence, heard, notes, quantity)", Printed);

            // With no tool call, the intent is recovered from JSON embedded in the text field,
            // which is why the inner quotes are escaped twice. The source becomes live_text.
            DispatchCommand text = Live("{\"heard\":\"run the vin\",\"text\":\"{\\\"intent\\\":\\\"run_vin\\\",\\\"confidence\\\":0.7}\"}");
            Assert.Equal("run_vin", text.Intent);
            Assert.Equal("run the vin", text.HeardText);
            Assert.Equal("live_text", text.Source);

            // With recovery off, the same kind of reply yields unknown. That is reported as a
            // note, not as an API error.
            Settings.RecoverIntentFromLiveText = false;
            DispatchCommand none = Live("{\"heard\":\"run the vin\",\"text\":\"{\\\"intent\\\":\\\"run_vin\\\"}\"}");
            Assert.Equal("unknown", none.Intent);
            Assert.False(none.ApiError);
            Assert.Equal("Live API returned no tool call.", none.Notes);
        }

        [Fact]
        public void LiveRequest_FailuresAreApiErrors()
        {
            // The placeholder key counts as missing and fails before any connection is made.
            Settings.ApiKey = "PUT_YOUR_GEMINI_API_KEY_HERE";
            DispatchCommand noKey = LiveGeminiClient.AnalyzeAudio(HostSession.Wav(600, 9000));
            Assert.True(noKey.ApiError);
            Assert.Equal("Gemini API key is missing in AIDispatch.ini.", noKey.Notes);

            Settings.ApiKey = "test-key";
            // A 200-byte buffer of zeros is treated as no audio.
            Assert.Equal("No audio recorded.", LiveGeminiClient.AnalyzeAudio(new byte[200]).Notes);

            // A server that takes the connection but never answers the setup.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // Completes the WebSocket upgrade, then sends nothing, so the client connects but
            // never sees its setup confirmed.
            Thread accept = new Thread(() =>
            {
                using (TcpClient client = silent.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    string key = "";
                    // Headers end at the first empty line; 18 is the length of
                    // "Sec-WebSocket-Key:".
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        if (line.StartsWith("Sec-WebSocket-Key:")) key = line.Substring(18).Trim();
                    // The accept value follows the WebSocket handshake rule: Base64 of the SHA-1
                    // of the key joined to the protocol's fixed GUID.
                    string accepted = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(
                        System.Text.Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    byte[] reply = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accepted + "\r\n\r\n");
                    client.GetStream().Write(reply, 0, reply.Length);
                    // The 3000 ms sleep holds the socket open well past the 500 ms setup wait set
                    // below.
                    Thread.Sleep(3000);
                }
            });
            accept.Start();
            Settings.LiveEndpoint = "ws://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/ws";
            Settings.LiveSetupWaitMilliseconds = 500;
            DispatchCommand timeout = LiveGeminiClient.AnalyzeAudio(HostSession.Wav(600, 9000));
            // Joining before Stop keeps the listener up until the silent thread has finished.
            accept.Join();
            silent.Stop();
            Assert.True(timeout.ApiError);
            Assert.Equal("Live API setup was not confirmed within 500 ms.", timeout.Notes);

            // With the listener stopped, the same endpoint refuses the connection. That shows up
            // as a "Live API failed:" note rather than the setup timeout.
            DispatchCommand refused = LiveGeminiClient.AnalyzeAudio(HostSession.Wav(600, 9000));
            Assert.True(refused.ApiError);
            Assert.StartsWith("Live API failed:", refused.Notes);
        }

        [Fact]
        public void ChainAnswers_DangerYesNoThenQuantityAndCode()
        {
            // The danger question asks yes or no first. The test reads the reply through
            // TryHandlePending, which rewrites the command's intent.
            DispatchChainState.AskDangerBackupYesNo("danger_ped_warrant", "test");
            DispatchCommand no = Command("clarify", "no thanks");
            DispatchChainState.TryHandlePending(no);
            Assert.Equal("chain_noop", no.Intent);
            // "No" ends the question without requesting anything.
            Assert.False(DispatchChainState.HasPending);

            DispatchChainState.AskDangerBackupYesNo("danger_ped_warrant", "test");
            DispatchCommand yes = Command("clarify", "yes please");
            DispatchChainState.TryHandlePending(yes);
            Assert.Equal("chain_noop", yes.Intent);
            // "Yes" requests nothing yet; it asks for a count and keeps the question pending for
            // the next answer.
            Assert.Contains("How many units", Printed);

            DispatchCommand answer = Command("clarify", "two units code two");
            DispatchChainState.TryHandlePending(answer);
            // "Two units code two" gives both the count and the code, so the question resolves to
            // 2 local units at Code 2.
            Assert.Equal("request_local_code2", answer.Intent);
            Assert.Equal(2, answer.Quantity);
            Assert.False(DispatchChainState.HasPending);

            DispatchChainState.SetNextPromptQuantity(3);
            DispatchChainState.AskBackupResponseCode();
            DispatchCommand code3 = Command("clarify", "urgent");
            DispatchChainState.TryHandlePending(code3);
            // "Urgent" maps to Code 3, and the quantity 3 set before asking carries into the
            // answer.
            Assert.Equal("request_local_code3", code3.Intent);
            Assert.Equal(3, code3.Quantity);

            DispatchChainState.AskMultipleFire();
            DispatchCommand fire = Command("clarify", "yeah send them");
            DispatchChainState.TryHandlePending(fire);
            Assert.Equal("request_fire_code3", fire.Intent);
            // No number is spoken, yet the multiple-fire question resolves to 2 units at Code 3.
            Assert.Equal(2, fire.Quantity);
        }

        [Fact]
        public void ContextMemory_RecoversOnlyFreshVagueRequests()
        {
            string intent;
            double confidence;
            string notes;
            // An empty memory recovers nothing, even from a vague request.
            Assert.False(DispatchContext.TryRecoverIntentFromContext("send someone", out intent, out confidence, out notes));

            DispatchContext.UpdateAfterCommand("request_pursuit_backup", "need units");
            Assert.Contains("Current likely scene: pursuit", DispatchContext.BuildPromptContext());
            // While the pursuit scene is fresh, "another one" repeats pursuit backup and "clear
            // them" maps to dismissing backup.
            Assert.True(DispatchContext.TryRecoverIntentFromContext("send me another one", out intent, out confidence, out notes));
            Assert.Equal("request_pursuit_backup", intent);
            Assert.True(DispatchContext.TryRecoverIntentFromContext("you can clear them", out intent, out confidence, out notes));
            Assert.Equal("dismiss_backup", intent);
            // Mentioning an injury stops the vague request from being recovered, even inside the
            // memory window.
            Assert.False(DispatchContext.TryRecoverIntentFromContext("send someone, he is injured", out intent, out confidence, out notes));

            DispatchContext.UpdateAfterCommand("status_available", "10-8");
            // A newer command replaces the pursuit scene, so the same vague phrase now maps to one
            // local unit at Code 2.
            Assert.True(DispatchContext.TryRecoverIntentFromContext("send someone", out intent, out confidence, out notes));
            Assert.Equal("request_local_code2", intent);

            // With a 1 s memory, an 1100 ms sleep lets the scene expire; both recovery and the
            // prompt context come back empty.
            Settings.ContextMemorySeconds = 1;
            Thread.Sleep(1100);
            Assert.False(DispatchContext.TryRecoverIntentFromContext("send someone", out intent, out confidence, out notes));
            Assert.Equal("", DispatchContext.BuildPromptContext());
        }

        [Fact]
        public void ReportsPlusRecords_ParsedForPedsAndVehicles()
        {
            Directory.CreateDirectory("rp");
            // Records are separated by '|' and fields inside them are key=value pairs joined by
            // '&'. The folder is relative to the current directory.
            File.WriteAllText(Path.Combine("rp", "worldPeds.data"),
                "name=Jane Roe&iswanted=no&licensestatus=Valid|name=~y~John Smith&iswanted=Yes&licensestatus=Suspended|");
            File.WriteAllText(Path.Combine("rp", "worldCars.data"),
                "licenseplate=ZZ 999&isstolen=false|licenseplate=AB 123&isstolen=true&registration=Expired&insurance=None&owneriswanted=false|");
            Settings.ReportsPlusDataFolder = "rp";

            // The stored name carries a ~y~ colour code and the query does not, yet they match.
            // Wanted Yes and a Suspended licence both set flags.
            ReportsPlusReturnInfo john = ReportsPlusReturnReader.TryFindPedByName("John Smith");
            Assert.True(john.Found && john.WarrantOrWanted && john.LicenseIssue);
            // A lower-case query finds Jane Roe, and her values no and Valid set no flags.
            ReportsPlusReturnInfo jane = ReportsPlusReturnReader.TryFindPedByName("jane roe");
            Assert.True(jane.Found && !jane.WarrantOrWanted && !jane.LicenseIssue);
            Assert.False(ReportsPlusReturnReader.TryFindPedByName("Nobody Here").Found);

            // "ab123" finds the record stored as "AB 123", so case and the space do not matter.
            // Expired registration and None insurance count as issues, and owneriswanted=false
            // does not.
            ReportsPlusReturnInfo car = ReportsPlusReturnReader.TryFindVehicleByPlate("ab123");
            Assert.True(car.Found && car.Stolen && car.RegistrationIssue && car.InsuranceIssue && !car.OwnerWanted);

            // With lookups disabled, a plate that is in the file is reported as not found.
            Settings.ReportsPlusLookupEnabled = false;
            Assert.False(ReportsPlusReturnReader.TryFindVehicleByPlate("AB 123").Found);
        }

        [Fact]
        public void ReturnChainDangerFlags_FromPersonaData()
        {
            Rage.Ped ped = Rage.World.Add(new Rage.Ped("a_m_y_business_01", new Rage.Vector3(0, 5, 30), 0));
            // Sets the persona, then runs the private InspectPedPersona on it through reflection,
            // so each case starts from a fresh persona.
            Func<bool, ELicenseState, object> inspect = (wanted, licence) =>
            {
                Functions.SetPersona(ped, "Sam", "Test", wanted, licence);
                return CallPrivate(typeof(DispatchReturnChainManager), "InspectPedPersona", Functions.GetPersonaForPed(ped));
            };

            object wantedValid = inspect(true, ELicenseState.Valid);
            Assert.True(Field<bool>(wantedValid, "WarrantOrWanted"));
            Assert.False(Field<bool>(wantedValid, "LicenseIssue"));

            object expired = inspect(false, ELicenseState.Expired);
            Assert.False(Field<bool>(expired, "WarrantOrWanted"));
            Assert.True(Field<bool>(expired, "LicenseIssue"));
            // An Expired licence picks the expired-specific key, while Suspended falls back to the
            // general licence key.
            Assert.Equal("danger_ped_license_expired", CallPrivate(typeof(DispatchReturnChainManager), "PickPedLicenseDangerAudioKey", expired));
            Assert.Equal("danger_ped_license", CallPrivate(typeof(DispatchReturnChainManager), "PickPedLicenseDangerAudioKey", inspect(false, ELicenseState.Suspended)));

            object clean = inspect(false, ELicenseState.Valid);
            Assert.False(Field<bool>(clean, "LicenseIssue") || Field<bool>(clean, "WarrantOrWanted"));
            Assert.Equal("clean_ped_license_valid", CallPrivate(typeof(DispatchReturnChainManager), "PickCleanPedAudioKey", clean));

            // A name can match inside a longer key: "stolen" finds "isstolen=True".
            Assert.True((bool)CallPrivate(typeof(DispatchReturnChainManager), "HasPositiveDangerFlag", "isstolen=True; owner=x", new[] { "stolen" }));
            // A false value does not count, even when the name matches.
            Assert.False((bool)CallPrivate(typeof(DispatchReturnChainManager), "HasPositiveDangerFlag", "stolen=false; registration=valid", new[] { "stolen" }));
            // A paperwork-only return flags registration, and not stolen, owner or insurance.
            Assert.True((bool)CallPrivate(typeof(DispatchReturnChainManager), "HasPositiveDangerFlag", "registration=expired; insurance=valid", new[] { "registration=expired", "unregistered" }));
            // Against that same text, none of the stolen, owner or insurance name lists match. For
            // example, "insurance=expired" does not occur in "insurance=valid".
            foreach (string[] names in new[] { new[] { "stolen", "isstolen" }, new[] { "ownerwanted", "owner warrant" }, new[] { "ownerlicense" }, new[] { "insurance=expired", "uninsured" } })
                Assert.False((bool)CallPrivate(typeof(DispatchReturnChainManager), "HasPositiveDangerFlag", "registration=expired; insurance=valid", names));
        }

        [Fact]
        public void TalkKey_HoldOrPressToStartAndPressToSend()
        {
            // While the key is held, it reads as down only as long as the key state is down. The
            // test expects F9 | Shift to read as down with only F9 set in the stub.
            Settings.DispatchTalkKey = Keys.F9;
            StubSetKeyState((int)Keys.F9, 1);
            Assert.True(NativeKey.IsDispatchTalkDown());
            Assert.True(NativeKey.IsDown(Keys.F9 | Keys.Shift));
            StubSetKeyState((int)Keys.F9, 0);
            Assert.False(NativeKey.IsDispatchTalkDown());

            // With HoldToTalk off, each press toggles talking. Press and release leave it on; the
            // next press and release leave it off.
            Settings.HoldToTalk = false;
            StubSetKeyState((int)Keys.F9, 1);
            Assert.True(NativeKey.IsDispatchTalkDown());
            StubSetKeyState((int)Keys.F9, 0);
            Assert.True(NativeKey.IsDispatchTalkDown());
            StubSetKeyState((int)Keys.F9, 1);
            Assert.False(NativeKey.IsDispatchTalkDown());
            StubSetKeyState((int)Keys.F9, 0);
            Assert.False(NativeKey.IsDispatchTalkDown());
            // Keys.None never reads as down.
            Assert.False(NativeKey.IsDown(Keys.None));
        }
    }
}
