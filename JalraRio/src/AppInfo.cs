using System;
using System.Collections.Generic;

namespace JalraRio
{
    public class AppInfo
    {
        public const string Version   = "1.2.4";
        public const string BuildDate = "2026-10-04";

        /// <summary>从 about.txt 读取 contact=、update_url= 行，任意行数；#开头或空行忽略。</summary>
        public static Dictionary<string, object> Load()
        {
            var contacts = new List<string>();
            string upd = "";
            string path = System.IO.Path.Combine(AppEntry.BaseDir, "about.txt");
            if (System.IO.File.Exists(path))
            {
                foreach (var raw in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    int i = line.IndexOf('=');
                    // A line with no '=' or starting with '=' has no key and is skipped.
                    if (i <= 0) continue;
                    string key = line.Substring(0, i).Trim().ToLowerInvariant();
                    string val = line.Substring(i + 1).Trim();
                    // Every non-empty contact line is kept in file order, while a later update_url
                    // replaces an earlier one and may be empty.
                    if (key == "contact" && val.Length > 0) contacts.Add(val);
                    else if (key == "update_url") upd = val;
                }
            }
            // The contacts list is never empty, so callers can show it as is.
            if (contacts.Count == 0) contacts.Add("联系方式未填写（程序目录 about.txt）");
            var d = new Dictionary<string, object>();
            d["version"]    = Version;
            d["build"]      = BuildDate;
            d["contacts"]   = contacts;
            d["update_url"] = upd;
            return d;
        }
    }
}
