/*
 * Tracks one pending dispatch follow-up prompt at a time and uses it to reinterpret the officer's
 * next command. The Ask and Arm methods set the shared fields (the prompt kind, its expiry time
 * and its armed quantity) and play or show a prompt. When a later DispatchCommand arrives before
 * the prompt expires, TryHandlePending matches its text against phrase lists and rewrites the
 * command's Intent, Quantity, Source, Confidence and Notes. After a danger return the chain can
 * run through up to three prompts: yes/no, then quantity and code, then code only.
 * TryHandlePending returns false on every path, so its effect lies only in the fields it writes
 * and the new pending state.
 */
using System;
using System.Linq;
using Rage;

namespace AIDispatch
{
    internal static class DispatchChainState
    {
        /// <summary>
        /// _pending names the prompt that is waiting for an answer, and "" means none.
        /// _pendingQuantity is the quantity armed with it. _nextPromptQuantity is a one-shot value
        /// that the next backup, EMS or fire prompt takes over and then resets to 1.
        /// </summary>
        private static string _pending = "";
        private static DateTime _pendingUntilUtc = DateTime.MinValue;
        private static int _pendingQuantity = 1;
        private static int _nextPromptQuantity = 1;

        /// <summary>
        /// Expiry is checked each time this is read. Nothing clears the fields when the time runs
        /// out, so a stale _pending string can remain until the next arm or Clear, while HasPending
        /// already reports false.
        /// </summary>
        public static bool HasPending
        {
            get { return !string.IsNullOrWhiteSpace(_pending) && DateTime.UtcNow < _pendingUntilUtc; }
        }

        /// <summary>
        /// Clamps the value to the range 1 to 3 and to the configured per-request maximum. For
        /// example, 5 with a maximum of 4 becomes 3.
        /// </summary>
        public static void SetNextPromptQuantity(int quantity)
        {
            if (quantity < 1) quantity = 1;
            if (quantity > Settings.MultiUnitMaximumPerRequest) quantity = Settings.MultiUnitMaximumPerRequest;
            if (quantity > 3) quantity = 3;
            _nextPromptQuantity = quantity;
        }

        /// <summary>
        /// When CanUseChainAudio refuses, nothing is armed and _pending keeps its old value. This
        /// is why the callers in TryHandlePending check _pending afterwards and fall back to
        /// ArmBackupResponseCodeSilently.
        /// </summary>
        public static void AskBackupResponseCode()
        {
            if (!CanUseChainAudio("prompt_backup_code"))
                return;

            // Arming runs before playback, so the notification shows the quantity after it has
            // been clamped.
            ArmBackupResponseCodeInternal(_nextPromptQuantity, false, "standard prompt");
            DispatchChainAudio.Play("prompt_backup_code");
            try { Game.DisplayNotification("~b~Dispatch~s~~n~Do you want " + _pendingQuantity + " unit(s) responding ~y~Code 2~s~ or ~r~Code 3~s~?"); } catch { }
        }

        /// <summary>
        /// Arms the same state with no audio and without the CanUseChainAudio check.
        /// </summary>
        public static void ArmBackupResponseCodeSilently(int quantity, string reason)
        {
            ArmBackupResponseCodeInternal(quantity, true, reason);
            try { Game.DisplayNotification("~b~Dispatch~s~~n~Reply with ~y~Code 2~s~ or ~r~Code 3~s~ for backup."); } catch { }
        }

