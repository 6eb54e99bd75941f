using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using ZenroTro.InsManager.Source.Checker;
using Microsoft.Win32;

namespace ZenroTro.InsManager.Source
{
	/// <summary>
	/// 情報クラス
	/// </summary>
	static class AppInformation
	{
		/// <summary>
		/// アプリケーションが起動中のとき真
		/// </summary>
		public static bool InstalledApplicationAlive = false;
		/// <summary>
		/// 選択インストールフォルダ<br />選択されていないとき空白
		/// </summary>
		public static string SelectInstallDirectory;
		/// <summary>
		/// インストールの一時出力フォルダ<br />入力前のときnull
		/// </summary>
		public static string InstallTempDirectory;
		/// <summary>
		/// 現在選択されている言語
		/// </summary>
		public static string Language;
		/// <summary>
		/// OSを直ちに再起動するとき真
		/// </summary>
		public static bool CheckOSRebootNow = false;
		/// <summary>
		/// アプリケーション設定
		/// </summary>
		public static Config ApplicationConfig;
		/// <summary>
		/// インストールされているCAD
		/// </summary>
		public static List<string> InstalledCad { get; set; }

		/// <summary>
		/// DBimport version string
		/// </summary>
		public static string DBImportVersion = string.Empty;

		/// <summary>
		/// ダイアログのタイトル
		/// </summary>
		public static readonly string DialogTitle = "BraviTro Frames";
		
		/// <summary>
		/// コンポーネントの作業フォルダを返す
		/// </summary>
		public static string ComponentWorkDirectory
		{
			// First three characters of the temp path, e.g. "D:\MSMRDINSTALLTEMP" gives "D:\".
			// Throws if InstallTempDirectory is null or shorter than 3.
			get { return InstallTempDirectory.Substring(0, 3); }
		}
		
		/// <summary>
		/// Proxy設定の種類<br />
		/// 0:Proxy設定なし、1:Proxyサーバー設定のみ、2:Proxy認証情報のみ、3:Proxyサーバーと認証情報どちらも設定
		/// </summary>
		public static int ProxyOption
		{
			// 1 = server only, 2 = credentials only, 3 = both. Any other mix, such as an address
			// without a port, gives 0, the same as no proxy.
			get {
				if (UseProxy)
				{
					if (!string.IsNullOrEmpty(ProxyAddress) && !string.IsNullOrEmpty(ProxyPort) && string.IsNullOrEmpty(ProxyUserName) && string.IsNullOrEmpty(ProxyPassword))
					{
						return 1;
					}
					else if (string.IsNullOrEmpty(ProxyAddress) && string.IsNullOrEmpty(ProxyPort) && !string.IsNullOrEmpty(ProxyUserName) && !string.IsNullOrEmpty(ProxyPassword))
					{
						return 2;
					}
					else if (!string.IsNullOrEmpty(ProxyAddress) && !string.IsNullOrEmpty(ProxyPort) && !string.IsNullOrEmpty(ProxyUserName) && !string.IsNullOrEmpty(ProxyPassword))
					{
						return 3;
					}
				}
				return 0;
			}
		}
		
		/// <summary>
		/// プロキシの使用
		/// </summary>
		public static bool UseProxy = false;
		
		/// <summary>
		/// プロキシサーバアドレス
		/// </summary>
		public static string ProxyAddress;
		
		/// <summary>
		/// プロキシサーバポート
		/// </summary>
		public static string ProxyPort;
		
		/// <summary>
		/// プロキシサーバユーザー名
		/// </summary>
		public static string ProxyUserName;
		
		/// <summary>
		/// プロキシサーバパスワード
		/// </summary>
		public static string ProxyPassword;
		
		/// <summary>
		/// RegKeyListに正規表現でマッチした言語の格納
		/// </summary>
		public static List<string> RegMatchedList = new List<string>();
		
		/// <summary>
		/// インストール処理中のとき真
		/// </summary>
		public static bool NowInstallProcess = false;
		
		/// <summary>
		/// インストールコンポーネント情報
		/// </summary>
		public static Dictionary<string, ProcessStartInfo> CompDict = new Dictionary<string, ProcessStartInfo>();
		
		/// <summary>
		/// インストール情報
		/// </summary>
		public static Dictionary<string, ProcessStartInfo> InstallDict = new Dictionary<string, ProcessStartInfo>();
		
		/// <summary>
		/// DBImport
		/// </summary>
		public static Dictionary<string, ProcessStartInfo> DbImport = new Dictionary<string, ProcessStartInfo>();
		
		/// <summary>
		/// その他対応ファイル
		/// </summary>
		public static Dictionary<string, string> SupportFile = new Dictionary<string, string>();
		
		/// <summary>
		/// その他対応キー
		/// </summary>
		public static Dictionary<string, string> SupportKey = new Dictionary<string, string>();
		
		/// <summary>
		/// アンインストール情報
		/// </summary>
		public static Dictionary<string, ProcessStartInfo> UninstallProcessDict = new Dictionary<string, ProcessStartInfo>();
		
		/// <summary>
		/// OSの再起動が必要なとき真
		/// </summary>
		public static bool NeedOSReboot = false;
		
