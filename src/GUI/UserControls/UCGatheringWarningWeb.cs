/*
 * Shows the results of the pre-checks as a wizard page. When the page is shown, it keeps the
 * shared check results that have a message in the current language. If none remain, it asks to
 * move on at once. Entries flagged None are written into a generated HTML page that the embedded
 * browser displays. Each entry flagged Alert is shown in its own message box, after which the page
 * asks for a change to page 7. CreateHTML writes the page, copies any referenced images beside it
 * and navigates the browser to it.
 */
using ZenroTro.InsManager.GUI;
using ZenroTro.InsManager.Source;
using ZenroTro.InsManager.Source.Checker;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// 事前チェック結果usercontrol
    /// </summary>
    internal class UCGatheringWarningWeb : BaseUserControl
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.WebBrowser webBrowser1;

        internal UCGatheringWarningWeb()
        {
            InitializeComponent();
            // Moving forward from this page is allowed and moving back is not.
            CanSeekNextFlag = true;
            CanSeekBackFlag = false;
            TabInfoTitle = ZenroTro.InsManager.Properties.Resources.Tit_CheckFinish;
            TabInfoCaption = ZenroTro.InsManager.Properties.Resources.Cap_CheckFinish;
        }

        private void UCGatheringWarningWeb_Load(object sender, EventArgs e)
        {
        }

        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
        }

        public override void PageShown()
        {
            // Messages are looked up by the current language, so a check whose text exists only
            // for another language is dropped here.
            List<CheckInfomation> groupInfo = AppInformation.CheckErrorList.Where(tmp => !string.IsNullOrEmpty(tmp.Message[AppInformation.Language])).ToList();

            // With nothing to report, the page asks for NowPageChanged and returns before any file
            // is written.
            if (groupInfo.Count == 0)
            {
                TabChangeRequest(PageDirection.NowPageChanged);
                return;
            }

            string vs_namefile;
            // Only None-flagged entries go into the HTML and only Alert-flagged ones get dialogs
            // below, so entries with any other flag are neither written nor shown.
            if (CreateHTML(groupInfo.Where(tmp => tmp.Flag == CheckFlag.None).ToList(), out vs_namefile))
            {
                webBrowser1.Navigate(vs_namefile);
            }
            // With two Alert entries, both dialogs appear one after another and a single request
            // for page 7 follows.
            Boolean stayFlag = false;
            foreach (CheckInfomation ci in groupInfo.Where(tmp => tmp.Flag == CheckFlag.Alert))
            {
                stayFlag = true;
                System.Windows.Forms.MessageBox.Show(ci.Message[AppInformation.Language], AppInformation.DialogTitle);
            }
            if (stayFlag == true)
            {
                TabChangeRequest(7);
            }
        }

        private void UCGatheringWarningWeb_Paint(object sender, PaintEventArgs e)
        {
        }

        public bool CreateHTML(List<CheckInfomation> list , out string filename )
        {
            // Environment variables in the configured common directory are expanded, so the
            // setting may contain them.
            string temppath = LogWriter.ExpandEnviromentVariables(System.IO.Path.Combine(AppInformation.ApplicationConfig.LogFileOutput.CommonDirectory, "chklist"));
            // The random name gives each call a new .html file; filename is set before the try, so
            // the caller receives the path even when writing fails.
            filename = LogWriter.ExpandEnviromentVariables(System.IO.Path.Combine(temppath, System.IO.Path.ChangeExtension(System.IO.Path.GetRandomFileName(), ".html")));

            // Any exception from creating the folder, writing the file or copying an image is
            // logged at Debug level, and the method returns false.
            try
            {
                if (System.IO.Directory.Exists(temppath) == false)
                {
                    System.IO.Directory.CreateDirectory(temppath);
                }

                // The false argument overwrites instead of appending; this constructor writes
                // UTF-8, matching the charset declared on the next line.
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename, false))
                {
                    sw.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
	                sw.WriteLine("<html>");
	                sw.WriteLine("  <head />");
                    sw.WriteLine("  <body>");
                    foreach (var tmp in list.Where(tmp => !string.IsNullOrEmpty(tmp.Message[AppInformation.Language])))
                    {
                        sw.WriteLine("    <div>");
                        sw.WriteLine("      <h4>{0}</h4>", tmp.Product);
                        // Line breaks in the message become br tags so that multi-line text keeps
                        // its layout in the page.
                        sw.WriteLine("      <div>{0}</div>", tmp.Message[AppInformation.Language].Replace(System.Environment.NewLine, "<br />"));
                        if (string.IsNullOrEmpty(tmp.ImagePath) == false)
                        {
                            // Images come from ALBERIO\err\<language> under the current
                            // directory. They are copied beside the HTML so the page can reference
                            // them by file URL. If the source file is missing, the image is left
                            // out.
                            string msg_path = System.IO.Path.Combine(System.Environment.CurrentDirectory, "ALBERIO\\err", AppInformation.Language, tmp.ImagePath);
                            string temppath2 = LogWriter.ExpandEnviromentVariables(System.IO.Path.Combine(AppInformation.ApplicationConfig.LogFileOutput.CommonDirectory, "chklist"));
                            // The image keeps its own name inside the chklist folder, so it sits
                            // beside the HTML file.
                            string filename2 = System.IO.Path.Combine(temppath2, tmp.ImagePath);
                            if (System.IO.File.Exists(msg_path))
                            {
                                if (System.IO.Directory.Exists(temppath2) == false)
                                {
                                    System.IO.Directory.CreateDirectory(temppath2);
                                }
                                // Overwriting lets later pages reuse an image name that an earlier
                                // page already copied.
                                System.IO.File.Copy(msg_path, filename2, true);
                                // The thumbnail is 400 pixels wide, and clicking it opens the full
                                // image in a new window.
                                sw.WriteLine("      <a href=\"file:///{0}\"  target=\"_blank\">", filename2);
                                sw.WriteLine("        <img src=\"file:///{0}\" width=\"400\" border=\"0\"/>", filename2);
                                sw.WriteLine("      </a>");
                            }
                        }
                        sw.WriteLine("    </div>");
                        sw.WriteLine("    <hr />");
                    }
                    sw.WriteLine("  </body>");   //  <body> セクション終了 
                    sw.WriteLine("</html>");     //マークアップ終了
                }
                // Passing false keeps the page in this control rather than opening a separate
                // browser window.
                webBrowser1.Navigate(filename, false);
                return true;
            }
            catch (Exception ex)
            {
                ZenroTro.InsManager.Source.LogWriter.WriteLine(LogType.Debug, ex.ToString());
            }
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Text, size and placement of the labels and the browser come from the control's
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UCGatheringWarningWeb));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // webBrowser1
            // 
            resources.ApplyResources(this.webBrowser1, "webBrowser1");
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);
            // 
            // UCGatheringWarningWeb
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.webBrowser1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "UCGatheringWarningWeb";
            this.Load += new System.EventHandler(this.UCGatheringWarningWeb_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.UCGatheringWarningWeb_Paint);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