        /// <summary>
        /// The timeout is at least 5 seconds, so a setting of 0 still gives 5. promptAlreadySpoken
        /// is only written to the log.
        /// </summary>
        private static void ArmBackupResponseCodeInternal(int quantity, bool promptAlreadySpoken, string reason)
        {
            _pending = "backup_response_code";
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, Settings.ChainPromptTimeoutSeconds));
            _pendingQuantity = quantity;
            // _nextPromptQuantity is reset here so that it cannot carry over into a later prompt.
            NormalizePendingQuantity(1);
            _nextPromptQuantity = 1;
            Logger.Log("Chain prompt armed: backup_response_code quantity=" + _pendingQuantity + " promptAlreadySpoken=" + promptAlreadySpoken + " reason=" + (reason ?? ""));
        }

        /// <summary>
        /// The gate checks the audio of the danger key the caller passes in, not a fixed prompt
        /// key, and that same clip is the one played.
        /// </summary>
        public static void AskDangerBackupYesNo(string dangerAudioKey, string reason)
        {
            if (!CanUseChainAudio(dangerAudioKey))
                return;

            _pending = "danger_backup_yes_no";
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, Settings.ChainPromptTimeoutSeconds));
            _pendingQuantity = 1;
            _nextPromptQuantity = 1;
            Logger.Log("Chain prompt armed: danger_backup_yes_no audioKey=" + dangerAudioKey + " reason=" + (reason ?? ""));
            DispatchChainAudio.Play(dangerAudioKey);
            try { Game.DisplayNotification("~b~Dispatch~s~~n~Danger return detected. Reply if you need additional units."); } catch { }
        }

        /// <summary>
        /// There is no CanUseChainAudio check, so this arms the prompt even when neither clip
        /// exists. It plays the dedicated clip if present, otherwise prompt_backup_code, and
        /// otherwise only shows the notification.
        /// </summary>
        private static void AskDangerBackupQuantityAndCode()
        {
            _pending = "danger_backup_quantity_code";
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, Settings.ChainPromptTimeoutSeconds));
            _pendingQuantity = 1;
            _nextPromptQuantity = 1;
            Logger.Log("Chain prompt armed: danger_backup_quantity_code");
            if (DispatchChainAudio.HasAudio("danger_backup_quantity_code"))
                DispatchChainAudio.Play("danger_backup_quantity_code");
            else if (DispatchChainAudio.HasAudio("prompt_backup_code"))
                DispatchChainAudio.Play("prompt_backup_code");
            try { Game.DisplayNotification("~b~Dispatch~s~~n~How many units, and should they respond ~y~Code 2~s~ or ~r~Code 3~s~?"); } catch { }
        }

        /// <summary>
        /// Takes over _nextPromptQuantity but raises it to at least 2, so the default of 1 arms 2
        /// units.
        /// </summary>
        public static void AskMultipleEms()
        {
            if (!CanUseChainAudio("prompt_multiple_ems"))
                return;

            _pending = "multiple_ems";
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, Settings.ChainPromptTimeoutSeconds));
            _pendingQuantity = _nextPromptQuantity;
            NormalizePendingQuantity(2);
            _nextPromptQuantity = 1;
            Logger.Log("Chain prompt armed: multiple_ems quantity=" + _pendingQuantity);
            DispatchChainAudio.Play("prompt_multiple_ems");
            try { Game.DisplayNotification("~b~Dispatch~s~~n~Multiple injured. Do you need ~y~2~s~ or ~y~3~s~ EMS units?"); } catch { }
        }

        /// <summary>
        /// Same flow as AskMultipleEms, for fire units, also with a minimum of 2.
        /// </summary>
        public static void AskMultipleFire()
        {
            if (!CanUseChainAudio("prompt_multiple_fire"))
                return;

            _pending = "multiple_fire";
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, Settings.ChainPromptTimeoutSeconds));
            _pendingQuantity = _nextPromptQuantity;
            NormalizePendingQuantity(2);
            _nextPromptQuantity = 1;
            Logger.Log("Chain prompt armed: multiple_fire quantity=" + _pendingQuantity);
            DispatchChainAudio.Play("prompt_multiple_fire");
            try { Game.DisplayNotification("~b~Dispatch~s~~n~Large fire reported. Do you need ~y~2~s~ or ~y~3~s~ fire units?"); } catch { }
        }

        /// <summary>
        /// Does nothing unless an unexpired prompt is pending. An answer that matches nothing
        /// leaves the prompt armed until it expires.
        /// </summary>
        public static bool TryHandlePending(DispatchCommand cmd)
        {
            if (cmd == null || !HasPending)
                return false;

            // text includes the parsed Intent and Notes, so a command already classified as
            // request_local_code3 counts as a Code 3 answer. raw holds only the heard and raw
            // text, and the danger branches test code answers against raw.
            string text = ((cmd.HeardText ?? "") + " " + (cmd.Intent ?? "") + " " + (cmd.Notes ?? "")).ToLowerInvariant();
            string raw = ((cmd.HeardText ?? "") + " " + (cmd.RawText ?? "")).ToLowerInvariant();
            // heardQty is the general extractor's result clamped to the range 1 to 3 and to the
            // maximum. Later steps trust it only when ShouldUseAnswerQuantity finds a supporting
            // phrase.
            int heardQty = CommandPostProcessor.ExtractQuantity(cmd.HeardText, cmd.RawText, cmd.Notes);
            if (heardQty < 1) heardQty = 1;
            if (heardQty > Settings.MultiUnitMaximumPerRequest) heardQty = Settings.MultiUnitMaximumPerRequest;
            if (heardQty > 3) heardQty = 3;

            int explicitAnswerQty = ExtractExplicitUnitQuantity(cmd);
            bool hasExplicitAnswerQty = explicitAnswerQty >= 1;

            // A decline is checked before looking at the prompt kind, so "no" or "cancel" clears
            // every kind of pending prompt. backup_not_needed has no default mapping, so it plays
            // only when the mapping file defines it.
            if (IsNegativeChainAnswer(text))
            {
                Logger.Log("Chain answer received: negative/cancel pending=" + _pending);
                Clear();
                if (DispatchChainAudio.HasAudio("backup_not_needed"))
                    DispatchChainAudio.Play("backup_not_needed");
                cmd.Intent = "chain_noop";
                cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                cmd.Source = "chain_negative_response";
                cmd.Notes = "Officer declined pending dispatch chain prompt.";
                cmd.Quantity = 1;
                return false;
            }

            if (_pending == "danger_backup_yes_no")
            {
                if (IsCode3Answer(raw) || IsCode2Answer(raw))
                {
                    // When both code lists match, Code 3 wins.
                    bool code3 = IsCode3Answer(raw);
                    Clear();
                    cmd.Intent = code3 ? "request_local_code3" : "request_local_code2";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_response";
                    cmd.Notes = "Officer accepted danger-return backup and provided response code.";
                    cmd.Quantity = hasExplicitAnswerQty ? explicitAnswerQty : 1;
                    if (cmd.Quantity < 1) cmd.Quantity = 1;
                    if (cmd.Quantity > Settings.MultiUnitMaximumPerRequest) cmd.Quantity = Settings.MultiUnitMaximumPerRequest;
                    if (cmd.Quantity > 3) cmd.Quantity = 3;
                    Logger.Log("Chain answer received: danger_backup_yes_no direct " + (code3 ? "code3" : "code2") + " quantity=" + cmd.Quantity);
                    return false;
                }

                // An affirmative answer that includes a quantity goes straight to the code-only
                // prompt. Without a quantity, the quantity-and-code prompt is asked instead.
                if (IsAffirmativeChainAnswer(text))
                {
                    if (hasExplicitAnswerQty)
                    {
                        SetNextPromptQuantity(explicitAnswerQty);
                        Logger.Log("Chain answer received: danger_backup_yes_no affirmative quantity=" + explicitAnswerQty + "; asking response code only.");
                        AskBackupResponseCode();
                        // When CanUseChainAudio refuses, AskBackupResponseCode arms nothing and
                        // _pending stays unchanged. The silent arm then keeps the chain going with
                        // the quantity the officer gave.
                        if (_pending != "backup_response_code") ArmBackupResponseCodeSilently(explicitAnswerQty, "response-code prompt audio missing");
                        cmd.Intent = "chain_noop";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                        cmd.Source = "chain_intermediate_prompt";
                        cmd.Notes = "Officer wants backup after danger return and gave quantity; asking response code.";
                        cmd.Quantity = 1;
                        return false;
                    }
                    Logger.Log("Chain answer received: danger_backup_yes_no affirmative; asking quantity/code.");
                    AskDangerBackupQuantityAndCode();
                    cmd.Intent = "chain_noop";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_intermediate_prompt";
                    cmd.Notes = "Officer wants backup after danger return; asking quantity and response code.";
                    cmd.Quantity = 1;
                    return false;
                }
            }
            else if (_pending == "danger_backup_quantity_code")
            {
                if (IsCode3Answer(raw) || IsCode2Answer(raw))
                {
                    bool code3 = IsCode3Answer(raw);
                    Clear();
                    cmd.Intent = code3 ? "request_local_code3" : "request_local_code2";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_response";
                    cmd.Notes = "Answered pending danger-return backup quantity/code prompt.";
                    // The fallback here is 1, because this prompt never armed a quantity.
                    cmd.Quantity = AnswerQuantityOr(cmd, heardQty, 1);
                    if (cmd.Quantity < 1) cmd.Quantity = 1;
                    Logger.Log("Chain answer received: danger_backup_quantity_code " + (code3 ? "code3" : "code2") + " quantity=" + cmd.Quantity);
                    return false;
                }

                // A quantity given on its own moves the chain to the code-only prompt. Clear drops
                // the old prompt first, and the quantity then reaches AskBackupResponseCode
                // through SetNextPromptQuantity.
                if (hasExplicitAnswerQty || ShouldUseAnswerQuantity(cmd, heardQty))
                {
                    int qty = hasExplicitAnswerQty ? explicitAnswerQty : heardQty;
                    Clear();
                    SetNextPromptQuantity(qty);
                    AskBackupResponseCode();
                    if (_pending != "backup_response_code") ArmBackupResponseCodeSilently(qty, "response-code prompt audio missing");
                    cmd.Intent = "chain_noop";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_intermediate_prompt";
                    cmd.Notes = "Officer gave quantity after danger return; asking response code.";
                    cmd.Quantity = 1;
                    return false;
                }
            }
            else if (_pending == "backup_response_code")
            {
                // Code 3 is tested first, so an answer matching both lists counts as Code 3. The
                // armed quantity is copied before Clear resets it to 1, and it becomes the
                // fallback when the answer gives no usable quantity.
                if (IsCode3Answer(text))
                {
                    int qty = _pendingQuantity;
                    Clear();
                    cmd.Intent = "request_local_code3";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_response";
                    cmd.Notes = "Answered pending backup response-code prompt: Code 3.";
                    cmd.Quantity = AnswerQuantityOr(cmd, heardQty, qty);
                    if (cmd.Quantity < 1) cmd.Quantity = 1;
                    Logger.Log("Chain answer received: backup_response_code code3 quantity=" + cmd.Quantity);
                    return false;
                }

                if (IsCode2Answer(text))
                {
                    int qty = _pendingQuantity;
                    Clear();
                    cmd.Intent = "request_local_code2";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_response";
                    cmd.Notes = "Answered pending backup response-code prompt: Code 2.";
                    cmd.Quantity = AnswerQuantityOr(cmd, heardQty, qty);
                    if (cmd.Quantity < 1) cmd.Quantity = 1;
                    Logger.Log("Chain answer received: backup_response_code code2 quantity=" + cmd.Quantity);
                    return false;
                }
            }
            else if (_pending == "multiple_ems")
            {
                // Any listed word accepts, including a bare "send" or "yes". The result is at
                // least 2 units, so an armed 2 with no quantity in the answer stays 2.
                if (ContainsAny(text, new[] { "ems", "ambulance", "ambulances", "medical", "medic", "send", "yes", "yeah", "affirm" }))
                {
                    int qty = _pendingQuantity;
                    Clear();
                    cmd.Intent = "request_ems_code3";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_response";
                    cmd.Notes = "Answered pending multiple EMS prompt.";
                    cmd.Quantity = AnswerQuantityOr(cmd, heardQty, qty);
                    if (cmd.Quantity < 2) cmd.Quantity = 2;
                    Logger.Log("Chain answer received: multiple_ems quantity=" + cmd.Quantity);
                    return false;
                }
            }
            else if (_pending == "multiple_fire")
            {
                // Mirrors the EMS branch with fire words, and the intent is always Code 3 fire.
                if (ContainsAny(text, new[] { "fire", "truck", "engine", "send", "yes", "yeah", "affirm" }))
                {
                    int qty = _pendingQuantity;
                    Clear();
                    cmd.Intent = "request_fire_code3";
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    cmd.Source = "chain_response";
                    cmd.Notes = "Answered pending multiple fire prompt.";
                    cmd.Quantity = AnswerQuantityOr(cmd, heardQty, qty);
                    if (cmd.Quantity < 2) cmd.Quantity = 2;
                    Logger.Log("Chain answer received: multiple_fire quantity=" + cmd.Quantity);
                    return false;
                }
            }


            // When no answer matched, cmd is left untouched and the prompt stays armed.
            return false;
        }

        /// <summary>
        /// The minimum is applied before the caps, so the caps win: with a minimum of 2 and a
        /// per-request maximum of 1, the result is 1.
        /// </summary>
        private static void NormalizePendingQuantity(int min)
        {
            if (_pendingQuantity < min) _pendingQuantity = min;
            if (_pendingQuantity > Settings.MultiUnitMaximumPerRequest) _pendingQuantity = Settings.MultiUnitMaximumPerRequest;
            if (_pendingQuantity > 3) _pendingQuantity = 3;
        }

        /// <summary>
        /// When audio is not required, the prompt goes ahead even without a mapping. Play then logs
        /// the missing key and nothing is heard.
        /// </summary>
        private static bool CanUseChainAudio(string key)
        {
            if (!Settings.ChainCommandsEnabled)
                return false;

            if (!Settings.ChainRequireAudio)
                return true;

            if (DispatchChainAudio.HasAudio(key))
                return true;

            Logger.Log("Chain prompt skipped because required audio is missing. key=" + key);
            return false;
        }

        /// <summary>
        /// Resets all four fields. A caller that needs the armed quantity must read it before
        /// calling this.
        /// </summary>
        public static void Clear()
        {
            _pending = "";
            _pendingUntilUtc = DateTime.MinValue;
            _pendingQuantity = 1;
            _nextPromptQuantity = 1;
        }

        /// <summary>
        /// The lists are tried in the order 1, 2, 3 and the first match wins, so "send one, several
        /// more" gives 1. Matching is by substring over the heard text, raw text and notes. Returns
        /// -1 when nothing matches, which callers treat as no explicit quantity.
        /// </summary>
        private static int ExtractExplicitUnitQuantity(DispatchCommand cmd)
        {
            string text = ((cmd == null ? "" : cmd.HeardText ?? "") + " " + (cmd == null ? "" : cmd.RawText ?? "") + " " + (cmd == null ? "" : cmd.Notes ?? "")).ToLowerInvariant();

            if (ContainsAny(text, new[] { "one more", "1 more", "one unit", "1 unit", "one car", "1 car", "one backup", "1 backup", "one additional", "1 additional", "send one", "send me one", "send over one", "need one", "request one", "single unit", "a unit", "another unit", "one patrol", "1 patrol" }))
                return 1;

            if (ContainsAny(text, new[] { "two more", "2 more", "two units", "2 units", "two unit", "2 unit", "two cars", "2 cars", "two backup", "2 backup", "two additional", "2 additional", "send two", "send me two", "send over two", "need two", "request two", "couple", "a couple" }))
                return 2;

            if (ContainsAny(text, new[] { "three more", "3 more", "three units", "3 units", "three unit", "3 unit", "three cars", "3 cars", "three backup", "3 backup", "three additional", "3 additional", "send three", "send me three", "send over three", "need three", "request three", "few", "a few", "several" }))
                return 3;

            return -1;
        }

        /// <summary>
        /// The order of preference is an explicit phrase first, then the extracted quantity, which
        /// is replaced by a scan of the 3 and 2 phrase lists when it is 1 or less. That value is
        /// kept only if ShouldUseAnswerQuantity confirms it, and otherwise the fallback is
        /// returned. For example, "two code three" has no explicit phrase, so with an extracted 1
        /// the scan finds "two code" and gives 2, which is accepted.
        /// </summary>
        private static int AnswerQuantityOr(DispatchCommand cmd, int extractedQuantity, int fallback)
        {
            int explicitQty = ExtractExplicitUnitQuantity(cmd);
            if (explicitQty >= 1)
                return explicitQty;

            int quantity = extractedQuantity;
            if (quantity <= 1)
            {
                string text = ((cmd == null ? "" : cmd.HeardText ?? "") + " " + (cmd == null ? "" : cmd.RawText ?? "") + " " + (cmd == null ? "" : cmd.Notes ?? "")).ToLowerInvariant();
                if (ContainsAny(text, new[] { "three code", "3 code", "three units", "3 units", "three cars", "3 cars", "three backup", "3 backup", "send three", "send me three", "need three", "request three", "few", "a few", "several" }))
                    quantity = 3;
                else if (ContainsAny(text, new[] { "two code", "2 code", "two units", "2 units", "two cars", "2 cars", "two backup", "2 backup", "send two", "send me two", "need two", "request two", "couple", "a couple" }))
                    quantity = 2;
            }

            if (ShouldUseAnswerQuantity(cmd, quantity))
                return quantity;
            return fallback;
        }

        /// <summary>
        /// A quantity of 1 or less never counts. A larger one counts only when the text also holds
        /// a plural phrase such as "two units" or "a few", so a bare number is not taken as a unit
        /// count.
        /// </summary>
        private static bool ShouldUseAnswerQuantity(DispatchCommand cmd, int qty)
        {
            if (qty <= 1)
                return false;

            string text = ((cmd == null ? "" : cmd.HeardText ?? "") + " " + (cmd == null ? "" : cmd.RawText ?? "") + " " + (cmd == null ? "" : cmd.Notes ?? "")).ToLowerInvariant();
            if (ContainsAny(text, new[] { "two units", "two unit", "2 units", "2 unit", "three units", "three unit", "3 units", "3 unit", "two cars", "2 cars", "three cars", "3 cars", "two backup", "2 backup", "three backup", "3 backup", "two ambulances", "2 ambulances", "three ambulances", "3 ambulances", "two ems", "2 ems", "three ems", "3 ems", "two fire", "2 fire", "three fire", "3 fire", "send me two", "send two", "need two", "request two", "send me three", "send three", "need three", "request three", "two code", "2 code", "three code", "3 code", "couple", "a couple", "few", "a few" }))
                return true;

            return false;
        }

        /// <summary>
        /// These are substring matches, so the intent name and any longer text containing a listed
        /// phrase also count.
        /// </summary>
        private static bool IsCode2Answer(string text)
        {
            return ContainsAny(text, new[] { "request_local_code2", "code 2", "code two", "code to", "code too", "code 20", "go 2", "go two", "co2", "normal response", "normal priority" });
        }

        private static bool IsCode3Answer(string text)
        {
            return ContainsAny(text, new[] { "request_local_code3", "code 3", "code three", "go 3", "go three", "co3", "urgent", "step it up", "emergency response", "lights and sirens" });
        }

        /// <summary>
        /// Any mention of backup, unit or units counts as yes. It is only consulted after a decline
        /// and a code answer have both been ruled out.
        /// </summary>
        private static bool IsAffirmativeChainAnswer(string text)
        {
            return ContainsAny(text, new[] { "yes", "yeah", "yep", "affirm", "affirmative", "send", "send it", "send them", "need backup", "need units", "get me backup", "get me units", "additional", "backup", "unit", "units" });
        }

        /// <summary>
        /// The phrases match anywhere in the text. A bare "no" goes through ContainsWholeWord, so
        /// words such as "know" or "now" are not taken as a decline.
        /// </summary>
        private static bool IsNegativeChainAnswer(string text)
        {
            if (ContainsAny(text, new[] { "negative", "cancel", "disregard", "never mind", "nevermind", "i'm good", "im good", "no thanks", "no thank you", "don't send", "do not send" }))
                return true;

            if (ContainsWholeWord(text, "no"))
                return true;

            return false;
        }

        private static bool ContainsWholeWord(string text, string word)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(word))
                return false;

            // Common punctuation becomes spaces and both ends are padded, so "No," or a leading
            // "no" still matches " no ". Other characters such as apostrophes are kept, so "no's"
            // does not match.
            string padded = " " + text.ToLowerInvariant()
                .Replace(".", " ")
                .Replace(",", " ")
                .Replace("?", " ")
                .Replace("!", " ")
                .Replace(";", " ")
                .Replace(":", " ") + " ";

            return padded.IndexOf(" " + word.ToLowerInvariant() + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Case-insensitive substring test. Blank needles are skipped, and blank text matches
        /// nothing.
        /// </summary>
        private static bool ContainsAny(string text, string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            for (int i = 0; i < needles.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(needles[i]) && text.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}
