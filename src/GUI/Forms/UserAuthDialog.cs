using System;
using System.ComponentModel;
using System.Windows.Forms;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.Forms
{
    /// <summary>
    /// Asks for the user name and password when the proxy server requires authentication.
    /// </summary>
    internal class UserAuthDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label_username;
        private System.Windows.Forms.TextBox text_username;
        private System.Windows.Forms.Label label_password;
        private System.Windows.Forms.TextBox text_password;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

        public UserAuthDialog()
        {
            InitializeComponent();

            this.Text = AppInformation.DialogTitle;
            this.label_username.Text = LangResourcesManager.GetString(() => Resources.Lab_Username);
            this.label_password.Text = LangResourcesManager.GetString(() => Resources.Lab_Password);
            this.buttonOK.Text = LangResourcesManager.GetString(() => Resources.Btn_OK);
            this.buttonCancel.Text = LangResourcesManager.GetString(() => Resources.Btn_Cancel);
        }

        /// <summary>
        /// The user name as typed.
        /// </summary>
        public string UserName
        {
            get { return this.text_username.Text; }
        }

        /// <summary>
        /// The password as typed.
        /// </summary>
        public string Password
        {
            get { return this.text_password.Text; }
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
            this.label_username = new System.Windows.Forms.Label();
            this.text_username = new System.Windows.Forms.TextBox();
            this.label_password = new System.Windows.Forms.Label();
            this.text_password = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_username
            // 
            this.label_username.AutoSize = true;
            this.label_username.Location = new System.Drawing.Point(12, 15);
            this.label_username.Name = "label_username";
            this.label_username.Size = new System.Drawing.Size(0, 12);
            this.label_username.TabIndex = 0;
            // 
            // text_username
            // 
            this.text_username.Location = new System.Drawing.Point(100, 12);
            this.text_username.Name = "text_username";
            this.text_username.Size = new System.Drawing.Size(190, 19);
            this.text_username.TabIndex = 1;
            // 
            // label_password
            // 
            this.label_password.AutoSize = true;
            this.label_password.Location = new System.Drawing.Point(12, 44);
            this.label_password.Name = "label_password";
            this.label_password.Size = new System.Drawing.Size(0, 12);
            this.label_password.TabIndex = 2;
            // 
            // text_password
            // 
            this.text_password.Location = new System.Drawing.Point(100, 41);
            this.text_password.Name = "text_password";
            this.text_password.PasswordChar = '*';
            this.text_password.Size = new System.Drawing.Size(190, 19);
            this.text_password.TabIndex = 3;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(134, 80);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(215, 80);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // UserAuthDialog
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(304, 115);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.text_password);
            this.Controls.Add(this.label_password);
            this.Controls.Add(this.text_username);
            this.Controls.Add(this.label_username);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserAuthDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
