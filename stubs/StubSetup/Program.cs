// Stand-in for the vendor's component and application setups (the installers that info.xml names
// and that InsManager downloads and runs), and for the uninstallers of its <uninstall> entries.
// It does what InsManager looks at afterwards: the registry value the config's check reads, the
// install folder, the /l*v log, the exit code.
//
// Command line (the order of the parts is free; a later NAME=VALUE wins over an earlier one, as the
// edition's args follow the exec's):
//   REGKEY=<full key, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\X">  REGNAME=<value name, none: default>
//   REGVALUE=<data>  REGTYPE=SZ|DWORD (default SZ)            INSTALLDIR=<folder to create>
//   /l*v <log path>   the path may come split at spaces and wrapped in " or \" (InsManager passes
//                     /l*v \"path\"); quotes and the backslashes before them are stripped.
//   /uninstall (or /x) remove REGNAME under REGKEY instead of writing it.
//   /exitcode=N        do nothing but the log and exit with N (a failing setup).
//   /sleep=MS          wait MS milliseconds first (a long step, to cancel during it).
// Anything else (/quiet, /norestart, ...) is only logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

internal static class StubSetup
{
    private static int Main(string[] args)
    {
        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var log = new StringBuilder();
        string logPath = null;
        bool uninstall = false;
        int exitCode = 0;

        log.AppendLine(DateTime.Now.ToString("s") + " StubSetup " + string.Join(" ", Array.ConvertAll(args, a => "[" + a + "]")));
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a.Equals("/l*v", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // Join the pieces of a quoted path that the caller's command line split at spaces.
                var sb = new StringBuilder(args[++i]);
                bool quoted = args[i].TrimStart('\\').StartsWith("\"");
                while (quoted && !EndsQuoted(sb.ToString()) && i + 1 < args.Length)
                {
                    sb.Append(' ').Append(args[++i]);
                }
                logPath = Normalize(StripQuotes(sb.ToString()));
            }
            else if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("/x", StringComparison.OrdinalIgnoreCase))
            {
                uninstall = true;
            }
            else if (a.StartsWith("/exitcode=", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = int.Parse(a.Substring("/exitcode=".Length));
            }
            else if (a.StartsWith("/sleep=", StringComparison.OrdinalIgnoreCase))
            {
                int ms = int.Parse(a.Substring("/sleep=".Length));
                log.AppendLine("sleeping " + ms + " ms");
                System.Threading.Thread.Sleep(ms);
            }
            else if (!a.StartsWith("/") && a.IndexOf('=') > 0)
            {
                props[a.Substring(0, a.IndexOf('='))] = StripQuotes(a.Substring(a.IndexOf('=') + 1));
            }
            else
            {
                log.AppendLine("ignored: " + a);
            }
        }

        try
        {
            if (exitCode != 0)
            {
                log.AppendLine("failing as asked, exit code " + exitCode);
            }
            else
            {
                string installDir = Get(props, "INSTALLDIR");
                if (!uninstall && installDir != null)
                {
                    Directory.CreateDirectory(Normalize(installDir));
                    log.AppendLine("install folder: " + Normalize(installDir));
                }

                string key = Get(props, "REGKEY");
                string name = Get(props, "REGNAME") ?? string.Empty;
                if (key != null && uninstall)
                {
                    using (RegistryKey k = OpenKey(key))
                    {
                        if (k != null)
                        {
                            k.DeleteValue(name, false);
                        }
                    }
                    log.AppendLine("registry removed: " + key + " " + name);
                }
                else if (key != null)
                {
                    string value = Get(props, "REGVALUE") ?? "1";
                    bool dword = "DWORD".Equals(Get(props, "REGTYPE"), StringComparison.OrdinalIgnoreCase);
                    if (dword)
                    {
                        Registry.SetValue(key, name, int.Parse(value), RegistryValueKind.DWord);
                    }
                    else
                    {
                        Registry.SetValue(key, name, value, RegistryValueKind.String);
                    }
                    log.AppendLine("registry written: " + key + " " + name + " = " + value + (dword ? " (DWORD)" : " (SZ)"));
                }
            }
        }
        catch (Exception ex)
        {
            log.AppendLine("error: " + ex);
            exitCode = exitCode != 0 ? exitCode : 1603;
        }

        log.AppendLine("exit code " + exitCode);
        Console.Write(log);
        if (logPath != null)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(logPath));
            Directory.CreateDirectory(dir);
            File.AppendAllText(logPath, log.ToString());
        }
        return exitCode;
    }

    private static string Get(Dictionary<string, string> props, string name)
    {
        string v;
        return props.TryGetValue(name, out v) && v.Length > 0 ? v : null;
    }

    private static bool EndsQuoted(string s)
    {
        return s.Length > 1 && s.EndsWith("\"");
    }

    private static string StripQuotes(string s)
    {
        s = s.Trim();
        if (s.StartsWith("\\\"")) s = s.Substring(1);
        if (s.EndsWith("\\\"")) s = s.Remove(s.Length - 2, 1);
        return s.Replace("\"", string.Empty);
    }

    /// <summary>Backslashes become the platform separator where that is '/' (under Mono).</summary>
    private static string Normalize(string path)
    {
        return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
    }

    private static RegistryKey OpenKey(string fullKey)
    {
        int cut = fullKey.IndexOf('\\');
        string hive = cut < 0 ? fullKey : fullKey.Substring(0, cut);
        string sub = cut < 0 ? string.Empty : fullKey.Substring(cut + 1);
        RegistryKey root;
        switch (hive.ToUpperInvariant())
        {
            case "HKEY_LOCAL_MACHINE": root = Registry.LocalMachine; break;
            case "HKEY_CURRENT_USER": root = Registry.CurrentUser; break;
            default: throw new ArgumentException("unknown hive: " + hive);
        }
        return root.OpenSubKey(sub, true);
    }
}
