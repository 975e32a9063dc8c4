/*
 * Serves page requests that reach outside the app: starting another copy of this program for an
 * address, and fetching files over HTTP into the folder IDownloadFolderService supplies. Downloads
 * run synchronously and one after another, blocking on the HTTP calls. A failure status or an I/O
 * error is thrown to the caller, not returned.
 */
using System.Diagnostics;
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public class RemoteResourcesService(
    IHttpClientFactory httpClientFactory,
    IDownloadFolderService downloadFolderService) : IRemoteResourcesService
{
    /// <summary>
    /// Opens the address in a new Fennotra Browser, started with the request's options.
    /// </summary>
    public bool OpenUrl(OpenUrlRequestDto data)
    {
        var url = data.Url ?? throw new InvalidOperationException("Url parameter is missing");
        var arguments = $"--url=\"{url}\"";
        // Size options are added only when given. For example, Url x with Width 800 and no Height
        // gives --url="x" --width=800, and the new window is then maximized because a dimension is
        // missing.
        if (data.Width is not null) arguments += $" --width={data.Width}";
        if (data.Height is not null) arguments += $" --height={data.Height}";
        if (!string.IsNullOrEmpty(data.App)) arguments += $" --app=\"{data.App}\"";

        // Starts this program's assembly file directly, not through the shell. The Process object
        // only shows whether a process was started and is disposed at once; disposing it leaves
        // the child running.
        using var process = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, arguments)
        {
            UseShellExecute = false
        });
        return process is not null;
    }

    /// <summary>
    /// A relative file name lands in the download folder.
    /// </summary>
    public bool DownloadFile(DownloadFileRequestDto data)
    {
        var url = data.Url ?? throw new InvalidOperationException("Url parameter is missing");
        var file = data.File ?? throw new InvalidOperationException("File parameter is missing");
        // Path.Combine drops the download folder when file is rooted, so an absolute file name is
        // written exactly where it points.
        var path = Path.Combine(GetDownloadFolder(), file);
        Download(url, path);
        // Success means the file exists afterwards; HTTP and I/O errors have already thrown before
        // this check.
        return File.Exists(path);
    }

    /// <summary>
    /// Each file keeps the name from its address; a missing or relative destination lies in the
    /// download folder.
    /// </summary>
    public List<string> DownloadFiles(DownloadMultipleFilesRequestDto data)
    {
        var urls = data.Urls ?? throw new InvalidOperationException("Urls parameter is missing");
        // A null Dest gives the download folder itself, and a rooted Dest replaces it.
        var folder = Path.Combine(GetDownloadFolder(), data.Dest ?? string.Empty);
        var files = new List<string>();
        foreach (var url in urls)
        {
            var path = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
            Download(url, path);
            files.Add(path);
        }
        return files;
    }

    public string GetDownloadFolder() => downloadFolderService.GetDownloadFolder();

    private void Download(string url, string path)
    {
        // Each download gets a client from the factory, which manages the handlers underneath; the
        // client is disposed afterwards.
        using var httpClient = httpClientFactory.CreateClient();
        // GetAsync buffers the whole body by default before returning, and GetResult blocks the
        // calling thread until it does.
        using var response = httpClient.GetAsync(url).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        // Creates any missing folders for the target; File.Create then replaces an existing file
        // of the same name.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var output = File.Create(path);
        response.Content.CopyToAsync(output).GetAwaiter().GetResult();
    }
}
