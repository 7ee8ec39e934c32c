/*
 * Reacts to Policing Redefined's ped and vehicle dispatch-return events by deciding, after a short
 * wait, whether the checked person or vehicle came back with a problem, and then queuing a
 * matching dispatch audio line. Each event starts its own game fiber. That fiber reads result data
 * from ReportsPlus and, if settings allow, falls back to reflecting over LSPDFR's persona and
 * vehicle helpers, dumping selected members into an evidence string that is scanned for flag text.
 * The result picks a danger line that offers backup, a quieter attention line, or a clean line.
 * Two shared counters number ped and vehicle returns, so a waiting line is dropped once a newer
 * return of the same kind has arrived.
 */
using System;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Text;
using Rage;
using LSPD_First_Response.Mod.API;

namespace AIDispatch
{
    /// <summary>
    /// Observes PR's return-result events and plays a direct danger chain when a command actually comes back dirty.
    /// This intentionally does not rely on LSPDFR query-suppression. We wait for the result event, then inspect the result object/player-readable state.
    /// </summary>
    internal static class DispatchReturnChainManager
    {
        /// <summary>
        /// Guards against subscribing the handlers twice. It is set only after both subscriptions
        /// succeed, and cleared by Shutdown.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Counts ped returns seen so far. Each analysis takes the next number, and a queued line
        /// plays only if its number is still the latest when its delay ends.
        /// </summary>
        private static int _pedReturnSequence = 0;
        /// <summary>
        /// Vehicle counterpart of the ped counter. It is kept separate so a vehicle return never
        /// cancels a pending ped line, and a ped return never cancels a pending vehicle line.
        /// </summary>
        private static int _vehicleReturnSequence = 0;

