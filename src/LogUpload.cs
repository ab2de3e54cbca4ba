using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Packs the program's log files into one zip archive and posts it, Base64 in the log-upload
    /// message, to Config.ApiUrl. A successful upload shows its reference ID in a toast.
    /// </summary>
    public static class LogUpload
    {
        public static async Task StartUpload()
        {
            string referenceId = await Upload();
            if (referenceId != null)
            {
                Application.Current.Dispatcher.Invoke(() => new View.Toast(string.Format(Properties.Resources.Toast_LogUpload, referenceId)).Show());
            }
        }

        /// <summary>
        /// Returns the reference ID sent with the logs, or null when packing or posting failed.
        /// </summary>
        internal static async Task<string> Upload()
        {
            try
            {
                byte[] zip = PackLogs();
                string referenceId = Guid.NewGuid().ToString("N");
                string json = new JsonFactory().GetLogUploadJson("windows", referenceId, "application/zip", Convert.ToBase64String(zip), zip.Length.ToString());
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMilliseconds(Config.DownloadRequestTimeout);
                    var response = await client.PostAsync(Config.ApiUrl, new StringContent(json, Encoding.UTF8, "application/json"));
                    Log.srvlog.Info($"[LogUpload.Upload] {referenceId}: {response.StatusCode}");
                    return response.IsSuccessStatusCode ? referenceId : null;
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[LogUpload.Upload] {ex}");
                return null;
            }
        }

        /// <summary>
        /// The log files are opened shared, since the loggers keep writing to them.
        /// </summary>
        private static byte[] PackLogs()
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(Log.LogFolder))
                    {
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                        {
                            source.CopyTo(entry);
                        }
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
