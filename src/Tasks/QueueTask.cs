/*
 * Wraps a parameterless action as a queued job that runs it once on a thread-pool task. It skips
 * the run if its status is already Cancelled or Completed. Dispose marks the job Cancelled and
 * cancels the optional token source given to the constructor.
 */
using SelneTro.AutoTaskService.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelneTro.AutoTaskService.Tasks
{
    /// <summary>
    /// task
    /// </summary>
    public class QueueTask : IQueueTask
    {
        private string _id;
        private CancellationTokenSource _cancellationToken;
        public string Id => _id;
        /// <summary>
        /// status
        /// </summary>
        public AutoTaskTaskStatus Status { get; set; }

        /// <summary>
        /// action
        /// </summary>
        private Action _action { get; set; }
        public QueueTask(Action action, string id = "", CancellationTokenSource cancellationToken = null)
        {
            _id = id;
            // A null or empty id is replaced by a new GUID written as 32 hex digits without
            // hyphens, so AddTask and RemoveTask always have an id to match.
            if (string.IsNullOrEmpty(_id))
            {
                _id = Guid.NewGuid().ToString("N");
            }
            _action = action;
            _cancellationToken = cancellationToken;
        }
        /// <summary>
        /// task execute
        /// </summary>
        /// <returns></returns>
        public async Task ExecuteAsync()
        {
            // A job cancelled or finished before the service runs it returns here without invoking
            // the action.
            if (Status == AutoTaskTaskStatus.Cancelled || Status == AutoTaskTaskStatus.Completed)
            {
                return;
            }
            if (_action != null)
            {
                if (_cancellationToken != null)
                {
                    // The token only keeps the action from starting; if it is cancelled first, the
                    // await throws OperationCanceledException to the caller, while a running
                    // action goes on.
                    await Task.Run(() =>
                    {
                        _action?.Invoke();
                    }, _cancellationToken.Token);
                }
                else
                {
                    await Task.Run(() =>
                    {
                        _action?.Invoke();
                    });
                }
            }
        }
        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            // Setting Cancelled first makes a later ExecuteAsync skip the action and keeps the
            // service's finally block from marking the job Completed.
            Status = AutoTaskTaskStatus.Cancelled;
            _cancellationToken?.Cancel();
        }
    }
}
