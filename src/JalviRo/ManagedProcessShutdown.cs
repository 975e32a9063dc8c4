/*
 * Stops running processes that would block replacing an installed package. For each package/target
 * pair, the executable names come from the incoming package folder. Running processes with those
 * names are requested from a provider. Only processes whose own executable lies inside the target
 * folder are killed and waited on. The public overload uses the real process table through
 * SystemManagedProcessProvider and SystemManagedProcess, while the internal overload accepts any
 * IManagedProcessProvider. Failures to enumerate or stop a process surface as IOException, which
 * ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JalviRo
{
    public static class ManagedProcessShutdown
    {
        /// <summary>
        /// Pairs the folder whose executables name the processes to look for with the folder those
        /// processes must run from to be stopped.
        /// </summary>
        public sealed class PackageTarget
        {
            public PackageTarget(string packageFolder, string targetFolder)
            {
                PackageFolder = packageFolder;
                TargetFolder = targetFolder;
            }

            public string PackageFolder { get; private set; }
            public string TargetFolder { get; private set; }
        }

        /// <summary>
        /// Base file names, compared case-insensitively, that are never treated as managed
        /// executables, even when present in a package.
        /// </summary>
        private static readonly HashSet<string> ExcludedNames =
            new HashSet<string>(
                new[] { "Setup", "Update", "Uninstall", "7zDec" },
                StringComparer.OrdinalIgnoreCase);

        public static void StopIncomingManagedProcesses(
            IEnumerable<PackageTarget> packageTargets,
            Action<string> log)
        {
            StopIncomingManagedProcesses(
                packageTargets,
                log,
                new SystemManagedProcessProvider());
        }

        internal static void StopIncomingManagedProcesses(
            IEnumerable<PackageTarget> packageTargets,
            Action<string> log,
            IManagedProcessProvider processProvider)
        {
            if (packageTargets == null)
            {
                throw new ArgumentNullException(nameof(packageTargets));
            }
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }
            if (processProvider == null)
            {
                throw new ArgumentNullException(nameof(processProvider));
            }

            foreach (var target in packageTargets)
            {
                // Targets with no target folder are skipped entirely, and their package folder is
                // never scanned.
                if (string.IsNullOrWhiteSpace(target.TargetFolder))
                {
                    continue;
                }

                foreach (var executableName in GetManagedExecutableNames(target.PackageFolder))
                {
                    IEnumerable<IManagedProcess> processes;
                    try
                    {
                        // A null result from the provider is treated as no processes.
                        processes =
                            processProvider.GetProcessesByName(executableName) ??
                            Enumerable.Empty<IManagedProcess>();
                    }
                    catch (Exception exception)
                        when (IsProcessException(exception))
                    {
                        throw new IOException(
                            $"Could not enumerate managed processes named {executableName}.",
                            exception);
                    }

                    foreach (var process in processes)
                    {
                        using (process)
                        {
                            string processPath;
                            try
                            {
                                processPath = process.ExecutablePath;
                            }
                            catch (Exception exception)
                                when (IsProcessException(exception))
                            {
                                log($"Skipped process {process.Id}: executable path is unavailable.");
                                continue;
                            }

                            // The provider matches by name only, so the path check keeps
                            // same-named processes running from other folders alive.
                            if (!ShouldStopProcess(
                                processPath,
                                executableName,
                                target))
                            {
                                continue;
                            }

                            try
                            {
                                log($"Stopping managed process {process.Id} ({executableName}).");
                                process.Kill();
                                if (!process.WaitForExit(15000))
                                {
                                    throw new TimeoutException(
                                        $"Managed process {process.Id} did not exit.");
                                }
                            }
                            catch (InvalidOperationException exception)
                            {
                                if (!HasExited(process))
                                {
                                    throw new IOException(
                                        $"Could not stop managed process {process.Id} ({executableName}).",
                                        exception);
                                }
                            }
                            catch (Exception exception)
                                when (IsProcessException(exception) ||
                                      exception is TimeoutException)
                            {
                                throw new IOException(
                                    $"Could not stop managed process {process.Id} ({executableName}).",
                                    exception);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports true when HasExited itself throws InvalidOperationException, so a process that
        /// can no longer be queried counts as gone.
        /// </summary>
        private static bool HasExited(IManagedProcess process)
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        private static bool IsProcessException(Exception exception)
        {
            return exception is Win32Exception ||
                   exception is InvalidOperationException ||
                   exception is NotSupportedException;
        }

        /// <summary>
        /// Scans the package folder recursively for .exe files and returns distinct base names,
        /// excluding the reserved names. For example, "App.exe", "bin\app.exe" and "Setup.exe" give
        /// a single name, "App" or "app", depending on which file is listed first. A blank or
        /// missing folder gives an empty array.
        /// </summary>
        public static string[] GetManagedExecutableNames(string packageRoot)
        {
            if (string.IsNullOrWhiteSpace(packageRoot) ||
                !Directory.Exists(packageRoot))
            {
                return new string[0];
            }

            return Directory
                .GetFiles(packageRoot, "*.exe", SearchOption.AllDirectories)
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name =>
                    !string.IsNullOrWhiteSpace(name) &&
                    !ExcludedNames.Contains(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Requires the process file name, without extension, to equal the executable name ignoring
        /// case, and the path to lie strictly inside the target folder. For example,
        /// "C:\Target\bin\App.exe" with name "app" and target "C:\Target" returns true. Any blank
        /// input or a null target returns false.
        /// </summary>
        internal static bool ShouldStopProcess(
            string processPath,
            string executableName,
            PackageTarget target)
        {
            if (string.IsNullOrWhiteSpace(processPath) ||
                string.IsNullOrWhiteSpace(executableName) ||
                target == null ||
                string.IsNullOrWhiteSpace(target.TargetFolder))
            {
                return false;
            }

            return Path.GetFileNameWithoutExtension(processPath)
                       .Equals(executableName, StringComparison.OrdinalIgnoreCase) &&
                   LegacyBrowserCleanup.IsPathWithinFolder(processPath, target.TargetFolder);
        }
    }

    internal sealed class SystemManagedProcessProvider : IManagedProcessProvider
    {
        public IEnumerable<IManagedProcess> GetProcessesByName(string processName)
        {
            // ToArray runs the system lookup inside this call, so its exceptions reach the
            // caller's try block rather than surfacing during later enumeration.
            return Process
                .GetProcessesByName(processName)
                .Select(process => new SystemManagedProcess(process))
                .ToArray();
        }
    }

    /// <summary>
    /// Forwards each IManagedProcess member to the wrapped Process. Disposing the wrapper disposes
    /// that Process.
    /// </summary>
    internal sealed class SystemManagedProcess : IManagedProcess, IDisposable
    {
        private readonly Process _process;

        public SystemManagedProcess(Process process)
        {
            _process = process;
        }

        public int Id
        {
            get { return _process.Id; }
        }

        public string ExecutablePath
        {
            get
            {
                // Reading MainModule can throw for processes whose modules cannot be read.
                // StopIncomingManagedProcesses catches that and skips the process.
                return _process.MainModule == null
                    ? string.Empty
                    : _process.MainModule.FileName;
            }
        }

        public bool HasExited
        {
            get { return _process.HasExited; }
        }

        public void Kill()
        {
            _process.Kill();
        }

        public bool WaitForExit(int milliseconds)
        {
            return _process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            _process.Dispose();
        }
    }
}
