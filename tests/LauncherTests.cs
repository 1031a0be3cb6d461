/*
 * Drives the built launcher end to end through its console. A fresh copy of the site is laid in a
 * temporary folder, background processes are started for each test, and the `_standIns` PIDs that
 * the script prints are kept. `Launcher` types menu choices into a mono-hosted run and collects
 * its output and stderr. `ToolLog` polls for the file that a started tool writes. `Dispose` kills
 * whatever the test left running and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Each launcher closes every process named Zallavik or Launcher on the machine, so the tests
// must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAT_Tools.Tests
{
    /// <summary>
    /// Runs the built SAT_Tools.exe under mono as stubs/start.sh does: in a fresh copy of
    /// stubs/site laid by stubs/site.sh, with the simulator and updater stand-ins running,
    /// stubs/ on PATH and MONO_IOMAP=all.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        const string PressAnyKey = "Pulsa cualquier tecla para continuar...";
        static readonly string _bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Path.GetFullPath collapses the four ".." steps up from the build output folder to the
        /// folder that holds stubs.
        /// </summary>
        static readonly string _stubs = Path.GetFullPath(Path.Combine(_bin, "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// The GUID gives each test its own folder, because xUnit builds a new instance per test.
        /// </summary>
        readonly string _site = Path.Combine(Path.GetTempPath(), "sat-tools-" + Guid.NewGuid());
        /// <summary>
        /// PIDs printed by site.sh, one per line. Tests check whether these are still alive to see
        /// what the launcher closed.
        /// </summary>
        readonly int[] _standIns;
        readonly StringBuilder _errors = new StringBuilder();
        /// <summary>
        /// Set only by Launcher, so it is read only after a Launcher call.
        /// </summary>
        int _exitCode;

        public LauncherTests()
        {
            // The script runs to completion here, before any test body, so the site and processes
            // exist when a test starts.
            var lay = Process.Start(new ProcessStartInfo("bash", $"\"{_stubs}/site.sh\" \"{_site}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the
            // script. Blank lines, such as the one after the final newline, are dropped. A
            // non-numeric line makes int.Parse throw and fails the test setup.
            _standIns = lay.StandardOutput.ReadToEnd().Split('\n').Where(l => l != "").Select(int.Parse).ToArray();
            lay.WaitForExit();
        }

        public void Dispose()
        {
            // Running skips PIDs that have already exited, since GetProcessById throws for those.
            foreach (var pid in _standIns.Where(Running))
            {
                Process.GetProcessById(pid).Kill();
            }
            // The recursive delete removes the whole copy, including files the tests deleted or
            // the launcher copied.
            Directory.Delete(_site, true);
        }

        static bool Running(int pid)
        {
            // GetProcessById throws ArgumentException when no process has that PID, which counts
            // as not running.
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }

        string Site(string relativePath) => Path.Combine(_site, relativePath);

        /// <summary>Types the lines into the launcher and returns its output up to the prompt for a key.</summary>
        string Launcher(params string[] lines)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(_bin, "SAT_Tools.exe")}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = _site,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Putting stubs first lets its scripts shadow same-named programs the launcher calls.
            // MONO_IOMAP=all matches the run set up by start.sh.
            info.EnvironmentVariables["PATH"] = _stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var launcher = Process.Start(info))
            {
                // Stderr is drained asynchronously so it cannot block the process while stdout is
                // read. Across calls in one test the lines pile up in _errors.
                launcher.ErrorDataReceived += (sender, e) => _errors.AppendLine(e.Data);
                launcher.BeginErrorReadLine();
                foreach (var line in lines)
                {
                    launcher.StandardInput.WriteLine(line);
                }
                // Closing stdin ends the input after the typed lines, so a launcher that asks for
                // more reads end of input.
                launcher.StandardInput.Close();
                var output = new StringBuilder();
                string read;
                while ((read = launcher.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(read);
                    // The comparison is against the whole line. Once the prompt appears, the run
                    // is over and the launcher is killed instead of being sent a key.
                    if (read == PressAnyKey)
                    {
                        launcher.Kill();
                        // Programs it started without waiting, such as Notepad, may still be writing to its output.
                        launcher.StandardOutput.ReadToEnd();
                        break;
                    }
                }
                // When no prompt appears, the loop ends only at end of output, and the exit code
                // is read here after the process ends.
                launcher.WaitForExit();
                _exitCode = launcher.ExitCode;
                return output.ToString();
            }
        }

        /// <summary>The line a stand-in tool logs in its folder once started in the background.</summary>
        string ToolLog(string folder)
        {
            string log = Site("SAT_TOOLS/" + folder + "/tool.log");
            // This polls every 100 ms, up to 50 times, so it waits at most about 5 s for the log
            // to appear.
            for (int i = 0; i < 50 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }
            // The extra pause gives the tool time to finish writing after the file is created. A
            // log that never appears yields "", so the following assertions fail.
            Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void InvalidInputRedrawsTheMenuUntilAValidOption()
        {
            string output = Launcher("abc", "", "11", "7");

            // Three rejected inputs ("abc", empty, "11") and the accepted "7" draw the menu prompt
            // four times.
            Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("Indique la opción")));
            Assert.EndsWith(PressAnyKey + Environment.NewLine, output);
        }

        [Fact]
        public void BabelTestToolClosesTheSimulatorCopiesItsFilesAndStartsTheTool()
        {
            string output = Launcher("1");

            // Both messages must be on consecutive lines, with the updater closed before the
            // simulator.
            Assert.Contains("Actualizador cerrado" + Environment.NewLine + "Simulador cerrado", output);
            // No PID from site.sh may still be running.
            Assert.DoesNotContain(_standIns, Running);
            foreach (var file in new[] { "JALTALORBabelConfigDefault.ini", "JALTALORBabelConfig.ini", "JALTALORBabelConfigLocal.ini" })
            {
                Assert.Contains(file + " copiado correctamente desde el simulador", output);
                // Each copy must match its source in Application byte for byte as text.
                Assert.Equal(File.ReadAllText(Site("Application/" + file)), File.ReadAllText(Site("SAT_TOOLS/SMKBABEL_TOOLKIT/" + file)));
            }
            string log = ToolLog("SMKBABEL_TOOLKIT");
            Assert.StartsWith("SMKBABEL_TESTPROGRAM.exe iniciado en ", log);
            // The listing names all three .ini files, so the copies must be in place before the
            // tool starts.
            Assert.EndsWith("SAT_TOOLS/SMKBABEL_TOOLKIT: JALTALORBabelConfig.ini JALTALORBabelConfigDefault.ini JALTALORBabelConfigLocal.ini\n", log);
        }

        [Fact]
        public void MotionPlatformTestToolCopiesTheFilesThatExistAndStartsTheTool()
        {
            string output = Launcher("4");

            Assert.Contains("JALTALOR3DOFConfigDefault.ini copiado correctamente", output);
            Assert.Contains("JALTALOR3DOFConfig.ini copiado correctamente", output);
            // The Local file is absent for this tool, so it is neither reported nor created.
            Assert.DoesNotContain("JALTALOR3DOFConfigLocal.ini", output);
            Assert.False(File.Exists(Site("SAT_TOOLS/JALTALOR3DOF_TOOLKIT/JALTALOR3DOFConfigLocal.ini")));
            string log = ToolLog("JALTALOR3DOF_TOOLKIT");
            Assert.StartsWith("JALTALOR3DOF_TESTPROGRAM.exe iniciado en ", log);
            Assert.EndsWith("SAT_TOOLS/JALTALOR3DOF_TOOLKIT: JALTALOR3DOFConfig.ini JALTALOR3DOFConfigDefault.ini\n", log);
        }

        [Fact]
        public void UdpCalibratorStartsWithoutClosingOrCopyingAnything()
        {
            // A command prompt of the technician's own, which the launcher must leave open.
            var console = Process.Start(new ProcessStartInfo("bash", "-c 'cp \"$(command -v sleep)\" cmd && exec ./cmd infinity'") { WorkingDirectory = _site, UseShellExecute = false });
            string output = Launcher("7");

            // The "cmd" process, a renamed sleep started before the launcher, must survive the
            // launcher's run.
            Assert.False(console.HasExited);
            console.Kill();
            Assert.DoesNotContain("Error", output);
            Assert.StartsWith("SMKBABEL_UDPCALIBRATOR.exe iniciado en ", ToolLog("SMKBABEL_UDPCALIBRATOR"));
            Assert.All(_standIns, pid => Assert.True(Running(pid)));
            Assert.DoesNotContain("cerrado", output);
            // No .ini file may have been copied into this tool's folder.
            Assert.Empty(Directory.GetFiles(Site("SAT_TOOLS/SMKBABEL_UDPCALIBRATOR"), "*.ini"));
        }

        [Fact]
        public void ExternalDependenciesRunInTurnAndAFileThatCannotOpenIsLogged()
        {
            string output = Launcher("8");

            // The paths mix backslash and slash exactly as the launcher prints them.
            int driversStarted = output.IndexOf("Ejecutando: .\\SAT_TOOLS\\external_resources/drivers_setup.exe");
            int runtimeStarted = output.IndexOf("Ejecutando: .\\SAT_TOOLS\\external_resources/runtime_setup.exe");
            int driversDone = output.IndexOf("Controladores USB instalados");
            int runtimeDone = output.IndexOf("Runtime de los testers instalado");
            Assert.True(driversStarted >= 0 && runtimeStarted >= 0, output);
            // Either order is allowed, but the first install must finish before the second starts.
            // For example, with drivers at 100 and runtime at 300, the drivers message must fall
            // in 0 to 299.
            Assert.True(driversStarted < runtimeStarted ? driversDone >= 0 && driversDone < runtimeStarted : runtimeDone >= 0 && runtimeDone < driversStarted, output);
            // The failure to open the file is logged, and the run still reaches the prompt.
            Assert.Contains("Error al abrir .\\SAT_TOOLS\\external_resources/LEEME.txt -> ", output);
            Assert.EndsWith(PressAnyKey + Environment.NewLine, output);
        }

        [Fact]
        public void EditingTheIniFilesOpensEachOneThatExists()
        {
            string output = Launcher("10");

            Assert.Contains("Abierto archivo: JALTALOR3DOFConfigDefault.ini", output);
            Assert.Contains("Abierto archivo: JALTALOR3DOFConfig.ini", output);
            Assert.DoesNotContain("JALTALOR3DOFConfigLocal.ini", output);
            Assert.DoesNotContain("Error", output);
        }

        [Fact]
        public void AMissingToolFolderLogsTheCopyErrorsAndTheLauncherGoesOn()
        {
            // With the tool folder gone, each of the three copies has nowhere to go.
            Directory.Delete(Site("SAT_TOOLS/SMKBABEL_MOTOTESTER"), true);

            string output = Launcher("3");

            // The prefix matches all three file names (Config, ConfigDefault and ConfigLocal), so
            // it counts one error per file.
            Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("Error al copiar el archivo JALTALORBabelConfig")));
            Assert.DoesNotContain("copiado correctamente", output);
            Assert.EndsWith(PressAnyKey + Environment.NewLine, output);
        }

        [Fact]
        public void MissingExternalResourcesEndsTheLauncherWithItsException()
        {
            Directory.Delete(Site("SAT_TOOLS/external_resources"), true);

            string output = Launcher("8");

            // No prompt is printed, so Launcher returns at end of output after an uncaught
            // exception, with its type written to stderr.
            Assert.DoesNotContain(PressAnyKey, output);
            Assert.NotEqual(0, _exitCode);
            Assert.Contains("DirectoryNotFoundException", _errors.ToString());
        }
    }
}
