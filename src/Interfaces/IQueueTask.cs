/*
 * Declares the four job states and the contract every queued job exposes: an id, a status the
 * service sets, an async run and a cancel.
 */
using System.Threading.Tasks;

namespace SelneTro.AutoTaskService.Interfaces
{
    /// <summary>
    /// status
    /// </summary>
    public enum AutoTaskTaskStatus
    {
        Initialized,
        Running,
        Cancelled,
        Completed
    }
    public interface IQueueTask
    {
        AutoTaskTaskStatus Status { get; set; }
        string Id { get; }
        Task ExecuteAsync();
        void Dispose();
    }
}
