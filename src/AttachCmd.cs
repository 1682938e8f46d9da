/*
 * Adds ten Visual Studio menu commands, one per VM slot, that start the startup C++ project's
 * configured executable on a VM and attach the native debugger to it remotely. Before a menu is
 * shown, BeforeQueryStatus fills each slot from DebugHelper's VM count and VM info. On click,
 * Execute turns the startup project's debugger settings into a DebugParams and passes them to
 * DebugHelper.StartDebug with a callback. That callback receives the VM's IP address and launches
 * the debugger through launchDebugger and IVsDebugger2. InitializeAsync must run first, on the UI
 * thread: it creates the singleton, stores the DTE object, may set DebugHelper.isX64 and then
 * calls DebugHelper.InitHandlers.
 */
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using IServiceProvider = System.IServiceProvider;
using Constants = EnvDTE.Constants;
using Properties = EnvDTE.Properties;
using Microsoft.VisualStudio.Threading;
using System.Linq;

namespace VMDebugHelperVSIX2017
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed partial class AttachCmd
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        private const int cmdidStartDbgInVM0 = 0x1124;
        private const int cmdidStartDbgInVM1 = 0x1125;
        private const int cmdidStartDbgInVM2 = 0x1126;
        private const int cmdidStartDbgInVM3 = 0x1127;
        private const int cmdidStartDbgInVM4 = 0x1128;
        private const int cmdidStartDbgInVM5 = 0x1129;
        private const int cmdidStartDbgInVM6 = 0x112A;
        private const int cmdidStartDbgInVM7 = 0x112B;
        private const int cmdidStartDbgInVM8 = 0x112C;
        private const int cmdidStartDbgInVM9 = 0x112D;
        /// <summary>
        /// First and Last bound the contiguous block 0x1124–0x112D. BeforeQueryStatus uses them to
        /// recognise this class's commands. Subtracting First from a command ID turns that ID into
        /// a VM slot index.
        /// </summary>
        private const int cmdidStartDbgInVMFirst = cmdidStartDbgInVM0;
        private const int cmdidStartDbgInVMLast = cmdidStartDbgInVM9;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("3db2aad6-e986-4bb4-aa2d-94139549cb10");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;
        /// <summary>
        /// DTE automation object stored by InitializeAsync, kept as object and cast to DTE2 where
        /// it is read. It stays null until InitializeAsync has awaited the service.
        /// </summary>
        private object dte;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttachCmd"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        /// <param name="commandService">Command service to add command to, not null.</param>
        private AttachCmd(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // Every slot gets the same Execute and BeforeQueryStatus handlers. Only the command ID
            // tells the slots apart, and both handlers recover the VM index from it.
            Func<int, MenuCommand> makeMenuCommand = (int id) =>
            {
                var menuCommandID = new CommandID(AttachCmd.CommandSet, id);
                var menuItem = new OleMenuCommand(this.Execute, menuCommandID);
                menuItem.BeforeQueryStatus += BeforeQueryStatus;
                return menuItem;
            };

            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM0));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM1));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM2));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM3));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM4));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM5));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM6));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM7));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM8));
            commandService.AddCommand(makeMenuCommand(cmdidStartDbgInVM9));
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static AttachCmd Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IServiceProvider ServiceProvider
        {
            get
            {
                // The AsyncPackage acts as the service provider, so every GetService call in this
                // class goes through the owning package.
                return this.package;
            }
        }

        /// <summary>
        /// Calls _GetDteVersion first. Only a MissingMethodException switches to reading
        /// DTE2.Version from Instance.dte. This means Instance and its dte must already be set,
        /// which InitializeAsync does before calling this.
        /// </summary>
        private string GetDteVersion()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                return _GetDteVersion();
            } catch (MissingMethodException)
            {
                return (Instance.dte as EnvDTE80.DTE2).Version;
            }
        }

        /// <summary>
        /// Unlike GetDteVersion, any exception from _GetDteProjects triggers the fallback to
        /// Solution.Projects on the stored DTE2.
        /// </summary>
        private EnvDTE.Projects GetDteProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                return _GetDteProjects();
            }
            catch (Exception)
            {
                return (Instance.dte as EnvDTE80.DTE2).Solution.Projects;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - the call to AddCommand in AttachCmd's constructor requires
            // the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            // GetServiceAsync's result is cast with as. If the cast yields null, the constructor
            // rejects it with ArgumentNullException.
            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Instance must be assigned before the next steps, because they store dte through
            // Instance and GetDteVersion reads Instance.dte.
            Instance = new AttachCmd(package, commandService);

            Instance.dte = await package.GetServiceAsync(typeof(EnvDTE.DTE));

            Microsoft.Assumes.Present(Instance.dte);
            if (Instance.dte == null)
                throw new ArgumentException("DTE");

            // Only an exact match on the string "17.0" sets DebugHelper.isX64. Any other version
            // string leaves the flag unchanged.
            const string minimal_version_str = "17.0";
            //байпас неьправильного ключа реестра
            if (Instance.GetDteVersion() == minimal_version_str)
            {
                DebugHelper.isX64 = true;
            }

            // InitHandlers runs after the isX64 decision, so the flag is already in place when
            // DebugHelper sets up its handlers.
            DebugHelper.InitHandlers();
        }

        /// <summary>
        /// Launches one target and returns an HRESULT. On success it returns S_OK. On failure it
        /// returns the HResult of the COMException that ErrorHandler.ThrowOnFailure raises for a
        /// failing return code. Other exceptions, such as InvalidOperationException when the
        /// debugger service is unavailable, reach the caller after the finally block has released
        /// the buffer.
        /// </summary>
        private int launchDebugger(IServiceProvider serviceProvider, VsDebugTargetInfo2 info)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (serviceProvider == null)
            {
                throw new ArgumentException(nameof(serviceProvider));
            }

            // The buffer is sized from info.cbSize, so the caller must set cbSize to
            // Marshal.SizeOf of the struct beforehand.
            IntPtr pDebugInfo = Marshal.AllocCoTaskMem((int)info.cbSize);
            Marshal.StructureToPtr(info, pDebugInfo, false);

            try
            {
                IVsDebugger2 dbg = serviceProvider.GetService(typeof(SVsShellDebugger)) as IVsDebugger2;
                if (dbg == null)
                {
                    throw new InvalidOperationException();
                }

                // The count 1 tells LaunchDebugTargets2 that pDebugInfo points to exactly one
                // VsDebugTargetInfo2.
                ErrorHandler.ThrowOnFailure(dbg.LaunchDebugTargets2(1, pDebugInfo));
            }
            catch (COMException e)
            {
                VMDebugHelperPackageAsync.outputString("Exception : {0}", e.Message);
                return e.HResult;
            }
            finally
            {
                // DestroyStructure has to run before FreeCoTaskMem. It frees the strings that
                // StructureToPtr allocated, and it needs the buffer to still hold their pointers.
                if (pDebugInfo != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pDebugInfo, typeof(VsDebugTargetInfo2));
                    Marshal.FreeCoTaskMem(pDebugInfo);
                }
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Launch settings resolved from the startup project. monitorPath and monitorArgs stay null
        /// when the install directory cannot be read.
        /// </summary>
        private struct DebugParams
        {
            public string monitorPath;
            public string monitorArgs;
            public string appPath;
            public string appArgs;
            public string appWorkDir;
            public string appEnv;
        }

        /// <summary>
        /// This function is the callback used to execute the command when the menu item is clicked.
        /// See the constructor to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // resolveParams returns null, for example, when there is no startup project or it is
            // not found among the DTE projects.
            DebugParams? resolved = resolveParams();
            if (!resolved.HasValue)
            {
                VMDebugHelperPackageAsync.outputString("No startup project found");
                return;
            }

            var dp = resolved.Value;

            // A missing local executable only produces a warning, and VM preparation still goes
            // ahead.
            if (!File.Exists(dp.appPath))
            {
                VMDebugHelperPackageAsync.outputString("Warning! Executable '{0}' not found", dp.appPath);
            }

            VMDebugHelperPackageAsync.outputString("Preparing VM to debug '{0}'", dp.appPath);

            // The callback launches with the values DebugHelper passes in, not with dp, so any
            // paths DebugHelper supplies are the ones used. monPath is ignored here.
            var cb = new DebugHelper.PreparedVmCallback(
                (string appPath, string appArgs, string appWorkDir, string appEnv, string ip, string monPath) =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                VMDebugHelperPackageAsync.outputString("Executing '{0}' at '{1}'", appPath, ip);

                IVsDebugger2 dbg = (ServiceProvider.GetService(typeof(SVsShellDebugger)) as IVsDebugger2) ?? throw new ArgumentNullException(nameof(package));

                VsDebugTargetInfo2 di = new VsDebugTargetInfo2();
                // CreateProcess combined with bstrRemoteMachine set to the VM's IP asks the
                // debugger to start the process on that machine, using the native-only engine.
                di.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
                di.bstrExe = appPath;
                di.bstrCurDir = appWorkDir;
                di.bstrArg = appArgs;
                di.bstrEnv = appEnv;
                di.bstrRemoteMachine = ip;
                di.LaunchFlags = 160; // start w/o debugging + don't kill intermediate cmd.exe
                di.guidLaunchDebugEngine = VSConstants.DebugEnginesGuids.NativeOnly_guid;
                // cbSize is computed after all fields are set, because launchDebugger allocates
                // exactly this many bytes.
                di.cbSize = (uint)Marshal.SizeOf(di);

                var result = launchDebugger(ServiceProvider, di);
                VMDebugHelperPackageAsync.outputString("Debugger launched with result 0x{0:X}", result);
            });

            // Command IDs are consecutive, so subtracting the first ID gives the slot. For
            // example, 0x1126 − 0x1124 = 2 selects VM index 2.
            int vmidx = (sender as OleMenuCommand ?? throw new ArgumentNullException(nameof(package))).CommandID.ID - cmdidStartDbgInVM0;

            var prepResult = DebugHelper.StartDebug(vmidx, dp.appPath, dp.appArgs, dp.appWorkDir, dp.appEnv, dp.monitorPath, dp.monitorArgs, cb);

            // A nonzero preparation result is only logged; nothing retries it.
            if (prepResult != 0)
            {
                VMDebugHelperPackageAsync.outputString("Failed to prepare VM {0}", prepResult);
            }
        }

        /// <summary>
        /// This function is the callback used to update the state of the menu item before it is shown.
        /// See the constructor to see how the menu item is associated with this function using
        /// OleMenuCommandService service and MenuCommand class.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void BeforeQueryStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var btn = sender as OleMenuCommand ?? throw new ArgumentNullException(nameof(package));
            var cid = btn.CommandID;

            // ProfileCmd registers under the same command set GUID, so IDs outside 0x1124–0x112D
            // are ignored here.
            if (cid.ID < cmdidStartDbgInVMFirst || cid.ID > cmdidStartDbgInVMLast)
                return; // not out command

            // When no solution is open, slot 0 stays as a disabled "No Active Project" label and
            // slots 1–9 are hidden.
            if (!canDebug())
            {
                if (cid.ID == cmdidStartDbgInVMFirst)
                {
                    btn.Text = "No Active Project";
                    btn.Enabled = false;
                    return;
                } else
                {
                    btn.Visible = false;
                    return;
                }
            }

            // With cnt running VMs, slots 0..cnt−1 show a VM each and the rest are hidden. For
            // example, cnt = 3 shows slots 0–2 and hides 3–9. Because there are ten IDs, at most
            // ten VMs can be listed.
            int num = cid.ID - cmdidStartDbgInVMFirst;
            int cnt = DebugHelper.GetVMCount();

            // When no VM runs, slot 0 is reused as a visible, disabled "No Running VMs" label.
            // Slots 1–9 then fall through to the hidden branch, since num < 0 is never true.
            if (cnt == 0 && num == 0)
            {
                btn.Text = "No Running VMs";
                btn.Enabled = false;
                btn.Visible = true;
                return;
            }

            if (num < cnt)
            {
                StringBuilder sb = new StringBuilder(500);
                int state = 0;
                // GetVMInfo writes the slot's display text into sb, limited by its 500-character
                // capacity, and reports a state. A state of 0 keeps the entry visible but
                // disabled.
                DebugHelper.GetVMInfo(num, out state, sb, sb.Capacity);
                btn.Text = sb.ToString();
                btn.Visible = true;
                btn.Enabled = state != 0;
            } else
            {
                btn.Visible = false;
            }
        }

        /// <summary>
        /// Returns true only when the solution service exists and GetSolutionInfo succeeds with a
        /// non-null directory. A null directory counts as no open solution.
        /// </summary>
        private bool canDebug()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            IVsSolution sol = ServiceProvider.GetService(typeof(IVsSolution)) as IVsSolution;
            if (sol == null)
            {
                return false;
            }
            else
            {
                if (sol.GetSolutionInfo(out _, out string path, out _) == VSConstants.S_OK && path != null)
                {
                    return true;
                } else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Matches projects by hierarchy. Each DTE project's unique name is mapped through
        /// IVsSolution to a hierarchy and compared with the build manager's startup hierarchy.
        /// Returns null when there is no startup project or no project matches. A match that is not
        /// a VC++ project throws ArgumentNullException carrying the project name.
        /// </summary>
        private DebugParams? resolveParams()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            IVsSolutionBuildManager buildManager = (ServiceProvider.GetService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager) ?? throw new ArgumentNullException(nameof(package));

            if (buildManager.get_StartupProject(out IVsHierarchy startupProjHier) != VSConstants.S_OK)
            {
                return null;
            }

            IVsSolution sln = (ServiceProvider.GetService(typeof(SVsSolution)) as IVsSolution) ?? throw new ArgumentNullException(nameof(package));

            foreach (EnvDTE.Project dteProj in GetDteProjects())
            {
                IVsHierarchy projHier;
                if (sln.GetProjectOfUniqueName(dteProj.UniqueName, out projHier) == VSConstants.S_OK && projHier == startupProjHier)
                {
                    VCProject vcProj = (dteProj.Object as VCProject) ?? throw new ArgumentNullException(dteProj.Name);
                    return processVCProject(dteProj, vcProj);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the active configuration's debugger settings and expands macros in each one with
        /// Evaluate, so dp holds concrete values for that configuration.
        /// </summary>
        private DebugParams processVCProject(EnvDTE.Project dteProj, VCProject vcProj)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            VCConfiguration pActCfg = vcProj.ActiveConfiguration; // solution configuration such as "Debug|Win32"
            var platform = pActCfg.Platform as VCPlatform;
            VCDebugSettings dbgSettings = pActCfg.DebugSettings as VCDebugSettings;
            var dp = new DebugParams();

            dp.appPath = pActCfg.Evaluate(dbgSettings.Command);
            dp.appArgs = pActCfg.Evaluate(dbgSettings.CommandArguments);
            dp.appWorkDir = pActCfg.Evaluate(dbgSettings.WorkingDirectory);
            dp.appEnv = pActCfg.Evaluate(dbgSettings.Environment);

            IVsShell shell = (ServiceProvider.GetService(typeof(SVsShell)) as IVsShell) ?? throw new ArgumentNullException(nameof(package));

            object install_dir;
            // If the install directory cannot be read, monitorPath and monitorArgs keep their
            // default null.
            if (ErrorHandler.Succeeded(shell.GetProperty((int)__VSSPROPID.VSSPROPID_InstallDirectory, out install_dir)))
            {
                // The platform name picks the monitor build. "Win32" gives <install>\Remote
                // Debugger\x86\msvsmon.exe, and every other platform, such as x64, gives the x64
                // folder.
                dp.monitorPath = String.Format("{0}\\Remote Debugger\\{1}\\msvsmon.exe", install_dir, platform.Name == "Win32" ? "x86" : "x64");
                dp.monitorArgs = "/nowowwarn";
            }

            return dp;
        }
    }
}
