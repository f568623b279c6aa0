namespace Telritor.Solution
{
    /// <summary>
    /// Custom commands for the Telritor Windows service. ServiceController.ExecuteCommand only
    /// accepts values from 128 to 255.
    /// </summary>
    public enum WBServiceCommands
    {
        Show = 128,
        ShowMinimized = 129,
        StartExp = 130
    }
}
