/*
 * Corrects a dispatch command after the model has produced it, without inventing a new request.
 * Apply first runs an ordered chain of phrase checks over the lowercased heard, raw and notes
 * text. The first check that matches may rewrite the intent, raise the confidence to a floor,
 * append a tag to the source and replace the notes, and then it stops the chain. After that, Apply
 * settles the unit count from the model value and any spoken count, and caps it with the settings.
 * Custom phrase rules are read from the settings text and parsed again on each call.
 */
using System;

namespace AIDispatch
{
    // Small post-processing gate. It does NOT invent a new request.
    // It only fixes model output when the model gave us a completed thought-update/correction
    // alongside a real actionable command. Example:
    // "Send La Puerta... actually a few more units on scene" -> request_backup quantity 3.
    internal static class CommandPostProcessor
    {
        /// <summary>
        /// Entry point; mutates cmd in place and returns nothing. Quantity is settled after the
        /// hint chain, so a quantity set by a custom phrase or a backup prompt can still be raised
        /// by a spoken count and is then capped again.
        /// </summary>
        public static void Apply(DispatchCommand cmd)
        {
            // A null command is ignored rather than throwing.
            if (cmd == null) return;

            // Runs before the quantity logic because several branches rewrite the intent or the
            // quantity that the steps below then adjust.
            ApplyCorrectionAndChainHints(cmd);

            // Zero or negative counts from the model are lifted to 1 before comparing with the
            // spoken count.
            if (cmd.Quantity < 1)
                cmd.Quantity = 1;

            // Example: the model returns quantity 1 and the officer said "a few more units on
            // scene". If vague quantities are allowed, this returns MultiUnitFewMeans, which
            // replaces the 1 when it is larger.
            int vagueOrExactQuantity = ExtractQuantity(cmd.HeardText, cmd.RawText, cmd.Notes);
            // Only ever raises the count; a spoken count lower than the model's value is ignored.
            if (vagueOrExactQuantity > cmd.Quantity)
                cmd.Quantity = vagueOrExactQuantity;

            // Settings.MultiUnitCoupleMeans or MultiUnitFewMeans could be below 1, so the floor is
            // applied again.
            if (cmd.Quantity < 1)
                cmd.Quantity = 1;

            // Final cap, so no path through the method leaves more units than one request allows.
            if (cmd.Quantity > Settings.MultiUnitMaximumPerRequest)
                cmd.Quantity = Settings.MultiUnitMaximumPerRequest;
        }

        /// <summary>
        /// The order of the checks is the priority order, because each matching branch returns
        /// early, apart from the final backup prompt. Any exception is swallowed, so the command
        /// keeps whatever fields were set before the failure.
        /// </summary>
        private static void ApplyCorrectionAndChainHints(DispatchCommand cmd)
        {
            try
            {
                // Only the heard text is used for the mid-request correction log, while all three
                // fields are joined for phrase matching.
                string heard = (cmd.HeardText ?? "").ToLowerInvariant();
                // The fields are joined with spaces so that a phrase cannot be formed across the
                // boundary between two of them. A null field becomes empty.
                string all = ((cmd.HeardText ?? "") + " " + (cmd.RawText ?? "") + " " + (cmd.Notes ?? "")).ToLowerInvariant();

                // Ending the active call is checked first so that no later pursuit or traffic stop
                // phrase can hide it.
                if (IsCalloutClearPhrase(all))
                {
                    cmd.Intent = "clear_callout";
                    // Math.Max only raises the confidence, so a higher model confidence is kept.
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.96);
                    // The source keeps the model's tag and appends the override tag with '+',
                    // which keeps the trail of changes visible.
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source)
                        ? "postprocess_clear_callout"
                        : cmd.Source + "+clear_callout";
                    cmd.Notes = "Officer requested clearing/ending the active LSPDFR callout. Must end the call, not just set Code 4.";
                    return;
                }