        /// <summary>
        /// Subscribes both PR event handlers once. Repeated calls return early while hooked, and a
        /// failed subscription leaves _hooked false so a later call can retry.
        /// </summary>
        public static void Initialize()
        {
            if (_hooked)
                return;

            try
            {
                // If this first subscription throws, the vehicle handler is never attached and the
                // failure is only logged.
                PolicingRedefined.API.EventsAPI.OnPedRanThroughDispatch += OnPedRanThroughDispatch;
                PolicingRedefined.API.EventsAPI.OnVehicleRanThroughDispatch += OnVehicleRanThroughDispatch;
                _hooked = true;
                Logger.Log("Dispatch return chain manager hooked PR dispatch events.");
            }
            catch (Exception ex)
            {
                Logger.Log("Dispatch return chain manager failed to hook events: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches the handlers in two separate try blocks, so a failure removing one still lets
        /// the other be removed and the flag be cleared.
        /// </summary>
        public static void Shutdown()
        {
            if (!_hooked)
                return;

            try
            {
                PolicingRedefined.API.EventsAPI.OnPedRanThroughDispatch -= OnPedRanThroughDispatch;
            }
            catch { }

            try
            {
                PolicingRedefined.API.EventsAPI.OnVehicleRanThroughDispatch -= OnVehicleRanThroughDispatch;
            }
            catch { }

            _hooked = false;
        }

        /// <summary>
        /// Runs on PR's event callback. The settings are read at event time, so changing them
        /// affects only later returns. The real work is pushed onto a new fiber so its sleeps do
        /// not block the caller.
        /// </summary>
        private static void OnPedRanThroughDispatch(Ped ped)
        {
            if (!Settings.ChainCommandsEnabled || !Settings.ChainDangerReturnEnabled)
                return;

            try
            {
                // The lambda captures this ped. The fiber checks later whether it still exists,
                // because the entity can be gone by the time the fiber runs.
                GameFiber.StartNew(() => AnalyzePedReturn(ped), "AIDispatch.PedReturnChain");
            }
            catch (Exception ex)
            {
                Logger.Log("OnPedRanThroughDispatch chain failed: " + ex.Message);
            }
        }

        /// <summary>
        /// fromVin is passed through to the analysis unchanged; the analysis code shown never
        /// branches on it.
        /// </summary>
        private static void OnVehicleRanThroughDispatch(Vehicle vehicle, bool fromVin)
        {
            if (!Settings.ChainCommandsEnabled || !Settings.ChainDangerReturnEnabled)
                return;

            try
            {
                GameFiber.StartNew(() => AnalyzeVehicleReturn(vehicle, fromVin), "AIDispatch.VehicleReturnChain");
            }
            catch (Exception ex)
            {
                Logger.Log("OnVehicleRanThroughDispatch chain failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes a sequence number first, even for a missing ped. This means any return, valid or
        /// not, makes older pending ped lines stale. The method then gathers result data and routes
        /// to exactly one of the danger, license-danger or clean paths.
        /// </summary>
        private static void AnalyzePedReturn(Ped ped)
        {
            int returnSequence = Interlocked.Increment(ref _pedReturnSequence);
            try
            {
                if (ped == null || !ped.Exists())
                    return;

                // Give LSPDFR a couple frames to finish refreshing the ped state/query data after the event.
                try { GameFiber.Sleep(350); } catch { }

                Logger.Log("Ped return chain: PR dispatch-return event received. Return data priority=" + Settings.ReturnDataPriority);

                // Looks up the persona by reflection; it is null when the LSPDFR call is
                // unavailable or throws. The name taken from it is the only key used for the
                // ReportsPlus lookup, so a null persona means an empty name is searched.
                object persona = TryGetPersona(ped);
                string pedName = GetPedNameFromPersona(persona);
                PedReturnInfo returnInfo = null;

                // ReportsPlus is tried before LSPDFR whenever both names appear in the priority
                // setting. The order of the names inside that setting does not change which source
                // is tried first.
                if (PriorityContains("ReportsPlus"))
                {
                    ReportsPlusReturnInfo rp = ReportsPlusReturnReader.TryFindPedByName(pedName);
                    if (rp.Found)
                    {
                        returnInfo = PedInfoFromReportsPlus(rp);
                        Logger.Log("Ped return chain ReportsPlus match: " + Shorten(rp.Evidence, 260) + " file=" + rp.SourceFile);
                    }
                }

                // The fallback needs a persona, the "LSPDFR" priority entry and the allow setting.
                // InspectPedPersona never returns null, so once it runs a result always exists.
                if (returnInfo == null && persona != null && PriorityContains("LSPDFR") && Settings.AllowLspdfrReturnFallback)
                {
                    returnInfo = InspectPedPersona(persona);
                    if (returnInfo != null)
                        returnInfo.Source = "LSPDFR persona fallback after PR event";
                }

                if (returnInfo == null)
                {
                    Logger.Log("Ped return chain skipped: no PR-readable result object and no allowed ReportsPlus/LSPDFR match. pedName=" + pedName);
                    return;
                }

                Logger.Log("Ped return chain inspected source=" + returnInfo.Source +
                           " warrantWanted=" + returnInfo.WarrantOrWanted +
                           " licenseIssue=" + returnInfo.LicenseIssue +
                           " licenseState=" + returnInfo.LicenseState +
                           " evidence=" + Shorten(returnInfo.Evidence, 260));
                // Precedence is warrant or wanted, then license issue, then clean. A ped with both
                // a warrant and a suspended license plays only the warrant line.
                if (returnInfo.WarrantOrWanted)
                {
                    PlayDangerAndAskBackup("danger_ped_warrant", "Ped return indicates warrant/wanted status. source=" + returnInfo.Source, false, returnSequence);
                }
                else if (returnInfo.LicenseIssue)
                {
                    PlayDangerAndAskBackup(PickPedLicenseDangerAudioKey(returnInfo), "Ped return indicates license issue: " + returnInfo.LicenseState + " source=" + returnInfo.Source, false, returnSequence);
                }
                else
                {
                    PlayCleanReturn(PickCleanPedAudioKey(returnInfo), "Ped return clean. source=" + returnInfo.Source, false, returnSequence);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("AnalyzePedReturn failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the ped flow for vehicles. It numbers the return, waits, and looks up
        /// ReportsPlus by plate before the optional LSPDFR reflection fallback. It then walks a
        /// fixed precedence: stolen, owner wanted, owner license, paperwork, suspicious, clean.
        /// </summary>
        private static void AnalyzeVehicleReturn(Vehicle vehicle, bool fromVin)
        {
            int returnSequence = Interlocked.Increment(ref _vehicleReturnSequence);
            try
            {
                if (vehicle == null || !vehicle.Exists())
                    return;

                // Same 350 ms settle delay as the ped path, so the vehicle data is read after PR
                // has had a moment to update it.
                try { GameFiber.Sleep(350); } catch { }

                Logger.Log("Vehicle return chain: PR dispatch-return event received. Return data priority=" + Settings.ReturnDataPriority);

                string plate = "";
                // The plate read is guarded so that a vehicle deleted during the sleep leaves an
                // empty plate instead of aborting.
                try { plate = vehicle.LicensePlate; } catch { }

                VehicleReturnInfo returnInfo = null;

                if (PriorityContains("ReportsPlus"))
                {
                    ReportsPlusReturnInfo rp = ReportsPlusReturnReader.TryFindVehicleByPlate(plate);
                    if (rp.Found)
                    {
                        returnInfo = VehicleInfoFromReportsPlus(rp);
                        Logger.Log("Vehicle return chain ReportsPlus match: " + Shorten(rp.Evidence, 260) + " file=" + rp.SourceFile);
                    }
                }

                // Unlike the ped path, no pre-check object is needed. InspectVehicle always
                // returns an object, so when this branch runs the skip below is not reached.
                if (returnInfo == null && PriorityContains("LSPDFR") && Settings.AllowLspdfrReturnFallback)
                {
                    returnInfo = InspectVehicle(vehicle);
                    if (returnInfo != null)
                        returnInfo.Source = "LSPDFR vehicle fallback after PR event";
                }

                if (returnInfo == null)
                {
                    Logger.Log("Vehicle return chain skipped: no PR-readable result object and no allowed ReportsPlus/LSPDFR match. plate=" + plate);
                    return;
                }

                Logger.Log("Vehicle return chain inspected source=" + returnInfo.Source +
                           " stolen=" + returnInfo.Stolen +
                           " suspicious=" + returnInfo.Suspicious +
                           " evidence=" + Shorten(returnInfo.Evidence, 260));

                // Only the first matching flag plays. For example, a stolen car whose owner is
                // also wanted plays just the stolen line.
                if (returnInfo.Stolen)
                {
                    PlayDangerAndAskBackup("danger_vehicle_stolen", "Vehicle return indicates stolen vehicle. source=" + returnInfo.Source, true, returnSequence);
                }
                else if (returnInfo.OwnerWanted)
                {
                    PlayDangerAndAskBackup("danger_owner_wanted", "Vehicle return indicates registered owner wanted. source=" + returnInfo.Source, true, returnSequence);
                }
                else if (returnInfo.OwnerLicenseIssue)
                {
                    PlayDangerAndAskBackup("danger_owner_license", "Vehicle return indicates registered owner license issue. source=" + returnInfo.Source, true, returnSequence);
                }
                else if (returnInfo.RegistrationIssue || returnInfo.InsuranceIssue)
                {
                    // PR's normal internal-check line already says the car registration/insurance is unregistered or uninsured when the
                    // driver cannot show the documents. Play only a quiet attention line in that case.
                    if (returnInfo.RegistrationNone || returnInfo.InsuranceNone)
                    {
                        // The attention key follows the Issue flags, while the None flags only
                        // decide that this quiet branch is taken. For example, RegistrationIssue
                        // with RegistrationNone and no insurance issue gives
                        // "attention_vehicle_registration".
                        string attentionKey;
                        if (returnInfo.RegistrationIssue && returnInfo.InsuranceIssue) attentionKey = "attention_vehicle_registration_insurance";
                        else if (returnInfo.RegistrationIssue) attentionKey = "attention_vehicle_registration";
                        else attentionKey = "attention_vehicle_insurance";

                        // The delay comes from the None flags rather than the danger offsets, so
                        // PR's own paperwork line can finish first.
                        PlayAttentionReturn(attentionKey,
                            "Vehicle return indicates unregistered/uninsured paperwork issue. source=" + returnInfo.Source,
                            true,
                            returnSequence,
                            GetVehicleAttentionDelayMs(returnInfo));
                    }
                    else if (returnInfo.RegistrationIssue && returnInfo.InsuranceIssue)
                    {
                        // Reached only when there are paperwork issues but neither status reads as
                        // "none", for example expired registration and insurance.
                        PlayDangerAndAskBackup("danger_vehicle_registration_insurance", "Vehicle return indicates registration and insurance issues. source=" + returnInfo.Source, true, returnSequence);
                    }
                    else if (returnInfo.RegistrationIssue)
                    {
                        PlayDangerAndAskBackup("danger_vehicle_registration", "Vehicle return indicates registration issue. source=" + returnInfo.Source, true, returnSequence);
                    }
                    else if (returnInfo.InsuranceIssue)
                    {
                        PlayDangerAndAskBackup("danger_vehicle_insurance", "Vehicle return indicates insurance issue. source=" + returnInfo.Source, true, returnSequence);
                    }
                }
                else if (returnInfo.Suspicious)
                {
                    PlayDangerAndAskBackup("danger_vehicle_suspicious", "Vehicle return indicates a suspicious/danger flag. source=" + returnInfo.Source, true, returnSequence);
                }
                else
                {
                    PlayCleanReturn(PickCleanVehicleAudioKey(returnInfo), "Vehicle return clean. source=" + returnInfo.Source, true, returnSequence);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("AnalyzeVehicleReturn failed: " + ex.Message);
            }
        }


        /// <summary>
        /// Copies ReportsPlus flags into the ped result. LicenseState is filled with the whole
        /// evidence text, so the license key pickers search that text for words such as "expired"
        /// or "valid". A null input yields an empty, all-false result.
        /// </summary>
        private static PedReturnInfo PedInfoFromReportsPlus(ReportsPlusReturnInfo rp)
        {
            PedReturnInfo info = new PedReturnInfo();
            if (rp == null)
                return info;

            info.Source = "ReportsPlus data after PR event";
            info.WarrantOrWanted = rp.WarrantOrWanted;
            info.LicenseIssue = rp.LicenseIssue;
            info.LicenseState = rp.Evidence;
            info.Evidence = rp.Evidence;
            return info;
        }

        /// <summary>
        /// Copies ReportsPlus vehicle flags and marks a status as None when its text is an exact
        /// "none"-style word. Suspicious is set from any of the five issue flags, so it adds no
        /// case of its own beyond them.
        /// </summary>
        private static VehicleReturnInfo VehicleInfoFromReportsPlus(ReportsPlusReturnInfo rp)
        {
            VehicleReturnInfo info = new VehicleReturnInfo();
            if (rp == null)
                return info;

            info.Source = "ReportsPlus data after PR event";
            info.Stolen = rp.Stolen;
            info.RegistrationIssue = rp.RegistrationIssue;
            info.InsuranceIssue = rp.InsuranceIssue;
            info.OwnerWanted = rp.OwnerWanted;
            info.OwnerLicenseIssue = rp.OwnerLicenseIssue;
            // Null statuses become empty strings, which IsNoneStatus treats as not None.
            info.RegistrationState = rp.VehicleRegistrationStatus ?? "";
            info.InsuranceState = rp.VehicleInsuranceStatus ?? "";
            info.RegistrationNone = IsNoneStatus(info.RegistrationState);
            info.InsuranceNone = IsNoneStatus(info.InsuranceState);
            info.Suspicious = rp.Stolen || rp.RegistrationIssue || rp.InsuranceIssue || rp.OwnerWanted || rp.OwnerLicenseIssue;
            info.Evidence = rp.Evidence;
            return info;
        }

        /// <summary>
        /// Prefers a full-name member, and otherwise joins forename and surname. Trim removes the
        /// stray space when one part is missing, so a persona with only a surname returns just that
        /// surname. Any failure returns an empty string.
        /// </summary>
        private static string GetPedNameFromPersona(object persona)
        {
            if (persona == null)
                return "";

            try
            {
                string full = FirstNonEmpty(GetMemberString(persona, "FullName"), GetMemberString(persona, "Name"));
                if (!string.IsNullOrWhiteSpace(full))
                    return full;

                string first = FirstNonEmpty(GetMemberString(persona, "Forename"), GetMemberString(persona, "FirstName"));
                string last = FirstNonEmpty(GetMemberString(persona, "Surname"), GetMemberString(persona, "LastName"));
                return (first + " " + last).Trim();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Case-insensitive substring test on the priority setting. For example,
        /// "reportsplus,lspdfr" contains both "ReportsPlus" and "LSPDFR". A blank setting enables
        /// neither source.
        /// </summary>
        private static bool PriorityContains(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
                return false;

            string priority = Settings.ReturnDataPriority;
            if (string.IsNullOrWhiteSpace(priority))
                return false;

            return priority.ToLowerInvariant().IndexOf(sourceName.ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Builds a ped result from a persona object by reflection. The license state is the first
        /// non-blank of several possible member names. Wanted is set by any truthy member among
        /// four names, or by flag text found in a depth-limited dump of the persona and its wanted,
        /// record and citation members.
        /// </summary>
        private static PedReturnInfo InspectPedPersona(object persona)
        {
            PedReturnInfo info = new PedReturnInfo();
            if (persona == null)
            {
                info.Evidence = "No persona object returned by LSPDFR.";
                info.Source = "LSPDFR persona fallback after PR event";
                return info;
            }

            try
            {
                // Member names are matched exactly, including case, and the first non-blank value
                // wins, so "ELicenseState" takes precedence over "License".
                string eLicenseState = FirstNonEmpty(
                    GetMemberString(persona, "ELicenseState"),
                    GetMemberString(persona, "LicenseState"),
                    GetMemberString(persona, "DriversLicense"),
                    GetMemberString(persona, "DriversLicenseState"),
                    GetMemberString(persona, "License"));

                info.LicenseState = eLicenseState;

                bool wanted = GetMemberBool(persona, "Wanted") || GetMemberBool(persona, "IsWanted") || GetMemberBool(persona, "HasWarrant") || GetMemberBool(persona, "Warrant");
                object wantedInformation = GetMemberObject(persona, "WantedInformation");
                object policeRecord = GetMemberObject(persona, "PoliceRecord");
                object citations = GetMemberObject(persona, "Citations");
                // Citations are dumped one level shallower than the rest, which keeps the evidence
                // string shorter.
                string evidence = "persona=" + DumpImportantValues(persona, 0, 3) +
                                  " wantedInformation=" + DumpImportantValues(wantedInformation, 0, 3) +
                                  " policeRecord=" + DumpImportantValues(policeRecord, 0, 3) +
                                  " citations=" + DumpImportantValues(citations, 0, 2);
                info.Evidence = evidence;
                string low = evidence.ToLowerInvariant();
                info.Source = "LSPDFR persona fallback after PR event";
                // The dump writes members as "Name=Value; ", so a property Wanted holding true
                // becomes "wanted=true" after lowercasing and matches here. A false value gives
                // "wanted=false" and does not match.
                info.WarrantOrWanted = wanted || HasPositiveDangerFlag(low, "wanted", "warrant", "arrestwarrant", "arrest warrant");
                // Either an explicit bad license state word or a "licensestate=..." pattern in the
                // dump is enough to flag the license.
                info.LicenseIssue = IsLicenseBad(eLicenseState) || HasLicenseIssue(low);
            }
            catch (Exception ex)
            {
                // On failure the flags stay false, so the caller treats the ped as clean unless a
                // flag was set before the exception.
                info.Evidence = "InspectPedPersona failed: " + ex.Message;
            }

            return info;
        }

        /// <summary>
        /// Builds a vehicle result from whatever LSPDFR exposes by reflection. Plate, owner name
        /// and the output of selected single-vehicle getters are concatenated into one evidence
        /// string. Each flag is then decided by text patterns in that string.
        /// </summary>
        private static VehicleReturnInfo InspectVehicle(Vehicle vehicle)
        {
            VehicleReturnInfo info = new VehicleReturnInfo();
            try
            {
                StringBuilder ev = new StringBuilder();

                // Some LSPDFR helper methods are name/voucher lookup helpers and can throw ArgumentNullException on vehicles.
                // Keep this dump limited to vehicle object/fields/safe getter methods.
                try { ev.Append("vehicle=").Append(DumpImportantValues(vehicle, 0, 2)).Append(" "); } catch { }

                string plate = "";
                try { plate = vehicle.LicensePlate; } catch { }
                if (!string.IsNullOrWhiteSpace(plate))
                    ev.Append("LicensePlate=").Append(plate).Append("; ");

                string owner = TryGetVehicleOwnerName(vehicle);
                if (!string.IsNullOrWhiteSpace(owner))
                    ev.Append("VehicleOwnerName=").Append(owner).Append("; ");

                // Appends "Method=value; " pairs from LSPDFR getters filtered by
                // IsSafeVehicleGetter.
                ev.Append(TryGetSafeLspdfrVehicleDumps(vehicle));

                string providerText = ev.ToString();
                string low = providerText.ToLowerInvariant();
                info.Evidence = providerText;
                info.Source = "LSPDFR vehicle fallback after PR event";

                // Each call passes only names for its own flag, so the phrase matches inside
                // HasPositiveDangerFlag are limited to that flag's kind.
                info.Stolen = HasPositiveDangerFlag(low, "stolen", "isstolen", "stolenvehicle", "stolen vehicle");
                info.OwnerWanted = HasPositiveDangerFlag(low, "ownerwanted", "owner wanted", "owneriswanted", "registered owner wanted", "owner warrant");
                info.OwnerLicenseIssue = HasPositiveDangerFlag(low, "ownerlicensestate=suspended", "owner license suspended", "registered owner license", "ownerlicense");
                info.RegistrationIssue = HasPositiveDangerFlag(low, "registration=expired", "registration expired", "regstatus=expired", "registration=none", "regstatus=none", "no registration", "unregistered", "invalid registration");
                info.InsuranceIssue = HasPositiveDangerFlag(low, "insurance=expired", "insurance=none", "insstatus=none", "uninsured", "no insurance", "invalid insurance");
                // Suspicious also catches generic words such as "expired=true" or "revoked=true".
                // It is checked only after every specific flag has been ruled out.
                info.Suspicious = info.Stolen || info.OwnerWanted || info.OwnerLicenseIssue || info.RegistrationIssue || info.InsuranceIssue || HasPositiveDangerFlag(low, "wanted", "warrant", "suspicious", "expired", "revoked", "suspended", "invalid");
            }
            catch (Exception ex)
            {
                info.Evidence = "InspectVehicle failed: " + ex.Message;
            }
            return info;
        }


        /// <summary>
        /// Picks the ped license danger key by keyword. "expired" wins over "none"-style words when
        /// both appear. Anything else, including a null info, gives the generic
        /// "danger_ped_license".
        /// </summary>
        private static string PickPedLicenseDangerAudioKey(PedReturnInfo info)
        {
            try
            {
                string ev = info == null ? "" : ((info.Evidence ?? "") + " " + (info.LicenseState ?? "")).ToLowerInvariant();
                if (ev.IndexOf("expired") >= 0)
                    return "danger_ped_license_expired";
                if (ev.IndexOf("none") >= 0 || ev.IndexOf("no license") >= 0 || ev.IndexOf("unlicensed") >= 0)
                    return "danger_ped_no_license";
            }
            catch { }

            return "danger_ped_license";
        }

        /// <summary>
        /// Exact match after trimming and lowercasing, so "No Insurance" counts as None but
        /// "expired" or "none found" does not.
        /// </summary>
        private static bool IsNoneStatus(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string v = value.Trim().ToLowerInvariant();
            return v == "none" || v == "no" || v == "no insurance" || v == "no registration" || v == "uninsured" || v == "unregistered";
        }

        /// <summary>
        /// The attention delay starts from the danger follow-up delay, adds 2500 ms when both
        /// paperwork statuses are None or 1500 ms when one is, and never goes below zero. For
        /// example, base 3000 with both None gives 5500, and base -4000 with one None gives 0.
        /// </summary>
        private static int GetVehicleAttentionDelayMs(VehicleReturnInfo info)
        {
            int baseDelay = Settings.ChainDangerFollowupDelayMilliseconds;
            try
            {
                if (info != null && info.RegistrationNone && info.InsuranceNone)
                    baseDelay += 2500;
                else if (info != null && (info.RegistrationNone || info.InsuranceNone))
                    baseDelay += 1500;
            }
            catch { }

            if (baseDelay < 0)
                baseDelay = 0;

            return baseDelay;
        }
        /// <summary>
        /// Uses the "license valid" line when the evidence or license state mentions a valid
        /// license; otherwise it uses the generic clear line. The state test is a plain substring
        /// search for "valid".
        /// </summary>
        private static string PickCleanPedAudioKey(PedReturnInfo info)
        {
            try
            {
                if (info == null)
                    return "clean_ped_clear";

                string ev = (info.Evidence ?? "").ToLowerInvariant();
                string licenseState = (info.LicenseState ?? "").ToLowerInvariant();

                if (ev.IndexOf("licensestatus=valid") >= 0 || ev.IndexOf("license=valid") >= 0 || licenseState.IndexOf("valid") >= 0)
                    return "clean_ped_license_valid";
            }
            catch { }

            return "clean_ped_clear";
        }

        /// <summary>
        /// The fuller clean line needs both a registration-valid marker and an insurance-valid
        /// marker in the evidence; one alone falls back to the plate line.
        /// </summary>
        private static string PickCleanVehicleAudioKey(VehicleReturnInfo info)
        {
            try
            {
                if (info == null)
                    return "clean_vehicle_plate";

                string ev = (info.Evidence ?? "").ToLowerInvariant();
                bool registrationValid = ev.IndexOf("registration=valid") >= 0 || ev.IndexOf("regstatus=valid") >= 0;
                bool insuranceValid = ev.IndexOf("insurance=valid") >= 0 || ev.IndexOf("insstatus=valid") >= 0;

                if (registrationValid && insuranceValid)
                    return "clean_vehicle_registration_insurance";
            }
            catch { }

            return "clean_vehicle_plate";
        }

        /// <summary>
        /// Plays a clean-result line after a per-type delay. It returns early when clean lines are
        /// disabled, the key is blank, or a required audio mapping is missing. The line is dropped
        /// if a newer return of the same type arrived during the wait. It runs on the analysis
        /// fiber, so the sleep only holds this return.
        /// </summary>
        private static void PlayCleanReturn(string audioKey, string reason, bool vehicleReturn, int returnSequence)
        {
            try
            {
                if (!Settings.ChainCleanReturnEnabled)
                    return;

                if (string.IsNullOrWhiteSpace(audioKey))
                    return;

                if (Settings.ChainCleanReturnRequireAudio && !DispatchChainAudio.HasAudio(audioKey))
                {
                    Logger.Log("Clean return skipped because audio mapping is missing. key=" + audioKey + " reason=" + reason);
                    return;
                }

                // A negative split delay means use the shared clean delay. If that is also zero or
                // negative, the sleep is skipped and the line plays at once.
                int delay = vehicleReturn ? Settings.ChainCleanVehicleReturnDelayMilliseconds : Settings.ChainCleanPedReturnDelayMilliseconds;
                // Compatibility: if older settings do not have the split keys, fall back to ChainCleanReturnDelayMilliseconds.
                if (delay < 0)
                    delay = Settings.ChainCleanReturnDelayMilliseconds;

                Logger.Log("Clean return line queued: key=" + audioKey + " delayMs=" + delay + " type=" + (vehicleReturn ? "vehicle" : "ped") + " reason=" + reason);
                if (delay > 0)
                {
                    try { GameFiber.Sleep(delay); } catch { }
                }

                // The staleness check runs after the sleep, so a return arriving during the wait
                // suppresses this line.
                if (IsReturnSequenceStale(vehicleReturn, returnSequence))
                {
                    Logger.Log("Clean return line skipped because a newer " + (vehicleReturn ? "vehicle" : "ped") + " return was received. key=" + audioKey + " reason=" + reason);
                    return;
                }

                DispatchChainAudio.Play(audioKey);
            }
            catch (Exception ex)
            {
                Logger.Log("PlayCleanReturn failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Plays the quieter paperwork line. It checks the audio mapping under the danger-chain
        /// requirement setting, not the clean-line one, clamps negative delays to zero, and drops
        /// the line if the return went stale while waiting.
        /// </summary>
        private static void PlayAttentionReturn(string audioKey, string reason, bool vehicleReturn, int returnSequence, int delayMs)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(audioKey))
                    return;

                if (Settings.ChainRequireAudio && !DispatchChainAudio.HasAudio(audioKey))
                {
                    Logger.Log("Attention return skipped because audio mapping is missing. key=" + audioKey + " reason=" + reason);
                    return;
                }

                if (delayMs < 0)
                    delayMs = 0;

                Logger.Log("Attention return line queued: key=" + audioKey + " delayMs=" + delayMs + " type=" + (vehicleReturn ? "vehicle" : "ped") + " reason=" + reason);
                if (delayMs > 0)
                {
                    try { GameFiber.Sleep(delayMs); } catch { }
                }

                if (IsReturnSequenceStale(vehicleReturn, returnSequence))
                {
                    Logger.Log("Attention return line skipped because a newer " + (vehicleReturn ? "vehicle" : "ped") + " return was received. key=" + audioKey + " reason=" + reason);
                    return;
                }

                DispatchChainAudio.Play(audioKey);
            }
            catch (Exception ex)
            {
                Logger.Log("PlayAttentionReturn failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Plays a danger follow-up and offers backup. Optionally it swaps the result-specific key
        /// for a generic backup-question key, adjusts the delay by the original category, waits,
        /// checks staleness, and then either asks a yes/no backup question or arms the backup
        /// response and plays the line.
        /// </summary>
        private static void PlayDangerAndAskBackup(string dangerAudioKey, string reason, bool vehicleReturn, int returnSequence)
        {
            try
            {
                string audioKey = dangerAudioKey;
                if (Settings.ChainDangerFollowupOnlyAfterPrReturn)
                {
                    // PR already states the result reason when it comes back, so the follow-up only
                    // uses the generic backup-question key instead of the result-specific danger key.
                    audioKey = Settings.ChainDangerFollowupAudioKey;
                    if (string.IsNullOrWhiteSpace(audioKey))
                        audioKey = "danger_backup_question";
                }

                // The mapping check uses the key that will actually play, so with the generic
                // substitution a missing category-specific clip does not block the chain.
                if (Settings.ChainRequireAudio && !DispatchChainAudio.HasAudio(audioKey))
                {
                    Logger.Log("Danger chain skipped because audio mapping is missing. key=" + audioKey + " originalKey=" + dangerAudioKey + " reason=" + reason);
                    return;
                }

                // Offsets are applied to the original danger key, not the played key. For example,
                // base 5000 gives 7000 for a stolen vehicle and 1000 for the generic ped license
                // key. The expired and no-license ped keys get no offset.
                int delay = Settings.ChainDangerFollowupDelayMilliseconds;

                // Per-category timing adjustment so the custom line does not step on PR's own result dialogue.
                if (string.Equals(dangerAudioKey, "danger_vehicle_registration", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dangerAudioKey, "danger_vehicle_registration_insurance", StringComparison.OrdinalIgnoreCase))
                {
                    delay += 1500;
                }
                if (string.Equals(dangerAudioKey, "danger_vehicle_stolen", StringComparison.OrdinalIgnoreCase))
                    delay += 2000;
                if (string.Equals(dangerAudioKey, "danger_vehicle_insurance", StringComparison.OrdinalIgnoreCase))
                    delay += 1000;
                if (string.Equals(dangerAudioKey, "danger_owner_wanted", StringComparison.OrdinalIgnoreCase))
                    delay += 2500;
                if (string.Equals(dangerAudioKey, "danger_ped_warrant", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dangerAudioKey, "danger_ped_wanted", StringComparison.OrdinalIgnoreCase))
                    delay -= 3000;
                if (string.Equals(dangerAudioKey, "danger_ped_license", StringComparison.OrdinalIgnoreCase))
                    delay -= 4000;

                // Negative results are clamped. For example, base 2000 minus 3000 for a warrant
                // gives 0, so the line plays with no wait.
                if (delay < 0)
                    delay = 0;

                Logger.Log("Danger return chain triggered: " + reason + " audioKey=" + dangerAudioKey + " playKey=" + audioKey + " followupOnlyAfterPr=" + Settings.ChainDangerFollowupOnlyAfterPrReturn + " delayMs=" + delay + " type=" + (vehicleReturn ? "vehicle" : "ped") + " yesNoFirst=" + Settings.ChainDangerAskBackupYesNoFirst);
                if (delay > 0)
                {
                    try { GameFiber.Sleep(delay); } catch { }
                }

                // Checked after the sleep, so a newer return of the same type cancels this chain
                // before any backup state is touched.
                if (IsReturnSequenceStale(vehicleReturn, returnSequence))
                {
                    Logger.Log("Danger return chain skipped because a newer " + (vehicleReturn ? "vehicle" : "ped") + " return was received. audioKey=" + dangerAudioKey + " reason=" + reason);
                    return;
                }

                if (Settings.ChainDangerAskBackupYesNoFirst)
                    DispatchChainState.AskDangerBackupYesNo(audioKey, reason);
                else
                {
                    // Single-line behavior: arm the backup response state first, then play the line
                    // that asks whether backup is wanted.
                    DispatchChainState.ArmBackupResponseCodeSilently(1, "danger return legacy atomic prompt: " + audioKey);
                    // Argument 1 and the reason text go to the chain state before the line plays.
                    // That ordering is what the single-line mode relies on.
                    DispatchChainAudio.Play(audioKey);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("PlayDangerAndAskBackup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls LSPDFR's public static GetPersonaForPed by reflection with the ped as the only
        /// argument. It returns null when the method is absent or the call throws, so callers must
        /// handle a missing persona.
        /// </summary>
        private static object TryGetPersona(Ped ped)
        {
            try
            {
                Type t = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo mi = t.GetMethod("GetPersonaForPed", BindingFlags.Public | BindingFlags.Static);
                if (mi == null)
                    return null;
                return mi.Invoke(null, new object[] { ped });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same reflection pattern for the owner name. The value is returned via ToString, and
        /// missing methods, null results or failures all give an empty string.
        /// </summary>
        private static string TryGetVehicleOwnerName(Vehicle vehicle)
        {
            try
            {
                Type t = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo mi = t.GetMethod("GetVehicleOwnerName", BindingFlags.Public | BindingFlags.Static);
                if (mi == null)
                    return "";
                object value = mi.Invoke(null, new object[] { vehicle });
                return value == null ? "" : value.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Collects evidence in two passes. The first calls filtered getters on LSPDFR's public
        /// Functions class. The second scans every type in the same assembly whose full name looks
        /// like a vehicle-information container and calls its static getters, including non-public
        /// ones. Each successful non-null result is dumped into the text, and failing calls are
        /// skipped one by one.
        /// </summary>
        private static string TryGetSafeLspdfrVehicleDumps(Vehicle vehicle)
        {
            StringBuilder ev = new StringBuilder();
            try
            {
                // Check only LSPDFR's public Functions class first. Avoid every Get* helper because
                // several are name/voucher-based and throw when handed a vehicle.
                Type funcType = typeof(LSPD_First_Response.Mod.API.Functions);
                MethodInfo[] methods = funcType.GetMethods(BindingFlags.Public | BindingFlags.Static);
                foreach (MethodInfo m in methods)
                {
                    if (!IsSafeVehicleGetter(m))
                        continue;

                    try
                    {
                        object value = m.Invoke(null, new object[] { vehicle });
                        if (value != null)
                            ev.Append(m.Name).Append("=").Append(DumpImportantValues(value, 0, 2)).Append("; ");
                    }
                    catch { }
                }

                // Then check LSPDFR's assembly for *VehicleInformation* type containers and Vehicle-only methods.
                Assembly asm = funcType.Assembly;
                Type[] types;
                // If the assembly's types cannot be enumerated, the second pass simply finds
                // nothing, and the first pass's output is still returned.
                try { types = asm.GetTypes(); }
                catch { types = new Type[0]; }

                for (int i = 0; i < types.Length; i++)
                {
                    Type t = types[i];
                    if (t == null)
                        continue;
                    if (!LooksLikeVehicleInfoType(t.FullName))
                        continue;

                    MethodInfo[] typeMethods = t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    foreach (MethodInfo m in typeMethods)
                    {
                        if (!IsSafeVehicleGetter(m))
                            continue;

                        try
                        {
                            // Each method is invoked in its own try, so one throwing getter does
                            // not stop the others from adding evidence.
                            object value = m.Invoke(null, new object[] { vehicle });
                            if (value != null)
                                ev.Append(t.Name).Append(".").Append(m.Name).Append("=").Append(DumpImportantValues(value, 0, 2)).Append("; ");
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                ev.Append("VehicleSafeReflectionError=").Append(ex.Message).Append("; ");
            }

            return ev.ToString();
        }

        /// <summary>
        /// Case-insensitive substring test on the full type name against three fixed fragments. A
        /// null or blank name is rejected.
        /// </summary>
        private static bool LooksLikeVehicleInfoType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return false;

            string t = typeName.ToLowerInvariant();
            return t.IndexOf("vehicleinformation") >= 0 ||
                   t.IndexOf("vehicleintelligence") >= 0 ||
                   t.IndexOf("ragevehicleextension") >= 0;
        }

        /// <summary>
        /// Filters reflected methods down to read-like calls that take exactly one argument which
        /// can receive a Rage.Vehicle. Void methods and names suggesting display, playback or state
        /// changes are rejected, and the name must contain a read-style word.
        /// </summary>
        private static bool IsSafeVehicleGetter(MethodInfo m)
        {
            if (m == null)
                return false;
            if (m.ReturnType == typeof(void))
                return false;

            string low = m.Name.ToLowerInvariant();

            // Avoid display/playback/state-changing actions. Only read-like methods are allowed.
            if (low.IndexOf("display") >= 0 || low.IndexOf("set") == 0 || low.IndexOf("start") == 0 || low.IndexOf("play") >= 0 || low.IndexOf("remove") == 0 || low.IndexOf("clear") == 0)
                return false;

            if (low.IndexOf("get") < 0 && low.IndexOf("tryget") < 0 && low.IndexOf("query") < 0 && low.IndexOf("fromvehicle") < 0)
                return false;

            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != 1)
                return false;

            Type pt = ps[0].ParameterType;
            // Accepts parameters of type Vehicle or any base type or interface it can be assigned
            // to, such as Entity or object.
            if (!pt.IsAssignableFrom(typeof(Rage.Vehicle)) && pt != typeof(Rage.Vehicle))
                return false;

            return true;
        }

        /// <summary>
        /// Renders an object as "Name=value; " pairs using only public instance properties and
        /// fields that ShouldDumpProperty keeps. Nested objects are walked up to maxDepth, so
        /// depths 0 through maxDepth are included. Simple values return their text, while any
        /// Rage.Entity, at any depth, yields an empty string.
        /// </summary>
        private static string DumpImportantValues(object obj, int depth, int maxDepth)
        {
            if (obj == null) return "";
            if (depth > maxDepth) return "";
            try
            {
                Type t = obj.GetType();
                if (IsSimpleType(t))
                    return SafeToString(obj);

                if (obj is Rage.Entity)
                    return "";

                StringBuilder sb = new StringBuilder();

                PropertyInfo[] props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < props.Length; i++)
                {
                    PropertyInfo p = props[i];
                    if (p == null || !p.CanRead || !ShouldDumpProperty(p.Name, depth))
                        continue;
                    object value = null;
                    try { value = p.GetValue(obj, null); }
                    catch { }
                    if (value == null) continue;
                    string desc = IsSimpleType(value.GetType()) ? SafeToString(value) : DumpImportantValues(value, depth + 1, maxDepth);
                    if (string.IsNullOrWhiteSpace(desc)) continue;
                    sb.Append(p.Name).Append("=").Append(desc).Append("; ");
                    // The 1200-character check is a soft cap. It stops the property loop once
                    // exceeded, but the field loop still runs and can add more.
                    if (sb.Length > 1200) break;
                }

                FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    if (f == null || !ShouldDumpProperty(f.Name, depth))
                        continue;
                    object value = null;
                    try { value = f.GetValue(obj); }
                    catch { }
                    if (value == null) continue;
                    // Recursion increases depth, which also lets the generic names accepted by
                    // ShouldDumpProperty (value, name, state and so on) appear inside nested
                    // objects.
                    string desc = IsSimpleType(value.GetType()) ? SafeToString(value) : DumpImportantValues(value, depth + 1, maxDepth);
                    if (string.IsNullOrWhiteSpace(desc)) continue;
                    sb.Append(f.Name).Append("=").Append(desc).Append("; ");
                    if (sb.Length > 1200) break;
                }

                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps members whose names contain a result-related keyword at any depth. Generic names
        /// such as "Reason" or "State" are kept only below the top level. For example, a nested
        /// wanted-information object's Reason is dumped, but a persona's own Name is not.
        /// </summary>
        private static bool ShouldDumpProperty(string name, int depth)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string n = name.ToLowerInvariant();
            if (n.IndexOf("warrant") >= 0 ||
                n.IndexOf("wanted") >= 0 ||
                n.IndexOf("license") >= 0 ||
                n.IndexOf("stolen") >= 0 ||
                n.IndexOf("registration") >= 0 ||
                n.IndexOf("insurance") >= 0 ||
                n.IndexOf("valid") >= 0 ||
                n.IndexOf("status") >= 0 ||
                n.IndexOf("record") >= 0 ||
                n.IndexOf("crime") >= 0 ||
                n.IndexOf("citation") >= 0 ||
                n.IndexOf("arrest") >= 0 ||
                n.IndexOf("owner") >= 0 ||
                n.IndexOf("plate") >= 0)
                return true;

            return depth > 0 && (n == "value" || n == "name" || n == "type" || n == "state" || n == "reason");
        }

        /// <summary>
        /// Types printed directly with ToString instead of being walked member by member.
        /// </summary>
        private static bool IsSimpleType(Type t)
        {
            if (t == null) return false;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime);
        }

        private static string SafeToString(object obj)
        {
            try { return obj == null ? "" : obj.ToString(); }
            catch { return ""; }
        }

        private static string GetMemberString(object obj, string name)
        {
            object v = GetMemberObject(obj, name);
            return v == null ? "" : v.ToString();
        }

        /// <summary>
        /// Reads a member as a flag. It accepts a real bool, text that parses as a bool, or
        /// "yes"/"active" in any case. Missing members, other values and failures all read as
        /// false.
        /// </summary>
        private static bool GetMemberBool(object obj, string name)
        {
            object v = GetMemberObject(obj, name);
            if (v == null) return false;
            try
            {
                if (v is bool) return (bool)v;
                string s = v.ToString();
                bool b;
                if (bool.TryParse(s, out b)) return b;
                return string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "active", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks up a public instance property first and then a public field, with an exact,
        /// case-sensitive name. Any reflection or getter exception gives null.
        /// </summary>
        private static object GetMemberObject(object obj, string name)
        {
            if (obj == null || string.IsNullOrWhiteSpace(name))
                return null;
            try
            {
                Type t = obj.GetType();
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.CanRead)
                    return p.GetValue(obj, null);
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (f != null)
                    return f.GetValue(obj);
            }
            catch { }
            return null;
        }


        /// <summary>
        /// First looks for explicit "name=true", "name:true", "name=yes" or "name:yes" text for
        /// each requested name. It then tries phrase patterns, but each group is enabled only when
        /// the requested names mention that topic. For example, a call asking for "uninsured"
        /// enables the insurance phrases but not the registration ones, while asking for
        /// "suspicious" enables both.
        /// </summary>
        private static bool HasPositiveDangerFlag(string text, params string[] names)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string low = text.ToLowerInvariant();
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                if (string.IsNullOrWhiteSpace(n))
                    continue;
                n = n.ToLowerInvariant();
                // All searches are lowercase substring matches, so a requested name also matches
                // at the end of a longer key. For example, "wanted=true" is found inside
                // "ownerwanted=true".
                if (low.IndexOf(n + "=true") >= 0 || low.IndexOf(n + ":true") >= 0 || low.IndexOf(n + "=yes") >= 0 || low.IndexOf(n + ":yes") >= 0)
                    return true;
            }

            // The general phrases below count only for the kind of flag the names ask about.
            string asked = string.Join(" ", names).ToLowerInvariant();
            bool askedSuspicious = asked.IndexOf("suspicious") >= 0;
            bool registration = askedSuspicious || asked.IndexOf("registration") >= 0;
            bool insurance = askedSuspicious || asked.IndexOf("insurance") >= 0;

            if (asked.IndexOf("warrant") >= 0 && (low.IndexOf("active warrant") >= 0 || low.IndexOf("outstanding warrant") >= 0 || low.IndexOf("warrant issued") >= 0))
                return true;

            if (asked.IndexOf("stolen") >= 0 && (low.IndexOf("stolen vehicle") >= 0 || low.IndexOf("vehicle is stolen") >= 0 || low.IndexOf("isstolen=true") >= 0))
                return true;

            if ((askedSuspicious && low.IndexOf("suspicious vehicle") >= 0) || (insurance && low.IndexOf("uninsured=true") >= 0) ||
                (registration && low.IndexOf("registration=expired") >= 0) || (insurance && low.IndexOf("insurance=expired") >= 0) ||
                (registration && (low.IndexOf("registration=none") >= 0 || low.IndexOf("regstatus=none") >= 0)) ||
                (insurance && (low.IndexOf("insurance=none") >= 0 || low.IndexOf("insstatus=none") >= 0)) ||
                (registration && (low.IndexOf("unregistered") >= 0 || low.IndexOf("no registration") >= 0)) || (insurance && low.IndexOf("no insurance") >= 0))
                return true;

            return false;
        }

        /// <summary>
        /// Matches fixed "key=bad value" patterns as produced by the evidence dump, so it depends
        /// on the members being named with these license key words.
        /// </summary>
        private static bool HasLicenseIssue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string low = text.ToLowerInvariant();
            return low.IndexOf("elicensestate=suspended") >= 0 || low.IndexOf("elicensestate=expired") >= 0 || low.IndexOf("elicensestate=unlicensed") >= 0 ||
                   low.IndexOf("licensestate=suspended") >= 0 || low.IndexOf("licensestate=expired") >= 0 ||
                   low.IndexOf("license=suspended") >= 0 || low.IndexOf("license=expired") >= 0 || low.IndexOf("license=revoked") >= 0 || low.IndexOf("license=invalid") >= 0;
        }

        /// <summary>
        /// Judges a single license state value. Exact "valid", "none" or "false" are not bad, and
        /// otherwise any bad word as a substring is. For example, "Suspended" gives true and "none"
        /// gives false.
        /// </summary>
        private static bool IsLicenseBad(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string low = value.ToLowerInvariant();
            if (low == "valid" || low == "none" || low == "false")
                return false;

            return low.IndexOf("suspended") >= 0 || low.IndexOf("expired") >= 0 || low.IndexOf("unlicensed") >= 0 || low.IndexOf("revoked") >= 0 || low.IndexOf("invalid") >= 0;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, unmodified and untrimmed, or an
        /// empty string if none qualify.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i]))
                    return values[i];
            }
            return "";
        }

        /// <summary>
        /// Compares a waiting line's number with the latest number for its type. Numbers of zero or
        /// below, or a failure during the check, are never reported stale, which means the line
        /// plays.
        /// </summary>
        private static bool IsReturnSequenceStale(bool vehicleReturn, int returnSequence)
        {
            try
            {
                if (returnSequence <= 0)
                    return false;

                if (vehicleReturn)
                    return returnSequence != _vehicleReturnSequence;

                return returnSequence != _pedReturnSequence;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Truncates to max characters including the "..." suffix. For example, 300 characters with
        /// max 260 gives the first 257 characters plus "...". Blank input gives an empty string.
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
        /// Ped result shared between the reader methods and the audio pickers. The string fields
        /// start empty so pickers can lowercase them without null checks.
        /// </summary>
        private sealed class PedReturnInfo
        {
            public bool WarrantOrWanted;
            public bool LicenseIssue;
            public string LicenseState = "";
            public string Evidence = "";
            public string Source = "";
        }

        /// <summary>
        /// Vehicle result. The Issue flags drive the danger and attention choice, and the None
        /// flags decide between the quiet attention line and a danger line for paperwork.
        /// </summary>
        private sealed class VehicleReturnInfo
        {
            public bool Stolen;
            public bool Suspicious;
            public bool RegistrationIssue;
            public bool InsuranceIssue;
            public bool OwnerWanted;
            public bool OwnerLicenseIssue;
            /// <summary>
            /// None flags are set only from ReportsPlus status text. The reflection fallback leaves
            /// them false, so its paperwork issues always take the danger branch.
            /// </summary>
            public bool RegistrationNone;
            public bool InsuranceNone;
            public string RegistrationState = "";
            public string InsuranceState = "";
            public string Evidence = "";
            public string Source = "";
        }
    }
}
