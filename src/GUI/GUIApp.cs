namespace ZenroTro.InsManager.GUI
{
    /// <summary>
    /// Pages of the install dialog.
    /// </summary>
    internal static class GUIApp
    {
        /// <summary>
        /// Page indices from the first page, UCGatheringInformation.
        /// </summary>
        internal enum DisplayControls
        {
            UCGatheringInformation = 0,
            UCAppConfirm = 1,
            UCInstallMode = 2,
            UCInstalling = 6,
            UCMessage = 8,
        }
    }

    /// <summary>
    /// Steps a page asks the dialog to move by.
    /// </summary>
    internal static class PageDirection
    {
        /// <summary>
        /// One page on.
        /// </summary>
        public const int NowPageChanged = 1;
    }
}
