/*
 * Maps an install drive to the serial number of its physical disk through WMI, then turns a string
 * such as that serial into an AES key and IV used to read install count data. GetDeviceID walks
 * from drive letter to partition, then to disk number, then to serial. KeyGenerate seeds a
 * pseudo-random generator from its input, stores the key and IV in static fields, and hands them
 * to InstallCountInfo.ReadInstallCountInfo. Both methods return null instead of throwing when a
 * step fails.
 */
using System;
using System.Linq;
using System.Management;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Offline
{
    static class DeviceInterface
    {
        #region Public Methods

        /// <summary>
        /// Get device ID for key generator
        /// </summary>
        /// <param name="drive">Install drive string</param>
        /// <returns>Device ID</returns>
        public static string GetDeviceID(string drive = null)
        {
            LogWriter.WriteLine(LogType.Debug, "Call Method : GetDeviceID(string drive = {0})", drive);

            LogWriter.WriteLine(LogType.Debug, "Get drive letter to device ID.");

            //get installing drive string at default
            if (String.IsNullOrEmpty(drive))
            {
                // With no drive given, the root of the drive holding the running assembly is used.
                FileInfo fs = new FileInfo(Assembly.GetExecutingAssembly().Location);
                drive = fs.Directory.Root.FullName;
            }

            // Strips backslashes so the root matches the drive text inside WMI object paths, e.g.
            // "C:\" becomes "C:".
            drive = drive.Replace("\\", String.Empty);

            LogWriter.WriteLine(LogType.Debug, "Drive : {0}", drive);

            //Get disk number
            LogWriter.Write(LogType.Debug, "Drive letter to disk ID : {0} => ", drive);

            string disk = null;
            // The first association whose Dependent path contains the drive text wins; its
            // Antecedent names the partition, like "Disk #1, Partition #0", from which the regex
            // keeps "1".
            ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition");
            foreach (ManagementObject each in searcher1.Get())
            {
                string dString = each.Properties["Dependent"].Value as string;
                if (!string.IsNullOrEmpty(dString) && dString.Contains(drive))
                {
                    disk = Regex.Match(each.Properties["Antecedent"].Value.ToString(), "Disk #([0-9]{1,}),").Groups[1].Value;
                    break;
                }
            }

            LogWriter.WriteLine(LogType.Debug, "{0}", disk);

            // No matching partition, or a partition name without a disk number, leaves disk null
            // or empty.
            if (String.IsNullOrEmpty(disk))
            {
                LogWriter.WriteLine(LogType.Debug, "Cannot get Device ID");
                return null;
            }

            //Get serial number
            LogWriter.Write(LogType.Debug, "Disk ID to Serial number : {0} => ", disk);

            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject each in searcher2.Get())
            {
                string dString = each.Properties["DeviceID"].Value as string;
                // Disk number 1 matches the drive whose DeviceID is \\.\PHYSICALDRIVE1; its
                // SerialNumber is returned, and that value can itself be null.
                if (!string.IsNullOrEmpty(dString) && dString.Equals(String.Format(@"\\.\PHYSICALDRIVE{0}", disk)))
                {
                    LogWriter.WriteLine(LogType.Debug, "{0}", each.Properties["SerialNumber"].Value);
                    return (each.Properties["SerialNumber"].Value) as string;
                }
            }

            LogWriter.WriteLine(LogType.Debug, "Cannot get Serial number");
            return null;
        }

        /// <summary>
        /// Generate key from rawkey
        /// </summary>
        /// <param name="drive">Install target drive string</param>
        /// <param name="rawkey">Raw key, to need seed convert</param>
        /// <returns>Key</returns>
        public static InstallCountInfo KeyGenerate(string drive, string rawkey)
        {
            LogWriter.WriteLine(LogType.Debug, "Call Method : KeyGenerate(string drive = {0}, string rawkey = {1})", drive, rawkey);

            try
            {
                decimal raw;

                //If raw key value is not a number, use the squared sum of its characters
                if (!Decimal.TryParse(rawkey, out raw))
                {
                    // A non-numeric key such as "AB" gives 65 + 66 = 131, squared to 17161; a null
                    // key makes Sum throw, which the catch below turns into null.
                    raw = rawkey.Sum(tmp => (int)tmp);
                    raw *= raw;
                }

                //normalize to Int32.MaxValue
                raw %= Int32.MaxValue;

                //generate AES key and vector
                Random r = new Random((int)raw);
                // The same seed always yields the same bytes, so identical input reproduces the
                // key and IV; the IV is filled before the key, and swapping the two calls changes
                // both values.
                DeviceInterface.AES_Key = new byte[AES_LENGTH];
                DeviceInterface.AES_IV = new byte[AES_LENGTH];
                r.NextBytes(DeviceInterface.AES_IV);
                r.NextBytes(DeviceInterface.AES_Key);

                LogWriter.WriteLine(LogType.Debug, "DeviceID : {0}", rawkey);
                LogWriter.WriteLine(LogType.Debug, "Seed : (hidden)");

                // The static fields keep the values just generated even if this read throws.
                return InstallCountInfo.ReadInstallCountInfo(drive, DeviceInterface.AES_Key, DeviceInterface.AES_IV);
            }
            catch (Exception e)
            {
                // Any failure, whether in key derivation or in reading, is logged and reported as
                // null.
                LogWriter.WriteLine(LogType.Debug, e.ToString());
                return null;
            }
        }
        #endregion

        #region Member variables(private)
        /// <summary>
        /// Set by KeyGenerate on each call; null until it first runs.
        /// </summary>
        public static byte[] AES_Key;
        public static byte[] AES_IV;
        /// <summary>
        /// 16 bytes gives a 128-bit key and matches the AES block size the IV needs.
        /// </summary>
        private const int AES_LENGTH = 16;
        #endregion
    }
}
