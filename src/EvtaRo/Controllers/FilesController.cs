/*
 * Each file and folder route under api/Files/{action} is a POST with a JSON body that goes
 * straight to IFileSystemService, and the service's answer is returned as is. The controller
 * checks nothing itself, so every rule about paths and failures belongs to the service.
 */
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class FilesController(IFileSystemService fileSystemService) : ControllerBase
{
    [HttpPost]
    public List<string> ReadFolder([FromBody] FolderRequestDto data) => fileSystemService.ReadFolder(data);

    [HttpPost]
    public bool FileExists([FromBody] FileRequestDto data) => fileSystemService.FileExists(data);

    /// <summary>
    /// Copy and move share one request type, so both accept the same fields.
    /// </summary>
    [HttpPost]
    public bool CopyFile([FromBody] CopyMoveFileRequestDto data) => fileSystemService.CopyFile(data);

    [HttpPost]
    public bool MoveFile([FromBody] CopyMoveFileRequestDto data) => fileSystemService.MoveFile(data);

    [HttpPost]
    public bool DeleteFile([FromBody] FileRequestDto data) => fileSystemService.DeleteFile(data);

    [HttpPost]
    public bool OpenFile([FromBody] FileRequestDto data) => fileSystemService.OpenFile(data);

    [HttpPost]
    public string ReadFile64([FromBody] FileRequestDto data) => fileSystemService.ReadFile64(data);

    [HttpPost]
    public List<string> SelectFilesOrFolder([FromBody] SelectFileFolderRequestDto data) =>
        fileSystemService.SelectFilesOrFolder(data);

    [HttpPost]
    public bool CreateFolder([FromBody] FolderRequestDto data) => fileSystemService.CreateFolder(data);
}
