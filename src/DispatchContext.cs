/*
 * Keeps a short-lived memory of the last accepted command so that vague follow-up requests can be
 * interpreted. UpdateAfterCommand records the normalized intent, the cleaned transcript and a
 * timestamp, and maps the intent to a scene. BuildPromptContext turns that state into a hint block
 * for a prompt, and TryRecoverIntentFromContext maps vague phrases to a dismiss or backup intent
 * chosen by the scene. All three share the static fields, and the two readers return nothing while
 * the memory is disabled or older than the freshness window.
 */
using System;

namespace AIDispatch
{
    internal static class DispatchContext
    {
        /// <summary>
        /// Holds "traffic_stop", "pursuit", "investigation", "transport" or empty, where empty
        /// means no active scene.
        /// </summary>
        private static string _lastIntent = "";
        private static string _lastScene = "";
        private static string _lastHeard = "";
        /// <summary>
        /// MinValue means nothing has been recorded yet, and IsFresh treats it as stale.
        /// </summary>
        private static DateTime _lastCommandUtc = DateTime.MinValue;

        public static void UpdateAfterCommand(string intent, string heardText)
        {
            try
            {
                if (!Settings.ContextMemoryEnabled) return;
                // A blank intent returns before any field is touched, so earlier memory survives
                // it.
                if (string.IsNullOrWhiteSpace(intent)) return;

                string normalizedIntent = intent.Trim().ToLowerInvariant();
                _lastIntent = normalizedIntent;
                _lastHeard = Clean(heardText);
                _lastCommandUtc = DateTime.UtcNow;

                // Intents not listed here leave the previous scene unchanged, while the clear and
                // code-four group resets it to empty. For example,
                // "request_traffic_stop_backup_code2" matches the prefix test and sets
                // traffic_stop.
                if (normalizedIntent == "status_traffic_stop" || normalizedIntent == "traffic_stop_location" || normalizedIntent == "traffic_stop_vehicle_description" || normalizedIntent.StartsWith("request_traffic_stop"))
                    _lastScene = "traffic_stop";
                else if (normalizedIntent == "status_subject_fleeing" || normalizedIntent == "request_pursuit_backup" || normalizedIntent == "request_air_pursuit" || normalizedIntent == "request_spike_strips" || normalizedIntent == "request_pit" || normalizedIntent == "request_pit_maneuver")
                    _lastScene = "pursuit";
                else if (normalizedIntent == "status_code6" || normalizedIntent == "status_investigating")
                    _lastScene = "investigation";
                else if (normalizedIntent == "status_transporting" || normalizedIntent == "status_enroute_jail" || normalizedIntent == "request_prisoner_transport")
                    _lastScene = "transport";
                else if (normalizedIntent == "traffic_stop_code4" || normalizedIntent == "code_four" || normalizedIntent == "status_clear" || normalizedIntent == "status_available" || normalizedIntent == "status_10_8" || normalizedIntent == "end_pursuit")
                    _lastScene = "";

                Logger.Log("Context memory updated: scene=" + _lastScene + " lastIntent=" + _lastIntent + " heard='" + Shorten(_lastHeard, 90) + "'");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers never see an exception from recording.
                Logger.Log("DispatchContext.UpdateAfterCommand failed: " + ex.Message);
            }
        }

        public static string BuildPromptContext()
        {
            try
            {
                // An empty string lets the caller append the result unconditionally.
                if (!Settings.ContextMemoryEnabled || !IsFresh())
                    return "";

                // Blank values are shown as "none" so the hint lines never end empty.
                string scene = string.IsNullOrWhiteSpace(_lastScene) ? "none" : _lastScene;
                string lastIntent = string.IsNullOrWhiteSpace(_lastIntent) ? "none" : _lastIntent;

                return "\nRecent patrol context hint, for vague follow-up requests only:\n" +
                       "- Last accepted intent: " + lastIntent + "\n" +
                       "- Current likely scene: " + scene + "\n" +
                       "- Use this only to understand vague follow-ups like 'send me another one', 'send me a friend', 'can you send someone for this', or 'clear them'.\n" +
                       "- Do not let context override a clear new command. Do not become stricter because of context.\n";
            }
            catch
            {
                return "";
            }
        }

