/*
 * A confirmation page for the install wizard that lists what is about to happen. It shows the
 * target folder, the products to uninstall first, the required components, the applications to
 * install and an estimated time. The constructor sets the page title, caption and navigation
 * flags: Back is off and Next is on. PageShown rebuilds the whole text from AppInformation each
 * time the page appears, so it reflects whatever earlier steps stored there.
 */
using System;
using System.Linq;
using System.Text;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// インストール内容を確認するUserControl。
    /// </summary>
    internal class UCInstallReady : BaseUserControl
    {
        #region デザイナーで作成
        private System.Windows.Forms.TextBox textBox1;
        #endregion

        public UCInstallReady()
        {
            InitializeComponent();
            this.TabInfoTitle = LangResourcesManager.GetString(() => Resources.Tit_InstallReady);
            this.TabInfoCaption = LangResourcesManager.GetString(() => Resources.Cap_InstallReady);
            this.CanSeekBackFlag = false;
            this.CanSeekNextFlag = true;
        }

        /// <summary>
        /// The list is built when shown, from the plan of the system check and the chosen folder.
        /// </summary>
        public override void PageShown()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(LangResourcesManager.GetString(() => Resources.Txt_InstallDir));
            text.AppendLine("    " + AppInformation.SelectInstallDirectory);

            // The uninstall and component headings are written only when their dictionaries have
            // entries, so an empty list adds no heading. Only the keys are listed.
            if (AppInformation.UninstallProcessDict.Count > 0)
            {
                text.AppendLine(LangResourcesManager.GetString(() => Resources.Txt_UninstallBeforeInstall));
                foreach (string name in AppInformation.UninstallProcessDict.Keys)
                {
                    text.AppendLine("    " + name);
                }
            }

            if (AppInformation.CompDict.Count > 0)
            {
                text.AppendLine(LangResourcesManager.GetString(() => Resources.Txt_RequiredComp));
                foreach (string name in AppInformation.CompDict.Keys)
                {
                    text.AppendLine("    " + name);
                }
            }

            // The applications heading is always written, even when no entry follows it.
            text.AppendLine(LangResourcesManager.GetString(() => Resources.Txt_RDApp));
            // Only InstallDict entries with a non-null value are listed. For example, {A: x, B:
            // null} lists A alone.
            foreach (string name in AppInformation.InstallDict.Where(tmp => tmp.Value != null).Select(tmp => tmp.Key))
            {
                text.AppendLine("    " + name);
            }

            text.AppendLine();
            // The time message is a format string that LogWriter.FormatString fills with the
            // configured NeedTime.
            text.AppendLine(LogWriter.FormatString(LangResourcesManager.GetString(() => Resources.Mes_InstallNeedTime), AppInformation.ApplicationConfig.NeedTime));
            // Assigning Text replaces the previous content, so showing the page again does not
            // duplicate lines.
            this.textBox1.Text = text.ToString();
        }

        #region デザイナーで作成
        private void InitializeComponent()
        {
            this.textBox1 = new System.Windows.Forms.TextBox();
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
            this.textBox1.Size = new System.Drawing.Size(479, 250);
            this.textBox1.TabIndex = 0;
            this.textBox1.TabStop = false;
            // 
            // UCInstallReady
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.textBox1);
            this.Name = "UCInstallReady";
            this.Size = new System.Drawing.Size(485, 256);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
