namespace LormeLix
{
    /// <summary>
    /// What the client is sharing or showing at the moment (ServiceManager.CurrentMode).
    /// </summary>
    public enum ServiceMode
    {
        None,
        Mirror,
        Camera,
        Image,
        Video,
        Display,
        Desktop,
        Window,
        FileSharing,
        PPT,
        Music,
        // Another name for the screen mirror, as the receiver handlers test it.
        WinAndroid = Mirror
    }
}
