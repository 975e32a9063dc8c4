/*
 * FileSystemHelper implements every member with a single File, Directory, Path or FileInfo call.
 * Any other implementation has to keep their behaviour on missing paths and existing targets,
 * because callers depend on those exceptions and results.
 */
namespace EvtaRo.Helpers
{
    /// <summary>
    /// The file and folder calls of the web API's services, behind an interface.
    /// </summary>
    public interface IFileSystemHelper
    {
        string[] GetDirectoryFiles(string folder);
        string[] GetDirectoryFiles(string folder, string searchPattern, SearchOption searchOption);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        string? GetDirectoryName(string path);
        string? GetFileName(string path);
        string PathCombine(params string[] paths);
        void Copy(string source, string destination, bool overwrite);
        void Move(string source, string destination);
        void FileDelete(string path);
        Stream FileOpenRead(string path);
        FileInfo GetFileInfo(string path);
        /// <summary>
        /// Reads Exists from a FileInfo already made with GetFileInfo.
        /// </summary>
        bool DoesFileExist(FileInfo fileInfo);
        string GetTempFolder();
        string GetLocalFolder();
    }
}
