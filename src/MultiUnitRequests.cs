/*
 * Turns a dispatch command that carries a quantity into repeated backup requests. It uses a single
 * DispatchActions.Execute call instead when multi-unit requests are disabled, the quantity is one
 * or less, or the intent is not on the repeatable list. The quantity is clamped, and then each
 * unit is requested in turn with a pause between requests. When the silent direct path is enabled
 * and available, each unit tries it first and falls back to the dispatch wrapper if it fails. The
 * method returns true if at least one request succeeded.
 */
using System;
using Rage;

namespace AIDispatch
{
    internal static class MultiUnitRequests
    {
        public static bool Execute(DispatchCommand cmd)
        {
            if (cmd == null)
            {
                return false;
            }

            // Registers the command with DispatchActions before either path runs, so the
            // single-unit path also sees it.
            DispatchActions.SetCurrentCommand(cmd);
            int quantity = cmd.Quantity;

            // Normal single-unit path is unchanged when multi-unit is disabled, invalid, or unknown.
            if (!Settings.MultiUnitRequestsEnabled || quantity <= 1 || !CanRepeat(cmd.Intent))
            {
                return DispatchActions.Execute(cmd.Intent);
            }

            // Clamps in three steps: to the configured maximum, to three, then up to one. For
            // example, 5 with a maximum of 4 becomes 4 and then 3, while a maximum of 0 gives 0,
            // which the last check raises to 1.
            if (quantity > Settings.MultiUnitMaximumPerRequest)
            {
                quantity = Settings.MultiUnitMaximumPerRequest;
            }
            if (quantity > 3)
            {
                quantity = 3;
            }
            if (quantity < 1)
            {
                quantity = 1;
            }

            bool silentMultipleAvailable = Settings.MultiUnitUsePrDirectApiWithoutDispatchAudio &&
                DispatchActions.CanExecutePrBackupSilently(cmd.Intent);

            // The custom acknowledgement plays once for the whole batch, not once per unit. If it
            // fails, the failure is logged and the requests still go ahead.
            if (silentMultipleAvailable && Settings.MultiUnitPlaySingleCustomAck)
            {
                try
                {
                    cmd.AcknowledgementPlayed = ScannerAudio.PlayForCommand(cmd);
                }
                catch (Exception ex)
                {
                    Logger.Log("Multi-unit single custom acknowledgement failed: " + ex.Message);
                }
            }

            bool anySuccess = false;
            int successCount = 0;
            Logger.Log("Multi-unit request started: intent=" + cmd.Intent + " quantity=" + quantity + " silentDirect=" + silentMultipleAvailable);

            for (int i = 0; i < quantity; i++)
            {
                bool success;
                if (silentMultipleAvailable)
                {
                    success = DispatchActions.TryExecutePrBackupSilently(cmd.Intent);
                    if (!success)
                    {
                        Logger.Log("Silent PR direct request failed for multi-unit item " + (i + 1) + "/" + quantity + "; falling back to dispatch wrapper.");
                        success = DispatchActions.Execute(cmd.Intent);
                    }
                }
                else
                {
                    success = DispatchActions.Execute(cmd.Intent);
                }

                if (success)
                {
                    anySuccess = true;
                    successCount++;
                }

                // Sleeps only between units, never after the last one. The delay has a floor of
                // 100 ms, so a setting of 0 still waits 100 ms.
                if (i < quantity - 1)
                {
                    try
                    {
                        GameFiber.Sleep(Math.Max(100, Settings.MultiUnitDelayMilliseconds));
                    }
                    catch
                    {
                    }
                }
            }

            Logger.Log("Multi-unit request completed: intent=" + cmd.Intent + " requested=" + quantity + " succeeded=" + successCount + " silentDirect=" + silentMultipleAvailable);

            try
            {
                // The notification shows the clamped quantity requested, not successCount, and any
                // failure to display it is ignored.
                Game.DisplayNotification("~b~AI Dispatch~s~~n~Requested ~y~" + quantity + "x~s~ " + cmd.Intent);
            }
            catch
            {
            }

            return anySuccess;
        }

        private static bool CanRepeat(string intent)
        {
            if (string.IsNullOrWhiteSpace(intent))
            {
                return false;
            }

            // Matching is case-insensitive. The code intents match by prefix, so any suffix is
            // accepted, while the last four must match exactly.
            string value = intent.ToLowerInvariant();
            if (value.StartsWith("request_local_code")) return true;
            if (value.StartsWith("request_state_code")) return true;
            if (value.StartsWith("request_female_code")) return true;
            if (value.StartsWith("request_state_female_code")) return true;
            if (value.StartsWith("request_k9_code")) return true;
            if (value.StartsWith("request_state_k9_code")) return true;
            if (value.StartsWith("request_traffic_stop_backup_code")) return true;
            if (value.StartsWith("request_traffic_stop_k9_code")) return true;
            if (value.StartsWith("request_ems_code")) return true;
            if (value.StartsWith("request_fire_code")) return true;
            if (value.StartsWith("request_swat_code")) return true;
            if (value.StartsWith("request_noose_code")) return true;
            if (value == "request_tow") return true;
            if (value == "request_prisoner_transport") return true;
            if (value == "request_coroner") return true;
            if (value == "request_animal_control") return true;
            return false;
        }
    }
}