                // The traffic stop Code 4 check is passed the current intent as well as the text,
                // and it wins over any pending follow-up state.
                if (TrafficStopAudio.IsTrafficStopClearPhrase(all, cmd.Intent))
                {
                    cmd.Intent = "traffic_stop_code4";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.92);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source)
                        ? "postprocess_traffic_stop_code4"
                        : cmd.Source + "+traffic_stop_code4";
                    cmd.Notes = "Traffic stop clear/Code 4 override. Clears pending traffic stop chain.";
                    return;
                }

                // Traffic-stop follow-up state comes before pursuit follow-up.
                if (TrafficStopAudio.ApplyPendingFollowup(cmd))
                    return;

                // A pursuit follow-up only gets a chance when no traffic stop follow-up consumed
                // the command.
                if (PursuitLocationAudio.ApplyPendingFollowup(cmd))
                    return;

                // Custom rules are checked after clear phrases and pending follow-ups, but before
                // all of the built-in pursuit and traffic stop wording below.
                if (TryApplyCustomPhraseOverride(cmd, all))
                    return;

                // The correction words only produce a log line here; the command is not changed
                // and the chain continues.
                if (heard.IndexOf("oh wait", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    heard.IndexOf("actually", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    heard.IndexOf("scratch that", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.Log("Command contains mid-request correction. Native prompt should use final corrected request. heard='" + Shorten(heard, 120) + "'");
                }

                // Comes after the follow-up checks so that an answer to a pending prompt is not
                // reclassified as a new traffic stop.
                if (TrafficStopAudio.ShouldHandleTrafficStop(all, cmd.Intent))
                {
                    cmd.Intent = "traffic_stop_location";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source)
                        ? "postprocess_traffic_stop"
                        : cmd.Source + "+traffic_stop";
                    cmd.Notes = "Traffic stop status/location/vehicle-description chain. No backup requested.";
                    return;
                }

                // This is checked before the generic lost-visual branch, so "last seen" always
                // selects the location variant, even without the words "lost visual".
                if (ContainsAny(all, "last seen", "last scene", "last known", "last-known"))
                {
                    cmd.Intent = "pursuit_lost_visual_location";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_last_seen" : cmd.Source + "+last_seen";
                    cmd.Notes = "Last-seen wording forces lost-visual/last-known-location audio path. No backup requested.";
                    return;
                }

                // Matching is by substring, so "got visual" also fires inside longer sentences;
                // the branch only reports, it requests nothing.
                if (ContainsAny(all, "visual reacquired", "eyes back", "got eyes", "got visual", "i have visual", "i've got visual", "suspect in sight", "back on the suspect"))
                {
                    cmd.Intent = "pursuit_visual_reacquired";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.88);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_pursuit_update" : cmd.Source + "+pursuit_update";
                    cmd.Notes = "Pursuit visual reacquired update only. No backup requested.";
                    return;
                }

                // An empty string means no suspect update was found, and the chain then continues.
                string suspectUpdateIntent = DetectPursuitSuspectUpdate(all);
                if (!string.IsNullOrWhiteSpace(suspectUpdateIntent))
                {
                    cmd.Intent = suspectUpdateIntent;
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.88);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_pursuit_update" : cmd.Source + "+pursuit_update";
                    cmd.Notes = "Pursuit suspect update only. Do not spawn backup/EMS unless explicitly requested.";
                    return;
                }

                // The location variant is chosen when a direction or road word is present. For
                // example, "lost sight, northbound" gives pursuit_lost_visual_location, while
                // "lost him" alone gives pursuit_lost_visual.
                if (ContainsAny(all, "lost visual", "lost eyes", "lost sight", "lost the suspect", "lost him", "lost them"))
                {
                    if (ContainsAny(all, "last seen", "last scene", "northbound", "southbound", "eastbound", "westbound", "north bound", "south bound", "east bound", "west bound", "el rancho", "street", "avenue", "boulevard", "drive", "road"))
                        cmd.Intent = "pursuit_lost_visual_location";
                    else
                        cmd.Intent = "pursuit_lost_visual";

                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_pursuit_location" : cmd.Source + "+pursuit_location";
                    cmd.Notes = "Lost visual pursuit update. Logging last known location if provided; not ending pursuit automatically.";
                    return;
                }

                // Traffic stop wording blocks this branch. Otherwise it needs a direction together
                // with a movement or subject word (for example "suspect heading eastbound"), or an
                // explicit "location update" or "direction update".
                if (!ContainsAny(all, "traffic stop", "10-11", "ten eleven") &&
                    ((ContainsAny(all, "northbound", "southbound", "eastbound", "westbound", "north bound", "south bound", "east bound", "west bound") &&
                         ContainsAny(all, "heading", "going", "pursuit", "suspect", "vehicle", "continuing")) ||
                     ContainsAny(all, "location update", "direction update")))
                {
                    cmd.Intent = "pursuit_location_update";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.86);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_pursuit_location" : cmd.Source + "+pursuit_location";
                    cmd.Notes = "Pursuit direction/location update only. No backup requested.";
                    return;
                }

                // Everything below is a chain prompt or the accept action, and all of it is
                // disabled by this single setting.
                if (!Settings.ChainCommandsEnabled)
                    return;

                // This exact count ignores vague words, so "a few" still gives 1 here. That lets
                // the multi-EMS and fire prompts below fire only when no number was spoken.
                int exactQuantity = ExtractExactQuantity(cmd.HeardText, cmd.RawText, cmd.Notes);

                // Let the officer accept a callout with voice instead of hitting the native LSPDFR accept key.
                // This runs before chain prompts so accepting a call is not treated as a follow-up answer.
                if (ContainsAny(all,
                    "i'll take it", "ill take it", "i will take it",
                    "take that call", "take the call", "accept the call", "accept that call",
                    "assign that call", "assign me that call",
                    "put me on that call", "put me on the call",
                    "give me that call", "give me the call",
                    "show me responding", "show me responding to that call", "show me responding to the call",
                    "show me en route", "show me enroute", "show me responding code",
                    "mark me responding", "mark me en route", "mark me enroute",
                    "i'll respond", "ill respond", "i will respond",
                    "i can take it", "send me to that call") ||
                    (cmd.Intent == "status_responding" && ContainsAny(all, "call", "responding", "en route", "enroute")))
                {
                    // The second condition also accepts a status_responding intent from the model
                    // when the text mentions a call or responding.
                    cmd.Intent = "accept_callout";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_callout_accept" : cmd.Source + "+callout_accept";
                    cmd.Notes = "Voice phrase matched callout acceptance; emulating LSPDFR accept-callout key.";
                    return;
                }

                // MULTIPLE EMS upgrade. Example:
                // "Suspect struck an officer. Couple people are hurt." -> AI sees Code 3 medical.
                // We still request Code 3, but ask whether a second ambulance is needed.
                if (Settings.ChainMultipleInjuredEnabled &&
                    DispatchChainAudio.HasAudio("prompt_multiple_ems") &&
                    exactQuantity <= 1 &&
                    ContainsAny(all, "multiple", "several", "a few", "few", "bunch", "many", "a lot", "lots of", "pileup"))
                {
                    // Both a plural word and an injury word are required; for example, "couple
                    // people are hurt" matches "few"? No: it matches "people are" together with
                    // "hurt" only if a plural word such as "several" or "multiple" is also
                    // present.
                    if (ContainsAny(all, "injured", "wounded", "hurt", "down", "medical", "people are", "people were", "victims"))
                    {
                        cmd.Intent = "chain_prompt_multi_ems";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.78);
                        cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_chain_prompt" : cmd.Source + "+chain_prompt";
                        cmd.Notes = "Multiple injured/wounded detected. Asking whether multiple EMS units are needed.";
                        return;
                    }
                }

                // MULTIPLE FIRE upgrade. Example: "Big fire, multiple fires, explosion" -> ask for multiple fire units.
                if (Settings.ChainFireEscalationEnabled &&
                    DispatchChainAudio.HasAudio("prompt_multiple_fire") &&
                    exactQuantity <= 1 &&
                    ContainsAny(all, "big fire", "large fire", "huge fire", "building fire", "structure fire", "multiple fire", "multiple fires", "explosion", "fully involved", "major fire"))
                {
                    // Runs only when the matching prompt audio exists and no explicit count above
                    // 1 was given.
                    cmd.Intent = "chain_prompt_multi_fire";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.78);
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_chain_prompt" : cmd.Source + "+chain_prompt";
                    cmd.Notes = "Large fire detected. Asking whether multiple fire units are needed.";
                    return;
                }

                // BACKUP CODE PROMPT. Example:
                // "Send backup" / "send another unit on scene" -> ask whether Code 2 or Code 3 first.
                if (Settings.ChainBackupCodePromptEnabled &&
                    (cmd.Intent == "request_local_code2" || cmd.Intent == "request_traffic_stop_backup_code2") &&
                    !ContainsAny(all, "code 1", "code one", "code 2", "code two", "co 2", "code 3", "code three", "co 3", "urgent", "emergency", "step it up", "no rush", "normal response") &&
                    (exactQuantity > 1 ||
                     ContainsAny(all, "another unit on scene", "another unit to scene", "additional unit on scene", "unit on scene", "another unit here", "send another unit", "send backup", "send me backup", "send units", "send officers", "send cars", "multiple units", "couple units", "few units", "some more units", "backup on my location", "units on my location")))
                {
                    // Reached only when the model chose a Code 2 backup intent, no response code
                    // or urgency was spoken, and either an explicit count above 1 or a generic
                    // backup phrase is present. The intent becomes a question back to the officer.
                    cmd.Intent = "ask_backup_response_code";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.84);

                    // Carries a spoken count such as "two units" into the command so that it
                    // survives until the response code is answered.
                    if (cmd.Quantity < exactQuantity)
                        cmd.Quantity = exactQuantity;
                    if (cmd.Quantity < 1)
                        cmd.Quantity = 1;

                    // This branch does not return, but it is the last step, so the chain ends here
                    // anyway.
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "postprocess_chain_prompt" : cmd.Source + "+chain_prompt";
                    cmd.Notes = "Asking officer whether backup should respond Code 2 or Code 3 before sending units.";
                }
            }
            catch { }
        }

        /// <summary>
        /// Each non-comment line of CustomPhrasesText has the form phrase, separator, then an
        /// intent token and optional quantity words. The best-scoring hit across all lines wins,
        /// and on a tie the earlier line is kept because the comparison is strictly greater.
        /// Returns true only when an intent was applied. Failures are logged and treated as no
        /// match.
        /// </summary>
        private static bool TryApplyCustomPhraseOverride(DispatchCommand cmd, string all)
        {
            try
            {
                if (cmd == null)
                    return false;
                if (!Settings.EnableCustomPhrases)
                    return false;
                if (string.IsNullOrWhiteSpace(Settings.CustomPhrasesText))
                    return false;
                if (string.IsNullOrWhiteSpace(all))
                    return false;

                // Both texts are normalized the same way so that spoken number and code words line
                // up with the phrase spellings written in the rule lines.
                string normalizedInput = NormalizeCustomPhraseText(all);
                string compactInput = normalizedInput.Replace(" ", "");
                if (normalizedInput.Length == 0 && compactInput.Length == 0)
                    return false;

                // Blank lines are removed by the split itself. Both "\r\n" and "\n" line endings
                // work.
                string[] lines = Settings.CustomPhrasesText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string matchedPhrase = "";
                string matchedIntent = "";
                int matchedQuantity = 0;
                int bestScore = 0;

                for (int i = 0; i < lines.Length; i++)
                {
                    string rawLine = lines[i];
                    if (string.IsNullOrWhiteSpace(rawLine))
                        continue;

                    string line = rawLine.Trim();
                    if (line.StartsWith("#") || line.StartsWith("//"))
                        continue;

                    // '=' is searched first, so for a line using "=>" this finds the '=' of the
                    // arrow; ':' is used only when the line contains no '='.
                    int splitAt = line.IndexOf('=');
                    if (splitAt < 0)
                        splitAt = line.IndexOf("=>", StringComparison.OrdinalIgnoreCase);
                    if (splitAt < 0)
                        splitAt = line.IndexOf(":", StringComparison.OrdinalIgnoreCase);
                    if (splitAt < 0)
                        continue;

                    string phrase = line.Substring(0, splitAt).Trim();
                    string rhs = line.Substring(splitAt + 1).Trim();
                    // Example: "send two => request_backup qty 2". splitAt lands on the '=' of the
                    // arrow, so the right-hand side skips two characters and becomes
                    // "request_backup qty 2", giving intent request_backup and quantity 2.
                    if (line.IndexOf("=>", StringComparison.OrdinalIgnoreCase) >= 0 && line.IndexOf("=>", StringComparison.OrdinalIgnoreCase) == splitAt)
                        rhs = line.Substring(splitAt + 2).Trim();

                    if (string.IsNullOrWhiteSpace(phrase) || string.IsNullOrWhiteSpace(rhs))
                        continue;

                    string intent = ExtractCustomPhraseIntent(rhs);
                    // Rules that map to clarify or unknown are skipped, so they can never override
                    // the model's own intent.
                    if (string.IsNullOrWhiteSpace(intent) || intent.Equals("clarify", StringComparison.OrdinalIgnoreCase) || intent.Equals("unknown", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string normalizedPhrase = NormalizeCustomPhraseText(phrase);
                    string compactPhrase = normalizedPhrase.Replace(" ", "");
                    if (normalizedPhrase.Length == 0 && compactPhrase.Length == 0)
                        continue;

                    bool hit = false;
                    int score = 0;

                    // Whole-word match. Padding both strings with spaces stops "code 2" from
                    // matching inside "code 22". It scores 1000 plus the phrase length, so longer
                    // phrases win; for example, "send ems" scores 1008.
                    if (normalizedPhrase.Length > 0 && (" " + normalizedInput + " ").IndexOf(" " + normalizedPhrase + " ", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hit = true;
                        score = 1000 + normalizedPhrase.Length;
                    }
                    else if (compactPhrase.Length >= 3 && compactInput.IndexOf(compactPhrase, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hit = true;
                        score = 700 + compactPhrase.Length;
                    }
                    else if (compactPhrase.Equals("tou", StringComparison.OrdinalIgnoreCase) &&
                             (normalizedInput.IndexOf("to you", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              compactInput.IndexOf("toyou", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        hit = true;
                        score = 900;
                    }

                    if (hit && score > bestScore)
                    {
                        bestScore = score;
                        matchedPhrase = phrase;
                        matchedIntent = intent;
                        // The quantity is taken from the same winning line, so a later, weaker hit
                        // cannot mix its count with the best intent.
                        matchedQuantity = ExtractCustomPhraseQuantity(rhs);
                    }
                }

                if (string.IsNullOrWhiteSpace(matchedIntent))
                    return false;

                cmd.Intent = matchedIntent.Trim();
                cmd.Confidence = Math.Max(cmd.Confidence, 0.96);
                // Zero means the rule gave no quantity, so the model's count is kept.
                if (matchedQuantity > 0)
                    cmd.Quantity = matchedQuantity;

                // The same clamping as in Apply, so the logged quantity below already lies within
                // range.
                if (cmd.Quantity < 1)
                    cmd.Quantity = 1;
                if (cmd.Quantity > Settings.MultiUnitMaximumPerRequest)
                    cmd.Quantity = Settings.MultiUnitMaximumPerRequest;

                cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "custom_phrase_override" : cmd.Source + "+custom_phrase_override";
                cmd.Notes = "Custom phrase override matched: \"" + Shorten(matchedPhrase, 80) + "\" -> " + cmd.Intent;
                Logger.Log("Custom phrase override matched: phrase='" + Shorten(matchedPhrase, 100) + "' intent=" + cmd.Intent + " quantity=" + cmd.Quantity + " heard='" + Shorten(all, 120) + "'");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Custom phrase override failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The intent is the first space- or tab-separated token of the right-hand side; any other
        /// tokens are left to the quantity parser.
        /// </summary>
        private static string ExtractCustomPhraseIntent(string rhs)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rhs))
                    return "";

                string trimmed = rhs.Trim();
                string[] parts = trimmed.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length <= 0)
                    return "";

                return parts[0].Trim();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Looks for "quantity", "qty" or "x" followed by a number or by one, two or three. For
        /// example, "request_ems x 2" gives 2. Returns 0 when there is no usable count; a negative
        /// number is returned as parsed and later lifted to 1 by the caller.
        /// </summary>
        private static int ExtractCustomPhraseQuantity(string rhs)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rhs))
                    return 0;

                string lower = rhs.ToLowerInvariant();
                string[] parts = lower.Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == "quantity" || parts[i] == "qty" || parts[i] == "x")
                    {
                        if (i + 1 < parts.Length)
                        {
                            int parsed;
                            if (int.TryParse(parts[i + 1], out parsed))
                                return parsed;
                            if (parts[i + 1] == "one") return 1;
                            if (parts[i + 1] == "two") return 2;
                            if (parts[i + 1] == "three") return 3;
                        }
                    }
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Example: "Ten four, code two!" is lowercased, its punctuation becomes spaces, "ten four"
        /// becomes "10 4" and "code two" becomes "code 2", and the runs of spaces are collapsed,
        /// giving "10 4 code 2".
        /// </summary>
        private static string NormalizeCustomPhraseText(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return "";

                string normalized = value.ToLowerInvariant();
                // "t.o.u" is handled before punctuation is stripped, while the dots still mark it
                // as a single token.
                normalized = normalized.Replace("t.o.u", "t o u").Replace("t o u", "tou");
                char[] chars = normalized.ToCharArray();
                for (int i = 0; i < chars.Length; i++)
                {
                    char c = chars[i];
                    // Hyphens are kept, so "10-4" stays one token and does not become "10 4".
                    if (!char.IsLetterOrDigit(c) && c != '-')
                        chars[i] = ' ';
                }
                normalized = new string(chars);
                normalized = normalized.Replace("ten four", "10 4").Replace("ten-eight", "10 8").Replace("ten eight", "10 8").Replace("ten eleven", "10 11");
                normalized = normalized.Replace("code two", "code 2").Replace("code too", "code 2").Replace("go to", "code 2").Replace("co two", "code 2");
                normalized = normalized.Replace("code three", "code 3").Replace("code tree", "code 3").Replace("code free", "code 3");
                // The collapse loop runs until no double space is left, because a single Replace
                // pass leaves a pair behind wherever an odd run of spaces was collapsed.
                while (normalized.IndexOf("  ", StringComparison.Ordinal) >= 0)
                    normalized = normalized.Replace("  ", " ");
                return normalized.Trim();
            }
            catch { }

            // Fallback on error: the text is only trimmed and lowercased.
            return (value ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Requires at least one subject or pursuit word, then returns the first matching update in
        /// a fixed order. The more specific collisions come before the generic "10-50" crash, so
        /// "10-50 with another vehicle" gives the vehicle update, not a crash.
        /// </summary>
        private static string DetectPursuitSuspectUpdate(string all)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(all))
                    return "";

                bool pursuitish = ContainsAny(all, "pursuit", "suspect", "subject", "vehicle", "chase", "he's", "hes", "she's", "shes", "they're", "theyre");
                if (!pursuitish)
                    return "";

                if (ContainsAny(all, "pedestrian struck", "struck a pedestrian", "hit a pedestrian", "hit pedestrian", "ran over", "struck pedestrian"))
                    return "pursuit_update_pedestrian_struck";

                if (ContainsAny(all, "ramming vehicles", "ramming cars", "ramming traffic", "rammed vehicles", "rammed a car", "trying to ram", "using the vehicle as a weapon", "vehicle as a weapon"))
                    return "pursuit_update_ramming";

                if (ContainsAny(all, "10-50 with another vehicle", "1050 with another vehicle", "hit another vehicle", "hit another car", "struck another vehicle", "struck another car", "collided with another vehicle"))
                    return "pursuit_update_1050_vehicle";

                if (ContainsAny(all, "fixed object", "struck a pole", "hit a pole", "hit a tree", "struck a tree", "hit a wall", "struck a wall"))
                    return "pursuit_update_fixed_object";

                if (ContainsAny(all, "vehicle disabled", "car disabled", "disabled vehicle", "vehicle is disabled", "car is disabled", "can't drive", "cant drive"))
                    return "pursuit_update_disabled";

                // The bare "10-50" and "1050" words are checked only after the specific collision
                // phrases above them have had their chance.
                if (ContainsAny(all, "suspect crashed", "vehicle crashed", "car crashed", "crashed out", "10-50", "1050"))
                    return "pursuit_update_crashed";

                if (ContainsAny(all, "bailing", "bailing out", "bailed", "bailed out", "getting out of the vehicle", "exiting the vehicle"))
                    return "pursuit_update_bailing";

                if (ContainsAny(all, "on foot", "foot pursuit", "running on foot", "suspect is running", "subject is running"))
                    return "pursuit_update_on_foot";

                if (ContainsAny(all, "back in a vehicle", "back into a vehicle", "re-entered vehicle", "reentered vehicle", "got back in", "back in the car"))
                    return "pursuit_update_reentered_vehicle";

                if (ContainsAny(all, "wrong way", "against traffic", "opposite lanes", "opposite lane", "wrong side of the road"))
                    return "pursuit_update_wrong_way";

                if (ContainsAny(all, "sidewalk", "pavement", "driving on the sidewalk", "on the sidewalk"))
                    return "pursuit_update_sidewalk";

                if (ContainsAny(all, "high speed", "high-speed", "excessive speed", "very fast", "speeding away", "speeds are high"))
                    return "pursuit_update_high_speed";
            }
            catch { }

            return "";
        }

        /// <summary>
        /// The result never exceeds max characters, ellipsis included. For example, with max 10 a
        /// 15-character text keeps 7 characters and adds "...". Empty or whitespace input returns
        /// "".
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            if (text.Length <= max)
                return text;
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// This is the same as ExtractQuantity, but without the vague-word step, so only explicit
        /// two or three counts give more than 1.
        /// </summary>
        private static int ExtractExactQuantity(string heard, string raw, string notes)
        {
            string all = (heard ?? "") + " " + (raw ?? "") + " " + (notes ?? "");
            // Hyphens become spaces, so "code-3" is removed by the code stripping below and
            // "3-units" matches "3 units".
            all = all.ToLowerInvariant().Replace("-", " ");

            // Do not let code 3 be counted as quantity 3.
            all = all.Replace("code 3", " ").Replace("code three", " ").Replace("co 3", " ").Replace("co three", " ");
            // Removing "code 2" keeps a phrase like "code 2 units" from being read as "2 units".
            all = all.Replace("code 2", " ").Replace("code two", " ").Replace("co 2", " ").Replace("co two", " ");
            while (all.Contains("  "))
                all = all.Replace("  ", " ");

            if (ContainsAny(all, "three units", "three cars", "three ambulances", "three ems", "three fire", "3 units", "3 cars", "3 ambulances", "3 ems", "3 fire", "triple"))
                return 3;
            if (ContainsAny(all, "two units", "two cars", "two ambulances", "two ems", "two fire", "2 units", "2 cars", "2 ambulances", "2 ems", "2 fire"))
                return 2;

            return 1;
        }

        /// <summary>
        /// Explicit counts win over vague words. Example: "code 3, send two units" loses "code 3"
        /// to the stripping, matches "two units" and returns 2; "a couple units" returns
        /// MultiUnitCoupleMeans only when vague quantities are allowed.
        /// </summary>
        public static int ExtractQuantity(string heard, string raw, string notes)
        {
            string all = (heard ?? "") + " " + (raw ?? "") + " " + (notes ?? "");
            all = all.ToLowerInvariant().Replace("-", " ");

            // Do not let code 3 be counted as quantity 3.
            all = all.Replace("code 3", " ").Replace("code three", " ").Replace("co 3", " ").Replace("co three", " ");
            all = all.Replace("code 2", " ").Replace("code two", " ").Replace("co 2", " ").Replace("co two", " ");
            while (all.Contains("  "))
                all = all.Replace("  ", " ");

            if (ContainsAny(all, "three units", "three cars", "three ambulances", "three ems", "three fire", "3 units", "3 cars", "3 ambulances", "3 ems", "3 fire", "triple"))
                return 3;
            if (ContainsAny(all, "two units", "two cars", "two ambulances", "two ems", "two fire", "2 units", "2 cars", "2 ambulances", "2 ems", "2 fire"))
                return 2;

            if (Settings.MultiUnitAllowVagueQuantity)
            {
                // "couple" is tested before "few", so a text containing both gives the couple
                // value.
                if (ContainsAny(all, "couple", "a couple"))
                    return Settings.MultiUnitCoupleMeans;
                if (ContainsAny(all, "few", "a few", "several", "multiple", "some more", "bunch"))
                    return Settings.MultiUnitFewMeans;
            }

            return 1;
        }

        /// <summary>
        /// Both a call reference and a clearing word are needed. For example, "go ahead and end the
        /// call" has "the call", and the regex finds the whole word "end".
        /// </summary>
        private static bool IsCalloutClearPhrase(string all)
        {
            if (string.IsNullOrWhiteSpace(all))
                return false;

            bool mentionsCallout = ContainsAny(all,
                "callout", "call out", "latest call", "last call", "this call",
                "the call", "active call", "current call", "call is", "call's", "assignment");

            bool clearish = ContainsAny(all,
                "clear", "code 4", "code four", "10-4", "ten four", "10 4",
                "all clear", "complete", "completed", "finished", "done",
                "terminate", "cancel") ||
                System.Text.RegularExpressions.Regex.IsMatch(all, @"\b(end(ing)?|clos(e|ed|ing))\b");

            return mentionsCallout && clearish;
        }

        /// <summary>
        /// Case-insensitive substring test that returns on the first hit. Whitespace-only needles
        /// are skipped, and a blank text never matches.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            for (int i = 0; i < needles.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(needles[i]) && text.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }

}
