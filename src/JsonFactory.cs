/*
 * Builds the JSON text messages this client sends for input, annotation, call signalling, media
 * playback, host control, casting, network tests and log upload. Every method replaces the shared
 * _jsonData field with an empty LitJson object, sets its keys and returns the ToJson text, so no
 * keys carry over from an earlier call and no call order is needed. Most messages are told apart
 * by "type", and many also by "cmd" and "action". Some fields come from arguments, while this
 * device's name, IP, uid and similar values are read from Settings.Default, Config and Util at the
 * moment of the call.
 */
using System.Collections.Generic;
using LormeLix.Properties;
using LormeLix.Service;
using LitJson;
using WebRtc.NET.Utils;

namespace LormeLix;

/// <summary>
/// Each method fills the JSON object anew with one message's fields and returns it serialised as a
/// string.
/// </summary>
public class JsonFactory
{
	/// <summary>
	/// Every method starts this object empty, so each result holds only the keys that call
	/// sets. For example, a touch message sent after GetClientInfoJson holds no "uid".
	/// </summary>
	private JsonData _jsonData = new JsonData();

	/// <summary>
	/// The mode string is written as passed. GetTouchJson also carries a "mode" key, so each touch
	/// event repeats the mode rather than relying on an earlier touchMode message.
	/// </summary>
	public string GetTouchModeJson(string mode)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "touchMode";
		_jsonData["mode"] = mode;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// No scaling or clamping is done here, so x and y arrive exactly as given. For example, (1920,
	/// 1080) is written as "x":1920,"y":1080.
	/// </summary>
	public string GetTouchJson(int x, int y, string action, string mode)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "touch";
		_jsonData["x"] = x;
		_jsonData["y"] = y;
		_jsonData["action"] = action;
		_jsonData["mode"] = mode;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// This shares the "annotationConfigure" type with GetAnnotationWidthJson but sets only
	/// "strokeColor". The two messages therefore differ only in which key is present.
	/// </summary>
	public string GetAnnotationColortJson(int color)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "annotationConfigure";
		_jsonData["strokeColor"] = color;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// The width is read from Config.AnnotationWidth when the method is called, not taken as an
	/// argument, so that value must be set before calling.
	/// </summary>
	public string GetAnnotationWidthJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "annotationConfigure";
		_jsonData["strokeWidth"] = Config.AnnotationWidth;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// Clear-all and undo share type "clearAnnotation" and differ only in "action", which is "all"
	/// here and "undo" below. This message is separate from GetClearAllAnnotationJson, which uses
	/// type "hostController".
	/// </summary>
	public string GetClearAnnotationJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "clearAnnotation";
		_jsonData["action"] = "all";
		return _jsonData.ToJson();
	}

	public string GetUndoAnnotationJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "clearAnnotation";
		_jsonData["action"] = "undo";
		return _jsonData.ToJson();
	}

	/// <summary>
	/// The key code is sent as a JSON number under "keyCode". GetKeyBoardJson, by contrast, sends a
	/// string under "action" with type "keyboard".
	/// </summary>
	public string GetKeyPressJson(int keyCode)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "keyPress";
		_jsonData["keyCode"] = keyCode;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// Every value is a snapshot of static state taken at call time. "protocolVersion" and
	/// "compatCode" are fixed at 1, and the two match codes are looked up on Config.MatchCode by
	/// the keys "android" and "windows".
	/// </summary>
	public string GetClientInfoJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "clientInfo";
		_jsonData["protocolVersion"] = 1;
		_jsonData["buildModel"] = SystemDeviceInfo.GetBuildModel();
		_jsonData["OS"] = "windows";
		_jsonData["name"] = Settings.Default.DeviceName;
		_jsonData["screenWidth"] = Util.ScreenResolutionWidth;
		_jsonData["screenHeight"] = Util.ScreenResolutionHeight;
		_jsonData["matchCode"] = Config.MatchCode["android"];
		_jsonData["matchCodeWindows"] = Config.MatchCode["windows"];
		_jsonData["uid"] = Util.Uid;
		_jsonData["display"] = Util.ClientDisplayIndex;
		_jsonData["compatCode"] = 1;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// "codecName" and "category" are written only when they apply. Otherwise those keys are
	/// left out.
	/// </summary>
	public string GetStartCallJson(string direction, string category, string codecName = null)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "startCall";
		_jsonData["direction"] = direction;
		// Only null omits the key; an empty string would still be written as "codecName":"".
		if (codecName != null)
		{
			_jsonData["codecName"] = codecName;
		}
		// The comparison is exact and case-sensitive. For example, direction "down" with category
		// "x" sends no "category", and neither does "Up".
		if (direction == "up")
		{
			_jsonData["category"] = category;
		}
		return _jsonData.ToJson();
	}

	public string GetCandidateJson(string id, int label, string candidate)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "candidate";
		_jsonData["id"] = id;
		_jsonData["label"] = label;
		_jsonData["candidate"] = candidate;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// Offer and answer have the same shape and differ only in "type". The SDP text is written
	/// unchanged.
	/// </summary>
	public string GetOfferJson(string sdp)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "offer";
		_jsonData["sdp"] = sdp;
		return _jsonData.ToJson();
	}

	public string GetAnswerJson(string sdp)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "answer";
		_jsonData["sdp"] = sdp;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// Only "type" is set, so the result is {"type":"bye"}.
	/// </summary>
	public string GetByeJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "bye";
		return _jsonData.ToJson();
	}

	public string GetMediaShareJson(ServiceMode mode, List<MediaInfo> urlList, int index, int currentPartition, int totalPartition, bool supportEncrypt, int startTimeMs = 0)
	{
		_jsonData = new JsonData();
		// Unlike GetMediaIndexJson, a mode other than Image or Video still sends "mediaType", as
		// an empty string.
		string mediaType = "";
		switch (mode)
		{
		case ServiceMode.Image:
			mediaType = "image";
			break;
		case ServiceMode.Video:
			mediaType = "video";
			break;
		}
		_jsonData["type"] = "playMedia";
		_jsonData["mediaType"] = mediaType;
		// "total" counts the items in this call's list, while the partition numbers are passed in
		// separately. For example, 20 items sent as partition 2 of 5 give total 20,
		// currentPartition 2 and totalPartition 5. Index is not checked against the count.
		_jsonData["total"] = urlList.Count;
		_jsonData["index"] = index;
		_jsonData["startTimeMs"] = startTimeMs;
		_jsonData["currentPartition"] = currentPartition;
		_jsonData["totalPartition"] = totalPartition;
		// A fresh "data" object and "list" are made on each call, so the list holds only this
		// call's items.
		_jsonData["data"] = new JsonData();
		_jsonData["data"]["list"] = new JsonData();
		// List entries are added in urlList order.
		foreach (MediaInfo url in urlList)
		{
			JsonData jsonData = new JsonData();
			// With supportEncrypt, only "url" and "thumbnail" pass through
			// AesGcmHelper.AesEncrypt. "media", "fileName" and "fileSize" are plain in both
			// branches.
			if (supportEncrypt)
			{
				jsonData["url"] = AesGcmHelper.AesEncrypt(url.OriginalUrl);
				jsonData["thumbnail"] = AesGcmHelper.AesEncrypt(url.ThumbnailUrl);
			}
			else
			{
				jsonData["url"] = url.OriginalUrl;
				jsonData["thumbnail"] = url.ThumbnailUrl;
			}
			jsonData["media"] = url.FileType;
			jsonData["fileName"] = url.FileName;
			jsonData["fileSize"] = url.FileSize;
			// Add on the "list" entry makes it a JSON array, with one object per MediaInfo.
			_jsonData["data"]["list"].Add(jsonData);
		}
		return _jsonData.ToJson();
	}

	public string GetMediaIndexJson(ServiceMode mode, int index)
	{
		// This shares the "playMedia" type with GetMediaShareJson but carries only "mediaType" and
		// "index". It has no list, total or partition keys.
		_jsonData = new JsonData();
		_jsonData["type"] = "playMedia";
		// No default case, so any other mode sends no "mediaType".
		switch (mode)
		{
		case ServiceMode.Image:
			_jsonData["mediaType"] = "image";
			break;
		case ServiceMode.Video:
			_jsonData["mediaType"] = "video";
			break;
		}
		_jsonData["index"] = index;
		return _jsonData.ToJson();
	}

	public string GetPauseMediaJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "pauseMedia";
		return _jsonData.ToJson();
	}

	public string GetResumeMediaJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "resumeMedia";
		return _jsonData.ToJson();
	}

	/// <summary>
	/// The time is in milliseconds and is written as given. For example, 90000 seeks to ninety
	/// seconds.
	/// </summary>
	public string GetSeekMediaJson(int timeMs)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "seekMedia";
		_jsonData["timeMs"] = timeMs;
		return _jsonData.ToJson();
	}

	public string GetStopMediaJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "stopMedia";
		return _jsonData.ToJson();
	}

	public string GetScreenShotJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "screenshot";
		// The callback id is read from Config.ScreenshotCallbackId at call time.
		_jsonData["callbackId"] = Config.ScreenshotCallbackId;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// Request, abandon and cancel carry this client's own name, IP and uid. Approve and deny set
	/// none of these.
	/// </summary>
	public string GetControlRequestJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "transfer";
		_jsonData["action"] = "request";
		_jsonData["name"] = Settings.Default.DeviceName;
		_jsonData["ip"] = Util.IPByHost;
		_jsonData["uid"] = Util.Uid;
		return _jsonData.ToJson();
	}

	public string GetControlAbandonJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "transfer";
		_jsonData["action"] = "abandon";
		_jsonData["name"] = Settings.Default.DeviceName;
		_jsonData["ip"] = Util.IPByHost;
		_jsonData["uid"] = Util.Uid;
		return _jsonData.ToJson();
	}

	public string GetControlCancelJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "transfer";
		_jsonData["action"] = "cancel";
		_jsonData["name"] = Settings.Default.DeviceName;
		_jsonData["ip"] = Util.IPByHost;
		_jsonData["uid"] = Util.Uid;
		return _jsonData.ToJson();
	}

	public string GetControlApproveJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "transfer";
		_jsonData["action"] = "approve";
		return _jsonData.ToJson();
	}

	public string GetControlDenyJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "transfer";
		_jsonData["action"] = "deny";
		return _jsonData.ToJson();
	}

	/// <summary>
	/// Unlike the transfer request messages, every field here comes from the arguments and nothing
	/// is read from statics. The display index goes under "display", the same key GetClientInfoJson
	/// uses.
	/// </summary>
	public string GetClientRefreshJson(string name, string ip, int status, bool annotation, bool touch, bool visible, string uid, int displayindex)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "clientRefresh";
		_jsonData["action"] = "refreshClient";
		_jsonData["name"] = name;
		_jsonData["ip"] = ip;
		_jsonData["status"] = status;
		_jsonData["annotation"] = annotation;
		_jsonData["touch"] = touch;
		_jsonData["visible"] = visible;
		_jsonData["uid"] = uid;
		_jsonData["display"] = displayindex;
		return _jsonData.ToJson();
	}

	public string GetHostRefreshJson(bool mirrorConfirm, bool connectionWindow, bool isForeground)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "hostRefresh";
		_jsonData["mirrorConfirm"] = mirrorConfirm;
		_jsonData["connectionWindow"] = connectionWindow;
		_jsonData["isForeground"] = isForeground;
		return _jsonData.ToJson();
	}

	public string GetHostRefreshModeJson(string mode, string ip, string name, string uid)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "hostRefresh";
		_jsonData["mode"] = mode;
		_jsonData["ip"] = ip;
		_jsonData["name"] = name;
		_jsonData["uid"] = uid;
		return _jsonData.ToJson();
	}

	public string GetControlTransferJson(string name, string ip, string uid)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "transfer";
		_jsonData["action"] = "transfer";
		_jsonData["name"] = name;
		_jsonData["ip"] = ip;
		_jsonData["uid"] = uid;
		return _jsonData.ToJson();
	}

	public string GetClearAllAnnotationJson()
	{
		// This is a separate message from GetClearAnnotationJson. It uses type "hostController"
		// with cmd "clearAnnotation" and has no "action" key.
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "clearAnnotation";
		return _jsonData.ToJson();
	}

	public string GetDoNotDisturbJson(bool isOpen)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "doNotDisturb";
		_jsonData["cmd"] = "status";
		// Here "action" is a JSON boolean, not a string as in most other messages.
		// GetSynchronizeJson does the same.
		_jsonData["action"] = isOpen;
		return _jsonData.ToJson();
	}

	public string GetDisconnectByIpNameJson(string ip, string name, string uid)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "connection";
		_jsonData["action"] = "disconnect";
		_jsonData["ip"] = ip;
		_jsonData["name"] = name;
		_jsonData["uid"] = uid;
		return _jsonData.ToJson();
	}

	public string GetDisconnectAllJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "hostController";
		_jsonData["cmd"] = "connection";
		_jsonData["action"] = "disconnectAll";
		return _jsonData.ToJson();
	}

	public string GetSynchronizeJson(bool enabled)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "synchronize";
		_jsonData["cmd"] = "status";
		_jsonData["action"] = enabled;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// "synchronization" is a different type from the "synchronize" status message above. It
	/// carries only this client's uid.
	/// </summary>
	public string GetSynchronizationJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "synchronization";
		_jsonData["uid"] = Util.Uid;
		return _jsonData.ToJson();
	}

	public string GetDeviceNameJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "client";
		_jsonData["cmd"] = "update";
		_jsonData["name"] = Settings.Default.DeviceName;
		return _jsonData.ToJson();
	}

	public string GetCastRequestJson(string category, bool isAutoReconnect, string url = "", string castType = "")
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "castRequest";
		_jsonData["cmd"] = "request";
		_jsonData["ip"] = Util.IPByHost;
		_jsonData["name"] = Settings.Default.DeviceName;
		_jsonData["url"] = url;
		_jsonData["category"] = category;
		_jsonData["uid"] = Util.Uid;
		_jsonData["isAutoReconnect"] = isAutoReconnect;
		_jsonData["castType"] = castType;
		return _jsonData.ToJson();
	}

	public string GetCastResponseApproveJson(string ip, string name, string uid)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "castRequest";
		_jsonData["cmd"] = "response";
		_jsonData["action"] = "approve";
		_jsonData["ip"] = ip;
		_jsonData["name"] = name;
		_jsonData["uid"] = uid;
		return _jsonData.ToJson();
	}

	public string GetCastResponseDenyJson(string ip, string name, string uid)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "castRequest";
		_jsonData["cmd"] = "response";
		_jsonData["action"] = "deny";
		_jsonData["ip"] = ip;
		_jsonData["name"] = name;
		_jsonData["uid"] = uid;
		return _jsonData.ToJson();
	}

	public string GetCastResponseCancelJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "castRequest";
		_jsonData["cmd"] = "response";
		_jsonData["action"] = "cancel";
		_jsonData["ip"] = Util.IPByHost;
		_jsonData["name"] = Settings.Default.DeviceName;
		_jsonData["uid"] = Util.Uid;
		return _jsonData.ToJson();
	}

	public string GetConnectPasswordJson(string password)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "connectPassword";
		_jsonData["cmd"] = "request";
		_jsonData["password"] = password;
		return _jsonData.ToJson();
	}

	public string GetStartCallUpTcpJson(int width, int height, string category)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "startCallTcp";
		_jsonData["direction"] = "up";
		_jsonData["codecName"] = "MPEG4";
		_jsonData["captureWidth"] = width;
		_jsonData["captureHeight"] = height;
		_jsonData["category"] = category;
		return _jsonData.ToJson();
	}

	public string GetStartCallDownTcpJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "startCallTcp";
		_jsonData["direction"] = "down";
		return _jsonData.ToJson();
	}

	public string GetStopCallTcpJson(string direction)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "stopCallTcp";
		_jsonData["direction"] = direction;
		return _jsonData.ToJson();
	}

	public string GetConnectionStopJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "connection";
		_jsonData["cmd"] = "stop";
		return _jsonData.ToJson();
	}

	public string GetNetworkTestStartJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "instashare2_network_test";
		_jsonData["action"] = "start";
		return _jsonData.ToJson();
	}

	public string GetNetworkTestStopJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "instashare2_network_test";
		_jsonData["action"] = "stop";
		return _jsonData.ToJson();
	}

	public string GetNetworkTestSynJson(int port)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "instashare2_network_test";
		_jsonData["port"] = port;
		_jsonData["action"] = "syn";
		return _jsonData.ToJson();
	}

	public string GetNetworkTestHttpJson(string url)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "instashare2_network_test";
		_jsonData["action"] = "url_test";
		_jsonData["url"] = url;
		return _jsonData.ToJson();
	}

	public string GetByomStopJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "byom";
		_jsonData["action"] = "stop";
		return _jsonData.ToJson();
	}

	public string GetByomStartJson()
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "byom";
		_jsonData["action"] = "start";
		return _jsonData.ToJson();
	}

	public string GetByomRefreshJson(string mediaType)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "byom";
		_jsonData["action"] = "refresh";
		_jsonData["mediaType"] = mediaType;
		return _jsonData.ToJson();
	}

	/// <summary>
	/// This message sets no "type" key.
	/// </summary>
	public string GetLogUploadJson(string site, string uniqueId, string contentType, string logFile, string size)
	{
		_jsonData = new JsonData();
		// All five values are strings, size included. A size therefore goes out as a JSON string,
		// for example "1024" rather than 1024.
		_jsonData["site"] = site;
		_jsonData["unique_id"] = uniqueId;
		_jsonData["content_type"] = contentType;
		_jsonData["log_file"] = logFile;
		_jsonData["size"] = size;
		return _jsonData.ToJson();
	}

	public string GetClientResolutionJson(int width, int height)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "client";
		_jsonData["cmd"] = "resolution";
		_jsonData["screenWidth"] = width;
		_jsonData["screenHeight"] = height;
		return _jsonData.ToJson();
	}

	public string GetKeyBoardJson(string keycode)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "keyboard";
		_jsonData["action"] = keycode;
		return _jsonData.ToJson();
	}

	public string GetKeepDisplayJson(bool keepDisplay)
	{
		_jsonData = new JsonData();
		_jsonData["type"] = "client";
		_jsonData["cmd"] = "settings";
		_jsonData["keepDisplay"] = keepDisplay;
		return _jsonData.ToJson();
	}
}
