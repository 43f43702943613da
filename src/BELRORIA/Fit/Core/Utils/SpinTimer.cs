/*
 * Ticks an action at a fixed start-to-start interval, with finer timing than plain sleeping. The
 * thread created in the constructor checks the stopwatch, sleeps 1 ms while more than 2 ms remain
 * and yields near the deadline. Start restarts the stopwatch and sets _threadUnblock, so the first
 * tick comes about _delay ms later; Stop resets the event and the thread blocks in WaitAny. The
 * loop exits when WaitAny returns index 1, which needs _threadStop signaled while _threadUnblock
 * is not.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BELRORIA.Fit.Core.Utils
{
    public partial class SpinTimer : ITimer, IDisposable
    {
        private ManualResetEvent _threadUnblock = new ManualResetEvent(false);
        private ManualResetEvent _threadStop = new ManualResetEvent(false);
        private Stopwatch _stopwatch = new Stopwatch();
        private Action _tick;
        private int _delay;
        private object _controlMutex = new object();
        private Thread _timerThread;
        public bool IsRunning { get; private set; }


        public SpinTimer(Action tick, int delay)
        {
            _tick = tick;
            _delay = delay;
            InitTimerThread();
        }

        public void Start()
        {
            lock (_controlMutex)
            {
                if (!IsRunning)
                {
                    _stopwatch.Reset();
                    _stopwatch.Start();
                    _threadUnblock.Set();
                    IsRunning = true;
                }
            }
        }

        public void Stop()
        {
            lock (_controlMutex)
            {
                if (IsRunning)
                {
                    _stopwatch.Stop();
                    _stopwatch.Reset();
                    _threadUnblock.Reset();
                    IsRunning = false;
                }
            }
        }

        private void InitTimerThread()
        {
            // The thread runs RunTimerLoop.
            _timerThread = new Thread(RunTimerLoop);
            _timerThread.Start();
        }

        /// <summary>
        /// The timer thread: waits while stopped, ticks once every _delay ms while running, and
        /// ends when disposed.
        /// </summary>
        private void RunTimerLoop()
        {
            // Background, so a running loop does not keep the process alive.
            Thread.CurrentThread.IsBackground = true;
            WaitHandle[] waitHandles = new WaitHandle[] { _threadUnblock, _threadStop };
            while (WaitHandle.WaitAny(waitHandles) != 1)
            {
                if (!IsTickDue())
                {
                    // Example with _delay 10: at 7 ms elapsed 3 ms remain, so it sleeps 1 ms; at 8
                    // ms only 2 remain, so it yields.
                    if (_delay - _stopwatch.ElapsedMilliseconds > 2)
                        Thread.Sleep(1);
                    else
                        Thread.Yield();
                    continue;
                }
                // Restarting before the tick counts the tick's own run time toward the next
                // interval, so a slow tick does not stretch the period unless it takes longer than
                // _delay.
                _stopwatch.Restart();
                try
                {
                    _tick();
                }
                catch
                {
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only signals _threadStop; IsRunning and _threadUnblock are left as they are.
                    _threadStop.Set();
                }

                disposedValue = true;
            }
        }
        private bool IsTickDue()
        {
            return _stopwatch.ElapsedMilliseconds >= _delay;
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
