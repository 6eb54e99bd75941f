namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// State of the installation page's work.
    /// </summary>
    internal enum InstallState
    {
        None,
        Install,
        Successfull,
        Failed,
        Canceled,
        CancelFinish,
    }
}
