/*
 * Any thread can enqueue actions or tasks into one static queue shared by all instances. They run
 * only while some instance's Coroutine is being stepped, so nothing runs before that coroutine
 * starts. SetMainThread must be called on the main thread before tasks can run inline, because the
 * stored id starts at -1.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BELRORIA.Fit.Unity.Utilities
{
    /// <summary>
    /// Runs queued actions and tasks on Unity's main thread, from a coroutine that drains the queue
    /// once a frame.
    /// </summary>
    public class UnityMainThreadTaskScheduler : TaskScheduler
    {
        public new static TaskScheduler Default { get; } = new UnityMainThreadTaskScheduler();

        private static readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();
        private static int _mainThreadId = -1;
        private bool _cancelled;

        public bool IsRunning { get; private set; }

        public static void SetMainThread()
        {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static void QueueAction(Action action)
        {
            _actions.Enqueue(action);
        }

        public IEnumerator Coroutine()
        {
            IsRunning = true;
            _cancelled = false;
            while (!_cancelled)
            {
                // This loop also runs actions queued by earlier actions in the same frame. An
                // exception in one action is logged and does not stop the rest.
                while (_actions.TryDequeue(out var action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogError($"Exception in a main thread action: {e}");
                    }
                }
                yield return null;
            }
            IsRunning = false;
        }

        public void Cancel()
        {
            // Takes effect at the next loop check, after the current frame's yield, so IsRunning
            // stays true until then.
            _cancelled = true;
        }

        protected override void QueueTask(Task task)
        {
            QueueAction(() => TryExecuteTask(task));
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Runs inline only on the recorded main thread; anywhere else the task stays queued
            // for the coroutine.
            return Thread.CurrentThread.ManagedThreadId == _mainThreadId && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return null;
        }
    }
}
