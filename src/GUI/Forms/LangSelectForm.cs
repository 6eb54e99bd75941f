using System;
using System.ComponentModel;
using System.Windows.Forms;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.Forms
{
    /// <summary>
    /// Lets the user choose the installer language when the config lists more than one.
    /// </summary>
    internal class LangSelectForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Button buttonOK;

        public LangSelectForm()
        {
            InitializeComponent();

            // The language is not chosen yet, so the texts come from this form's resources.
            this.Text = AppInformation.DialogTitle;
            this.comboBox1.Items.AddRange(AppInformation.ApplicationConfig.GetLangList());
            if (this.comboBox1.Items.Count > 0)
            {
                this.comboBox1.SelectedIndex = 0;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (this.comboBox1.SelectedItem == null)
            {
                return;
            }

            // Closing the form without OK leaves the language unset.
            string code = AppInformation.ApplicationConfig.GetLangCode(this.comboBox1.SelectedItem.ToString()).Code;
            AppInformation.Language = code;
            LogWriter.WriteLine("Selected language : {0}", code);

            CultureManager.ChangeCulture(this, code);

            this.DialogResult = DialogResult.OK;
            this.Close();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LangSelectForm));
            this.label1 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // comboBox1
            // 
            resources.ApplyResources(this.comboBox1, "comboBox1");
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Name = "comboBox1";
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // LangSelectForm
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LangSelectForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
