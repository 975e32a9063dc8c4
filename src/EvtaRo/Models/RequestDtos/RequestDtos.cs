/*
 * Declares plain request classes, one per operation: copying or moving files, downloads, file and
 * folder paths, finding a window, opening a URL, printing, file or folder pickers, setting tokens,
 * naming an app and resizing a window. Every property is nullable, so a field that is never set
 * stays null, and each user must check it before relying on it.
 */
using System.Collections.Generic;

namespace EvtaRo.Models.RequestDtos
{
    public class CopyMoveFileRequestDto
    {
        public string? Src { get; set; }
        public string? Dest { get; set; }
    }

    public class DownloadFileRequestDto
    {
        public string? Url { get; set; }
        public string? File { get; set; }
    }

    public class DownloadMultipleFilesRequestDto
    {
        /// <summary>
        /// Urls can be null or an empty list, and these are separate states for callers to handle.
        /// </summary>
        public List<string>? Urls { get; set; }
        public string? Dest { get; set; }
    }

    public class FileRequestDto
    {
        public string? File { get; set; }
    }

    public class FindMeRequestDto
    {
        public string? Title { get; set; }
        public int? Chrome_win_id { get; set; }
        public string? Jb_app { get; set; }
    }

    public class FolderRequestDto
    {
        public string? Folder { get; set; }
    }

    public class OpenUrlRequestDto
    {
        public string? Url { get; set; }
        /// <summary>
        /// Width, Height and FilterIndex are nullable ints, so a missing value can be told apart
        /// from zero.
        /// </summary>
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string? App { get; set; }
    }

    public class PrintRequestDto
    {
        public string? File { get; set; }
        public string? Settings { get; set; }
    }

    public class SelectFileFolderRequestDto
    {
        public string? Operation { get; set; }
        public string? Title { get; set; }
        public string? FolderPath { get; set; }
        public string? Filter { get; set; }
        public int? FilterIndex { get; set; }
    }

    public class SetIdTokenRequestDto
    {
        public string? IdToken { get; set; }
        public string? RefreshToken { get; set; }
    }

    public class SetNoneUrlRequestDto
    {
        public string? App_name { get; set; }
    }

    public class SetWindowSizeRequestDto
    {
        public long? Hwnd { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }
}
