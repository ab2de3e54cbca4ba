using System.Collections.Generic;

namespace LormeLix
{
    /// <summary>
    /// One shared media file as sent in playMedia. The type lists hold extensions with their dot,
    /// matched as they are.
    /// </summary>
    public class MediaInfo
    {
        public static readonly List<string> ImageTypes = new List<string> { ".jpg", ".jpeg", ".png" };
        public static readonly List<string> VideoTypes = new List<string> { ".mp4", ".webm", ".mov" };
        public static readonly List<string> WordTypes = new List<string> { ".doc", ".docx" };
        public static readonly List<string> ExcelTypes = new List<string> { ".xls", ".xlsx" };
        public static readonly List<string> PptTypes = new List<string> { ".ppt", ".pptx" };
        public static readonly List<string> PdfTypes = new List<string> { ".pdf" };

        public string OriginalUrl { get; set; }

        public string ThumbnailUrl { get; set; }

        public string FileName { get; set; }

        public string FileType { get; set; }

        public string FileSize { get; set; }
    }
}
