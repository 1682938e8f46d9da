using Microsoft.VisualStudio.Shell;

namespace VMDebugHelperVSIX2017
{
    /// <summary>
    /// The DTE readers of AttachCmd: the DTE service object is taken as EnvDTE.DTE, the type the
    /// package asks that service for.
    /// </summary>
    internal sealed partial class AttachCmd
    {
        private string _GetDteVersion()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return (dte as EnvDTE.DTE).Version;
        }

        private EnvDTE.Projects _GetDteProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return (dte as EnvDTE.DTE).Solution.Projects;
        }
    }

    /// <summary>
    /// The DTE readers of ProfileCmd, as those of AttachCmd.
    /// </summary>
    internal sealed partial class ProfileCmd
    {
        private string _GetDteVersion()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return (dte as EnvDTE.DTE).Version;
        }

        private EnvDTE.Projects _GetDteProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return (dte as EnvDTE.DTE).Solution.Projects;
        }

        private EnvDTE.ItemOperations _GetDteItemOperations()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return (dte as EnvDTE.DTE).ItemOperations;
        }
    }
}
