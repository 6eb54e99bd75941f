/*
 * Provides the base for wizard-style pages. Each page exposes a title, a caption and flags saying
 * whether Next, Back, Cancel or Finish apply, and raises events when the Next flag changes or when
 * the page asks to move by some number of pages. Subclasses override the virtual hooks for Next,
 * Back, page shown, before-tab-change and cancel. By default both button hooks allow the move and
 * CancelInstall clears all three navigation flags.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ZenroTro.InsManager.GUI.UserControls
{
    internal class BaseUserControl : UserControl
    {

        #region 定数定義
        /// <summary>
        /// Shared page size for subclasses; it is two pixels narrower than the size
        /// InitializeComponent sets.
        /// </summary>
        protected static readonly Size TABSIZE = new Size(477, 256);

        #endregion

        #region 外部ライブラリ
        /// <summary>
        /// Win32 call that hides the caret of the window with the given handle; subclasses can use
        /// it to keep read-only text boxes from showing a cursor.
        /// </summary>
        [DllImport("user32.dll")]
        protected static extern bool HideCaret(IntPtr hWnd);
        #endregion

        #region 独自イベント

        public delegate void CanSeekNextFlagChangeEventHandler(BaseUserControl sender, bool flag);
        /// <summary>
        /// addValue is a signed page offset passed to subscribers unchanged.
        /// </summary>
        public delegate void TabPageChangeRequestEventHandler(BaseUserControl sender, int addValue);

        public event CanSeekNextFlagChangeEventHandler CanSeekNextFlagChanged;
        public event TabPageChangeRequestEventHandler TabPageChangeRequest;

        #endregion

        #region プロパティ

        public String TabInfoTitle { get; protected set; }
        public String TabInfoCaption { get; protected set; }

        //次へボタンを押せるかどうか

        private Boolean m_CanSeekNextFlag;

        public int TabIndexNumber { get; protected set; }

        public Boolean CanSeekNextFlag
        {
            get
            {
                return m_CanSeekNextFlag;
            }
            protected set
            {
                m_CanSeekNextFlag = value;
                // Raised on every assignment, even when the value is unchanged, so subscribers may
                // get repeated notifications.
                if (CanSeekNextFlagChanged != null)
                {
                    CanSeekNextFlagChanged(this, m_CanSeekNextFlag);
                }
            }
        }

        public Boolean SetFinishButton { get; protected set; }

        //Backボタンを押せるかどうか
        public Boolean CanSeekBackFlag { get; protected set; }

        //Cancelボタンを押せるかどうか
        public Boolean CanCancelFlag { get; protected set; }

        #endregion

        private IContainer components;

        #region 構築

        public BaseUserControl()
        {
            // Assigned through the property, so CanSeekNextFlagChanged fires here, but no handler
            // can be attached yet during construction.
            CanSeekNextFlag = false;
            CanSeekBackFlag = true;
            CanCancelFlag = true;
            this.SetFinishButton = false;
        }

        #endregion

        #region メソッド

        /// <summary>
        /// 独自イベント：ページ移動通知
        /// </summary>
        /// <param name="addNum">加減算値</param>
        protected void TabChangeRequest(int addNum)
        {

            // With no subscriber the request is dropped silently.
            if (TabPageChangeRequest != null)
            {
                TabPageChangeRequest(this, addNum);
            }

        }

        /// <summary>
        /// 「次へ」ボタンが押された時の動作
        /// </summary>
        /// <returns>ページを移動するかどうか</returns>
        public virtual bool ClickedNextButton()
        {
            // Returning false tells the caller to stay on the current page; overrides can use it
            // to block the move.
            return true;
        }

        /// <summary>
        /// 「戻る」ボタンが押された時の動作
        /// </summary>
        /// <returns>ページを移動するかどうか</returns>
        public virtual bool ClickedBackButton()
        {
            return true;
        }

        /// <summary>
        /// ページが表示された時の動作
        /// </summary>
        public virtual void PageShown()
        {

        }

        /// <summary>
        /// インストール中断時の動作
        /// </summary>
        public virtual void CancelInstall()
        {
            // Turns off Back, Cancel and Next; Next goes last and raises CanSeekNextFlagChanged
            // with false.
            CanSeekBackFlag = false;
            CanCancelFlag = false;
            CanSeekNextFlag = false;
        }

        /// <summary>
        /// 表示ページ切り替え前動作
        /// </summary>
        public virtual void OnNextButtonClickBeforeTabChange() { }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BaseUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "BaseUserControl";
            this.Size = new System.Drawing.Size(479, 256);
            this.ResumeLayout(false);

        }
    }
}
