/*
 * A wizard page where the user enters an HTTP proxy and checks it by downloading a check list
 * file. On load it fills the address and port from the system proxy setting, and the checkbox
 * turns the panel of proxy fields on or off. The test button validates the input, applies either
 * the entered proxy or the default one through Source.WebClient, copies the values into
 * AppInformation and downloads chklist.txt. Success enables Next, a 407 answer asks for
 * credentials and retries, and other failures show a message and keep Next disabled.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// プロキシ全般に関する処理を持つクラス
    /// </summary>
    internal sealed class UCProxy : BaseUserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label_message;
        private System.Windows.Forms.Label label_address;
        private System.Windows.Forms.CheckBox chk_setProxy;
        private System.Windows.Forms.TextBox text_address;
        private System.Windows.Forms.Label label_port;
        private System.Windows.Forms.TextBox text_port;
        private System.Windows.Forms.Label label_username;
        private System.Windows.Forms.TextBox text_username;
        private System.Windows.Forms.Label label_password;
        private System.Windows.Forms.TextBox text_password;
        private System.Windows.Forms.Panel panel_proxyInfo;
        private System.Windows.Forms.Button button1;

        /// <summary>
        /// The page leaves construction with both navigation flags false, so Next stays blocked
        /// until button1_Click finishes a successful connection test.
        /// </summary>
        public UCProxy()
        {
            InitializeComponent();

            //特定の条件で次へ進めるようにするためtrue
            this.CanSeekNextFlag = true;
            this.TabIndexNumber = 7;
            this.TabInfoTitle = LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Tit_Proxy);
            this.TabInfoCaption = LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Cap_Proxy);
            this.CanSeekNextFlag = false;
            this.CanSeekBackFlag = false;
        }

        private void UCProxy_Load(object sender, EventArgs e)
        {
            LogWriter.WriteLine(type: LogType.Debug, message: "Load event {0}", this.GetType().Name);

            // A null setting leaves the fields as designed. Otherwise two formats are handled: a
            // list of per-protocol entries separated by ';', and a plain host:port string.
            string setting = Source.WebClient.GetSystemProxySetting();
            
            if (setting == null)
            {
                return;
            }
            else if (setting.Contains("http="))
            {
                // Only the first entry starting with http= is used. For
                // "http=host:8080;https=host:8443" the first pattern gives address host and port
                // 8080; the greedy (.*) keeps everything before the last colon that is followed by
                // one to five digits.
                foreach (string item in setting.Split(';'))
                {
                    System.Text.RegularExpressions.Match m =
                        System.Text.RegularExpressions.Regex.Match(item, @"^http=(.*):([0-9]{1,5})$");

                    if (m.Success)
                    {
                        this.text_address.Text = m.Groups[1].Value;
                        this.text_port.Text = m.Groups[2].Value;
                        break;
                    }
                    else
                    {
                        // An http= entry without a numeric port, such as "http=host", fills in
                        // address host and the default port 80.
                        m = System.Text.RegularExpressions.Regex.Match(item, @"^http=(.*)$");
                        if (m.Success)
                        {
                            this.text_address.Text = m.Groups[1].Value;
                            this.text_port.Text = "80";
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
            }
            else
            {
                // In the plain form, such as "host:3128", the text before the first colon is the
                // address and the second part is the port; with no colon only the address is set.
                string[] values = setting.Split(':');
                this.text_address.Text = values[0];
                if (values.Length > 1)
                {
                    this.text_port.Text = values[1];
                }
            }
        }

        public override bool ClickedNextButton()
        {
            // Next does not advance directly; the page asks for a NowPageChanged tab change and
            // reports false.
            this.TabChangeRequest(PageDirection.NowPageChanged);
            return false;
        }

        private void chk_setProxy_CheckedChanged(object sender, EventArgs e)
        {
            // The checkbox starts checked, so the proxy fields can be edited from the start.
            this.panel_proxyInfo.Enabled = this.chk_setProxy.Checked;
        }

        /// <summary>
        /// Returns true when all four fields are empty, when address and port are both filled, or
        /// when both are empty and only credentials are given. Only when exactly one of address and
        /// port is empty does it show a message, focus the empty box and return false.
        /// </summary>
        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(this.text_username.Text) && string.IsNullOrEmpty(this.text_password.Text)
            && string.IsNullOrWhiteSpace(this.text_address.Text) && string.IsNullOrWhiteSpace(this.text_port.Text))
            { return true; }

            // The XOR uses IsNullOrEmpty, so an address made only of spaces counts as filled here
            // and passes when a port is present.
            if (string.IsNullOrEmpty(this.text_address.Text) ^ string.IsNullOrEmpty(this.text_port.Text))
            {
                if (string.IsNullOrWhiteSpace(this.text_address.Text))
                {
                    System.Windows.Forms.MessageBox.Show(LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Err_Empty_IPAddress), AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.text_address.Focus();
                    return false;
                }
                else if (string.IsNullOrWhiteSpace(this.text_port.Text))
                {
                    System.Windows.Forms.MessageBox.Show(LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Err_Empty_PortNumber), AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.text_port.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Downloads info.xml from the Production download URL into the install temp folder,
        /// deserializes it into a Config, registers its keys with RegKeyList and sets an empty
        /// TargetCPU to x64. It then fetches chklist.txt as a best effort and ignores any failure
        /// there. Returns null when the info.xml download reports false; exceptions are logged and
        /// rethrown.
        /// </summary>
        private Config DownloadConfigfile()
        {
            //info.xmlをダウンロード
            string scopy = System.IO.Path.Combine(AppInformation.InstallTempDirectory, @"ALBERIO\info.xml");
            WebConnectType connectType = WebConnectType.Production;
            string dlurl = ZenroTro.InsManager.Properties.Settings.Default[EnumStringAttribute.GetLabel(connectType)].ToString();

            dlurl = System.IO.Path.Combine(dlurl, @"ALBERIO/info.xml");

            try
            {
                if (Source.WebClient.DownloadFile(dlurl, scopy))
                {
                    System.Xml.Serialization.XmlSerializer cs =
                        new System.Xml.Serialization.XmlSerializer(typeof(Config));
                    Config conf;
                    using (System.IO.StreamReader sr =
                        new System.IO.StreamReader(scopy, System.Text.Encoding.UTF8))
                    {
                        // The reader ignores DTDs and has no resolver, so no external entities or
                        // documents are fetched while parsing.
                        System.Xml.XmlReader xr = System.Xml.XmlReader.Create(sr,
                            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null });
                        conf = cs.Deserialize(xr) as Config;
                    }
                    conf.RegKeyList();

                    //ターゲットになるCPU情報がない場合はx64とする
                    if (string.IsNullOrEmpty(conf.TargetCPU))
                    {
                        conf.TargetCPU = "x64";
                    }

                    string chkfile = ZenroTro.InsManager.Properties.Settings.Default[EnumStringAttribute.GetLabel(connectType)].ToString();

                    chkfile = System.IO.Path.Combine(chkfile, @"ALBERIO/chklist.txt");

                    string destChklist = System.IO.Path.Combine(AppInformation.InstallTempDirectory, @"ALBERIO\chklist.txt");

                    try
                    {
                        Source.WebClient.DownloadFile(chkfile, destChklist);
                    }
                    catch
                    {
                    }

                    return conf;
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(type: LogType.Debug, message: ex.ToString());
                throw ex;
            }
            return null;
        }

        /// <summary>
        /// With connectType fixed to Production, the base URL is the DownLoadURL_ setting for the
        /// configured Subsidiary. Returns whether chklist.txt downloaded into the install temp
        /// folder; exceptions are logged and rethrown so that button1_Click can react to a
        /// WebException.
        /// </summary>
        private bool DownloadNegativeList()
        {
            WebConnectType connectType = WebConnectType.Production;
            string downloadUrl = string.Empty;

            if (connectType == WebConnectType.Production)
            {
                downloadUrl = ZenroTro.InsManager.Properties.Settings.Default[string.Format("DownLoadURL_{0}", AppInformation.ApplicationConfig.Subsidiary)].ToString();
            }
            else
            {
                downloadUrl = ZenroTro.InsManager.Properties.Settings.Default[string.Format("DownLoadURL_Dev_{0}", AppInformation.ApplicationConfig.Subsidiary)].ToString();
            }
            downloadUrl = System.IO.Path.Combine(downloadUrl, @"ALBERIO/info.xml");

            try
            {
                string chkfile = string.Empty;

                if (connectType == WebConnectType.Production)
                {
                    chkfile = ZenroTro.InsManager.Properties.Settings.Default[string.Format("DownLoadURL_{0}", AppInformation.ApplicationConfig.Subsidiary)].ToString();
                }
                else
                {
                    chkfile = ZenroTro.InsManager.Properties.Settings.Default[EnumStringAttribute.GetLabel(connectType)].ToString();
                }

                chkfile = System.IO.Path.Combine(chkfile, @"ALBERIO/chklist.txt");

                string destChklist = System.IO.Path.Combine(AppInformation.InstallTempDirectory, @"ALBERIO\chklist.txt");

                return Source.WebClient.DownloadFile(chkfile, destChklist);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(type: LogType.Debug, message: ex.ToString());
                throw ex;
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Set after the user answers a 407 with credentials; it makes the do-while run the
            // test once more.
            bool existsAuthResponse = false;

            do
            {
                try
                {
                    // If validation fails, its message has already been shown; the loop ends and
                    // Next is kept disabled.
                    if (this.CheckInput())
                    {
                        // Skipped on a retry after a 407, so the text boxes do not overwrite the
                        // credentials just given in the dialog.
                        if (!existsAuthResponse)
                        {
                            if (this.chk_setProxy.Checked)
                            {
                                Source.WebClient.SetProxySetting(this.text_address.Text, this.text_port.Text,
                                    this.text_username.Text, this.text_password.Text);

                                AppInformation.ProxyAddress = this.text_address.Text;
                                AppInformation.ProxyPort = this.text_port.Text;
                                AppInformation.ProxyUserName = this.text_username.Text;
                                AppInformation.ProxyPassword = this.text_password.Text;
                            }
                            else
                            {
                                Source.WebClient.SetProxyDefaultSetting();

                                AppInformation.ProxyAddress = string.Empty;
                                AppInformation.ProxyPort = string.Empty;
                                AppInformation.ProxyUserName = string.Empty;
                                AppInformation.ProxyPassword = string.Empty;
                            }
                        }
                        // Cleared before the test, so another pass happens only if this attempt
                        // again meets a 407 that is answered with OK.
                        existsAuthResponse = false;

                        // A download that fails without an exception fails the test as well.
                        if (!this.DownloadNegativeList())
                        {
                            throw new System.IO.IOException("Failed to download the check list.");
                        }

                        Source.WebClient.SetProxyDefault();
                        // UseProxy is set to true on every success, including when the checkbox is
                        // off and the default proxy was applied.
                        AppInformation.UseProxy = true;

                        MessageBox.Show(this, LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Mes_ConnectionTestSuccess),
                            AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.button1.Enabled = true;

                        this.CanSeekNextFlag = true;
                        return;
                    }
                }
                catch (System.Net.WebException we)
                {
                    if (we.Response != null)
                    {
                        // The error response is closed before any retry so its connection is
                        // released.
                        we.Response.Close();
                        // HTTP 407 means Proxy Authentication Required; it is detected by
                        // searching the exception message for the code.
                        if (we.Message.Contains("407"))
                        {
                            Forms.UserAuthDialog uad = new Forms.UserAuthDialog();
                            if (uad.ShowDialog() == DialogResult.Cancel)
                            {
                                // Cancelling disposes the dialog, disables Next and leaves without
                                // retrying.
                                uad.Dispose();
                                this.CanSeekNextFlag = false;
                                MessageBox.Show(LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Mes_NotConnectInternet),
                                    AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            else
                            {
                                AppInformation.UseProxy = true;
                                // The new credentials are applied to the WebClient and stored in
                                // AppInformation before the retry.
                                Source.WebClient.SetProxyCredentials(uad.UserName, uad.Password);

                                AppInformation.ProxyUserName = uad.UserName;
                                AppInformation.ProxyPassword = uad.Password;
                                uad.Dispose();

                                existsAuthResponse = true;
                            }
                        }
                        else
                        {
                            // Other HTTP errors show the response object and the message; the loop
                            // then ends because existsAuthResponse is false.
                            MessageBox.Show(String.Format("{0},{1}", we.Response, we.Message), AppInformation.DialogTitle, 
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        // No response means the server was not reached at all.
                        MessageBox.Show(LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Mes_NotConnectInternet), 
                            AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Every WebException is logged after its message or dialog, including on the
                    // 407 path that retries.
                    LogWriter.WriteLine(type: LogType.Debug, message: we.ToString());
                }
                catch (Exception ex)
                {
                    // Any other failure, including the IOException thrown for a false result from
                    // DownloadNegativeList, shows the same not-connected message.
                    MessageBox.Show(LangResourcesManager.GetString(() => ZenroTro.InsManager.Properties.Resources.Mes_NotConnectInternet),
                        AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LogWriter.WriteLine(type: LogType.Debug, message: ex.ToString());
                }

            } while (existsAuthResponse);

            // Reached after a validation error, a non-407 failure or any other exception, so Next
            // is turned off.
            this.CanSeekNextFlag = false;
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UCProxy));
            this.chk_setProxy = new System.Windows.Forms.CheckBox();
            this.label_message = new System.Windows.Forms.Label();
            this.panel_proxyInfo = new System.Windows.Forms.Panel();
            this.text_password = new System.Windows.Forms.TextBox();
            this.label_password = new System.Windows.Forms.Label();
            this.label_address = new System.Windows.Forms.Label();
            this.text_username = new System.Windows.Forms.TextBox();
            this.text_address = new System.Windows.Forms.TextBox();
            this.label_username = new System.Windows.Forms.Label();
            this.label_port = new System.Windows.Forms.Label();
            this.text_port = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.panel_proxyInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // chk_setProxy
            // 
            resources.ApplyResources(this.chk_setProxy, "chk_setProxy");
            this.chk_setProxy.Checked = true;
            this.chk_setProxy.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chk_setProxy.Name = "chk_setProxy";
            this.chk_setProxy.UseVisualStyleBackColor = true;
            this.chk_setProxy.CheckedChanged += new System.EventHandler(this.chk_setProxy_CheckedChanged);
            // 
            // label_message
            // 
            resources.ApplyResources(this.label_message, "label_message");
            this.label_message.Name = "label_message";
            // 
            // panel_proxyInfo
            // 
            resources.ApplyResources(this.panel_proxyInfo, "panel_proxyInfo");
            this.panel_proxyInfo.Controls.Add(this.text_password);
            this.panel_proxyInfo.Controls.Add(this.label_password);
            this.panel_proxyInfo.Controls.Add(this.label_address);
            this.panel_proxyInfo.Controls.Add(this.text_username);
            this.panel_proxyInfo.Controls.Add(this.text_address);
            this.panel_proxyInfo.Controls.Add(this.label_username);
            this.panel_proxyInfo.Controls.Add(this.label_port);
            this.panel_proxyInfo.Controls.Add(this.text_port);
            this.panel_proxyInfo.Name = "panel_proxyInfo";
            // 
            // text_password
            // 
            resources.ApplyResources(this.text_password, "text_password");
            this.text_password.Name = "text_password";
            // 
            // label_password
            // 
            resources.ApplyResources(this.label_password, "label_password");
            this.label_password.Name = "label_password";
            // 
            // label_address
            // 
            resources.ApplyResources(this.label_address, "label_address");
            this.label_address.Name = "label_address";
            // 
            // text_username
            // 
            resources.ApplyResources(this.text_username, "text_username");
            this.text_username.Name = "text_username";
            // 
            // text_address
            // 
            resources.ApplyResources(this.text_address, "text_address");
            this.text_address.Name = "text_address";
            // 
            // label_username
            // 
            resources.ApplyResources(this.label_username, "label_username");
            this.label_username.Name = "label_username";
            // 
            // label_port
            // 
            resources.ApplyResources(this.label_port, "label_port");
            this.label_port.Name = "label_port";
            // 
            // text_port
            // 
            resources.ApplyResources(this.text_port, "text_port");
            this.text_port.Name = "text_port";
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // UCProxy
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.chk_setProxy);
            this.Controls.Add(this.label_message);
            this.Controls.Add(this.panel_proxyInfo);
            this.Name = "UCProxy";
            this.Load += new System.EventHandler(this.UCProxy_Load);
            this.panel_proxyInfo.ResumeLayout(false);
            this.panel_proxyInfo.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
