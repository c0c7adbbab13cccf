/*
 * Wraps System.Threading.Timer so that a restart or Stop cancels callbacks already queued. Each
 * start records a generation number, Stop raises it, and a firing with a stale number returns
 * without calling Callback. Callback runs outside the lock, so it may restart or stop the same
 * timer.
 */
namespace Janus.Timer
{
    /// <summary>
    /// A named timer that calls Callback with itself on a pool thread, once or repeatedly. Starting
    /// it again replaces the running timer; after Stop no further call is made.
    /// </summary>
    internal class AsyncTimer
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(AsyncTimer).FullName);

        private readonly object _lock = new object();
        private System.Threading.Timer _timer;
        private int _generation;
        private string _name;

        public AsyncTimer(string name)
        {
            _name = name;
        }

        public TimerCallback Callback { get; set; }

        public void CreateTimer(int ms)
        {
            Start(ms, System.Threading.Timeout.Infinite);
        }

        public void CreateTimerWithRepeat(int ms, int repeatMs)
        {
            Start(ms, repeatMs);
        }

        public void Stop()
        {
            lock (_lock)
            {
                _generation++;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void Start(int ms, int repeatMs)
        {
            lock (_lock)
            {
                // Stop takes the same lock again, which Monitor allows on one thread, and it bumps
                // the generation before the new number is captured.
                Stop();
                int generation = _generation;
                _timer = new System.Threading.Timer((state) => Fire(generation), null, ms, repeatMs);
            }
        }

        private void Fire(int generation)
        {
            lock (_lock)
            {
                // A pool thread may enter Fire just as Stop or a restart disposes the timer; this
                // check turns such a late call into nothing.
                if (generation != _generation)
                {
                    return;
                }
            }
            DBG.v("Timer fired: " + _name);
            TimerCallback callback = Callback;
            if (callback != null)
            {
                callback(this);
            }
        }
    }
}
