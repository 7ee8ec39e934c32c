/*
 * Writes a one-line diagnostic record of a handled dispatch command to the log, and optionally a
 * short on-screen notification, when the tester debug settings are on. LogCommand reads the
 * command's source, intent, confidence, quantity, heard text and notes. It passes text fields
 * through the private helpers, which blank out empty values, flatten line breaks or cap lengths.
 */
using System;
using Rage;

namespace AIDispatch
{
    internal static class TesterDebug
    {
        /// <summary>
        /// Tester-only live verification log.
        /// This does not change dispatch behavior.
        /// It proves what source actually handled each command.
        /// </summary>
        public static void LogCommand(DispatchCommand cmd)
        {
            try
            {
                if (!Settings.TesterDebugMode) return;

                if (cmd == null)
                {
                    Logger.Log("TESTER DEBUG | cmd=null");
                    return;
                }

                string heard = Clean(cmd.HeardText);
                string raw = Clean(cmd.RawText);

                // Heard text is collapsed by Clean and capped at 160 characters. Notes are only
                // capped at 180, so any line breaks in notes are kept.
                string log =
                    "TESTER DEBUG | " +
                    "source=" + Safe(cmd.Source) +
                    " | intent=" + Safe(cmd.Intent) +
                    " | confidence=" + cmd.Confidence.ToString("0.00") +
                    " | quantity=" + cmd.Quantity.ToString() +
                    " | heard='" + Shorten(heard, 160) + "'" +
                    " | notes='" + Shorten(cmd.Notes, 180) + "'";

                Logger.Log(log);

                // This is a second switch, and it only takes effect when TesterDebugMode is also
                // on, because the early return above runs first.
                if (Settings.TesterDebugOnScreen)
                {
                    Game.DisplayNotification(
                        "~b~AI Dispatch Tester Debug~s~~n~" +
                        "Source: ~y~" + Safe(cmd.Source) + "~s~~n~" +
                        "Intent: ~g~" + Safe(cmd.Intent) + "~s~  " +
                        "Conf: ~b~" + cmd.Confidence.ToString("0.00") + "~s~~n~" +
                        "Heard: " + Shorten(heard, 80)
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TesterDebug.LogCommand failed: " + ex.Message);
            }
        }

        static string Safe(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            return text.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Works like Safe, but also collapses runs of spaces: "a\r\n b" becomes "a   b", then "a
        /// b", then "a b" over two loop passes.
        /// </summary>
        static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string clean = text.Replace("\r", " ").Replace("\n", " ").Trim();
            while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
            return clean;
        }

        /// <summary>
        /// A capped string keeps max-3 characters plus "...". A 200-character text with max 160
        /// becomes 157 characters plus "...", 160 in total, and a max under 3 gives just "...".
        /// </summary>
        static string Shorten(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            if (text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
