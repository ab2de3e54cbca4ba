/*
 * Holds fixed strings and a few integers that name JSON fields and the values those fields can
 * take. They are grouped into regions: labels, message types, modes, actions, commands, statuses,
 * and small value sets such as categories, codecs and file types. Nothing here runs or keeps
 * state, and every member is a public const read as JsonConfig.Name. The compiler copies each
 * const literal into every place that uses it, so another assembly only sees a changed value after
 * it is rebuilt. Many constants in different regions hold the same text, so the text alone does
 * not show which constant produced it.
 */
using System;

namespace LormeLix
{
    /// <summary>
    /// Has no constructor, methods or instance fields; it only gives the constants below a shared
    /// prefix.
    /// </summary>
    public class JsonConfig
    {
        #region Label

        /// <summary>
        /// Each string here is the literal key text, so renaming an identifier is harmless but
        /// editing a value changes every key built from it.
        /// </summary>
        public const string LabelType = "type";
        public const string LabelMode = "mode";
        public const string LabelX = "x";
        public const string LabelY = "y";
        public const string LabelAction = "action";
        public const string LabelKeyCode = "keyCode";
        /// <summary>
        /// The identifier and its text are spelled differently, so searching for the key text will
        /// not find this name.
        /// </summary>
        public const string LabelProtocalVersion = "protocolVersion";
        public const string LabelBuildModel = "buildModel";
        /// <summary>
        /// The only label whose text is fully uppercase; ordinary string equality is
        /// case-sensitive, so "os" would not equal this value.
        /// </summary>
        public const string LabelOS = "OS";
        public const string LabelName = "name";
        public const string LabelHostName = "hostName";
        /// <summary>
        /// LabelHostUid and LabelUid (45) both hold "uid", so either one names the same key, and
        /// the two cannot both be case labels in one switch.
        /// </summary>
        public const string LabelHostUid = "uid";
        public const string LabelIsLandscape = "isLandscape";
        public const string LabelIsSupportByom = "isSupportByom";
        public const string LabelScreenWidth = "screenWidth";
        public const string LabelScreenHeight = "screenHeight";
        public const string LabelClientIP = "clientIP";
        public const string LabelMiraIdentifier = "miraIdentifier";
        public const string LabelDirection = "direction";
        public const string LabelID = "id";
        public const string LabelLabel = "label";
        public const string LabelCandidate = "candidate";
        public const string LabelSdp = "sdp";
        public const string LabelMediaType = "mediaType";
        public const string LabelMedia = "media";
        public const string LabelUrl = "url";
        public const string LabelThumbnail = "thumbnail";
        public const string LabelFileSize = "fileSize";
        public const string LabelFileName = "fileName";
        public const string LabelFileType = "fileType";
        public const string LabelClientName = "clientName";
        public const string LabelCallbackId = "callbackId";
        public const string LabelCmd = "cmd";
        public const string LabelDeviceName = "deviceName";
        public const string LabelIP = "ip";
        public const string LabelUid = "uid";
        public const string LabelIsAutoReconnect = "isAutoReconnect";
        public const string LabelIsAvailable = "isAvailable";
        public const string LabelMirrorConfirm = "mirrorConfirm";
        public const string LabelConnectionWindow = "connectionWindow";
        public const string LabelIsForeground = "isForeground";
        public const string LabelMirrorConfirmEnable = "mirrorConfirmEnable";
        public const string LabelConnectionWindowEnable = "connectionWindowEnable";
        public const string LabelSynchronizationEnable = "synchronizationEnable";
        public const string LabelData = "data";
        public const string LabelList = "list";
        public const string LabelStatus = "status";
        public const string LabelSwitch = "switch";
        public const string LabelAnnotation = "annotation";
        public const string LabelTouch = "touch";
        public const string LabelVisible = "visible";
        public const string LabelIsRemoteUser = "isRemoteUser";
        public const string LabelDisplay = "display";
        public const string LabelTotal = "total";
        public const string LabelConnection = "connection";
        public const string LabelControllerName = "controllerName";
        public const string LabelIndex = "index";
        public const string LabelTimeMs = "timeMs";
        public const string LabelDuration = "duration";
        public const string LabelStartTimeMs = "startTimeMs";
        public const string LabelCategory = "category";
        public const string LabelCastType = "castType";
        public const string LabelMatchCode = "matchCode";
        public const string LabelMatchCodeWindows = "matchCodeWindows";
        public const string LabelIfpName = "ifpName";
        public const string LabelPassword = "password";
        public const string LabelResult = "result";
        public const string LabelCurrentPartition = "currentPartition";
        public const string LabelTotalPartition = "totalPartition";
        public const string LabelCodecName = "codecName";
        public const string LabelCaptureWidth = "captureWidth";
        public const string LabelCaptureHeight = "captureHeight";
        public const string LabelResolution = "resolution";
        public const string LabelFps = "fps";
        public const string LabelMinimumBitrate = "minimumBitrate";
        public const string LabelMaximumBitrate = "maximumBitrate";
        public const string LabelSynchronize = "synchronize";
        public const string LabelAms = "ams";
        public const string LabelIsRestrictedUser = "isRestrictedUser";
        public const string LabelSite = "site";
        /// <summary>
        /// unique_id, content_type and log_file use underscores, unlike the camelCase labels around
        /// them; the underscores are part of the text and must stay.
        /// </summary>
        public const string LabelUniqueId = "unique_id";
        public const string LabelContentType = "content_type";
        public const string LabelLogFile = "log_file";
        public const string LabelSize = "size";
        public const string LabelCoordinates = "coordinates";
        public const string LabelSupportMode = "supportMode";
        public const string LabelSplitMode = "splitMode";
        public const string LabelSplitCount = "splitCount";
        public const string LabelSupportVideoFormat = "supportVideoFormat";
        public const string LabelWidth = "width";
        public const string LabelHeight = "height";
        public const string LabelCodec = "codec";
        public const string LabelPort = "port";
        public const string LabelIsHighResolution = "isHighResolution";
        public const string LabelSynchronizationMode = "synchronizationMode";
        /// <summary>
        /// Same text as AnnotationStrokeWidth (220), so a value built from either constant is
        /// identical.
        /// </summary>
        public const string LabelStrokeWidth = "strokeWidth";
        /// <summary>
        /// The text starts with "is" but the identifier does not; LabelSupportShareMedia (114)
        /// follows the same pattern, so search by the text when tracing these keys.
        /// </summary>
        public const string LabelSupportScreenshot = "isSupportScreenshot";
        public const string LabelIsOpen = "isOpen";
        public const string LabelHostIp = "hostIp";
        public const string LabelExist = "exist";
        public const string LabelKeepDisplay = "keepDisplay";
        public const string LabelErrorCode = "errorCode";
        public const string LabelUserName = "userName";
        public const string LabelCompatCode = "compatCode";
        public const string LabelSupportShareMedia = "isSupportShareMedia";

