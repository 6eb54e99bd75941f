/*
 * Compares this machine against a tab-separated check list and collects the rows it fails into
 * AppInformation.CheckErrorList. CheckAll loads the list into the shared checkInfomationList, then
 * runs the CPU, GPU, VRAM, RAM, process, installed-software and registry checks in that order,
 * each taking only the rows of its own category. The name checks gather strings from WMI, the
 * process table or the registry and match them with CheckRegexSplite, a comma-separated set of
 * wildcard patterns, while the memory checks compare a size in megabytes with the measured amount.
 * A row whose Flag is Need fails when nothing matches; any other flag fails when something does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace ZenroTro.InsManager.Source.Checker
{
    /// <summary>
    /// All members are static and share checkInfomationList, so LoadCheckList must succeed before
    /// any Check method runs; CheckAll enforces that order.
    /// </summary>
    class Checker
    {
        /// <summary>
        /// Null until LoadCheckList runs, then replaced by a new list on each load; every check
        /// method reads it without a null test.
        /// </summary>
        private static List<CheckInfomation> checkInfomationList;

        /// <summary>
        /// [INS] Check installing application
        /// </summary>
        /// <returns></returns>
        private static bool CheckInstallSoftware()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckInstallSoftware()");

            // Rows are filtered by category only; the Flag decides below whether a match or a
            // missing match is the failure.
            var checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.INS; });
            // Holds DisplayName strings from the four Uninstall locations, so one application
            // registered in several of them appears several times.
            var progList = GetApplicationListFromRegistry();

            foreach (CheckInfomation info in checkInfos)
            {
                bool hit = false;

                foreach (string prog in progList)
                {
                    // Any comma-separated pattern in Keyword may match, e.g. Keyword "Foo*,Bar
                    // Tool" hits both "Foo Viewer 2" and "Bar Tool".
                    if (CheckRegexSplite(prog, info.Keyword))
                    {
                        // A match on a row not flagged Need means unwanted software is present, so
                        // that row is recorded as an error.
                        if (info.Flag != CheckFlag.Need)
                        {
                            AppInformation.CheckErrorList.Add(info);
                        }

                        hit = true;
                        // Stopping at the first match means each row is added to CheckErrorList at
                        // most once here.
                        break;
                    }
                }

                // A Need row with no matching application at all is the failure case for required
                // software.
                if (info.Flag == CheckFlag.Need && !hit)
                {
                    AppInformation.CheckErrorList.Add(info);
                }
            }

            // The result is always false and CheckAll ignores it; the outcome is carried only by
            // CheckErrorList.
            return false;
        }

        /// <summary>
        /// [PROC] Check running process
        /// </summary>
        /// <returns></returns>
        private static bool CheckProcess()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckProcess()");

            // Same Need / not-Need rule as the software check, applied to running processes.
            var checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.PROC; });
            // ProcessName has no ".exe" extension, so a Keyword of "notepad" matches while
            // "notepad.exe" does not.
            var processList = System.Diagnostics.Process.GetProcesses().Select(tmp => { return tmp.ProcessName; });

            foreach (CheckInfomation info in checkInfos)
            {
                bool hit = false;

                foreach (string proc in processList)
                {
                    // There is no break in this loop, so a non-Need row that matches three running
                    // instances of the same program is added to CheckErrorList three times.
                    if (CheckRegexSplite(proc, info.Keyword))
                    {
                        if (info.Flag != CheckFlag.Need)
                        {
                            AppInformation.CheckErrorList.Add(info);
                        }

                        hit = true;
                    }
                }

                if (info.Flag == CheckFlag.Need && !hit)
                {
                    AppInformation.CheckErrorList.Add(info);
                }
            }

            return false;
        }

        /// <summary>
        /// Check function all
        /// </summary>
        public static void CheckAll()
        {
            // CheckErrorList is not cleared here, so calling CheckAll twice appends the findings
            // of both runs.
            LogWriter.WriteLine(LogType.Debug, "Call Checker.Checkall()");
            try
            {
                // CheckList load
                if (LoadCheckList())
                {
                    // Runs only when the list loaded; if it did not, no check runs and
                    // CheckErrorList is left untouched.
                    CheckCPU();
                    CheckGPU();
                    CheckVRAM();
                    CheckRAM();
                    CheckProcess();
                    CheckInstallSoftware();
                    CheckRegistry();
                }
            }
            catch (Exception e)
            {
                // Any exception ends the whole sequence, so a throw in an early check (for example
                // a malformed REG Keyword) skips every check after it.
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
        }

        /// <summary>
        /// Exists pattern matching search text and, patterns match any case
        /// </summary>
        /// <param name="text"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        private static bool CheckRegexSplite(string text, string pattern)
        {
            // pattern separated with commas.
            return pattern.Split(',').Any(tmp =>
                {
                    // Pieces are not trimmed, so "A*, B*" yields a second pattern " B*" with a
                    // leading space that must appear in the text.
                    return CheckRegex(text, tmp);
                });
        }

        /// <summary>
        /// Pattern matching any occurrence or any one character
        /// </summary>
        /// <param name="text"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        private static bool CheckRegex(string text, string pattern)
        {
            // Empty text or an empty piece (as from a trailing comma in Keyword) never matches.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            // Exact equality is ordinal and case-sensitive; a plain pattern without wildcards only
            // matches the whole text, never a substring.
            if (text.Equals(pattern))
            {
                // Full-Match
                return true;
            }

            // Only * and ? are wildcards; every other character, including dots and parentheses,
            // is escaped and compared literally.
            if (pattern.Contains("*") || pattern.Contains("?"))
            {
                // Escape turns * into \* and ? into \?, which are then replaced by .*? (any run)
                // and . (one character); the ^ and $ anchors make the pattern cover the whole
                // text, e.g. "Intel(R)*" matches "Intel(R) Core(TM) i7" but "Core*" does not.
                var regical = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*?").Replace(@"\?", ".") + "$");

                if (regical.IsMatch(text))
                {
                    return true;
                }
            }

            return false;
        }

        #region private Prroperty
        /// <summary>
        /// CheckListCSV path
        /// </summary>
        private static string CsvPath
        {
            get
            {
                // The combined path is passed through LogWriter.ExpandEnviromentVariables before
                // it is returned.
                return LogWriter.ExpandEnviromentVariables(System.IO.Path.Combine(AppInformation.InstallTempDirectory, "ALBERIO\\chklist.txt"));
            }
        }
        #endregion

        #region Loader
        /// <summary>
        /// Loader of CheckList
        /// </summary>
        /// <returns>Result</returns>
        private static bool LoadCheckList()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.LoadCheckList()");

            try
            {
                // The file is read as UTF-16 (Encoding.Unicode); a missing file throws and is
                // caught below, returning false.
                using (TextFieldParser parser = new TextFieldParser(CsvPath, System.Text.Encoding.Unicode))
                {
                    parser.TextFieldType = FieldType.Delimited;
                    // Columns are tab-separated, which keeps commas free for use inside Keyword.
                    parser.SetDelimiters("\t");

                    // The first row is the header; fixed columns must come before the "lang:"
                    // columns, because only the count of non-lang columns is kept and later used
                    // as the start of the message columns.
                    string[] langHeader = parser.ReadFields();
                    // A new list replaces the old one, but the static LangList is never cleared,
                    // so each load appends the header languages again.
                    checkInfomationList = new List<CheckInfomation>();

                    int langCount = 0;
                    foreach (string lang in langHeader)
                    {
                        // Only a header field starting exactly with "lang:" is a language column;
                        // "Lang:en" or " lang:en" would be counted as a fixed column instead.
                        if (lang.IndexOf("lang:") == 0)
                        {
                            CheckInfomation.LangList.Add(lang.Replace("lang:", string.Empty));
                        }
                        else
                        {
                            // langCount counts the fixed columns, not the languages; with header
                            // Flag, Category, Product, Keyword, Image, lang:en, lang:ja it ends at
                            // 5.
                            langCount++;
                        }
                    }

                    while (true)
                    {
                        // ReadFields returns null at end of file, which ends the loop.
                        string[] line = parser.ReadFields();
                        if (line == null)
                        {
                            break;
                        }

                        CheckInfomation info = new CheckInfomation();

                        // The struct starts with Flag at its default 0, so += stores the parsed
                        // number; a non-numeric first column throws and the whole load returns
                        // false.
                        info.Flag += Int32.Parse(line[0]);
                        // Enum.Parse takes the category name, e.g. "CPU" or "REG", matched
                        // case-sensitively; an unknown name throws and fails the load.
                        info.Category = (CheckCategory)Enum.Parse(typeof(CheckCategory), line[1]);
                        info.Product = line[2];
                        info.Keyword = line[3];
                        // A fifth fixed column, where the header has one, names the row's image in
                        // ALBERIO\err\<language>.
                        if (langCount > 4)
                        {
                            info.ImagePath = line[4];
                        }
                        info.Message = new Dictionary<string, string>();

                        for (int l = langCount; l < line.Length; l++)
                        {
                            // With langCount 5, columns 5 and 6 become Message["en"] and
                            // Message["ja"]; a row longer than the header indexes past langHeader
                            // and a repeated language name throws, either of which fails the load.
                            info.Message.Add(langHeader[l].Replace("lang:", string.Empty), line[l]);
                        }

                        checkInfomationList.Add(info);
                    }
                }

                // True only after every row parsed; an exception midway leaves checkInfomationList
                // holding the rows read so far while this method returns false.
                return true;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
            return false;
        }
        #endregion

        #region Initlizer

        #region Procedure
        /// <summary>
        /// Get installed application
        /// </summary>
        /// <returns></returns>
        private static List<string> GetInstalledApplicationList()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.GetInstallApplicationList()");
            try
            {
                // Queries Win32_Product through WMI and keeps each non-null Name; any failure is
                // logged and null is returned instead of a list.
                ManagementObjectSearcher mosProdut = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Product");
                List<string> productList = new List<string>();

                foreach (ManagementObject mo in mosProdut.Get())
                {
                    var prop = mo["Name"];
                    if (prop != null)
                    {
                        productList.Add(prop.ToString());
                    }
                }
                LogWriter.WriteLine(LogType.Debug, "found {0} applications.", productList.Count);

                return productList;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
            return null;
        }


        /// <summary>
        /// Get CPU info
        /// </summary>
        /// <returns></returns>
        private static List<string> GetInstalledCPUList()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.GetInstallCPUList()");
            try
            {
                // Win32_Processor yields one object per processor the system reports, so a machine
                // with several can give several names.
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
                List<string> productList = new List<string>();

                // Ten-second limit on the WMI query; when it is exceeded the exception is caught
                // and null is returned.
                mos.Options.Timeout = new TimeSpan(0, 0, 10);
                foreach (ManagementObject mo in mos.Get())
                {
                    var prop = mo["Name"];
                    if (prop != null)
                    {
                        LogWriter.WriteLine("CPU : {0}", prop);
                        productList.Add(prop.ToString());
                    }
                }
                LogWriter.WriteLine(LogType.Debug, "found {0} processor(s).", productList.Count);
                return productList;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
            // Null marks failure; CheckCPU turns it into an empty list.
            return null;
        }


        /// <summary>
        /// Get GPU info
        /// </summary>
        /// <returns></returns>
        private static List<string> GetInstalledGPUList()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.GetInstallGPUList()");
            try
            {
                // Each video controller gives one Name; no timeout failure or missing name stops
                // the others from being listed.
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController");
                List<string> gpuList = new List<string>();

                mos.Options.Timeout = new TimeSpan(0, 0, 10);
                foreach (ManagementObject mo in mos.Get())
                {
                    var prop = mo["Name"];
                    if (prop != null)
                    {
                        LogWriter.WriteLine("GPU : {0}", prop);
                        gpuList.Add(prop.ToString());
                    }
                }
                LogWriter.WriteLine(LogType.Debug, "found {0} processor(s).", gpuList.Count);
                return gpuList;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
            return null;
        }


        /// <summary>
        /// Get VRAM info
        /// </summary>
        /// <returns></returns>
        private static long GetInstalledVRAM()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.GetInstalledVRAM()");
            try
            {
                ManagementObjectSearcher mosMemory = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController");
                mosMemory.Options.Timeout = new TimeSpan(0, 0, 10);
                long vRAM = 0;

                // With several video controllers the one with the most memory is compared.
                // AdapterRAM is a 32-bit unsigned value.
                foreach (ManagementObject mo in mosMemory.Get())
                {
                    // Unboxing to uint throws when a controller reports no AdapterRAM, which sends
                    // control to the catch and returns -1.
                    vRAM = Math.Max(vRAM, (uint)mo["AdapterRAM"]);
                }
                // 1048576 is bytes per megabyte, so the stored value stays in bytes while the log
                // shows megabytes.
                LogWriter.WriteLine("VRAM : {0} MB", vRAM / 1048576);

                return vRAM;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
            // -1 marks failure; CheckVRAM then reports every VRAM row, since any non-negative
            // requirement exceeds -1.
            return -1;
        }


        /// <summary>
        /// Get RAM
        /// </summary>
        /// <returns></returns>
        private static long GetInstalledRAM()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.GetInstalledRAM()");
            try
            {
                // Win32_OperatingSystem reports TotalVisibleMemorySize in kilobytes.
                ManagementObjectSearcher mosMemory = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
                mosMemory.Options.Timeout = new TimeSpan(0, 0, 10);
                long RAM = 0;

                foreach (ManagementObject mo in mosMemory.Get())
                {
                    // If several objects came back, the last one's value would be kept.
                    RAM = Int64.Parse(mo["TotalVisibleMemorySize"].ToString());
                }
                // Dividing kilobytes by 1024 gives megabytes for the log; the return value stays
                // in kilobytes.
                LogWriter.WriteLine("RAM : {0} MB", RAM / 1024);

                return RAM;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }
            // As with VRAM, -1 makes every RAM row fail in CheckRAM.
            return -1;
        }


        /// <summary>
        /// Check information of registry
        /// </summary>
        /// <returns></returns>
        private static bool CheckRegistry()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckRegistry()");

            var checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.REG; });

            foreach (CheckInfomation info in checkInfos)
            {
                bool hit = false;

                // Keyword is "key,valueName,pattern", e.g.
                // "HKEY_LOCAL_MACHINE\SOFTWARE\Foo,Version,1.*" checks that value Version of that
                // key matches "1.*".
                List<string> pattern = info.Keyword.Split(',').ToList();
                // A missing pattern defaults to "*", meaning the value only has to exist as a
                // non-empty string; a Keyword with no comma at all still has only two entries, so
                // pattern[2] throws and CheckAll stops.
                if (pattern.Count < 3)
                {
                    pattern.Add("*");
                }

                // Splitting on every comma means only the third piece is used as the pattern, so
                // comma alternatives cannot be given here; any further pieces are dropped.
                if (CheckRegistryKey(pattern[0], pattern[1], pattern[2]))
                {
                    if (info.Flag != CheckFlag.Need)
                    {
                        AppInformation.CheckErrorList.Add(info);
                    }

                    hit = true;
                }

                if (info.Flag == CheckFlag.Need && !hit)
                {
                    AppInformation.CheckErrorList.Add(info);
                }
            }

            return false;
        }


        /// <summary>
        /// Check value or vaule-group in a registry
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        private static bool CheckRegistryKey(string key, string name, string pattern = "*")
        {
            // key must be a full path starting with a root name such as HKEY_LOCAL_MACHINE; a
            // missing key or value gives null, and a non-string value (DWORD, multi-string) also
            // becomes null through the as cast.
            string value = Registry.GetValue(key, name, null) as string;
            if (value == null)
            {
                return false;
            }

            // A value read successfully is matched with the same comma and wildcard rules as the
            // other checks.
            return CheckRegexSplite(value, pattern);
        }


        /// <summary>
        /// Get application list from registry
        /// </summary>
        /// <returns></returns>
        private static List<string> GetApplicationListFromRegistry()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.GetApplicationListFromRegistry()");

            List<string> list = new List<string>();

            // Both the native and the Wow6432Node views are read, under both machine and current
            // user, and all results go into one list.
            GetApplicationList(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", ref list);
            GetApplicationList(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", ref list);
            GetApplicationList(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", ref list);
            GetApplicationList(Registry.CurrentUser, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", ref list);

            LogWriter.WriteLine(LogType.Debug, "found {0} applications.", list.Count);
            return list;
        }


        /// <summary>
        /// Get application list in the registry key
        /// </summary>
        /// <param name="root"></param>
        /// <param name="keyname"></param>
        /// <param name="list"></param>
        private static void GetApplicationList(RegistryKey root, string keyname, ref List<string> list)
        {
            using RegistryKey regKey = root.OpenSubKey(keyname);
            // A missing Uninstall key gives null and is skipped; the using declaration disposes
            // the key when the method returns.
            if (regKey != null)
            {
                foreach (string name in regKey.GetSubKeyNames())
                {
                    try
                    {
                        // The full path is rebuilt from root.Name (e.g. HKEY_LOCAL_MACHINE)
                        // because Registry.GetValue needs an absolute key name.
                        var value = Registry.GetValue(root.Name + "\\" + keyname + "\\" + name, "DisplayName", null) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Entries without a DisplayName, or with an empty one, are left out;
                            // an exception reading one subkey is swallowed so the rest are still
                            // listed.
                            list.Add(value);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        #region Check func.
        /// <summary>
        /// Check CPU
        /// </summary>
        /// <returns></returns>
        private static bool CheckCPU()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckCPU()");

            IEnumerable<CheckInfomation> checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.CPU; });
            // A failed query becomes an empty list, so then every Need CPU row fails and no other
            // CPU row does.
            List<string> cpuNames = GetInstalledCPUList() ?? new List<string>();

            foreach (CheckInfomation info in checkInfos)
            {
                bool hit = false;

                // Like the process check, there is no break, so a non-Need row is added once per
                // matching processor name.
                foreach (var cpu in cpuNames)
                {
                    if (CheckRegexSplite(cpu, info.Keyword))
                    {
                        if (info.Flag != CheckFlag.Need)
                        {
                            AppInformation.CheckErrorList.Add(info);
                        }
                        hit = true;
                    }
                }

                // A Need row fails only when none of the reported CPU names matched.
                if (info.Flag == CheckFlag.Need && !hit)
                {
                    AppInformation.CheckErrorList.Add(info);
                }
            }
            return true;
        }


        /// <summary>
        /// Check GPU
        /// </summary>
        /// <returns></returns>
        private static bool CheckGPU()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckGPU()");

            IEnumerable<CheckInfomation> checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.GPU; });
            // Same fallback as the CPU check: a failed query means an empty list of names.
            List<string> gpuNames = GetInstalledGPUList() ?? new List<string>();

            foreach (var info in checkInfos)
            {
                bool hit = false;

                foreach (var gpu in gpuNames)
                {
                    if (CheckRegexSplite(gpu, info.Keyword))
                    {
                        if (info.Flag != CheckFlag.Need)
                        {
                            AppInformation.CheckErrorList.Add(info);
                        }
                        hit = true;
                    }
                }

                // A required GPU pattern that matched no controller name records the row.
                if(info.Flag == CheckFlag.Need && !hit)
                {
                    AppInformation.CheckErrorList.Add(info);
                }
            }
            return true;
        }


        /// <summary>
        /// Check VRAM size
        /// </summary>
        /// <returns></returns>
        private static bool CheckVRAM()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckVRAM()");

            IEnumerable<CheckInfomation> checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.VRAM; });
            // Value is in bytes, or -1 when the WMI query failed.
            long installVRAM = GetInstalledVRAM();

            foreach (var info in checkInfos)
            {
                long size = -1;
                // Keyword is a size in megabytes; a non-numeric Keyword is silently skipped, and
                // the Flag is not consulted for memory rows.
                if (Int64.TryParse(info.Keyword, out size))
                {
                    // A Keyword of 2048 becomes 2147483648 bytes; the row fails when that is
                    // larger than the biggest adapter's memory.
                    if ((size * 1048576) > installVRAM)
                    {
                        AppInformation.CheckErrorList.Add(info);
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Check RAM size
        /// </summary>
        /// <returns></returns>
        private static bool CheckRAM()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Checker.CheckRAM()");

            IEnumerable<CheckInfomation> checkInfos = checkInfomationList.Where(tmp => { return tmp.Category == CheckCategory.RAM; });
            // Value is in kilobytes, or -1 on failure.
            long installRAM = GetInstalledRAM();

            foreach (var info in checkInfos)
            {
                long size = -1;
                if (Int64.TryParse(info.Keyword, out size))
                {
                    // Keyword 8192 becomes 8388608 KB, so a machine reporting 8300000 KB of
                    // visible memory is recorded as failing that row.
                    if ((size * 1024) > installRAM)
                    {
                        AppInformation.CheckErrorList.Add(info);
                    }
                }
            }
            return false;
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// A value type, so rows are copied into CheckErrorList, but each copy shares the same Message
    /// dictionary.
    /// </summary>
    struct CheckInfomation
    {
        /// <summary>
        /// Set in LoadCheckList from the first column; only Need is treated specially by the
        /// checks.
        /// </summary>
        public CheckFlag Flag { get; set; }

        public CheckCategory Category { get; set; }

        /// <summary>
        /// Filled only when the header has a fifth fixed column.
        /// </summary>
        public string ImagePath { get; set; }

        public string Product { get; set; }

        /// <summary>
        /// Its meaning depends on Category: name patterns, a size in megabytes, or a registry
        /// "key,name,pattern" triple.
        /// </summary>
        public string Keyword { get; set; }

        /// <summary>
        /// Maps a language name from the header (without "lang:") to this row's message text.
        /// </summary>
        public Dictionary<string, string> Message { get; set; }

        /// <summary>
        /// Static and shared by all rows; LoadCheckList appends the header languages to it.
        /// </summary>
        public static List<string> LangList = new List<string>();
    }
}
