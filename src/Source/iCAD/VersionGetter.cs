/*
 * Finds the installed version through the ICADDIR environment variable: ETC\VERSION under that
 * directory is read as Shift-JIS and searched for a "string=" entry of the form V<n>L<n>-<n>A.
 * GetVersion returns the bare version text, or null when the file or the entry is missing.
 * CheckVersion compares two such strings by parsing each into the iCADVersion struct. Debug log
 * lines trace each step.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace ZenroTro.InsManager.Source.iCAD
{
    class VersionGetter
    {
        /// <summary>
        /// iCADVの環境変数
        /// </summary>
        private const string ENVIRONMENTNAME_ICADDIR = "ICADDIR";

        /// <summary>
        /// bit情報の環境変数
        /// </summary>
        private const string ENVIRONMENTNAME_ICADSX = "ICADSX";

        /// <summary>
        /// Versionファイルのパス
        /// </summary>
        private const string VERSIONFILEPATH = @"\ETC\VERSION";
        /// <summary>
        /// Version文字列識別用正規表現
        /// </summary>
        private const string REGEXPATTERN = @"string=(V([0-9]{1,})L([0-9]{1,})-([0-9]{1,})A)";

        /// <summary>
        /// iCADがインストールされているかどうかチェックする
        /// </summary>
        /// <returns></returns>
        public static bool CheckEnvironmentValueInstalled()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Method : CheckEnvironmentValueInstalled()");

            //環境変数から情報を取得する
            string iCADDIR = Environment.GetEnvironmentVariable(ENVIRONMENTNAME_ICADDIR);

            LogWriter.WriteLine(LogType.Debug, "Get Environment Variable : {0} = {1}",
                                                ENVIRONMENTNAME_ICADDIR, iCADDIR);

            //文字列が空の場合はインストールされていないと判定する
            return !string.IsNullOrEmpty(iCADDIR);
        }

        /// <summary>
        /// 現在のiCADのバージョンを取得します
        /// </summary>
        /// <returns></returns>
        public static string GetVersion()
        {
            LogWriter.WriteLine(LogType.Debug, "Call Method : GetVersion()");

            //バージョンファイルパスを取得する
            string versionFilePath = System.Environment.GetEnvironmentVariable(ENVIRONMENTNAME_ICADDIR) + VersionGetter.VERSIONFILEPATH;
            
            // With ICADDIR unset, the path is just \ETC\VERSION, rooted at the current drive.
            LogWriter.WriteLine(LogType.Debug, "version file path : {0}", versionFilePath);
            
            //ファイルがなければnull
            if (!File.Exists(versionFilePath))
            {
                LogWriter.WriteLine(LogType.Debug, "file not found");

                return null;
            }

            //現在のiCADのバージョン情報を取得
            using (StreamReader sr = new StreamReader(versionFilePath, Encoding.GetEncoding("Shift-JIS")))
            {
                string content = sr.ReadToEnd();

                // Write leaves the line open, so in debug mode the file content follows "file
                // read" on the same log line.
                LogWriter.Write(LogType.Debug, "file read");
                LogWriter.WriteLine(LogType.Debug, content);

                //VERSIONファイルの中からバージョン情報を抽出する
                LogWriter.WriteLine(LogType.Debug, "regex matching");
                // Only the first match in the file is used. For "string=V8L2-1A", group 1 is
                // V8L2-1A, group 2 is 8, group 3 is 2 and group 4 is 1.
                Match matchInfo = Regex.Match(content, VersionGetter.REGEXPATTERN);

                //マッチしなかったらnullを返す
                if (false == matchInfo.Success)
                {
                    return null;
                }

                LogWriter.WriteLine(LogType.Debug, "installed iCAD version : {0}", matchInfo.Groups[1].Value);

                //バージョン情報を返却する
                return matchInfo.Groups[1].Value;
            }
        }

        public static bool CheckVersion(string ver1, string ver2)
        {
            // Only V and L decide, so V8L2-5A and V8L2-1A count as equal and either one satisfies
            // the other.
            return (iCADVersion.Convert(ver1) >= iCADVersion.Convert(ver2) ? true : false);
        }

        /// <summary>
        /// iCADのバージョン情報を格納する構造体
        /// </summary>
        struct iCADVersion
        {
            private int V;
            private int L;
            private int A;

            public static iCADVersion Convert(string version)
            {
                LogWriter.WriteLine(LogType.Debug, "Call Method : Convert(string version = \"{0}\")", version);

                // The pattern without its "string=" prefix, since GetVersion returns the bare
                // version such as V8L2-1A. Input that does not match leaves V, L and A at 0.
                Match match = Regex.Match(version, VersionGetter.REGEXPATTERN.Replace("string=", string.Empty));

                iCADVersion icadver = new iCADVersion();

                // A number too large for int also fails TryParse and leaves 0.
                int.TryParse(match.Groups[2].Value, out icadver.V);
                int.TryParse(match.Groups[3].Value, out icadver.L);
                int.TryParse(match.Groups[4].Value, out icadver.A);

                return icadver;
            }

            /// <summary>
            /// Orders by V, then by L, with A ignored: V7L9 &lt;= V8L0 and V8L2 &lt;= V8L3 are both
            /// true.
            /// </summary>
            public static bool operator <=(iCADVersion a, iCADVersion b)
            {
                if (a.V < b.V)
                    return true;
                else if (a.V == b.V)
                    if (a.L <= b.L)
                        return true;

                return false;
            }

            public static bool operator >=(iCADVersion a, iCADVersion b)
            {
                // For example, V8L3 >= V8L2 is true and V7L9 >= V8L0 is false; equal V and L give
                // true whatever A is.
                if (a.V > b.V)
                    return true;
                else if (a.V == b.V)
                    if (a.L >= b.L)
                        return true;

                return false;
            }
        }
    }
}
