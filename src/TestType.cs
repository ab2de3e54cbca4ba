namespace LormeLix
{
    /// <summary>
    /// The step of the network test that is running.
    /// </summary>
    public enum TestType
    {
        Ping,
        Download,
        ScanPorts
    }
}
