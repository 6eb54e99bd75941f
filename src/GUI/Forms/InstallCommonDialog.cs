using System;
using System.Drawing;
using System.Windows.Forms;
using ZenroTro.InsManager.GUI.UserControls;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.GUI.Forms
{
    /// <summary>
    /// The install dialog: shows one page at a time with its title and caption, and the Next and
    /// Cancel buttons below it.
    /// </summary>
    internal class InstallCommonDialog : Form
    {
        private BaseUserControl[] pages;
        private int currentIndex = -1;
        private bool canClose = false;

        private Panel panelHeader;
        private Label labelTitle;
        private Label labelCaption;
        private Panel panelPage;
        private Button buttonNext;
        private Button buttonCancel;

        public InstallCommonDialog()
        {
            InitializeComponent();

            // The order fixes the page indices that TabChangeRequest and DisplayControls use.
            pages = new BaseUserControl[]
            {
                new UCGatheringInformation(),
                new UCGatheringWarningWeb(),
                new UCInstallDirectory(),
                new UCInstallReady(),
                new UCProxy(),
                new UCDownload(),
                new UCInstallation(),
                new UCFinish(),
                new UCMessage(),
            };
            foreach (var page in pages)
            {
                page.CanSeekNextFlagChanged += Page_CanSeekNextFlagChanged;
                page.TabPageChangeRequest += Page_TabPageChangeRequest;
            }

            this.Text = AppInformation.DialogTitle;
            this.buttonNext.Text = LangResourcesManager.GetString(() => Resources.Btn_Next);
            this.buttonCancel.Text = LangResourcesManager.GetString(() => Resources.Btn_Cancel);
        }

        /// <summary>
        /// A silent install never shows the dialog; its pages are started here instead of on Load.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (AppInformation.SilentInstall)
            {
                if (!IsHandleCreated)
                {
                    CreateHandle();
                    ShowPage(0);
                }
                value = false;
            }
            base.SetVisibleCore(value);
        }

        private void InstallCommonDialog_Load(object sender, EventArgs e)
        {
            ShowPage(0);
        }

        /// <summary>
        /// Shows the page at the index, putting it in the dialog the first time.
        /// </summary>
        private void ShowPage(int index)
        {
            if (index == currentIndex || index < 0 || index >= pages.Length)
            {
                return;
            }
            LogWriter.WriteLine(LogType.Debug, "Show page {0} : {1}", index, pages[index].GetType().Name);

            if (currentIndex >= 0)
            {
                pages[currentIndex].Visible = false;
            }
            currentIndex = index;
            BaseUserControl page = pages[index];

            if (AppInformation.SilentInstall)
            {
                // Its Load event starts the page's work; a hidden dialog would not raise it.
                page.CreateControl();
            }
            else if (!panelPage.Controls.Contains(page))
            {
                page.Location = new Point(0, 0);
                panelPage.Controls.Add(page);
            }
            page.Visible = true;
            page.BringToFront();

            labelTitle.Text = page.TabInfoTitle;
            labelCaption.Text = page.TabInfoCaption;
            UpdateButtons();

            page.PageShown();

            if (AppInformation.SilentInstall && currentIndex == index && page.SetFinishButton)
            {
                this.BeginInvoke(new Action(ClickNext));
            }
        }

        private void UpdateButtons()
        {
            BaseUserControl page = pages[currentIndex];
            buttonNext.Enabled = page.CanSeekNextFlag;
            buttonCancel.Enabled = page.CanCancelFlag;
            if (!page.SetFinishButton)
            {
                buttonNext.Text = LangResourcesManager.GetString(() => Resources.Btn_Next);
            }
            else if (page is UCMessage)
            {
                buttonNext.Text = LangResourcesManager.GetString(() => Resources.Btn_Exit);
            }
            else
            {
                buttonNext.Text = LangResourcesManager.GetString(() => Resources.Btn_Finish);
            }
        }

        private void Page_TabPageChangeRequest(BaseUserControl sender, int addValue)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Page_TabPageChangeRequest(sender, addValue)));
                return;
            }
            ShowPage(Array.IndexOf(pages, sender) + addValue);
        }

        private void Page_CanSeekNextFlagChanged(BaseUserControl sender, bool flag)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => Page_CanSeekNextFlagChanged(sender, flag)));
                return;
            }
            if (currentIndex >= 0 && pages[currentIndex] == sender)
            {
                buttonNext.Enabled = flag;
            }
        }

        private void ClickNext()
        {
            BaseUserControl page = pages[currentIndex];
            if (!page.ClickedNextButton())
            {
                return;
            }
            page.OnNextButtonClickBeforeTabChange();
            if (page.SetFinishButton)
            {
                canClose = true;
                this.Close();
            }
            else
            {
                ShowPage(currentIndex + 1);
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            ClickNext();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            BaseUserControl page = pages[currentIndex];
            if (page is UCInstallation)
            {
                if (MessageBox.Show(this, LangResourcesManager.GetString(() => Resources.Cnf_CancelInstall), AppInformation.DialogTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    AppInformation.InstallState = InstallState.Canceled;
                    page.CancelInstall();
                    UpdateButtons();
                }
            }
            else if (MessageBox.Show(this, LangResourcesManager.GetString(() => Resources.Cnf_Cancel), AppInformation.DialogTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                LogWriter.WriteLine("User cancelled");
                canClose = true;
                this.Close();
            }
        }

        /// <summary>
        /// The window's close box goes the way of the Cancel button.
        /// </summary>
        private void InstallCommonDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!canClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                if (buttonCancel.Enabled)
                {
                    buttonCancel_Click(sender, e);
                }
            }
        }

        private void InitializeComponent()
        {
            this.panelHeader = new Panel();
            this.labelTitle = new Label();
            this.labelCaption = new Label();
            this.panelPage = new Panel();
            this.buttonNext = new Button();
            this.buttonCancel = new Button();
            this.panelHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = Color.White;
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Controls.Add(this.labelCaption);
            this.panelHeader.Location = new Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new Size(509, 60);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new Font(this.Font, FontStyle.Bold);
            this.labelTitle.Location = new Point(12, 10);
            this.labelTitle.Name = "labelTitle";
            // 
            // labelCaption
            // 
            this.labelCaption.AutoSize = true;
            this.labelCaption.Location = new Point(24, 34);
            this.labelCaption.Name = "labelCaption";
            // 
            // panelPage
            // 
            this.panelPage.Location = new Point(12, 70);
            this.panelPage.Name = "panelPage";
            this.panelPage.Size = new Size(485, 256);
            // 
            // buttonNext
            // 
            this.buttonNext.Enabled = false;
            this.buttonNext.Location = new Point(316, 338);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new Size(85, 25);
            this.buttonNext.TabIndex = 0;
            this.buttonNext.UseVisualStyleBackColor = true;
            this.buttonNext.Click += new EventHandler(this.buttonNext_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new Point(412, 338);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(85, 25);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // InstallCommonDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(509, 375);
            this.Controls.Add(this.panelHeader);
            this.Controls.Add(this.panelPage);
            this.Controls.Add(this.buttonNext);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InstallCommonDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.InstallCommonDialog_Load);
            this.FormClosing += new FormClosingEventHandler(this.InstallCommonDialog_FormClosing);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
