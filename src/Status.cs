namespace LormeLix
{
    /// <summary>
    /// A device's role in the host's control list; the host sends it as an int.
    /// </summary>
    public enum Status
    {
        Host,
        Mirror,
        Cast,
        TxButton,
        Airplay,
        Miracast,
        Chromecast,
        Webcasting,
        Receive,
        Connect
    }
}
