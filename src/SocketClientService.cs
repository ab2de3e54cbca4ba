namespace LormeLix
{
    /// <summary>
    /// Received messages are passed as object, so handlers must cast them themselves.
    /// </summary>
    public delegate void SocketClientServiceCallback(SocketClientService context, object msg);
}