        #endregion

        #region Type

        /// <summary>
        /// Several type values repeat text from other regions: TypeTouch and TypeAnnotation equal
        /// LabelTouch, LabelAnnotation, ModeTouch and ModeAnnotation, and TypeCandidate and
        /// TypeSynchronize equal LabelCandidate and LabelSynchronize.
        /// </summary>
        public const string TypeAnnotationConfigure = "annotationConfigure";

        public const string TypeTouchMode = "touchMode";

        public const string TypeTouch = "touch";

        public const string TypeAnnotation = "annotation";

        public const string TypeClearAnnotation = "clearAnnotation";

        public const string TypeHostTouch = "hostTouch";

        public const string TypeHostMultiTouch = "hostMultiTouch";

        public const string TypeKeyPress = "keyPress";

        public const string TypeKeyboard = "keyboard";

        public const string TypeHostInfo = "hostInfo";

        public const string TypeClientInfo = "clientInfo";

        public const string TypeStartCall = "startCall";

        public const string TypeStartCallTcp = "startCallTcp";

        public const string TypeStopCallTcp = "stopCallTcp";

        public const string TypeStopCall = "stopCall";

        /// <summary>
        /// offer, answer (156) and candidate (154), together with LabelSdp, are the names WebRTC
        /// uses for session descriptions and ICE candidates.
        /// </summary>
        public const string TypeOffer = "offer";

        public const string TypeReady = "ready";

        public const string TypeCandidate = "candidate";

        public const string TypeAnswer = "answer";

        public const string TypeBye = "bye";

        public const string TypeScreenShot = "screenshot";

        public const string TypeCallback = "callback";

        public const string TypePlayMedia = "playMedia";

        public const string TypePauseMedia = "pauseMedia";

        public const string TypeResumeMedia = "resumeMedia";

        public const string TypeSeekMedia = "seekMedia";

        public const string TypeStopMedia = "stopMedia";

        public const string TypeMediaPlayBackTime = "mediaPlaybackTime";

        public const string TypeMediaPlayBackStatus = "mediaPlaybackStatus";

        public const string TypeMediaPlayBackError = "mediaPlaybackError";

        public const string TypeShareMedia = "shareMedia";

        public const string TypeHost = "host";

        public const string TypeHostController = "hostController";

        public const string TypeCastRequest = "castRequest";

        public const string TypeConnectPassword = "connectPassword";

        public const string TypeCast = "cast";

