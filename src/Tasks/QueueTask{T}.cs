/*
 * Wraps an action and the one argument it receives as a queued job that runs once on a thread-pool
 * task. It skips the run if its status is already Cancelled or Completed. Dispose marks the job
 * Cancelled and cancels the optional token source given to the constructor.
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
    public class QueueTask<T> : IQueueTask
    {
        private string _id;
        private CancellationTokenSource _cancellationToken;
        public string Id => _id;
        /// <summary>
        /// action
        /// </summary>
        private Action<T> _action { get; set; }


        /// <summary>
        /// args
        /// </summary>
        private T _parameters { get; set; }

        /// <summary>
        /// status
        /// </summary>
        public AutoTaskTaskStatus Status { get; set; }
        public QueueTask(Action<T> action, T parameters, string id = "", CancellationTokenSource cancellationToken = null)
        {
            _id = id;
            // A null or empty id gets a new GUID written as 32 hex digits without hyphens, which
            // the service compares when adding or removing jobs.
            if (string.IsNullOrEmpty(_id))
            {
                _id = Guid.NewGuid().ToString("N");
            }
            _action = action;
            // The argument is kept from construction and passed to the action when the job runs,
            // not when it is created.
            _parameters = parameters;
            _cancellationToken = cancellationToken;
        }
        /// <summary>
        /// task execute
        /// </summary>
        /// <returns></returns>
        public async Task ExecuteAsync()
        {
            // A job cancelled or already finished returns at once, so the action is never invoked
            // twice by this method.
            if (Status == AutoTaskTaskStatus.Cancelled || Status == AutoTaskTaskStatus.Completed)
            {
                return;
            }
            if (_action != null)
            {
                if (_cancellationToken != null)
                {
                    // Cancelling the token before the task starts makes the await throw
                    // OperationCanceledException; once the action is running the token no longer
                    // stops it.
                    await Task.Run(() =>
                    {
                        _action?.Invoke(_parameters);
                    }, _cancellationToken.Token);
                }
                else
                {
                    await Task.Run(() =>
                    {
                        _action?.Invoke(_parameters);
                    });
                }
            }
        }
        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            // The status is set before the token is cancelled, so ExecuteAsync skips the action
            // and the service keeps Cancelled instead of writing Completed.
            Status = AutoTaskTaskStatus.Cancelled;
            _cancellationToken?.Cancel();
        }
    }
}
