namespace Telritor.DialogService
{
    /// <summary>
    /// The buttons of a dialog that answers OK, or Yes or No.
    /// </summary>
    public enum WBDialogType
    {
        OK,
        YesNo
    }
}
