/*
 * Shows the configured applications and their editions as a checkable tree and turns the user's
 * choice into launch entries in the shared AppInformation dictionaries. The Load handler builds
 * the tree from ApplicationConfig and fills ApplicationList, ComponentList and installedList, so
 * it must run before any check event or SetInstallApp call. Each check change propagates ticks
 * between parent and child nodes and recomputes whether the wizard may advance. It then rebuilds
 * CompDict and InstallDict from scratch and writes a summary to the debug log.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using ZenroTro.InsManager.Source;
using static ZenroTro.InsManager.Source.Config;
namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// アプリケーションを選択するUC
    /// </summary>
    [Obsolete("", true)]
    partial class UCAppSelect : BaseUserControl
    {
        public UCAppSelect()
        {
            InitializeComponent();
            // Starts as true because Load checks every node. AfterCheck later recomputes this from
            // the tree.
            this.CanSeekNextFlag = true;
            this.TabIndexNumber = 2;
            this.TabInfoTitle = "インストールするアプリケーションの選択";
            this.TabInfoCaption = "このコンピューターにインストールするソフトウェアを選択してください。";

        }

        /// <summary>
        /// UC読み込み
        /// </summary>
        private void UCAppSelect_Load(object sender, EventArgs e)
        {
            try
            {
                foreach (ZenroTro.InsManager.Source.Config.Component c in ZenroTro.InsManager.Source.AppInformation.ApplicationConfig.ComponentList)
                {
                    // A duplicate component ID throws here. The catch then shows the exception and
                    // leaves the tree unbuilt.
                    this.ComponentList.Add(c.ID, c);
                }

                this.treeView1.Nodes.Clear(); //リセット

                foreach (ZenroTro.InsManager.Source.Config.Application a in ZenroTro.InsManager.Source.AppInformation.ApplicationConfig.InstallList)
                {
                    // The node key is the application ID as text, but SetInstallApp finds the
                    // application again through the node's Text, which is the Name.
                    TreeNode rootNode = this.treeView1.Nodes.Add(a.ID.ToString(), a.Name);
                    // Keyed by display name, so two applications with the same Name throw here and
                    // the catch shows the error.
                    this.ApplicationList.Add(a.Name, a);
                    // Setting Checked in code raises AfterCheck with TreeViewAction.Unknown. The
                    // handler then skips propagation and only recomputes the flag and the install
                    // lists.
                    rootNode.Checked = true;

                    foreach (ZenroTro.InsManager.Source.Config.Application.AppExec appExec in a.Exec)
                    {
                        foreach (ZenroTro.InsManager.Source.Config.Application.AppExec.Edition edition in appExec.Editions)
                        {

                            // An edition counts as not installed when none of its InstallCheck
                            // registry entries reports Installed. An empty InstallCheck therefore
                            // means not installed. An ID missing from RegKeys throws and ends the
                            // tree build in the catch.
                            if (!edition.InstallCheck.Any(tmp =>
                            {
                                return ZenroTro.InsManager.Source.AppInformation.ApplicationConfig.RegKeys[tmp.ID].Installed;
                            }
                            ))
                            {
                                rootNode.Nodes.Add(edition.ID, edition.Name).Checked = true;
                            }
                            else
                            {
                                // Installed editions stay checked but are greyed, and they are
                                // remembered by display name. The check handler matches them by
                                // node Text.
                                TreeNode appNode = rootNode.Nodes.Add(edition.ID, edition.Name);
                                appNode.BackColor = System.Drawing.Color.LightGray;
                                this.installedList.Add(edition.Name);
                                appNode.Checked = true;
                            }
                        }

                    }
                }
                this.treeView1.ExpandAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void treeView1_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Only user clicks and key presses propagate. The Checked assignments below raise
            // nested AfterCheck calls with Action Unknown, so they do not cascade again, though
            // each nested call still reruns CheckNode and SetInstallApp.
            if (e.Action == TreeViewAction.ByKeyboard || e.Action == TreeViewAction.ByMouse)
            {
                // Children follow the parent's new state, except installed editions, which are
                // forced back to checked.
                foreach (TreeNode needSetNode in e.Node.Nodes)
                {
                    if (!this.installedList.Contains(needSetNode.Text))
                    {
                        needSetNode.Checked = e.Node.Checked;
                    }
                    else
                    {
                        needSetNode.Checked = true;
                    }
                }

                if (e.Node.Parent != null)
                {
                    //兄弟チェック
                    bool ck = false;
                    bool nck = false;

                    // ck becomes true if any sibling is checked or installed, and nck becomes true
                    // if any sibling is unchecked and not installed.
                    foreach (TreeNode tn in e.Node.Parent.Nodes)
                    {
                        if (tn.Checked || this.installedList.Contains(tn.Text))
                        {
                            ck = true;
                        }
                        else
                        {
                            nck = true;
                        }
                    }

                    // For example, with two uninstalled editions, ticking one gives ck = true and
                    // checks the parent. Clicking an installed edition leaves the parent
                    // unchanged.
                    if (ck && !this.installedList.Contains(e.Node.Text))
                    {
                        e.Node.Parent.Checked = true;
                    }
                    else if (!ck && nck)
                    {
                        e.Node.Parent.Checked = false;
                    }

                }
            }

            // Advancing is allowed while at least one node anywhere in the tree is checked.
            this.CanSeekNextFlag = this.CheckNode(this.treeView1.Nodes);
            this.SetInstallApp();
        }

        /// <summary>
        /// Searches depth-first and returns true at the first checked node, so a checked child
        /// under an unchecked root still counts.
        /// </summary>
        private bool CheckNode(TreeNodeCollection node)
        {
            foreach (TreeNode tn in node)
            {
                if (tn.Checked)
                {
                    return true;
                }
                if (tn.Nodes != null && tn.Nodes.Count != 0)
                {
                    if (CheckNode(tn.Nodes))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void SetInstallApp()
        {
            try
            {

                // Both shared dictionaries are emptied first, so they always mirror the current
                // tree state rather than accumulating earlier selections.
                ZenroTro.InsManager.Source.AppInformation.CompDict.Clear();
                ZenroTro.InsManager.Source.AppInformation.InstallDict.Clear();

                StringBuilder sb = new StringBuilder();

                // An unchecked root skips all of its children, even checked ones.
                foreach (TreeNode rootNode in this.treeView1.Nodes)
                {
                    if (rootNode.Checked)
                    {
                        ZenroTro.InsManager.Source.Config.Application installApp = this.ApplicationList[rootNode.Text];

                        foreach (TreeNode childNode in rootNode.Nodes)
                        {
                            if (childNode.Checked)
                            {
                                // The application key is added with a null value so that it exists
                                // even when no AppExec has an ExecutePath. Otherwise the value is
                                // replaced by the launcher built below.
                                if (!ZenroTro.InsManager.Source.AppInformation.InstallDict.ContainsKey(rootNode.Text))
                                {
                                    ZenroTro.InsManager.Source.AppInformation.InstallDict.Add(rootNode.Text, null);
                                }

                                foreach (ZenroTro.InsManager.Source.Config.Application.AppExec appExec in installApp.Exec)
                                {
                                    // When several AppExec entries have an ExecutePath, the last
                                    // one wins for the application key.
                                    if (!String.IsNullOrEmpty(appExec.ExecutePath))
                                    {
                                        ProcessStartInfo psi = new ProcessStartInfo();
                                        psi.FileName = appExec.ExecutePath;
                                        psi.Arguments = appExec.Args;
                                        // The "runas" verb asks Windows to start the process
                                        // elevated when it is launched through the shell.
                                        psi.Verb = "runas";

                                        ZenroTro.InsManager.Source.AppInformation.InstallDict[rootNode.Text] = psi;
                                    }

                                    foreach (int comp in appExec.NeedComponent)
                                    {
                                        // Find returns null for an unknown component ID, and
                                        // c.Name then throws into the catch.
                                        ZenroTro.InsManager.Source.Config.Component c = ZenroTro.InsManager.Source.AppInformation.ApplicationConfig.ComponentList.Find(tmp => tmp.ID == comp);

                                        // Deduplicated by component name, so a component needed by
                                        // several applications or editions gets one entry.
                                        if (!ZenroTro.InsManager.Source.AppInformation.CompDict.ContainsKey(c.Name))
                                        {
                                            ProcessStartInfo psi = new ProcessStartInfo();
                                            psi.FileName = c.Path;
                                            psi.Arguments = c.Args;
                                            psi.Verb = "runas";

                                            ZenroTro.InsManager.Source.AppInformation.CompDict.Add(c.Name, psi);
                                        }
                                    }

                                    // Only the AppExec that holds the checked edition installs it.
                                    if (appExec.Editions.Any(tmp => tmp.Name == childNode.Text))
                                    {
                                        ZenroTro.InsManager.Source.Config.Application.AppExec.Edition ed = appExec.Editions.First(tmp => tmp.Name == childNode.Text);

                                        ProcessStartInfo psi = new ProcessStartInfo();
                                        psi.FileName = ed.ExecutePath;
                                        psi.Arguments = ed.Args;
                                        psi.Verb = "runas";

                                        // This uses Add, so an edition name that already exists as
                                        // a key throws into the catch. That happens when the name
                                        // equals an application name or appears in two AppExec
                                        // entries. Installed editions are included because they
                                        // stay checked.
                                        ZenroTro.InsManager.Source.AppInformation.InstallDict.Add(ed.Name, psi);
                                    }
                                }
                            }
                        }
                    }
                }

                // The summary lists the install directory, the required components and the
                // selected applications, and goes only to the debug log.
                sb.AppendLine("---インストール先");
                sb.AppendLine(AppInformation.SelectInstallDirectory);
                sb.AppendLine("");
                sb.AppendLine("---必須コンポーネント");

                foreach (var comp in ZenroTro.InsManager.Source.AppInformation.CompDict)
                {
                    sb.AppendLine("・" + comp.Key);
                }

                sb.AppendLine("");
                sb.AppendLine("---RAPiD Designアプリケーション");
                foreach (var comp in ZenroTro.InsManager.Source.AppInformation.InstallDict)
                {
                    // Edition keys are printed indented. Application keys are printed as top-level
                    // bullets.
                    if (!this.ApplicationList.ContainsKey(comp.Key))
                    {
                        sb.Append("  -");
                    }
                    else
                    {
                        sb.Append("・");
                    }
                    sb.AppendLine(comp.Key);
                }

                LogWriter.WriteLine(LogType.Debug, sb.ToString());
            }
            catch (Exception ex)
            {
                // Any failure while building the lists is shown to the user, and the dictionaries
                // may be left partly filled.
                MessageBox.Show(ex.ToString());
            }
        }

    }
}
