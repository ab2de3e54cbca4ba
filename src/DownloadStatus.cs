namespace LormeLix
{
    /// <summary>
    /// The outcome of one shared file's download.
    /// </summary>
    public enum DownloadStatus
    {
        None,
        Downloaded,
        Failed,
        Canceled
    }
}
