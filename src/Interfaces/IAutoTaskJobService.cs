using System;
using System.Collections.Generic;

namespace SelneTro.AutoTaskService.Interfaces
{
    /// <summary>
    /// after task service
    /// </summary>
    public interface IAutoTaskJobService : IDisposable
    {
        /// <summary>
        /// add task
        /// </summary>
        /// <param name="task"></param>
        void AddTask(IQueueTask task);

        /// <summary>
        /// add tasks
        /// </summary>
        /// <param name="tasks"></param>
        void AddTask(List<IQueueTask> tasks);


        /// <summary>
        /// remove task
        /// </summary>
        /// <param name="taskId"></param>
        void RemoveTask(string taskId);
    }
}
