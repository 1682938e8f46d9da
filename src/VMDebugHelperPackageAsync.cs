/*
 * Loads as a background-capable async package, switches to the UI thread, creates and shows a
 * dedicated output pane, and then registers the two command handlers. A failure while registering
 * either command is written to that pane rather than thrown. The static outputString helper writes
 * to the pane and may be called only on the UI thread, after the pane has been obtained.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace VMDebugHelperVSIX2017
{
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}", PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(VMDebugHelperPackageAsync.PackageGuidString)]
    public sealed class VMDebugHelperPackageAsync : AsyncPackage
    { 
        public const string PackageGuidString = "a8e79ab0-9377-4634-8bfd-438cd27374f0";

        public VMDebugHelperPackageAsync()
        {
        }

        /* Provide output window pane */
        static readonly Guid ParallelsOutputWindowPane = new Guid("{35F304B6-2329-4A0C-B9BE-92AFAB7AF858}");
        /// <summary>
        /// Stays null until InitializeAsync gets the output window service; outputString
        /// dereferences it.
        /// </summary>
        public static IVsOutputWindowPane ParallelsPane = null;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Creating panes and writing output require the UI thread, so later steps depend on
            // this switch.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            IVsOutputWindow w = await GetServiceAsync(typeof(IVsOutputWindow)) as IVsOutputWindow;

            if (w != null)
            {
                // A static readonly field cannot be passed by ref, so a local copy is used; it is
                // re-copied before GetPane so the lookup uses the same pane id.
                Guid paneGuid = ParallelsOutputWindowPane;
                // The 1 makes the pane visible initially, and the 0 keeps it from being cleared
                // when the solution closes.
                w.CreatePane(ref paneGuid, "Parallels", 1, 0);
                paneGuid = ParallelsOutputWindowPane;
                w.GetPane(ref paneGuid, out ParallelsPane);
                ParallelsPane.Activate();
                outputString("Parallels VMDebugHelper package successfully loaded");
            }

            try
            {
                await AttachCmd.InitializeAsync(this);
                await ProfileCmd.InitializeAsync(this);
            }
            catch (Exception e)
            {
                // The exception text is passed as an argument rather than as the format, so braces
                // inside it do not break string.Format.
                outputString("{0}", e.ToString());
            }
        }

        public static void outputString(string format, params object[] args)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(outputString));
            // A newline is appended to every message, so each call writes exactly one line.
            ParallelsPane.OutputString(string.Format(format + "\n", args));
        }
    }
}
