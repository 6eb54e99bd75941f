/*
 * Converts a customer code to and from the string stored for registration, and records the code as
 * the "customId" application property. Encoding adds the "[MSM]" prefix, encrypts the UTF-16 text
 * with AES-128-CBC using a fixed key and IV, and Base64-encodes the result. GetRegistryCode
 * reverses these steps and rejects any result that does not start with the prefix. Errors become
 * null or false, except for file reading, whose exceptions propagate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.inCAD.Exchange {
	/// <summary>
	/// カスタマーCDIDの暗号化、復号化、登録のプロシージャ集
	/// </summary>
	static class CustomerIDRegister {
		private const string PROPNAME = "customId";			// プロパティファイル格納名
		private const string PREFFIX = "[MSM]";				// 暗号化文字列付加文字

		/// <summary>
		/// The UTF-8 bytes of both strings must be exactly 16 long to fit the 128-bit key and block
		/// sizes.
		/// </summary>
		private const string AesKey = @"PLACEHOLDER_KEY0";  // 共通鍵
		private const string AesIV = @"PLACEHOLDER_IV00";  // IV
		
		/// <summary>
		/// カスタマーコードを格納するためのレジストリ格納コードを作る
		/// </summary>
		/// <param name="customerCode">カスタマーコード</param>
		public static string CreateRegistryCode(string customerCode)
		{
			try
			{
				return Convert.ToBase64String(Encrypt(PREFFIX + customerCode));
			}
			catch
			{
			}
			return null;
		}
		
		/// <summary>
		/// レジストリ記録コードからカスタマーコードを取得する
		/// </summary>
		/// <param name="code">レジストリ格納コード</param>
		private static string GetRegistryCode(string code)
		{
			try
			{
				var strRec = Decrypt(Convert.FromBase64String(code));
				if (strRec.IndexOf(CustomerIDRegister.PREFFIX) != 0) throw new FormatException();
				// Replace removes every copy of the prefix, not just the leading one:
				// "[MSM]A[MSM]B" yields "AB".
				return strRec.Replace(CustomerIDRegister.PREFFIX, string.Empty);
			}
			catch
			{
			}
			return null;
		}
		
		/// <summary>
		/// カスタマーコードをレジストリに記録する
		/// </summary>
		/// <param name="code">レジストリ格納コード</param>
		/// <returns>記録成功なら真<br />失敗なら偽</returns>
		public static bool RegisterCustomerCode(string code)
		{
			try
			{
				if (!string.IsNullOrEmpty(code))
				{
					var _CustomerCode = GetRegistryCode(code);
					// A code that fails to decode is routed to the catch, which returns false.
					if (string.IsNullOrEmpty(_CustomerCode)) throw new NullReferenceException();
					return ApplicationInstallSettings.WriteApplicationProperties(PROPNAME, _CustomerCode, true);
				}
				else
				{
					// A null or empty code clears the property by writing an empty string.
					return ApplicationInstallSettings.WriteApplicationProperties(PROPNAME, string.Empty, true);
				}
			}
			catch
			{
			}
			return false;
		}
		
		/// <summary>
		/// ファイルパスからカスタマーコードを取得しレジストリに記録する
		/// </summary>
		/// <param name="path">ファイルパス</param>
		/// <returns>記録成功なら真<br />失敗なら偽</returns>
		public static bool RegisterCustomerCodeFromFile(string path)
		{
			// Only the first line is used. An empty file gives null, which clears the stored code.
			var sr = new StreamReader(path);
			var code = sr.ReadLine();
			sr.Close();
			return RegisterCustomerCode(code);
		}
		
		/// <summary>
		/// ファイルパスからカスタマーコードを取得する
		/// </summary>
		/// <param name="path">ファイルパス</param>
		/// <returns>カスタマーコード</returns>
		public static string GetCustomerCodeFromFile(string path)
		{
			var sr = new StreamReader(path);
			var code = sr.ReadLine();
			sr.Close();
			return GetRegistryCode(code);
		}
		
		/// <summary>
		/// 暗号作成
		/// </summary>
		/// <param name="text">記録文字列</param>
		private static byte[] Encrypt(string text)
		{
			var encryptor = new AesCryptoServiceProvider();
			encryptor.BlockSize = 128;
			encryptor.KeySize = 128;
			encryptor.IV = Encoding.UTF8.GetBytes(AesIV);
			encryptor.Key = Encoding.UTF8.GetBytes(AesKey);
			encryptor.Mode = CipherMode.CBC;
			encryptor.Padding = PaddingMode.PKCS7;

			// UTF-16 bytes are encrypted here, and Decrypt must use the same encoding to get the
			// text back.
			byte[] strBytes = Encoding.Unicode.GetBytes(text);
			using (var cte = encryptor.CreateEncryptor())
			{
				return cte.TransformFinalBlock(strBytes, 0, strBytes.Length);
			}
		}

		/// <summary>
		/// 暗号を読み取る
		/// </summary>
		/// <param name="binary">暗号化されたバイナリ</param>
		private static string Decrypt(byte[] binary)
		{
			var res = new AesCryptoServiceProvider()
			{
				BlockSize = 128,
				KeySize = 128,
				IV = Encoding.UTF8.GetBytes(AesIV),
				Key = Encoding.UTF8.GetBytes(AesKey),
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			};
			var decryptor = res.CreateDecryptor();
			try
			{
				// A wrong length or bad padding throws here, and GetRegistryCode turns that into
				// null.
				byte[] workBuff = decryptor.TransformFinalBlock(binary, 0, binary.Length);
				return Encoding.Unicode.GetString(workBuff);
			}
			finally
			{
				if (decryptor != null) decryptor.Dispose();
			}
		}
	}
}
