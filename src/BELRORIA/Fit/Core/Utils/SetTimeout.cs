/*
 * Runs an action once after a delay on its own thread, with restart and cancel. The first Set
 * starts the thread. A later Set while the thread waits stores the new action and delay and
 * signals _resetEvent, so the wait starts over. Clear signals _cancelEvent, so the thread ends
 * without running the action. The fields are changed under _mutex.
 */
using System;
using System.Threading;

namespace BELRORIA.Fit.Core.Utils
{
    public class SetTimeout
    {
        private object _mutex = new object();
        private ManualResetEvent _cancelEvent = new ManualResetEvent(false);
        private ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private Thread _waitThread;
        private int _timeoutMs;
        private Action _action;

        public bool IsSet
        {
            get
            {
                lock (_mutex)
                {
                    // True while a wait thread exists and no cancel is pending; a cleared timeout
                    // reads false even before its thread has exited.
                    return _waitThread != null && !_cancelEvent.WaitOne(0);
                }
            }
        }

        public void Set(Action action, int timeoutMs)
        {
            lock (_mutex)
            {
                _timeoutMs = timeoutMs;
                _action = action;
                if (_waitThread == null)
                {
                    _waitThread = new Thread(o =>
                    {
                        while (true)
                        {
                            // Cancel wins over reset. After the wait, both events are checked
                            // again under the lock, since Set or Clear may have changed them after
                            // the wait ended.
                            WaitHandle.WaitAny(new[] { _cancelEvent, _resetEvent }, _timeoutMs);
                            lock (_mutex)
                            {
                                try
                                {
                                    bool isReset = false;
                                    bool isCancel = false;
                                    if (_cancelEvent.WaitOne(0)) isCancel = true;
                                    else if (_resetEvent.WaitOne(0)) isReset = true;

                                    if (isReset)
                                    {
                                        // Restarts the wait with the latest _timeoutMs and
                                        // _action; the finally block still runs on continue and
                                        // clears _resetEvent, so the next wait is not woken at
                                        // once.
                                        continue;
                                    }
                                    if (!isCancel)
                                    {
                                        try
                                        {
                                            // Runs while _mutex is held, so Set, Clear and IsSet
                                            // on other threads block until it returns; exceptions
                                            // from the action are swallowed.
                                            _action();
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    // Clearing the cancel flag and the thread reference lets the
                                    // next Set start a fresh thread.
                                    _cancelEvent.Reset();
                                    _waitThread = null;
                                    break;
                                }
                                finally
                                {
                                    _resetEvent.Reset();
                                }
                            }
                        }
                    });

                    _waitThread.Start();
                }
                else
                {
                    // Rearms an existing wait: a pending Clear is undone and the thread restarts
                    // its wait.
                    _cancelEvent.Reset();
                    _resetEvent.Set();
                }
            }
        }

        public void Clear()
        {
            lock (_mutex)
            {
                if (_waitThread != null)
                {
                    _cancelEvent.Set();
                }
            }
        }
    }
}
