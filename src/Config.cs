/*
 * Holds build-wide settings as static members: environment and architecture switches, network
 * ports and timeouts, audio format constants, annotation colours, file paths and service URLs.
 * Most values are public static fields fixed at type initialisation, so fields computed from
 * others, such as FrameSamples or NetworkTestCount, do not follow later changes to their inputs.
 * Expression-bodied properties are recomputed on every read instead. OTAVersion parses Version;
 * WebUrl, ApiUrl and PackageName choose between environment, architecture and install-type
 * variants; the Ota keys decrypt stored settings; and the consent properties call ConsentsManager.
 */
using LormeLix.Service;
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Non-public, with only static members, constants and a nested enum, so nothing here is
    /// per-instance state.
    /// </summary>
    class Config
    {
        /// <summary>
        /// Set to Production in a readonly field, so IsStaging is false and WebUrl and ApiUrl
        /// return their production variants.
        /// </summary>
        public static readonly EnvironmentType EnvironmentType = EnvironmentType.Production;
        /// <summary>
        /// IsArm64 compares this exactly with "Arm64", so any other spelling or case selects the
        /// non-Arm variants.
        /// </summary>
        public static readonly string EnvironmentOSType = SystemDeviceInfo.GetNativeOSArchitecture();
        public static readonly Dictionary<string, int> MatchCode = new Dictionary<string, int> { { "windows", 9 }, { "android", 9 } };
        public const string Version = "1.11.0.0";
        public const string HomeOnboardingNewestVersion = "1.10.0.0";
        public static int OTAVersion
        {
            get
            {
                // assigned from version number
                var array = Version.Split('.');
                var result = int.Parse(array[0]);
                for (var i = 1; i < array.Length; i++)
                {
                    result = result * 100 + int.Parse(array[i]);
                }
                result *= 100;
                return result;
            }
        }

        public static bool IsStaging => EnvironmentType == EnvironmentType.Staging;
        public const char AllowlistEntryDelimiter = '|';
        public const string RegistryPath = @"SOFTWARE\ZallaRo\InstaShare 2\ExtraInfo";
        public static bool IsArm64 => EnvironmentOSType == "Arm64";

        /// <summary>
        /// Chooses among four URL fields by IsStaging and IsArm64. The Arm64 and non-Arm64 fields
        /// hold equal strings, so only the environment changes the result.
        /// </summary>
        public static string WebUrl
        {
            get
            {
                if (IsStaging)
                {
                    return IsArm64 ? WebUrlArm64Staging : WebUrlStaging;
                }
                return IsArm64 ? WebUrlArm64Production : WebUrlProduction;
            }
        }

        public static string ApiUrl
        {
            get
            {
                if (IsStaging)
                {
                    return IsArm64 ? ApiUrlArm64Staging : ApiUrlStaging;
                }
                return IsArm64 ? ApiUrlArm64Production : ApiUrlProduction;
            }
        }

        /// <summary>
        /// Both keys are decrypted from the stored settings on every read rather than cached.
        /// </summary>
        public static string OtaAppKey => AesGcmHelper.AESDecrypt(Properties.Settings.Default.OtaAppKey);
        public static string OtaSignatureKey => AesGcmHelper.AESDecrypt(Properties.Settings.Default.OtaSignatureKey);
        /// <summary>
        /// Checks for a marker file beside the executable on every read; its presence selects the
        /// exe package and download file, its absence the MSI ones.
        /// </summary>
        public static bool HasInstalledExe => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HasInstalledExe.txt"));

        public static string PackageName
        {
            get
            {
                if (HasInstalledExe)
                {
                    return IsArm64 ? PackageNameArmExe : PackageNameExe;
                }
                return IsArm64 ? PackageNameArmMsi : PackageNameMsi;
            }
        }

        public static string DownloadFile => HasInstalledExe ? DownloadFileExe : DownloadFileMsi;

        /// <summary>
        /// Each consent property calls ConsentsManager when read instead of holding a value
        /// captured at startup.
        /// </summary>
        public static string EULA_NEWEST_VERSION => ConsentsManager.GetNewestVersion("EULA");

        public static string TERMS_OF_SERVICE_NEWEST_VERSION => ConsentsManager.GetNewestVersion("Terms");

        public static string PRIVACY_POLICY_NEWEST_VERSION => ConsentsManager.GetNewestVersion("Privacy");

        /// <summary>
        /// Consent registry keys are built as subkeys of RegistryPath.
        /// </summary>
        public static string EULA_REGISTRY_PATH => $@"{RegistryPath}\EULA";

        public static string TERMS_OF_SERVICE_PATH => $@"{RegistryPath}\Terms of Service";

        public static string PRIVACY_POLICY_PATH => $@"{RegistryPath}\Privacy Policy";

        public static string EULA_VERSION_NAME => "EULA_VERSION";

        public static string TERMS_OF_SERVICE_VERSION_NAME => "Terms_of_Service_VERSION";

        public static string PRIVACY_POLICY_VERSION_NAME => "Privacy_Policy_VERSION";

        public static bool EULA_ACCEPTED => ConsentsManager.IsAccepted(ConsentsManager.ConsentsDocumentType.EULA);

        public static bool TERMS_OF_SERVICE_READ => ConsentsManager.IsAccepted(ConsentsManager.ConsentsDocumentType.TermsOfService);

        public static bool PRIVACY_POLICY_READ => ConsentsManager.IsAccepted(ConsentsManager.ConsentsDocumentType.PrivacyPolicy);

        public static bool PRIVACY_POLICY_AGREED => ConsentsManager.IsPrivacyAgreed();

        public enum CaptureMode
        {
            GDI,
            Direct3D
        }
        public static bool debugMode = false;
        public static bool enableSTUNServer = false;
        public static bool yuvDecode = true;
        public static CaptureMode captureMode = CaptureMode.Direct3D;
        public static string WebRtcEncodeCodec = "VP8";
        public static int waitTimeOut = 9000;
        public static string lormelixService = "_lormelix._tcp"; // 7788 
        /// <summary>
        /// Static fields initialise in text order, so this must stay below lormelixService; it
        /// evaluates to "_lormelix._tcp.local.". The same holds for every field below that is built
        /// from an earlier one, such as FrameSamples, SampleSize, NetworkTestCount and the
        /// LocalAppDataFolder paths.
        /// </summary>
        public static string lormelixServiceLocal = lormelixService + ".local."; // 7788 
        public static ushort socketServerPort = 7788;  // for receiving media info
        public static ushort hostHttpPort = 8080; // for lormelix host not used in this file
        public static ushort hostPort = 8888; // for miraecast tcp touch listening
        /// <summary>
        /// The limited broadcast address reaches every host on the local segment and is not
        /// forwarded by routers.
        /// </summary>
        public static string udpBroadcastAddress = "255.255.255.255"; // device search requests
        public static int udpBroadcastPort = 20002; // receivers answer device search here
        public static int udpListenerPort = 20000; // receivers announce themselves here
        public static double renderWindowScale = 0.80; //1080p
        public static int webRTCClientLimit = 1;
        public static int zeroConfRefreshMilliseconds = 5000;
        public static int mdnsSendQueryInterval = 1000;
        public static int webRTCdelay = 100;
        public static int WebRtcWaitCloseTimeout = 10000;
        public static bool TcpMirrorUpEnabled = false;
        public static bool TcpMirrorDownEnabled = false;
        public static int TcpVideoPort = 6788;
        public static int TcpAudioPort = 6789;
        public static AVCodecID TcpCodec = AVCodecID.AV_CODEC_ID_MPEG4;
        public static int TcpFps = 30;
        public static int TcpBitRate = 2000000;
        /// <summary>
        /// At TcpFps 30, a group of 150 frames places a keyframe every 5 seconds.
        /// </summary>
        public static int TcpGop = 150;
        public static int TcpQscale = 1;
        public static int TcpReceiveWidth = 1280;
        public static int TcpReceiveHeight = 720;
        public static int TcpConnectTimeout = 500;
        public static int WebSocketPort = 6790;
        public static int ByomVideoWebSocketPort = 6791;
        public static int ByomAudioWebSocketPort = 6789;
        public static string miracastTestService = "MiracastTest._display._tcp.local";
        public static int miracastHostTcpPort = 7250;
        public static int miracastClientTcpPort = 7236;
        public static int miracastClientTcpTouchPort = 50000;
        public static int miracastPressTimeout = 5000;
        public static int TestCommandTimeout = 1000; //ms
        public static int PingTimeout = 1000; //ms
        public static int DownloadRequestTimeout = 30000; //ms
        public static int DownloadTestTimeout = 3000; //ms
        public static int ScanPortTimeout = 10000; //ms
        public static int MulticastTestTimeout = 1000; //ms
        public static int HttpTestTimeout = 3000; //ms
        public static int PingCount = 20;
        public static int DownloadProgressCount = 100;
        public static int ScanTcpCount = 9; //9202  9204  5220  7238  7239  9205  8080  7250  8888
        public static int ScanUdpCount = 1; //7250
        public static int webRtcHostMinPort = 65435;
        public static int webRtcHostMaxPort = 65535;
        public static int miracastMinPort = 9980;
        public static int miracastMaxPort = 9999;
        /// <summary>
        /// Evaluates to 20 + 100 + 9 + 1 + 100 + 19 = 249; each port range contributes max minus
        /// min, not the number of ports it spans.
        /// </summary>
        public static int NetworkTestCount = PingCount + DownloadProgressCount + ScanTcpCount + ScanUdpCount + (webRtcHostMaxPort - webRtcHostMinPort) + (miracastMaxPort - miracastMinPort);
        public static string MulticastUdpIp = "224.0.0.251";
        public static int MulticastUdpPort = 5353;
        public static int WlanTestTime = 5000; //ms
        public static int WlanTestRetryCount = 5;
        /// <summary>
        /// Built by string concatenation with a backslash, and the update and test file paths below
        /// append to it the same way.
        /// </summary>
        public static string LocalAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\ZallaRo\LormeLix";
        public static string ThumbnailFolder = Path.Combine(LocalAppDataFolder, "thumbnails");
        public static string DownloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        public static int heartbeatMs = 4000;
        public static string socketHi = "hi";
        public static string socketAck = "ack";
        public static int AutoReconnectDelay = 1000;
        public static int AutoReconnectRequestTimeout = 10000;
        public static int AutoReconnectTotalSeconds = 90;
        public static int CastResolutionFullHeight = 1080;
        public static int CastResolutionFullWidth = 1920;
        public static bool IsDirect3D11Available = true;
        public static int Direct3D11CaptureTimeout = 0;

        //audio
        public static bool enableAudio = true;
        public static int SampleRate = 48000;       // 48.0 kHz sample rate
        public static int BitsPerSample = 16;       // 16-bit PCM samples
        public static int Channels = 2;         // Stereo audio stream
        public static int FrameSamples = SampleRate / 100;      // 10 ms of data which contains 480 stereo samples
        public static int SampleSize = BitsPerSample / 8 * Channels;  // 4 bytes (=(16/8)*2)
        public static float MicVolumeLevel = 1.0f;      // set default mic volume level
        public static int AudioReceiveSampleRate = 48000;
        public static int AudioReceiveFrameSamples = AudioReceiveSampleRate / 100;
        /// <summary>
        /// 480 samples × 4 bytes gives 1920 bytes per 10 ms of received audio; this reuses the
        /// send-side SampleSize, so it assumes the same bit depth and channel count.
        /// </summary>
        public static int AudioReceiveFrameSize = AudioReceiveFrameSamples * SampleSize;
        public static int FFmpegAudioFrameSamples = 1024;
        // http
        public static bool useHttpListener = true;
        /// <summary>
        /// On Windows, HttpListener on port 80 normally needs elevation or a URL ACL reservation.
        /// </summary>
        public static int HttpServerPort = 80;
        public static int ScreenshotCallbackId = 101;

		//web-trc-native
		public static string CLSID = "CA59F418-0338-4C22-9A23-FB5DD2ED62EE";
        public static int ByomEnableTimeout = 5;

        //annotation=
        public static Color AnnotationColor = Colors.Orange; // default directDraw color
        /// <summary>
        /// Ink tip size in WPF units, applied by ClientCanvas to every new stroke.
        /// </summary>
        public static int AnnotationWidth = 10;
        public static int AnnotationHeight = 10;
        public static double HostAnnotationWidth = 20;
        public static double HostAnnotationHeight = 20;
        // annotation color
        public static int ColorYellow = unchecked((int)0xffffb426);
        public static int ColorBlue = unchecked((int)0xff4f87ff);
        public static int ColorRed = unchecked((int)0xfff6566d);
        public static int ColorGreen = unchecked((int)0xff4dcf61);
        /// <summary>
        /// ConvertFromString returns object, hence the unboxing cast; a six-digit #rrggbb string
        /// produces a fully opaque colour.
        /// </summary>
        public static Color CanvasYellow = (Color)ColorConverter.ConvertFromString("#ffb426"); // client canvas color
        public static Color CanvasBlue = (Color)ColorConverter.ConvertFromString("#4f87ff"); // client canvas color
        public static Color CanvasRed = (Color)ColorConverter.ConvertFromString("#f6566d"); // client canvas color
        public static Color CanvasGreen = (Color)ColorConverter.ConvertFromString("#4dcf61"); // client canvas color

        // media share
        public static int MediaSharePartition = 200;
        /// <summary>
        /// Uses the file-dialog Filter format: display text, then '|', then ';'-separated patterns.
        /// </summary>
        public static string ImageFilter = "Image files (*.jpg, *.jpeg, *.png) | *.jpg; *.jpeg; *.png";
        /// <summary>
        /// Extensions keep the leading dot, the form that Path.GetExtension returns.
        /// </summary>
        public static List<string> ImageTypeList = new List<string> { ".jpg", ".jpeg", ".png" };
        public static string VideoFilter = "Video files (*.mp4, *.webm, *.mov) | *.mp4; *.webm; *.mov";
        public static List<string> VideoTypeList = new List<string> { ".mp4", ".webm", ".mov" };

        //screenshot
        public static string ScreenshotFormat = ".jpeg";
        /// <summary>
        /// Resolved once at type initialisation, under the user's Pictures folder.
        /// </summary>
        public static string ScreenshotDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + @"\InstaShare 2";

        //camera
        public static int CameraDefaultIndex = 0;
        public static int CameraWidth = 1920;
        public static int CameraHeight = 1080;
        public static int CameraFps = 30; // max 60 fps according to test

        //others
        public static int MoveTimestamp = 10;
        public static string NotifyIcon_Url = "pack://application:,,,/Icons/tray-32.png";
        public static string NotifyIcon_Text = "InstaShare 2";
        /// <summary>
        /// Read from the resources during type initialisation, so it keeps the UI culture active at
        /// that moment and ignores later culture changes.
        /// </summary>
        public static string NotifyIcon_Exit = Properties.Resources.Dialog_Leave;
        public static string SoftwareDownloadLink = "https://www.vendor.example/en-us/business/support/products/ifp/instashare-2/download.html#tab-anchor";

        // website test
        public static string WebUrlStaging = "https://tvservice-api-stage.vendor.example/api/v1/checkAndroidVerInfo";
        public static string WebUrlProduction = "https://tvservice-api.vendor.example/api/v1/checkAndroidVerInfo";
        public static string WebUrlArm64Staging = "https://tvservice-api-stage.vendor.example/api/v1/checkAndroidVerInfo";
        public static string WebUrlArm64Production = "https://tvservice-api.vendor.example/api/v1/checkAndroidVerInfo";
        public static string ApiUrlStaging = "https://instashare2-api-stage.vendor.example/api/v1/log/upload";
        public static string ApiUrlProduction = "https://instashare2-api.vendor.example/api/v1/log/upload";
        public static string ApiUrlArm64Staging = "https://instashare2-api-stage.vendor.example/api/v1/log/upload";
        public static string ApiUrlArm64Production = "https://instashare2-api.vendor.example/api/v1/log/upload";

        // OTA Package name
        public static string PackageNameExe = "InstaShare2_Windows";
        public static string PackageNameMsi = "InstaShare2_Windows_MSI";
        public static string PackageNameArmExe = "InstaShare2_Windows_ARM";
        public static string PackageNameArmMsi = "InstaShare2_Windows_MSI_ARM";
        /// <summary>
        /// Update installers are written under LocalAppDataFolder, and DownloadFile chooses between
        /// these two paths.
        /// </summary>
        public static string DownloadFileExe = LocalAppDataFolder + @"\Update.exe";
        public static string DownloadFileMsi = LocalAppDataFolder + @"\Update.msi";
        public static string NetworkTestFile = LocalAppDataFolder + @"\Test.exe";
        public static int DownloadTimeout = 30000;
        public static int DownloadConnectTimeout = 10000;
        public static int DownloadRetry = 6;
        public static int FileDownloadTimeout = 60;

        // for 'open file in app' function
        public static readonly IReadOnlyList<string> TargetAppKeywords = new List<string>
        {
            "Word", "OneNote", "PowerPoint", "Excel", "Outlook", "Teams", "Microsoft Edge", "Evernote", "Notion",
            "Goodnotes", "Xmind", "WPS", "Google Chrome", "Mozilla Firefox", "Brave", "Opera"
        };

        public static bool EnableLocalizedNameOverrides = false;
        /// <summary>
        /// Each tuple pairs a full executable path with the display name that goes with it.
        /// </summary>
        public static readonly IReadOnlyList<(string appPath, string localizedName)> LocalizedNameOverrides = new List<(string, string)>
        {
            (@"C:\WINDOWS\explorer.exe", "explorer")
        };
    }
}
