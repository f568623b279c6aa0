namespace Telritor.DialogService
{
    /// <summary>
    /// The icon shown beside a dialog's message.
    /// </summary>
    public enum WBDialogImageType
    {
        Information,
        Error,
        Question,
        Exclamation
    }
}
