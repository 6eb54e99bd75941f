/*
 * Stores an install-count record on a drive as an AES-encrypted UTF-8 text file of HEADER,value
 * lines and reads it back with validation. WriteKeyFile creates the record with fresh timestamps
 * and stamps the file's creation and last-write times to match them. UpdateKeyFile rewrites the
 * record with a new update time. ReadInstallCountInfo decrypts and parses the record, compares the
 * stored times with the file system's times through CheckDateTime, checks the remaining count and
 * confirms the file can be opened for writing. Read outcomes are reported mainly through
 * ReadStatus rather than by exceptions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Offline
{
    /// <summary>
    /// インストール数量情報クラス
    /// </summary>
    internal class InstallCountInfo
    {

        #region enum定義

        /// <summary>ステータス</summary>
        public enum Status
        {
            OK,
            /// <summary>
            /// Returned when key setup or decryption throws CryptographicException, which is what a
            /// key or IV that does not fit the file normally produces.
            /// </summary>
            NG_DeviceNotMatch,
            NG_ReadFailed,
            NG_NotFound,
            /// <summary>
            /// Set when only the creation-time check fails; when both time checks fail,
            /// NG_NotMatchTimeStamp replaces it.
            /// </summary>
            NG_NotMatchCreationTime,
            NG_NotMatchLastWriteTime,
            NG_NotMatchTimeStamp,
            /// <summary>
            /// Only set when every earlier check passed, so a timestamp mismatch takes precedence
            /// over a zero count.
            /// </summary>
            NG_CountZero,
            /// <summary>
            /// Set when the file could not be opened for writing after all retries; it overrides
            /// any earlier status.
            /// </summary>
            NG_CannotGetWriteAccess
        }

        #endregion

        #region 定数定義

        /// <summary>USB固有情報 - ヘッダー</summary>
        private const string HEADER_USBSERIALID = "USBSERIALID";

        /// <summary>作成日時 - ヘッダー</summary>
        private const string HEADER_CREATEDATE = "CREATEDATE";

        /// <summary>最終更新日時 - ヘッダー</summary>
        private const string HEADER_UPDATEDATE = "UPDATEDATE";

        /// <summary>最終アクセス日時 - ヘッダー</summary>
        private const string HEADER_LASTACCESS = "LASTACCESS";

        /// <summary>可能インストール数 - ヘッダー</summary>
        private const string HEADER_CANINSCOUNT = "CANINSCOUNT";

        /// <summary>設定インストール数 - ヘッダー</summary>
        private const string HEADER_SETINSCOUNT = "SETINSCOUNT";

        #endregion

        #region プロパティ

        /// <summary>USBデバイスID</summary>
        public String USBDeviceID { get; set; }

        /// <summary>情報作成日時</summary>
        public DateTime CreateTime { get; set; }

        /// <summary>情報最終更新日時</summary>
        public DateTime UpdateTime { get; set; }

        /// <summary>情報最終アクセス日時</summary>
        public DateTime AccessTime { get; set; }

        /// <summary>残可能インストール数</summary>
        public int CanInstallCount { get; set; }

        /// <summary>インストール設定数</summary>
        public int SetInstallCount { get; set; }

        /// <summary>読み込んだ時のステータス</summary>
        public Status ReadStatus { get; set; }

        #endregion

        #region メソッド定義

        /// <summary>
        /// 暗号化されたインストール情報ファイルを読みます
        /// </summary>
        /// <param name="drive">ドライブ</param>
        /// <param name="key">暗号化キー情報</param>
        /// <param name="iv">暗号化ベクトル情報</param>
        /// <returns>インストール情報クラス</returns>
        public static InstallCountInfo ReadInstallCountInfo(
            String drive, Byte[] key, Byte[] iv)
        {
            LogWriter.WriteLine(LogType.Debug, 
                "Call Method : ReadInstallCountInfo(string drive = {0}, byte[] key, byte[] iv)", drive);
            Status status = Status.NG_NotFound;
            try
            {
                // The file sits in a fixed folder on the given drive; for example drive "E:" gives
                // "E:\MSM_RD\insinfo.msmrd".
                string path = string.Format("{0}\\MSM_RD\\insinfo.msmrd", drive);
                Byte[] buf = null;
                int ret = -1;

                // A missing file yields an object carrying only a status, not null.
                if (!File.Exists(path))
                {
                    LogWriter.WriteLine(LogType.Debug, "Infomation file not found");
                    return new InstallCountInfo() { ReadStatus = Status.NG_NotFound };
                }

                LogWriter.WriteLine(LogType.Debug, "File open : Read only mode");
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    buf = new Byte[fs.Length];
                    // ret is the byte count actually read and is what gets decrypted.
                    ret = fs.Read(buf, 0, buf.Length);
                }
                LogWriter.WriteLine(LogType.Debug, "Stream closed");

                LogWriter.WriteLine(LogType.Debug, "Initalize AES Provider");
                using (MemoryStream stream = new MemoryStream())
                {
                    InstallCountInfo info = new InstallCountInfo();

                    // AESクラス作成
                    AesCryptoServiceProvider Provider =
                        new AesCryptoServiceProvider();

                    // ブロックサイズ・キーサイズを指定 (必須ではない）
                    Provider.BlockSize = 128;
                    Provider.KeySize = 128;

                    // キーと初期化ベクトルを指定
                    Provider.Key = key;
                    // A key or IV of a length AES does not accept throws CryptographicException
                    // here, which ends up as NG_DeviceNotMatch.
                    Provider.IV = iv;
                    //CBCモード, PKCS#7パディングは.NET Frameworkの標準設定。明示的に指定できる

                    Provider.Mode = CipherMode.CBC;
                    Provider.Padding = PaddingMode.PKCS7;

                    status = Status.NG_ReadFailed;

                    LogWriter.WriteLine(LogType.Debug, "Create AES Decryptor");
                    using (ICryptoTransform Decryptor = Provider.CreateDecryptor())
                    {
                        LogWriter.WriteLine(LogType.Debug, "Decrypting...");
                        // 指定したSrc文字列を、指定したキーと初期化ベクトル(IV)を使って復号化
                        Byte[] decrypt = Decryptor.TransformFinalBlock(buf, 0, ret);
                        // The decrypted bytes are copied into a memory stream so they can be read
                        // line by line.
                        stream.Write(decrypt, 0, decrypt.Length);
                        // Rewinds after writing; without it the reader would start at the end and
                        // parse nothing.
                        stream.Position = 0;
                    }
                    LogWriter.WriteLine(LogType.Debug, "Decryptor disposed");

                    LogWriter.WriteLine(LogType.Debug, "MemoryStream to StreamReader");
                    // UTF-8 matches the encoding used by WriteKeyFile and UpdateKeyFile.
                    using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        while (true)
                        {
                            string read = sr.ReadLine();
                            // Reading stops at the end of the data or at the first blank line.
                            if (string.IsNullOrEmpty(read)) { break; }

                            // A line without a comma has no v[1], and the resulting exception is
                            // reported as NG_ReadFailed.
                            string[] v = read.Split(',');

                            // Lines may come in any order and unknown headers are skipped. If a
                            // header repeats, its later value wins.
                            switch (v[0])
                            {
                                case HEADER_USBSERIALID:
                                    LogWriter.WriteLine(LogType.Debug, "{0} = {1}", HEADER_USBSERIALID, v[1]);
                                    info.USBDeviceID = v[1];
                                    break;

                                case HEADER_CREATEDATE:
                                    // FromBinary reverses the ToBinary value written by the write
                                    // methods, including the DateTime kind.
                                    info.CreateTime = DateTime.FromBinary(long.Parse(v[1]));
                                    LogWriter.WriteLine(LogType.Debug, "{0} = {1}", HEADER_CREATEDATE, info.CreateTime.ToString());
                                    break;

                                case HEADER_UPDATEDATE:
                                    info.UpdateTime = DateTime.FromBinary(long.Parse(v[1]));
                                    LogWriter.WriteLine(LogType.Debug, "{0} = {1}", HEADER_UPDATEDATE, info.UpdateTime.ToString());
                                    break;

                                case HEADER_CANINSCOUNT:
                                    LogWriter.WriteLine(LogType.Debug, "{0} = {1}", HEADER_CANINSCOUNT, v[1]);
                                    info.CanInstallCount = int.Parse(v[1]);
                                    break;

                                case HEADER_SETINSCOUNT:
                                    LogWriter.WriteLine(LogType.Debug, "{0} = {1}", HEADER_SETINSCOUNT, v[1]);
                                    info.SetInstallCount = int.Parse(v[1]);
                                    break;
                            }
                        }
                    }
                    LogWriter.WriteLine(LogType.Debug, "Read finished");

                    LogWriter.WriteLine(LogType.Debug, "Validate infomation file");
                    // Starts from OK and lets each following check downgrade it.
                    status = Status.OK;

                    FileInfo str = new FileInfo(path);

                    LogWriter.Write(LogType.Debug, "Check creation time...");
                    // The creation time recorded inside the file must match the file system's
                    // creation time of the file itself.
                    if (!CheckDateTime(str.CreationTime, info.CreateTime))
                    {
                        LogWriter.WriteLine(LogType.Debug, "NG");
                        status = Status.NG_NotMatchCreationTime;
                    }
                    else
                    {
                        LogWriter.WriteLine(LogType.Debug, "OK");
                    }

                    LogWriter.Write(LogType.Debug, "Check last write time...");
                    if (!CheckDateTime(str.LastWriteTime, info.UpdateTime))
                    {
                        LogWriter.WriteLine(LogType.Debug, "NG");
                        status = Status.NG_NotMatchLastWriteTime;
                    }
                    else
                    {
                        LogWriter.WriteLine(LogType.Debug, "OK");
                    }

                    // When both checks fail, the combined status replaces
                    // NG_NotMatchLastWriteTime.
                    if (!CheckDateTime(str.CreationTime, info.CreateTime) &&
                        !CheckDateTime(str.LastWriteTime, info.UpdateTime))
                    {
                        status = Status.NG_NotMatchTimeStamp;
                    }

                    LogWriter.WriteLine(LogType.Debug, "Count check : {0}", info.CanInstallCount);
                    // For example, a count of 0 with matching times gives NG_CountZero; a count of
                    // 0 with a bad creation time stays NG_NotMatchCreationTime.
                    if (info.CanInstallCount <= 0 && status == Status.OK)
                    {
                        status = Status.NG_CountZero;
                    }

                    // Saved so that a successful write-access probe can restore the validation
                    // result.
                    Status oldStatus = status;

                    #region 更新禁止ループ
                    // 50 attempts, with a 100 ms sleep after each failure, gives at most about 5
                    // seconds of waiting.
                    int timeoutNumber = 50;
                    LogWriter.WriteLine(LogType.Debug, "File open : Write mode");
                    for (int timeout = 0; timeout < timeoutNumber; timeout++)
                    {
                        try
                        {

                            // The file is opened for append and nothing is written; this only
                            // tests that it can be opened for writing at this moment.
                            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                            {
                                LogWriter.WriteLine(LogType.Debug, "Stream Success. Retry count : {0}", timeout);
                                status = oldStatus;
                                break;
                            }

                        }
                        catch
                        {
                            // If every attempt fails, this status remains and hides the earlier
                            // validation result.
                            status = Status.NG_CannotGetWriteAccess;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    #endregion
                    info.ReadStatus = status;
                    LogWriter.WriteLine(LogType.Debug, "Read status = {0}", Enum.GetName(typeof(Status), status));

                    // A record without a USBSERIALID line returns null instead of an object, so
                    // callers must handle null as well as ReadStatus.
                    if (info.USBDeviceID == null || info.CreateTime == null || info.UpdateTime == null) 
                    {
                        LogWriter.WriteLine(LogType.Debug, "Lack of information");
                        return null; 
                    }
                    return info;

                }
            }
            catch (CryptographicException ex)
            {
                // The catch blocks return fixed statuses and do not use the local status variable.
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return new InstallCountInfo() { ReadStatus = Status.NG_DeviceNotMatch };
            }
            catch (FileNotFoundException ex)
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return new InstallCountInfo() { ReadStatus = Status.NG_NotFound };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a non-numeric date or count, ends up here as
                // NG_ReadFailed.
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return new InstallCountInfo() { ReadStatus = Status.NG_ReadFailed };
            }
        }

        /// <summary>
        /// 日付を1秒単位で比較するメソッド
        /// </summary>
        /// <param name="date1">比較日時１</param>
        /// <param name="date2">比較日時２</param>
        /// <returns>同じならtrue、違うならfalse</returns>
        private static Boolean CheckDateTime(DateTime date1, DateTime date2)
        {
            // Year through minute must be equal, and the seconds may differ by at most 2. For
            // example, 10:15:30 against 10:15:32 is true, and 10:15:30 against 10:15:33 is false.
            if (date1.Year == date2.Year &&
                date1.Month == date2.Month &&
                date1.Day == date2.Day &&
                date1.Hour == date2.Hour &&
                date1.Minute == date2.Minute &&
                Math.Abs(date1.Second - date2.Second)<=2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 暗号化したインストールカウント情報を書き込みます
        /// </summary>
        /// <param name="path">情報ファイル出力先</param>
        /// <param name="key">暗号化キー</param>
        /// <param name="iv">暗号化ベクトル</param>
        /// <returns></returns>
        public bool WriteKeyFile(string path, byte[] key, byte[] iv)
        {
            LogWriter.WriteLine(LogType.Debug, 
                "Call Method : WriteKeyFile(string path = {0}, byte[] key, byte[] iv)", path);
            try
            {
                LogWriter.WriteLine(LogType.Debug, "Get current time");
                // Both times come from two separate calls to DateTime.Now, so they may differ
                // slightly.
                this.CreateTime = DateTime.Now;
                this.UpdateTime = DateTime.Now;

                LogWriter.WriteLine(LogType.Debug, "Build infomation data");
                // 暗号化する文字列作成
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("{0},{1}", HEADER_USBSERIALID, USBDeviceID));
                // ToBinary keeps the ticks and kind, so ReadInstallCountInfo can restore the exact
                // value with FromBinary.
                sb.AppendLine(string.Format("{0},{1}", HEADER_CREATEDATE, this.CreateTime.ToBinary()));
                sb.AppendLine(string.Format("{0},{1}", HEADER_UPDATEDATE, this.UpdateTime.ToBinary()));
                sb.AppendLine(string.Format("{0},{1}", HEADER_CANINSCOUNT, CanInstallCount));
                sb.AppendLine(string.Format("{0},{1}", HEADER_SETINSCOUNT, SetInstallCount));
                LogWriter.WriteLine(LogType.Debug, sb.ToString());

                // Encoded as UTF-8 to match the reader.
                Byte[] original = Encoding.UTF8.GetBytes(sb.ToString());

                LogWriter.WriteLine(LogType.Debug, "Initalize AES Provider");

                // AESクラス作成
                AesCryptoServiceProvider Provider =
                    new AesCryptoServiceProvider();

                // ブロックサイズ・キーサイズを指定 (必須ではない）
                Provider.BlockSize = 128;
                Provider.KeySize = 128;

                // キーと初期化ベクトルを指定
                Provider.Key = key;
                Provider.IV = iv;
                //CBCモード, PKCS#7パディングは.NET Frameworkの標準設定。明示的に指定できる

                Provider.Mode = CipherMode.CBC;
                Provider.Padding = PaddingMode.PKCS7;


                Byte[] encrypted = null;

                LogWriter.WriteLine(LogType.Debug, "Create AES Encryptor");
                using (ICryptoTransform Encryptor = Provider.CreateEncryptor())
                {

                    // PKCS7 pads to a whole 16-byte block; for example, 100 bytes of text become
                    // 112 encrypted bytes, and an exact 112 becomes 128.
                    encrypted = Encryptor.TransformFinalBlock(original, 0, original.Length);
                }
                LogWriter.WriteLine(LogType.Debug, "Encryptor disposed");

                // ファイル出力
                string dir = new FileInfo(path).Directory.FullName;
                // Creates the target folder when it does not exist yet, so the first write to a
                // fresh drive succeeds.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                LogWriter.WriteLine(LogType.Debug, "Write file");
                // FileMode.Create replaces any existing file completely.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(encrypted, 0, encrypted.Length);
                }
                LogWriter.WriteLine(LogType.Debug, "Decryptor disposed");

                // The file's times are set to the values stored inside it, so the timestamp checks
                // in ReadInstallCountInfo pass on the next read.
                File.SetCreationTime(path, this.CreateTime);
                File.SetLastWriteTime(path, this.UpdateTime);
                return true;

            }
            catch (Exception ex)
            {
                // Errors are shown to the user in a message box, and the method then returns
                // false.
                MessageBox.Show(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 暗号化したインストールカウント情報を更新します
        /// </summary>
        /// <param name="path">情報ファイル出力先</param>
        /// <param name="key">暗号化キー</param>
        /// <param name="iv">暗号化ベクトル</param>
        /// <returns></returns>
        public bool UpdateKeyFile(string path, byte[] key, byte[] iv)
        {
            LogWriter.WriteLine(LogType.Debug, 
                "Call Method : UpdateKeyFile(string path = {0}, byte[] key, byte[] iv)", path);
            try
            {
                // Requires an existing file; the exception is caught below, so the caller only
                // sees a message box and false.
                if(!File.Exists(path)){
                    LogWriter.WriteLine(LogType.Debug, "Infomation file not found");
                    throw new FileNotFoundException("File Not Found", path);
                }

                LogWriter.WriteLine(LogType.Debug, "Get current time");
                // Only UpdateTime is refreshed. CreateTime is written as currently held, so it
                // must already match the file's creation time, for example as loaded by
                // ReadInstallCountInfo, for later reads to pass.
                this.UpdateTime = DateTime.Now;

                LogWriter.WriteLine(LogType.Debug, "Build infomation data");
                // 暗号化する文字列作成
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("{0},{1}", HEADER_USBSERIALID, USBDeviceID));
                sb.AppendLine(string.Format("{0},{1}", HEADER_CREATEDATE, this.CreateTime.ToBinary()));
                sb.AppendLine(string.Format("{0},{1}", HEADER_UPDATEDATE, this.UpdateTime.ToBinary()));
                sb.AppendLine(string.Format("{0},{1}", HEADER_CANINSCOUNT, CanInstallCount));
                sb.AppendLine(string.Format("{0},{1}", HEADER_SETINSCOUNT, SetInstallCount));
                LogWriter.WriteLine(LogType.Debug, sb.ToString());

                Byte[] original = Encoding.UTF8.GetBytes(sb.ToString());

                LogWriter.WriteLine(LogType.Debug, "Initalize AES Provider");

                // AESクラス作成
                AesCryptoServiceProvider Provider =
                    new AesCryptoServiceProvider();

                // ブロックサイズ・キーサイズを指定 (必須ではない）
                Provider.BlockSize = 128;
                Provider.KeySize = 128;

                // キーと初期化ベクトルを指定
                Provider.Key = key;
                Provider.IV = iv;
                //CBCモード, PKCS#7パディングは.NET Frameworkの標準設定。明示的に指定できる

                Provider.Mode = CipherMode.CBC;
                Provider.Padding = PaddingMode.PKCS7;


                Byte[] encrypted = null;

                LogWriter.WriteLine(LogType.Debug, "Create AES Encryptor");
                using (ICryptoTransform Encryptor = Provider.CreateEncryptor())
                {
                    encrypted = Encryptor.TransformFinalBlock(original, 0, original.Length);
                }
                LogWriter.WriteLine(LogType.Debug, "Encryptor disposed");

                // ファイル出力
                string dir = new FileInfo(path).Directory.FullName;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                LogWriter.WriteLine(LogType.Debug, "Write file");
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(encrypted, 0, encrypted.Length);
                }
                // Only the last-write time is stamped; the file's creation time is left as the
                // file system keeps it.
                File.SetLastWriteTime(path, this.UpdateTime);
                return true;

            }
            catch (Exception ex)
            {
                // As in WriteKeyFile, failures are shown in a message box and reported by
                // returning false.
                MessageBox.Show(ex.Message);
            }
            return false;
        }

        #endregion

    }
}
