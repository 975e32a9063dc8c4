/*
 * File and folder operations that take request DTOs, where mutating and checking calls return a
 * bool and listing, reading and selection return data.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public interface IFileSystemService
{
    List<string> ReadFolder(FolderRequestDto data);
    bool FileExists(FileRequestDto data);
    bool CopyFile(CopyMoveFileRequestDto data);
    bool MoveFile(CopyMoveFileRequestDto data);
    bool DeleteFile(FileRequestDto data);
    bool OpenFile(FileRequestDto data);
    string ReadFile64(FileRequestDto data);
    /// <summary>
    /// Returns a List, whereas the selection methods on IFormManagerService and
    /// IManagedBrowserWindow take plain arguments and return string arrays.
    /// </summary>
    List<string> SelectFilesOrFolder(SelectFileFolderRequestDto data);
    bool CreateFolder(FolderRequestDto data);
}
