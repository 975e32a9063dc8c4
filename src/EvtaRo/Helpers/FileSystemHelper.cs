/*
 * Thin wrappers over the static File, Directory and Path calls plus FileInfo, so services depend
 * on IFileSystemHelper instead. No member adds logic, and the framework's exceptions pass through
 * unchanged.
 */
namespace EvtaRo.Helpers
{
    public class FileSystemHelper : IFileSystemHelper
    {
        /// <summary>
        /// Lists the top folder only; the overload below can also search subfolders.
        /// </summary>
        public string[] GetDirectoryFiles(string folder) => Directory.GetFiles(folder);

        /// <summary>
        /// SearchOption.AllDirectories descends into every subfolder, while TopDirectoryOnly
        /// behaves like the one-argument overload.
        /// </summary>
        public string[] GetDirectoryFiles(string folder, string searchPattern, SearchOption searchOption) =>
            Directory.GetFiles(folder, searchPattern, searchOption);

        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        /// <summary>
        /// Creating a folder that already exists is not an error, and missing parent folders are
        /// created as well.
        /// </summary>
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public string? GetDirectoryName(string path) => Path.GetDirectoryName(path);

        public string? GetFileName(string path) => Path.GetFileName(path);

        public string PathCombine(params string[] paths) => Path.Combine(paths);

        /// <summary>
        /// Throws when the destination exists and overwrite is false.
        /// </summary>
        public void Copy(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        /// <summary>
        /// This two-argument File.Move never overwrites, so an existing destination throws.
        /// </summary>
        public void Move(string source, string destination) => File.Move(source, destination);

        public void FileDelete(string path) => File.Delete(path);

        public Stream FileOpenRead(string path) => File.OpenRead(path);

        public FileInfo GetFileInfo(string path) => new(path);

        /// <summary>
        /// Exists reflects the file as it was when the FileInfo was made or last refreshed.
        /// </summary>
        public bool DoesFileExist(FileInfo fileInfo) => fileInfo.Exists;

        public string GetTempFolder() => Path.GetTempPath();

        /// <summary>
        /// The folder the browser runs from; companion programs such as the PDF creator are
        /// installed beneath it.
        /// </summary>
        public string GetLocalFolder() => AppContext.BaseDirectory;
    }
}
