using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// Reads keys of an INI file ([Section] then Key=Value lines; ';' starts a comment).
    /// </summary>
    public class VNIniMgr
    {
        private readonly string _path;

        public VNIniMgr(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The value, or "" when the file, section or key is missing. Names match in any case.
        /// </summary>
        public string Read(string key, string section)
        {
            if (!File.Exists(_path))
                return "";
            string current = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith(";") && line.Contains("=") &&
                         String.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                {
                    int eq = line.IndexOf('=');
                    if (String.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }
    }
}
