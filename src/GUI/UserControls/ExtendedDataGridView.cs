/*
 * Data grid view with double buffering switched on to reduce flicker when redrawing.
 */
using System.Windows.Forms;

namespace ZenroTro.InsManager.GUI.UserControls
{
    internal class ExtendedDataGridView : DataGridView
    {

        public ExtendedDataGridView()
        {

            //ダブルバッファを ON にする
            this.DoubleBuffered = true;
        }

    }
}
