/// Automatically generated class with reference to compiled resources.
/// Created by Visual Studio.

namespace ZenroTro.InsManager.Properties {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("ZenroTro.InsManager.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string Btn_Cancel {
            get {
                return ResourceManager.GetString("Btn_Cancel", resourceCulture);
            }
        }
        internal static string Btn_Change {
            get {
                return ResourceManager.GetString("Btn_Change", resourceCulture);
            }
        }
        internal static string Btn_Exit {
            get {
                return ResourceManager.GetString("Btn_Exit", resourceCulture);
            }
        }
        internal static string Btn_Finish {
            get {
                return ResourceManager.GetString("Btn_Finish", resourceCulture);
            }
        }
        internal static string Btn_Install {
            get {
                return ResourceManager.GetString("Btn_Install", resourceCulture);
            }
        }
        internal static string Btn_Next {
            get {
                return ResourceManager.GetString("Btn_Next", resourceCulture);
            }
        }
        internal static string Btn_No {
            get {
                return ResourceManager.GetString("Btn_No", resourceCulture);
            }
        }
        internal static string Btn_OK {
            get {
                return ResourceManager.GetString("Btn_OK", resourceCulture);
            }
        }
        internal static string Btn_Yes {
            get {
                return ResourceManager.GetString("Btn_Yes", resourceCulture);
            }
        }
        internal static string Cap_CheckFinish {
            get {
                return ResourceManager.GetString("Cap_CheckFinish", resourceCulture);
            }
        }
        internal static string Cap_Download {
            get {
                return ResourceManager.GetString("Cap_Download", resourceCulture);
            }
        }
        internal static string Cap_DoWork {
            get {
                return ResourceManager.GetString("Cap_DoWork", resourceCulture);
            }
        }
        internal static string Cap_Gathering {
            get {
                return ResourceManager.GetString("Cap_Gathering", resourceCulture);
            }
        }
        internal static string Cap_InstallDir {
            get {
                return ResourceManager.GetString("Cap_InstallDir", resourceCulture);
            }
        }
        internal static string Cap_InstallReady {
            get {
                return ResourceManager.GetString("Cap_InstallReady", resourceCulture);
            }
        }
        internal static string Cap_NetworkCheck {
            get {
                return ResourceManager.GetString("Cap_NetworkCheck", resourceCulture);
            }
        }
        internal static string Cap_Proxy {
            get {
                return ResourceManager.GetString("Cap_Proxy", resourceCulture);
            }
        }
        internal static string Cap_Terms {
            get {
                return ResourceManager.GetString("Cap_Terms", resourceCulture);
            }
        }
        /// Looks up a localized resource of type System.Drawing.Bitmap.
        internal static System.Drawing.Bitmap check {
            get {
                object obj = ResourceManager.GetObject("check", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        internal static string Chk_SetProxy {
            get {
                return ResourceManager.GetString("Chk_SetProxy", resourceCulture);
            }
        }
        internal static string Cnf_Cancel {
            get {
                return ResourceManager.GetString("Cnf_Cancel", resourceCulture);
            }
        }
        internal static string Cnf_CancelInstall {
            get {
                return ResourceManager.GetString("Cnf_CancelInstall", resourceCulture);
            }
        }
        internal static string Err_32bitOS {
            get {
                return ResourceManager.GetString("Err_32bitOS", resourceCulture);
            }
        }
        internal static string Err_64bitOS {
            get {
                return ResourceManager.GetString("Err_64bitOS", resourceCulture);
            }
        }
        internal static string Err_AllInstalled {
            get {
                return ResourceManager.GetString("Err_AllInstalled", resourceCulture);
            }
        }
        internal static string Err_Empty_IPAddress {
            get {
                return ResourceManager.GetString("Err_Empty_IPAddress", resourceCulture);
            }
        }
        internal static string Err_Empty_PortNumber {
            get {
                return ResourceManager.GetString("Err_Empty_PortNumber", resourceCulture);
            }
        }
        internal static string Err_Exit_Software {
            get {
                return ResourceManager.GetString("Err_Exit_Software", resourceCulture);
            }
        }
        internal static string Err_FailedReadCount {
            get {
                return ResourceManager.GetString("Err_FailedReadCount", resourceCulture);
            }
        }
        internal static string Err_InsufficentFreeSpace_Short {
            get {
                return ResourceManager.GetString("Err_InsufficentFreeSpace_Short", resourceCulture);
            }
        }
        internal static string Err_InsufficientFreeSpace {
            get {
                return ResourceManager.GetString("Err_InsufficientFreeSpace", resourceCulture);
            }
        }
        internal static string Err_InvaildProxySettings {
            get {
                return ResourceManager.GetString("Err_InvaildProxySettings", resourceCulture);
            }
        }
        internal static string Err_InvildConfigFile {
            get {
                return ResourceManager.GetString("Err_InvildConfigFile", resourceCulture);
            }
        }
        internal static string Err_InvildFolderPath {
            get {
                return ResourceManager.GetString("Err_InvildFolderPath", resourceCulture);
            }
        }
        internal static string Err_NeedExitRDApp {
            get {
                return ResourceManager.GetString("Err_NeedExitRDApp", resourceCulture);
            }
        }
        internal static string Err_NeedUninstallOldVersion {
            get {
                return ResourceManager.GetString("Err_NeedUninstallOldVersion", resourceCulture);
            }
        }
        internal static string Err_NotFindCAD {
            get {
                return ResourceManager.GetString("Err_NotFindCAD", resourceCulture);
            }
        }
        internal static string Err_NotSupportOS {
            get {
                return ResourceManager.GetString("Err_NotSupportOS", resourceCulture);
            }
        }
        internal static string Err_OutOfSpace {
            get {
                return ResourceManager.GetString("Err_OutOfSpace", resourceCulture);
            }
        }
        internal static string Err_ReachedUperLimit {
            get {
                return ResourceManager.GetString("Err_ReachedUperLimit", resourceCulture);
            }
        }
        internal static string Err_RunningOtherInstallation {
            get {
                return ResourceManager.GetString("Err_RunningOtherInstallation", resourceCulture);
            }
        }
        internal static string Err_WMIError {
            get {
                return ResourceManager.GetString("Err_WMIError", resourceCulture);
            }
        }
        /// Looks up a localized resource of type System.Drawing.Bitmap.
        internal static System.Drawing.Bitmap gif_load {
            get {
                object obj = ResourceManager.GetObject("gif_load", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        internal static string Lab_Address {
            get {
                return ResourceManager.GetString("Lab_Address", resourceCulture);
            }
        }
        internal static string Lab_Cancel {
            get {
                return ResourceManager.GetString("Lab_Cancel", resourceCulture);
            }
        }
        internal static string Lab_CheckFinish {
            get {
                return ResourceManager.GetString("Lab_CheckFinish", resourceCulture);
            }
        }
        internal static string Lab_CheckFinishContinue {
            get {
                return ResourceManager.GetString("Lab_CheckFinishContinue", resourceCulture);
            }
        }
        internal static string Lab_CheckReason {
            get {
                return ResourceManager.GetString("Lab_CheckReason", resourceCulture);
            }
        }
        internal static string Lab_DeleteTempFile {
            get {
                return ResourceManager.GetString("Lab_DeleteTempFile", resourceCulture);
            }
        }
        internal static string Lab_DiskFreeSpace {
            get {
                return ResourceManager.GetString("Lab_DiskFreeSpace", resourceCulture);
            }
        }
        internal static string Lab_Download {
            get {
                return ResourceManager.GetString("Lab_Download", resourceCulture);
            }
        }
        internal static string Lab_DownloadRes {
            get {
                return ResourceManager.GetString("Lab_DownloadRes", resourceCulture);
            }
        }
        internal static string Lab_DoWork {
            get {
                return ResourceManager.GetString("Lab_DoWork", resourceCulture);
            }
        }
        internal static string Lab_DoWorkRes {
            get {
                return ResourceManager.GetString("Lab_DoWorkRes", resourceCulture);
            }
        }
        internal static string Lab_Finish {
            get {
                return ResourceManager.GetString("Lab_Finish", resourceCulture);
            }
        }
        internal static string Lab_InstallReadyList {
            get {
                return ResourceManager.GetString("Lab_InstallReadyList", resourceCulture);
            }
        }
        internal static string Lab_InstallReadyMes {
            get {
                return ResourceManager.GetString("Lab_InstallReadyMes", resourceCulture);
            }
        }
        internal static string Lab_InstallTo {
            get {
                return ResourceManager.GetString("Lab_InstallTo", resourceCulture);
            }
        }
        internal static string Lab_Message {
            get {
                return ResourceManager.GetString("Lab_Message", resourceCulture);
            }
        }
        internal static string Lab_NeedReboot {
            get {
                return ResourceManager.GetString("Lab_NeedReboot", resourceCulture);
            }
        }
        internal static string Lab_Password {
            get {
                return ResourceManager.GetString("Lab_Password", resourceCulture);
            }
        }
        internal static string Lab_Port {
            get {
                return ResourceManager.GetString("Lab_Port", resourceCulture);
            }
        }
        internal static string Lab_Proxy {
            get {
                return ResourceManager.GetString("Lab_Proxy", resourceCulture);
            }
        }
        internal static string Lab_Rollback {
            get {
                return ResourceManager.GetString("Lab_Rollback", resourceCulture);
            }
        }
        internal static string Lab_SelectLang {
            get {
                return ResourceManager.GetString("Lab_SelectLang", resourceCulture);
            }
        }
        internal static string Lab_Uninstall {
            get {
                return ResourceManager.GetString("Lab_Uninstall", resourceCulture);
            }
        }
        internal static string Lab_Username {
            get {
                return ResourceManager.GetString("Lab_Username", resourceCulture);
            }
        }
        internal static string Llb_ShowLogFolder {
            get {
                return ResourceManager.GetString("Llb_ShowLogFolder", resourceCulture);
            }
        }
        internal static string Mes_ConnectionTestSuccess {
            get {
                return ResourceManager.GetString("Mes_ConnectionTestSuccess", resourceCulture);
            }
        }
        internal static string Mes_FailedGatherInfo {
            get {
                return ResourceManager.GetString("Mes_FailedGatherInfo", resourceCulture);
            }
        }
        internal static string Mes_InstallNeedTime {
            get {
                return ResourceManager.GetString("Mes_InstallNeedTime", resourceCulture);
            }
        }
        internal static string Mes_InvildDir {
            get {
                return ResourceManager.GetString("Mes_InvildDir", resourceCulture);
            }
        }
        internal static string Mes_NotCADInstalled {
            get {
                return ResourceManager.GetString("Mes_NotCADInstalled", resourceCulture);
            }
        }
        internal static string Mes_NotConnectInternet {
            get {
                return ResourceManager.GetString("Mes_NotConnectInternet", resourceCulture);
            }
        }
        internal static string Mes_PathToLong {
            get {
                return ResourceManager.GetString("Mes_PathToLong", resourceCulture);
            }
        }
        internal static string Rbt_Agree {
            get {
                return ResourceManager.GetString("Rbt_Agree", resourceCulture);
            }
        }
        internal static string Rbt_Disagree {
            get {
                return ResourceManager.GetString("Rbt_Disagree", resourceCulture);
            }
        }
        internal static string Rbt_RebootLater {
            get {
                return ResourceManager.GetString("Rbt_RebootLater", resourceCulture);
            }
        }
        internal static string Rbt_RebootNow {
            get {
                return ResourceManager.GetString("Rbt_RebootNow", resourceCulture);
            }
        }
        internal static string Tit_CheckFinish {
            get {
                return ResourceManager.GetString("Tit_CheckFinish", resourceCulture);
            }
        }
        internal static string Tit_Download {
            get {
                return ResourceManager.GetString("Tit_Download", resourceCulture);
            }
        }
        internal static string Tit_DoWork {
            get {
                return ResourceManager.GetString("Tit_DoWork", resourceCulture);
            }
        }
        internal static string Tit_Failed {
            get {
                return ResourceManager.GetString("Tit_Failed", resourceCulture);
            }
        }
        internal static string Tit_Finish {
            get {
                return ResourceManager.GetString("Tit_Finish", resourceCulture);
            }
        }
        internal static string Tit_Gathering {
            get {
                return ResourceManager.GetString("Tit_Gathering", resourceCulture);
            }
        }
        internal static string Tit_InstallDir {
            get {
                return ResourceManager.GetString("Tit_InstallDir", resourceCulture);
            }
        }
        internal static string Tit_InstallReady {
            get {
                return ResourceManager.GetString("Tit_InstallReady", resourceCulture);
            }
        }
        internal static string Tit_NetworkCheck {
            get {
                return ResourceManager.GetString("Tit_NetworkCheck", resourceCulture);
            }
        }
        internal static string Tit_NetworkCheckFailed {
            get {
                return ResourceManager.GetString("Tit_NetworkCheckFailed", resourceCulture);
            }
        }
        internal static string Tit_Proxy {
            get {
                return ResourceManager.GetString("Tit_Proxy", resourceCulture);
            }
        }
        internal static string Tit_Terms {
            get {
                return ResourceManager.GetString("Tit_Terms", resourceCulture);
            }
        }
        internal static string Txt_Cancel {
            get {
                return ResourceManager.GetString("Txt_Cancel", resourceCulture);
            }
        }
        internal static string Txt_DBConstruction {
            get {
                return ResourceManager.GetString("Txt_DBConstruction", resourceCulture);
            }
        }
        internal static string Txt_DownloadContents {
            get {
                return ResourceManager.GetString("Txt_DownloadContents", resourceCulture);
            }
        }
        internal static string Txt_InstallDir {
            get {
                return ResourceManager.GetString("Txt_InstallDir", resourceCulture);
            }
        }
        internal static string Txt_NeedExitApp {
            get {
                return ResourceManager.GetString("Txt_NeedExitApp", resourceCulture);
            }
        }
        internal static string Txt_NeedReboot {
            get {
                return ResourceManager.GetString("Txt_NeedReboot", resourceCulture);
            }
        }
        internal static string Txt_RDApp {
            get {
                return ResourceManager.GetString("Txt_RDApp", resourceCulture);
            }
        }
        internal static string Txt_RequiredComp {
            get {
                return ResourceManager.GetString("Txt_RequiredComp", resourceCulture);
            }
        }
        internal static string Txt_Uninstall {
            get {
                return ResourceManager.GetString("Txt_Uninstall", resourceCulture);
            }
        }
        internal static string Txt_UninstallBeforeInstall {
            get {
                return ResourceManager.GetString("Txt_UninstallBeforeInstall", resourceCulture);
            }
        }
        internal static string Txt_UnzipContents {
            get {
                return ResourceManager.GetString("Txt_UnzipContents", resourceCulture);
            }
        }
    }
}
