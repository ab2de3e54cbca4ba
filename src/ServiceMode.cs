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
        WinAndroid,
        Desktop,
        Window,
        FileSharing,
        PPT,
        Music
    }
}