        public const string TypeAudio = "audio";

        public const string TypeDoNotDisturb = "doNotDisturb";

        public const string TypeConnection = "connection";

        public const string TypeSynchronize = "synchronize";

        public const string TypeSynchronization = "synchronization";

        public const string TypeClient = "client";

        /// <summary>
        /// Unlike the other type values, instashare2_network_test (206) uses underscores.
        /// </summary>
        public const string TypeInstaShare2 = "instashare2";

        public const string TypeInstaShare2NetworkTest = "instashare2_network_test";

        public const string TypeWebRtc = "webrtc";

        public const string TypeAuthorizationMode = "authorizationMode";

        public const string TypeByom = "byom";

        #endregion

        #region Annotation

        public const string AnnotationStrokeColor = "strokeColor";

        public const string AnnotationStrokeWidth = "strokeWidth";

        #endregion

        #region Mode

        /// <summary>
        /// ModeAnnotation and ModeTouch share their text with the matching Type and Label
        /// constants; the split, fullscreen and floating values appear only in this region.
        /// </summary>
        public const string ModeAnnotation = "annotation";

        public const string ModeTouchPad = "touchPad";

        public const string ModeTouch = "touch";

        public const string ModeMouse = "mouse";

        public const string ModeSplit = "split";

        public const string ModeFullScreen = "fullscreen";

        public const string ModeFloating = "floating";

        #endregion

        #region Action

        /// <summary>
        /// ActionUp and ActionDown hold the same text as DirectionUp and DirectionDown (329, 331),
        /// so one switch cannot list an Action and a Direction constant with equal text as separate
        /// cases.
        /// </summary>
        public const string ActionHover = "hover";

        public const string ActionDown = "down";

        public const string ActionUp = "up";

        public const string ActionLeft = "left";

        public const string ActionRight = "right";

        public const string ActionMove = "move";

        public const string ActionRequest = "request";

        public const string ActionApprove = "approve";

        public const string ActionDeny = "deny";

        public const string ActionAbandon = "abandon";

        public const string ActionCancel = "cancel";

        /// <summary>
        /// "all" also appears as MediaTypeAll and CategoryAll.
        /// </summary>
        public const string ActionAll = "all";

        public const string ActionUndo = "undo";

        public const string ActionFeedback = "feedback";

        /// <summary>
        /// Many actions share their text with a Cmd constant: transfer, forbid, close, update,
        /// enable, disable, stop and status each appear in both regions.
        /// </summary>
        public const string ActionTransfer = "transfer";

        public const string ActionForbid = "forbid";

        public const string ActionClose = "close";

        public const string ActionUpdate = "update";

        public const string ActionRefresh = "refresh";

        public const string ActionRefreshConnection = "refreshConnection";

        public const string ActionRefreshAll = "refreshAll";

        public const string ActionRefreshClient = "refreshClient";

        public const string ActionEnable = "enable";

        public const string ActionDisable = "disable";

        public const string ActionDisconnect = "disconnect";

        public const string ActionDisconnectAll = "disconnectAll";

        public const string ActionStart = "start";

        public const string ActionStop = "stop";

        public const string ActionReady = "ready";

        public const string ActionInuse = "inuse";

        public const string ActionSyn = "syn";

        public const string ActionAck = "ack";

        /// <summary>
        /// Uses underscores and equals CmdUrlTest (385).
        /// </summary>
        public const string ActionUrlTest = "url_test";

        public const string ActionError = "error";

        public const string ActionStatus = "status";

        #endregion

        #region Default Value

        /// <summary>
        /// KeyCodeBackKey, KeyCodeHomePage and ProtocalVersion are the only int members; every
        /// other constant in the class is a string.
        /// </summary>
        public const int KeyCodeBackKey = 158;

        public const int KeyCodeHomePage = 172;

        /// <summary>
        /// A change to this value is compiled into each caller, so assemblies built earlier keep
        /// the old number.
        /// </summary>
        public const int ProtocalVersion = 1;

        /// <summary>
        /// Same text as OSWindows (473).
        /// </summary>
        public const string ClientInfoOS = "windows";
        #endregion

        #region Direction

        public const string DirectionUp = "up";

        public const string DirectionDown = "down";

        #endregion

        #region MediaType

        /// <summary>
        /// image, video and camera also appear in the Category region (415 to 421), and image and
        /// video also appear as FileTypeImage and FileTypeVideo (496, 497).
        /// </summary>
        public const string MediaTypeImage = "image";

        public const string MediaTypeVideo = "video";

        public const string MediaTypeAudio = "audio";

        public const string MediaTypeCamera = "camera";

        public const string MediaTypeAll = "all";

        #endregion

