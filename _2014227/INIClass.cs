using System;
using System.Collections.Generic;
using System.IO;

namespace _2014227
{
    /// <summary>
    /// Reads and writes a plain [SECTION] / key=value file kept in a folder beside the add-in DLLs,
    /// e.g. new INIClass("config.ini", "Browser") is Browser\config.ini, shared with the companion windows.
    /// </summary>
    public class INIClass
    {
        private readonly string filePath;

        public INIClass(string fileName, string folder)
        {
            string addinFolder = Path.GetDirectoryName(typeof(INIClass).Assembly.Location);
            filePath = Path.Combine(Path.Combine(addinFolder, folder), fileName);
        }

        /// <summary>
        /// Returns the value of key in section, or "" when the file, the section or the key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(filePath))
            {
                return "";
            }
            string current = null;
            foreach (string line in File.ReadAllLines(filePath))
            {
                string text = line.Trim();
                string header = Header(text);
                if (header != null)
                {
                    current = header;
                }
                else if (SameName(current, section) && IsKey(text, key))
                {
                    return text.Substring(text.IndexOf('=') + 1).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Sets key in section to value, creating the file, the section or the key when missing;
        /// every other line is kept.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(filePath) ? new List<string>(File.ReadAllLines(filePath)) : new List<string>();
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                string header = Header(text);
                if (header != null)
                {
                    current = header;
                    if (SameName(current, section))
                    {
                        sectionEnd = i + 1;
                    }
                }
                else if (SameName(current, section))
                {
                    if (IsKey(text, key))
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(filePath, lines.ToArray());
                        return;
                    }
                    if (text.Length > 0)
                    {
                        sectionEnd = i + 1;
                    }
                }
            }
            if (sectionEnd < 0)
            {
                lines.Add("[" + section + "]");
                sectionEnd = lines.Count;
            }
            lines.Insert(sectionEnd, key + "=" + value);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, lines.ToArray());
        }

        /// <summary>The section name of a "[SECTION]" line, else null.</summary>
        private static string Header(string text)
        {
            return text.StartsWith("[") && text.EndsWith("]") ? text.Substring(1, text.Length - 2).Trim() : null;
        }

        private static bool IsKey(string text, string key)
        {
            return text.Contains("=") && SameName(text.Remove(text.IndexOf('=')).Trim(), key);
        }

        private static bool SameName(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
