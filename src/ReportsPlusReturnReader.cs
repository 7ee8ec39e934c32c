/*
 * Looks up a pedestrian by name or a vehicle by plate in ReportsPlus data files and turns the
 * first matching record into status flags. Each lookup builds an ordered list of candidate files,
 * starting with the configured folder and then fixed relative folders. It searches the files in
 * that order and returns the first match found. Each file holds records separated by '|', and each
 * record is a set of '&'-separated key=value pairs. Matching field values are read through loose
 * text tests that look for positive, negated and bad-status words. A disabled lookup, blank input,
 * no match or a failure all return an object whose Found is false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AIDispatch
{
    /// <summary>
    /// Result of a lookup: the flags default to false and the strings to "", so callers need no
    /// null checks. Found is set true only when SearchRecords matches a record.
    /// </summary>
    internal sealed class ReportsPlusReturnInfo
    {
        public bool Found;
        public bool WarrantOrWanted;
        public bool LicenseIssue;
        public bool Stolen;
        public bool RegistrationIssue;
        public bool InsuranceIssue;
        public bool OwnerWanted;
        public bool OwnerLicenseIssue;
        public string VehicleRegistrationStatus = "";
        public string VehicleInsuranceStatus = "";
        public string SourceFile = "";
        public string Evidence = "";
    }

    internal static class ReportsPlusReturnReader
    {
        public static ReportsPlusReturnInfo TryFindPedByName(string fullName)
        {
            ReportsPlusReturnInfo info = new ReportsPlusReturnInfo();

            // Returns the empty result without touching any file, so Found stays false.
            if (!Settings.ReportsPlusLookupEnabled || string.IsNullOrWhiteSpace(fullName))
            {
                return info;
            }

            try
            {
                string target = NormalizeName(fullName);
                if (string.IsNullOrWhiteSpace(target)) return info;

                // The files are searched in list order, so a match in the configured folder wins
                // over the same name in the fixed folders.
                string[] files = CandidatePedFiles();

                for (int i = 0; i < files.Length; i++)
                {
                    string resolved = ResolveExistingPath(files[i]);
                    if (string.IsNullOrWhiteSpace(resolved)) continue;

                    // SearchRecords catches its own read errors, so a file that fails to read just
                    // yields Found false and the loop moves on to the next file.
                    ReportsPlusReturnInfo found = SearchRecords(resolved, target, true);
                    if (found.Found)
                    {
                        return found;
                    }
                }
            }
            catch (Exception ex)
            {
                info.Evidence = "ReportsPlus ped lookup failed: " + ex.Message;
            }

            return info;
        }

        public static ReportsPlusReturnInfo TryFindVehicleByPlate(string plate)
        {
            ReportsPlusReturnInfo info = new ReportsPlusReturnInfo();

            if (!Settings.ReportsPlusLookupEnabled || string.IsNullOrWhiteSpace(plate))
            {
                return info;
            }

            try
            {
                // Both sides are compared in the same normalized form, so "ab 12-cd" here matches
                // a stored "AB12CD".
                string target = NormalizePlate(plate);
                if (string.IsNullOrWhiteSpace(target)) return info;

                string[] files = CandidateVehicleFiles();

                for (int i = 0; i < files.Length; i++)
                {
                    string resolved = ResolveExistingPath(files[i]);
                    if (string.IsNullOrWhiteSpace(resolved)) continue;

                    ReportsPlusReturnInfo found = SearchRecords(resolved, target, false);
                    if (found.Found)
                    {
                        return found;
                    }
                }
            }
            catch (Exception ex)
            {
                info.Evidence = "ReportsPlus vehicle lookup failed: " + ex.Message;
            }

            return info;
        }

        private static ReportsPlusReturnInfo SearchRecords(string path, string target, bool ped)
        {
            ReportsPlusReturnInfo info = new ReportsPlusReturnInfo();

            try
            {
                string text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text)) return info;

                // Empty entries are dropped, so leading, trailing or doubled '|' separators do not
                // produce blank records.
                string[] records = text.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                for (int ri = 0; ri < records.Length; ri++)
                {
                    Dictionary<string, string> map = ParseRecord(records[ri]);
                    if (map.Count == 0) continue;

                    bool match = false;

                    if (ped)
                    {
                        string name = Get(map, "name");
                        string owner = Get(map, "owner");
                        string normalizedName = NormalizeName(name);
                        string normalizedOwner = NormalizeName(owner);

                        // A partial match takes whole words only.
                        string paddedTarget = " " + target + " ";
                        string paddedName = " " + normalizedName + " ";
                        string paddedOwner = " " + normalizedOwner + " ";

                        match =
                            (!string.IsNullOrWhiteSpace(normalizedName) &&
                            (normalizedName == target || paddedName.IndexOf(paddedTarget) >= 0 || paddedTarget.IndexOf(paddedName) >= 0))
                            ||
                            (!string.IsNullOrWhiteSpace(normalizedOwner) &&
                            (normalizedOwner == target || paddedOwner.IndexOf(paddedTarget) >= 0 || paddedTarget.IndexOf(paddedOwner) >= 0));
                    }
                    else
                    {
                        // The licenseplate key is preferred, and plate is used only when
                        // licenseplate is absent or blank.
                        string plate = FirstNonEmpty(
                            Get(map, "licenseplate"),
                            Get(map, "plate")
                        );

                        match = NormalizePlate(plate) == target;
                    }

                    // Only the first matching record in the file is used; any later records for
                    // the same person or plate are ignored.
                    if (match)
                    {
                        ReportsPlusReturnInfo parsed = ped ? BuildPedInfo(map) : BuildVehicleInfo(map);
                        parsed.Found = true;
                        parsed.SourceFile = path;
                        return parsed;
                    }
                }
            }
            catch (Exception ex)
            {
                info.Evidence = "ReportsPlus search failed for " + path + ": " + ex.Message;
            }

            return info;
        }

        private static Dictionary<string, string> ParseRecord(string record)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(record)) return map;

            string[] parts = record.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                // Skips parts with no '=' and parts whose key would be empty (eq == 0). The value
                // is everything after the first '=', so "a=b=c" gives key "a" and value "b=c".
                if (eq <= 0) continue;

                string key = parts[i].Substring(0, eq).Trim().ToLowerInvariant();
                string value = parts[i].Substring(eq + 1).Trim();

                // A key that appears twice keeps its last value.
                if (!map.ContainsKey(key))
                {
                    map.Add(key, value);
                }
                else
                {
                    map[key] = value;
                }
            }

            return map;
        }

        private static ReportsPlusReturnInfo BuildPedInfo(Dictionary<string, string> map)
        {
            ReportsPlusReturnInfo info = new ReportsPlusReturnInfo();

            // When there is no iswanted or wanted value, the owner's wanted field on a vehicle
            // record is used instead, which lets the owner-name match from SearchRecords still
            // report warrants.
            string wanted = FirstNonEmpty(
                Get(map, "iswanted"),
                Get(map, "wanted"),
                Get(map, "owneriswanted")
            );

            string license = FirstNonEmpty(
                Get(map, "licensestatus"),
                Get(map, "license"),
                Get(map, "driverlicense"),
                Get(map, "ownerlicensestate")
            );

            string parole = Get(map, "isonparole");
            string probation = Get(map, "isonprobation");

            // "Warrant Active" sets the flag, while "No warrant" does not because IsNegated finds
            // "no". "Inactive" contains "active", but it is also caught as a negation.
            if (IsPositive(wanted) || (ContainsAny(wanted, "wanted", "warrant", "active") && !IsNegated(wanted)))
            {
                info.WarrantOrWanted = true;
            }

            if (IsBadStatus(license))
            {
                info.LicenseIssue = true;
            }

            // Parole and probation are only recorded in Evidence and never set a flag.
            info.Evidence =
                "ReportsPlusPed name=" + Get(map, "name") +
                "; iswanted=" + wanted +
                "; licensestatus=" + license +
                "; parole=" + parole +
                "; probation=" + probation + ";";

            return info;
        }

        private static ReportsPlusReturnInfo BuildVehicleInfo(Dictionary<string, string> map)
        {
            ReportsPlusReturnInfo info = new ReportsPlusReturnInfo();

            string stolen = FirstNonEmpty(
                Get(map, "isstolen"),
                Get(map, "stolen")
            );

            string registration = FirstNonEmpty(
                Get(map, "registration"),
                Get(map, "regstatus")
            );

            string insurance = FirstNonEmpty(
                Get(map, "insurance"),
                Get(map, "insstatus")
            );

            string ownerWanted = Get(map, "owneriswanted");
            string ownerLicense = Get(map, "ownerlicensestate");

            if (IsPositive(stolen) || (ContainsAny(stolen, "stolen") && !IsNegated(stolen)))
            {
                info.Stolen = true;
            }

            // An exact "None" registration passes IsBadStatus as clear, but
            // IsReportsPlusVehicleNoneStatus still flags it. For vehicles, therefore, "None"
            // counts as an issue.
            if (IsBadStatus(registration) || IsReportsPlusVehicleNoneStatus(registration))
            {
                info.RegistrationIssue = true;
            }

            if (IsBadStatus(insurance) || IsReportsPlusVehicleNoneStatus(insurance))
            {
                info.InsuranceIssue = true;
            }

            if (IsPositive(ownerWanted) || (ContainsAny(ownerWanted, "wanted", "warrant", "active") && !IsNegated(ownerWanted)))
            {
                info.OwnerWanted = true;
            }

            if (IsBadStatus(ownerLicense))
            {
                info.OwnerLicenseIssue = true;
            }

            info.VehicleRegistrationStatus = registration ?? "";
            info.VehicleInsuranceStatus = insurance ?? "";

            info.Evidence =
                "ReportsPlusVehicle plate=" + Get(map, "licenseplate") +
                "; isstolen=" + stolen +
                "; registration=" + registration +
                "; insurance=" + insurance +
                "; owner=" + Get(map, "owner") +
                "; owneriswanted=" + ownerWanted +
                "; ownerlicensestate=" + ownerLicense + ";";

            return info;
        }

        /// <summary>
        /// The configured folder comes first. The fixed relative folders follow and resolve against
        /// the current directory.
        /// </summary>
        private static string[] CandidatePedFiles()
        {
            string folder = Settings.ReportsPlusDataFolder;
            List<string> list = new List<string>();

            AddCandidate(list, folder, "ServerWorldPeds.data");
            AddCandidate(list, folder, "worldPeds.data");
            AddCandidate(list, folder, "lookup.data");

            AddCandidate(list, @"ReportsPlus\data", "worldPeds.data");
            AddCandidate(list, @"ReportsPlus\data", "lookup.data");
            AddCandidate(list, @"ReportsPlus\serverData", "ServerWorldPeds.data");
            AddCandidate(list, @"ReportsPlusApplication\ReportsPlus\serverData", "ServerWorldPeds.data");
            AddCandidate(list, @"ReportsPlusApplication\ReportsPlus\serverData", "lookup.data");

            return list.ToArray();
        }

        private static string[] CandidateVehicleFiles()
        {
            string folder = Settings.ReportsPlusDataFolder;
            List<string> list = new List<string>();

            AddCandidate(list, folder, "ServerWorldCars.data");
            AddCandidate(list, folder, "worldCars.data");
            AddCandidate(list, folder, "trafficStop.data");
            AddCandidate(list, folder, "lookup.data");

            AddCandidate(list, @"ReportsPlus\data", "worldCars.data");
            AddCandidate(list, @"ReportsPlus\data", "trafficStop.data");
            AddCandidate(list, @"ReportsPlus\data", "lookup.data");
            AddCandidate(list, @"ReportsPlus\serverData", "ServerWorldCars.data");
            AddCandidate(list, @"ReportsPlusApplication\ReportsPlus\serverData", "ServerWorldCars.data");
            AddCandidate(list, @"ReportsPlusApplication\ReportsPlus\serverData", "trafficStop.data");
            AddCandidate(list, @"ReportsPlusApplication\ReportsPlus\serverData", "lookup.data");

            return list.ToArray();
        }

        private static void AddCandidate(List<string> list, string folder, string file)
        {
            if (string.IsNullOrWhiteSpace(file)) return;
            // A blank configured folder is skipped entirely rather than combined into a bare file
            // name.
            if (string.IsNullOrWhiteSpace(folder)) return;

            string path = Path.Combine(folder, file);

            // The case-insensitive duplicate check keeps a path from being searched twice when the
            // configured folder equals one of the fixed folders.
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], path, StringComparison.OrdinalIgnoreCase)) return;
            }

            list.Add(path);
        }

        private static string ResolveExistingPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";

            try
            {
                // Returns the path as given if it exists, then tries the full path. An invalid
                // path that makes either call throw yields "", and the caller skips it.
                if (File.Exists(path)) return path;

                string full = Path.GetFullPath(path);

                if (File.Exists(full)) return full;

                return "";
            }
            catch
            {
                return "";
            }
        }

        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            // Example: "~y~Name: John  O'Neil~s~" loses its color codes and prefix, becomes " john
            // oneil" after character filtering, and ends as "john oneil" after collapsing and
            // trimming.
            string lower = value.ToLowerInvariant();

            // Strip common GTA/GXT color codes and ReportsPlus display prefixes.
            lower = lower.Replace("~y~", "");
            lower = lower.Replace("~s~", "");
            lower = lower.Replace("name:", "");

            string clean = "";
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                // Only the plain space is kept, so a tab between words is dropped and joins them,
                // as in "john\tsmith" becoming "johnsmith".
                if (char.IsLetterOrDigit(c) || c == ' ')
                {
                    clean += c;
                }
            }

            // Repeats until no double space is left, because one Replace pass turns three spaces
            // into two.
            while (clean.IndexOf("  ") >= 0)
            {
                clean = clean.Replace("  ", " ");
            }

            return clean.Trim();
        }

        private static string NormalizePlate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            string upper = value.ToUpperInvariant();
            string clean = "";

            // Keeps only letters and digits, so spaces, dashes and other punctuation do not affect
            // plate comparison.
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (char.IsLetterOrDigit(c)) clean += c;
            }

            return clean;
        }

        private static string Get(Dictionary<string, string> map, string key)
        {
            if (map == null || string.IsNullOrWhiteSpace(key)) return "";

            string value;
            if (!map.TryGetValue(key, out value)) return "";

            return value;
        }

        /// <summary>
        /// Exact-match check for the "none" style values that mark missing vehicle registration or
        /// insurance.
        /// </summary>
        private static bool IsReportsPlusVehicleNoneStatus(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;

            string s = value.Trim().ToLowerInvariant();

            return
                s == "none" ||
                s == "no insurance" ||
                s == "uninsured" ||
                s == "no registration" ||
                s == "unregistered";
        }

        /// <summary>
        /// Exact-token test only. "Yes" is positive, but "yes, wanted" is not and is left to the
        /// ContainsAny path.
        /// </summary>
        private static bool IsPositive(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;

            string s = value.Trim().ToLowerInvariant();

            return
                s == "true" ||
                s == "yes" ||
                s == "active" ||
                s == "wanted" ||
                s == "stolen";
        }

        private static bool IsNegated(string value)
        {
            // "not wanted", "no warrant", "warrant inactive", "not stolen".
            return !string.IsNullOrWhiteSpace(value) &&
                System.Text.RegularExpressions.Regex.IsMatch(value, @"\b(not|no|inactive)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool IsBadStatus(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;

            string s = value.Trim().ToLowerInvariant();

            // Exact clear values are checked first. A bare "None" is therefore not bad here, while
            // text like "none on file" still hits the "none" substring below.
            if (
                s == "valid" ||
                s == "clear" ||
                s == "none" ||
                s == "false" ||
                s == "no" ||
                s == "no value provided")
            {
                return false;
            }

            // Substring tests: "Suspended" and "Invalid" are bad. "Not valid" is bad too, because
            // it is not exactly "valid" and contains "not valid".
            return ContainsAny(
                s,
                "suspended",
                "expired",
                "revoked",
                "invalid",
                "unlicensed",
                "none",
                "uninsured",
                "not valid"
            );
        }

        /// <summary>
        /// Case-insensitive substring search that skips blank needles and returns false for a blank
        /// value.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value) || needles == null) return false;

            string s = value.ToLowerInvariant();

            for (int i = 0; i < needles.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(needles[i])) continue;
                if (s.IndexOf(needles[i].ToLowerInvariant()) >= 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Whitespace-only entries count as empty, and "" is returned when all entries are blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";

            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i];
            }

            return "";
        }
    }
}
