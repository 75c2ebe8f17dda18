using System;
using System.Collections.Generic;
using System.IO;

namespace Com.Torbevex.Styx
{
    /// <summary>
    /// An ini file of "[section]" and "key=value" lines; names match in any case. Reads the file on
    /// each get, so values written by another instance are seen.
    /// </summary>
    class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Get gives null when the file, the section or the key is missing. Set replaces the key's
        /// line, or adds it at the end of its section, or adds the section at the end of the file;
        /// it creates the file and its folder.
        /// </summary>
        public string this[string section, string key]
        {
            get
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                string current = null;
                foreach (string line in File.ReadAllLines(path))
                {
                    string value;
                    if (IsSection(line, ref current) || !Same(current, section))
                    {
                        continue;
                    }
                    if (IsKey(line, key, out value))
                    {
                        return value;
                    }
                }
                return null;
            }
            set
            {
                var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                string entry = key + "=" + value;
                string current = null;
                int insertAt = -1;
                bool replaced = false;
                for (int i = 0; i < lines.Count && !replaced; i++)
                {
                    string old;
                    bool header = IsSection(lines[i], ref current);
                    if (!Same(current, section))
                    {
                        continue;
                    }
                    replaced = !header && IsKey(lines[i], key, out old);
                    if (replaced)
                    {
                        lines[i] = entry;
                    }
                    else if (header || lines[i].Trim().Length > 0)
                    {
                        insertAt = i + 1;
                    }
                }
                if (!replaced)
                {
                    if (insertAt < 0)
                    {
                        lines.Add("[" + section + "]");
                        insertAt = lines.Count;
                    }
                    lines.Insert(insertAt, entry);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllLines(path, lines);
            }
        }

        private static bool IsSection(string line, ref string section)
        {
            line = line.Trim();
            if (!line.StartsWith("[") || !line.EndsWith("]"))
            {
                return false;
            }
            section = line.Substring(1, line.Length - 2).Trim();
            return true;
        }

        private static bool IsKey(string line, string key, out string value)
        {
            int eq = line.IndexOf('=');
            value = eq < 0 ? null : line.Substring(eq + 1).Trim();
            return eq >= 0 && Same(line.Substring(0, eq).Trim(), key);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
