namespace Telritor.Solution
{
    /// <summary>
    /// The installer's progress as the website reads it from the local endpoint.
    /// </summary>
    public enum InstallerStatus
    {
        Downloading,
        Installing,
        Completed,
        Skip
    }
}
