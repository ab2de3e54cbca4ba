/*
 * Checks an OTA web service for a newer app version and offers the update to the user.
 * CheckVersion goes on only when wininet reports a connection and the install state matches the
 * admin state. It then awaits CheckRequestSuccess, which signs one header set with HMAC-SHA1 over
 * the current Unix time, queries the package name and its ".cn" variant, and writes the results
 * into the two static tuples. CheckVersion compares the offered version with the saved OtaVersion
 * setting and shows an update dialog, saving the version when its check box is ticked and opening
 * a download dialog on accept. GetObjectAsync uses CreateHttpWebRequest for the GET and parses the
 * body as a JSON object.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class WebService
    {
        /// <summary>
        /// Overwritten by each CheckRequestSuccess: a failed first request leaves both tuples as
        /// they were, and a failed second request leaves only the CN tuple as it was.
        /// </summary>
        public static (bool canUpdate, string webUrl, string versionName) InstaShareInfo;
        public static (bool canUpdate, string webUrl, string versionName) InstaShareInfoCn;

        /// <summary>
        /// Compared as a string with the ResultCode field's text.
        /// </summary>
        private const string CanUpdateCode = "9906";
        [DllImport("wininet")]
        private extern static bool InternetGetConnectedState(ref uint lpdwFlags, uint dwReserved);
        /// <summary>
        /// Being async void, it returns to its caller at the first await, and its caller cannot
        /// await it or observe its exceptions.
        /// </summary>
        public static async void CheckVersion()
        {
            Log.srvlog.Debug($"[CaptureDebug] IsAdministrator: {Util.IsAdministrator()}");
            Log.srvlog.Debug($"[CaptureDebug] IsRunningAsAdministrator: {Util.IsRunningAsAdministrator()}");

            if (HasInternetConnected())
            {
                // An installed copy needs Util.IsAdministrator and an uninstalled one needs
                // IsRunningAsAdministrator; when neither holds, no request is made.
                bool IsInstalled = Config.HasInstalledExe == true && Util.IsAdministrator();
                bool IsUnInstalled = Config.HasInstalledExe == false && Util.IsRunningAsAdministrator();

                // InstaShare is installed user need admin authorization, InstaShare is unInstall user don't need
                if (IsInstalled || IsUnInstalled)
                {
                    // The returned flag is ignored; the tuples are read directly, so after a
                    // failure they hold earlier or default values.
                    await CheckRequestSuccess();

                    // One is true at least
                    if (InstaShareInfo.canUpdate || InstaShareInfoCn.canUpdate)
                    {
                        // canUpdateVersion always has value when request is success
                        string canUpdateVersion = InstaShareInfo.canUpdate ? InstaShareInfo.versionName : InstaShareInfoCn.versionName;
                        // Only strings like "major.minor[.build[.revision]]" parse. Where the offered
                        // version or the saved setting does not, the saved setting suppresses the
                        // dialog only when it is the same string.
                        bool isCurrentParsed = Version.TryParse(canUpdateVersion, out Version currentOtaVersion);

                        bool isSavedParsed = Version.TryParse(Properties.Settings.Default.OtaVersion, out Version savedOtaVersion);

                        Log.srvlog.Info($"[CheckVersion] canUpdateVersion: {canUpdateVersion}, propertiesOtaVersion: {Properties.Settings.Default.OtaVersion}");
                        
                        // Example: offered "1.2.10" and saved "1.2.9" both parse, 1.2.9 is lower
                        // and the dialog shows; saved "1.2.10" or "1.3" gives zero or higher, and
                        // nothing shows.
                        if (isCurrentParsed && isSavedParsed ? savedOtaVersion.CompareTo(currentOtaVersion) < 0 : Properties.Settings.Default.OtaVersion != canUpdateVersion)
                        {
                            Log.srvlog.Info("[CheckVersion] propertiesOtaVersion is less than canUpdateVersion");
                            var updateDialog = new View.UpdateDialog($"v{canUpdateVersion}", true) { Topmost = true };
                            DialogManager.Register(updateDialog, DialogManager.Type.Others);
                            DialogManager.Dialog.ShowDialog();

                            // Saving the offered version stops later checks that offer the same or
                            // a lower version from showing the dialog, whether or not the user
                            // accepted.
                            if (updateDialog.CheckBox.IsChecked.Value)
                            {
                                Properties.Settings.Default.OtaVersion = canUpdateVersion;
                                Properties.Settings.Default.Save();
                                Log.srvlog.Info($"[CheckVersion] save propertiesOtaVersion: {Properties.Settings.Default.OtaVersion}");
                            }

                            // The download dialog opens only on an accepted update; the saved
                            // setting above is independent of that choice.
                            if (updateDialog.DialogResult == true)
                            {
                                new View.DownloadDialog().ShowDialog();
                            }
                        }
                    }
                }
            }
        }

        //四種情境皆能判斷 要不要follow no show
        //1.both can update
        //2.only one can update
        //3.only one can update and other can't
        //4.still update after follow now
        public static async Task<bool> CheckRequestSuccess()
        {
            // The same Unix-seconds string is both the HMAC input and the signaturetime header.
            string time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string signature = GetSha1Signature(time, Config.OtaSignatureKey);
            // One dictionary serves both requests, so both carry the same timestamp and signature.
            var headers = new Dictionary<string, string>
            {
                { "action", "checkAndroidVerInfo" },
                { "apiversion", "2.0" },
                { "Accept", "application/json" },
                { "appkey", Config.OtaAppKey },
                { "signature", signature },
                { "signaturetime", time }
            };

            string url = $"{Config.WebUrl}?packageName={Config.PackageName}&versionCode={Config.OTAVersion}";
            // Differs from the first URL only by the ".cn" suffix on the package name.
            string urlCn = $"{Config.WebUrl}?packageName={Config.PackageName}.cn&versionCode={Config.OTAVersion}";
            Log.srvlog.Debug("[CheckRequestSuccess] OTA request URL WW: " + url);
            Log.srvlog.Debug("[CheckRequestSuccess] OTA request URL CN: " + urlCn);

            try
            {
                // An exception here skips the CN request and lands in the catch below.
                var jsonStrObj = await GetObjectAsync(url, headers);
                //resultCode when success is "9906"
                var resultCode = jsonStrObj["ResultCode"]?.ToString();
                if (resultCode == null)
                {
                    Log.srvlog.Error("[CheckRequestSuccess] ResultCode missing from WW response");
                }

                // A missing ResultCode gives null, which never equals CanUpdateCode, so canUpdate
                // is false.
                bool canUpdate = resultCode == CanUpdateCode;
                InstaShareInfo = ParseJsonToVersionTuple(jsonStrObj, canUpdate);
                Log.srvlog.Debug($"[CheckRequestSuccess] ResultCode WW: {jsonStrObj["ResultCode"]}");

                var jsonStrObjCn = await GetObjectAsync(urlCn, headers);
                //resultCode when success is "9906"
                var resultCodeCn = jsonStrObjCn["ResultCode"]?.ToString();
                if (resultCodeCn == null)
                {
                    Log.srvlog.Error("[CheckRequestSuccess] ResultCode missing from CN response");
                }
                bool canUpdateCn = resultCodeCn == CanUpdateCode;
                InstaShareInfoCn = ParseJsonToVersionTuple(jsonStrObjCn, canUpdateCn);
                Log.srvlog.Debug($"[CheckRequestSuccess] ResultCode CN: {jsonStrObjCn["ResultCode"]}");
                // False only when both responses lack ResultCode; a present but different code
                // still counts as success.
                return (resultCode == null && resultCodeCn == null) ? false : true;
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("[CheckRequestSuccess] WebException" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The 20-byte HMAC-SHA1 digest becomes a 28-character Base64 string.
        /// </summary>
        private static string GetSha1Signature(string time, string hmacKey)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(hmacKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(time)));
            }
        }

        public static (bool canUpdate, string webUrl, string versionName) ParseJsonToVersionTuple(JObject jsonStrObj, bool canUpdate)
        {
            // With canUpdate true, a response without getUpdateList makes the indexer return null
            // and the next lookup throw, which CheckRequestSuccess catches and turns into false.
            var webUrl = canUpdate ? jsonStrObj["getUpdateList"]["downloadLink"].ToString() : "";
            var versionName = canUpdate ? jsonStrObj["getUpdateList"]["versionName"].ToString() : "";
            return (canUpdate, webUrl, versionName);
        }

        /// <summary>
        /// The connection flags returned through pdwflags are discarded; only the boolean result is
        /// used.
        /// </summary>
        public static bool HasInternetConnected()
        {
            uint pdwflags = 0;
            return InternetGetConnectedState(ref pdwflags, 0);
        }

        /// <summary>
        /// Any non-success status, any exception, or the 5-second timeout gives false.
        /// </summary>
        public static async Task<bool> CheckHttpConnection()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var response = await client.GetAsync("https://www.apple.com");
                    Log.srvlog.Debug($"[CheckHttpConnection] response.StatusCode: {response.StatusCode}");
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("[CheckHttpConnection] WebException" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Accept and Content-Type are restricted headers on HttpWebRequest that Headers.Add
        /// rejects, so they are routed to their properties; a contentType argument overrides a
        /// Content-Type header.
        /// </summary>
        private static HttpWebRequest CreateHttpWebRequest(string url, Dictionary<string, string> headers, string contentType = null, string method = "GET", int timeout = 3 * 1000, bool keepAlive = true)
        {
            var request = System.Net.HttpWebRequest.Create(url) as HttpWebRequest;
            if (headers != null)
            {
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Accept = h.Value;
                    }
                    else if (h.Key.Equals("ContentType", StringComparison.OrdinalIgnoreCase) ||
                             h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        request.ContentType = h.Value;
                    }
                    else
                    {
                        request.Headers.Add(h.Key, h.Value);
                    }
                }
            }

            if (contentType != null)
            {
                request.ContentType = contentType;
            }

            request.KeepAlive = keepAlive;
            // Timeout bounds the wait for the response headers; ReadWriteTimeout bounds each read
            // of the body, which otherwise waits five minutes.
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.Method = method;

            return request;
        }

        private static async Task<JObject> GetObjectAsync(string url, Dictionary<string, string> headers, string contentType = null)
        {
            // Uses the defaults: GET, keep-alive and a 3-second timeout.
            var request = CreateHttpWebRequest(url, headers, contentType);

            try
            {
                Log.srvlog.Debug("[GetObjectAsync] try to GetResponseAsync...");
                string jsonStr = null;

                // GetResponseAsync throws a WebException for error statuses; it is logged and
                // rethrown to CheckRequestSuccess, as is a JObject.Parse failure on a body that is
                // not a JSON object.
                using (var response = await request.GetResponseAsync() as HttpWebResponse)
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    jsonStr = reader.ReadToEnd();
                }
                Log.srvlog.Debug("[GetObjectAsync] get JsonStr...");
                return JObject.Parse(jsonStr);
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug("[GetObjectAsync] " + ex.ToString());
                throw;
            }
        }
    }
}
