/*
 * Reads and writes single values of an ini file by rereading the whole file on every call, so
 * nothing stays open between calls and edits made by other programs are picked up on the next
 * call. IniReadValue and IniWriteValue walk the lines with the same rules: a bracketed line sets
 * the current section, KeyOf pulls the key out of a line, and Same compares names.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AndromedaEventSourceConfig
{
    /// <summary>
    /// A Windows-style ini file: "[section]" lines and "key=value" lines under them. Section and key
    /// names match without regard to case; a missing file, section or key gives the default.
    /// </summary>
    public sealed class IniFile : IDisposable
    {
        public string Path { get; private set; }

        public IniFile(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The first matching line wins, and lines before any section header never match because
        /// the current section is still null. Example: for "[Main]" then " Port = 8000 ", asking
        /// for ("main", "PORT") gives "8000".
        /// </summary>
        public string IniReadValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(Path))
                return defaultValue;
            string current = null;
            foreach (string raw in File.ReadAllLines(Path))
            {
                string line = raw.Trim();
                if (IsSection(line))
                {
                    // IsSection guarantees at least two characters, so "[]" gives an empty section
                    // name rather than an exception.
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (Same(current, section) && Same(KeyOf(line), key))
                {
                    // Only the first '=' splits the line, so "a=b=c" read with key "a" gives
                    // "b=c".
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Replaces the key's value, or adds the key at the end of its section, or adds the section
        /// at the end of the file.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            // A missing file is treated as an empty one, so the first write creates it.
            var lines = new List<string>(File.Exists(Path) ? File.ReadAllLines(Path) : new string[0]);
            string current = null;
            // Stays -1 until the wanted section header is seen; afterwards it is the index just
            // past the header or past the section's last non-empty line.
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (IsSection(line))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (Same(current, section))
                        sectionEnd = i + 1;
                }
                else if (Same(current, section))
                {
                    if (Same(KeyOf(line), key))
                    {
                        // Rewrites the line with the stored key's spelling but without its
                        // indentation or the spaces around '='.
                        lines[i] = string.Format("{0}={1}", KeyOf(line), value);
                        File.WriteAllLines(Path, lines);
                        return;
                    }
                    // Blank lines don't move the insert point, so a new key goes after the last
                    // non-empty line and before trailing blank lines. Example:
                    // ["[A]","x=1","","[B]"] plus y=2 gives ["[A]","x=1","y=2","","[B]"].
                    if (line.Length > 0)
                        sectionEnd = i + 1;
                }
            }
            if (sectionEnd < 0)
            {
                lines.Add(string.Format("[{0}]", section));
                sectionEnd = lines.Count;
            }
            lines.Insert(sectionEnd, string.Format("{0}={1}", key, value));
            File.WriteAllLines(Path, lines);
        }

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private static bool IsSection(string line)
        {
            return line.StartsWith("[") && line.EndsWith("]");
        }

        private static string KeyOf(string line)
        {
            int eq = line.IndexOf('=');
            // '=' must not be the first character, and lines starting with ';' are never keys.
            return eq > 0 && !line.StartsWith(";") ? line.Substring(0, eq).Trim() : null;
        }

        private static bool Same(string a, string b)
        {
            // A null first argument never matches, which is what keeps lines outside any section
            // from matching.
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
