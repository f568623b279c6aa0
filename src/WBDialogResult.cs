namespace Telritor.DialogService
{
    /// <summary>
    /// The button a dialog was closed with.
    /// </summary>
    public enum WBDialogResult
    {
        Left,
        Right,
        OK,
        Yes,
        No
    }
}
