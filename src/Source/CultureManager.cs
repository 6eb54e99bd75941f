/*
 * Switches the current thread's culture, UI culture and the Properties.Resources culture to a
 * named language, then walks a form's tree of owned forms, MDI children, controls, tab pages and
 * tool strip items, reapplying localized resources to each. A Form, or a TabPage that has
 * controls, builds its own resource manager from a type and hands it down. Every other Control or
 * ToolStripItem is looked up by its Name in the manager it was handed. The public overload passes
 * a null manager, so the object given to it must be a Form or a TabPage with controls.
 */
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace ZenroTro.InsManager.Source
{
    class CultureManager
    {
        /// <summary>
        /// Control自身とそのメンバーのCultureを再帰的に設定
        /// </summary>
        /// <param name="obj">変更するコントロール</param>
        /// <param name="lang">設定する言語名</param>
        public static void ChangeCulture(object obj, string lang)
        {
            // GetCultureInfo throws CultureNotFoundException for an unknown name, before any
            // culture has been changed.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(lang);
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(lang);

            // Strings read through Properties.Resources then follow the new language as well.
            Properties.Resources.Culture = CultureInfo.GetCultureInfo(lang);

            ChangeCulture(obj, null, System.Threading.Thread.CurrentThread.CurrentUICulture);
        }

        private static void ChangeCulture(object obj, SingleAssemblyComponentResourceManager resources, CultureInfo culture)
        {
            if (obj is Form)
            {
                Form ctrl = obj as Form;

                SingleAssemblyComponentResourceManager rsrc = new SingleAssemblyComponentResourceManager(ctrl.GetType());
                // "$this" is the Windows Forms designer's resource key for the form itself, such
                // as its Text and Size.
                rsrc.ApplyResources(ctrl, "$this", culture);

                // Owned forms and MDI children are Forms, so each one builds its own manager from
                // its own type; rsrc is not used for them.
                foreach (Form c in ctrl.OwnedForms) ChangeCulture(c, rsrc, culture);
                foreach (Form c in ctrl.MdiChildren) ChangeCulture(c, rsrc, culture);
                foreach (Control c in ctrl.Controls) ChangeCulture(c, rsrc, culture);
            }
            else if (obj is ToolStripItem)
            {
                ToolStripItem item = obj as ToolStripItem;

                // The item's Name is the key prefix, so an item named "fileMenu" takes resources
                // such as "fileMenu.Text".
                resources.ApplyResources(item, item.Name, culture);

                // Sub-items of a menu or drop-down button are not child controls, so they are
                // walked here with the same manager.
                if(item is ToolStripDropDownItem)
                    foreach (ToolStripItem c in (item as ToolStripDropDownItem).DropDownItems) ChangeCulture(c, resources, culture);
            }
            else if (obj is TabPage && (obj as TabPage).Controls.Count > 0)
            {
                TabPage tab = obj as TabPage;

                // The tab's resources are taken from the type of its first control. A TabPage
                // with no controls is handled as a Control below.
                SingleAssemblyComponentResourceManager rsrc = new SingleAssemblyComponentResourceManager(tab.Controls[0].GetType());
                rsrc.ApplyResources(tab, "$this", culture);

                foreach (Control c in tab.Controls) ChangeCulture(c, rsrc, culture);
            }
            else if (obj is Control)
            {
                Control ctrl = obj as Control;

                resources.ApplyResources(ctrl, ctrl.Name, culture);

                foreach (Control c in ctrl.Controls) ChangeCulture(c, resources, culture);

                // A ToolStrip's items are not in its Controls collection, so they need this
                // separate walk.
                if (ctrl is ToolStrip)
                    foreach (ToolStripItem c in (ctrl as ToolStrip).Items) ChangeCulture(c, resources, culture);
            }
        }
    }
}
