/*
 * Pairs a new WebRTC conductor with a cancellation source and a connection flag, all created
 * together with the session.
 */
using System.Threading;
using WebRtc.NET;

namespace LormeLix
{
    public class WebRtcSession
    {
        public bool IsConnect = false;
        public readonly ManagedConductor WebRtc;
        public readonly CancellationTokenSource Cancel;

        public WebRtcSession()
        {
            WebRtc = new ManagedConductor();
            Cancel = new CancellationTokenSource();
        }
    }
}
