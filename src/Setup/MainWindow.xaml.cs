/*
 * Drives the installer from one button. The click reads the target folder, disables the button and
 * runs Install on a worker thread. Install then reads its configuration, runs the preinstall
 * commands, stops managed processes, cleans up, records the version for uninstall and registers
 * the file association, in that order. Log marshals each status line to the UI thread, so steps
 * may call it from any thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using JalviRo;
using SetupUtilities;

namespace Setup
{
    /// <summary>
    /// The installer's window: Install runs every step for the chosen folder, and the status label
    /// shows what the steps write; an error stops the install.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read from the installer's own folder, not from the target folder.
        /// </summary>
        private const string ConfigurationFile = "PackageSetupConfiguration.json";

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            var targetFolder = installFolder.GetInstallationFolder();
            var packageFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Disabled while running so a second click cannot start an overlapping install;
            // finally re-enables it whatever the outcome.
            btnInstall.IsEnabled = false;
            status.lblText.Content = string.Empty;
            try
            {
                // Running on the thread pool keeps the window responsive, and await rethrows any
                // step's exception here.
                await Task.Run(() => Install(packageFolder, targetFolder));
                Log("Installation finished.");
            }
            catch (Exception exception)
            {
                // Only the message is shown, and steps that already ran stay as they are.
                Log("Installation failed: " + exception.Message);
            }
            finally
            {
                btnInstall.IsEnabled = true;
            }
        }

        private void Install(string packageFolder, string targetFolder)
        {
            var serializer = new JsonSerializer(new FileReader());
            var configuration = serializer.DeserializeFromFile<PackageSetupConfiguration>(
                Path.Combine(packageFolder, ConfigurationFile));
            // A missing Preinstaller list runs no commands, and missing Params give empty
            // arguments. Parameters are joined with single spaces exactly as given.
            foreach (var step in configuration.Preinstaller ?? new List<ActionStep>())
            {
                var arguments = string.Join(" ", step.ActionCommand.Params ?? new List<string>());
                RunCommand(step.ActionCommand.Name, arguments, step.AppFolder, step.Silent, step.Log);
            }

            // One package target, with progress written through Log.
            ManagedProcessShutdown.StopIncomingManagedProcesses(
                new[] { new ManagedProcessShutdown.PackageTarget(packageFolder, targetFolder) },
                Log);
            LegacyBrowserCleanup.Cleanup(targetFolder, Log);
            // Records the installer assembly's own version.
            new UpdateUninstall("Fennotra Browser", targetFolder)
                .UpdateVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // The association points at EvtaRo.exe in the target folder. Any command it runs is
            // silent with its output logged, and a failing one stops the install.
            new MakeAssociation().Apply(".FennotraApp", "Fennotra.App", "Fennotra app", Path.Combine(targetFolder, "EvtaRo.exe"),
                (program, arguments, folder) => RunCommand(program, arguments, folder, true, true));
        }

        /// <summary>
        /// Runs a program to its end; a non-zero exit code stops the install.
        /// </summary>
        private void RunCommand(string program, string arguments, string workingFolder, bool silent, bool log)
        {
            // An empty WorkingDirectory means the installer's current folder. UseShellExecute must
            // be false for output redirection and for CreateNoWindow to take effect.
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = workingFolder ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = silent,
                RedirectStandardOutput = log,
                RedirectStandardError = log
            };
            using (var process = Process.Start(startInfo))
            {
                if (log)
                {
                    // stderr is read asynchronously while stdout is read to its end, so neither
                    // pipe fills up and stalls the child, as reading them one after the other
                    // could.
                    var error = process.StandardError.ReadToEndAsync();
                    Log(process.StandardOutput.ReadToEnd() + error.Result);
                }
                // Waits only after the streams are drained; ExitCode is valid only once the
                // process has ended.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{program} {arguments} ended with exit code {process.ExitCode}.");
                }
            }
        }

        private void Log(string line)
        {
            // Dispatcher.Invoke blocks the worker until the label is updated. Trailing whitespace
            // is trimmed and one newline added, so multi-line tool output keeps its inner breaks.
            Dispatcher.Invoke(() => status.lblText.Content += line.TrimEnd() + Environment.NewLine);
        }
    }
}
