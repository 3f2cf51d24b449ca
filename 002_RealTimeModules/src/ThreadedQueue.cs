/*
 * Runs an action over work items on a fixed pool of threads and lets a caller wait until
 * everything enqueued has been processed. Enqueue pushes an item, clears the completion flag and
 * signals a manual-reset event that wakes all idle workers. Each worker dequeues one item at a
 * time, records it as in progress, runs the action, and sets the completion flag once both the
 * queue and the in-progress list are empty. Syncronize spins until that flag is set, and Shutdown
 * signals a second event and joins every thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace RealTimeModules
{
    public class ThreadedQueue<T> where T : class
    {
        /// <summary>
        /// Called concurrently from several workers, so it must tolerate parallel calls.
        /// </summary>
        private readonly Action<T> _threadFunction;
        private readonly bool _showDebugInfo;

        private readonly Queue<T> _queue = new Queue<T>();
        private readonly List<T> _inProgressList = new List<T>();
        private readonly IList<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Stays signaled while work may exist, so every waiting worker wakes; only a worker that
        /// finds the queue empty resets it.
        /// </summary>
        private readonly ManualResetEvent _startProcessingEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts true, so Syncronize returns at once before anything has been enqueued.
        /// </summary>
        private volatile bool _processingCompleted = true;

        private readonly IDictionary<Thread, ThreadStatistics> _threadStatistics = new Dictionary<Thread, ThreadStatistics>();

        /// <summary>
        /// A threadsCount of zero or less means one thread per processor, for example 4 threads on
        /// a four-core machine. Threads start here, in the constructor.
        /// </summary>
        public ThreadedQueue(Action<T> threadFunction, bool showDebugInfo = false, int threadsCount = 0)
        {
            _threadFunction = threadFunction;
            _showDebugInfo = showDebugInfo;

            if (threadsCount <= 0)
                threadsCount = Environment.ProcessorCount;

            DebugHelper.Debug("[ThreadedQueue] Creating {0} threads.", threadsCount);

            for (int i = 0; i < threadsCount; i++)
            {
                var thread = new Thread(ThreadFunction);
                _threads.Add(thread);

                // Statistics are kept for every thread, so GetThreadStatistics returns timings.
                _threadStatistics.Add(thread, new ThreadStatistics(thread.ManagedThreadId, false));

                thread.Start(_threadStatistics[thread]);
            }
        }

        public IList<ThreadStatistics> GetThreadStatistics()
        {
            return new List<ThreadStatistics>(_threadStatistics.Values);
        }

        public void Enqueue(T workItem)
        {
            lock (_queue)
            {
                _queue.Enqueue(workItem);
                // The flag is cleared under the same lock the workers use for their completion
                // check, so no worker can mark the queue finished after this item was added.
                _processingCompleted = false;
                _startProcessingEvent.Set();
            }
        }

        public void Shutdown()
        {
            if (_showDebugInfo)
                DebugHelper.Debug("[ThreadedQueue] Signaling threads to be shut down.");

            // WaitAny returns the lowest signaled index, so while the start event is still set
            // workers keep taking items, and the queue drains before they exit.
            _shutdownEvent.Set();

            foreach (var thread in _threads)
            {
                thread.Join();
            }

            if (_showDebugInfo)
                DebugHelper.Debug("[ThreadedQueue] Threads are shut down.");
        }

        public void Syncronize()
        {
            if (_showDebugInfo)
                DebugHelper.Debug("[ThreadedQueue] Waiting for processing to be completed");

            while (!_processingCompleted)
            {
                // Sleep(0) yields the time slice while spinning; nothing here times out.
                Thread.Sleep(0);
            }

            if (_showDebugInfo)
                DebugHelper.Debug("[ThreadedQueue] Processing is completed");
        }

        private void ThreadFunction(object data)
        {
            var statistics = (ThreadStatistics)data;
            statistics.StartThread();

            while (true)
            {
                statistics.BeginWait();

                // Index 0 is the start event and index 1 is the shutdown event.
                var index = WaitHandle.WaitAny(new WaitHandle[] {_startProcessingEvent, _shutdownEvent});

                statistics.EndWait();

                if (index == 1)
                    break;

                T workItem;
                lock (_queue)
                {
                    if (_showDebugInfo)
                        DebugHelper.Debug("[ThreadedQueue] Worker thread: {0} elements are in queue.", _queue.Count);

                    if (_queue.Count > 0)
                    {
                        workItem = _queue.Dequeue();

                        // The item is marked in progress before the queue lock is released, so
                        // another worker cannot see both collections empty while this item is
                        // running.
                        lock(_inProgressList)
                            _inProgressList.Add(workItem);
                    }
                    else
                    {
                        // Resetting when the queue is empty makes idle workers block instead of
                        // spinning.
                        _startProcessingEvent.Reset();
                        continue;
                    }
                }

                statistics.BeginPayload();
                _threadFunction(workItem);
                statistics.EndPayload();

                lock (_inProgressList)
                {
                    _inProgressList.Remove(workItem);

                    if (_showDebugInfo)
                        DebugHelper.Debug("[ThreadedQueue] Worker thread: {0} elements are in 'in progress' list .", _inProgressList.Count);
                }

                lock (_queue)
                {
                    // Both collections must be empty. For example, if A finishes while B is still
                    // running, the queue count is 0 but the in-progress count is 1, so the flag
                    // stays false until B finishes.
                    if (_queue.Count == 0)
                    {
                        if (_showDebugInfo)
                            DebugHelper.Debug("[ThreadedQueue] Worker thread: Zero elements are in queue.");

                        lock (_inProgressList)
                        {
                            if (_inProgressList.Count == 0)
                            {
                                if (_showDebugInfo)
                                    DebugHelper.Debug("[ThreadedQueue] Worker thread: zero elements are in 'in progress' list .");

                                _processingCompleted = true;
                            }
                        }
                    }
                }
            }

            statistics.EndThread();
        }
    }

    /// <summary>
    /// Times a worker's life. Work time is everything outside waits and includes the payload, and
    /// when throttle is true no stopwatches are created and every method returns at once.
    /// </summary>
    public class ThreadStatistics
    {
        private readonly Stopwatch _watchTotal;
        private readonly Stopwatch _watchWait;
        private readonly Stopwatch _watchWork;
        private readonly Stopwatch _watchPayload;
        private readonly bool _throttle;

        public ThreadStatistics(int threadId, bool throttle)
        {
            ThreadId = threadId;

            _throttle = throttle;
            if (!_throttle)
            {
                _watchPayload = new Stopwatch();
                _watchWork = new Stopwatch();
                _watchWait = new Stopwatch();
                _watchTotal = new Stopwatch();
            }
        }

        public int ThreadId { get; private set; }

        internal void StartThread()
        {
            if (_throttle) return;
            _watchTotal.Start();
            _watchWork.Start();
        }

        internal void BeginWait()
        {
            if (_throttle) return;
            _watchWork.Stop();
            _watchWait.Start();
        }

        internal void EndWait()
        {
            if (_throttle) return;
            _watchWork.Start();
            _watchWait.Stop();
        }

        internal void EndThread()
        {
            if (_throttle) return;
            _watchTotal.Stop();
            _watchWait.Stop();
            _watchWork.Stop();
        }

        internal void BeginPayload()
        {
            if (_throttle) return;
            // Reset on each item, so PayloadTime reflects only the most recent item.
            _watchPayload.Reset();
            _watchPayload.Start();
        }

        internal void EndPayload()
        {
            if (_throttle) return;
            _watchPayload.Stop();
        }

        public long TotalRuntime { get { return _watchTotal.ElapsedMilliseconds; } }
        public long WaitTime { get { return _watchWait.ElapsedMilliseconds; } }
        public long WorkTime { get { return _watchWork.ElapsedMilliseconds; } }
        public long PayloadTime { get { return _watchPayload.ElapsedMilliseconds; } }
    }
}
