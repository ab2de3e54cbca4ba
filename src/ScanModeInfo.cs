using System;

namespace LormeLix
{
    /// <summary>
    /// One port check for binding; each setter goes through SetField on Notifier so views see
    /// changes.
    /// </summary>
    public class ScanModeInfo : Notifier
    {
        ScanModeType _type;
        public ScanModeType Type
        {
            set { SetField(ref _type, value); }
            get { return _type; }
        }

        int _port;
        public int Port
        {
            set { SetField(ref _port, value); }
            get { return _port; }
        }

        string _description;
        public string Description
        {
            set { SetField(ref _description, value); }
            get { return _description; }
        }

        ScanModeResult _result;
        public ScanModeResult Result
        {
            set { SetField(ref _result, value); }
            get { return _result; }
        }
    }

    /// <summary>
    /// Scanning is the first member, so a new check reports Scanning until a result is set.
    /// </summary>
    public enum ScanModeResult
    {
        Scanning, Success, Fail, LocationPermissionRequired
    }

    public enum ScanModeType
    {
        TCP, UDP, UDPBroadcast, MulticastUDP, HTTP, WebSocket, P2P
    }
}
