// Stand-in for Visual Studio. It loads the extension's package as VS does, on its main thread,
// serves the services the extension asks for from a settings file, shows the menus laid out in
// VSCommandTable.vsct and runs the commands typed on standard input. It debugs and profiles
// nothing: the debugger prints the launch it is handed.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VMDebugHelperVSIX2017.Host
{
    /// <summary>
    /// An object of the interface T whose members are answered by handlers named after them
    /// (properties as get_Name); out parameters are set through the argument array.
    /// </summary>
    public class Stub : DispatchProxy
    {
        private Dictionary<string, Func<object[], object>> members;

        public static T Make<T>(params (string name, Func<object[], object> handler)[] members)
        {
            T stub = Create<T, Stub>();
            (stub as Stub).members = members.ToDictionary(m => m.name, m => m.handler);
            return stub;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (members.TryGetValue(method.Name, out var handler))
            {
                return handler(args);
            }
            throw new NotImplementedException(method.DeclaringType.Name + "." + method.Name);
        }
    }

    /// <summary>
    /// The task scheduler service: ThreadHelper reads its JoinableTaskContext through the second interface.
    /// </summary>
    public interface ITaskSchedulerService : IVsTaskSchedulerService, IVsTaskSchedulerService2
    {
    }

    /// <summary>
    /// The async service provider that VS hands to an AsyncPackage.
    /// </summary>
    public interface IAsyncProvider : IAsyncServiceProvider2, Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider
    {
    }

    public static class Program
    {
        /// <summary>
        /// The settings file's Name=Value lines; $(Name) in a value stands for another setting, and
        /// $(SettingsDir) for the settings file's folder.
        /// </summary>
        private static readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        private static string Setting(string name)
        {
            return settings.TryGetValue(name, out var value) ? value : "";
        }

        private static string Expand(string text)
        {
            return Regex.Replace(text ?? "", @"\$\((\w+)\)", m => Expand(Setting(m.Groups[1].Value)));
        }

        public static void Main(string[] args)
        {
            settings["SettingsDir"] = Path.GetDirectoryName(Path.GetFullPath(args[0])) + "/";
            foreach (var line in File.ReadAllLines(args[0]).Where(l => l.Contains("=") && !l.StartsWith("#")))
            {
                settings[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }

            var services = Services();
            // VS makes the one JoinableTaskContext on its main thread; ThreadHelper then reads it.
#pragma warning disable VSSDK005
            var context = new JoinableTaskContext();
#pragma warning restore VSSDK005
            services[typeof(SVsTaskSchedulerService).GUID] = Stub.Make<ITaskSchedulerService>(("GetAsyncTaskContext", a => context));
            var site = Stub.Make<Microsoft.VisualStudio.OLE.Interop.IServiceProvider>(("QueryService", a =>
            {
                a[2] = services.TryGetValue((Guid)a[0], out var s) ? Marshal.GetIUnknownForObject(s) : IntPtr.Zero;
                return a[2].Equals(IntPtr.Zero) ? VSConstants.E_NOINTERFACE : VSConstants.S_OK;
            }));

            // Handing out the site makes this thread the UI thread. VS then creates the package,
            // sites it, hands in its async service provider and starts InitializeAsync.
            ServiceProvider.CreateFromSetSite(site);
            var package = new VMDebugHelperPackageAsync();
            ErrorHandler.ThrowOnFailure((package as IVsPackage).SetSite(site));
            typeof(AsyncPackage).GetField("asyncProvider", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(package,
                Stub.Make<IAsyncProvider>(("GetServiceAsync", a => Task.FromResult(services.TryGetValue(((Type)a[0]).GUID, out var s) ? s : null))));
            context.Factory.Run(() => (Task)typeof(AsyncPackage).GetMethod("InitializeAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(package, new object[] { CancellationToken.None, null }));

            var commands = (package as IServiceProvider).GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            string command;
            while ((command = Console.ReadLine()) != null && command != "quit")
            {
                if (command == "menus")
                {
                    ShowMenus(commands);
                }
                else if (command.StartsWith("click "))
                {
                    try
                    {
                        int id = Convert.ToInt32(command.Substring(6), 16);
                        Command(commands, Table.Descendants(ns + "Button").First(b => ids[(string)b.Attribute("id")] == id)).Invoke();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("VS: exception: " + e);
                    }
                }
                else
                {
                    Console.WriteLine("VS: commands are menus, click <command id>, quit");
                }
            }
        }

        /// <summary>
        /// The command table, as VS reads it from the compiled resource.
        /// </summary>
        private static readonly XDocument Table = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VSCommandTable.vsct"));
        private static readonly XNamespace ns = Table.Root.Name.Namespace;
        private static readonly Dictionary<string, int> ids = Table.Descendants(ns + "IDSymbol").ToDictionary(s => (string)s.Attribute("name"), s => Convert.ToInt32((string)s.Attribute("value"), 16));

        /// <summary>
        /// The package's command for a button of the command table.
        /// </summary>
        private static OleMenuCommand Command(OleMenuCommandService commands, XElement button)
        {
            var guid = Table.Descendants(ns + "GuidSymbol").First(s => (string)s.Attribute("name") == (string)button.Attribute("guid"));
            return commands.FindCommand(new CommandID(new Guid((string)guid.Attribute("value")), ids[(string)button.Attribute("id")])) as OleMenuCommand;
        }

        /// <summary>
        /// Prints each menu of the command table and its visible items, after reading each item's
        /// status as VS does before it shows a menu.
        /// </summary>
        private static void ShowMenus(OleMenuCommandService commands)
        {
            Func<XElement, string> parent = e => (string)e.Element(ns + "Parent").Attribute("id");

            foreach (var menu in Table.Descendants(ns + "Menu"))
            {
                Console.WriteLine(menu.Descendants(ns + "ButtonText").First().Value);
                var groups = Table.Descendants(ns + "Group").Where(g => parent(g) == (string)menu.Attribute("id")).Select(g => (string)g.Attribute("id")).ToList();
                foreach (var button in Table.Descendants(ns + "Button").Where(b => groups.Contains(parent(b))))
                {
                    var item = Command(commands, button);
                    var status = item.OleStatus;
                    if (item.Visible)
                    {
                        Console.WriteLine("  0x{0:X} {1} ({2})", item.CommandID.ID, item.Text ?? button.Descendants(ns + "ButtonText").First().Value, item.Enabled ? "enabled" : "disabled");
                    }
                }
            }
        }

        /// <summary>
        /// The services that the extension asks VS for, by service GUID.
        /// </summary>
        private static Dictionary<Guid, object> Services()
        {
            var panes = new Dictionary<Guid, IVsOutputWindowPane>();
            var hierarchy = Stub.Make<IVsHierarchy>();
            var configuration = Stub.Make<VCConfiguration>(
                ("get_Platform", a => Stub.Make<VCPlatform>(("get_Name", b => Setting("Platform")))),
                ("get_DebugSettings", a => Stub.Make<VCDebugSettings>(
                    ("get_Command", b => Setting("Command")),
                    ("get_CommandArguments", b => Setting("CommandArguments")),
                    ("get_WorkingDirectory", b => Setting("WorkingDirectory")),
                    ("get_Environment", b => Setting("Environment")))),
                ("Evaluate", a => Expand((string)a[0])));
            var project = Stub.Make<EnvDTE.Project>(
                ("get_UniqueName", a => Setting("Project")),
                ("get_Name", a => Setting("Project")),
                ("get_Object", a => Stub.Make<VCProject>(("get_ActiveConfiguration", b => configuration))));
            var solution = Stub.Make<EnvDTE.Solution>(("get_Projects", a => Stub.Make<EnvDTE.Projects>(("GetEnumerator", b => new[] { project }.GetEnumerator()))));
            // As on Windows, '\\' and '/' both separate folders.
            var itemOperations = Stub.Make<EnvDTE.ItemOperations>(("OpenFile", a =>
            {
                if (!File.Exists(((string)a[0]).Replace('\\', '/')))
                {
                    throw new FileNotFoundException("Cannot open " + a[0]);
                }
                Console.WriteLine("VS: opened {0}", a[0]);
                return null;
            }));

            return new Dictionary<Guid, object>
            {
                [typeof(SVsActivityLog).GUID] = Stub.Make<IVsActivityLog>(("LogEntry", a => VSConstants.S_OK)),
                [typeof(SVsOutputWindow).GUID] = Stub.Make<IVsOutputWindow>(
                    ("CreatePane", a =>
                    {
                        Console.WriteLine("VS: output pane '{0}' created", a[1]);
                        panes[(Guid)a[0]] = Stub.Make<IVsOutputWindowPane>(
                            ("OutputString", b => { Console.Write(b[0]); return VSConstants.S_OK; }),
                            ("Activate", b => { Console.WriteLine("VS: output pane '{0}' activated", a[1]); return VSConstants.S_OK; }));
                        return VSConstants.S_OK;
                    }),
                    ("GetPane", a =>
                    {
                        a[1] = panes.TryGetValue((Guid)a[0], out var pane) ? pane : null;
                        return pane != null ? VSConstants.S_OK : VSConstants.E_FAIL;
                    })),
                [typeof(EnvDTE.DTE).GUID] = Stub.Make<EnvDTE.DTE>(
                    ("get_Version", a => Setting("Version")),
                    ("get_Solution", a => solution),
                    ("get_ItemOperations", a => itemOperations)),
                [typeof(SVsSolution).GUID] = Stub.Make<IVsSolution>(
                    ("GetSolutionInfo", a =>
                    {
                        string file = Expand(Setting("Solution"));
                        a[0] = file == "" ? null : Path.GetDirectoryName(file);
                        a[1] = file == "" ? null : file;
                        a[2] = null;
                        return VSConstants.S_OK;
                    }),
                    ("GetProjectOfUniqueName", a =>
                    {
                        a[1] = (string)a[0] == Setting("Project") ? hierarchy : null;
                        return a[1] != null ? VSConstants.S_OK : VSConstants.E_FAIL;
                    })),
                [typeof(SVsSolutionBuildManager).GUID] = Stub.Make<IVsSolutionBuildManager>(("get_StartupProject", a =>
                {
                    a[0] = hierarchy;
                    return VSConstants.S_OK;
                })),
                [typeof(SVsShell).GUID] = Stub.Make<IVsShell>(("GetProperty", a =>
                {
                    bool known = (int)a[0] == (int)__VSSPROPID.VSSPROPID_InstallDirectory;
                    a[1] = known ? Expand(Setting("InstallDirectory")) : null;
                    return known ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
                })),
                [typeof(SVsShellDebugger).GUID] = Stub.Make<IVsDebugger2>(("LaunchDebugTargets2", a =>
                {
                    // Mono's PtrToStructure can't read the BSTR fields, so each is read at its offset.
                    var info = (IntPtr)a[1];
                    Func<string, IntPtr> field = name => info + (int)Marshal.OffsetOf<VsDebugTargetInfo2>(name);
                    Func<string, string> text = name => Marshal.ReadIntPtr(field(name)) == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(field(name)));
                    Console.WriteLine("VS: debugger launch: exe '{0}', arguments '{1}', folder '{2}', environment '{3}', remote machine '{4}', engine {5}, flags {6}",
                        text("bstrExe"), text("bstrArg"), text("bstrCurDir"), text("bstrEnv"), text("bstrRemoteMachine"),
                        Marshal.PtrToStructure<Guid>(field("guidLaunchDebugEngine")), Marshal.ReadInt32(field("LaunchFlags")));
                    return VSConstants.S_OK;
                })),
            };
        }
    }
}
