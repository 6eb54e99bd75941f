/*
 * A semi-transparent tool window that lists log lines in a black list box. Write collects text in
 * a buffer, and WriteLine adds the buffer plus its text as one item, scrolls to it and clears the
 * buffer. Lines are shown only between Load and FormClosed, and calls from other threads are
 * marshalled to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZenroTro.InsManager.GUI.Forms
{
    internal class DebugLogForm : Form
    {
        private bool showflag;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem コピーCToolStripMenuItem;

        public DebugLogForm()
        {
            InitializeComponent();
        }
        private string buffer = string.Empty;

        public void Write(string text)
        {
            // Write is not gated by showflag, so text written while the form is closed stays
            // buffered and prefixes the first line shown after the next Load.
            buffer += text;
        }

        public void WriteLine(string text)
        {
            if (!showflag)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => WriteLine(text)));
                return;
            }

            int index = listBox1.Items.Add(this.buffer + text);
            listBox1.TopIndex = index;
            this.buffer = string.Empty;
        }

        private void DebugLogForm_Load(object sender, EventArgs e)
        {
            this.showflag = true;
        }

        private void DebugLogForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.showflag = false;
        }

        private void コピーCToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // With nothing selected the index is -1, and the empty catch then makes the copy a
                // no-op.
                Clipboard.SetText(listBox1.Items[listBox1.SelectedIndex].ToString());
            }
            catch
            {
            }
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
            this.components = new System.ComponentModel.Container();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.コピーCToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // listBox1
            // 
            this.listBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBox1.BackColor = System.Drawing.Color.Black;
            this.listBox1.ContextMenuStrip = this.contextMenuStrip1;
            this.listBox1.ForeColor = System.Drawing.Color.White;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.ItemHeight = 12;
            this.listBox1.Location = new System.Drawing.Point(0, 0);
            this.listBox1.Name = "listBox1";
            this.listBox1.ScrollAlwaysVisible = true;
            this.listBox1.Size = new System.Drawing.Size(304, 208);
            this.listBox1.TabIndex = 0;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.コピーCToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(123, 26);
            // 
            // コピーCToolStripMenuItem
            // 
            this.コピーCToolStripMenuItem.Name = "コピーCToolStripMenuItem";
            this.コピーCToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
            this.コピーCToolStripMenuItem.ShowShortcutKeys = false;
            this.コピーCToolStripMenuItem.Size = new System.Drawing.Size(122, 22);
            this.コピーCToolStripMenuItem.Text = "コピー(&C)";
            this.コピーCToolStripMenuItem.Click += new System.EventHandler(this.コピーCToolStripMenuItem_Click);
            // 
            // DebugLogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(304, 209);
            this.Controls.Add(this.listBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "DebugLogForm";
            this.Opacity = 0.7D;
            this.Text = "Debug Log Form";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DebugLogForm_FormClosed);
            this.Load += new System.EventHandler(this.DebugLogForm_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
