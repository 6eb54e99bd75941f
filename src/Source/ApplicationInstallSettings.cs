/*
 * Stores installer state as AES-encrypted files in a product folder under the common application
 * data directory, and reads that state back for other applications. Each writer builds a text that
 * starts with a marker, encrypts it, and writes it with FileMode.Create. It then grants everyone
 * read-and-execute access on the file, and on the folder when it had to create it. Readers decrypt
 * the whole file, check for the marker the matching writer put there, and return null on any
 * failure. Properties are always rewritten as a whole: WriteApplicationProperties reads the
 * current set through GetApplicationProperties, merges the new pairs, and writes everything back.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace ZenroTro.InsManager.Source
{
    /// <summary>
    /// インストーラ管理ファイル書き込みクラス
    /// </summary>
    static class ApplicationInstallSettings 
    {        
        /// <summary>
        /// IV and key for Encrypt and Decrypt; the UTF-8 bytes of each string are used directly, so
        /// each must be exactly 16 bytes to fit the 128-bit block and key sizes set there.
        /// </summary>
        private const string AesIV = @"PLACEHOLDER_IV16";
        private const string AesKey = @"PLACEHOLDER_KEY1";
        /// <summary>
        /// Every file written here shares this extension. GetApplicationPaths lists the folder by
        /// it, so its search also finds the info and properties files, which it must skip by their
        /// content.
        /// </summary>
        private const string FILE_EXTENSION = ".msmrd";
        private const string COMMONINFOFILENAME = @"AppInfo" + FILE_EXTENSION;
        private const string PRODUCTNAME = "BraviTro Frames";        
        private const string PROPERTIESFILENAME = @"AppProp" + FILE_EXTENSION;
        /// <summary>
        /// World SID; each writer builds the read-and-execute rule from it and adds that rule to
        /// the folder and the file.
        /// </summary>
        private static readonly SecurityIdentifier Everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        /// <summary>
        /// Markers placed in the plaintext. ENCKEY marks per-application path files, INFOKEY the
        /// shared info file and PROPKEY the properties file, and after decryption readers use
        /// Contains on them to tell the files apart. INS_OK prefixes property keys stored by
        /// WriteInstallApplicationInfo, and PROPINSTALLED is both the key and the value of the flag
        /// it sets.
        /// </summary>
        private const string ENCKEY = "[TELSAREX]";
        private const string INS_OK = "[INS]";
        private const string INFOKEY = "[INFO]";
        private const string PROPKEY = "[PROP]";
        private const string PROPINSTALLED = "INSTALLED";

        /// <summary>
        /// インスト―後の起動ファイルの出力
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="exePath"></param>
        /// <returns></returns>
        public static bool WriteApplicationPath(ApplicationName applicationName, string exePath)
        {            
            // Writes one file per application, named after its ApplicationName member, whose
            // plaintext is ENCKEY followed by exePath; GetApplicationPaths reverses this by
            // parsing the file name back into the enum. Any exception is logged with the path and
            // gives false.
            FileStream fs = null;
            bool isSuccessful = false;
            string filePath = null;
            try
            {
                // パスはOSによって変わる                
                string dirPath = string.Format(@"{0}\{1}",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    PRODUCTNAME);


                // 読み取り権限（書き込みは管理者だけ）
                var managerAccessRule = new FileSystemAccessRule(Everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);

                // アプリ名
                string appName = Enum.GetName(typeof(ApplicationName), applicationName);
                // Example: a member named X gives <CommonApplicationData>\<product
                // folder>\X.msmrd. An undefined enum value makes GetName return null, which leaves
                // only the extension as the file name.
                filePath = string.Format(@"{0}\{1}{2}", dirPath, appName, FILE_EXTENSION);

                // フォルダがなかったら作る
                if (!Directory.Exists(dirPath))
                {
                    // The everyone-read rule is added only when the folder is created here; an
                    // existing folder keeps whatever access it already has.
                    Directory.CreateDirectory(dirPath);
                    // 全ユーザーが読めるようにする
                    var dirMgrSec = Directory.GetAccessControl(dirPath);
                    dirMgrSec.AddAccessRule(managerAccessRule);
                    Directory.SetAccessControl(dirPath, dirMgrSec);
                }

                // ファイルを書き込みで開く
                fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                
                // The marker goes in front of the path so the reader can recognise these files and
                // strip it again; FileMode.Create has already truncated any earlier file for this
                // application.
                byte[] binary = Encrypt(ENCKEY + exePath);
                fs.Write(binary, 0, binary.Length);

                // ファイルのアクセス権を変えておく
                var mgrSec = File.GetAccessControl(filePath);
                // The rule is added after writing, while the stream is still open. If this step
                // throws, the catch logs it and the method returns false even though the content
                // was already written.
                mgrSec.AddAccessRule(managerAccessRule);
                File.SetAccessControl(filePath, mgrSec);

                isSuccessful = true;
            }
            catch (Exception ex)
            {                
                LogWriter.WriteLine(LogType.Error, "failed coreate portal link : {0}", filePath);
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
            }
            finally
            {
                if (fs != null) fs.Dispose();
            }

            return isSuccessful;
        }

        /// <summary>
        /// 他のアプリケーションから参照させるインスト―情報ファイルの書き出し
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static bool WriteApplicationInfomation( ApplicationInfomation info)
        {
            // Writes the shared info file that GetApplicationInfomation reads: INFOKEY followed by
            // language, subsidiary and install directory, joined by commas. Failures are logged at
            // debug level only, and the result is returned directly from the try or the catch.
            var fs = default(FileStream);
            try
            {
                string dirPath = string.Format(@"{0}\{1}",
               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               PRODUCTNAME);

                // 読み取り権限（書き込みは管理者だけ）
                var managerAccessRule = new FileSystemAccessRule(Everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);

                string filePath = string.Format(@"{0}\{1}", dirPath, COMMONINFOFILENAME);

                // フォルダがなかったら作る
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                    // 全ユーザーが読めるようにする
                    var dirMgrSec = Directory.GetAccessControl(dirPath);
                    dirMgrSec.AddAccessRule(managerAccessRule);                                       
                    Directory.SetAccessControl(dirPath, dirMgrSec);
                }

                // ファイルを書き込みで開く
                fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                // Only the install directory may contain commas, because the reader splits into at
                // most three parts. Example: en, GRM and C:\A,B give "[INFO]en,GRM,C:\A,B", which
                // reads back as en / GRM / C:\A,B.
                byte[] binary = Encrypt(INFOKEY + info.Language + "," + info.Subsidiary + "," + info.InstallDir);
                fs.Write(binary, 0, binary.Length);

                // ファイルのアクセス権を変えておく
                var mgrSec = File.GetAccessControl(filePath);                
                mgrSec.AddAccessRule(managerAccessRule);
                File.SetAccessControl(filePath, mgrSec);

                return true;
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return false;
            }
            finally
            {
                if (fs != null) fs.Dispose();
            }
        }        

        /// <summary>
        /// 他のアプリケーションへのリンク情報の入ったファイルの読み込み
        /// </summary>
        /// <returns></returns>
        public static Dictionary<ApplicationName, string> GetApplicationPaths()
        {
            // Maps ApplicationName to executable path for every file in the product folder that
            // decrypts to text containing ENCKEY. A missing folder, a file that fails to decrypt,
            // or a marked file whose name is not an enum member makes the whole call return null,
            // not a partial dictionary.
            Dictionary<ApplicationName, string> dict = new Dictionary<ApplicationName, string>();
            try
            {
                string dirPath = string.Format(@"{0}\{1}",
               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               PRODUCTNAME);

                var paths = Directory.GetFiles(dirPath, "*" + FILE_EXTENSION);
                foreach (var p in paths)
                {
                    using(var fs = new FileStream(p, FileMode.Open, FileAccess.Read))
                    {
                        // The buffer is sized to the file, and the MemoryStream below wraps only
                        // the bytes Read actually returned, so Decrypt gets exactly those bytes.
                        byte[] buf = new byte[fs.Length];
                        int read = fs.Read(buf, 0, buf.Length);

                        var ms = new MemoryStream(buf, 0, read);

                        // 元データに変換する
                        string binary = Decrypt(ms.ToArray());

                        // 指定の書き込み済みプレフィックスが含まれているか
                        if( !binary.Contains(ENCKEY) )
                        {
                            // The AppInfo and AppProp files carry other markers and are skipped
                            // here, so they are never parsed as application names.
                            continue;
                        }
                        ms.Close();
                        fs.Close();
                        // Enum.Parse is case-sensitive, so the file name must match the member
                        // name exactly as WriteApplicationPath wrote it; Replace strips every
                        // occurrence of the marker, not only the leading one.
                        dict.Add( (ApplicationName)Enum.Parse(typeof(ApplicationName), Path.GetFileNameWithoutExtension(p)), binary.Replace(ENCKEY, string.Empty));
                    }

                }
            }
            catch( Exception ex )
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return null;
            }
            return dict;
        }

        /// <summary>
        /// 他のアプリケーションが使用するインストー情報を取得
        /// </summary>
        /// <returns></returns>
        public static ApplicationInfomation GetApplicationInfomation()
        {
            // Returns null when the file is missing or cannot be decrypted, when it lacks INFOKEY,
            // or when it has fewer than three comma-separated fields.
            ApplicationInfomation info = null;
            try
            {                
                using (var fs = new FileStream(string.Format(@"{0}\{1}\{2}",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    PRODUCTNAME, COMMONINFOFILENAME), FileMode.Open, FileAccess.Read))
                {
                    // Only the first 1024 bytes are read, so decryption succeeds only when the
                    // whole ciphertext fits. With PKCS7 padding that allows up to 1023 plaintext
                    // bytes, which is 511 UTF-16 characters including the marker.
                    byte[] buf = new byte[1024];
                    int read = fs.Read(buf, 0, buf.Length);

                    var ms = new MemoryStream(buf, 0, read);

                    // 元データに変換する
                    string binary = Decrypt(ms.ToArray());

                    // 指定の書き込み済みプレフィックスが含まれているか
                    if (!binary.Contains(INFOKEY) )
                    {
                        // Thrown only to reach the catch below, which logs it and returns null.
                        throw new InvalidDataException();
                    }

                    ms.Close();
                    fs.Close();
                    // A count of 3 keeps any further commas inside the install directory. Fewer
                    // than three parts makes the indexing below throw, and the method returns
                    // null.
                    var splitData = binary.Replace(INFOKEY, string.Empty).Split(new[] { ',' }, 3);
                    info = new ApplicationInfomation(splitData[0], splitData[1], splitData[2]);
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return null;
            }

            return info;
        }

        /// <summary>
        /// アプリケーションのプロパティを取得
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetApplicationProperties()
        {
            // Parses one key/value pair per line after the marker. Returns null, not an empty
            // dictionary, when the file is missing or invalid; WriteApplicationProperties relies
            // on that to start again from an empty set.
            Dictionary<string, string> dict = new Dictionary<string, string>();

            try
            {
                using (var fs = new FileStream(string.Format(@"{0}\{1}\{2}",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    PRODUCTNAME, PROPERTIESFILENAME), FileMode.Open, FileAccess.Read))
                {
                    byte[] buf = new byte[fs.Length];
                    int read = fs.Read(buf, 0, buf.Length);

                    var ms = new MemoryStream(buf, 0, read);

                    // 元データに変換する
                    string binary = Decrypt(ms.ToArray());

                    // 指定の書き込み済みプレフィックスが含まれているか
                    if (!binary.Contains(PROPKEY))
                    {
                        throw new InvalidDataException();
                    }

                    // Replace removes every occurrence of the marker, including any inside keys or
                    // values. The line break AppendLine wrote after the marker leaves an empty
                    // first line, which the loop skips.
                    binary = binary.Replace(PROPKEY, string.Empty);
                    // Line endings are normalised to \n before splitting, so CRLF and LF files
                    // parse the same way.
                    foreach( var line in binary.Replace("\r\n", "\n").Split('\n') )
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        
                        // Splitting at the first comma lets values contain commas but not keys. A
                        // line with no comma is dropped, and a repeated key keeps its last value.
                        // Example: "A,1,2" gives key A with value "1,2".
                        var l = line.Split(new[] { ',' }, 2);
                        if (l.Length == 2)
                        {
                            dict[l[0]] = l[1];
                        }

                    }
                    ms.Close();
                    fs.Close();
                }
            }
            catch( Exception ex )
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                return null;
            }

            return dict;
        }

        /// <summary>
        /// アプリケーションのプロパティを書き込み
        /// </summary>
        /// <param name="propDict"></param>
        /// <returns></returns>
        public static bool WriteApplicationProperties(Dictionary<string, string> propDict, bool addflag = true)
        {
            FileStream fs = null;
            bool isSuccessful = false;

            // Read-modify-write: with addflag true the stored properties are loaded and propDict
            // is merged over them, so a key in propDict replaces its stored value. With addflag
            // false, or when nothing can be read, the file ends up holding only propDict.
            var struData = GetApplicationProperties();
            if( struData == null || !addflag )
            {
                struData = new Dictionary<string, string>();
            }
            foreach(var d in propDict)
            {
                struData[d.Key] = d.Value;
            }

            // The text is PROPKEY on its own line followed by one key,value line per entry, the
            // format GetApplicationProperties parses. A key containing a comma, or a key or value
            // containing a line break, does not read back as written.
            var sb = new StringBuilder();
            sb.AppendLine(PROPKEY);
            foreach( var d in struData )
            {
                sb.AppendLine(string.Format("{0},{1}", d.Key, d.Value));
            }

            try
            {
                // パス                
                string dirPath = string.Format(@"{0}\{1}",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    PRODUCTNAME);

                string filePath = string.Format(@"{0}\{1}", dirPath, PROPERTIESFILENAME);

                // 読み取り権限（書き込みは管理者だけ）
                var managerAccessRule = new FileSystemAccessRule(Everyone, FileSystemRights.ReadAndExecute, AccessControlType.Allow);

                // フォルダがなかったら作る
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                    // 全ユーザーが読めるようにする
                    var dirMgrSec = Directory.GetAccessControl(dirPath);
                    dirMgrSec.AddAccessRule(managerAccessRule);
                    Directory.SetAccessControl(dirPath, dirMgrSec);
                }

                // ファイルを書き込みで開く
                fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);

                byte[] binary = Encrypt(sb.ToString());
                fs.Write(binary, 0, binary.Length);
                // Success is set before the access change, so an exception from that step is
                // logged but the method still returns true.
                isSuccessful = true;

                // ファイルのアクセス権を変えておく
                var mgrSec = File.GetAccessControl(filePath);
                mgrSec.AddAccessRule(managerAccessRule);
                File.SetAccessControl(filePath, mgrSec);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());                
            }
            finally
            {
                if (fs != null) fs.Dispose();
            }

            return isSuccessful;
        }
        /// <summary>
        /// Wraps one pair in a dictionary; the same merge rules apply.
        /// </summary>
        public static bool WriteApplicationProperties(string name, string value, bool addflag = true)
        {
            var dict = new Dictionary<string, string>() { { name, value } };
            return WriteApplicationProperties(dict, addflag);
        }

        /// <summary>
        /// Records an installed item with two full rewrites of the properties file: first the
        /// INSTALLED flag, then INS_OK plus name mapped to value. Only the second write decides the
        /// return value. Example: name "X" is stored under key "[INS]X".
        /// </summary>
        public static bool WriteInstallApplicationInfo(string name, string value)
        {
            WriteApplicationProperties(PROPINSTALLED, PROPINSTALLED, true);
            return WriteApplicationProperties( INS_OK + name,  value);
        }

        /// <summary>
        /// Removes the INS_OK entry for name and writes the rest with addflag false, so the file
        /// becomes exactly this dictionary. The INSTALLED flag stays. A name that is not stored
        /// still causes a rewrite, and the method returns that write's result.
        /// </summary>
        public static bool UninstallApplicationInfo(string name)
        {
            var dict = GetApplicationProperties();
            if (dict == null) return false;
            dict.Remove(INS_OK + name);
            return WriteApplicationProperties(dict, false);
        }

        /// <summary>
        /// 暗号化
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static byte[] Encrypt(string text)
        {
            // AES-128 in CBC mode with PKCS7 padding and a fixed IV and key, so the same text
            // always encrypts to the same bytes; Decrypt must use identical settings.
            using var aes = new AesCryptoServiceProvider();
            aes.BlockSize = 128;
            aes.KeySize = 128;
            aes.IV = Encoding.UTF8.GetBytes(AesIV);
            aes.Key = Encoding.UTF8.GetBytes(AesKey);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // Encoding.Unicode is UTF-16, two bytes per character, and Decrypt decodes the same
            // way. Example: 20 characters give 40 bytes, which PKCS7 pads to 48 bytes of output.
            byte[] src = Encoding.Unicode.GetBytes(text);

            // Encrypting
            using (var encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(src, 0, src.Length);
            }
        }

        /// <summary>
        /// 暗号化複合
        /// </summary>
        /// <param name="binary"></param>
        /// <returns></returns>
        private static string Decrypt(byte[] binary)
        {
            using var aes = new AesCryptoServiceProvider();
            aes.BlockSize = 128;
            aes.KeySize = 128;
            aes.IV = Encoding.UTF8.GetBytes(AesIV);
            aes.Key = Encoding.UTF8.GetBytes(AesKey);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var decryptor = aes.CreateDecryptor())
            {
                // TransformFinalBlock throws when the padding does not check out, for example with
                // truncated input; every caller catches that and returns null.
                var dec = decryptor.TransformFinalBlock(binary, 0, binary.Length);
                return Encoding.Unicode.GetString(dec);
            }
        }

        /// <summary>
        /// インストー情報管理クラス
        /// </summary>
        internal class ApplicationInfomation
        {
            /// <summary>
            /// Holds the three fields of the info file. Language and Subsidiary are fixed at
            /// construction, while InstallDir can still be set afterwards.
            /// </summary>
            public string Language { get { return this.m_Language; } }
            public string Subsidiary { get { return this.m_Subsidiary; } }
            public string InstallDir { get; set; }

            private string m_Language;
            private string m_Subsidiary;

            internal ApplicationInfomation( string language, string subsidiary, string installdir)
            {
                this.m_Language = language;
                this.m_Subsidiary = subsidiary;
                this.InstallDir = installdir;
            }
        }

        

    }
}
