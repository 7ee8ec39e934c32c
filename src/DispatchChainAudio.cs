/*
 * Keeps a case-insensitive map from chain-prompt keys to audio description strings and plays
 * entries through ScannerAudio. Load rebuilds the map: it clears it, adds the built-in defaults,
 * then lays key=value lines from an optional mapping file over them, so a file entry replaces a
 * default with the same key. GetAudio, HasAudio and Play all read this one static map. Until Load
 * runs the map is empty, so every lookup returns an empty string and Play returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AIDispatch
{
    internal static class DispatchChainAudio
    {
        /// <summary>
        /// Keys compare ignoring case, so "Backup_Code2" in the mapping file replaces the default
        /// "backup_code2". Values are stored as written and handed unchanged to
        /// ScannerAudio.PlayCustomAudio.
        /// </summary>
        private static readonly Dictionary<string, string> _audio = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// iniPath is used only to find the folder for a relative mapping-file path. Any exception
        /// is logged and swallowed, and the map keeps whatever it holds at that moment, normally at
        /// least the defaults.
        /// </summary>
        public static void Load(string iniPath)
        {
            try
            {
                // Clearing before re-adding the defaults means each reload starts from the same
                // baseline, so no keys survive from a file read earlier.
                _audio.Clear();
                AddDefaults();

                // An empty or whitespace setting means the defaults alone are used.
                string file = Settings.ChainAudioFile;
                if (string.IsNullOrWhiteSpace(file))
                    return;

                if (!Path.IsPathRooted(file))
                {
                    // A relative name resolves beside the ini file. If iniPath has no directory
                    // part, plugins/LSPDFR relative to the working directory is used instead.
                    string folder = Path.GetDirectoryName(iniPath);
                    if (string.IsNullOrWhiteSpace(folder))
                        folder = Path.Combine("plugins", "LSPDFR");
                    file = Path.Combine(folder, file);
                }

                // A missing file is not treated as an error, and the defaults stay in effect.
                if (!File.Exists(file))
                {
                    Logger.Log("Chain audio file not found, using defaults: " + file);
                    return;
                }

                foreach (string raw in File.ReadAllLines(file))
                {
                    // Blank lines and lines starting with # or ; are skipped as comments.
                    string line = raw == null ? "" : raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                        continue;

                    // Only the first '=' splits the line, so "a = b=c" yields key "a" and value
                    // "b=c". The test eq <= 0 skips lines with no '=' and lines that start with
                    // '='.
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                        continue;

                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // A line like "thank_you =" stores an empty value. GetAudio then returns ""
                    // and HasAudio returns false, which switches that default off. When a key
                    // appears twice in the file, the later line wins.
                    if (key.Length > 0)
                        _audio[key] = value;
                }

                // The count includes the defaults as well as the entries from the file.
                Logger.Log("Loaded chain audio mappings from " + file + " count=" + _audio.Count);
            }
            catch (Exception ex)
            {
                Logger.Log("DispatchChainAudio.Load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Built-in mappings, written before the file is read. Some values join several file:
        /// entries with '|' or ' + '. Those separators stay inside the string, and PlayCustomAudio
        /// interprets them.
        /// </summary>
        private static void AddDefaults()
        {
            _audio["prompt_backup_code"] = "file:AIDispatch/Backup/ask_code2_or_code3_for_units.wav|file:AIDispatch/Backup/ask_code2_or_code3.wav";
            _audio["backup_code2"] = "file:AIDispatch/Backup/send_units_code2.wav";
            _audio["backup_code3"] = "file:AIDispatch/Backup/send_units_code3.wav";
            _audio["multiple_units_code2"] = "file:AIDispatch/Backup/send_multiple_units_code2.wav";
            _audio["multiple_units_code3"] = "file:AIDispatch/Backup/send_multiple_units_code3.wav";

            _audio["prompt_multiple_ems"] = "file:AIDispatch/Services/multiple_injured_need_ems.wav";
            _audio["multiple_ems_responding"] = "file:AIDispatch/Services/multiple_ems_responding.wav";
            _audio["prompt_multiple_fire"] = "file:AIDispatch/Services/large_fire_need_more_fire.wav";
            _audio["multiple_fire_responding"] = "file:AIDispatch/Services/multiple_fire_responding.wav";
            _audio["multiple_tow_responding"] = "file:AIDispatch/Services/multiple_tow_responding.wav";
            _audio["multiple_transport_responding"] = "file:AIDispatch/Services/multiple_transport_responding.wav";

            _audio["danger_ped_warrant"] = "file:AIDispatch/PedReturns/subject_has_warrant.wav + file:AIDispatch/Backup/proceed_with_caution.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_ped_wanted"] = "file:AIDispatch/PedReturns/subject_wanted.wav + file:AIDispatch/Backup/proceed_with_caution.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_ped_license"] = "file:AIDispatch/PedReturns/subject_license_suspended.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_ped_license_expired"] = "file:AIDispatch/PedReturns/subject_license_expired.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_ped_no_license"] = "file:AIDispatch/PedReturns/subject_no_license.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_vehicle_stolen"] = "file:AIDispatch/PlateReturns/vehicle_reported_stolen.wav + file:AIDispatch/Backup/proceed_with_caution.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_vehicle_suspicious"] = "file:AIDispatch/Backup/proceed_with_caution.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_vehicle_registration"] = "file:AIDispatch/PlateReturns/vehicle_registration_expired.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_vehicle_insurance"] = "file:AIDispatch/PlateReturns/vehicle_no_insurance.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_vehicle_registration_insurance"] = "file:AIDispatch/PlateReturns/vehicle_registration_expired.wav + file:AIDispatch/PlateReturns/vehicle_no_insurance.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_owner_wanted"] = "file:AIDispatch/PlateReturns/registered_owner_wanted.wav + file:AIDispatch/Backup/do_you_need_backup.wav";
            _audio["danger_owner_license"] = "file:AIDispatch/PlateReturns/registered_owner_license_suspended.wav + file:AIDispatch/Backup/do_you_need_backup.wav";

            _audio["attention_vehicle_registration"] = "file:AIDispatch/PlateReturns/vehicle_registration_expired.wav";
            _audio["attention_vehicle_insurance"] = "file:AIDispatch/PlateReturns/vehicle_no_insurance.wav";
            _audio["attention_vehicle_registration_insurance"] = "file:AIDispatch/PlateReturns/vehicle_registration_expired.wav + file:AIDispatch/PlateReturns/vehicle_no_insurance.wav";
            _audio["danger_backup_quantity_code"] = "file:AIDispatch/Backup/ask_code2_or_code3_for_units.wav|file:AIDispatch/Backup/ask_code2_or_code3.wav";

            _audio["clean_ped_clear"] = "file:AIDispatch/PedReturns/subject_clear.wav|file:AIDispatch/PedReturns/driver_clear.wav";
            _audio["clean_ped_license_valid"] = "file:AIDispatch/PedReturns/subject_clear_license_valid.wav|file:AIDispatch/PedReturns/driver_clear_license_valid.wav|file:AIDispatch/PedReturns/subject_clear_no_active_warrants.wav";
            _audio["clean_vehicle_plate"] = "file:AIDispatch/PlateReturns/plate_clear.wav";
            _audio["clean_vehicle_registration_insurance"] = "file:AIDispatch/PlateReturns/plate_clear_registration_insurance_valid.wav";
            _audio["clean_owner_clear"] = "file:AIDispatch/PlateReturns/registered_owner_clear.wav";
            _audio["clean_owner_license_valid"] = "file:AIDispatch/PlateReturns/registered_owner_clear_license_valid.wav";

            _audio["thank_you"] = "file:AIDispatch/General/ten_four.wav|file:AIDispatch/General/no_problem.wav|file:AIDispatch/General/copy_that.wav";
            _audio["negative_cancel"] = "file:AIDispatch/General/negative_cancel.wav";
            _audio["repeat_last"] = "file:AIDispatch/General/repeat_last.wav";
            _audio["ai_service_error"] = "file:AIDispatch/General/ai_service_error.wav";
        }

        /// <summary>
        /// Returns true only for a mapping that is not blank, so a key mapped to an empty string
        /// counts as missing.
        /// </summary>
        public static bool HasAudio(string key)
        {
            string value = GetAudio(key);
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Never returns null: a blank key, a missing key or a null value all give "". The key is
        /// trimmed before the lookup, so " thank_you " finds "thank_you".
        /// </summary>
        public static string GetAudio(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "";

            string value;
            if (_audio.TryGetValue(key.Trim(), out value))
                return value ?? "";

            return "";
        }

        /// <summary>
        /// Returns false without calling ScannerAudio when the key has no usable mapping. Otherwise
        /// it returns whatever PlayCustomAudio returns.
        /// </summary>
        public static bool Play(string key)
        {
            string value = GetAudio(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                Logger.Log("Chain audio missing for key=" + key);
                return false;
            }

            return ScannerAudio.PlayCustomAudio(value);
        }
    }
}
