/*
 * Hands out unique file paths in a folder to concurrent downloads. It tracks each path in memory
 * and also creates an empty placeholder file for it, so neither another caller of this instance
 * nor an existing file can get the same name. A path stays reserved until Release is called with
 * it.
 */
namespace EvtaRo.Services;

public sealed class DownloadPathReservation
{
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by full path and compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _reservedPaths = new(StringComparer.OrdinalIgnoreCase);

    public string Reserve(string folder, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        lock (_sync)
        {
            var nameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
            var extension = System.IO.Path.GetExtension(fileName);

            // Suffix 0 tries the name as given; later suffixes insert "-n" before the extension,
            // so "report.pdf" becomes "report-1.pdf", then "report-2.pdf".
            for (var suffix = 0; suffix < int.MaxValue; suffix++)
            {
                var candidateName = suffix == 0
                    ? fileName
                    : $"{nameWithoutExtension}-{suffix}{extension}";
                var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, candidateName));
                if (_reservedPaths.Contains(path))
                {
                    continue;
                }

                try
                {
                    // CreateNew fails if the file already exists, so creating the empty file and
                    // closing it at once claims the name on disk; the file is left in place.
                    using var reservation = new System.IO.FileStream(
                        path,
                        System.IO.FileMode.CreateNew,
                        System.IO.FileAccess.Write,
                        System.IO.FileShare.Read);
                }
                catch (System.IO.IOException) when (System.IO.File.Exists(path))
                {
                    // Only an IOException raised while the file exists moves on to the next
                    // suffix; any other failure propagates.
                    continue;
                }

                _reservedPaths.Add(path);
                return path;
            }
        }

        throw new System.IO.IOException("Could not allocate a download file name.");
    }

    public bool Release(string path)
    {
        lock (_sync)
        {
            // Removes only the in-memory entry; the placeholder file is not deleted here.
            return _reservedPaths.Remove(System.IO.Path.GetFullPath(path));
        }
    }
}
