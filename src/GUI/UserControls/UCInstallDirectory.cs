using System;
using System.IO;
using System.Windows.Forms;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// インストール先フォルダを選択するUserControl。
    /// </summary>
    internal class UCInstallDirectory : BaseUserControl
    {
        private const string DEFAULTINSTALLDIR = "C:\\BraviTro Frames";

        #region デザイナーで作成
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button1;
        #endregion

        public UCInstallDirectory()
        {
            InitializeComponent();
            this.TabInfoTitle = LangResourcesManager.GetString(() => Resources.Tit_InstallDir);
            this.TabInfoCaption = LangResourcesManager.GetString(() => Resources.Cap_InstallDir);
            this.label1.Text = LangResourcesManager.GetString(() => Resources.Lab_InstallTo);
            this.button1.Text = LangResourcesManager.GetString(() => Resources.Btn_Change);
            this.CanSeekBackFlag = false;
            this.CanSeekNextFlag = true;
        }

        public override void PageShown()
        {
            // The system check fills the folder of an installed product.
            this.textBox1.Text = string.IsNullOrEmpty(AppInformation.SelectInstallDirectory) ? DEFAULTINSTALLDIR : AppInformation.SelectInstallDirectory;
        }

        public override bool ClickedNextButton()
        {
            string path = this.textBox1.Text.Trim();
            try
            {
                // GetFullPath throws on an empty or invalid path.
                Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                MessageBox.Show(LangResourcesManager.GetString(() => Resources.Err_InvildFolderPath), AppInformation.DialogTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            AppInformation.SelectInstallDirectory = path;
            Environment.SetEnvironmentVariable("INSTALLDIR", AppInformation.SelectInstallDirectory);
            LogWriter.WriteLine("Install directory : {0}", path);
            return true;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = this.textBox1.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.textBox1.Text = dialog.SelectedPath;
                }
            }
        }

        #region デザイナーで作成
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 10);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(3, 30);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(380, 19);
            this.textBox1.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(392, 28);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(85, 23);
            this.button1.TabIndex = 2;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // UCInstallDirectory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.Name = "UCInstallDirectory";
            this.Size = new System.Drawing.Size(485, 256);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
