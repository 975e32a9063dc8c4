/*
 * Serves file-system requests from DTOs: listing, checking, copying, moving, deleting, opening,
 * reading as Base64, picking files and creating folders. Each method rejects a missing DTO field
 * with InvalidOperationException and then delegates to IFileSystemHelper or IWinHelper. Copy,
 * move, delete and open log any failure and rethrow it. Dialogs and the busy indicator go through
 * IFormManagerService, which forwards them to the primary window.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services;

public class FileSystemService(
    IFileSystemHelper fileSystemHelper,
    IFormManagerService formManagerService,
    IWinHelper winHelper,
    ILogger<FileSystemService> logger) : IFileSystemService
{
    public List<string> ReadFolder(FolderRequestDto data)
    {
        var folder = data.Folder ?? throw new InvalidOperationException("Folder parameter is missing");

        // Copies the helper's results into a new list.
        return [.. fileSystemHelper.GetDirectoryFiles(folder)];
    }

    public bool FileExists(FileRequestDto data)
    {
        // Unlike the other methods, the missing-file exception here carries no message.
        var file = data.File ?? throw new InvalidOperationException();

        return fileSystemHelper.FileExists(file);
    }

    public bool CopyFile(CopyMoveFileRequestDto data)
    {
        var src = data.Src ?? throw new InvalidOperationException("Source parameter is missing");
        var dest = data.Dest ?? throw new InvalidOperationException("Destination parameter is missing");
        var retVal = false;

        try
        {
            var destDir = fileSystemHelper.GetDirectoryName(dest);
            // The destination folder is created when it is absent, so a copy into a new nested
            // path works.
            if (!fileSystemHelper.DirectoryExists(destDir ?? throw new InvalidOperationException("Destination dir parameter is missing")))
            {
                fileSystemHelper.CreateDirectory(destDir);
            }

            // Overwrites an existing destination file.
            fileSystemHelper.Copy(src, dest, overwrite: true);

            var fileInfo = fileSystemHelper.GetFileInfo(dest);
            // The result is true only when the destination is found after the copy; a failed copy
            // throws instead of returning false.
            if (fileSystemHelper.DoesFileExist(fileInfo))
            {
                retVal = true;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }

        return retVal;
    }

    public bool MoveFile(CopyMoveFileRequestDto data)
    {
        var src = data.Src ?? throw new InvalidOperationException("Source parameter is missing");
        var dest = data.Dest ?? throw new InvalidOperationException("Destination parameter is missing");
        var retVal = false;

        try
        {
            var destDir = fileSystemHelper.GetDirectoryName(dest);
            if (!fileSystemHelper.DirectoryExists(destDir ?? throw new InvalidOperationException("Destination dir parameter is missing")))
            {
                fileSystemHelper.CreateDirectory(destDir);
            }

            // No overwrite flag is passed here, unlike in CopyFile.
            fileSystemHelper.Move(src, dest);

            var fileInfo = fileSystemHelper.GetFileInfo(dest);
            if (fileSystemHelper.DoesFileExist(fileInfo))
            {
                retVal = true;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }

        return retVal;
    }
    public bool DeleteFile(FileRequestDto data)
    {
        var file = data.File ?? throw new InvalidOperationException("File parameter is missing");
        bool retVal = false;

        try
        {
            // Returns true whenever the delete call returns; any exception is logged and rethrown,
            // so false is never returned.
            fileSystemHelper.FileDelete(file);

            retVal = true;
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }

        return retVal;
    }

    public bool OpenFile(FileRequestDto data)
    {
        var file = data.File ?? throw new InvalidOperationException("File parameter is missing");
        var retVal = false;
        // Shows the operation progress indicator on the primary window; the finally block hides it
        // again even when the launch throws.
        formManagerService.ShowProgress(true);
        try
        {
            winHelper.WaitForStopMouseActivity();
            // ShellExecute reports success with values greater than 32; smaller values are error
            // codes.
            retVal = winHelper.ShellExecute(file) > 32;
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }
        finally
        {
            formManagerService.ShowProgress(false);
        }

        return retVal;
    }

    public string ReadFile64(FileRequestDto data)
    {
        var file64 = string.Empty;

        var file = data.File ?? throw new InvalidOperationException();
        // A missing file returns an empty string instead of throwing.
        var exists = fileSystemHelper.FileExists(file);

        if (exists)
        {
            try
            {
                using Stream stream = fileSystemHelper.FileOpenRead(file);
                {
                    var bytes = new byte[stream.Length];
                    // Reads once, into a buffer sized to the stream length.
                    _ = stream.Read(bytes, 0, bytes.Length);

                    file64 = Convert.ToBase64String(bytes);
                }
            }
            catch (IOException ex)
            {
                // A locked file is copied to the temp folder under the same name and read from
                // there.
                logger.LogWarning("File is locked, attempting to read from a temporary copy: " + ex.Message);

                var tempFolder = fileSystemHelper.GetTempFolder();
                var tempFilePath = fileSystemHelper.PathCombine(tempFolder, fileSystemHelper.GetFileName(file) ?? "tempfile");

                // Overwrites any earlier temp copy with the same name; a failure of the copy
                // itself propagates.
                fileSystemHelper.Copy(file, tempFilePath, overwrite: true);

                try
                {
                    using Stream stream = fileSystemHelper.FileOpenRead(tempFilePath);
                    {
                        var bytes = new byte[stream.Length];
                        _ = stream.Read(bytes, 0, bytes.Length);

                        file64 = Convert.ToBase64String(bytes);
                    }
                }
                catch (Exception tempEx)
                {
                    // Errors while reading the temp copy are only logged, so in that case the
                    // method returns an empty string.
                    logger.LogError("Failed to read the file from the temporary copy: " + tempEx.Message);
                }
                finally
                {
                    // Clean up the temporary file
                    if (fileSystemHelper.FileExists(tempFilePath))
                    {
                        // The temp copy is removed whether or not reading it succeeded.
                        fileSystemHelper.FileDelete(tempFilePath);
                    }
                }
            }
        }

        return file64;
    }

    public List<string> SelectFilesOrFolder(SelectFileFolderRequestDto data)
    {
        logger.LogInformation("Start select");

        // Missing fields default to empty strings and filter index 0, while folderPath is allowed
        // to stay null.
        var operation = data.Operation ?? string.Empty;
        var title = data.Title ?? string.Empty;
        var folderPath = data.FolderPath;
        var filter = data.Filter ?? string.Empty;
        var filterIndex = data.FilterIndex ?? 0;

        // Returns an empty list when no primary window is registered.
        return [.. formManagerService.SelectFilesOrFolder(operation, title, folderPath, filter, filterIndex)];
    }

    public bool CreateFolder(FolderRequestDto data)
    {
        var folder = data.Folder ?? throw new InvalidOperationException("Folder parameter is missing");

        fileSystemHelper.CreateDirectory(folder);

        // Reports success by checking afterwards that the folder exists.
        return fileSystemHelper.DirectoryExists(folder);
    }
}
