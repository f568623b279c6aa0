// Stand-in for the Microsoft.Shell single-instance helper, which no package registry serves:
// written for the Telritor Installer, with only the members that it calls.
using System.Collections.Generic;

namespace Microsoft.Shell
{
    /// <summary>
    /// An application that the later instances of its program hand their command line to.
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
