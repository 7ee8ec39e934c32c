// Stand-in for RAGE Plugin Hook's InitializationFile: a plain INI reader and writer. Sections and
// keys match without regard to case; lines starting with ; or # are comments. Write rewrites the
// file at once, keeping its other lines as they are.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rage
{
    public sealed class InitializationFile
    {
        public InitializationFile(string fileName)
        {
            FileName = fileName;
        }

        private string FileName { get; set; }

        public bool Create()
        {
            if (File.Exists(FileName)) return true;
            string folder = Path.GetDirectoryName(FileName);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(FileName, "");
            return true;
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int index = Find(lines, section, key);
            if (index < 0) return defaultValue;
            string line = lines[index];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ReadString(section, key, null), out value) ? value : defaultValue;
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            int value;
            return int.TryParse(ReadString(section, key, null), out value) ? value : defaultValue;
        }

        public bool Write(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            string entry = key + "=" + value;
            int index = Find(lines, section, key);
            if (index >= 0)
            {
                lines[index] = entry;
            }
            else
            {
                int header = lines.FindIndex(l => IsSection(l, section));
                if (header < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                else
                {
                    int end = header + 1;
                    while (end < lines.Count && !lines[end].Trim().StartsWith("[")) end++;
                    while (end > header + 1 && lines[end - 1].Trim().Length == 0) end--;
                    lines.Insert(end, entry);
                }
            }
            Create();
            File.WriteAllLines(FileName, lines);
            return true;
        }

        private List<string> ReadLines()
        {
            return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName)) : new List<string>();
        }

        private static bool IsSection(string line, string section)
        {
            string t = line.Trim();
            return t.StartsWith("[") && t.EndsWith("]") && string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
        }

        private static int Find(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("["))
                {
                    inSection = IsSection(t, section);
                    continue;
                }
                if (!inSection || t.StartsWith(";") || t.StartsWith("#")) continue;
                int eq = t.IndexOf('=');
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}
