/*
 * Builds a one-slot job service that writes its log to the console, and queues single jobs, a
 * batch, a second job with the Id "report" that is already waiting, and a removal of "cleanup". It
 * then waits up to ten seconds for every job to reach Completed or Cancelled, prints each job's Id
 * and status, and disposes the service.
 */
using SelneTro.AutoTaskService;
using SelneTro.AutoTaskService.Interfaces;
using SelneTro.AutoTaskService.Tasks;
using SelneTro.LogFactory;
using SelneTro.LogFactory.ITF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SelneTro.AutoTaskService.Example
{
    /// <summary>
    /// writes the service's log to the console
    /// </summary>
    public class ConsoleLog : ILog
    {
        public void Log(LogType type, string message, Exception ex)
        {
            // The exception argument is not written, so a logged failure shows only its level and
            // message.
            Console.WriteLine($"[{type}] {message}");
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // The second argument caps the number of jobs running side by side, so the sleeping
            // first job keeps the jobs after it queued.
            var service = new AutoTaskJobService(new ConsoleLog(), 1);
            var jobs = new List<IQueueTask>
            {
                // holds the only slot for a moment, so the jobs below wait in the queue
                new QueueTask(() => { Thread.Sleep(300); Console.WriteLine("ran: first job"); }),
                new QueueTask<string>(name => Console.WriteLine($"ran: hello {name}"), "world")
            };
            jobs.ForEach(service.AddTask);

            var batch = new List<IQueueTask>
            {
                new QueueTask(() => Console.WriteLine("ran: batch job 1")),
                new QueueTask(() => Console.WriteLine("ran: old report"), "report"),
                new QueueTask(() => Console.WriteLine("ran: cleanup"), "cleanup")
            };
            // The list overload queues the whole batch in one call.
            service.AddTask(batch);
            // Batch jobs go into the local list too, so the final wait and printout cover them.
            jobs.AddRange(batch);

            var newReport = new QueueTask(() => Console.WriteLine("ran: new report"), "report");
            // Another waiting job already has the Id "report"; the tests expect the waiting one to
            // end Cancelled and never run.
            service.AddTask(newReport);
            jobs.Add(newReport);
            service.RemoveTask("cleanup");

            // If ten seconds pass first, SpinUntil returns false and the statuses are printed
            // anyway.
            SpinWait.SpinUntil(() => jobs.All(j => j.Status == AutoTaskTaskStatus.Completed || j.Status == AutoTaskTaskStatus.Cancelled), 10000);
            foreach (var job in jobs)
            {
                Console.WriteLine($"{job.Id}: {job.Status}");
            }
            service.Dispose();
        }
    }
}
