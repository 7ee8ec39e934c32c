/*
 * Turns a recognized voice intent string into game actions. Execute normalizes the intent and
 * switches to backup, information, traffic-control, status, pursuit, callout and audio-chain
 * handlers built on the Policing Redefined and LSPDFR APIs. Many handlers probe LSPDFR's Functions
 * class by reflection: they try a list of candidate method names and signatures in order and take
 * the first that works, so an absent method ends in a log line rather than an exception. Static
 * fields at the bottom hold shared state: the command stored by SetCurrentCommand for the
 * audio-chain handlers, the PIT cooldown timestamp and random source, and any LSPDFR pursuit
 * handle or fallback blip that EndVoicePursuit later tears down. Status changes funnel through
 * SetAvailableStatus, which updates the radio widget, LSPDFR availability and an on-screen
 * notification.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using PolicingRedefined.API;
using Rage;
using Rage.Native;
using Backup = PolicingRedefined.Backup;

namespace AIDispatch
{
    /// <summary>
    /// Every member is static, so the fields declared at the end of the class are shared by all
    /// callers for the life of the plugin, and each handler sees whatever state an earlier intent
    /// left behind.
    /// </summary>
    internal static class DispatchActions
    {
        /// <summary>
        /// Stores the current command so action helpers can use the original
        /// transcript/notes, e.g. cardinal direction.
        /// </summary>
        public static void SetCurrentCommand(DispatchCommand cmd)
        {
            // The audio-chain intents in Execute pass this field to their handlers instead of
            // taking a command parameter. It should therefore be set before Execute runs for such
            // an intent; otherwise the handler receives the previous command, or null if none was
            // ever stored.
            _currentCommand = cmd;
        }

        /// <summary>
        /// Optional diagnostic: logs public LSPDFR Functions and Policing Redefined
        /// methods whose names look pursuit/traffic-stop related. This does not call
        /// or click anything. It only helps find documented integration points.
        /// </summary>
        public static void DumpPublicApiMethodsIfEnabled()
        {
            // The flag makes the dump a one-shot per session. A second call returns at once even
            // if the first dump threw part-way.
            if (_dumpedApiMethods)
            {
                return;
            }

            // The setting is checked before the flag is set. If the dump is disabled, the flag
            // stays false, so a later call made after the setting is turned on can still run the
            // dump once.
            if (!Settings.PursuitDumpPublicApiMethods)
            {
                return;
            }

            // The flag is set before the try block, so a dump that throws is not retried on the
            // next call.
            _dumpedApiMethods = true;

            try
            {
                DumpMethodsForType(typeof(LSPD_First_Response.Mod.API.Functions), "LSPDFR.Functions");

                // Type.GetType with an assembly-qualified name returns null instead of throwing
                // when the assembly or type cannot be found. That is why the null branch below
                // only logs.
                Type prHelper = Type.GetType("PolicingRedefined.Engine.Utility.Helpers.PursuitHelper, PolicingRedefined");
                if (prHelper != null)
                {
                    DumpMethodsForType(prHelper, "PR.PursuitHelper");
                }
                else
                {
                    Logger.Log("Public API dump: PR PursuitHelper type not found.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Public API dump failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs every public static or instance method of the given type whose name contains one of
        /// the keywords, as a readable signature. The count is logged afterwards. Any reflection
        /// failure is caught here, so one type's failure does not stop the caller from dumping the
        /// next type.
        /// </summary>
        private static void DumpMethodsForType(Type t, string label)
        {
            try
            {
                // Matching is by substring, so short keywords catch more than pursuit methods. For
                // example, "End" also matches any name that merely contains "end", such as one
                // containing "Append".
                string[] keywords = new string[] { "Pursuit", "Chase", "End", "Stop", "Abort", "CallOff", "Pullover", "TrafficStop" };
                var methods = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                int count = 0;

                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    bool match = false;
                    for (int k = 0; k < keywords.Length; k++)
                    {
                        // The search is case-insensitive, and it stops at the first keyword hit,
                        // so a name matching several keywords is logged only once.
                        if (m.Name.IndexOf(keywords[k], StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            match = true;
                            break;
                        }
                    }

                    if (match)
                    {
                        var parameters = m.GetParameters();
                        // The signature uses Type.Name, so namespaces are dropped and generic
                        // types show with their arity suffix, for example a List of something
                        // appears as List`1.
                        string sig = m.ReturnType.Name + " " + m.Name + "(";
                        for (int p = 0; p < parameters.Length; p++)
                        {
                            if (p > 0) sig += ", ";
                            sig += parameters[p].ParameterType.Name + " " + parameters[p].Name;
                        }
                        sig += ")";
                        Logger.Log("Public API dump: " + label + "." + sig);
                        count++;
                    }
                }

                // The total is logged even when it is zero, so an empty result is visible in the
                // log rather than silent.
                Logger.Log("Public API dump: " + label + " matched methods=" + count);
            }
            catch (Exception ex)
            {
                Logger.Log("Public API dump failed for " + label + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when an action was dispatched and false for clarify, unknown, unmapped
        /// intents or any exception. Most backup cases return true as soon as the API call returns,
        /// so true means the request was issued, not that a unit responded. Handlers such as the
        /// PIT, ped check, traffic-stop backup and callout intents return their own result instead.
        /// </summary>
        public static bool Execute(string intent)
        {
            // A null or blank intent is turned into "unknown", which reaches the unknown case
            // below and returns false without logging a missing mapping.
            if (string.IsNullOrWhiteSpace(intent))
            {
                intent = "unknown";
            }

            // Normalization lets input such as " Request_Local_Code1 " match the lowercase case
            // labels. The normalized form is also what gets logged and what is passed on to
            // HandleSuspectUpdate.
            intent = intent.Trim().ToLowerInvariant();

            Logger.Log("Executing intent: " + intent);

            try
            {
                // Any exception thrown by a case is caught by the catch at the end of this method.
                // There it is logged with its stack, shown as a red notification naming the
                // intent, and turned into a false result.
                switch (intent)
                {
                    // --- Information / dispatch checks ---
                    case "run_nearest_ped":
                        return RunPedCheck();

                    case "run_nearest_vehicle":
                        InfoDispatchAPI.RunNearestVehicleThroughDispatch(true);
                        return true;

                    case "run_plate":
                        InfoDispatchAPI.RunNearestVehiclePlateThroughDispatch();
                        return true;

                    case "run_vin":
                        InfoDispatchAPI.RunNearestVehicleVINThroughDispatch();
                        return true;

                    // --- Main backup requests ---
                    case "request_local_code1":
                        BackupDispatchAPI.RequestCode1Backup();
                        return true;

                    case "request_local_code2":
                        BackupDispatchAPI.RequestCode2Backup();
                        return true;

                    case "request_local_code3":
                        BackupDispatchAPI.RequestCode3Backup();
                        return true;

                    case "request_state_code1":
                        BackupDispatchAPI.RequestStateCode1Backup();
                        return true;

                    case "request_state_code2":
                        BackupDispatchAPI.RequestStateCode2Backup();
                        return true;

                    case "request_state_code3":
                        BackupDispatchAPI.RequestStateCode3Backup();
                        return true;

                    case "request_k9_code1":
                        BackupDispatchAPI.RequestK9Code1Backup();
                        return true;

                    case "request_k9_code2":
                        BackupDispatchAPI.RequestK9Code2Backup();
                        return true;

                    case "request_k9_code3":
                        BackupDispatchAPI.RequestK9Code3Backup();
                        return true;

                    case "request_ems_code1":
                        BackupDispatchAPI.RequestEMSCode1Backup();
                        return true;

                    case "request_ems_code2":
                        BackupDispatchAPI.RequestEMSCode2Backup();
                        return true;

                    case "request_ems_code3":
                        BackupDispatchAPI.RequestEMSCode3Backup();
                        return true;

                    case "request_fire_code1":
                        BackupDispatchAPI.RequestFireCode1Backup();
                        return true;

                    case "request_fire_code2":
                        BackupDispatchAPI.RequestFireCode2Backup();
                        return true;

                    case "request_fire_code3":
                        BackupDispatchAPI.RequestFireCode3Backup();
                        return true;

                    case "request_swat_code1":
                        BackupDispatchAPI.RequestSWATCode1Backup();
                        return true;

                    case "request_swat_code2":
                        BackupDispatchAPI.RequestSWATCode2Backup();
                        return true;

                    case "request_swat_code3":
                        BackupDispatchAPI.RequestSWATCode3Backup();
                        return true;

                    case "request_noose_code1":
                        BackupDispatchAPI.RequestNOOSECode1Backup();
                        return true;

                    case "request_noose_code2":
                        BackupDispatchAPI.RequestNOOSECode2Backup();
                        return true;

                    case "request_noose_code3":
                        BackupDispatchAPI.RequestNOOSECode3Backup();
                        return true;

                    case "request_prisoner_transport":
                        BackupDispatchAPI.RequestPoliceTransportBackup();
                        return true;

                    case "request_tow":
                        BackupDispatchAPI.RequestTowServiceBackup();
                        return true;

                    case "request_coroner":
                        BackupDispatchAPI.RequestCoronerBackup();
                        return true;

                    case "request_animal_control":
                        BackupDispatchAPI.RequestAnimalControlBackup();
                        return true;

                    case "request_panic_backup":
                        BackupDispatchAPI.RequestPanicBackup();
                        return true;

                    case "request_group_backup":
                        BackupDispatchAPI.RequestGroupBackup();
                        return true;

                    case "request_officer_down":
                        BackupDispatchAPI.RequestOfficerDownBackup();
                        return true;

                    case "request_pursuit_backup":
                        // The pursuit status is started before the backup call. If the request
                        // throws, the radio UI is still in pursuit mode even though Execute
                        // returns false.
                        DispatchRadioUi.StartPursuitStatus();
                        BackupDispatchAPI.RequestPursuitBackup();
                        return true;

                    case "request_spike_strips":
                        BackupDispatchAPI.RequestSpikeStripsBackup();
                        return true;

                    case "request_air_pursuit":
                        BackupDispatchAPI.RequestAirPursuitBackup();
                        return true;

                    case "request_noose_air_pursuit":
                        BackupDispatchAPI.RequestNooseAirPursuitBackup();
                        return true;

                    case "request_pit":
                    case "request_pit_maneuver":
                        // Both spellings share the PIT authorization logic. The result reflects
                        // HandlePitRequest, which returns true even for a denied or cooled-down
                        // request.
                        return HandlePitRequest();

                    case "request_female_code1":
                        BackupDispatchAPI.RequestFemaleCode1Backup();
                        return true;

                    case "request_female_code2":
                        BackupDispatchAPI.RequestFemaleCode2Backup();
                        return true;

                    case "request_female_code3":
                        BackupDispatchAPI.RequestFemaleCode3Backup();
                        return true;

                    case "request_state_female_code1":
                        BackupDispatchAPI.RequestStateFemaleCode1Backup();
                        return true;

                    case "request_state_female_code2":
                        BackupDispatchAPI.RequestStateFemaleCode2Backup();
                        return true;

                    case "request_state_female_code3":
                        BackupDispatchAPI.RequestStateFemaleCode3Backup();
                        return true;

                    case "request_state_k9_code1":
                        BackupDispatchAPI.RequestStateK9Code1Backup();
                        return true;

                    case "request_state_k9_code2":
                        BackupDispatchAPI.RequestStateK9Code2Backup();
                        return true;

                    case "request_state_k9_code3":
                        BackupDispatchAPI.RequestStateK9Code3Backup();
                        return true;

                    case "request_traffic_stop_backup_code1":
                        // Unlike the plain backup cases, traffic-stop backup returns the API's own
                        // bool, so a refused request yields false. Local units get codes 1 to 3,
                        // while K9 only has codes 2 and 3 here.
                        return RequestTrafficStopBackup(EBackupUnit.Local, Backup.Entities.EBackupResponseCode.Code1);

                    case "request_traffic_stop_backup_code2":
                        return RequestTrafficStopBackup(EBackupUnit.Local, Backup.Entities.EBackupResponseCode.Code2);

                    case "request_traffic_stop_backup_code3":
                        return RequestTrafficStopBackup(EBackupUnit.Local, Backup.Entities.EBackupResponseCode.Code3);

                    case "request_traffic_stop_k9_code2":
                        return RequestTrafficStopBackup(EBackupUnit.K9, Backup.Entities.EBackupResponseCode.Code2);

                    case "request_traffic_stop_k9_code3":
                        return RequestTrafficStopBackup(EBackupUnit.K9, Backup.Entities.EBackupResponseCode.Code3);

                    case "traffic_control_stop":
                        TrafficControlAPI.Stop();
                        return true;

                    case "traffic_control_slow":
                        TrafficControlAPI.Slow();
                        return true;

                    case "traffic_control_clear":
                        TrafficControlAPI.Clear();
                        return true;

                    case "dismiss_backup":
                        BackupDispatchAPI.DismissAllBackupUnits();
                        return true;

                    case "end_pursuit":
                    case "cancel_pursuit":
                    case "terminate_pursuit":
                    case "pursuit_ended":
                        // Four phrasings end the voice pursuit. EndVoicePursuit returns true even
                        // when no LSPDFR pursuit was actually ended.
                        return EndVoicePursuit();

                    // --- Audio chain actions ---
                    case "traffic_stop_code4":
                        // The audio-chain handlers receive the stored command rather than the
                        // intent string, so they can read the transcript and notes, for example a
                        // direction spoken by the officer.
                        return TrafficStopAudio.HandleTrafficStopCode4(_currentCommand);

                    case "traffic_stop_location":
                        return TrafficStopAudio.HandleTrafficStop(_currentCommand);

                    case "traffic_stop_vehicle_description":
                        return TrafficStopAudio.HandleVehicleDescription(_currentCommand);

                    case "traffic_stop_vehicle_description_unknown":
                        return TrafficStopAudio.HandleVehicleDescriptionUnknown(_currentCommand);

                    case "pursuit_location_update":
                        return PursuitLocationAudio.HandleLocationUpdate(_currentCommand, false);

                    case "pursuit_lost_visual":
                    case "lost_visual":
                        // Both lost-visual phrasings pass true; only the plain location update
                        // passes false. pursuit_lost_visual_location below takes the same path
                        // with true.
                        return PursuitLocationAudio.HandleLocationUpdate(_currentCommand, true);

                    case "pursuit_lost_visual_location":
                        return PursuitLocationAudio.HandleLocationUpdate(_currentCommand, true);

                    case "pursuit_vehicle_description":
                        return PursuitLocationAudio.HandleVehicleDescription(_currentCommand);

                    case "pursuit_lost_visual_location_unknown":
                        return PursuitLocationAudio.HandleLostVisualLocationUnknown(_currentCommand);

                    case "pursuit_vehicle_description_unknown":
                        return PursuitLocationAudio.HandleVehicleDescriptionUnknown(_currentCommand);

                    case "pursuit_visual_reacquired":
                        return PursuitLocationAudio.HandleVisualReacquired(_currentCommand);

                    case "pursuit_update_high_speed":
                    case "pursuit_update_1050_vehicle":
                    case "pursuit_update_fixed_object":
                    case "pursuit_update_crashed":
                    case "pursuit_update_disabled":
                    case "pursuit_update_bailing":
                    case "pursuit_update_on_foot":
                    case "pursuit_update_reentered_vehicle":
                    case "pursuit_update_wrong_way":
                    case "pursuit_update_sidewalk":
                    case "pursuit_update_ramming":
                    case "pursuit_update_vehicle_weapon":
                    case "pursuit_update_pedestrian_struck":
                        // All thirteen suspect-update intents go to one handler, which gets the
                        // normalized intent so it can tell which update was spoken.
                        return PursuitLocationAudio.HandleSuspectUpdate(_currentCommand, intent);

                    case "initiate_felony_stop":
                        BackupDispatchAPI.InitiateFelonyStop();
                        return true;

                    // --- Unit availability / status actions ---
                    case "status_available":
                    case "status_10_8":
                        // Going 10-8 clears pursuit mode and any pending traffic-stop follow-up
                        // before the status change. The follow-up clear is wrapped, so a failure
                        // there does not block the status update.
                        DispatchRadioUi.EndPursuitStatus();
                        try { TrafficStopAudio.ClearPendingFollowup(); } catch { }
                        SetAvailableStatus(true, "10-8 / Available", "~g~10-8 / Available~s~~n~Available for calls.");
                        return true;

                    case "status_clear":
                    case "code_four":
                        DispatchRadioUi.EndPursuitStatus();
                        try { TrafficStopAudio.ClearPendingFollowup(); } catch { }
                        SetAvailableStatus(true, "Code 4 / Clear", "~g~Code 4~s~~n~Clear and available for calls.");
                        // Code 4 differs from 10-8 only in also dismissing all backup units. That
                        // call is wrapped so a failure still returns true.
                        try { BackupDispatchAPI.DismissAllBackupUnits(); } catch { }
                        return true;

                    case "status_responding":
                    case "status_enroute_call":
                        // A status_responding command may already have been rewritten to
                        // accept_callout by ApplyCalloutPendingContext, in which case it never
                        // reaches this case.
                        SetAvailableStatus(false, "Responding / En Route", "~b~Responding~s~~n~Marked en route and unavailable for new calls.");
                        return true;

                    case "status_on_scene":
                    case "status_arrived":
                        SetAvailableStatus(false, "On Scene", "~b~On Scene~s~~n~Marked on scene and unavailable for calls.");
                        return true;

                    case "status_traffic_stop":
                        SetAvailableStatus(false, "Traffic Stop", "~b~Traffic Stop~s~~n~Marked out on a traffic stop and unavailable for calls.");
                        return true;

                    case "status_transporting":
                        SetAvailableStatus(false, "Transporting", "~b~Transporting~s~~n~Marked unavailable while transporting.");
                        return true;

                    case "status_at_station":
                        SetAvailableStatus(false, "At Station", "~b~At Station~s~~n~Marked unavailable at station.");
                        return true;

                    case "status_at_hospital":
                        SetAvailableStatus(false, "At Hospital", "~b~At Hospital~s~~n~Marked unavailable at hospital.");
                        return true;

                    case "status_busy":
                    case "status_unavailable":
                        SetAvailableStatus(false, "Busy / Unavailable", "~y~Busy / Unavailable~s~~n~Marked unavailable for calls.");
                        return true;

                    case "status_code6":
                    case "status_investigating":
                        SetAvailableStatus(false, "Code 6 / Investigating", "~y~Code 6~s~~n~Investigating on scene. Unavailable for calls.");
                        return true;

                    case "status_enroute_station":
                        SetAvailableStatus(false, "En Route to Station", "~b~En Route~s~~n~GPS set to nearest police station.");
                        // The status is set before the route. SetRouteToNearest catches its own
                        // failures and reports them by notification, so this case returns true
                        // either way.
                        SetRouteToNearest(LocationType.PoliceStation);
                        return true;

                    case "status_enroute_hospital":
                        SetAvailableStatus(false, "En Route to Hospital", "~b~En Route~s~~n~GPS set to nearest hospital.");
                        SetRouteToNearest(LocationType.Hospital);
                        return true;

                    case "status_enroute_jail":
                        SetAvailableStatus(false, "En Route to Jail", "~b~En Route~s~~n~GPS set to nearest jail / station drop-off.");
                        SetRouteToNearest(LocationType.Jail);
                        return true;

                    case "status_enroute_court":
                        SetAvailableStatus(false, "En Route to Court", "~b~En Route~s~~n~GPS set to nearest courthouse.");
                        SetRouteToNearest(LocationType.Court);
                        return true;

                    case "status_enroute_gas":
                        // The gas-station route only notifies and sets a waypoint. The unit's
                        // availability status is left unchanged.
                        Game.DisplayNotification("~b~AI Dispatch~s~~n~GPS set to nearest gas station.");
                        SetRouteToNearest(LocationType.GasStation);
                        return true;

                    case "status_enroute_impound":
                        SetAvailableStatus(false, "En Route to Impound", "~b~En Route~s~~n~GPS set to impound / tow yard.");
                        SetRouteToNearest(LocationType.Impound);
                        return true;

                    case "status_one95_custody":
                    case "one_95_in_custody":
                        // Custody keeps the unit unavailable until a later 10-8 intent. Backup is
                        // dismissed in a wrapped call so a failure does not change the result.
                        SetAvailableStatus(false, "One 95 In Custody", "~g~Clear on scene~s~~n~One 95 in custody. Unavailable for calls until you mark 10-8.");
                        try { BackupDispatchAPI.DismissAllBackupUnits(); } catch { }
                        return true;

                    case "status_code5":
                    case "status_felony_stop":
                        SetAvailableStatus(false, "Code 5 / Felony Stop", "~r~Code 5~s~~n~Felony stop status. Unavailable for calls.");
                        // The felony-stop API call runs after the status change, and its failure
                        // is swallowed, so the status still shows Code 5.
                        try { BackupDispatchAPI.InitiateFelonyStop(); } catch { }
                        return true;

                    case "start_pursuit":
                    case "status_subject_fleeing":
                        DispatchRadioUi.StartPursuitStatus();
                        // The pursuit radio mode is entered whatever the setting says. Backup is
                        // requested only when PursuitRequestBackupAfterStart is on, and a failed
                        // request is ignored.
                        if (Settings.PursuitRequestBackupAfterStart)
                        {
                            try { BackupDispatchAPI.RequestPursuitBackup(); } catch { }
                        }
                        Game.DisplayNotification("~b~AI Dispatch~s~~n~Pursuit radio mode active. Use PR/LSPDFR manually to target the suspect if needed.");
                        return true;

                    // --- Conversation helpers ---
                    case "ask_backup_response_code":
                        DispatchChainState.AskBackupResponseCode();
                        return true;

                    case "chain_prompt_multi_ems":
                        DispatchChainState.AskMultipleEms();
                        return true;

                    case "chain_prompt_multi_fire":
                        DispatchChainState.AskMultipleFire();
                        return true;

                    case "clear_callout":
                    case "end_callout":
                    case "callout_code4":
                        return ClearActiveCalloutByVoice();

                    case "accept_callout":
                        return AcceptPendingCalloutByVoice();

                    case "decline_callout":
                        return DeclinePendingCalloutByVoice();

                    case "thank_you":
                        Game.DisplayNotification("~b~Dispatch~s~~n~10-4. No problem.");
                        return true;

                    case "chain_noop":
                        // Returning true lets a conversation step that needs no game action count
                        // as handled.
                        return true;

                    case "clarify":
                    case "unknown":
                        // These intents return false without the "No action mapped" log line, so
                        // the caller can treat them as not executed.
                        return false;

                    default:
                        Logger.Log("No action mapped for intent: " + intent);
                        return false;
                }
            }
            catch (Exception ex)
            {
                // The full exception, including the stack, is logged here; the notification only
                // names the intent.
                Logger.Log("Action failed for intent " + intent + ": " + ex);
                Game.DisplayNotification("~r~AI Dispatch action failed~s~~n~" + intent);
                return false;
            }
        }
        /// <summary>
        /// Grants or denies a PIT maneuver without sending anything to Policing Redefined. It makes
        /// sure a pursuit state exists, applies a cooldown, then authorizes either by elapsed
        /// pursuit time or by a random draw, and records the decision with the radio UI. It returns
        /// true for denials and cooldown hits as well, and false only when an exception escapes.
        /// </summary>
        private static bool HandlePitRequest()
        {
            try
            {
                // PIT is pursuit-only and uses AIDispatch's known simulated pursuit time.
                // This avoids sending a separate PIT callout to Policing Redefined, which
                // can respond with an undesirable PR PIT backup menu/option.
                if (!DispatchRadioUi.IsPursuitActive)
                {
                    Logger.Log("PIT request: no active AIDispatch pursuit state, starting pursuit state now for authorization logic.");
                    // Starting the pursuit state here gives the elapsed-time check below a pursuit
                    // to measure, so a PIT request with no prior pursuit is still answered.
                    DispatchRadioUi.StartPursuitStatus();
                }

                // The cooldown is skipped for the very first request, while the timestamp is still
                // MinValue, and whenever the setting is zero or negative. Example: with a cooldown
                // of 10 and the last accepted request 4.2 s ago, 4.2 < 10, so the request is
                // ignored. The timestamp is not updated in that case, so the window keeps running
                // from the accepted request.
                if (_lastPitRequestUtc != DateTime.MinValue && Settings.PitRequestCooldownSeconds > 0)
                {
                    double cooldownElapsed = (DateTime.UtcNow - _lastPitRequestUtc).TotalSeconds;
                    if (cooldownElapsed < Settings.PitRequestCooldownSeconds)
                    {
                        Logger.Log("PIT request ignored due to cooldown. seconds=" + cooldownElapsed.ToString("0.0"));
                        Game.DisplayNotification("~b~AI Dispatch~s~~n~PIT request already received. Stand by.");
                        DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
                        return true;
                    }
                }

                // The timestamp is recorded before the decision, so a denied request starts the
                // cooldown just like an authorized one.
                _lastPitRequestUtc = DateTime.UtcNow;

                double pursuitElapsed = DispatchRadioUi.PursuitElapsedSeconds();
                bool authorized = false;
                string reason = "";

                // Example: with the threshold set to 60 and the pursuit running for 75 s, 75 >= 60
                // gives automatic authorization and no random draw is made.
                if (pursuitElapsed >= Settings.PitAuthorizedAfterSeconds)
                {
                    authorized = true;
                    reason = "automatic after threshold";
                }
                else
                {
                    // The chance accepts either a fraction or a percentage. For example, 25
                    // becomes 0.25, 0.3 stays 0.3, and exactly 1.0 counts as a fraction meaning
                    // certain. The clamps then bound the result to 0..1, so -5 becomes 0, and 250
                    // becomes 2.5 and then 1.0.
                    double chance = Settings.PitEarlyAuthorizationChance;
                    if (chance > 1.0)
                    {
                        chance = chance / 100.0;
                    }
                    if (chance < 0.0) chance = 0.0;
                    if (chance > 1.0) chance = 1.0;

                    // NextDouble returns a value in [0, 1), so a chance of 0 never authorizes and
                    // a chance of 1 always does.
                    authorized = _pitRandom.NextDouble() < chance;
                    reason = "early window chance=" + chance.ToString("0.00") + " elapsed=" + pursuitElapsed.ToString("0.0");
                }

                DispatchRadioUi.SetPitAuthorized(authorized);

                Logger.Log("PIT request result authorized=" + authorized + " elapsedSeconds=" + pursuitElapsed.ToString("0.0") + " reason=" + reason);

                if (authorized)
                {
                    Game.DisplayNotification("~b~AI Dispatch~s~~n~PIT maneuver ~g~AUTHORIZED~s~.");
                }
                else
                {
                    // The elapsed time is truncated before subtracting. Example: threshold 60 and
                    // elapsed 42.7 give 60 - 42 = 18 seconds. Math.Max stops the value going
                    // negative, and a result of 0 drops the reassess line from the notification.
                    int remaining = Math.Max(0, Settings.PitAuthorizedAfterSeconds - (int)pursuitElapsed);
                    Game.DisplayNotification("~b~AI Dispatch~s~~n~PIT maneuver ~r~UNAUTHORIZED~s~. Continue pursuit." + (remaining > 0 ? "~n~Reassess in about " + remaining + " seconds." : ""));
                }

                // The dispatch reply animation plays for both outcomes, after the notification.
                DispatchRadioUi.ShowDispatchReply(Settings.RadioWaveReplyMilliseconds);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandlePitRequest failed: " + ex);
                return false;
            }
        }


        /// <summary>
        /// Marks a pursuit target by voice. With PR hotkey mode on, it only sends PR's targeting
        /// key and returns true without confirming anything. Otherwise it picks a vehicle,
        /// preferring LSPDFR's pullover target over a world scan, requires a living driver, then
        /// tries a PR pursuit, an LSPDFR pursuit and finally a map blip, stopping at the first that
        /// succeeds.
        /// </summary>
        private static bool StartVoicePursuitTarget()
        {
            try
            {
                if (!Settings.VoicePursuitEnabled)
                {
                    Logger.Log("Voice pursuit start disabled in ini.");
                    return false;
                }

                // Keep the radio/status bump even when the actual target is handed off to PR.
                DispatchRadioUi.StartPursuitStatus();

                // The hotkey branch returns right away, so no target lookup, driver check or
                // pursuit creation happens on that path.
                if (Settings.PursuitUsePrHotkey)
                {
                    // Voice bridge mode: do not auto-target/create an LSPDFR pursuit.
                    // Simulate the normal PR targeting key instead, so the user still has
                    // to aim at the vehicle before PR begins the pursuit.
                    Logger.Log("Voice pursuit: triggering PR start pursuit hotkey modifier=" + Settings.PursuitPrHotkeyModifier + " key=" + Settings.PursuitPrHotkey + " holdMs=" + Settings.PursuitPrHotkeyHoldMilliseconds);
                    Game.DisplayNotification("~b~AI Dispatch~s~~n~Triggering PR pursuit target hotkey. Aim at the suspect vehicle like you would manually.");
                    NativeKey.SendKeyCombination(Settings.PursuitPrHotkeyModifier, Settings.PursuitPrHotkey, Settings.PursuitPrHotkeyHoldMilliseconds);
                    return true;
                }

                // The world scan below is used only when a pullover target is not required and
                // world fallback is allowed. With either setting the other way, a missing pullover
                // target ends in the "no target" result.
                Vehicle target = FindLspdfrPulloverVehicleTarget();

                if (target != null && target.Exists())
                {
                    Logger.Log("Voice pursuit: using LSPDFR/traffic-stop pullover vehicle target handle=" + target.Handle + " model=" + target.Model.Name);
                }
                else
                {
                    Logger.Log("Voice pursuit: no LSPDFR/traffic-stop pullover target found.");
                    if (!Settings.PursuitRequirePulloverTarget && Settings.PursuitAllowWorldFallback)
                    {
                        target = FindBestPursuitVehicleTarget();
                    }
                }

                if (target == null || !target.Exists())
                {
                    Logger.Log("Voice pursuit: no valid pullover pursuit target found.");
                    Game.DisplayNotification("~y~AI Dispatch~s~~n~No pursuit target found. Use PR targeting manually or enable PR hotkey integration.");
                    return false;
                }

                Ped suspect = null;
                try { suspect = target.Driver; } catch { }

                if (suspect == null || !suspect.Exists())
                {
                    Logger.Log("Voice pursuit: selected vehicle has no valid driver.");
                    Game.DisplayNotification("~y~AI Dispatch~s~~n~Selected vehicle has no valid driver for pursuit.");
                    return false;
                }

                // The three start methods are tried in a fixed order, each only if the previous
                // one failed. Only the LSPDFR and blip paths leave state in the class fields for
                // EndVoicePursuit to clean up.
                bool started = TryStartPrPursuit(suspect);
                if (!started)
                {
                    started = TryStartLspdfrPursuit(suspect);
                }

                if (!started && Settings.PursuitCreateFallbackBlip)
                {
                    started = TryCreateFallbackVehicleBlip(target);
                }

                if (started)
                {
                    // Rage reports speed in metres per second; multiplying by 2.2369363 converts
                    // it to miles per hour for the log line.
                    Logger.Log("Voice pursuit: target marked/started handle=" + target.Handle + " driver=" + suspect.Handle + " speedMph=" + (target.Speed * 2.2369363f).ToString("0.0"));
                    Game.DisplayNotification("~r~AI Dispatch~s~~n~Pursuit target marked.");
                    return true;
                }

                Logger.Log("Voice pursuit: all start/blip methods failed.");
                Game.DisplayNotification("~r~AI Dispatch~s~~n~Could not mark pursuit target.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("StartVoicePursuitTarget failed: " + ex);
                Game.DisplayNotification("~r~AI Dispatch~s~~n~Pursuit target failed.");
                return false;
            }
        }

        /// <summary>
        /// Asks LSPDFR for the current traffic-stop vehicle by trying many candidate Functions
        /// names. Parameterless versions are tried first, then one-argument versions with the
        /// Player object and then the player's Ped. The first result that IsUsablePursuitVehicle
        /// accepts wins; names that do not exist on the loaded build return null from
        /// TryCallTrafficStopMethod and are simply passed over.
        /// </summary>
        private static Vehicle FindLspdfrPulloverVehicleTarget()
        {
            try
            {
                // Different LSPDFR builds expose different methods. These calls are
                // deliberately defensive; unavailable methods are skipped.
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                string[] methodNames = new string[]
                {
                    "GetPulloverSuspectVehicle",
                    "GetCurrentPulloverVehicle",
                    "GetActivePulloverVehicle",
                    "GetPlayerPulloverVehicle",
                    "GetPulloverVehicle",
                    "GetTrafficStopVehicle",
                    "GetCurrentTrafficStopVehicle",
                    "GetPulloverSuspect",
                    "GetCurrentPulloverSuspect",
                    "GetTrafficStopSuspect",
                    "GetActivePullover",
                    "GetCurrentPullover",
                    "GetPlayerPullover",
                    "GetCurrentTrafficStop",
                    "GetActiveTrafficStop"
                };

                for (int i = 0; i < methodNames.Length; i++)
                {
                    Vehicle v = TryCallTrafficStopMethod(functionsType, methodNames[i], null);
                    if (IsUsablePursuitVehicle(v))
                    {
                        Logger.Log("Pullover target: found using Functions." + methodNames[i] + " handle=" + v.Handle);
                        return v;
                    }
                }

                // For each name in the list below, the Player object is tried before the
                // Character, so an overload taking Player wins over one taking Ped.
                object[] args = new object[]
                {
                    Game.LocalPlayer,
                    Game.LocalPlayer.Character
                };

                string[] argMethodNames = new string[]
                {
                    "GetPulloverSuspectVehicle",
                    "GetCurrentPulloverVehicle",
                    "GetPulloverVehicle",
                    "GetTrafficStopVehicle",
                    "GetPulloverSuspect",
                    "GetTrafficStopSuspect",
                    "GetActivePullover",
                    "GetCurrentTrafficStop"
                };

                for (int i = 0; i < argMethodNames.Length; i++)
                {
                    for (int a = 0; a < args.Length; a++)
                    {
                        Vehicle v = TryCallTrafficStopMethod(functionsType, argMethodNames[i], args[a]);
                        if (IsUsablePursuitVehicle(v))
                        {
                            Logger.Log("Pullover target: found using Functions." + argMethodNames[i] + "(arg) handle=" + v.Handle);
                            return v;
                        }
                    }
                }

                Logger.Log("Pullover target: no exposed LSPDFR pullover vehicle API returned a usable vehicle.");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Log("FindLspdfrPulloverVehicleTarget failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Scans every public static overload with exactly the given name. With arg null, only
        /// zero-parameter overloads are invoked; otherwise only single-parameter overloads whose
        /// type accepts the argument. The result goes through ExtractVehicleFromObject, so methods
        /// returning a Ped or a wrapper object still yield a vehicle. The catch sits outside the
        /// loop, so one throwing overload ends the scan of all remaining overloads and returns
        /// null.
        /// </summary>
        private static Vehicle TryCallTrafficStopMethod(Type functionsType, string name, object arg)
        {
            try
            {
                var methods = functionsType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    if (!string.Equals(m.Name, name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var pars = m.GetParameters();
                    object result = null;

                    if (arg == null)
                    {
                        if (pars.Length != 0)
                        {
                            continue;
                        }
                        result = m.Invoke(null, null);
                    }
                    else
                    {
                        // IsAssignableFrom checks the runtime type of the argument. A Ped
                        // parameter therefore accepts the Character argument but skips the Player
                        // argument, and vice versa.
                        if (pars.Length != 1 || !pars[0].ParameterType.IsAssignableFrom(arg.GetType()))
                        {
                            continue;
                        }
                        result = m.Invoke(null, new object[] { arg });
                    }

                    // The vehicle is checked here and again by the caller. That way an overload
                    // that returns an unusable vehicle lets the next overload with the same name
                    // be tried.
                    Vehicle v = ExtractVehicleFromObject(result, 0);
                    if (IsUsablePursuitVehicle(v))
                    {
                        return v;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Pullover target method " + name + " failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Digs a Vehicle out of an API result. A Vehicle is returned as is. A Ped yields its
        /// current vehicle or, failing that, the vehicle found by the native lookup. Any other
        /// object is searched through public properties, then public fields, with the listed names,
        /// recursing with depth + 1 and stopping beyond depth 2. Example: wrapper (depth 0) has a
        /// Suspect property holding a Ped (depth 1), and that Ped's CurrentVehicle is returned.
        /// </summary>
        private static Vehicle ExtractVehicleFromObject(object value, int depth)
        {
            if (value == null || depth > 2)
            {
                return null;
            }

            try
            {
                // A direct Vehicle is returned without an Exists check. Callers rely on
                // IsUsablePursuitVehicle for that.
                Vehicle direct = value as Vehicle;
                if (direct != null)
                {
                    return direct;
                }

                Ped p = value as Ped;
                if (p != null && p.Exists())
                {
                    try
                    {
                        Vehicle currentVeh = p.CurrentVehicle;
                        if (currentVeh != null && currentVeh.Exists())
                        {
                            return currentVeh;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The native lookup is a second chance for a ped whose CurrentVehicle is
                        // null or gone. Each lookup has its own catch, so a failure here still
                        // lets the property scan below run.
                        Vehicle nativeVeh = NativeFunction.Natives.GET_VEHICLE_PED_IS_IN<Vehicle>(p, true);
                        if (nativeVeh != null && nativeVeh.Exists())
                        {
                            return nativeVeh;
                        }
                    }
                    catch
                    {
                    }
                }

                Type t = value.GetType();
                // The names are tried in order. "Suspect" and "Driver" usually hold a Ped, which
                // the recursive call turns into that ped's vehicle through the Ped branch above.
                string[] names = new string[]
                {
                    "Vehicle",
                    "SuspectVehicle",
                    "PulloverVehicle",
                    "TargetVehicle",
                    "CurrentVehicle",
                    "Entity",
                    "Suspect",
                    "Driver"
                };

                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        var prop = t.GetProperty(names[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (prop != null && prop.CanRead)
                        {
                            object inner = prop.GetValue(value, null);
                            Vehicle v = ExtractVehicleFromObject(inner, depth + 1);
                            if (v != null && v.Exists())
                            {
                                return v;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // The same names are checked as public fields, for result types that expose data
                // as fields instead of properties. Properties win when both exist.
                string[] fieldNames = new string[]
                {
                    "Vehicle",
                    "SuspectVehicle",
                    "PulloverVehicle",
                    "TargetVehicle",
                    "CurrentVehicle",
                    "Entity",
                    "Suspect",
                    "Driver"
                };

                for (int i = 0; i < fieldNames.Length; i++)
                {
                    try
                    {
                        var field = t.GetField(fieldNames[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (field != null)
                        {
                            object inner = field.GetValue(value);
                            Vehicle v = ExtractVehicleFromObject(inner, depth + 1);
                            if (v != null && v.Exists())
                            {
                                return v;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Accepts a vehicle only if it exists, is not the car the player is sitting in, and has a
        /// driver who exists and is alive. Any exception, including one from reading the player,
        /// counts as unusable.
        /// </summary>
        private static bool IsUsablePursuitVehicle(Vehicle v)
        {
            try
            {
                if (v == null || !v.Exists())
                {
                    return false;
                }

                Ped player = Game.LocalPlayer.Character;
                if (player != null && player.Exists())
                {
                    Vehicle playerVeh = null;
                    try { playerVeh = player.CurrentVehicle; } catch { }
                    // This stops a lookup that resolves to the player's own Ped, and therefore the
                    // player's cruiser, from being treated as the suspect vehicle.
                    if (playerVeh != null && playerVeh.Exists() && v == playerVeh)
                    {
                        return false;
                    }
                }

                Ped driver = null;
                try { driver = v.Driver; } catch { }
                // A vehicle with no living driver is rejected, because the pursuit start paths
                // need the driver as the suspect.
                if (driver == null || !driver.Exists() || driver.IsDead)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        // Returns the best visible vehicle target for a pursuit after a traffic-stop/manual pullover.
        // Preference order:
        //   1) vehicle closest ahead in player's facing direction
        //   2) moving vehicle, because parked lookalikes are common in GTAV
        //   3) closer vehicle
        private static Vehicle FindBestPursuitVehicleTarget()
        {
            // Scores every vehicle in the world and keeps the highest score. Filters run first:
            // distance, emergency vehicles, driver, speed, zero horizontal offset, forward cone
            // and lateral offset. Each filtered vehicle is counted in rejected for the summary log
            // line. The vehicle the player sits in and vehicles that no longer exist are skipped
            // without being counted.
            try
            {
                Ped playerChar = Game.LocalPlayer.Character;
                if (playerChar == null || !playerChar.Exists())
                {
                    return null;
                }

                Vehicle playerVeh = null;
                try { playerVeh = playerChar.CurrentVehicle; } catch { }

                // Position and heading come from the player's vehicle when seated, and from the
                // ped otherwise, so the facing direction matches the cruiser's nose while driving.
                Entity origin = (playerVeh != null && playerVeh.Exists()) ? (Entity)playerVeh : (Entity)playerChar;
                Vector3 originPosition = origin.Position;

                // Heading vector. 0 deg = north/+Y, 90 deg = east/+X.
                float radians = origin.Heading * (float)(Math.PI / 180.0);
                // The Z component is zero, and every later angle test uses only X and Y, so height
                // differences do not affect direction.
                Vector3 forward = new Vector3((float)Math.Sin(radians), (float)Math.Cos(radians), 0f);

                Vehicle[] vehicles = World.GetAllVehicles();
                if (vehicles == null || vehicles.Length == 0)
                {
                    Logger.Log("Pursuit target scan: no vehicles found.");
                    return null;
                }

                Vehicle best = null;
                float bestScore = float.MinValue;
                int considered = 0;
                int rejected = 0;
                string bestDebug = "none";

                // The effective range is PursuitMaxTargetDistanceMeters when that is above 0.1,
                // capped at the search radius. Example: max 80 with radius 60 gives 60; max 0
                // gives 60; max 40 with radius 60 gives 40.
                float maxDistance = Settings.PursuitMaxTargetDistanceMeters > 0.1f ? Settings.PursuitMaxTargetDistanceMeters : Settings.PursuitSearchRadiusMeters;
                if (maxDistance > Settings.PursuitSearchRadiusMeters)
                {
                    maxDistance = Settings.PursuitSearchRadiusMeters;
                }

                // minDot is the cosine of half the cone angle. Example: a 60-degree cone gives
                // cos(30°) ≈ 0.866, so with the cone required, vehicles more than 30° off the
                // facing direction are rejected.
                float minDot = (float)Math.Cos(Settings.PursuitForwardConeDegrees * 0.5f * (float)(Math.PI / 180.0));

                for (int i = 0; i < vehicles.Length; i++)
                {
                    Vehicle v = vehicles[i];
                    if (v == null || !v.Exists())
                    {
                        continue;
                    }

                    if (playerVeh != null && playerVeh.Exists() && v == playerVeh)
                    {
                        continue;
                    }

                    // The range filter uses full 3D distance, while the direction and lateral math
                    // below use only the horizontal offset.
                    float dist = Vector3.Distance(originPosition, v.Position);
                    if (dist > maxDistance)
                    {
                        rejected++;
                        continue;
                    }

                    if (Settings.PursuitIgnoreEmergencyVehicles && IsEmergencyVehicle(v))
                    {
                        rejected++;
                        continue;
                    }

                    Ped driver = null;
                    try { driver = v.Driver; } catch { }
                    if (driver == null || !driver.Exists() || driver.IsDead)
                    {
                        rejected++;
                        continue;
                    }

                    float speedMph = v.Speed * 2.2369363f;

                    // Slow vehicles are only dropped when PursuitIgnoreParkedVehicles is on.
                    // Example: with a minimum of 5 mph, a car at 2 m/s (about 4.5 mph) is
                    // rejected.
                    if (Settings.PursuitIgnoreParkedVehicles && speedMph < Settings.PursuitMinimumSpeedMph)
                    {
                        rejected++;
                        continue;
                    }

                    Vector3 delta = v.Position - originPosition;
                    float mag = (float)Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                    // A vehicle almost directly above or below the origin has no usable horizontal
                    // direction, and dividing by a near-zero magnitude would blow up the dot
                    // product, so it is rejected.
                    if (mag <= 0.01f)
                    {
                        rejected++;
                        continue;
                    }

                    // dot is the cosine of the horizontal angle between the facing direction and
                    // the vehicle: 1 straight ahead, 0 directly to the side, -1 straight behind.
                    float dot = (delta.X / mag) * forward.X + (delta.Y / mag) * forward.Y;

                    if (Settings.PursuitRequireForwardCone && dot < minDot)
                    {
                        rejected++;
                        continue;
                    }

                    // The lateral offset is the horizontal distance times sin(angle), that is, the
                    // distance from the facing line. Math.Max guards against 1 - dot² going
                    // slightly negative through rounding. Example: horizontal distance 20 and dot
                    // 0.95 give sqrt(1 - 0.9025) ≈ 0.312, so about 6.2 m.
                    float lateralDistance = mag * (float)Math.Sqrt(Math.Max(0.0, 1.0 - (dot * dot)));
                    if (Settings.PursuitMaxLateralMeters > 0.1f && lateralDistance > Settings.PursuitMaxLateralMeters)
                    {
                        rejected++;
                        continue;
                    }

                    float score = 0f;

                    // Manual pursuit usually happens on the centerline in front of the cruiser.
                    // The hard requirement above ignores roadside cars; these scores prefer the
                    // car the player has actually centered on even if it has not started moving yet.
                    score += dot * 28f;
                    // Worked score: dot 0.98, lateral 1.5 m, distance 20 m, 30 mph, both prefer
                    // flags on, outside the stationary window, speed not primary. That gives 27.44
                    // - 7.5 - 0.6 + 12 + 8 + 0.45 = 39.79.
                    score -= lateralDistance * 5f;
                    score -= dist * 0.03f;

                    // The centered bonus applies only within 3 m of the facing line. With a
                    // 5-points-per-metre lateral penalty, a car 3 m off centre already loses 15
                    // points.
                    if (Settings.PursuitPreferCenteredTarget && lateralDistance < 3f)
                    {
                        score += 12f;
                    }

                    if (Settings.PursuitPreferVehicleAhead && dot > 0.92f)
                    {
                        score += 8f;
                    }

                    // A suspect vehicle that just blew through a corner may still be within
                    // a few meters and slightly left/right while crossing into the lane.
                    if (dist <= Settings.PursuitCenteredStationaryDistanceMeters &&
                        lateralDistance <= Settings.PursuitCenteredStationaryLateralMeters &&
                        dot > 0.90f)
                    {
                        // This bonus is the largest single term, so a close, nearly dead-ahead
                        // car, whether moving or not, usually outranks a faster car further away.
                        score += 25f;
                    }

                    // If they are actually moving, speed can help, but it should not beat a
                    // closer centered/idling target.
                    if (Settings.PursuitUseSpeedAsPrimaryTarget)
                    {
                        // With speed as the primary factor, the bonus is unbounded at 0.12 per
                        // mph. For example, 50 mph adds 6 points, which can outweigh a modest
                        // lateral offset.
                        score += speedMph * 0.12f;
                    }
                    else
                    {
                        // Otherwise speed is capped at 80 mph and contributes at most 1.2 points,
                        // enough only to break near-ties.
                        score += Math.Min(speedMph, 80f) * 0.015f;
                    }
                    considered++;

                    // The strict comparison keeps the earlier vehicle on equal scores. bestScore
                    // starts at float.MinValue, so the first vehicle that passes the filters
                    // always becomes the initial best.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = v;
                        bestDebug = "dot=" + dot.ToString("0.00") + " lateral=" + lateralDistance.ToString("0.0") + " dist=" + dist.ToString("0.0") + " speed=" + speedMph.ToString("0.0");
                    }
                }

                if (best != null)
                {
                    Logger.Log("Pursuit target scan: considered=" + considered + " rejected=" + rejected + " best=" + best.Model.Name + " " + bestDebug + " score=" + bestScore.ToString("0.00"));
                }
                else
                {
                    Logger.Log("Pursuit target scan: considered=" + considered + " rejected=" + rejected + " best=none");
                }

                return best;
            }
            catch (Exception ex)
            {
                Logger.Log("FindBestPursuitVehicleTarget failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Classifies a vehicle as emergency by its native vehicle class first, then by substrings
        /// of its lowercased model name. Each check has its own catch, so a failing native call
        /// still lets the name check run, and any failure in both returns false.
        /// </summary>
        private static bool IsEmergencyVehicle(Vehicle v)
        {
            try
            {
                // The class number is the value named in the trailing comment. A match returns at
                // once without reading the model name.
                int vclass = NativeFunction.Natives.GET_VEHICLE_CLASS<int>(v);
                if (vclass == 18) // VC_EMERGENCY
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                string model = v.Model.Name;
                if (!string.IsNullOrWhiteSpace(model))
                {
                    model = model.ToLowerInvariant();
                    // Lowercasing first makes the substring test case-insensitive, so any model
                    // name that merely contains one of these fragments is treated as an emergency
                    // vehicle.
                    if (model.Contains("police") || model.Contains("sheriff") || model.Contains("fbi") || model.Contains("fib") || model.Contains("ambulance") || model.Contains("firetruk") || model.Contains("riot"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Starts a Policing Redefined pursuit through its PursuitHelper type, found by name at run
        /// time so there is no compile-time dependency on that type. Success is judged only by a
        /// non-null return value. A missing type or method, or a throwing call, gives false and
        /// lets the caller move on to the LSPDFR attempt.
        /// </summary>
        private static bool TryStartPrPursuit(Ped suspect)
        {
            try
            {
                Type helperType = Type.GetType("PolicingRedefined.Engine.Utility.Helpers.PursuitHelper, PolicingRedefined");
                if (helperType == null)
                {
                    Logger.Log("Voice pursuit: PR PursuitHelper type not found.");
                    return false;
                }

                var startMethod = helperType.GetMethod("StartPursuit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (startMethod == null)
                {
                    Logger.Log("Voice pursuit: PR PursuitHelper.StartPursuit not found.");
                    return false;
                }

                // The argument array must match StartPursuit's parameter list in count and type,
                // or Invoke throws. That exception is caught below and reported as a failed start.
                object result = startMethod.Invoke(null, new object[] { false, true, new Ped[] { suspect } });
                Logger.Log("Voice pursuit: PR PursuitHelper.StartPursuit invoked result=" + (result == null ? "null" : result.ToString()));
                return result != null;
            }
            catch (Exception ex)
            {
                Logger.Log("Voice pursuit: PR pursuit start failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates an LSPDFR pursuit, adds the suspect and activates it for the player. All three
        /// methods must be found before anything is called. On success, the handle is kept so
        /// EndVoicePursuit can end this pursuit later.
        /// </summary>
        private static bool TryStartLspdfrPursuit(Ped suspect)
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);

                // Passing an empty type array selects only the parameterless CreatePursuit
                // overload; any overloads taking arguments are ignored.
                var createMethod = functionsType.GetMethod("CreatePursuit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[0], null);
                var addMethod = functionsType.GetMethod("AddPedToPursuit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                var activeMethod = functionsType.GetMethod("SetPursuitIsActiveForPlayer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                if (createMethod == null || addMethod == null || activeMethod == null)
                {
                    Logger.Log("Voice pursuit: LSPDFR pursuit methods missing. create=" + (createMethod != null) + " add=" + (addMethod != null) + " active=" + (activeMethod != null));
                    return false;
                }

                object pursuit = createMethod.Invoke(null, null);
                if (pursuit == null)
                {
                    Logger.Log("Voice pursuit: LSPDFR CreatePursuit returned null.");
                    return false;
                }

                addMethod.Invoke(null, new object[] { pursuit, suspect });
                activeMethod.Invoke(null, new object[] { pursuit, true });
                // The handle is stored only after both calls succeed. A second successful start
                // overwrites it, so only the latest pursuit is tracked.
                _activeLspdfrPursuitHandle = pursuit;

                Logger.Log("Voice pursuit: LSPDFR pursuit created and activated.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Voice pursuit: LSPDFR pursuit start failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds a flashing hostile blip on the vehicle as a last resort when neither pursuit API
        /// worked. The handle is stored for EndVoicePursuit to remove, and a zero handle counts as
        /// failure.
        /// </summary>
        private static bool TryCreateFallbackVehicleBlip(Vehicle vehicle)
        {
            try
            {
                int blip = NativeFunction.Natives.ADD_BLIP_FOR_ENTITY<int>(vehicle);
                NativeFunction.Natives.SET_BLIP_COLOUR(blip, 1); // red
                NativeFunction.Natives.SET_BLIP_FLASHES(blip, true);
                NativeFunction.Natives.SET_BLIP_AS_FRIENDLY(blip, false);
                NativeFunction.Natives.SET_BLIP_SCALE(blip, 0.95f);

                _fallbackPursuitBlip = blip;
                Logger.Log("Voice pursuit: fallback native vehicle blip created handle=" + blip);
                // The handle is stored even when it is 0. EndVoicePursuit skips removal for 0, so
                // a failed blip leaves nothing to clean up.
                return blip != 0;
            }
            catch (Exception ex)
            {
                Logger.Log("Voice pursuit: fallback blip failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks for whatever pursuit LSPDFR currently considers active by trying candidate
        /// parameterless getter names. The first non-null result is returned. A throwing getter is
        /// logged and the next name is tried. Null is returned when nothing is found.
        /// </summary>
        private static object TryGetActiveLspdfrPursuitHandle()
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                string[] methodNames = new string[]
                {
                    "GetActivePursuit",
                    "GetCurrentPursuit",
                    "GetPlayerPursuit",
                    "GetActivePursuitForPlayer",
                    "GetPursuit"
                };

                for (int i = 0; i < methodNames.Length; i++)
                {
                    // GetMethod by name alone throws if the name is overloaded. That exception
                    // escapes the inner try and is caught by the outer one, which ends the search
                    // with null.
                    var m = functionsType.GetMethod(methodNames[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (m != null && m.GetParameters().Length == 0)
                    {
                        try
                        {
                            object p = m.Invoke(null, null);
                            if (p != null)
                            {
                                Logger.Log("Voice pursuit: active pursuit obtained from Functions." + methodNames[i]);
                                return p;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Voice pursuit: " + methodNames[i] + " failed: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TryGetActiveLspdfrPursuitHandle failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Ends a given LSPDFR pursuit in three stages. First, single-parameter end methods that
        /// accept the handle; the first successful call returns true at once. Second,
        /// SetPursuitIsActiveForPlayer(handle, false), which sets the result but does not return.
        /// Third, parameterless end-current methods; the first successful call returns true. False
        /// means no stage succeeded.
        /// </summary>
        private static bool TryEndLspdfrPursuitHandle(object handle)
        {
            bool ended = false;

            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);

                string[] methodNames = new string[]
                {
                    "ForceEndPursuit",
                    "EndPursuit",
                    "StopPursuit",
                    "AbortPursuit",
                    "DeletePursuit"
                };

                for (int i = 0; i < methodNames.Length; i++)
                {
                    // The method list is fetched again for each candidate name. Its content is the
                    // same each time; only the name filter changes.
                    var methods = functionsType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    for (int m = 0; m < methods.Length; m++)
                    {
                        var method = methods[m];
                        if (!string.Equals(method.Name, methodNames[i], StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var pars = method.GetParameters();
                        if (pars.Length != 1)
                        {
                            continue;
                        }

                        try
                        {
                            // With a null handle the type check is skipped and null is passed as
                            // the argument. With a non-null handle, an overload whose parameter
                            // type does not accept it is skipped.
                            if (handle != null && !pars[0].ParameterType.IsAssignableFrom(handle.GetType()))
                            {
                                continue;
                            }

                            method.Invoke(null, new object[] { handle });
                            Logger.Log("Voice pursuit: LSPDFR " + methodNames[i] + " called.");
                            ended = true;
                            // The first single-parameter end method that runs without throwing
                            // ends the whole attempt; later names and stages are not tried.
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Voice pursuit: " + methodNames[i] + " failed: " + ex.Message);
                        }
                    }
                }

                // This stage needs a real handle, because it passes it together with false. A null
                // handle goes straight to the parameterless stage.
                var setMethod = functionsType.GetMethod("SetPursuitIsActiveForPlayer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (setMethod != null && handle != null)
                {
                    var pars = setMethod.GetParameters();
                    if (pars.Length == 2)
                    {
                        try
                        {
                            setMethod.Invoke(null, new object[] { handle, false });
                            Logger.Log("Voice pursuit: LSPDFR SetPursuitIsActiveForPlayer(false) called.");
                            // Deactivating counts as ended, but execution continues, so a
                            // parameterless end-current method can still be invoked afterwards.
                            ended = true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Voice pursuit: SetPursuitIsActiveForPlayer(false) failed: " + ex.Message);
                        }
                    }
                }

                string[] parameterlessNames = new string[]
                {
                    "ForceEndCurrentPursuit",
                    "EndCurrentPursuit",
                    "StopCurrentPursuit",
                    "EndActivePursuit",
                    "StopActivePursuit"
                };

                for (int i = 0; i < parameterlessNames.Length; i++)
                {
                    // Same overload caveat as elsewhere: an overloaded name makes GetMethod throw,
                    // and the outer catch then returns whatever ended was at that point.
                    var m = functionsType.GetMethod(parameterlessNames[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (m != null && m.GetParameters().Length == 0)
                    {
                        try
                        {
                            m.Invoke(null, null);
                            Logger.Log("Voice pursuit: LSPDFR " + parameterlessNames[i] + " called.");
                            ended = true;
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Voice pursuit: " + parameterlessNames[i] + " failed: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TryEndLspdfrPursuitHandle failed: " + ex.Message);
            }

            return ended;
        }

        /// <summary>
        /// Ends the voice pursuit on every front it may have touched. It ends the stored LSPDFR
        /// handle, then, if that ended nothing and the setting allows, whichever pursuit LSPDFR
        /// reports as active. It removes the fallback blip, leaves local pursuit mode, dismisses
        /// backup and marks the unit available. It returns true even if no LSPDFR pursuit was
        /// ended; endedAny only feeds the log.
        /// </summary>
        private static bool EndVoicePursuit()
        {
            try
            {
                bool endedAny = false;

                if (_activeLspdfrPursuitHandle != null)
                {
                    endedAny = TryEndLspdfrPursuitHandle(_activeLspdfrPursuitHandle) || endedAny;
                }

                // The search for any active pursuit runs only when the stored handle did not end
                // anything, so a pursuit this class did not create is touched only as a fallback.
                if (!endedAny && Settings.PursuitEndAnyActiveLspdfrPursuit)
                {
                    object active = TryGetActiveLspdfrPursuitHandle();
                    if (active != null)
                    {
                        Logger.Log("Voice pursuit: trying to end currently active LSPDFR pursuit handle type=" + active.GetType().FullName);
                        endedAny = TryEndLspdfrPursuitHandle(active) || endedAny;
                    }
                }

                // The handle is cleared whether or not ending it succeeded, so a stale handle is
                // never retried on the next end request.
                _activeLspdfrPursuitHandle = null;

                if (_fallbackPursuitBlip != 0)
                {
                    try
                    {
                        int b = _fallbackPursuitBlip;
                        // REMOVE_BLIP takes the blip handle by reference, so the field is copied
                        // into a local that can be passed with ref.
                        NativeFunction.Natives.REMOVE_BLIP(ref b);
                        Logger.Log("Voice pursuit: fallback pursuit blip removed.");
                        endedAny = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Voice pursuit: fallback blip remove failed: " + ex.Message);
                    }
                    // The field is reset even if removal threw, so a later end request does not
                    // try the same blip again.
                    _fallbackPursuitBlip = 0;
                }


                // The PR hotkey path does not necessarily push an LSPDFR state change
                // the radio UI can see, so end the local pursuit state explicitly.
                DispatchRadioUi.EndPursuitStatus();

                try { BackupDispatchAPI.DismissAllBackupUnits(); } catch { }
                SetAvailableStatus(true, "Pursuit Ended / Code 4", "~g~Pursuit ended~s~~n~Pursuit state cleared. Available for calls.");
                Logger.Log("Voice pursuit: local pursuit state ended. lspdfrEnded=" + endedAny);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("EndVoicePursuit failed: " + ex);
                return false;
            }
        }


        /// <summary>
        /// Runs a ped through Policing Redefined dispatch. It selects a ped with its own scoring;
        /// if PR allows a check on that ped, it runs the check directly. Otherwise, or if the
        /// direct call throws, it calls the wrapper for the nearest ped. Only the direct path
        /// returns without the follow-up notification, and the method returns false only when an
        /// exception escapes the outer try.
        /// </summary>
        private static bool RunPedCheck()
        {
            try
            {
                Logger.Log("Ped check: improved target selection started.");

                // The selected ped may be null, in which case the direct check is skipped and only
                // the wrapper fallback runs.
                Ped target = FindBestPedTarget();

                if (target != null && target.Exists())
                {
                    float dist = Vector3.Distance(Game.LocalPlayer.Character.Position, target.Position);
                    bool canRun = false;

                    try
                    {
                        // A throwing permission check leaves canRun false, which routes the
                        // request to the wrapper fallback instead of aborting.
                        canRun = PedAPI.CanRunPedThroughDispatch(target);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Ped check: CanRunPedThroughDispatch failed: " + ex.Message);
                    }

                    Logger.Log("Ped check target selected handle=" + target.Handle + " model=" + target.Model.Name + " distance=" + dist.ToString("0.0") + " canRun=" + canRun);

                    if (canRun)
                    {
                        try
                        {
                            PedAPI.RunPedThroughDispatch(target, true, true);
                            Logger.Log("Ped check: direct PedAPI.RunPedThroughDispatch executed.");
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Ped check: direct PedAPI.RunPedThroughDispatch failed: " + ex);
                            // Fall through to wrapper fallback below.
                        }
                    }
                    else
                    {
                        Logger.Log("Ped check: direct PR check not allowed for selected ped, trying wrapper fallback.");
                    }
                }
                else
                {
                    Logger.Log("Ped check: no valid ped target found by AIDispatch selection.");
                }

                try
                {
                    // The wrapper picks its own nearest ped, which may not be the one chosen by
                    // FindBestPedTarget.
                    InfoDispatchAPI.RunNearestPedThroughDispatch();
                    Logger.Log("Ped check: InfoDispatchAPI.RunNearestPedThroughDispatch fallback called.");
                }
                catch (Exception ex)
                {
                    Logger.Log("Ped check: InfoDispatchAPI fallback failed: " + ex);
                }

                Game.DisplayNotification("~y~AI Dispatch~s~~n~Ped check sent to Policing Redefined. If no return appears, identify the ped through PR first.");
                // This path returns true even if the wrapper call failed, since its exception was
                // only logged.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Ped check: improved method failed: " + ex);
                Game.DisplayNotification("~r~AI Dispatch~s~~n~Ped check failed.");
                return false;
            }
        }

        // Fallback ped return built from LSPDFR's own persona data for the selected ped.
        private static bool TryLspdfrPersonaPedCheck(Ped ped)
        {
            // Builds a ped return from LSPDFR's persona object for the ped, read entirely by
            // reflection. Each field is tried under several possible property names, and the first
            // non-blank value wins. Any failure along the way gives false and shows nothing.
            try
            {
                if (ped == null || !ped.Exists())
                {
                    Logger.Log("LSPDFR persona fallback: no valid ped.");
                    return false;
                }

                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                var personaMethod = functionsType.GetMethod("GetPersonaForPed", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (personaMethod == null)
                {
                    Logger.Log("LSPDFR persona fallback: Functions.GetPersonaForPed not found.");
                    return false;
                }

                object persona = personaMethod.Invoke(null, new object[] { ped });
                if (persona == null)
                {
                    Logger.Log("LSPDFR persona fallback: persona returned null.");
                    return false;
                }

                // The name falls back from FullName to forename plus surname, then to a fixed
                // placeholder. Example: FullName blank, Forename "A", Surname blank gives "A "
                // trimmed to "A".
                string fullName = GetPersonaString(persona, "FullName");
                if (string.IsNullOrWhiteSpace(fullName))
                {
                    string forename = GetPersonaString(persona, "Forename");
                    string surname = GetPersonaString(persona, "Surname");
                    fullName = (forename + " " + surname).Trim();
                }

                if (string.IsNullOrWhiteSpace(fullName))
                {
                    fullName = "Unknown Name";
                }

                // Missing properties come back as empty strings, so FirstNonEmpty simply moves on
                // to the next candidate name.
                string gender = FirstNonEmpty(GetPersonaString(persona, "Gender"), GetPersonaString(persona, "EGender"), GetPersonaString(persona, "Sex"));
                // The date-formatting reads come before the plain string reads of the same names,
                // so a DateTime birthday is shown as a short date rather than with its time part.
                string dob = FirstNonEmpty(
                    GetPersonaDateString(persona, "Birthday"),
                    GetPersonaDateString(persona, "BirthDay"),
                    GetPersonaDateString(persona, "DateOfBirth"),
                    GetPersonaString(persona, "Birthday"),
                    GetPersonaString(persona, "BirthDay"),
                    GetPersonaString(persona, "DateOfBirth"));
                string license = FirstNonEmpty(GetPersonaString(persona, "ELicenseState"), GetPersonaString(persona, "LicenseState"), GetPersonaString(persona, "License"), GetPersonaString(persona, "DriversLicenseState"));
                string wanted = FirstNonEmpty(GetPersonaString(persona, "Wanted"), GetPersonaString(persona, "IsWanted"), GetPersonaString(persona, "WantedStatus"));
                string warrant = FirstNonEmpty(GetPersonaString(persona, "Warrant"), GetPersonaString(persona, "HasWarrant"), GetPersonaString(persona, "WarrantStatus"));

                Logger.Log("LSPDFR persona fallback: name=" + fullName + " dob=" + dob + " gender=" + gender + " license=" + license + " wanted=" + wanted + " warrant=" + warrant);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("~b~AI Dispatch Ped Return~s~~n~");
                sb.Append("Name: ~y~" + fullName + "~s~");
                // Only non-blank optional fields add a line; the name line and the closing
                // fallback note are always present.
                if (!string.IsNullOrWhiteSpace(dob)) sb.Append("~n~DOB: " + dob);
                if (!string.IsNullOrWhiteSpace(gender)) sb.Append("~n~Gender: " + gender);
                if (!string.IsNullOrWhiteSpace(license)) sb.Append("~n~License: " + license);
                if (!string.IsNullOrWhiteSpace(wanted)) sb.Append("~n~Wanted: " + wanted);
                if (!string.IsNullOrWhiteSpace(warrant)) sb.Append("~n~Warrant: " + warrant);
                sb.Append("~n~~c~Fallback return; PR direct ped check was unavailable.~s~");

                Game.DisplayNotification(sb.ToString());
                Logger.Log("Ped check: LSPDFR persona fallback displayed.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("LSPDFR persona fallback failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, untrimmed. An empty
        /// string is returned when every value is blank or the array itself is null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                {
                    return values[i];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a public instance property by exact name and returns its ToString. A missing
        /// property, a null value or any exception gives an empty string.
        /// </summary>
        private static string GetPersonaString(object persona, string propertyName)
        {
            try
            {
                if (persona == null || string.IsNullOrWhiteSpace(propertyName)) return string.Empty;
                var prop = persona.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (prop == null) return string.Empty;
                object value = prop.GetValue(persona, null);
                // A bool property yields "True" or "False". Both are non-blank, so FirstNonEmpty
                // stops at a "False" value and it is displayed.
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same as GetPersonaString, except that a DateTime value is formatted with
        /// ToShortDateString, which follows the current culture.
        /// </summary>
        private static string GetPersonaDateString(object persona, string propertyName)
        {
            try
            {
                if (persona == null || string.IsNullOrWhiteSpace(propertyName)) return string.Empty;
                var prop = persona.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (prop == null) return string.Empty;
                object value = prop.GetValue(persona, null);
                if (value == null) return string.Empty;
                // Only an actual DateTime is reformatted; a string or other type holding a date is
                // passed through ToString unchanged.
                if (value is DateTime)
                {
                    DateTime dt = (DateTime)value;
                    return dt.ToShortDateString();
                }
                return value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Chooses a ped for a ped check; lower scores are better. The score is the distance plus
        /// (1 - dot) * 5, minus 4 if PR says the ped can be run, and minus 2 if the ped is stopped.
        /// Only living peds between 0.75 m and 12 m away are considered, and peds behind or beside
        /// the player only if within 3 m.
        /// </summary>
        private static Ped FindBestPedTarget()
        {
            try
            {
                Ped playerChar = Game.LocalPlayer.Character;
                if (playerChar == null || !playerChar.Exists())
                {
                    return null;
                }

                Ped[] peds = World.GetAllPeds();
                if (peds == null || peds.Length == 0)
                {
                    Logger.Log("Ped target: World.GetAllPeds returned none.");
                    return null;
                }

                Vector3 origin = playerChar.Position;
                // The facing direction comes from the player's ped, not from a vehicle, unlike the
                // vehicle scan.
                float radians = playerChar.Heading * (float)(Math.PI / 180.0);
                Vector3 forward = new Vector3((float)Math.Sin(radians), (float)Math.Cos(radians), 0f);

                Ped best = null;
                float bestScore = float.MaxValue;
                int considered = 0;

                for (int i = 0; i < peds.Length; i++)
                {
                    Ped p = peds[i];
                    if (p == null || !p.Exists() || p == playerChar || p.IsDead)
                    {
                        continue;
                    }

                    float dist = Vector3.Distance(origin, p.Position);
                    // Peds beyond 12 m, or closer than 0.75 m below, are skipped, so a ped in
                    // contact with the player is not picked.
                    if (dist > 12f)
                    {
                        continue;
                    }

                    if (dist < 0.75f)
                    {
                        continue;
                    }

                    Vector3 delta = p.Position - origin;
                    float mag = (float)Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                    if (mag <= 0.01f)
                    {
                        continue;
                    }

                    float dot = (delta.X / mag) * forward.X + (delta.Y / mag) * forward.Y;

                    // Allow peds somewhat behind/beside player as well, but strongly prefer ahead.
                    if (dot < 0.15f && dist > 3.0f)
                    {
                        continue;
                    }

                    considered++;

                    // Example: a ped 6 m straight ahead (dot 1) scores 6, or 2 if PR can run them.
                    // A ped 2 m straight behind (dot -1) scores 2 + 10 = 12.
                    float directionPenalty = (1.0f - dot) * 5.0f;
                    float score = dist + directionPenalty;

                    bool canRun = false;
                    try
                    {
                        canRun = PedAPI.CanRunPedThroughDispatch(p);
                    }
                    catch
                    {
                    }

                    // Bonus if PR says it can run the ped.
                    if (canRun)
                    {
                        // The 4-point bonus outweighs almost a full dot unit of direction penalty,
                        // so a runnable ped slightly to the side can beat a closer ped straight
                        // ahead that cannot be run.
                        score -= 4.0f;
                    }

                    // Slight bonus for peds currently stopped.
                    try
                    {
                        if (PedAPI.IsPedStopped(p))
                        {
                            score -= 2.0f;
                        }
                    }
                    catch
                    {
                    }

                    // The strict comparison keeps the earlier ped on equal scores.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = p;
                    }
                }

                Logger.Log("Ped target: considered=" + considered + " bestScore=" + (best == null ? "none" : bestScore.ToString("0.00")));
                return best;
            }
            catch (Exception ex)
            {
                Logger.Log("FindBestPedTarget failed: " + ex);
                return null;
            }
        }


        // ------------------------------------------------------------------
        // Voice callout lifecycle helpers
        // These helpers use reflection to find the methods available on the
        // installed LSPDFR build.
        // ------------------------------------------------------------------

        public static void ApplyCalloutPendingContext(DispatchCommand cmd)
        {
            // Rewrites a spoken "responding" command into accept_callout, in place, when LSPDFR
            // reports a callout offer waiting. It only matters if it runs before Execute sees the
            // command's intent. Errors are logged and leave the command unchanged.
            try
            {
                if (cmd == null || !Settings.CalloutVoiceAcceptEnabled)
                {
                    return;
                }

                // Normalized the same way as Execute, so a differently cased intent is still
                // recognized.
                string intent = (cmd.Intent ?? "").Trim().ToLowerInvariant();
                if (intent != "status_responding" && intent != "status_enroute_call")
                {
                    return;
                }

                // The heard text, raw text and notes are joined with null parts treated as empty,
                // so a take-call phrase in any of them counts.
                string phrase = ((cmd.HeardText ?? "") + " " + (cmd.RawText ?? "") + " " + (cmd.Notes ?? "")).ToLowerInvariant();
                bool wantsTakeCall =
                    ContainsAny(phrase, new string[] {
                        "show me responding",
                        "show me en route",
                        "show me enroute",
                        "responding to that call",
                        "responding to the call",
                        "take that call",
                        "take the call",
                        "i'll take it",
                        "ill take it",
                        "accept the call",
                        "assign that call",
                        "put me on that call"
                    });

                // Because plain status_responding always qualifies, the phrase list above only
                // decides the case of status_enroute_call.
                if (!wantsTakeCall && intent == "status_responding")
                {
                    // Treat generic "responding" as the natural phrase for taking a pending callout.
                    wantsTakeCall = true;
                }

                if (!wantsTakeCall)
                {
                    return;
                }

                // Without a pending offer the command stays a status change, so saying
                // "responding" with no callout waiting just marks the unit en route.
                if (HasPendingCalloutOffer())
                {
                    Logger.Log("Callout context: promoting " + intent + " to accept_callout because LSPDFR reports a pending callout. heard='" + ShortenForLog(phrase, 120) + "'");
                    cmd.Intent = "accept_callout";
                    // The confidence is raised to at least 0.90: 0.7 becomes 0.9, while 0.95 stays
                    // 0.95.
                    cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                    // Source tagging: a blank source becomes "callout_pending_context", and a
                    // source "x" becomes "x+callout_pending". Notes are overwritten rather than
                    // appended.
                    cmd.Source = string.IsNullOrWhiteSpace(cmd.Source) ? "callout_pending_context" : cmd.Source + "+callout_pending";
                    cmd.Notes = "Pending LSPDFR callout detected; treating responding phrase as callout acceptance.";
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ApplyCalloutPendingContext failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads LSPDFR's callout acceptance state as a lowercase string and treats any state
        /// containing one of four fragments as a pending offer. No state, a null state or an
        /// exception all give false.
        /// </summary>
        public static bool HasPendingCalloutOffer()
        {
            try
            {
                string state;
                if (TryGetCalloutAcceptanceStateString(out state))
                {
                    string s = (state ?? "").ToLowerInvariant();
                    // This is plain substring matching, so any state name that merely contains one
                    // of these fragments counts as pending.
                    if (s.IndexOf("pending") >= 0 ||
                        s.IndexOf("display") >= 0 ||
                        s.IndexOf("wait") >= 0 ||
                        s.IndexOf("offer") >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Finds the first zero-parameter GetCalloutAcceptanceState overload and returns its
        /// value's ToString. state is set to "" up front, so it is never null even when the method
        /// returns false.
        /// </summary>
        private static bool TryGetCalloutAcceptanceStateString(out string state)
        {
            state = "";
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                System.Reflection.MethodInfo m = null;
                System.Reflection.MethodInfo[] methods = functionsType.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                for (int i = 0; i < methods.Length; i++)
                {
                    // Scanning all methods instead of calling GetMethod by name avoids the
                    // exception GetMethod throws when a name is overloaded.
                    if (methods[i].Name != "GetCalloutAcceptanceState" || methods[i].GetParameters().Length != 0)
                    {
                        continue;
                    }
                    m = methods[i];
                    break;
                }
                if (m == null)
                {
                    Logger.Log("GetCalloutAcceptanceState zero-parameter method not found; skipping state verification.");
                    return false;
                }
                // A null result counts as "no state", and state stays empty.
                object r = m.Invoke(null, null);
                if (r == null)
                {
                    return false;
                }
                state = r.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("GetCalloutAcceptanceState failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ends the running LSPDFR callout by voice. It records whether a callout was running,
        /// tries candidate stop methods until one reports success, then clears local pursuit and
        /// follow-up state and marks the unit available regardless. It returns true if a stop
        /// succeeded or nothing was running, and false only when a callout was running and no
        /// method stopped it.
        /// </summary>
        private static bool ClearActiveCalloutByVoice()
        {
            try
            {
                bool wasRunning = false;
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);

                try
                {
                    System.Reflection.MethodInfo isRunning = functionsType.GetMethod("IsCalloutRunning", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (isRunning != null)
                    {
                        // A result that is not a bool leaves wasRunning false, which makes the
                        // method return true even without a successful stop.
                        object r = isRunning.Invoke(null, null);
                        if (r is bool)
                        {
                            wasRunning = (bool)r;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Clear callout: IsCalloutRunning check failed: " + ex.Message);
                }

                bool stopped = false;
                string method = "";
                string[] names = new string[] {
                    "StopCurrentCallout",
                    "EndCurrentCallout",
                    "ForceEndCurrentCallout",
                    "ClearCurrentCallout",
                    "StopActiveCallout",
                    "EndActiveCallout"
                };

                // The loop stops at the first method that reports success. A method returning
                // false lets the next name be tried, and method ends up holding the name of the
                // last method invoked.
                for (int n = 0; n < names.Length && !stopped; n++)
                {
                    try
                    {
                        // Passing Type.EmptyTypes selects only the parameterless overload, which
                        // also avoids GetMethod throwing on overloaded names.
                        System.Reflection.MethodInfo m = functionsType.GetMethod(names[n], System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null);
                        if (m == null)
                        {
                            continue;
                        }

                        object result = m.Invoke(null, null);
                        method = names[n];
                        // A void method or a non-bool result counts as a successful stop; only an
                        // explicit false keeps the loop going.
                        if (result is bool)
                        {
                            stopped = (bool)result;
                        }
                        else
                        {
                            stopped = true;
                        }
                    }
                    catch (System.Reflection.TargetInvocationException tie)
                    {
                        // Reflection wraps anything thrown inside the invoked method in
                        // TargetInvocationException, so the inner exception holds the real cause.
                        Logger.Log("Clear callout: " + names[n] + " threw: " + (tie.InnerException == null ? tie.Message : tie.InnerException.Message));
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Clear callout: " + names[n] + " failed: " + ex.Message);
                    }
                }

                // Local cleanup runs even if every LSPDFR stop attempt failed, so the unit shows
                // as available in any case.
                try { DispatchRadioUi.EndPursuitStatus(); } catch { }
                try { TrafficStopAudio.ClearPendingFollowup(); } catch { }
                SetAvailableStatus(true, "Callout Code 4 / Clear", "~g~Callout Code 4~s~~n~Cleared from the latest call.");

                Logger.Log("Voice clear_callout completed. wasRunning=" + wasRunning + " stopped=" + stopped + " method=" + method);
                // Example: no callout running and every stop method missing gives false || true,
                // so true.
                return stopped || !wasRunning;
            }
            catch (Exception ex)
            {
                Logger.Log("ClearActiveCalloutByVoice failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts a pending LSPDFR callout by voice. With the key fallback enabled it taps the
        /// accept key, waits, verifies, and retries the tap once if unverified. Once the key is
        /// sent it reports success either way, but only sets a waypoint when verified. The API path
        /// runs only if the key path is disabled or the key send threw, and only when
        /// CalloutAcceptPreferApi is on.
        /// </summary>
        private static bool AcceptPendingCalloutByVoice()
        {
            try
            {
                if (!Settings.CalloutVoiceAcceptEnabled)
                {
                    Logger.Log("Accept callout ignored: CalloutVoiceAcceptEnabled=false");
                    return false;
                }

                string stateBefore = "";
                // The state before the attempt is only logged, to compare against the state logged
                // during verification.
                TryGetCalloutAcceptanceStateString(out stateBefore);
                Logger.Log("Voice accept_callout started. acceptanceStateBefore='" + stateBefore + "'");

                // TrySendCalloutAcceptKeyFallback returns false only when sending throws, so on
                // this path the method almost always returns true inside this block.
                if (Settings.CalloutAcceptUseKeyFallback)
                {
                    if (TrySendCalloutAcceptKeyFallback())
                    {
                        WaitCalloutVerifyDelay();
                        bool verified = TryVerifyCalloutAccepted();
                        if (!verified)
                        {
                            Logger.Log("Voice accept_callout: first key tap not verified; retrying key fallback once.");
                            // The result of the second tap is ignored; only the verification after
                            // it decides whether a waypoint is set.
                            TrySendCalloutAcceptKeyFallback();
                            WaitCalloutVerifyDelay();
                            verified = TryVerifyCalloutAccepted();
                        }

                        // Count the key-emulation path as a success even if the
                        // post-key verification does not yet report active.
                        if (verified)
                        {
                            // The waypoint helper blocks for about 1.5 s while retrying, so the
                            // status notification appears only after it finishes.
                            TrySetWaypointToCurrentCalloutDelayed();
                            DispatchActions.SetAvailableStatus(false, "Responding / En Route", "~b~Callout accepted~s~~n~Marked responding. Route/marker should be provided by LSPDFR.");
                            Logger.Log("Voice accept_callout completed by key emulation and verified.");
                            return true;
                        }

                        // An unverified accept still marks the unit responding, but skips the
                        // waypoint and leaves routing to LSPDFR.
                        DispatchActions.SetAvailableStatus(false, "Responding / En Route", "~b~Callout accept key sent~s~~n~If a callout was pending, LSPDFR should accept it and place the route.");
                        Logger.Log("Voice accept_callout key sent after fallback attempts; verification unavailable or not yet active. Treating as success.");
                        return true;
                    }
                }

                // Reached when the key fallback is disabled or the key send threw.
                if (Settings.CalloutAcceptPreferApi)
                {
                    if (TryAcceptPendingCalloutApi())
                    {
                        WaitCalloutVerifyDelay();
                        TrySetWaypointToCurrentCalloutDelayed();
                        DispatchActions.SetAvailableStatus(false, "Responding / En Route", "~b~Callout accepted~s~~n~Marked responding. Route/marker should be provided by LSPDFR.");
                        Logger.Log("Voice accept_callout completed by API fallback.");
                        return true;
                    }
                }

                Logger.Log("Voice accept_callout failed: no key or API path succeeded.");
                Game.DisplayNotification("~o~AI Dispatch~s~~n~No pending callout could be accepted.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("AcceptPendingCalloutByVoice failed: " + ex);
                Game.DisplayNotification("~r~AI Dispatch~s~~n~Failed to accept pending callout.");
                return false;
            }
        }

        /// <summary>
        /// Calls the first zero-parameter AcceptPendingCallout overload. A bool result is used as
        /// is, while null or any other type counts as accepted. A missing method or a throwing call
        /// gives false.
        /// </summary>
        private static bool TryAcceptPendingCalloutApi()
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                System.Reflection.MethodInfo m = null;
                System.Reflection.MethodInfo[] methods = functionsType.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != "AcceptPendingCallout" || methods[i].GetParameters().Length != 0)
                    {
                        continue;
                    }
                    m = methods[i];
                    break;
                }
                if (m == null)
                {
                    Logger.Log("Accept callout API: Functions.AcceptPendingCallout() not found.");
                    return false;
                }

                object result = null;
                try
                {
                    result = m.Invoke(null, null);
                }
                catch (System.Reflection.TargetInvocationException tie)
                {
                    Logger.Log("AcceptPendingCallout API invocation failed: " + (tie.InnerException == null ? tie.Message : tie.InnerException.Message));
                    return false;
                }

                // The default of true makes a void method count as accepted, since Invoke returns
                // null for it.
                bool ok = true;
                if (result is bool)
                {
                    ok = (bool)result;
                }

                Logger.Log("LSPDFR AcceptPendingCallout API invoked. result=" + (result == null ? "null" : result.ToString()) + " acceptedAssumed=" + ok);
                return ok;
            }
            catch (Exception ex)
            {
                Logger.Log("TryAcceptPendingCalloutApi failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Treats the callout as accepted if any of three checks passes, in order: IsCalloutRunning
        /// returns true, GetCurrentCallout returns non-null, or the acceptance state contains
        /// "accepted", "running" or "active". A failure in an earlier check throws to the catch and
        /// skips the later checks.
        /// </summary>
        private static bool TryVerifyCalloutAccepted()
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);

                System.Reflection.MethodInfo isRunning = functionsType.GetMethod("IsCalloutRunning", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // The parameter-count guard keeps Invoke with no arguments from throwing on an
                // overload that expects arguments.
                if (isRunning != null && isRunning.GetParameters().Length == 0)
                {
                    object r = isRunning.Invoke(null, null);
                    if (r is bool && (bool)r)
                    {
                        Logger.Log("Callout accept verify: IsCalloutRunning=true");
                        return true;
                    }
                }

                // GetMethod by name alone throws if GetCurrentCallout is overloaded, which ends
                // verification as false through the catch.
                System.Reflection.MethodInfo getCurrentCallout = functionsType.GetMethod("GetCurrentCallout", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (getCurrentCallout != null && getCurrentCallout.GetParameters().Length == 0)
                {
                    object callout = getCurrentCallout.Invoke(null, null);
                    if (callout != null)
                    {
                        Logger.Log("Callout accept verify: GetCurrentCallout returned " + callout.GetType().FullName);
                        return true;
                    }
                }

                string state;
                if (TryGetCalloutAcceptanceStateString(out state))
                {
                    string s = (state ?? "").ToLowerInvariant();
                    Logger.Log("Callout accept verify: acceptanceStateAfter='" + state + "'");
                    // Substring matching means any state name containing one of these fragments
                    // counts as accepted.
                    if (s.IndexOf("accepted") >= 0 || s.IndexOf("running") >= 0 || s.IndexOf("active") >= 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TryVerifyCalloutAccepted failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sends the callout accept key combination. It returns true as soon as the send call
        /// returns, so true means "key sent", not "callout accepted".
        /// </summary>
        private static bool TrySendCalloutAcceptKeyFallback()
        {
            try
            {
                Keys key, modifier;
                ResolveCalloutAcceptKeys(out key, out modifier);

                // ResolveCalloutAcceptKeys has already replaced None with Y, so this is a second
                // guard for the same case.
                if (key == Keys.None)
                {
                    key = Keys.Y;
                    Logger.Log("AcceptCalloutKey missing/invalid/None; defaulting to Y.");
                }

                Logger.Log("Voice accept_callout: attempting key fallback modifier=" + modifier + " key=" + key);
                // The hold time is at least 75 ms: a setting of 40 gives 75, while 150 stays 150.
                NativeKey.SendKeyCombination(modifier, key, Math.Max(75, Settings.CalloutAcceptKeyHoldMilliseconds));
                Logger.Log("Voice accept_callout: key tap sent.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TrySendCalloutAcceptKeyFallback failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves the accept key and modifier. Settings come first, with Y and None as fallbacks.
        /// Then, if enabled, lspdfr/keys.ini is scanned and matching lines override them. Later
        /// matching lines win over earlier ones, and an unparsable value keeps the current key.
        /// </summary>
        private static void ResolveCalloutAcceptKeys(out Keys key, out Keys modifier)
        {
            key = ParseKey(Settings.CalloutAcceptKey, Keys.Y);
            modifier = ParseKey(Settings.CalloutAcceptModifierKey, Keys.None);

            // The key can only be None here if the setting literally says "None"; blank or
            // unparsable values already fell back to Y.
            if (key == Keys.None)
            {
                Logger.Log("AcceptCalloutKey parsed as None; defaulting to Y unless UseKeyFallback=false.");
                key = Keys.Y;
            }

            // Without ini reading, the settings values are final.
            if (!Settings.CalloutAcceptReadLspdfrKeysIni)
            {
                return;
            }

            try
            {
                // The relative path is resolved against the process's current directory.
                string iniPath = System.IO.Path.Combine("lspdfr", "keys.ini");
                if (!System.IO.File.Exists(iniPath))
                {
                    return;
                }

                string[] lines = System.IO.File.ReadAllLines(iniPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line) || line.IndexOf('=') < 0)
                    {
                        continue;
                    }

                    // Splitting at the first '=' only keeps any further '=' characters inside the
                    // value.
                    string[] parts = line.Split(new char[] { '=' }, 2);
                    string k = parts[0].Trim();
                    string v = parts.Length > 1 ? parts[1].Trim() : "";
                    string lk = k.ToLowerInvariant();

                    // A key line is either the exact ACCEPT_CALLOUT_Key name or any name
                    // containing "accept" and "callout" but not "mod". The modifier branch takes
                    // names containing "mod", which also covers "modifier". Example:
                    // ACCEPT_CALLOUT_ModifierKey contains "mod", so it falls to the modifier
                    // branch.
                    if (string.Equals(k, "ACCEPT_CALLOUT_Key", StringComparison.OrdinalIgnoreCase) ||
                        (lk.IndexOf("accept") >= 0 && lk.IndexOf("callout") >= 0 && lk.IndexOf("modifier") < 0 && lk.IndexOf("mod") < 0))
                    {
                        key = ParseKey(v, key);
                    }
                    else if (string.Equals(k, "ACCEPT_CALLOUT_ModifierKey", StringComparison.OrdinalIgnoreCase) ||
                             (lk.IndexOf("accept") >= 0 && lk.IndexOf("callout") >= 0 && (lk.IndexOf("modifier") >= 0 || lk.IndexOf("mod") >= 0)))
                    {
                        modifier = ParseKey(v, modifier);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ResolveCalloutAcceptKeys keys.ini read failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses a Windows Forms key name, case-insensitively. A "Keys." or
        /// "System.Windows.Forms.Keys." prefix is stripped, "None" returns Keys.None, and blank or
        /// unparsable input returns the fallback. Enum.TryParse also accepts numeric strings, such
        /// as "89", as the enum value with that number, and comma-separated names combined as
        /// flags.
        /// </summary>
        private static Keys ParseKey(string value, Keys fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return fallback;
                }

                string raw = value.Trim();
                // A fully qualified value does not start with "Keys.", so this strip is skipped
                // for it and the next check removes the long prefix instead.
                if (raw.StartsWith("Keys.", StringComparison.OrdinalIgnoreCase))
                {
                    raw = raw.Substring(5);
                }
                // The two prefixes never both apply to one value, so at most one strip happens.
                if (raw.StartsWith("System.Windows.Forms.Keys.", StringComparison.OrdinalIgnoreCase))
                {
                    raw = raw.Substring("System.Windows.Forms.Keys.".Length);
                }

                // LSPDFR ini keys use Windows Keys names, e.g. Y, N, F7, Oemcomma.
                if (string.Equals(raw, "None", StringComparison.OrdinalIgnoreCase))
                {
                    return Keys.None;
                }

                Keys parsed;
                // TryParse's second argument makes the name match case-insensitive, so "y" and "Y"
                // both parse.
                if (Enum.TryParse(raw, true, out parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Pauses the calling GameFiber for the configured verify delay, at least 50 ms. Any
        /// exception from sleeping is swallowed so the accept flow continues.
        /// </summary>
        private static void WaitCalloutVerifyDelay()
        {
            try
            {
                GameFiber.Sleep(Math.Max(50, Settings.CalloutAcceptVerifyDelayMilliseconds));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes up to three waypoint attempts, the later ones 0.5 s and 1 s apart, so the calling
        /// fiber is blocked for roughly 1.5 s. Attempts after a success just set the same waypoint
        /// again.
        /// </summary>
        private static void TrySetWaypointToCurrentCalloutDelayed()
        {
            // LSPDFR's current callout can be created a beat after the accept
            // returns, so retry a few times.
            TrySetWaypointToCurrentCallout();
            // Each sleep is wrapped, so a failed sleep only shortens the wait and the next attempt
            // still runs.
            try { GameFiber.Sleep(500); } catch { }
            TrySetWaypointToCurrentCallout();
            try { GameFiber.Sleep(1000); } catch { }
            TrySetWaypointToCurrentCallout();
        }

        /// <summary>
        /// Declining touches nothing in LSPDFR; it only marks the unit busy, and it returns false
        /// only if that status update throws.
        /// </summary>
        private static bool DeclinePendingCalloutByVoice()
        {
            try
            {
                // No public LSPDFR decline method is used; mark the unit busy instead.
                DispatchActions.SetAvailableStatus(false, "Busy / Unavailable", "~y~Callout declined by voice~s~~n~Marked busy/unavailable. Decline the pending LSPDFR callout normally if it is still displayed.");
                Logger.Log("Voice decline_callout handled as status_busy because no public LSPDFR decline API is exposed.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("DeclinePendingCalloutByVoice failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the map waypoint to the current callout's position through a reflection chain:
        /// GetCurrentCallout, then its CalloutPosition property, which must be a Rage.Vector3. Each
        /// missing link logs and returns, leaving routing to LSPDFR's own marker.
        /// </summary>
        private static void TrySetWaypointToCurrentCallout()
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);
                System.Reflection.MethodInfo getCurrentCallout = functionsType.GetMethod("GetCurrentCallout", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (getCurrentCallout == null)
                {
                    Logger.Log("Callout waypoint: GetCurrentCallout not found. Relying on LSPDFR marker.");
                    return;
                }

                object callout = getCurrentCallout.Invoke(null, null);
                if (callout == null)
                {
                    Logger.Log("Callout waypoint: current callout was null after accept. Relying on LSPDFR marker.");
                    return;
                }

                System.Reflection.PropertyInfo posProp = callout.GetType().GetProperty("CalloutPosition", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (posProp == null)
                {
                    Logger.Log("Callout waypoint: CalloutPosition property not found on current callout type=" + callout.GetType().FullName);
                    return;
                }

                object posObj = posProp.GetValue(callout, null);
                if (posObj == null)
                {
                    Logger.Log("Callout waypoint: CalloutPosition value was null.");
                    return;
                }

                // A position of any other type is rejected rather than converted.
                if (!(posObj is Rage.Vector3))
                {
                    Logger.Log("Callout waypoint: CalloutPosition was not Rage.Vector3, type=" + posObj.GetType().FullName);
                    return;
                }

                Rage.Vector3 pos = (Vector3)posObj;
                // A position within 0.01 of the map origin in both X and Y is treated as unset; Z
                // is not checked.
                if (Math.Abs(pos.X) < 0.01f && Math.Abs(pos.Y) < 0.01f)
                {
                    Logger.Log("Callout waypoint: position looked invalid/zero. Relying on LSPDFR marker.");
                    return;
                }

                // The waypoint takes only X and Y; Z is used only in the log line.
                NativeFunction.Natives.SET_NEW_WAYPOINT(pos.X, pos.Y);
                Logger.Log("Callout waypoint set from current callout position x=" + pos.X.ToString("0.0") + " y=" + pos.Y.ToString("0.0") + " z=" + pos.Z.ToString("0.0"));
            }
            catch (Exception ex)
            {
                Logger.Log("TrySetWaypointToCurrentCallout failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Truncates text for logging to at most max characters, including a "..." suffix. Example:
        /// max 120 and a 200-character string give the first 117 characters plus "...". For max
        /// below 3, Math.Max keeps the substring length at zero.
        /// </summary>
        private static string ShortenForLog(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Length <= max) return value;
            // A string whose length is exactly max is returned whole, without a suffix.
            return value.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        /// <summary>
        /// Returns true if the text contains any non-blank needle, ignoring case. Blank text
        /// returns false without looking at the needles.
        /// </summary>
        private static bool ContainsAny(string text, string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            for (int i = 0; i < needles.Length; i++)
            {
                // Blank needles are skipped, since an empty needle would otherwise match every
                // text.
                if (!string.IsNullOrWhiteSpace(needles[i]) && text.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requests PR traffic-stop backup and returns PR's own result. An exception is logged,
        /// shown as a notification, and reported as false.
        /// </summary>
        private static bool RequestTrafficStopBackup(EBackupUnit unit, Backup.Entities.EBackupResponseCode code)
        {
            try
            {
                // Example: request_traffic_stop_k9_code3 arrives here as K9 with Code3; the three
                // trailing true flags are passed through to PR unchanged.
                bool ok = BackupAPI.RequestTrafficStopBackup(unit, code, true, true, true);
                Logger.Log("Traffic stop backup requested unit=" + unit + " code=" + code + " ok=" + ok);
                return ok;
            }
            catch (Exception ex)
            {
                Logger.Log("RequestTrafficStopBackup failed: " + ex);
                Game.DisplayNotification("~r~AI Dispatch~s~~n~Traffic stop backup request failed.");
                return false;
            }
        }

        /// <summary>
        /// Applies a unit status in three independent steps: the radio widget, LSPDFR availability,
        /// and a notification. Each step's failure is contained, so the later steps still run. The
        /// widget key is chosen by the available flag first, then by substrings of the status name,
        /// so the wording of statusName decides which widget style is used.
        /// </summary>
        internal static void SetAvailableStatus(bool available, string statusName, string notification)
        {
            Logger.Log("Setting status: " + statusName + " available=" + available);
            try
            {
                string lowerStatus = (statusName ?? "").ToLowerInvariant();
                // available wins over the name. For example, "Pursuit Ended / Code 4" with true
                // shows the available widget, not the busy one.
                if (available)
                {
                    DispatchRadioUi.SetStatus("available", Settings.StatusWidgetTextAvailable);
                }
                else if (lowerStatus.IndexOf("traffic stop") >= 0)
                {
                    DispatchRadioUi.SetStatus("trafficstop", Settings.StatusWidgetTextTrafficStop);
                }
                else if (lowerStatus.IndexOf("on scene") >= 0 || lowerStatus.IndexOf("arrived") >= 0)
                {
                    DispatchRadioUi.SetStatus("onscene", Settings.StatusWidgetTextOnScene);
                }
                else if (lowerStatus.IndexOf("10-7") >= 0 || lowerStatus.IndexOf("off duty") >= 0)
                {
                    DispatchRadioUi.SetStatus("offduty", Settings.StatusWidgetTextOffDuty);
                }
                else
                {
                    // Any other unavailable status is shown as busy, using the status name in
                    // upper case. For example, "Code 5 / Felony Stop" shows "CODE 5 / FELONY
                    // STOP", and a blank name uses the configured busy text.
                    DispatchRadioUi.SetStatus("busy", string.IsNullOrWhiteSpace(statusName) ? Settings.StatusWidgetTextBusy : statusName.ToUpperInvariant());
                }
            }
            catch
            {
            }

            // The LSPDFR availability attempt runs even if the widget update threw.
            bool lspdfrOk = TrySetLspdfrAvailability(available);
            if (!lspdfrOk)
            {
                Logger.Log("No compatible LSPDFR availability API method found. Status notification only.");
            }

            try
            {
                // The notification is shown whether or not LSPDFR availability could be set.
                Game.DisplayNotification("~b~AI Dispatch~s~~n~" + notification);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invokes the first candidate method that exists and takes exactly one bool, passing the
        /// same availability value whichever name matched. Returns false if none qualifies or a
        /// call throws.
        /// </summary>
        private static bool TrySetLspdfrAvailability(bool available)
        {
            try
            {
                Type functionsType = typeof(LSPD_First_Response.Mod.API.Functions);

                string[] names = new string[]
                {
                    "SetPlayerAvailableForCalls",
                    "SetPlayerAvailable",
                    "SetPlayerAvailability",
                    "SetPlayerAvailableForCallouts",
                    "SetPlayerCanReceiveCallouts",
                    "SetCalloutsEnabled"
                };

                for (int i = 0; i < names.Length; i++)
                {
                    var m = functionsType.GetMethod(names[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (m == null)
                    {
                        continue;
                    }

                    var pars = m.GetParameters();
                    // A candidate with a different signature is skipped, and the search moves on
                    // to the next name.
                    if (pars.Length == 1 && pars[0].ParameterType == typeof(bool))
                    {
                        m.Invoke(null, new object[] { available });
                        Logger.Log("LSPDFR availability set using " + names[i] + "(" + available + ")");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("TrySetLspdfrAvailability failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Selects which location table SetRouteToNearest searches.
        /// </summary>
        private enum LocationType { PoliceStation, Hospital, Jail, Court, GasStation, Impound }

        /// <summary>
        /// A named map point used for routing. Only X and Y reach the waypoint; Z is kept as stored
        /// but not used for routing.
        /// </summary>
        private struct RouteLocation
        {
            public string Name;
            public Vector3 Position;

            public RouteLocation(string name, float x, float y, float z)
            {
                Name = name;
                Position = new Vector3(x, y, z);
            }
        }

        private static void SetRouteToNearest(LocationType type)
        {
            try
            {
                // PoliceStations is the default table, so PoliceStation and any value not named
                // below both search it.
                RouteLocation[] locations = PoliceStations;

                if (type == LocationType.Hospital) locations = Hospitals;
                else if (type == LocationType.Jail) locations = Jails;
                else if (type == LocationType.Court) locations = Courts;
                else if (type == LocationType.GasStation) locations = GasStations;
                else if (type == LocationType.Impound) locations = Impounds;

                Vector3 playerPos = Game.LocalPlayer.Character.Position;

                // Starting at index 0 relies on every table being non-empty, which the
                // locations[bestIndex] read below needs.
                int bestIndex = 0;
                float bestDistance = float.MaxValue;
                for (int i = 0; i < locations.Length; i++)
                {
                    float d = Vector3.Distance(playerPos, locations[i].Position);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        bestIndex = i;
                    }
                }

                // The strict comparison in the loop keeps the earlier entry on equal distances.
                RouteLocation loc = locations[bestIndex];

                // The waypoint takes only X and Y, so the stored heights play no part in routing.
                NativeFunction.Natives.SET_NEW_WAYPOINT(loc.Position.X, loc.Position.Y);

                Logger.Log("Waypoint set to " + loc.Name + " distance=" + bestDistance.ToString("0.0"));
                Game.DisplayNotification("~b~AI Dispatch~s~~n~Route set: ~y~" + loc.Name + "~s~");
            }
            catch (Exception ex)
            {
                Logger.Log("SetRouteToNearest failed: " + ex);
                Game.DisplayNotification("~r~AI Dispatch~s~~n~Failed to set GPS route.");
            }
        }

        /// <summary>
        /// Some coordinates also appear in the Jails table. The entries are separate copies, so
        /// editing one table does not change the other.
        /// </summary>
        private static readonly RouteLocation[] PoliceStations = new RouteLocation[]
        {
            new RouteLocation("Mission Row Police Station", 441.2f, -981.9f, 30.7f),
            new RouteLocation("Vespucci Police Station", -1096.7f, -831.7f, 14.3f),
            new RouteLocation("La Mesa Police Station", 825.0f, -1290.0f, 28.2f),
            new RouteLocation("Sandy Shores Sheriff Station", 1853.0f, 3689.5f, 34.3f),
            new RouteLocation("Paleto Bay Sheriff Station", -448.3f, 6012.8f, 31.7f),
            new RouteLocation("Davis Sheriff Station", 360.8f, -1584.6f, 29.3f)
        };

        private static readonly RouteLocation[] Hospitals = new RouteLocation[]
        {
            new RouteLocation("Pillbox Hill Medical Center", 298.7f, -584.4f, 43.3f),
            new RouteLocation("Central Los Santos Medical Center", 356.9f, -1408.6f, 32.5f),
            new RouteLocation("Mount Zonah Medical Center", -449.7f, -340.8f, 34.5f),
            new RouteLocation("Sandy Shores Medical Center", 1839.7f, 3672.0f, 34.3f),
            new RouteLocation("Paleto Bay Medical Center", -247.8f, 6331.2f, 32.4f)
        };

        /// <summary>
        /// Jail routing includes stations alongside the penitentiary, so the nearest drop-off may
        /// well be a station.
        /// </summary>
        private static readonly RouteLocation[] Jails = new RouteLocation[]
        {
            new RouteLocation("Mission Row Jail / Station", 441.2f, -981.9f, 30.7f),
            new RouteLocation("Bolingbroke Penitentiary", 1846.6f, 2585.8f, 45.7f),
            new RouteLocation("Sandy Shores Sheriff Station", 1853.0f, 3689.5f, 34.3f),
            new RouteLocation("Paleto Bay Sheriff Station", -448.3f, 6012.8f, 31.7f),
            new RouteLocation("Davis Sheriff Station", 360.8f, -1584.6f, 29.3f)
        };

        private static readonly RouteLocation[] Courts = new RouteLocation[]
        {
            new RouteLocation("Los Santos Courthouse", 243.2f, -1073.9f, 29.3f),
            new RouteLocation("City Hall / Courthouse", -546.2f, -203.7f, 38.2f)
        };

        private static readonly RouteLocation[] GasStations = new RouteLocation[]
        {
            new RouteLocation("Strawberry Gas Station", 265.0f, -1261.0f, 29.3f),
            new RouteLocation("Little Seoul Gas Station", -724.6f, -935.2f, 19.2f),
            new RouteLocation("Mirror Park Gas Station", 1182.8f, -330.7f, 69.3f),
            new RouteLocation("Sandy Shores Gas Station", 2001.0f, 3779.8f, 32.2f),
            new RouteLocation("Paleto Bay Gas Station", 1702.8f, 6416.5f, 32.8f)
        };

        private static readonly RouteLocation[] Impounds = new RouteLocation[]
        {
            new RouteLocation("Davis Impound", 409.0f, -1623.0f, 29.3f),
            new RouteLocation("La Puerta Tow Yard", -191.0f, -1162.0f, 23.7f),
            new RouteLocation("Sandy Shores Tow Yard", 1737.0f, 3710.0f, 34.1f)
        };

        // ------------------------------------------------------------------
        // Silent structured PR backup execution for valid intents
        // ------------------------------------------------------------------
        public static bool CanExecutePrBackupSilently(string intent)
        {
            // Returns only whether the intent maps to a PR unit and code; nothing is sent to PR.
            // It answers true exactly when TryExecutePrBackupSilently would attempt a request.
            EBackupUnit unit;
            Backup.Entities.EBackupResponseCode code;
            return TryMapIntentToPrBackup(intent, out unit, out code);
        }

        /// <summary>
        /// Maps the intent to a PR unit and response code and sends one backup request with all
        /// three flags false. Unmapped intents return false without calling PR, and exceptions are
        /// logged and give false.
        /// </summary>
        public static bool TryExecutePrBackupSilently(string intent)
        {
            try
            {
                EBackupUnit unit;
                Backup.Entities.EBackupResponseCode code;

                // The mapping step below is the same one CanExecutePrBackupSilently uses, so both
                // methods agree on which intents qualify.
                if (!TryMapIntentToPrBackup(intent, out unit, out code))
                {
                    return false;
                }

                // Request through BackupAPI with its announcement flags off.
                bool result = BackupAPI.RequestBackup(unit, code, false, false, false);

                Logger.Log("Silent PR BackupAPI.RequestBackup: intent=" + intent + " unit=" + unit + " code=" + code + " ok=" + result);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log("TryExecutePrBackupSilently failed for intent " + intent + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps backup intents to a PR unit by prefix and to a response code via ParseResponseCode.
        /// Tow, coroner and animal control are forced to Code1. On false, the outputs are left at
        /// Local and Code2. Examples: request_ems_code3 gives EMS with Code3, and
        /// request_traffic_stop_backup_code2 gives Local with Code2.
        /// </summary>
        private static bool TryMapIntentToPrBackup(string intent, out EBackupUnit unit, out Backup.Entities.EBackupResponseCode code)
        {
            // The outputs are assigned first because out parameters must be set on every path,
            // including the early false returns.
            unit = EBackupUnit.Local;
            code = Backup.Entities.EBackupResponseCode.Code2;

            if (string.IsNullOrWhiteSpace(intent))
            {
                return false;
            }

            string normalizedIntent = intent.Trim().ToLowerInvariant();
            // The code is computed before the unit is known, so the three service units below
            // override it afterwards.
            code = ParseResponseCode(normalizedIntent);

            // None of the prefixes overlap (for example, request_state_female_code does not start
            // with request_state_code), so the order of these checks does not change the result.
            if (normalizedIntent.StartsWith("request_local_code") || normalizedIntent.StartsWith("request_traffic_stop_backup_code"))
            {
                unit = EBackupUnit.Local;
                return true;
            }
            if (normalizedIntent.StartsWith("request_state_code"))
            {
                unit = EBackupUnit.State;
                return true;
            }
            if (normalizedIntent.StartsWith("request_female_code"))
            {
                unit = EBackupUnit.FemaleUnit;
                return true;
            }
            if (normalizedIntent.StartsWith("request_state_female_code"))
            {
                unit = EBackupUnit.FemaleStateBackup;
                return true;
            }
            if (normalizedIntent.StartsWith("request_k9_code") || normalizedIntent.StartsWith("request_traffic_stop_k9_code"))
            {
                unit = EBackupUnit.K9;
                return true;
            }
            if (normalizedIntent.StartsWith("request_state_k9_code"))
            {
                unit = EBackupUnit.StateK9;
                return true;
            }
            if (normalizedIntent.StartsWith("request_ems_code"))
            {
                unit = EBackupUnit.EMS;
                return true;
            }
            if (normalizedIntent.StartsWith("request_fire_code"))
            {
                unit = EBackupUnit.Fire;
                return true;
            }
            if (normalizedIntent.StartsWith("request_swat_code"))
            {
                unit = EBackupUnit.SWAT;
                return true;
            }
            if (normalizedIntent.StartsWith("request_noose_code"))
            {
                unit = EBackupUnit.NOOSE;
                return true;
            }
            // Exact matches here mean only these three plain service intents map. Intents such as
            // panic or pursuit backup return false and are not sent silently.
            if (normalizedIntent == "request_tow")
            {
                unit = EBackupUnit.Tow;
                code = Backup.Entities.EBackupResponseCode.Code1;
                return true;
            }
            if (normalizedIntent == "request_coroner")
            {
                unit = EBackupUnit.Coroner;
                code = Backup.Entities.EBackupResponseCode.Code1;
                return true;
            }
            if (normalizedIntent == "request_animal_control")
            {
                unit = EBackupUnit.Animal;
                code = Backup.Entities.EBackupResponseCode.Code1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the response code from the intent text: Code1 if it contains "code1" or "code_1",
        /// otherwise Code3 if it contains "code3" or "code_3", otherwise Code2. Example:
        /// request_fire_code2 has no code1 or code3, so it gets the Code2 default.
        /// </summary>
        private static Backup.Entities.EBackupResponseCode ParseResponseCode(string intent)
        {
            if (string.IsNullOrWhiteSpace(intent))
            {
                return Backup.Entities.EBackupResponseCode.Code2;
            }

            string normalizedIntent = intent.ToLowerInvariant();
            // Code1 is tested before Code3, so text containing both fragments resolves to Code1.
            if (normalizedIntent.IndexOf("code1") >= 0 || normalizedIntent.IndexOf("code_1") >= 0 || normalizedIntent.EndsWith("code1"))
            {
                return Backup.Entities.EBackupResponseCode.Code1;
            }
            if (normalizedIntent.IndexOf("code3") >= 0 || normalizedIntent.IndexOf("code_3") >= 0 || normalizedIntent.EndsWith("code3"))
            {
                return Backup.Entities.EBackupResponseCode.Code3;
            }

            return Backup.Entities.EBackupResponseCode.Code2;
        }

        /// <summary>
        /// One shared Random instance is reused for every PIT decision, instead of creating a fresh
        /// one per request.
        /// </summary>
        private static readonly Random _pitRandom = new Random();
        /// <summary>
        /// MinValue means no PIT request has been accepted yet, which is what makes
        /// HandlePitRequest skip the cooldown check on the first request.
        /// </summary>
        private static DateTime _lastPitRequestUtc = DateTime.MinValue;
        /// <summary>
        /// Set only by TryStartLspdfrPursuit and cleared by EndVoicePursuit. Typed as object
        /// because the pursuit handle is only ever handled through reflection.
        /// </summary>
        private static object _activeLspdfrPursuitHandle = null;
        /// <summary>
        /// Zero means there is no fallback blip to remove; EndVoicePursuit checks for that before
        /// calling REMOVE_BLIP.
        /// </summary>
        private static int _fallbackPursuitBlip = 0;
        /// <summary>
        /// Set once by DumpPublicApiMethodsIfEnabled and never reset, so the dump runs at most once
        /// per session.
        /// </summary>
        private static bool _dumpedApiMethods = false;
        /// <summary>
        /// Null until SetCurrentCommand is first called; the audio-chain handlers receive whatever
        /// value this field holds when Execute runs.
        /// </summary>
        private static DispatchCommand _currentCommand = null;
    }
}
