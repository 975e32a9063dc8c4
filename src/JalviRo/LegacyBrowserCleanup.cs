/*
 * Shuts down browser processes launched from an installation folder and then deletes that folder's
 * legacy browser directories and archive. Cleanup first validates its arguments, then stops
 * matching processes, then deletes the two directories and finally the archive file. Any failure
 * to stop a process or delete an item becomes an exception that ends the sequence, so later steps
 * do not run. IsPathWithinFolder is the shared containment test, which ManagedProcessShutdown also
 * uses.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace JalviRo
{
    public static class LegacyBrowserCleanup
    {
        /// <summary>
        /// Subfolder names under the installation folder. Each one is removed recursively by
        /// Cleanup, in array order.
        /// </summary>
        private static readonly string[] LegacyDirectories =
        {
            "Chrome",
            "FennotraChromeExt"
        };

        public static void Cleanup(string installationFolder, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(installationFolder))
            {
                throw new ArgumentException("Installation folder is required.", nameof(installationFolder));
            }
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            // Processes are stopped first so that their executables under these folders are not
            // still held open when deletion starts.
            StopManagedChrome(installationFolder, log);

            foreach (var directoryName in LegacyDirectories)
            {
                DeleteDirectory(Path.Combine(installationFolder, directoryName), log);
            }

            DeleteFile(Path.Combine(installationFolder, "0.7z"), log);
        }

        /// <summary>
        /// Returns true only for paths strictly inside the folder, compared case-insensitively
        /// after both are made absolute. For example, folder "C:\App\" is trimmed to "C:\App" and
        /// gives the prefix "C:\App\". That prefix matches "C:\App\bin\x.exe" but not
        /// "C:\AppData\x.exe", and not "C:\App" itself.
        /// </summary>
        public static bool IsPathWithinFolder(string filePath, string folderPath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(folderPath))
            {
                return false;
            }

            try
            {
                var fullPath = Path.GetFullPath(filePath);
                // Trailing separators are trimmed before exactly one is appended, so "C:\App" and
                // "C:\App\\" give the same prefix.
                var fullFolderPath = Path.GetFullPath(folderPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                var commonPrefix = fullFolderPath + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(commonPrefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception)
                when (exception is ArgumentException ||
                      exception is NotSupportedException ||
                      exception is PathTooLongException)
            {
                // Malformed, unsupported or over-long paths count as outside the folder instead of
                // throwing.
                return false;
            }
        }

        /// <summary>
        /// Only processes named "chrome" whose main module lies under the installation folder are
        /// killed. A process whose path cannot be read is logged and left running.
        /// </summary>
        private static void StopManagedChrome(string installationFolder, Action<string> log)
        {
            foreach (var process in Process.GetProcessesByName("chrome"))
            {
                using (process)
                {
                    string processPath;
                    try
                    {
                        processPath = process.MainModule == null ? string.Empty : process.MainModule.FileName;
                    }
                    catch (Exception exception)
                        when (exception is Win32Exception ||
                              exception is InvalidOperationException ||
                              exception is NotSupportedException)
                    {
                        log($"Skipped Chrome process {process.Id}: executable path is unavailable.");
                        continue;
                    }

                    if (!IsPathWithinFolder(processPath, installationFolder))
                    {
                        continue;
                    }

                    try
                    {
                        log($"Stopping managed Chrome process {process.Id}.");
                        process.Kill();
                        // Waits up to 15 seconds. A process still running after that is reported
                        // through the TimeoutException, which is wrapped below.
                        if (!process.WaitForExit(15000))
                        {
                            throw new TimeoutException($"Managed Chrome process {process.Id} did not exit.");
                        }
                    }
                    catch (Exception exception)
                        when (exception is Win32Exception ||
                              exception is InvalidOperationException ||
                              exception is NotSupportedException ||
                              exception is TimeoutException)
                    {
                        // Every kill failure is rethrown as an IOException, so Cleanup stops
                        // before deleting anything.
                        throw new IOException($"Could not stop managed Chrome process {process.Id}.", exception);
                    }
                }
            }
        }

        private static void DeleteDirectory(string path, Action<string> log)
        {
            // A missing directory is not an error, so Cleanup can run again after a partial
            // success.
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, recursive: true);
                log($"Removed legacy browser directory {path}.");
            }
            catch (Exception exception)
                when (exception is IOException ||
                      exception is UnauthorizedAccessException)
            {
                log($"Failed to remove legacy browser directory {path}: {exception.Message}");
                // The failure is logged and rethrown, so the remaining directories and the archive
                // are not deleted.
                throw;
            }
        }

        private static void DeleteFile(string path, Action<string> log)
        {
            // A missing archive is skipped silently, in the same way as a missing directory.
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
                log($"Removed legacy browser file {path}.");
            }
            catch (Exception exception)
                when (exception is IOException ||
                      exception is UnauthorizedAccessException)
            {
                log($"Failed to remove legacy browser file {path}: {exception.Message}");
                throw;
            }
        }
    }
}
