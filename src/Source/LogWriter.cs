/*
 * Static logger that sends each message to the console (only in debug mode), to an open debug
 * window, and to a log file opened for appending, expanding environment variables in every
 * message. A message gets a timestamp prefix, plus a level tag for every level but Normal, only
 * when it starts a new line. m_LeftPosition counts the characters written since the last
 * WriteLine, so Write calls continue the current line. Nothing reaches a file until
 * SetLogOutputDir succeeds, and any failure while writing clears the path so later calls skip the
 * file. MoveLogFolder moves the log files into the install directory and points further output
 * there.
 */
using ZenroTro.InsManager.GUI.Forms;
using System;
using System.Threading;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace ZenroTro.InsManager.Source
{
    internal static class LogWriter
    {
        /// <summary>
        /// Null or empty means no file output; CheckCanWriteLogFile tests this field and
        /// LogFileName.
        /// </summary>
        private static string LogOutputPath;
        private static string LogFileName;

        /// <summary>
        /// Characters written on the current line. Zero means the next message starts a new line
        /// and gets the timestamp prefix.
        /// </summary>
        private static int m_LeftPosition = 0;

        /// <summary>
        /// Null unless ShowDebugLogWindow ran in debug mode.
        /// </summary>
        private static DebugLogForm debugWindow;

        public static bool SetLogOutputDir(string path, string name)
        {
            try
            {
                // Variables such as %TEMP% or %NOW% are expanded before the path is checked and
                // stored.
                path = path.ExpandEnviromentVariables();

                // The probe file lies in the directory itself, for example C:\Logs\writetest.tmp
                // for C:\Logs.
                string path_temp = Path.GetFullPath(path) + @"\writetest.tmp";

                // ディレクトリが存在しない場合、ディレクトリを生成
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // 書き込み可能かチェックのため、一時ファイルを作成して削除
                File.Create(path_temp).Close();
                // Creating or deleting the probe throws if the directory cannot be written, which
                // lands in the catch and returns false.
                File.Delete(path_temp);

                LogOutputPath = path;
                LogFileName = name;

                if(AppInformation.DebugMode)
                {
                    Console.WriteLine(LogOutputPath + @"\" + LogFileName);
                }

                return true;
            }
            catch (Exception)
            {
                // Clearing both turns file output off until a later call succeeds.
                LogFileName = string.Empty;
                LogOutputPath = string.Empty;
            }

            return false;
        }

        public static void ShowDebugLogWindow()
        {
            if (AppInformation.DebugMode)
            {
                // Each call opens a new window, and the field keeps only the newest one.
                debugWindow = new DebugLogForm();
                debugWindow.Show();
            }
        }

        [Obsolete]
        public static void Write()
        {
            Write("");
        }

        /// <summary>
        /// Leaves the line open: Write("Download start : {0} ...", uri) followed by WriteLine("OK")
        /// gives one line with one timestamp. The message always goes through string.Format, even
        /// without arguments.
        /// </summary>
        public static void Write(string message, params object[] param)
        {
            try
            {
                string writedata = "";

                if (m_LeftPosition == 0)
                {
                    writedata = DateTime.Now.ToString() + " : " + string.Format(message, param);
                }
                else
                {
                    writedata = string.Format(message, param);
                }

                // Expansion runs after formatting, so a %NAME% that arrives inside an argument is
                // expanded too.
                writedata = writedata.ExpandEnviromentVariables();
                if (AppInformation.DebugMode)
                {
                    Console.Write(writedata);
                }
                m_LeftPosition += writedata.Length;

                if (debugWindow != null)
                {
                    debugWindow.Write(writedata);
                }

                // The file is opened, appended to and closed on every call.
                if (CheckCanWriteLogFile())
                {
                    using (var writer = new StreamWriter(LogOutputPath + @"\" + LogFileName, true))
                    {
                        writer.Write(writedata);
                        writer.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                if (AppInformation.DebugMode)
                {
                    Console.WriteLine(ex.ToString());
                }

                // Any failure, such as a malformed format string, turns off file output for the
                // rest of the run.
                LogFileName = string.Empty;
                LogOutputPath = string.Empty;
            }
        }

        /// <summary>
        /// Debug messages are dropped outside debug mode. Normal goes to the untagged overload, so
        /// only Debug, Infomation, Warning and Error get a "[Level]" tag.
        /// </summary>
        public static void Write(LogType type, string message, params object[] param)
        {
            // Release版の場合、Debug書く込みをしない
            if (!AppInformation.DebugMode && type == LogType.Debug) 
                return;

            if (type == LogType.Normal)
            {
                Write(message, param);
                return;
            }

            // 情報出力　
            try
            {
                string writedata = "";

                if (m_LeftPosition == 0)
                {
                    writedata = DateTime.Now.ToString() + " : [" + Enum.GetName(typeof(LogType), type) + "] " +
                               string.Format(message, param);
                }
                else
                {
                    writedata = string.Format(message, param);
                }

                writedata = writedata.ExpandEnviromentVariables();
                if (AppInformation.DebugMode)
                {
                    Console.Write(writedata);
                }
                m_LeftPosition += writedata.Length;

                if (debugWindow != null)
                {
                    debugWindow.Write(writedata);
                }

                if (CheckCanWriteLogFile())
                {
                    using (var writer = new StreamWriter(LogOutputPath + @"\" + LogFileName, true))
                    {
                        writer.Write(writedata);
                        writer.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                if (AppInformation.DebugMode)
                {
                    Console.WriteLine(ex.ToString());
                }

                LogFileName = string.Empty;
                LogOutputPath = string.Empty;
            }
        }

        public static void WriteLine()
        {
            WriteLine("");
        }

        public static void WriteLine(string message, params object[] param)
        {
            try
            {
                string writedata = "";

                if (m_LeftPosition == 0)
                {
                    // FormatString returns a message without arguments unchanged, so braces in it
                    // are kept.
                    writedata = DateTime.Now.ToString() + " : "  + message.FormatString(param);
                }
                else
                {
                    writedata = message.FormatString(param);
                }

                writedata = writedata.ExpandEnviromentVariables();
                if (AppInformation.DebugMode)
                {
                    Console.WriteLine(writedata);
                }
                // Ending the line makes the next message start with a fresh timestamp.
                m_LeftPosition = 0;

                if (debugWindow != null)
                {
                    debugWindow.WriteLine(writedata);
                }

                if (CheckCanWriteLogFile())
                {
                    using (var writer = new StreamWriter(LogOutputPath + @"\" + LogFileName, true))
                    {
                        writer.WriteLine(writedata);
                        writer.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                if (AppInformation.DebugMode)
                {
                    Console.WriteLine(ex.ToString());
                }

                LogFileName = string.Empty;
                LogOutputPath = string.Empty;
            }
        }

        /// <summary>
        /// Same filtering and tagging as the Write overload with a level, but it ends the line.
        /// </summary>
        public static void WriteLine(LogType type, string message, params object[] param)
        {
            if (!AppInformation.DebugMode && type == LogType.Debug)
                return;

            if (type == LogType.Normal)
            {
                WriteLine(message, param);
                return;
            }

            // ログ出力
            try
            {
                string writedata = "";

                if (m_LeftPosition == 0)
                {
                    writedata = DateTime.Now.ToString() + " : [" + Enum.GetName(typeof(LogType), type) + "] " +
                                message.FormatString(param);
                }
                else
                {
                    writedata = message.FormatString(param);
                }

                writedata = writedata.ExpandEnviromentVariables();
                if (AppInformation.DebugMode)
                {
                    Console.WriteLine(writedata);
                }
                m_LeftPosition = 0;

                if (debugWindow != null)
                {
                    debugWindow.WriteLine(writedata);
                }

                if (CheckCanWriteLogFile())
                {
                    using (var writer = new StreamWriter(LogOutputPath + @"\" + LogFileName, true))
                    {
                        writer.WriteLine(writedata);
                        writer.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                if (AppInformation.DebugMode)
                {
                    Console.WriteLine(ex.ToString());
                }

                LogFileName = string.Empty;
                LogOutputPath = string.Empty;
            }
        }

        public static void MoveLogFolder()
        {
            LogWriter.WriteLine("Move install log files.");

            // The name is matched in any case by ExpandEnviromentVariables, so an INSTALLDIR
            // variable fills it; if no such variable exists, the text stays as written.
            string destDir = "%installdir%\\InstallLog".ExpandEnviromentVariables();

            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Without a log folder (its setup or a write failed) there is nothing to move.
            foreach (string fromPath in string.IsNullOrEmpty(LogOutputPath) ? new string[0] : Directory.GetFiles(LogOutputPath, "*.log"))
            {
                string fileName = Path.GetFileName(fromPath);
                string toPath = Path.Combine(destDir, fileName);

                LogWriter.WriteLine(LogType.Debug, "name : {0}", fileName);
                LogWriter.WriteLine(LogType.Debug, "frompath : {0}", fromPath);
                LogWriter.WriteLine(LogType.Debug, "topath : {0}", toPath);

                // Up to 100 tries with 10 ms pauses while the file is still held open; a file that
                // never moves stays in the old folder.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // An older file with the same name at the destination is replaced.
                        if (File.Exists(toPath)) File.Delete(toPath);
                        File.Move(fromPath, toPath);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLine(LogType.Error, "log move error : {0}", fileName);
                        LogWriter.WriteLine(LogType.Debug, ex.ToString());
                        Thread.Sleep(10);
                        continue;
                    }
                    // Reached only after a successful move.
                    break;
                }
            }

            // ログファイルはパスを切り替える
            LogOutputPath = destDir;
            AppInformation.ApplicationConfig.LogFileOutput.CommonDirectory = destDir;
        }

        // 環境変数置換
        public static string ExpandEnviromentVariables(this string text)
        {
            // Set on every call, so each expansion gives the current time as a 14-digit
            // yyyyMMddHHmmss stamp.
            Environment.SetEnvironmentVariable("NOW", DateTime.Now.ToString("yyyyMMddHHmmss"), EnvironmentVariableTarget.Process);

            // One GUID is generated per call, so every %GUID% in the same string gets the same
            // braced value.
            text = text.Replace("%GUID%", System.Guid.NewGuid().ToString("B"));

            // Names match in any case, as on Windows; Mono's expansion matches only the case a
            // variable was set in (%installdir% for INSTALLDIR).
            var names = Environment.GetEnvironmentVariables().Keys;
            // The lookahead leaves the closing % unconsumed. For example, %installdir% matches as
            // %installdir and becomes %INSTALLDIR when that key exists; unknown names stay as
            // written.
            text = System.Text.RegularExpressions.Regex.Replace(text, "%([^%]+)(?=%)", m =>
            {
                foreach (string name in names)
                {
                    if (string.Equals(name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) return "%" + name;
                }
                return m.Value;
            });
            // The standard expansion then leaves any still-unknown %NAME% unchanged.
            return Environment.ExpandEnvironmentVariables(text);
        }

        private static bool CheckCanWriteLogFile()
        {
            return (!string.IsNullOrEmpty(LogOutputPath) && !string.IsNullOrEmpty(LogFileName));
        }
        /// <summary>
        /// Text without arguments is returned as it is, so braces in it (an exception's text) are
        /// not read as format items.
        /// </summary>
        public static string FormatString(this string text, params object[] param)
        {
            return param.Length == 0 ? text : string.Format(text, param);
        }
    }
}