        #region Cmd

        /// <summary>
        /// CmdStatus also equals LabelStatus, CmdConnection equals LabelConnection and
        /// TypeConnection, and CmdResolution equals LabelResolution.
        /// </summary>
        public const string CmdTransfer = "transfer";

        public const string CmdHostRefresh = "hostRefresh";

        public const string CmdClientRefresh = "clientRefresh";

        public const string CmdClearAnnotation = "clearAnnotation";

        public const string CmdRequest = "request";

        public const string CmdResponse = "response";

        public const string CmdAuthentication = "authentication";

        public const string CmdResolution = "resolution";

        public const string CmdMute = "mute";

        public const string CmdStatus = "status";

        public const string CmdPermission = "permission";

        public const string CmdForbid = "forbid";

        public const string CmdStop = "stop";

        public const string CmdConnection = "connection";

        public const string CmdUpdate = "update";

        /// <summary>
        /// CmdHttpTest is camelCase while CmdUrlTest (385) uses an underscore; each text has to be
        /// used exactly as written.
        /// </summary>
        public const string CmdHttpTest = "httpTest";

        public const string CmdClose = "close";

        public const string CmdUrlTest = "url_test";

        public const string CmdSettings = "settings";

        public const string CmdEnable = "enable";

        public const string CmdDisable = "disable";

        #endregion

        #region Status

        /// <summary>
        /// Three status strings; nothing in this class ties them to any particular key.
        /// </summary>
        public const string StatusPlay = "play";

        public const string StatusPause = "pause";

        public const string StatusComplete = "complete";

        #endregion

        #region Switch

        /// <summary>
        /// These are strings rather than booleans, so a JSON true or false would not equal "on" or
        /// "off".
        /// </summary>
        public const string SwitchOn = "on";

        public const string SwitchOff = "off";

        #endregion

        #region Category

        public const string CategoryVideo = "video";

        public const string CategoryImage = "image";

        public const string CategoryScreen = "screen";

        public const string CategoryCamera = "camera";

        /// <summary>
        /// airplay, miracast and chromecast are the names of well-known screen-casting protocols;
        /// CategoryWebcastingScreen (433) uses an underscore.
        /// </summary>
        public const string CategoryAirplay = "airplay";

        public const string CategoryMiracast = "miracast";

        public const string CategoryChromecast = "chromecast";

        public const string CategoryTx = "tx";

        public const string CategoryDocument = "document";

        public const string CategoryWebcastingScreen = "webcasting_screen";

        public const string CategoryAll = "all";

        #endregion

        #region CastType

        /// <summary>
        /// Three cast types; none of their text occurs in any other region.
        /// </summary>
        public const string CastTypeDuplicate = "duplicate";

        public const string CastTypeExtend = "extend";

        public const string CastTypeWindow = "window";

        #endregion

        #region Result

        /// <summary>
        /// The failure value is "failed", not "failure" or "fail", so a check must use exactly this
        /// text.
        /// </summary>
        public const string ResultSuccess = "success";

        public const string ResultFailed = "failed";

        #endregion

        #region Codec

        /// <summary>
        /// The codec names are uppercase, as codecs are usually written, except CodecDefault, which
        /// is lowercase "default".
        /// </summary>
        public const string CodecVP8 = "VP8";

        public const string CodecVP9 = "VP9";

        public const string CodecH264 = "H264";

        public const string CodecMPEG4 = "MPEG4";

        public const string CodecDefault = "default";

        #endregion

        #region OS

        /// <summary>
        /// Two OS values; OSWindows matches ClientInfoOS.
        /// </summary>
        public const string OSWindows = "windows";

        public const string OSAndroid = "android";

        #endregion

        #region SplitMode

        /// <summary>
        /// Two split-mode values; nothing in this class links them to LabelSplitMode or
        /// LabelSplitCount.
        /// </summary>
        public const string SplitModeSmart = "smart";

        public const string SplitModeFix = "fix";

        #endregion

        #region Synchronization Mode

        /// <summary>
        /// SynchronizationModeWebRtc (491) holds the same text as TypeWebRtc.
        /// </summary>
        public const string SynchronizationModeTcp = "tcp";

        public const string SynchronizationModeWebRtc = "webrtc";

        #endregion

        #region File Type
        /// <summary>
        /// word, ppt, pdf and excel occur only in this region, while image and video are shared
        /// with MediaType and Category.
        /// </summary>
        public const string FileTypeImage = "image";
        public const string FileTypeVideo = "video";
        public const string FileTypeWord = "word";
        public const string FileTypePpt = "ppt";
        public const string FileTypePdf = "pdf";
        public const string FileTypeExcel = "excel";
        #endregion

    }
}
