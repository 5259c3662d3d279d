/*
 * Finds one value in an INI file by scanning its lines in order while remembering the most recent
 * [section] header. It returns the trimmed text after the first '=' on the first line in the
 * requested section whose key matches. Section and key names are compared case-insensitively.
 */
using System;
using System.IO;

namespace MultiPdfWebsocket.Common
{
    /// <summary>
    /// INI配置文件读取
    /// </summary>
    class ConfigIni
    {
        /// <summary>
        /// 读取INI文件中指定节、键的值
        /// </summary>
        /// <param name="section">节名</param>
        /// <param name="key">键名</param>
        /// <param name="file">INI文件路径</param>
        /// <returns>键值(文件、节或键不存在时为空字符串)</returns>
        public string ProfileReadValue(string section, string key, string file)
        {
            if (!File.Exists(file))
            {
                return "";
            }
            string current = "";
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.Contains("="))
                {
                    // Splitting at the first '=' lets a value contain '=' itself. For example, the
                    // line " Url = a=b " in the requested section, looked up with key "url",
                    // yields "a=b".
                    int index = line.IndexOf('=');
                    if (string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(index + 1).Trim();
                    }
                }
            }
            // Also reached when the file exists but lacks the section or the key, so a caller
            // cannot tell a missing key from an empty value.
            return "";
        }
    }
}
