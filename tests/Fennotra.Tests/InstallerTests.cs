/*
 * Tests the setup side: removal of an old bundled browser, the check that a path sits under a
 * folder, and stopping running copies of packaged executables through process fakes. It also
 * covers reading and comparing setup configuration and writing the uninstall registry entry.
 * NewFolder makes a unique empty temp folder on each call and is shared by the other test classes;
 * the folders it makes are left behind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using JalviRo;
using Microsoft.Win32;
using Setup;
using SetupUtilities;
using Xunit;

namespace Fennotra.Tests
{
    public class InstallerTests
    {
        internal static string NewFolder()
        {
            // A GUID keeps concurrently running tests from sharing a folder.
            var folder = Path.Combine(Path.GetTempPath(), "fennotra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void LegacyCleanupRemovesOldBrowserAndSkipsWhatIsMissing()
        {
            var folder = NewFolder();
            // The browser folder and 0.7z must be removed, while keep.txt must stay.
            Directory.CreateDirectory(Path.Combine(folder, "Chrome", "Application"));
            File.WriteAllText(Path.Combine(folder, "Chrome", "Application", "chrome.exe"), "x");
            File.WriteAllText(Path.Combine(folder, "0.7z"), "x");
            File.WriteAllText(Path.Combine(folder, "keep.txt"), "x");
            var log = new List<string>();

            LegacyBrowserCleanup.Cleanup(folder, log.Add);

            Assert.False(Directory.Exists(Path.Combine(folder, "Chrome")));
            Assert.False(File.Exists(Path.Combine(folder, "0.7z")));
            Assert.True(File.Exists(Path.Combine(folder, "keep.txt")));
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void PathWithinFolderNeedsAPathStrictlyUnderIt()
        {
            var app = Path.Combine(Path.GetTempPath(), "App");
            // A trailing separator on the folder still matches a file in a subfolder.
            Assert.True(LegacyBrowserCleanup.IsPathWithinFolder(Path.Combine(app, "bin", "x.exe"), app + "/"));
            // A folder does not count as within itself.
            Assert.False(LegacyBrowserCleanup.IsPathWithinFolder(app, app));
            // A sibling whose name starts with the folder's name, App2 against App, is rejected,
            // so the check compares whole path segments.
            Assert.False(LegacyBrowserCleanup.IsPathWithinFolder(Path.Combine(app + "2", "x.exe"), app));
            // A path containing a null character gives false rather than an exception.
            Assert.False(LegacyBrowserCleanup.IsPathWithinFolder("bad\0path", app));
        }

        /// <summary>
        /// ExecutablePath throws Win32Exception when Path is null, Kill throws KillError when one
        /// is set, and WaitForExit answers Exits; Killed records a successful Kill.
        /// </summary>
        private sealed class FakeProcess : IManagedProcess
        {
            public int Id { get; set; }
            public string Path { get; set; }
            public Exception KillError { get; set; }
            public bool Exits { get; set; } = true;
            public bool Killed { get; private set; }
            public string ExecutablePath => Path ?? throw new Win32Exception(5);
            public bool HasExited => false;
            public void Kill()
            {
                if (KillError != null) throw KillError;
                Killed = true;
            }
            public bool WaitForExit(int milliseconds) => Exits;
            public void Dispose() { }
        }

        private sealed class FakeProvider(params FakeProcess[] processes) : IManagedProcessProvider
        {
            public List<string> Asked { get; } = [];
            public IEnumerable<IManagedProcess> GetProcessesByName(string processName)
            {
                Asked.Add(processName);
                // Returns the processes whose file name matches the asked name, plus every process
                // with no path, so the unreadable one turns up for any name.
                return processes.Where(p => p.Path == null || System.IO.Path.GetFileNameWithoutExtension(p.Path) == processName);
            }
        }

        [Fact]
        public void StopsOnlyPackagedExecutablesRunningFromTheTarget()
        {
            var package = NewFolder();
            Directory.CreateDirectory(Path.Combine(package, "bin"));
            // App.exe and bin/app.EXE differ only in case and folder; the other four must stay out
            // of the managed names.
            foreach (var name in new[] { "App.exe", "bin/app.EXE", "Setup.exe", "Update.exe", "Uninstall.exe", "7zDec.exe" })
                File.WriteAllText(Path.Combine(package, name), "x");
            var target = NewFolder();
            var running = new FakeProcess { Id = 1, Path = Path.Combine(target, "App.exe") };
            var elsewhere = new FakeProcess { Id = 2, Path = Path.Combine(target + "2", "App.exe") };
            var unreadable = new FakeProcess { Id = 3 };
            var provider = new FakeProvider(running, elsewhere, unreadable);
            var log = new List<string>();

            // The two App files collapse to one name regardless of case, and Setup, Update,
            // Uninstall and 7zDec are excluded, leaving only App.
            Assert.Equal(new[] { "App" }, ManagedProcessShutdown.GetManagedExecutableNames(package), StringComparer.OrdinalIgnoreCase);
            // Only the process running from the target folder is killed. The one under the sibling
            // folder is not, and the one with an unreadable path is skipped with a log line.
            ManagedProcessShutdown.StopIncomingManagedProcesses(
                [new ManagedProcessShutdown.PackageTarget(package, target)], log.Add, provider);

            Assert.True(running.Killed);
            Assert.False(elsewhere.Killed);
            Assert.Contains("Skipped process 3: executable path is unavailable.", log);

            var denied = new FakeProcess { Id = 4, Path = running.Path, KillError = new Win32Exception(5) };
            var hanging = new FakeProcess { Id = 5, Path = running.Path, Exits = false };
            // A Kill that throws and a process that does not exit in time both make the shutdown
            // throw IOException.
            foreach (var process in new[] { denied, hanging })
            {
                Assert.Throws<IOException>(() => ManagedProcessShutdown.StopIncomingManagedProcesses(
                    [new ManagedProcessShutdown.PackageTarget(package, target)], log.Add, new FakeProvider(process)));
            }
        }

        [Fact]
        public void SetupConfigurationIsReadFromJsonFile()
        {
            var file = Path.Combine(NewFolder(), "PackageSetupConfiguration.json");
            // The C# escapes give the JSON text C:\\App, which parses to the single-backslash path
            // checked below.
            File.WriteAllText(file, "{\"Preinstaller\":[{\"Silent\":true,\"Log\":false,\"AppFolder\":\"C:\\\\App\"," +
                                    "\"ActionCommand\":{\"Name\":\"run.exe\",\"Params\":[\"/a\",\"/b\"]}}]}");

            var configuration = new JsonSerializer(new FileReader()).DeserializeFromFile<PackageSetupConfiguration>(file);

            var step = Assert.Single(configuration.Preinstaller);
            Assert.Equal(@"C:\App", step.AppFolder);
            // This object differs from the parsed one in AppFolder and IsMoveFolder, yet Equals
            // holds, so as tested those two fields take no part in equality, while Silent, Log and
            // the command do.
            var expected = new PackageSetupConfiguration
            {
                Preinstaller = [new ActionStep { Silent = true, AppFolder = "elsewhere", IsMoveFolder = true, ActionCommand = new ActionCommand { Name = "run.exe", Params = ["/a", "/b"] } }]
            };
            Assert.True(configuration.Equals(expected));
            // Two configurations with nothing set are not equal.
            Assert.False(new PackageSetupConfiguration().Equals(new PackageSetupConfiguration()));
        }

        [Fact]
        public void ActionEqualityRules()
        {
            var command = new ActionCommand { Name = "run", Params = ["a", "b"] };
            Assert.True(command.Equals(new ActionCommand { Name = "run", Params = ["a", "b"] }));
            Assert.False(command.Equals(new ActionCommand { Name = "Run", Params = ["a", "b"] }));
            // Name compares case-sensitively, and Params compares in order.
            Assert.False(command.Equals(new ActionCommand { Name = "run", Params = ["b", "a"] }));
            Assert.True(new ActionCommand { Name = "run" }.Equals(new ActionCommand { Name = "run" }));
            // Null Params and an empty Params array are not equal.
            Assert.False(new ActionCommand { Name = "run" }.Equals(new ActionCommand { Name = "run", Params = [] }));
            Assert.False(new ActionStep { Log = true, ActionCommand = command }.Equals(new ActionStep { ActionCommand = command }));
            // Equals on two steps with no ActionCommand throws NullReferenceException, and the
            // test holds it to that.
            Assert.Throws<NullReferenceException>(() => new ActionStep().Equals(new ActionStep()));
        }

        [Fact]
        public void UninstallEntryIsWrittenRefreshedAndRemoved()
        {
            var name = "Fennotra Test " + Guid.NewGuid().ToString("N");
            var folder = NewFolder();
            // 3072 bytes in the folder must give an EstimatedSize of 3, the size in kilobytes.
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[3072]);
            // The entry lives under HKEY_LOCAL_MACHINE, so this test writes to the real machine
            // registry.
            var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name;
            var uninstall = new UpdateUninstall(name, folder);

            uninstall.UpdateVersion("1.0");
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true))
            {
                Assert.Equal("1.0", key.GetValue("DisplayVersion"));
                Assert.Equal(3, key.GetValue("EstimatedSize"));
                Assert.Equal(name, key.GetValue("DisplayName"));
                // A value written outside UpdateVersion must survive the next update.
                key.SetValue("Publisher", "kept");
            }
            File.WriteAllBytes(Path.Combine(folder, "b.bin"), new byte[2048]);
            // After 2048 more bytes the folder holds 5120, so the refreshed EstimatedSize is 5.
            uninstall.UpdateVersion("2.0");
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                Assert.Equal("2.0", key.GetValue("DisplayVersion"));
                Assert.Equal(5, key.GetValue("EstimatedSize"));
                Assert.Equal("kept", key.GetValue("Publisher"));
            }

            // A key whose name starts with the same text must survive DeleteAllUninstalls, so the
            // match is on the whole name; the test deletes that key itself.
            using (Registry.LocalMachine.CreateSubKey(keyPath + "-other")) { }
            uninstall.DeleteAllUninstalls();
            Assert.Null(Registry.LocalMachine.OpenSubKey(keyPath));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(keyPath + "-other"));
            Registry.LocalMachine.DeleteSubKeyTree(keyPath + "-other");
        }
    }
}
