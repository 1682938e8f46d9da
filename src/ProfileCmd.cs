/*
 * Adds ten menu commands, one per VM slot, that run a CPU profiling session for the startup C++
 * project on a VM. The first click prepares the VM through DebugHelper.StartDebug. It then runs a
 * "_VSDIAGNOSTICS_" start command there through DebugHelper.StartProcess. The process id reported
 * back is stored in profiledProcessId, which turns the menu into a single "Stop Profiling" item.
 * The next click runs the matching stop command on the same VM and opens the resulting diagsession
 * file in the IDE. The clicks share state through the singleton's fields dp, profiledVm,
 * profiledProcessId and sessionId, and all handlers require the UI thread.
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
using System.Threading;

namespace VMDebugHelperVSIX2017
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed partial class ProfileCmd
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        private const int cmdidStartProfileInVM0 = 0x1144;
        private const int cmdidStartProfileInVM1 = 0x1145;
        private const int cmdidStartProfileInVM2 = 0x1146;
        private const int cmdidStartProfileInVM3 = 0x1147;
        private const int cmdidStartProfileInVM4 = 0x1148;
        private const int cmdidStartProfileInVM5 = 0x1149;
        private const int cmdidStartProfileInVM6 = 0x114A;
        private const int cmdidStartProfileInVM7 = 0x114B;
        private const int cmdidStartProfileInVM8 = 0x114C;
        private const int cmdidStartProfileInVM9 = 0x114D;
        /// <summary>
        /// First and Last bound the contiguous block 0x1144–0x114D, separate from the attach
        /// commands' block under the same command set. Subtracting First from a command ID gives
        /// the VM slot.
        /// </summary>
        private const int cmdidStartProfileInVMFirst = cmdidStartProfileInVM0;
        private const int cmdidStartProfileInVMLast = cmdidStartProfileInVM9;

        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid CommandSet = new Guid("3db2aad6-e986-4bb4-aa2d-94139549cb10");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly AsyncPackage package;
        private object dte;
        /// <summary>
        /// Process id reported by the remote profiler start. A nonzero value marks a running
        /// session and makes the next Execute stop it instead of starting another.
        /// </summary>
        private int profiledProcessId;
        /// <summary>
        /// Slot index of the VM the session started on. stopProfiling sends its command there, even
        /// though the stop item always sits on slot 0.
        /// </summary>
        private int profiledVm;
        /// <summary>
        /// Launch settings of the current session, kept between the start and stop clicks. The
        /// prepare callback in Execute overwrites appPath, appWorkDir and monitorPath.
        /// </summary>
        private DebugParams dp;
        /// <summary>
        /// Session number used in both the start and stop arguments. Nothing changes it, so every
        /// start and stop refers to session 100.
        /// </summary>
        private int sessionId = 100;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileCmd"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        /// <param name="commandService">Command service to add command to, not null.</param>
        private ProfileCmd(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));

            // All ten slots share Execute and BeforeQueryStatus. The command ID tells them apart.
            Func<int, MenuCommand> makeMenuCommand = (int id) =>
            {
                var menuCommandID = new CommandID(ProfileCmd.CommandSet, id);
                var menuItem = new OleMenuCommand(this.Execute, menuCommandID);
                menuItem.BeforeQueryStatus += BeforeQueryStatus;
                return menuItem;
            };

            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM0));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM1));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM2));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM3));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM4));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM5));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM6));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM7));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM8));
            commandService.AddCommand(makeMenuCommand(cmdidStartProfileInVM9));
        }

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static ProfileCmd Instance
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
                // The owning AsyncPackage serves as the service provider for every GetService call
                // here.
                return this.package;
            }
        }

        /// <summary>
        /// Calls _GetDteVersion and falls back to DTE2.Version from Instance.dte only on
        /// MissingMethodException. Nothing in this class calls it.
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
        /// Any exception from _GetDteProjects falls back to Solution.Projects of the stored DTE2.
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
        /// Same fallback pattern for item operations, which stopProfiling uses to open the result
        /// file. Any exception from _GetDteItemOperations switches to DTE2.ItemOperations.
        /// </summary>
        private EnvDTE.ItemOperations GetDteItemOperations()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                return _GetDteItemOperations();
            }
            catch (Exception)
            {
                return (Instance.dte as EnvDTE80.DTE2).ItemOperations;
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Switch to the main thread - the call to AddCommand in ProfileCmd's constructor requires
            // the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Instance must exist before dte is stored through it. Unlike AttachCmd,
            // initialization does no version check and does not call DebugHelper.InitHandlers.
            Instance = new ProfileCmd(package, commandService);

            Instance.dte = await package.GetServiceAsync(typeof(EnvDTE.DTE));

            Microsoft.Assumes.Present(Instance.dte);
            if (Instance.dte == null)
                throw new ArgumentException("DTE");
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

            // A running session turns any click into a stop. Only slot 0 is visible in that state.
            if (profiledProcessId != 0)
            {
                stopProfiling();
                return;
            }

            DebugParams? resolved = resolveParams();
            if (!resolved.HasValue)
            {
                VMDebugHelperPackageAsync.outputString("No startup project found");
                return;
            }

            // The result is stored in the field, not a local, so stopProfiling can reuse the same
            // working directory and settings later.
            dp = resolved.Value;

            if (!File.Exists(dp.appPath))
            {
                VMDebugHelperPackageAsync.outputString("Warning! Executable '{0}' not found", dp.appPath);
            }

            VMDebugHelperPackageAsync.outputString("Preparing VM to profile '{0}'", dp.appPath);

            // Computed before the callbacks because spCb captures vmidx. For example, 0x1146 −
            // 0x1144 = 2 selects VM index 2.
            int vmidx = (sender as OleMenuCommand ?? throw new ArgumentNullException(nameof(package))).CommandID.ID - cmdidStartProfileInVM0;

            // The prepare callback launches nothing. It only copies the VM-side application path,
            // working directory and monitor path that DebugHelper reports into the field dp.
            var cb = new DebugHelper.PreparedVmCallback(
                (string appPath, string appArgs, string appWorkDir, string appEnv, string ip, string monPath) =>
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    VMDebugHelperPackageAsync.outputString("Preparing '{0}' at '{1}'", appPath, ip);
                    dp.appPath = appPath;
                    dp.appWorkDir = appWorkDir;
                    dp.monitorPath = monPath;
                });

            // buildProfileStartArgs below reads dp after this returns. It sees the callback's
            // values only if DebugHelper has invoked the callback by then.
            int prepResult = DebugHelper.StartDebug(vmidx, dp.appPath, dp.appArgs, dp.appWorkDir, dp.appEnv, dp.monitorPath, dp.monitorArgs, cb);

            // A failed preparation returns before any profiler command is sent, so
            // profiledProcessId stays 0 and the menu stays in start mode.
            if (prepResult != 0)
            {
                VMDebugHelperPackageAsync.outputString("Failed to prepare VM {0}", prepResult);
                return;
            }

            var spCb = new DebugHelper.StartProcessCallback(
                (string appPath, string appArgs, string appWorkDir, string appEnv, int processId) =>
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    VMDebugHelperPackageAsync.outputString("Process '{0}' with args '{1}' started with process id '{2}'", appPath, appArgs, processId);
                    // Assigned even when processId is 0. A failed start therefore leaves the
                    // command in start mode, while a nonzero id switches Execute and
                    // BeforeQueryStatus to stop mode.
                    profiledProcessId = processId;

                    if (processId != 0)
                    {
                        VMDebugHelperPackageAsync.outputString("Select 'Stop Profiling' in the menu to analyze data.");
                        // profiledVm is recorded only for a successful start, the one case where
                        // stopProfiling can later be reached.
                        profiledVm = vmidx;
                    }
                    else
                    {
                        VMDebugHelperPackageAsync.outputString("Failed to run remote profiler.");
                    }
                });

            // The command is the fixed token from buildProfileCmd, with the session's start
            // arguments. The working directory and environment come from dp as possibly updated by
            // the prepare callback.
            prepResult = DebugHelper.StartProcess(vmidx, buildProfileCmd(dp), buildProfileStartArgs(dp), dp.appWorkDir, dp.appEnv, spCb);

            if (prepResult != 0)
            {
                VMDebugHelperPackageAsync.outputString("Failed to start process VM {0}", prepResult);
            }
        }

        /// <summary>
        /// Ignores dp and always returns the same token. DebugHelper receives it as the command to
        /// run on the VM.
        /// </summary>
        private string buildProfileCmd(DebugParams dp)
        {
            return "_VSDIAGNOSTICS_";
        }

        /// <summary>
        /// Embedded double quotes in appArgs are escaped as \". For example, -x "a b" becomes
        /// /launchArgs:"-x \"a b\"", so the whole argument string stays inside one quoted value.
        /// </summary>
        private string buildProfileStartArgs(DebugParams dp)
        {
            // The format gives, for example, start 100 /launch:"<appPath>" /launchArgs:"<appArgs>"
            // /loadAgent:…, where 100 is sessionId; /launchArgs is left out when there are none.
            return string.Format(
                "start {0} /launch:\"{1}\"{2} /loadAgent:4EA90761-2248-496C-B854-3C0399A591A4;DiagnosticsHub.CpuAgent.dll",
                sessionId, dp.appPath, string.IsNullOrEmpty(dp.appArgs) ? "" : " /launchArgs:\"" + dp.appArgs.Replace("\"", "\\\"") + "\"");
        }

        /// <summary>
        /// For sessionId 100 and working directory &lt;dir&gt; this gives: stop 100
        /// /output:"&lt;dir&gt;\diagsession". It uses the dp stored at start time.
        /// </summary>
        private string buildProfileStopArgs(DebugParams dp)
        {
            return string.Format("stop {0} /output:\"{1}\\diagsession\"", sessionId, dp.appWorkDir);
        }

        /// <summary>
        /// Sends the stop command to profiledVm. It reuses dp from the session start, so the stop
        /// uses the same working directory the start was given.
        /// </summary>
        private void stopProfiling()
        {
            var spCb = new DebugHelper.StartProcessCallback(
                (string appPath, string appArgs, string appWorkDir, string appEnv, int processId) =>
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    VMDebugHelperPackageAsync.outputString("Process '{0}' with args '{1}' started with process id '{2}'", appPath, appArgs, processId);
                    // Cleared before the result is checked. Even a failed stop returns the menu to
                    // the VM list, and the next click starts a new session.
                    profiledProcessId = 0;

                    if (processId != 0)
                    {
                        //--файла может не быть, если ошибка при анализе скорее всего
                        DebugParams? resolved = resolveParams();
                        // The path to open comes from a fresh resolveParams, meaning the startup
                        // project's local settings as they are now, not the dp sent to the VM.
                        if (!resolved.HasValue)
                        {
                            VMDebugHelperPackageAsync.outputString("No startup project found");
                            return;
                        }

                        // TrimEnd drops trailing backslashes, so both <dir>\ and <dir> yield
                        // <dir>\diagsession.diagsession.
                        var file = resolved.Value.appWorkDir.TrimEnd('\\') + "\\diagsession.diagsession";
                        VMDebugHelperPackageAsync.outputString("Loading diagnostic data from {0}", file);
                        int i = 0;
                        // Up to 10 attempts. After each failed OpenFile, Thread.Sleep pauses the
                        // UI thread for one second, so this can wait about ten seconds when the
                        // file never appears.
                        for (; i < 10; i++)
                        {
                            try
                            {
                                Instance.GetDteItemOperations().OpenFile(file, Constants.vsViewKindPrimary);
                            } catch
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                            // Reached only when OpenFile did not throw. This break is the sole way
                            // to leave the loop before i hits 10.
                            break;
                        }

                        // i equals 10 only when all ten attempts threw.
                        if (i == 10)
                        {
                            VMDebugHelperPackageAsync.outputString("Failed to wait for diagnostic file creation");
                        }
                    }
                    else
                    {
                        VMDebugHelperPackageAsync.outputString("Error stopping session");
                    }
                });

            // Any nonzero result means the stop command was not started. profiledProcessId then
            // stays set, so the menu keeps offering "Stop Profiling".
            int prepResult = DebugHelper.StartProcess(profiledVm, buildProfileCmd(dp), buildProfileStopArgs(dp), dp.appWorkDir, dp.appEnv, spCb);

            if (prepResult != 0)
            {
                VMDebugHelperPackageAsync.outputString("Failed to start process VM {0}", prepResult);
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

            if (cid.ID < cmdidStartProfileInVMFirst || cid.ID > cmdidStartProfileInVMLast)
                return; // not out command

            // A running session takes precedence over every other state. Slot 0 becomes an enabled
            // "Stop Profiling" item and slots 1–9 are hidden, whatever the solution or VM count.
            if (profiledProcessId != 0)
            {
                if (cid.ID == cmdidStartProfileInVMFirst)
                {
                    btn.Text = "Stop Profiling";
                    btn.Enabled = true;
                    return;
                }
                else
                {
                    btn.Visible = false;
                    return;
                }
            }

            // With no open solution, slot 0 becomes a disabled "No Active Project" label and the
            // other slots are hidden.
            if (!canProfile())
            {
                if (cid.ID == cmdidStartProfileInVMFirst)
                {
                    btn.Text = "No Active Project";
                    btn.Enabled = false;
                    return;
                }
                else
                {
                    btn.Visible = false;
                    return;
                }
            }

            // Slots 0..cnt−1 list VMs and the rest are hidden. For example, cnt = 2 shows slots
            // 0–1. With cnt = 0, slot 0 turns into a disabled "No Running VMs" label.
            int num = cid.ID - cmdidStartProfileInVMFirst;
            int cnt = DebugHelper.GetVMCount();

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
                // GetVMInfo fills sb, up to its 500-character capacity, with the slot's display
                // text and sets state. A state of 0 shows the VM disabled.
                DebugHelper.GetVMInfo(num, out state, sb, sb.Capacity);
                btn.Text = sb.ToString();
                btn.Visible = true;
                btn.Enabled = state != 0;
            }
            else
            {
                btn.Visible = false;
            }
        }

        /// <summary>
        /// Same test as the attach command. True only when GetSolutionInfo succeeds and reports a
        /// non-null solution directory.
        /// </summary>
        private bool canProfile()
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
                }
                else
                {
                    return false;
                }
            }
        }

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
        /// Returns the settings of the DTE project whose hierarchy, looked up by unique name,
        /// equals the startup project's hierarchy. Returns null when there is no startup project or
        /// no match. A non-VC++ match throws ArgumentNullException with the project name.
        /// </summary>
        private DebugParams? resolveParams()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            IVsSolutionBuildManager buildManager = ServiceProvider.GetService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager ?? throw new ArgumentNullException(nameof(package));

            if (buildManager.get_StartupProject(out IVsHierarchy startupProjHier) != VSConstants.S_OK)
            {
                return null;
            }

            IVsSolution sln = ServiceProvider.GetService(typeof(SVsSolution)) as IVsSolution ?? throw new ArgumentNullException(nameof(package));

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
        /// Expands the active configuration's debugger settings with Evaluate, like the attach
        /// command. Here, though, monitorPath names a collector folder rather than a monitor
        /// executable.
        /// </summary>
        private DebugParams processVCProject(EnvDTE.Project dteProj, VCProject vcProj)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            VCConfiguration pActCfg = vcProj.ActiveConfiguration; // solution configuration such as "Debug|Win32"
            var dbgSettings = pActCfg.DebugSettings as VCDebugSettings;
            var dp = new DebugParams();

            dp.appPath = pActCfg.Evaluate(dbgSettings.Command);
            dp.appArgs = pActCfg.Evaluate(dbgSettings.CommandArguments);
            dp.appWorkDir = pActCfg.Evaluate(dbgSettings.WorkingDirectory);
            dp.appEnv = pActCfg.Evaluate(dbgSettings.Environment);

            IVsShell shell = ServiceProvider.GetService(typeof(SVsShell)) as IVsShell ?? throw new ArgumentNullException(nameof(package));

            object appDataDir, projDir, startupDir, dir;
            shell.GetProperty((int)__VSSPROPID.VSSPROPID_AppDataDir, out appDataDir);
            shell.GetProperty((int)__VSSPROPID.VSSPROPID_VisualStudioProjDir, out projDir);
            shell.GetProperty((int)__VSSPROPID.VSSPROPID_StartupDir, out startupDir);
            // If the install directory cannot be read, monitorPath and monitorArgs keep their
            // default null.
            if (ErrorHandler.Succeeded(shell.GetProperty((int)__VSSPROPID.VSSPROPID_InstallDirectory, out dir)))
            {
                DirectoryInfo di = new DirectoryInfo(dir as string);
                // Goes two directory levels up from the install directory. For example, <root>\A\B
                // yields <root>.
                var installRoot = di.Parent.Parent;
                // The result ends with a backslash: <root>\Team Tools\DiagnosticsHub\Collector\.
                dp.monitorPath = String.Format("{0}\\Team Tools\\DiagnosticsHub\\Collector\\", installRoot.FullName);
                // On this path monitorArgs is an empty string rather than null.
                dp.monitorArgs = "";
            }

            return dp;
        }
    }
}
