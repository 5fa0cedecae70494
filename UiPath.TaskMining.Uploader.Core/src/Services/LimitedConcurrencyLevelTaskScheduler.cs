/*
 * Runs queued tasks on thread-pool workers while keeping no more than the given number running at
 * once, taking them in queue order. QueueTask appends to the linked list and starts a new worker
 * only while fewer than the limit are alive. Each worker runs RunWorker, which removes and runs
 * tasks from the head until it finds the list empty and then retires. The list doubles as the lock
 * for the queue and the worker count, so counting, enqueueing and retiring never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// Runs the tasks queued to it on the thread pool, no more than the given number at once, in the order queued.
/// </summary>
public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
{
    /// <summary>
    /// Set only for the duration of RunWorker, so it tells a worker of some instance of this
    /// scheduler apart from any other thread.
    /// </summary>
    [ThreadStatic]
    private static bool _isWorkerThread;

    private readonly LinkedList<Task> _queue = new();

    private readonly int _maxDegreeOfParallelism;

    /// <summary>
    /// Live workers; read and changed only under the _queue lock.
    /// </summary>
    private int _workersCount;

    public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
    {
        if (maxDegreeOfParallelism < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
        }

        _maxDegreeOfParallelism = maxDegreeOfParallelism;
    }

    public override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

    protected override void QueueTask(Task task)
    {
        lock (_queue)
        {
            _queue.AddLast(task);
            // With a limit of 2 and three tasks queued in quick succession, the first two start
            // workers and the third waits until one of them returns to the head of the list.
            if (_workersCount < _maxDegreeOfParallelism)
            {
                _workersCount++;
                ThreadPool.UnsafeQueueUserWorkItem(_ => RunWorker(), null);
            }
        }
    }

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        // Inline only on this scheduler's own workers, so the limit holds.
        if (!_isWorkerThread)
        {
            return false;
        }

        // A task already in the list must be taken out first; otherwise a worker could later run
        // it a second time.
        if (taskWasPreviouslyQueued && !TryDequeue(task))
        {
            return false;
        }

        return TryExecuteTask(task);
    }

    protected override bool TryDequeue(Task task)
    {
        lock (_queue)
        {
            return _queue.Remove(task);
        }
    }

    protected override IEnumerable<Task> GetScheduledTasks()
    {
        lock (_queue)
        {
            return _queue.ToArray();
        }
    }

    private void RunWorker()
    {
        _isWorkerThread = true;
        try
        {
            while (true)
            {
                Task task;
                lock (_queue)
                {
                    // The worker retires under the same lock QueueTask takes, so a task added just
                    // after this sees the lower count and starts a new worker rather than being
                    // stranded.
                    if (_queue.Count == 0)
                    {
                        _workersCount--;
                        return;
                    }

                    task = _queue.First.Value;
                    _queue.RemoveFirst();
                }

                // Runs outside the lock so other threads can queue and dequeue while the task
                // runs.
                TryExecuteTask(task);
            }
        }
        finally
        {
            // Pool threads are reused by other work, so the flag is cleared before the thread goes
            // back.
            _isWorkerThread = false;
        }
    }
}
