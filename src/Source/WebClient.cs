/*
 * Static wrapper around one shared System.Net.WebClient that holds the proxy settings, downloads a
 * file, and checks a file's SHA-256 against a hex string. The proxy comes either from an address
 * and port or from the system settings. SetProxyDefault copies it to WebRequest.DefaultWebProxy,
 * which the Downloader's async requests use. GetSystemProxySetting reads the current user's
 * Internet Settings registry values to report whether a proxy is enabled and what it is.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace ZenroTro.InsManager.Source
{
    static class WebClient
    {
        /// <summary>
        /// Shared by every call, so a proxy set here applies to all later downloads through this
        /// class.
        /// </summary>
        static System.Net.WebClient m_WebClient;

        static WebClient()
        {
            // WebClientの生成
            m_WebClient = new System.Net.WebClient();
        }

        /// <summary>
        /// プロキシデータを設定する
        /// </summary>
        /// <param name="serveraddress">サーバ名</param>
        /// <param name="port">ポート番号</param>
        /// <param name="username">プロキシ認証用ログインユーザ名</param>
        /// <param name="password">プロキシ認証用ログインパスワード</param>
        public static void SetProxySetting(string serveraddress, string port, string username = "", string password = "")
        {
            // プロキシの生成
            m_WebClient.Proxy = new WebProxy(serveraddress, int.Parse(port));
            
            // FYI::認証を掛ける時
            m_WebClient.Proxy.Credentials = new NetworkCredential(username, password);
        }

        /// <summary>
        /// プロキシサーバーへの認証データを設定する
        /// </summary>
        /// <param name="username">プロキシ認証用ログインユーザ名</param>
        /// <param name="password">プロキシ認証用ログインパスワード</param>
        public static void SetProxyCredentials(string username, string password)
        {
            // FYI::認証を掛ける時
            m_WebClient.Proxy.Credentials = new NetworkCredential(username, password);
        }

        /// <summary>
        /// プロキシ設定をグローバル適用にする
        /// </summary>
        public static void SetProxyDefault()
        {
            // プロキシをデフォルトのプロキシに設定する
            WebRequest.DefaultWebProxy = m_WebClient.Proxy;
        }

        /// <summary>
        /// システムプロキシ設定をに接続用に適用する
        /// </summary>
        public static void SetProxyDefaultSetting()
        {
            // デフォルト設定を使用する場合
            m_WebClient.Proxy = WebRequest.GetSystemWebProxy();
        }

        /// <summary>
        /// システムプロキシ設定を取得する
        /// </summary>
        /// <returns></returns>
        public static string GetSystemProxySetting()
        {
            // Returns the ProxyServer text, such as "host:8080", or null when the proxy is off,
            // the value is missing, or reading fails. A missing Internet Settings key makes
            // GetValue return null, and the int cast then throws into the catch.
            try
            {
                // プロキシ設定の取得をする
                LogWriter.Write(LogType.Debug, "Get proxy setting...");

                // 有効・無効の設定を取得 無効の場合NULLが帰る
                if (((int)Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                    "ProxyEnable", 0)) == 0)
                {
                    // Completes the debug line opened by Write above, giving "Get proxy
                    // setting...No use".
                    LogWriter.WriteLine(LogType.Debug, "No use");
                    return null;
                }
                else
                {
                    // サーバ情報を取得する 取得できなかった場合はNULLが帰る
                    string server = Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
                        "ProxyServer", null) as string;

                    LogWriter.WriteLine(LogType.Debug, server);

                    return server;
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Error, e.Message);
                LogWriter.WriteLine(LogType.Debug, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// ファイルをダウンロードを実行する
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static bool DownloadFile(string uri, string filepath)
        {
            try
            {
                // ダウンロード前に情報を出す
                LogWriter.Write("Download start : {0} ...", uri);

                // A bare file name gives an empty directory, so nothing is created and the file
                // lands in the working directory.
                string directory = Path.GetDirectoryName(filepath);

                // 展開先ディレクトリがない場合は生成
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // ダウンロードを実際に行う
                m_WebClient.DownloadFile(uri, filepath);

                // Completes the line opened by Write, so the log reads "Download start : <uri>
                // ...OK".
                LogWriter.WriteLine("OK");

                return true;
            }
            catch (WebException e)
            {
                LogWriter.WriteLine(LogType.Error, e.Message);
                LogWriter.WriteLine(LogType.Error, "Url : {0}", uri);
                LogWriter.WriteLine(LogType.Debug, e.ToString());

                // WebExceptions reach the caller after logging; any other failure returns false.
                throw e;
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Error, e.Message);
                LogWriter.WriteLine(LogType.Error, "Url : {0}", uri);
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }

            return false;
        }

        /// <summary>
        /// ファイルのチェックサムを行う
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static bool CheckSum(string filepath, string hash)
        {
            // True only when the file's SHA-256 as 64 lowercase hex digits equals hash exactly.
            // BitConverter's "AB-01-…" becomes "ab01…", so an uppercase or dash-separated hash
            // fails. A missing or unreadable file is logged and returns false.
            try
            {
                // ハッシュ値を求める
                FileStream fs = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                // ComputeHash reads the stream to its end.
                byte[] bs = sha.ComputeHash(fs);
                sha.Clear();
                fs.Close();

                // 比較 文字列と文字列の比較に変換して判定
                if (BitConverter.ToString(bs).ToLower().Replace("-", string.Empty) == hash)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
            }

            return false;
        }
    }
}
