using System;
using System.Threading.Tasks;

namespace LormeLix
{
    /// <summary>
    /// Runs the enqueued actions one after another, in the order they were enqueued, off the
    /// caller's thread. The returned task completes when that action has run.
    /// </summary>
    public class SerialQueue
    {
        private readonly object _lock = new object();

        private Task _last = Task.CompletedTask;

        public Task Enqueue(Action action)
        {
            lock (_lock)
            {
                _last = _last.ContinueWith(_ => action(), TaskScheduler.Default);
                return _last;
            }
        }
    }
}