		/// <summary>
		/// アプリケーションの自動起動
		/// </summary>
		public static bool AutoStartApplication = false;

		/// <summary>
		/// 自動起動するアプリケーション
		/// </summary>
		public static List<ProcessStartInfo> AutoStartInfomation = new List<ProcessStartInfo>();
		
		/// <summary>
		/// デバッグモード
		/// </summary>
		public static bool DebugMode = false;
		
		/// <summary>
		/// サイレントインスト
		/// </summary>
		public static bool SilentInstall = false;
		
		/// <summary>
		/// OSチェックを行わない
		/// </summary>
		public static bool NotCheckOS = false;
		
		/// <summary>
		/// チェック無視
		/// </summary>
		public static bool ForceInstall = false;
		
		/// <summary>
		/// CADがインストールされていないとき真
		/// </summary>
		public static bool CadNotInstalled = false;

		/// <summary>
		/// チェック項目一覧
		/// </summary>
		public static List<CheckInfomation> CheckErrorList = new List<CheckInfomation>();

		/// <summary>
		/// インストール状態
		/// </summary>
		public static GUI.UserControls.InstallState InstallState;
		
		/// <summary>
		/// インストール失敗の理由メッセージ
		/// </summary>
		public static string InstallFailedMessage;
		
		/// <summary>
		/// デバッグ情報をセットする<br />/INSTALLDEBUGMODE=1等
		/// </summary>
		/// <param name="args">起動パラメータ</param>
		public static void SetDebugMode(string[] args)
		{
			// 強制インストール
			if (args.Contains("/FORCEINSTALL=1"))
			{
				// 強制インストールする
				LogWriter.WriteLine(LogType.Warning, "Force install.");
				// Switches here must match a whole argument exactly, case included.
				ForceInstall = true;
			}
			
			if (args == null) { return; }
			
			// サポート外OSインストール情報
			if (args.Contains("/notsupportedos"))
			{
				LogWriter.WriteLine(LogType.Warning, "Install to not supported OS is enabled.");
				NotCheckOS = true;
			}
			
			// デバッグ起動
			if (!args.Contains("/INSTALLDEBUGMODE=1")) { return; }

			// デバッグ用のインストール先
			DebugMode = true;
			// Debug mode fixes the install folder instead of letting the user choose.
			SelectInstallDirectory = "C:\\BraviTro Frames";
			LogWriter.WriteLine(LogType.Debug, "Debug mode enabled.");
		}

		/// <summary>
		/// サイレントインストかチェック
		/// </summary>
		/// <param name="argString">Commandline Args</param>
		public static bool CheckSilentInstall(string[] argString)
		{
			try
			{
				foreach (string param in argString)
				{
					// Case-insensitive substring match. The value ends at the next '=', so
					// "/installdir=C:\a=b" gives "C:\a".
					if (param.ToLower().Contains("/installdir="))
					{
						SelectInstallDirectory = param.Split('=')[1];
					}
					if (param.ToLower().Contains("/lang="))
					{
						// 'ja' 'en'
						string lang = param.Split('=')[1];
						// A language is taken only if it exactly matches a configured code;
						// otherwise Language is left unchanged.
						if (AppInformation.ApplicationConfig.LanguageList.Any(tmp => tmp.Code.Equals(lang)))
						{
							Language = lang;
						}
					}
					if (param.ToLower().Equals("/norestart"))
					{
						// noreboot生成
						NeedOSReboot = false;
						CheckOSRebootNow = false;
					}
					// An empty argument turns both reboot flags on. Flags are applied in argument
					// order, so the last of "" and /norestart wins.
					if (param.ToLower().Equals(""))
					{
						NeedOSReboot = true;
						CheckOSRebootNow = true;
					}
				}
				
				if (string.IsNullOrEmpty(SelectInstallDirectory))
				{
					SelectInstallDirectory = "C:\\BraviTro Frames";
				}
				// Set for the whole process, so child processes inherit INSTALLDIR.
				System.Environment.SetEnvironmentVariable("INSTALLDIR", SelectInstallDirectory);
				SilentInstall = true;
				return true;
			}
			catch
			{
				// Any exception (e.g. ApplicationConfig still null during the /lang check) gives
				// false, and Main then exits with code 2.
				SilentInstall = false;
				return false;
			}
		}
		
		/// <summary>
		/// フルパスを取得する
		/// </summary>
		/// <param name="fileName">ファイル名</param>
		public static string GetFullPath(string fileName)
		{
			try
			{
				// Returns null when InstallTempDirectory is null, because Path.Combine throws.
				return Path.Combine(InstallTempDirectory, fileName);
			}
			catch
			{
				return null;
			}
		}
		
		/// <summary>
		/// IEPathを取得する
		/// </summary>
		[Obsolete("Frameで使う予定だった")]
		public static string GetIEPath()
		{
			// Reads the key's default value; null if the key is missing or the value is not a
			// string.
			return Microsoft.Win32.Registry.GetValue(
				@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IEXPLORE.EXE", "", null) as string;
		}
	}
}
