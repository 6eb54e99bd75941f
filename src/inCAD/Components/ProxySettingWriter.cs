/*
 * Adds proxy settings to the first ModelNumberConfig.csv found under the folder named by
 * %installdir%, when AppInformation.UseProxy is set. WriteProxySetting walks the files from
 * SearchTargetFile and skips any file that already mentions "Proxy". It puts five key lines in
 * front of the existing text and stops after the first file written. The user name and password
 * are AES-128-CBC encrypted and Base64-encoded. The key and IV come from PBKDF2 over a constant
 * password and salt, so equal inputs always give equal output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.inCAD.Components
{
	/// <summary>
	/// Proxy設定をModelNumberConfig.csvへ書き込む
	/// </summary>
	class ProxySettingWriter
	{
		// ModelNumberConfigの名称
		const string MODELNUMBERCONFIGNAME = @"ModelNumberConfig.csv";
		// ModelNumberConfigから見たProxyの有無キー
		const string KEY_ENABLE_PROXY = "UseProxySetting,{0}";
		// ModelNumberConfigから見たProxy IPキー
		const string KEY_SERVER_ADDRESS = "ProxyServer,{0}";
		// ModelNumberConfigから見たProxy ポートキー
		const string KEY_SERVER_PORT = "ProxyPort,{0}";
		// ModelNumberConfigから見たユーザー名キー
		const string KEY_AUTH_USERNAME = "ProxyID,{0}";
		// ModelNumberConfigから見たパスワードキー
		const string KEY_AUTH_PASSWORD = "ProxyPassword,{0}";
		// 暗号化パスワード
		const string CRYP_PASS = "<CRYPTO_PASSWORD>";

		/// <summary>
		/// Proxy設定を書き込む
		/// </summary>
		public static bool WriteProxySetting()
		{
			LogWriter.WriteLine(LogType.Debug, "call ProxySettingWriter.WriteProxySetting()");

			if (!AppInformation.UseProxy)
			{
				LogWriter.WriteLine(LogType.Debug, "no use proxy, return.");
				// True means there was nothing to write, not that a file was changed.
				return true;
			}

			// ModelNumberConfig.csvファイルを探す
			foreach (var path in SearchTargetFile())
			{
				try
				{
					// インストールフォルダに見つけられたModelNumberConfig.csv
					using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
					{
						var sr = new StreamReader(fs, Encoding.UTF8);  // in
						var sw = new StreamWriter(fs, Encoding.UTF8);  // out
						var strCsvAll = sr.ReadToEnd();  // 一度読み
						if (strCsvAll.Contains("Proxy"))
						{
							// Any occurrence of "Proxy" anywhere in the file counts as already
							// configured. This prevents a second set of keys.
							continue;
						}
						// The new lines plus the original text are always longer than the old
						// file, so writing from the start overwrites it fully and leaves no stale
						// tail.
						fs.Seek(0, SeekOrigin.Begin);  // 巻き戻し 

						// The key templates are format strings, so this writes
						// "UseProxySetting,1".
						sw.WriteLine(KEY_ENABLE_PROXY, "1");
						sw.WriteLine(KEY_SERVER_ADDRESS, AppInformation.ProxyAddress);
						sw.WriteLine(KEY_SERVER_PORT, AppInformation.ProxyPort);
						sw.WriteLine(KEY_AUTH_USERNAME, Encrypt(AppInformation.ProxyUserName));
						sw.WriteLine(KEY_AUTH_PASSWORD, Encrypt(AppInformation.ProxyPassword));
						// 元の内容を書き戻す
						sw.WriteLine(strCsvAll);
						// Needed because only the FileStream is disposed by the using. Without
						// Flush, text buffered in sw would never reach the file.
						sw.Flush();
					}
					// 1つでも正常に動けば終了
					return true;
				}
				catch (Exception ex)
				{
					LogWriter.WriteLine(LogType.Error, "Proxy infomation output error.");
					LogWriter.WriteLine(LogType.Debug, ex.ToString());
				}
			}
			// 書き込めるファイルが無かった
			return false;
		}
		
		/// <summary>
		/// ModelNumberConfig.csvを探す
		/// </summary>
		static IEnumerable<string> SearchTargetFile()
		{
			LogWriter.WriteLine(LogType.Debug, "call ProxySettingWriter.SearchTargetFile()");

			// This runs when the foreach starts, outside the per-file try, so an error such as a
			// missing folder propagates to the caller.
			var files = Directory.GetFiles(LogWriter.ExpandEnviromentVariables("%installdir%"), MODELNUMBERCONFIGNAME, SearchOption.AllDirectories);

			LogWriter.WriteLine(LogType.Debug, "found {0} file(s).", files.Length);

			return files.AsEnumerable();
		}
		
		/// <summary>
		/// 暗号化する
		/// </summary>
		/// <param name="encStr">暗号する文字列</param>
		static string Encrypt(string encStr)
		{
			byte[] encryptedBin = null;
			AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
			aes.BlockSize = 128;
			aes.KeySize = 128;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;

			// Shift_JIS bytes are encrypted, so whatever reads these values must decode them with
			// the same encoding.
			byte[] sourceBin = Encoding.GetEncoding("Shift_JIS").GetBytes(encStr);
			byte[] key;
			byte[] iv;
			// キーを作る
			GenerateKeyFromPassword(aes.KeySize, out key, aes.BlockSize, out iv);
			aes.Key = key;
			aes.IV = iv;

			// 暗号化
			using (ICryptoTransform encryptor = aes.CreateEncryptor())
			{
				encryptedBin = encryptor.TransformFinalBlock(sourceBin, 0, sourceBin.Length);
				if (encryptedBin == null) return "";
			}

			// Base64変換を返る
			return Convert.ToBase64String(encryptedBin);
		}

		/// <summary>
		/// 暗号キー作成
		/// </summary>
		static void GenerateKeyFromPassword(int keySize, out byte[] key, int blockSize, out byte[] iv)
		{
			byte[] salt = Encoding.UTF8.GetBytes("<CRYPTO_SALT>");
			var deriveBytes = new Rfc2898DeriveBytes(CRYP_PASS, salt);
			deriveBytes.IterationCount = 1000;
			// KeySize 128 / 8 gives a 16-byte key. The IV is the next 16 bytes of the same PBKDF2
			// stream, so key and IV never overlap.
			key = deriveBytes.GetBytes(keySize / 8);
			iv = deriveBytes.GetBytes(blockSize / 8);
		}
	}
}
