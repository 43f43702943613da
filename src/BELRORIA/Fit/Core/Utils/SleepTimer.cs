/*
 * Calls a tick action repeatedly on one background thread, which the constructor creates and
 * starts, while Start and Stop gate the loop through _threadUnblock. The thread sleeps _delay
 * once. On each pass it then waits for _threadUnblock or _threadStop, runs the tick and sleeps
 * before the next pass. Dispose ends the thread through _threadStop, and setting the static
 * GlobalAbort makes every instance's thread return at its next loop check.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BELRORIA.Fit.Core.Utils
{
    public class SleepTimer : IDisposable
    {
        /// <summary>
        /// Shared by all instances and read without a lock; a thread blocked in WaitAny only sees
        /// it after being woken.
        /// </summary>
        public static bool GlobalAbort = false;
        private ManualResetEvent _threadUnblock = new ManualResetEvent(false);
        private ManualResetEvent _threadStop = new ManualResetEvent(false);
        private Stopwatch _stopwatch = new Stopwatch();
        private Action _tick;
        private int _delay;
        private object _controlMutex = new object();
        private Thread _timerThread;
        private bool _adjustDelay;
        public bool IsRunning { get; private set; }


        public SleepTimer(Action tick, int delay, bool adjustDelay = false)
        {
            _tick = tick;
            _delay = delay;
            _adjustDelay = adjustDelay;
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
                    // Lets the thread's WaitAny return, so ticks keep running until Stop resets
                    // the event.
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
            _timerThread = new Thread(o =>
            {
                try
                {
                    WaitHandle[] waitHandles = new WaitHandle[] { _threadUnblock, _threadStop };
                    Thread.Sleep(_delay);

                    _stopwatch.Reset();
                    _stopwatch.Start();
                    while (true)
                    {
                        if (GlobalAbort) return;
                        // WaitAny returns the lowest signaled index, so the stop handle only wins
                        // while _threadUnblock is reset; this is why Dispose calls Stop first.
                        if (WaitHandle.WaitAny(waitHandles) == 1)
                        {
                            //Stop-Signal! exit!
                            _timerThread = null;
                            break;
                        }
                        try
                        {
                            // Tick exceptions are swallowed, so one failing tick does not end the
                            // loop.
                            _tick();
                        }
                        catch
                        {
                        }

                        _stopwatch.Stop();
                        // Time left of this period since the stopwatch last restarted; with _delay
                        // 1000 and 300 ms spent, currentWait is 700, slept only when _adjustDelay
                        // is set and before the fixed _delay sleep.
                        int currentWait = _delay - (int)_stopwatch.ElapsedMilliseconds;
                        _stopwatch.Reset();
                        _stopwatch.Start();

                        if (_adjustDelay)
                        {
                            if (currentWait > 0)
                            {
                                Thread.Sleep(currentWait);
                            }
                            else
                            {
                                Thread.Sleep(0);
                            }
                        }
                        Thread.Sleep(_delay);
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {

                }
                catch (Exception)
                {
                }
            });

            _timerThread.IsBackground = true;
            _timerThread.Start();
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Stop must come before setting _threadStop, so that _threadUnblock is reset
                    // and WaitAny reports index 1.
                    Stop();
                    _threadStop.Set();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
