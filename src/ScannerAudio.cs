/*
 * Turns a dispatch intent or command into radio-style scanner audio, either by handing scanner
 * names to LSPDFR or by playing WAV files. An audio value is a setting string: '|', ';' or ','
 * separate alternatives, and PickAudio chooses one of them; '+' chains tokens that play in order,
 * and a "delay:" or "sleep:" token pauses between them. A value made only of file and delay tokens
 * goes to a single background thread, which plays the queued chains one after another with
 * blocking playback. Any other value is played inline through PlayAudioValue. The queue and its
 * two flags are shared between callers and that worker, and are only read or written under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.IO;
using System.Reflection;
using System.Threading;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace AIDispatch
{
    internal static class ScannerAudio
    {
        /// <summary>
        /// Shared by PickAudio to choose among alternatives when varied responses are enabled.
        /// </summary>
        private static readonly Random _random = new Random();
        /// <summary>
        /// Guards the queue and both flags below, so a caller and the worker never see a
        /// half-updated state.
        /// </summary>
        private static readonly object _customAudioQueueLock = new object();
        /// <summary>
        /// Holds picked file-only specs, such as "file:a.wav+delay:300+b.wav", in arrival order
        /// until the worker plays them.
        /// </summary>
        private static readonly Queue<string> _customAudioQueue = new Queue<string>();
        /// <summary>
        /// Set by QueueCustomAudio when it starts the worker, and cleared by the worker only when
        /// it finds the queue empty; while it is true, no second worker is started.
        /// </summary>
        private static bool _customAudioWorkerRunning = false;
        /// <summary>
        /// True only while the worker is inside PlayFileAudioSpecBlocking for one spec.
        /// </summary>
        private static bool _customAudioPlaying = false;

        /// <summary>
        /// Reports busy if a spec is playing, one is waiting, or the worker has not yet exited. The
        /// worker flag covers the short gap after the last spec is dequeued and before the playing
        /// flag is set, when the queue is already empty.
        /// </summary>
        public static bool IsCustomAudioBusy()
        {
            lock (_customAudioQueueLock)
            {
                return _customAudioPlaying || _customAudioWorkerRunning || _customAudioQueue.Count > 0;
            }
        }

        /// <summary>
        /// Main entry point. It returns early when acknowledgements are off or when the intent maps
        /// to no audio. Otherwise it waits the configured delay, optionally plays a first-step cue,
        /// and then either queues a file-only spec or plays the value inline, with a frontend beep
        /// if nothing inline played. GameFiber.Sleep means the caller must be running on a game
        /// fiber.
        /// </summary>
        public static void PlayForIntent(string intent)
        {
            if (!Settings.EnableScannerAcknowledgements)
            {
                return;
            }

            // A blank intent becomes "unknown", which GetAudioForIntent maps to the clarify audio
            // when that is enabled.
            if (string.IsNullOrWhiteSpace(intent))
            {
                intent = "unknown";
            }

            // GetAudioForIntent and ShouldUseTwoStep compare against exact lowercase names, so "
            // Run_Plate " has to become "run_plate" first.
            intent = intent.Trim().ToLowerInvariant();

            string audio = GetAudioForIntent(intent);
            // Example: a setting "ACK_A|ACK_B" picks one of the two names here. The '+' chains
            // inside a choice are kept intact.
            string pickedAudio = PickAudio(audio);

            // A null from GetAudioForIntent marks an intentionally silent intent. Leaving here
            // also skips the first step and the fallback beep.
            if (string.IsNullOrWhiteSpace(pickedAudio))
            {
                return;
            }

            try
            {
                if (Settings.ScannerAudioDelayMilliseconds > 0)
                {
                    GameFiber.Sleep(Settings.ScannerAudioDelayMilliseconds);
                }

                // The first step is played inline through PlayAudioValue even when the main audio
                // is a file spec that goes to the queue. A WAV first step therefore starts with
                // non-blocking playback before the queued audio.
                if (Settings.ScannerTwoStepEnabled && ShouldUseTwoStep(intent))
                {
                    string firstStepAudio = PickAudio(GetFirstStepAudio(intent));

                    if (!string.IsNullOrWhiteSpace(firstStepAudio))
                    {
                        PlayAudioValue(firstStepAudio);
                    }

                    if (Settings.ScannerTwoStepDelayMilliseconds > 0)
                    {
                        GameFiber.Sleep(Settings.ScannerTwoStepDelayMilliseconds);
                    }
                }

                // A file-only chain is handed to the worker, so its blocking playback and delay
                // tokens do not stall this fiber. The fallback beep is not used on this path.
                if (IsFileAudioSpec(pickedAudio))
                {
                    QueueCustomAudio(pickedAudio);
                    return;
                }

                // PlayAudioValue counts a bare delay token as played, so a value like "delay:300"
                // alone does not trigger the beep.
                bool played = PlayAudioValue(pickedAudio);

                if (!played)
                {
                    TryPlayFallbackBeep();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ScannerAudio.PlayForIntent failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Plays a response using the command quantity. When more than one unit is requested
        /// and a matching multi-unit audio exists, that audio is played; otherwise it falls
        /// back to the normal single-unit intent audio behavior.
        /// </summary>
        public static bool PlayForCommand(DispatchCommand cmd)
        {
            // When Quantity is greater than 1 and the intent has a multi-unit key that
            // DispatchChainAudio knows, that chain audio is played instead. In every other case
            // the method returns true once PlayForIntent has been called, even if PlayForIntent
            // stayed silent because of settings or a null mapping.
            try
            {
                if (cmd == null)
                {
                    return false;
                }

                if (!Settings.EnableScannerAcknowledgements)
                {
                    return false;
                }

                if (cmd.Quantity > 1)
                {
                    string multiKey = GetMultiUnitAudioKey(cmd.Intent);

                    if (!string.IsNullOrWhiteSpace(multiKey) && DispatchChainAudio.HasAudio(multiKey))
                    {
                        return DispatchChainAudio.Play(multiKey);
                    }

                    // Otherwise fall back to the regular single-unit audio below.
                }

                PlayForIntent(cmd.Intent);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("ScannerAudio.PlayForCommand failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. For example, "request_ems_code3" gives
        /// "multiple_ems_responding" because the EMS prefix is tested before the code3 substring.
        /// "request_backup_code3" gives "multiple_units_code3". An intent with no match gives an
        /// empty string, which PlayForCommand treats as "no multi-unit audio".
        /// </summary>
        private static string GetMultiUnitAudioKey(string intent)
        {
            if (string.IsNullOrWhiteSpace(intent))
            {
                return "";
            }

            string lower = intent.ToLowerInvariant();

            // The intent is lowercased here because PlayForCommand passes cmd.Intent without
            // normalising it.
            if (lower.StartsWith("request_ems"))
            {
                return "multiple_ems_responding";
            }

            if (lower.StartsWith("request_fire"))
            {
                return "multiple_fire_responding";
            }

            if (lower == "request_tow")
            {
                return "multiple_tow_responding";
            }

            if (lower == "request_prisoner_transport")
            {
                return "multiple_transport_responding";
            }

            // Both "code3" and "code_3" count, anywhere in the intent.
            if (lower.IndexOf("code3") >= 0 || lower.IndexOf("code_3") >= 0 || lower.EndsWith("code3"))
            {
                return "multiple_units_code3";
            }

            if (lower.IndexOf("code2") >= 0 || lower.IndexOf("code_2") >= 0 || lower.EndsWith("code2"))
            {
                return "multiple_units_code2";
            }

            return "";
        }

        /// <summary>
        /// Only the clarify setting gates this call; EnableScannerAcknowledgements is not checked.
        /// A file spec here is played inline through PlayAudioValue, not queued.
        /// </summary>
        public static void PlayClarify()
        {
            if (!Settings.PlayAudioForUnknownOrClarify)
            {
                return;
            }

            PlayAudioValue(PickAudio(Settings.ScannerClarifyAudio));
        }

        /// <summary>
        /// No settings are checked. For a file-only spec, true means the spec was queued, not that
        /// it has played.
        /// </summary>
        public static bool PlayCustomAudio(string audio)
        {
            try
            {
                string pickedAudio = PickAudio(audio);

                if (string.IsNullOrWhiteSpace(pickedAudio))
                {
                    return false;
                }

                if (IsFileAudioSpec(pickedAudio))
                {
                    QueueCustomAudio(pickedAudio);
                    return true;
                }

                return PlayAudioValue(pickedAudio);
            }
            catch (Exception ex)
            {
                Logger.Log("ScannerAudio.PlayCustomAudio failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only if every non-empty '+' token looks like a file or a delay. For
        /// example, "a.wav+delay:200" is true, while "a.wav+SCANNER_NAME" is false and is played
        /// inline, where each token is routed on its own.
        /// </summary>
        private static bool IsFileAudioSpec(string audio)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(audio))
                {
                    return false;
                }

                string[] parts = audio.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);

                // Input made only of '+' characters splits into nothing, so the whole string is
                // tested as one token. That token fails every check below, and the input is not
                // treated as a file spec.
                if (parts.Length == 0)
                {
                    parts = new string[] { audio };
                }

                for (int i = 0; i < parts.Length; i++)
                {
                    string token = parts[i].Trim();

                    if (token.Length == 0)
                    {
                        continue;
                    }

                    // A token counts as a file if it has a file: prefix, a .wav suffix, or any
                    // path separator. Delay tokens are accepted here so that they can sit inside a
                    // queued chain.
                    bool isFileToken =
                        token.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                        token.StartsWith("delay:", StringComparison.OrdinalIgnoreCase) ||
                        token.StartsWith("sleep:", StringComparison.OrdinalIgnoreCase) ||
                        token.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        token.IndexOf('\\') >= 0 ||
                        token.IndexOf('/') >= 0;

                    if (!isFileToken)
                    {
                        return false;
                    }
                }

                // A value made only of blank tokens passes the loop with no rejections and is
                // reported as a file spec.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The enqueue and the check of the running flag happen under the same lock the worker uses
        /// to decide that it can exit. An item added just as the worker is finishing is therefore
        /// either picked up by that worker or gets a new worker.
        /// </summary>
        private static void QueueCustomAudio(string audio)
        {
            lock (_customAudioQueueLock)
            {
                _customAudioQueue.Enqueue(audio);

                // At most one worker exists at a time, so queued chains never overlap.
                if (!_customAudioWorkerRunning)
                {
                    _customAudioWorkerRunning = true;

                    // A background thread does not keep the process alive when it shuts down.
                    Thread worker = new Thread(CustomAudioWorker);
                    worker.IsBackground = true;
                    worker.Name = "AIDispatch.CustomAudioQueue";
                    worker.Start();
                }
            }
        }

        /// <summary>
        /// Runs until it sees an empty queue under the lock. At that point it clears the running
        /// flag and exits. Each dequeued spec plays to completion before the next one is taken. An
        /// exception is logged and the loop moves on to the next spec.
        /// </summary>
        private static void CustomAudioWorker()
        {
            while (true)
            {
                string audio = null;

                lock (_customAudioQueueLock)
                {
                    // The flag is cleared in the same locked section as the empty check. This is
                    // what makes the restart logic in QueueCustomAudio reliable.
                    if (_customAudioQueue.Count == 0)
                    {
                        _customAudioWorkerRunning = false;
                        break;
                    }

                    audio = _customAudioQueue.Dequeue();
                }

                try
                {
                    lock (_customAudioQueueLock)
                    {
                        _customAudioPlaying = true;
                    }

                    // Blocks this worker thread for the length of every WAV in the chain and every
                    // delay in it.
                    PlayFileAudioSpecBlocking(audio);
                }
                catch (Exception ex)
                {
                    Logger.Log("Custom audio queue failed: " + ex.Message);
                }
                finally
                {
                    // The finally block clears the flag even when playback throws, so
                    // IsCustomAudioBusy does not stay true.
                    lock (_customAudioQueueLock)
                    {
                        _customAudioPlaying = false;
                    }
                }
            }
        }

        /// <summary>
        /// Plays one chain in order on the calling thread. Delay tokens sleep and are not counted
        /// as played. The result is true if at least one WAV played.
        /// </summary>
        private static bool PlayFileAudioSpecBlocking(string audio)
        {
            if (string.IsNullOrWhiteSpace(audio))
            {
                return false;
            }

            bool anyPlayed = false;

            string[] parts = audio.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                parts = new string[] { audio };
            }

            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim();

                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                if (TryHandleDelayToken(token))
                {
                    continue;
                }

                bool played = TryPlayWavFileBlocking(token);

                if (played)
                {
                    anyPlayed = true;
                }

                // A 10 ms gap follows every token except the last one, including after a delay
                // token.
                if (i < parts.Length - 1)
                {
                    Thread.Sleep(10);
                }
            }

            return anyPlayed;
        }

        /// <summary>
        /// Same lookup as TryPlayWavFile, but PlaySync waits until the sound ends. That wait is
        /// what keeps queued chains in sequence.
        /// </summary>
        private static bool TryPlayWavFileBlocking(string audio)
        {
            try
            {
                string path = ResolveWavPath(audio);

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    Logger.Log("Custom scanner WAV not found: " + audio);
                    return false;
                }

                SoundPlayer player = new SoundPlayer(path);
                player.PlaySync();

                Logger.Log("Played custom scanner WAV: " + NormalizeLogPath(path));

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TryPlayWavFileBlocking failed for '" + audio + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever the token is a delay token, so callers skip it as consumed.
        /// Example: "sleep:9000" sleeps 5000 ms, and "delay:abc" or "delay:-5" sleeps 0 ms.
        /// Thread.Sleep blocks whichever thread calls it, including an inline PlayAudioValue call.
        /// </summary>
        private static bool TryHandleDelayToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return false;
                }

                string clean = token.Trim();

                if (!clean.StartsWith("delay:", StringComparison.OrdinalIgnoreCase) &&
                    !clean.StartsWith("sleep:", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                int colon = clean.IndexOf(':');
                string valueText = colon >= 0 ? clean.Substring(colon + 1).Trim() : "";
                int delayMilliseconds;

                // Text after the first colon that does not parse as an integer becomes 0, meaning
                // no pause.
                if (!int.TryParse(valueText, out delayMilliseconds))
                {
                    delayMilliseconds = 0;
                }

                if (delayMilliseconds < 0)
                {
                    delayMilliseconds = 0;
                }

                // A single delay token can pause for at most 5 seconds.
                if (delayMilliseconds > 5000)
                {
                    delayMilliseconds = 5000;
                }

                if (delayMilliseconds > 0)
                {
                    Thread.Sleep(delayMilliseconds);
                }

                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A rooted path is returned unchanged. A relative path is tried under lspdfr/audio/scanner
        /// first, then in the AIDispatch collection folders, and then under
        /// plugins/LSPDFR/AIDispatch. If none of these exist, the stripped relative path is
        /// returned as it is, and the caller's File.Exists check decides whether it plays.
        /// </summary>
        private static string ResolveWavPath(string audio)
        {
            string path = audio == null ? "" : audio.Trim();

            // "file:" is five characters. For example, "file: x.wav" becomes "x.wav" after the
            // trim.
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(5).Trim();
            }

            if (!Path.IsPathRooted(path))
            {
                string scannerPath = Path.Combine("lspdfr", "audio", "scanner", path);

                if (File.Exists(scannerPath))
                {
                    path = scannerPath;
                }
                else
                {
                    // Only reached when the file is not at the direct scanner location.
                    string movedScannerPath = TryFindMovedAIDispatchWav(path);

                    if (!string.IsNullOrWhiteSpace(movedScannerPath))
                    {
                        path = movedScannerPath;
                    }
                    else
                    {
                        // These folders are relative, so they resolve against the process working
                        // directory.
                        string pluginPath = Path.Combine("plugins", "LSPDFR", "AIDispatch", path);

                        if (File.Exists(pluginPath))
                        {
                            path = pluginPath;
                        }
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// Only applies to paths that begin with "AIDispatch" plus a separator. The file name alone
        /// is looked up in each collection folder in array order, and the first hit wins. Example:
        /// "AIDispatch/Old/ok.wav" is matched as ok.wav in PlateReturns, then PedReturns, and so
        /// on. Any error yields an empty string.
        /// </summary>
        private static string TryFindMovedAIDispatchWav(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return "";
                }

                // Both slash styles are converted to the platform separator, so the prefix test
                // works for either form.
                string normalized = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                string aiDispatchPrefix = "AIDispatch" + Path.DirectorySeparatorChar;

                if (!normalized.StartsWith(aiDispatchPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                // Any subfolders written in the input are dropped; only the file name is used for
                // the search.
                string fileName = Path.GetFileName(normalized);

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return "";
                }

                string rootFolder = Path.Combine("lspdfr", "audio", "scanner", "AIDispatch");
                string[] collectionFolders = new string[]
                {
                    "PlateReturns",
                    "PedReturns",
                    "Status",
                    "Services",
                    "Backup",
                    "Checks",
                    "General",
                    "TrafficStop",
                    "PursuitLocation"
                };

                for (int i = 0; i < collectionFolders.Length; i++)
                {
                    string candidate = Path.Combine(rootFolder, collectionFolders[i], fileName);

                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Only used for log output. It converts mixed separators into the platform separator.
        /// </summary>
        private static string NormalizeLogPath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return path;
                }

                return path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Expects an intent that is already trimmed and lowercase. The checks run top to bottom
        /// and the first match wins, so order matters. For example, the pursuit update names and
        /// "request_air_pursuit" are handled before the broad "pursuit" substring check, and PIT is
        /// handled before the generic "request_" catch-all. Null means stay silent. An intent
        /// matched by nothing gets the generic acknowledgement audio.
        /// </summary>
        private static string GetAudioForIntent(string intent)
        {
            if (string.IsNullOrWhiteSpace(intent))
            {
                return Settings.ScannerAckAudio;
            }

            // Chain prompts have no scanner audio of their own.
            if (intent == "chain_noop")
            {
                return null;
            }

            // These exact names and the pursuit_update_ prefix are matched before the later
            // substring check for "pursuit", which would otherwise give them pursuit audio.
            if (intent == "pursuit_location_update" ||
                intent == "pursuit_lost_visual" ||
                intent == "pursuit_lost_visual_location" ||
                intent == "pursuit_vehicle_description" ||
                intent == "pursuit_lost_visual_location_unknown" ||
                intent == "pursuit_vehicle_description_unknown" ||
                intent == "pursuit_visual_reacquired" ||
                intent.StartsWith("pursuit_update_"))
            {
                // Pursuit updates do not trigger the acknowledgement audio.
                return null;
            }

            // Prefer the chain's own thank-you audio; the setting is only a fallback.
            if (intent == "thank_you")
            {
                return DispatchChainAudio.HasAudio("thank_you")
                    ? DispatchChainAudio.GetAudio("thank_you")
                    : Settings.ScannerThankYouAudio;
            }

            if (intent == "accept_callout")
            {
                return Settings.ScannerCalloutAcceptedAudio;
            }

            if (intent == "decline_callout")
            {
                return Settings.ScannerCalloutDeclinedAudio;
            }

            // The "respond code?" question waits for the player's answer, so no
            // one-beat audio is played here.
            if (intent == "ask_backup_response_code")
            {
                return null;
            }

            // The "how many units?" prompts are answered by the player, so do not play
            // the scanner acknowledgement here.
            if (intent == "chain_prompt_multi_ems" || intent == "chain_prompt_multi_fire")
            {
                return null;
            }

            // Local, state, female, K9 and traffic-stop backup requests all depend on
            // PlayAudioForBackupRequests. Code 1 variants share the local code 1 audio.
            if (intent == "request_local_code1")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode1Audio;
            }

            if (intent == "request_local_code2")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode2Audio;
            }

            if (intent == "request_local_code3")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode3Audio;
            }

            // The state, female and K9 code 1 variants reuse the local code 1 audio.
            if (intent == "request_state_code1" || intent == "request_female_code1" || intent == "request_state_female_code1" || intent == "request_k9_code1" || intent == "request_state_k9_code1")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode1Audio;
            }

            // Group backup is grouped with the code 2 variants and gets the local code 2 audio.
            if (intent == "request_state_code2" || intent == "request_female_code2" || intent == "request_state_female_code2" || intent == "request_k9_code2" || intent == "request_state_k9_code2" || intent == "request_group_backup")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode2Audio;
            }

            if (intent == "request_state_code3" || intent == "request_female_code3" || intent == "request_state_female_code3" || intent == "request_k9_code3" || intent == "request_state_k9_code3")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode3Audio;
            }

            if (intent == "request_traffic_stop_backup_code1")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerLocalCode1Audio;
            }

            if (intent == "request_traffic_stop_backup_code2" || intent == "request_traffic_stop_k9_code2")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerTrafficStopBackupAudio;
            }

            if (intent == "request_traffic_stop_backup_code3" || intent == "request_traffic_stop_k9_code3")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerCode3TrafficStopBackupAudio;
            }

            // Panic and officer-down requests share one audio setting.
            if (intent == "request_panic_backup" || intent == "request_officer_down")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerPanicAudio;
            }

            // The choice depends on the current DispatchRadioUi.IsPitAuthorized value at the
            // moment the audio is picked. Neither branch checks the backup audio setting.
            if (intent == "request_pit" || intent == "request_pit_maneuver")
            {
                if (DispatchRadioUi.IsPitAuthorized)
                {
                    return Settings.ScannerPitAuthorizedAudio;
                }

                return Settings.ScannerPitDeniedAudio;
            }

            // These checks return audio only when backup audio is enabled. When it is disabled,
            // the intent falls through to the matching branches further down, which then return
            // null.
            if (intent.StartsWith("request_ems") && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerEmsAudio;
            }

            if (intent.StartsWith("request_fire") && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerFireAudio;
            }

            if (intent == "request_tow" && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerTowAudio;
            }

            if (intent == "request_coroner" && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerCoronerAudio;
            }

            if (intent == "request_prisoner_transport" && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerPrisonerTransportAudio;
            }

            if ((intent == "request_air_pursuit" || intent == "request_noose_air_pursuit") && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerAirSupportAudio;
            }

            if (intent == "request_spike_strips" && Settings.PlayAudioForBackupRequests)
            {
                return Settings.ScannerSpikeStripsAudio;
            }

            if ((intent == "traffic_control_stop" ||
                intent == "traffic_control_slow" ||
                intent == "traffic_control_clear") && Settings.PlayAudioForTrafficControl)
            {
                return Settings.ScannerTrafficControlAudio;
            }

            if (intent == "run_nearest_ped")
            {
                if (!Settings.PlayAudioForChecks)
                {
                    return null;
                }

                return Settings.ScannerPedCheckAudio;
            }

            if (intent == "run_plate" || intent == "run_vin" || intent == "run_nearest_vehicle")
            {
                if (!Settings.PlayAudioForChecks)
                {
                    return null;
                }

                return Settings.ScannerPlateCheckAudio;
            }

            // This point is reached for request_ems only when backup audio is off, because the
            // check above already returned when it was on.
            if (intent.StartsWith("request_ems"))
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerEmsAudio;
            }

            if (intent.StartsWith("request_fire"))
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerFireAudio;
            }

            if (intent == "request_coroner")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerCoronerAudio;
            }

            if (intent == "request_tow")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerTowAudio;
            }

            if (intent == "request_prisoner_transport")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerPrisonerTransportAudio;
            }

            // Animal control uses the tow audio setting.
            if (intent == "request_animal_control")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerTowAudio;
            }

            if (intent == "request_air_pursuit")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerAirSupportAudio;
            }

            if (intent == "request_spike_strips")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerSpikeStripsAudio;
            }

            // Catches any remaining intent that contains "pursuit" and was not matched by an exact
            // name above.
            if (intent.Contains("pursuit"))
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerPursuitAudio;
            }

            if (intent == "dismiss_backup")
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerDismissBackupAudio;
            }

            // Every remaining request_ intent, for example "request_supervisor", gets the generic
            // backup audio.
            if (intent.StartsWith("request_"))
            {
                if (!Settings.PlayAudioForBackupRequests)
                {
                    return null;
                }

                return Settings.ScannerBackupAudio;
            }

            if (intent == "traffic_control_stop" ||
                intent == "traffic_control_slow" ||
                intent == "traffic_control_clear")
            {
                if (!Settings.PlayAudioForTrafficControl)
                {
                    return null;
                }

                return Settings.ScannerTrafficControlAudio;
            }

            if (intent == "traffic_stop_location" ||
                intent == "traffic_stop_vehicle_description" ||
                intent == "traffic_stop_vehicle_description_unknown" ||
                intent == "traffic_stop_code4")
            {
                // Traffic stop updates stay silent to avoid a repeat-audio effect.
                return null;
            }

            if (intent == "status_available" || intent == "status_10_8")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerStatusAvailableAudio;
            }

            if (intent == "status_busy")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerStatusBusyAudio;
            }

            if (intent == "status_unavailable" || intent == "status_off_duty")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerStatusUnavailableAudio;
            }

            if (intent == "status_clear" || intent == "code_four")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerCode4Audio;
            }

            if (intent == "status_code6" || intent == "status_investigating")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerCode6Audio;
            }

            if (intent == "status_enroute_station" || intent == "status_at_station")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerEnRouteStationAudio;
            }

            if (intent == "status_enroute_hospital" || intent == "status_at_hospital")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerEnRouteHospitalAudio;
            }

            if (intent == "status_responding" || intent == "status_enroute_call" || intent == "status_transporting")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerEnRouteAudio;
            }

            if (intent == "status_traffic_stop")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerTrafficStopAudio;
            }

            if (intent == "status_one95_custody" || intent == "one_95_in_custody")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerOne95CustodyAudio;
            }

            if (intent == "status_on_scene" || intent == "status_arrived")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerOnSceneAudio;
            }

            if (intent == "status_code5" || intent == "status_felony_stop" || intent == "initiate_felony_stop")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    return null;
                }

                return Settings.ScannerFelonyStopAudio;
            }

            // The en-route intents for station, hospital and call are matched earlier, so only
            // other status_enroute_ names reach this branch. Example: "status_enroute_gas" with
            // status audio off and navigation audio on gives the navigation audio. With both off
            // it gives null.
            if (intent.StartsWith("status_enroute_") ||
                intent == "status_enroute_gas" ||
                intent == "status_enroute_impound")
            {
                if (!Settings.PlayAudioForStatusChanges)
                {
                    if (!Settings.PlayAudioForNavigation)
                    {
                        return null;
                    }

                    return Settings.ScannerNavigationAudio;
                }

                return Settings.ScannerEnRouteAudio;
            }

            if (intent == "clarify" || intent == "unknown")
            {
                if (!Settings.PlayAudioForUnknownOrClarify)
                {
                    return null;
                }

                return Settings.ScannerClarifyAudio;
            }

            // The default for any intent matched by nothing above is the generic acknowledgement.
            return Settings.ScannerAckAudio;
        }

        /// <summary>
        /// Selects which intents get a first-step cue before the main audio. This covers the ped,
        /// vehicle, plate and VIN checks, plus every request_ intent except the two PIT names,
        /// whose main audio already states the authorization result.
        /// </summary>
        private static bool ShouldUseTwoStep(string intent)
        {
            if (string.IsNullOrWhiteSpace(intent))
            {
                return false;
            }

            if (intent == "run_nearest_ped" ||
                intent == "run_nearest_vehicle" ||
                intent == "run_plate" ||
                intent == "run_vin")
            {
                return true;
            }

            if (intent.StartsWith("request_") &&
                intent != "request_pit" &&
                intent != "request_pit_maneuver")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gives the check audio for check intents and the unit-en-route audio for request_
        /// intents. The standby setting is the default for any other intent.
        /// </summary>
        private static string GetFirstStepAudio(string intent)
        {
            if (intent == "run_nearest_ped")
            {
                return Settings.ScannerPedCheckAudio;
            }

            if (intent == "run_plate" || intent == "run_vin" || intent == "run_nearest_vehicle")
            {
                return Settings.ScannerPlateCheckAudio;
            }

            if (intent.StartsWith("request_"))
            {
                return Settings.ScannerUnitEnRouteAudio;
            }

            return Settings.ScannerStandByAudio;
        }

        /// <summary>
        /// Plays one picked value inline. A value without a real '+' split is sent whole to
        /// TryPlaySingleAudio. Otherwise each token is played in order and the result is true if
        /// any token played. Delay tokens count as played here, and they block the calling thread.
        /// </summary>
        private static bool PlayAudioValue(string audio)
        {
            if (string.IsNullOrWhiteSpace(audio))
            {
                return false;
            }

            bool anyPlayed = false;

            string[] parts = audio.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);

            // "+" alone or a value with no '+' gives at most one part. The whole trimmed string is
            // then played as a single token.
            if (parts.Length <= 1)
            {
                return TryPlaySingleAudio(audio.Trim());
            }

            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim();

                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                bool played = TryPlaySingleAudio(token);

                if (played)
                {
                    anyPlayed = true;
                }

                // A 10 ms fiber sleep separates tokens so the scanner calls are not issued in the
                // same tick.
                if (i < parts.Length - 1)
                {
                    GameFiber.Sleep(10);
                }
            }

            return anyPlayed;
        }

        /// <summary>
        /// Splits on '|', ';' and ','. Example: "A+B|C" gives the choices "A+B" and "C". A blank
        /// value is returned unchanged, so null stays null. Input made only of separators is
        /// returned trimmed rather than as a choice.
        /// </summary>
        private static string PickAudio(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            string[] choices = value.Split(new char[] { '|', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (choices.Length == 0)
            {
                return value.Trim();
            }

            // With varied responses off, the first listed choice is always used.
            if (!Settings.ScannerUseVariedResponses)
            {
                return choices[0].Trim();
            }

            return choices[_random.Next(choices.Length)].Trim();
        }

        /// <summary>
        /// Routes one token. A delay token sleeps and counts as played. File-looking tokens go to
        /// non-blocking WAV playback. Everything else is treated as an LSPDFR scanner audio name.
        /// </summary>
        private static bool TryPlaySingleAudio(string audio)
        {
            if (string.IsNullOrWhiteSpace(audio))
            {
                return false;
            }

            string cleanAudio = audio.Trim();

            if (TryHandleDelayToken(cleanAudio))
            {
                return true;
            }

            // Same file test as IsFileAudioSpec, minus the delay prefixes, which were already
            // handled above.
            if (cleanAudio.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                cleanAudio.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                cleanAudio.IndexOf('\\') >= 0 ||
                cleanAudio.IndexOf('/') >= 0)
            {
                return TryPlayWavFile(cleanAudio);
            }

            return TryPlayLspdfrScannerAudio(cleanAudio);
        }

        /// <summary>
        /// Resolves and checks the path as in the blocking variant, then starts playback and
        /// returns at once. The result means playback was started, not that it finished.
        /// </summary>
        private static bool TryPlayWavFile(string audio)
        {
            try
            {
                string path = ResolveWavPath(audio);

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    Logger.Log("Custom scanner WAV not found: " + path);
                    return false;
                }

                SoundPlayer player = new SoundPlayer(path);
                player.Play();

                Logger.Log("Played custom scanner WAV: " + NormalizeLogPath(path));

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TryPlayWavFile failed for '" + audio + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up a public static PlayScannerAudio(string) on LSPDFR's Functions type through
        /// reflection and invokes it with the token. It returns true only if the lookup succeeds
        /// and the call does not throw. Errors are logged and give false, which lets PlayForIntent
        /// fall back to the beep.
        /// </summary>
        private static bool TryPlayLspdfrScannerAudio(string audio)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(audio))
                {
                    return false;
                }

                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);

                // The exact parameter list selects the overload that takes a single string.
                MethodInfo method = functionsType.GetMethod(
                    "PlayScannerAudio",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string) },
                    null
                );

                if (method != null)
                {
                    method.Invoke(null, new object[] { audio });
                    Logger.Log("Played LSPDFR scanner audio: " + audio);
                    return true;
                }
                else
                {
                    Logger.Log("LSPDFR PlayScannerAudio(string) not found.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TryPlayLspdfrScannerAudio failed for '" + audio + "': " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Last resort when inline playback produced nothing. It plays a built-in frontend
        /// confirmation sound through a native call, and any failure is silently ignored.
        /// </summary>
        private static void TryPlayFallbackBeep()
        {
            try
            {
                // -1 is passed as the sound id, followed by the sound name, the sound set, and a
                // final boolean flag.
                NativeFunction.Natives.PLAY_SOUND_FRONTEND(
                    -1,
                    "CONFIRM_BEEP",
                    "HUD_MINI_GAME_SOUNDSET",
                    true
                );

                Logger.Log("Played fallback frontend beep.");
            }
            catch
            {
            }
        }
    }
}