        public static bool TryRecoverIntentFromContext(string transcript, out string intent, out double confidence, out string notes)
        {
            // The outputs are set before the try block, so every false return, including the
            // catch, hands back empty values and zero confidence.
            intent = "";
            confidence = 0.0;
            notes = "";

            try
            {
                if (!Settings.ContextMemoryEnabled || !Settings.ContextAffectsVagueBackup || !IsFresh())
                    return false;

                if (string.IsNullOrWhiteSpace(transcript))
                    return false;

                // Lowercasing, turning line breaks into spaces and collapsing double spaces lets
                // multi-word phrases such as "send me another" match across line breaks.
                string t = transcript.ToLowerInvariant();
                t = t.Replace("\r", " ").Replace("\n", " ");
                while (t.Contains("  "))
                    t = t.Replace("  ", " ");

                bool vagueHelp = ContainsAny(t, new[] {
                    "send me another", "send another", "another one", "second unit", "another unit", "another car",
                    "send someone", "send somebody", "send me a friend", "sending me a friend", "need a friend",
                    "help over here", "help me over here", "someone my way", "somebody my way", "unit to help",
                    "deal with this", "deal with that"
                });

                bool vagueDismiss = ContainsAny(t, new[] {
                    "clear them", "clear it", "send them back", "send the people back", "don't need help", "dont need help",
                    "no longer need", "cancel backup", "dismiss backup", "back on patrol"
                });

                // These exclusions run before either vague flag is used, so a medical, fire, tow,
                // plate or ped request returns false even when it also contains a vague phrase.
                // For example, "send someone, i fell" returns false. The word-boundary regex
                // matches "ems" only as a whole word, so "items" does not trigger it.
                if (ContainsAny(t, new[] { "ambulance", "medic", "medical", "injured", "hurt", "fell down", "i fell", "leg hurts", "person down" }) ||
                    System.Text.RegularExpressions.Regex.IsMatch(t, @"\bems\b"))
                    return false;

                if (ContainsAny(t, new[] { "fire", "smoke", "burning", "fire department", "fire truck", "vehicle fire", "trash can" }))
                    return false;

                if (ContainsAny(t, new[] { "tow truck", "flatbed", "dépanneuse", "depanneuse", "dépannage", "depannage" }) ||
                    System.Text.RegularExpressions.Regex.IsMatch(t, @"\btow\b"))
                    return false;

                if (ContainsAny(t, new[] { "plate", "license plate", "licence plate", "ped check", "pet check", "run this guy", "run this person" }))
                    return false;

                // Dismissal is checked before help, so "send another... clear them" yields
                // dismiss_backup at 0.78.
                if (vagueDismiss)
                {
                    intent = "dismiss_backup";
                    confidence = 0.78;
                    notes = "Context memory: vague request appears to clear/dismiss backup.";
                    return true;
                }

                if (!vagueHelp)
                    return false;

                // Investigation, transport and empty scenes all fall through to local Code 2
                // backup at the lower 0.72 confidence.
                if (_lastScene == "traffic_stop")
                {
                    intent = "request_traffic_stop_backup_code2";
                    confidence = 0.76;
                    notes = "Context memory: vague help request during traffic stop.";
                    return true;
                }

                if (_lastScene == "pursuit")
                {
                    intent = "request_pursuit_backup";
                    confidence = 0.76;
                    notes = "Context memory: vague help request during pursuit.";
                    return true;
                }

                intent = "request_local_code2";
                confidence = 0.72;
                notes = "Context memory: vague help request, defaulting to local Code 2 backup.";
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A non-positive setting falls back to 240 seconds, and the boundary is inclusive. With
        /// the setting at 0, a command 200 seconds old is fresh and one 300 seconds old is stale.
        /// </summary>
        private static bool IsFresh()
        {
            if (_lastCommandUtc == DateTime.MinValue)
                return false;

            int seconds = Settings.ContextMemorySeconds;
            if (seconds <= 0)
                seconds = 240;

            return (DateTime.UtcNow - _lastCommandUtc).TotalSeconds <= seconds;
        }

        /// <summary>
        /// Uses a case-insensitive substring match that stops at the first hit, so "fire" also
        /// matches inside "fired". Blank entries in the list are skipped.
        /// </summary>
        private static bool ContainsAny(string text, string[] values)
        {
            if (string.IsNullOrWhiteSpace(text) || values == null)
                return false;

            for (int i = 0; i < values.Length; i++)
            {
                string v = values[i];
                if (!string.IsNullOrWhiteSpace(v) && text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Trims the text and collapses runs of spaces so the stored transcript fits on one log
        /// line.
        /// </summary>
        private static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            string s = text.Replace("\r", " ").Replace("\n", " ").Trim();
            while (s.Contains("  "))
                s = s.Replace("  ", " ");
            return s;
        }

        /// <summary>
        /// The result never exceeds max characters. For example, a 100-character text with max 90
        /// keeps 87 characters and adds "..." to reach 90.
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            if (text.Length <= max)
                return text;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
