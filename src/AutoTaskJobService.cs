using SelneTro.AutoTaskService.Interfaces;
using SelneTro.LogFactory;
using SelneTro.LogFactory.ITF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelneTro.AutoTaskService
{
    /// <summary>
    /// after task service
    /// </summary>
    public class AutoTaskJobService : IAutoTaskJobService
    {
        /// <summary>
        /// One lock shared by every instance of the service, so separate queues also block each
        /// other while adding, taking, pruning or removing.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Cancellation Token
        /// </summary>
        private CancellationTokenSource _cancellationToken;

        /// <summary>
        /// tasks
        /// </summary>
        private List<IQueueTask> _actionQueue;
        /// <summary>
        /// Task Count
        /// </summary>
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// number of tasks
        /// </summary>
        private int _taskCount = 10;
        /// <summary>
        /// log
        /// </summary>
        private ILog _logger;

        /// <summary>
        /// Task Service 
        /// </summary>
        /// <param name="taskCount">Default 10 </param>
        public AutoTaskJobService(ILog logger, int taskCount = 10)
        {
            _logger = logger;
            _cancellationToken = new CancellationTokenSource();
            _actionQueue = new List<IQueueTask>();
            if (_taskCount != taskCount && taskCount > 0)
            {
                _taskCount = taskCount;
            }
            // The semaphore is sized from _taskCount after the check, so zero or a negative count
            // keeps the default of 10.
            _semaphore = new SemaphoreSlim(_taskCount, _taskCount);
            // The queue loop starts as soon as the service is built, so jobs added right after
            // construction are picked up without a separate start call.
            Run();
        }

        /// <summary>
        /// add taks
        /// </summary>
        /// <param name="task"></param>
        public void AddTask(IQueueTask task)
        {
            if (task == null) { return; }
            lock (_lockObject)
            {
                // A job with the same id is only marked cancelled, not removed; both stay in the
                // list until CheckUpTask prunes the cancelled one.
                _actionQueue.ForEach(t =>
                {
                    if (t.Id == task.Id)
                    {
                        t.Dispose();
                    }
                });
                _actionQueue.Add(task);
            }
        }

        /// <summary>
        /// add tasks
        /// </summary>
        /// <param name="tasks"></param>
        public void AddTask(List<IQueueTask> tasks)
        {
            if (tasks == null || tasks.Count <= 0) { return; }
            foreach (var task in tasks)
            {
                AddTask(task);
            }
        }

        /// <summary>
        /// take a task
        /// </summary>
        /// <returns></returns>
        private IQueueTask TakeQueueTask()
        {
            // This count is read outside the lock as a cheap early exit; the check is repeated
            // inside the lock because another thread may change the list in between.
            if (_actionQueue.Count > 0)
            {
                lock (_lockObject)
                {
                    if (_actionQueue.Count > 0)
                    {
                        // Jobs are taken in the order they were added; Running, Cancelled and
                        // Completed jobs are skipped, so a job is only handed out once. The job is
                        // marked Running under the lock, so a cancel made right after it is taken
                        // is not overwritten.
                        var queueTask = _actionQueue.FirstOrDefault(t => t.Status == AutoTaskTaskStatus.Initialized);
                        if (queueTask != null)
                        {
                            queueTask.Status = AutoTaskTaskStatus.Running;
                        }
                        return queueTask;
                    }
                }
            }
            return null;
        }

        private void Run()
        {
            Task.Factory.StartNew(ExecuteQueue, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// execute task
        /// </summary>
        private void ExecuteQueue()
        {
            try
            {
                while (true)
                {
                    if (_cancellationToken.Token.IsCancellationRequested)
                    {
                        return;
                    }
                    var queueTask = TakeQueueTask();
                    if (queueTask != null)
                    {
                        // The job was marked Running when taken, so the next pass cannot take
                        // the same job again while this thread is blocked.
                        // Blocks the loop once taskCount jobs are running; each finished job
                        // releases one slot in ExecuteTaskAsync. Dispose cancels the wait.
                        _semaphore.Wait(_cancellationToken.Token);
                        // Not awaited, so jobs run side by side; an exception thrown by the job is
                        // not seen by this loop and is logged in ExecuteTaskAsync.
                        ExecuteTaskAsync(queueTask);
                    }
                    else
                    {
                        // Short pause when nothing is ready, so an empty queue does not spin a
                        // full core.
                        Thread.Sleep(50);
                    }
                    // Pruning runs on every pass, so finished and cancelled jobs leave the list
                    // within one loop cycle.
                    CheckUpTask();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop for good, including the OperationCanceledException
                // from Wait after Dispose; no new jobs run after that.
                _logger?.Log(LogType.Error, "AutoTaskJobService Exception."+ex.Message, ex);
            }

        }
        /// <summary>
        /// run a task
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private async Task ExecuteTaskAsync(IQueueTask task)
        {
            try
            {
                // A job cancelled between being taken and getting here is skipped, but its slot is
                // still released below.
                if (task.Status == AutoTaskTaskStatus.Running)
                {
                    await task.ExecuteAsync();

                }
            }
            catch (Exception ex)
            {
                _logger?.Log(LogType.Error, $"AutoTaskJobService task {task.Id} Exception." + ex.Message, ex);
            }
            finally
            {
                // A job cancelled while it ran stays Cancelled; everything else, including a job
                // that threw, becomes Completed so it gets pruned.
                if (task.Status != AutoTaskTaskStatus.Cancelled)
                {
                    task.Status = AutoTaskTaskStatus.Completed;
                }
                _semaphore.Release();
            }
        }

        /// <summary>
        /// check task
        /// </summary>
        private void CheckUpTask()
        {
            if (_actionQueue.Count == 0)
            {
                return;
            }
            lock (_lockObject)
            {
                if (_actionQueue.Count == 0)
                {
                    return;
                }
                _actionQueue.RemoveAll(t => t.Status == AutoTaskTaskStatus.Completed || t.Status == AutoTaskTaskStatus.Cancelled);
            }
        }

        /// <summary>
        /// remove task
        /// </summary>
        /// <param name="taskId"></param>
        public void RemoveTask(string taskId)
        {
            if (_actionQueue.Count == 0)
            {
                return;
            }
            lock (_lockObject)
            {
                if (_actionQueue.Count == 0)
                {
                    return;
                }
                // Only marks matching jobs cancelled; the list entry is removed later by
                // CheckUpTask.
                _actionQueue.ForEach(t =>
                {
                    if (t.Id == taskId)
                    {
                        t.Dispose();
                    }
                });
            }
        }

        /// <summary>
        /// remove all task
        /// </summary>
        public void Clear()
        {
            lock (_lockObject)
            {
                // Jobs already running keep running and still release their slot when they finish.
                _actionQueue.Clear();
            }
        }
        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            // Cancel stops the loop at its next check, and a loop blocked in Wait is woken with an
            // OperationCanceledException and ends through the catch.
            _cancellationToken?.Cancel();
            _semaphore?.Dispose();
        }
    }
}
