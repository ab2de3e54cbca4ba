using System.Collections.Generic;

namespace LormeLix
{
    /// <summary>
    /// One shared media file as sent in playMedia. The type lists hold extensions with their dot,
    /// matched as they are; images and videos are the ones the file dialogs offer.
    /// </summary>
    public class MediaInfo
    {
        public static readonly List<string> ImageTypes = Config.ImageTypeList;
        public static readonly List<string> VideoTypes = Config.VideoTypeList;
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
