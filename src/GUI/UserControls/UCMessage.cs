/*
 * The wizard page shown when installation could not be done. It writes the failure message stored
 * in AppInformation to the log and to a read-only text box, and offers a link that opens the log
 * folder. The constructor turns off Back and Cancel and makes Next act as a Finish button.
 * ShowLogFolder is static and internal, so other code can open the folder without this page.
 */
using System;
using System.Diagnostics;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// インストールできなかった理由を表示するUserControl。
    /// </summary>
    internal class UCMessage : BaseUserControl
    {
        #region デザイナーで作成
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.LinkLabel linkLabel1;
        #endregion

        public UCMessage()
        {
            InitializeComponent();
            this.TabInfoTitle = LangResourcesManager.GetString(() => Resources.Tit_Failed);
            this.linkLabel1.Text = LangResourcesManager.GetString(() => Resources.Llb_ShowLogFolder);
            this.CanSeekBackFlag = false;
            this.CanCancelFlag = false;
            this.CanSeekNextFlag = true;
            this.SetFinishButton = true;
        }

        public override void PageShown()
        {
            // The message goes to the log as well as to the screen, so it is kept after the window
            // closes.
            LogWriter.WriteLine("Install failed message : {0}", AppInformation.InstallFailedMessage);
            this.textBox1.Text = AppInformation.InstallFailedMessage;
        }

        /// <summary>
        /// ログフォルダを開く
        /// </summary>
        internal static void ShowLogFolder()
        {
            // The configured log directory may contain environment variables, so it is expanded
            // before use.
            string path = LogWriter.ExpandEnviromentVariables(AppInformation.ApplicationConfig.LogFileOutput.CommonDirectory);
            try
            {
                // If the folder cannot be opened, the error is caught and logged. The path is
                // logged as an error and the exception at debug level, so a click on the link
                // never throws out of the handler.
                Process.Start(path);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Error, "open : {0}", path);
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
            }
        }

        /// <summary>
        /// This handler is attached to the link in InitializeComponent.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            ShowLogFolder();
        }

        #region デザイナーで作成
        private void InitializeComponent()
        {
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.BackColor = System.Drawing.SystemColors.Window;
            this.textBox1.Location = new System.Drawing.Point(3, 3);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(479, 220);
            this.textBox1.TabIndex = 0;
            this.textBox1.TabStop = false;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(3, 232);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabIndex = 1;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // UCMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.linkLabel1);
            this.Name = "UCMessage";
            this.Size = new System.Drawing.Size(485, 256);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
