/*
 * Runs the VsHost program under mono once per call and checks what it prints. Run writes a
 * settings file that Program.Main reads, using the $(Name) references that Program.Expand
 * resolves, plus a VM list and a shell script as the project's program. It then types commands
 * separated by ";" into the host's input loop and closes the input so the loop ends. Menu and
 * HostLines cut the printed text down to the item lines that ShowMenus writes. Dispose deletes the
 * per-test folder that Run fills.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace VMDebugHelperVSIX2017.Tests
{
    /// <summary>
    /// Each test starts the Visual Studio stand-in as a process of its own (the extension's state
    /// is static), on settings, a VM list and an install tree written into a temporary folder,
    /// types its commands and reads what comes back.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Each line is a name, a state number and an address; as the menu tests show, Dev Box (1)
        /// comes out enabled and Old Box (0) disabled.
        /// </summary>
        private const string TwoVms = "Dev Box 1 127.0.0.1\nOld Box 0 127.0.0.1\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "vmdebughelper-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Writes the startup project's settings (extra lines override the defaults), the VM list,
        /// the project's program and, unless left out, the sample's collector; starts the host,
        /// types the commands, closes the input and returns all that the host printed.
        /// </summary>
        private string Run(string commands, string extraSettings = "", string vms = TwoVms, bool collector = true, string hostFolder = null, [CallerFilePath] string source = "")
        {
            Directory.CreateDirectory(Path.Combine(folder, "project"));
            // extraSettings comes last, and Main keeps the last value for each name, so a line
            // such as "Solution=" overrides the default here.
            File.WriteAllText(Path.Combine(folder, "settings.txt"), "Version=17.0\nSolution=$(SettingsDir)Test.sln\nProject=Test\n" +
                "ProjectDir=$(SettingsDir)project\\\nInstallDirectory=$(SettingsDir)vs/Common7/IDE\nPlatform=Win32\n" +
                "Command=$(SettingsDir)project/app.sh\nCommandArguments=one \"two words\"\nWorkingDirectory=$(ProjectDir)\n" +
                "Environment=APP_NAME=$(Project)\n" + extraSettings);
            File.WriteAllText(Path.Combine(folder, "vms.txt"), vms);
            // The script echoes its arguments and APP_NAME, so the output shows which arguments
            // and environment reached it.
            File.WriteAllText(Path.Combine(folder, "project/app.sh"), "#!/bin/sh\necho \"app ran: $* (APP_NAME=$APP_NAME)\"\n");
            // Without the execute bit, the script could not be started by the profiling tests.
            Process.Start("chmod", "+x \"" + Path.Combine(folder, "project/app.sh") + "\"").WaitForExit();
            if (collector)
            {
                string collectorFolder = Path.Combine(folder, "vs/Team Tools/DiagnosticsHub/Collector");
                Directory.CreateDirectory(collectorFolder);
                // CallerFilePath fills in this source file's path at compile time, so the sample
                // collector is found relative to the source tree rather than the build output.
                File.Copy(Path.Combine(Path.GetDirectoryName(source), "../stubs/sample/vs/Team Tools/DiagnosticsHub/Collector/VSDiagnostics.exe"),
                    Path.Combine(collectorFolder, "VSDiagnostics.exe"), true);
            }

            // The settings path becomes args[0] in Main; hostFolder lets a test run a modified
            // copy of the host.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(hostFolder ?? AppDomain.CurrentDomain.BaseDirectory, "VsHost.exe") + "\" \"" + Path.Combine(folder, "settings.txt") + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Hands the VM list's path to the host process through its environment.
            start.EnvironmentVariables["VMDEBUGHELPER_VMS"] = Path.Combine(folder, "vms.txt");
            var host = Process.Start(start);
            // Each ";" becomes a line, and the last "\n" ends the last command.
            host.StandardInput.Write(commands.Replace(";", "\n") + "\n");
            // Closing input makes Console.ReadLine return null, so the host exits without a
            // "quit".
            host.StandardInput.Close();
            // Reading to the end before waiting keeps a full output pipe from stalling the host;
            // the output then serves as the failure message.
            string output = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000), output);
            return output;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Drops the lines of the collector and of the app that it starts: they share the host's
        /// output and come when they come, even inside a menu.
        /// </summary>
        private static string HostLines(string output)
        {
            // Multiline lets ^ match at every line start, and the pattern removes each matching
            // line along with its newline.
            return Regex.Replace(output, "^(app ran|collector):.*\n", "", RegexOptions.Multiline);
        }

        private static string Menu(string output, string title, int index = 0)
        {
            // Takes the title line and the run of two-space item lines after it; index 1 selects
            // the second printing, e.g. from a second "menus" command.
            return Regex.Matches(HostLines(output), title + "\n((  .*\n)*)")[index].Groups[1].Value;
        }

        [Fact]
        public void LoadCreatesThePaneRegistersTenSlotsEachAndPicksTheHelperByVersion()
        {
            // A host whose extension has only the 64-bit helper beside it.
            string hostFolder = Path.Combine(folder, "host");
            // Run has not yet created the folder, and cp needs it to exist.
            Directory.CreateDirectory(folder);
            // -s fills hostFolder with symbolic links to the build output's files.
            Process.Start("cp", "-rs \"" + AppDomain.CurrentDomain.BaseDirectory + "\" \"" + hostFolder + "\"").WaitForExit();
            File.Delete(Path.Combine(hostFolder, "VMDebugHelperVSIX2017.dll"));
            // Swaps the link for a real copy, so the extension assembly's file lies in hostFolder
            // itself.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMDebugHelperVSIX2017.dll"), Path.Combine(hostFolder, "VMDebugHelperVSIX2017.dll"));
            File.Delete(Path.Combine(hostFolder, "dll/VMDebugHelper.dll"));

            // Eleven VMs, VM0 to VM10, all with state 1; the menus below list only the first ten.
            var vms = string.Concat(Enumerable.Range(0, 11).Select(i => "VM" + i + " 1 127.0.0.1\n"));
            string output = Run("menus", vms: vms, hostFolder: hostFolder);
            // The ^ anchor requires the pane to be created and activated before the load message,
            // with the Debug in VM menu printed right after.
            Assert.Matches("^VS: output pane '[^']*' created\nVS: output pane '[^']*' activated\n[^\n]*VMDebugHelper package successfully loaded\nDebug in VM\n", output);
            // IDs run from 0x1124 to 0x112D, one per VM in list order.
            Assert.Equal(string.Concat(Enumerable.Range(0, 10).Select(i => string.Format("  0x{0:X} VM{1} (enabled)\n", 0x1124 + i, i))), Menu(output, "Debug in VM"));
            Assert.Equal(string.Concat(Enumerable.Range(0, 10).Select(i => string.Format("  0x{0:X} VM{1} (enabled)\n", 0x1144 + i, i))), Menu(output, "Profile in VM"));

            // With only version 17.0.1 changed, the load asks for the helper that was deleted.
            output = Run("", "Version=17.0.1\n", hostFolder: hostFolder);
            Assert.Contains("System.DllNotFoundException: dll/VMDebugHelper.dll", output);
        }

        [Fact]
        public void DebugMenuListsEachVmEnabledByItsState()
        {
            string output = Run("menus");

            Assert.Equal("  0x1124 Dev Box (enabled)\n  0x1125 Old Box (disabled)\n", Menu(output, "Debug in VM"));
        }

        [Fact]
        public void DebugClickLaunchesTheDebuggerInTheVm()
        {
            string output = Run("click 0x1124");

            Assert.Contains("Executing '" + folder + "/project/app.sh' at '127.0.0.1'\n", output);
            // The arguments keep their quotes as written, and $(Project) in Environment comes out
            // as Test.
            Assert.Contains("VS: debugger launch: exe '" + folder + "/project/app.sh', arguments 'one \"two words\"', folder '" + folder + "/project/', " +
                "environment 'APP_NAME=Test', remote machine '127.0.0.1', engine 3b476d35-a401-11d2-aad4-00c04f990171, flags 160\n" +
                "Debugger launched with result 0x0\n", output);
            Assert.DoesNotContain("Warning!", output);
        }

        [Fact]
        public void ProfileMenuListsEachVmThenStopProfilingWhileASessionIsActive()
        {
            string output = Run("menus;click 0x1144;menus");

            Assert.Equal("  0x1144 Dev Box (enabled)\n  0x1145 Old Box (disabled)\n", Menu(output, "Profile in VM"));
            // After a click, the profile menu holds just the one Stop Profiling item, under the
            // first slot's ID.
            Assert.Equal("  0x1144 Stop Profiling (enabled)\n", Menu(output, "Profile in VM", 1));
        }

        [Fact]
        public void ProfileClickStartsTheCollectorInTheVm()
        {
            string output = Run("click 0x1144");

            Assert.Contains("Preparing '" + folder + "/project/app.sh' at '127.0.0.1'\n", output);
            // The paths are escaped because they go into a regex; the expected launchArgs are one
            // \"two words\", with the inner quotes backslash-escaped. HostLines is used so that
            // interleaved collector lines don't split the two expected lines.
            Assert.Matches("Process '" + Regex.Escape(folder + "/vs/Team Tools/DiagnosticsHub/Collector/VSDiagnostics.exe") + "' with args 'start 100 /launch:\"" +
                Regex.Escape(folder + "/project/app.sh") + "\" /launchArgs:\"one \\\\\"two words\\\\\"\" /loadAgent:4EA90761-2248-496C-B854-3C0399A591A4;DiagnosticsHub.CpuAgent.dll' started with process id '[1-9][0-9]*'\n" +
                "Select 'Stop Profiling' in the menu to analyze data.\n", HostLines(output));
            Assert.Contains("app ran: one two words (APP_NAME=Test)", output);
        }

        [Fact]
        public void SecondProfileClickStopsTheSessionAndOpensTheDiagnosticFile()
        {
            string output = Run("click 0x1144;click 0x1144;menus");

            Assert.Contains("with args 'stop 100 /output:\"" + folder + "/project/\\diagsession\"' started with process id", output);
            // The path mixes "/" and "\"; OpenFile in the host turns "\" into "/" before it checks
            // that the file exists.
            Assert.Contains("VS: opened " + folder + "/project\\diagsession.diagsession\n", output);
            Assert.True(File.Exists(folder + "/project/diagsession.diagsession"));
            // Once the session is stopped, the menu lists the VMs again.
            Assert.Equal("  0x1144 Dev Box (enabled)\n  0x1145 Old Box (disabled)\n", Menu(output, "Profile in VM"));

            // A working folder with no trailing separator yields the same opened path as the
            // default one, which ends in "\".
            output = Run("click 0x1144;click 0x1144", "WorkingDirectory=$(SettingsDir)project\n");
            Assert.Contains("VS: opened " + folder + "/project\\diagsession.diagsession\n", output);
        }

        [Fact]
        public void MenusShowOneDisabledNoticeWithoutSolutionOrVms()
        {
            // An empty Solution makes GetSolutionInfo return null, and each menu then shows a
            // single disabled notice.
            string output = Run("menus", "Solution=\n");
            Assert.Equal("  0x1124 No Active Project (disabled)\n", Menu(output, "Debug in VM"));
            Assert.Equal("  0x1144 No Active Project (disabled)\n", Menu(output, "Profile in VM"));

            // With an empty VM list, each menu shows a notice in place of VM items.
            output = Run("menus", vms: "");
            Assert.Equal("  0x1124 No Running VMs (disabled)\n", Menu(output, "Debug in VM"));
            Assert.Equal("  0x1144 No Running VMs (disabled)\n", Menu(output, "Profile in VM"));
        }

        [Fact]
        public void ClicksReportAStoppedVmAMissingCollectorAndAMissingExecutable()
        {
            // Without the collector, the process id is reported as 0, and the menu stays on the VM
            // list instead of Stop Profiling.
            string output = Run("click 0x1144;menus", collector: false);
            Assert.Contains("started with process id '0'\nFailed to run remote profiler.\n", output);
            Assert.Equal("  0x1144 Dev Box (enabled)\n  0x1145 Old Box (disabled)\n", Menu(output, "Profile in VM"));

            // Old Box's state 0 makes both the debug click and the profile click fail, so the
            // debugger is never launched.
            output = Run("click 0x1125;click 0x1145");
            Assert.Equal(2, Regex.Matches(output, "Failed to prepare VM 1\n").Count);
            Assert.DoesNotContain("VS: debugger launch", output);

            // A missing executable only draws a warning; preparation and launch still go ahead.
            output = Run("click 0x1124", "Command=$(SettingsDir)project/missing.exe\n");
            Assert.Contains("Warning! Executable '" + folder + "/project/missing.exe' not found\nPreparing VM to debug", output);
            Assert.Contains("Debugger launched with result 0x0\n", output);
        }
    }
}
