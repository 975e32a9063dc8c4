/*
 * Runs the component, download folder, file and association services on the real helpers. A
 * FakeWindow from BrowserRulesTests is registered as the primary window to record progress calls.
 * AwaitedRunner keeps each background task so a test can await them all before checking what the
 * window recorded. Some tests touch the real user Downloads folder and the test assembly's base
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Setup;
using Xunit;

namespace Fennotra.Tests
{
    /// <summary>
    /// The jobs that reach user32/shell32, run through the Windows shell stand-in.
    /// </summary>
    public class ShellStandInTests
    {
        /// <summary>
        /// The real runner, with its tasks kept so the test can wait for them.
        /// </summary>
        private sealed class AwaitedRunner : IBackgroundTaskRunner
        {
            public List<Task> Tasks { get; } = [];

            public Task Run(Action work)
            {
                // Each call delegates to a new BackgroundTaskRunner that starts the work; the
                // returned task is kept and handed back.
                var task = new BackgroundTaskRunner().Run(work);
                Tasks.Add(task);
                return task;
            }
        }

        /// <summary>
        /// The same EnvironmentHelper and WinHelper instances also go to the DownloadFolderService
        /// given to the component.
        /// </summary>
        private static (ComponentService, BrowserRulesTests.FakeWindow, AwaitedRunner) Component()
        {
            var environment = new EnvironmentHelper();
            var forms = new FormManagerService();
            var primary = new BrowserRulesTests.FakeWindow("Sales", "Home", true);
            forms.Register(primary);
            var runner = new AwaitedRunner();
            var winHelper = new WinHelper();
            var service = new ComponentService(forms, winHelper, new FileSystemHelper(), environment,
                new DownloadFolderService(environment, winHelper), runner, NullLogger<ComponentService>.Instance);
            return (service, primary, runner);
        }

        [Fact]
        public void DownloadFolderFallsBackToTheProfile()
        {
            var environment = new EnvironmentHelper();
            // The folder is expected under the profile's Downloads folder, and GetDownloadFolder
            // must leave it existing.
            var folder = new DownloadFolderService(environment, new WinHelper()).GetDownloadFolder();

            Assert.Equal(Path.Combine(environment.GetUserProfileFolder(), "Downloads", "Fennotra Browser"), folder);
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public async Task ShowDownloadsOpensTheDownloadFolder()
        {
            var (service, primary, runner) = Component();

            service.ActionShowDownloads();

            // Opening the folder runs on exactly one background task; once it finishes, the
            // primary window has seen operation progress turned on and then off.
            await Task.WhenAll(runner.Tasks);
            Assert.Single(runner.Tasks);
            Assert.Equal([(ProgressScope.Operation, true), (ProgressScope.Operation, false)], primary.Progress);
        }

        [Fact]
        public void PdfCreatorIsFoundUnderTheLocalFolder()
        {
            var (service, primary, _) = Component();
            // With no executable in place, nothing is started and no progress is shown.
            service.ShowFennotraPdfCreator();
            Assert.Empty(primary.Progress);

            var folder = Path.Combine(AppContext.BaseDirectory, "scanner", "FennotraPdfCreator");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "FennotraPdfCreator.exe"), "x");
            try
            {
                // No runner task is awaited here, so both progress calls must have happened by the
                // time this call returns.
                service.ShowFennotraPdfCreator();
            }
            finally
            {
                // The folder sits under the base folder, so it is removed in finally to keep later
                // runs from finding the executable.
                Directory.Delete(Path.Combine(AppContext.BaseDirectory, "scanner"), true);
            }
            Assert.Equal([(ProgressScope.Operation, true), (ProgressScope.Operation, false)], primary.Progress);
        }

        [Fact]
        public void OpenFileAnswersWhetherTheShellOpenedIt()
        {
            var file = Path.Combine(InstallerTests.NewFolder(), "a.txt");
            File.WriteAllText(file, "x");
            var service = new FileSystemService(new FileSystemHelper(), new FormManagerService(), new WinHelper(), NullLogger<FileSystemService>.Instance);

            Assert.True(service.OpenFile(new FileRequestDto { File = file }));
            // A missing file answers false rather than throwing.
            Assert.False(service.OpenFile(new FileRequestDto { File = file + ".missing" }));
        }

        [Fact]
        public void AssociationImportsARegFile()
        {
            string text = null;
            var calls = new List<string>();
            // The delegate receives each program that Apply runs; here that is only reg.exe, whose
            // arguments hold the .reg file path as their first quoted part.
            new MakeAssociation().Apply(".fennotraapp", "Fennotra.App", "Fennotra app", @"C:\Program Files\Fennotra\EvtaRo.exe",
                (program, arguments, folder) =>
                {
                    calls.Add(program);
                    text = File.ReadAllText(arguments.Split('"')[1]);
                });

            Assert.Equal(["reg.exe"], calls);
            // Carriage returns are dropped so the checks hold for either line ending.
            Assert.Contains("[HKEY_CLASSES_ROOT\\.fennotraapp]\n@=\"Fennotra.App\"", text.Replace("\r", ""));
            // The .reg form of the command: the executable path in escaped quotes with doubled
            // backslashes, then --path with an escaped, quoted %1.
            const string command = @"""\""C:\\Program Files\\Fennotra\\EvtaRo.exe\"" --path=\""%1\""""";
            Assert.Contains("[HKEY_CLASSES_ROOT\\Fennotra.App\\Shell\\open\\command]\n@= " + command, text.Replace("\r", ""));
            Assert.Contains("[HKEY_CLASSES_ROOT\\Fennotra.App\\Shell\\edit\\command]\n@=" + command, text.Replace("\r", ""));
        }
    }
}
