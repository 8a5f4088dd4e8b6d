/*
 * Tests run an AutoTaskJobService through its public calls. Each test passes in a TestLog that
 * records the last entry, queues jobs whose bodies set events or counters, and checks how they
 * run, in what order and with what status. Every wait gives up after Timeout. HoldSlot and the two
 * custom IQueueTask classes put a one-slot service into states that are hard to reach otherwise: a
 * slot held open, a job the loop has taken, a job removed while it is being marked Running, and a
 * loop that throws.
 */
using SelneTro.AutoTaskService.Interfaces;
using SelneTro.AutoTaskService.Tasks;
using SelneTro.LogFactory;
using SelneTro.LogFactory.ITF;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelneTro.AutoTaskService.Tests
{
    public class AutoTaskJobServiceTests
    {
        /// <summary>
        /// In milliseconds; a job that never runs fails the test after 30 seconds instead of
        /// hanging the run.
        /// </summary>
        private const int Timeout = 30000;

        /// <summary>
        /// Keeps only the latest entry, because each call overwrites the fields; Logged stays set
        /// after the first call.
        /// </summary>
        private class TestLog : ILog
        {
            public readonly ManualResetEventSlim Logged = new ManualResetEventSlim();
            public LogType Type;
            public string Message;
            public Exception Exception;

            public void Log(LogType type, string message, Exception ex)
            {
                Type = type;
                Message = message;
                Exception = ex;
                // Set comes last, so a test woken by Logged finds the fields already written.
                Logged.Set();
            }
        }

        /// <summary>
        /// A caller's own job whose Status throws, so the queue loop fails.
        /// </summary>
        private class BrokenTask : IQueueTask
        {
            /// <summary>
            /// Every read throws, and the setter discards values.
            /// </summary>
            public AutoTaskTaskStatus Status { get => throw new InvalidOperationException("broken"); set { } }
            public string Id => "broken";
            public Task ExecuteAsync() => Task.CompletedTask;
            public void Dispose() { }
        }

        /// <summary>
        /// A caller's own job that has RemoveTask called for it from another thread while the
        /// loop marks it Running.
        /// </summary>
        private class RemovedWhenTakenTask : IQueueTask
        {
            private AutoTaskTaskStatus _status;
            public AutoTaskJobService Service;
            public bool Ran;
            public AutoTaskTaskStatus Status
            {
                get => _status;
                set
                {
                    if (value == AutoTaskTaskStatus.Running)
                    {
                        // The removal runs on another thread, as a concurrent caller's would, and
                        // the setter blocks at most 500 ms for it.
                        Task.Run(() => Service.RemoveTask(Id)).Wait(500);
                    }
                    // The value is stored after the removal, so a Cancelled written by Dispose
                    // during that call is replaced by Running; the test's wait for Cancelled then
                    // passes only if the job is cancelled again later.
                    _status = value;
                }
            }
            public string Id => "taken";
            public Task ExecuteAsync() { Ran = true; return Task.CompletedTask; }
            /// <summary>
            /// Dispose sets Cancelled, the status the removal test waits for.
            /// </summary>
            public void Dispose() => _status = AutoTaskTaskStatus.Cancelled;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // SpinUntil returns false when Timeout passes first, which fails the assertion.
            Assert.True(SpinWait.SpinUntil(condition, Timeout));
        }

        /// <summary>
        /// Fills the only slot of a one-slot service with a job held by the returned gate, and a
        /// second job that the loop has already taken, so jobs added next wait in the queue.
        /// </summary>
        private static ManualResetEventSlim HoldSlot(AutoTaskJobService service, out QueueTask held)
        {
            var gate = new ManualResetEventSlim();
            var started = new ManualResetEventSlim();
            var taken = new QueueTask(() => { });
            // Held signals that it has started, then blocks on the gate, keeping the only slot
            // busy.
            held = new QueueTask(() => { started.Set(); gate.Wait(); });
            service.AddTask(held);
            // Adding held first makes it the job that takes the slot.
            service.AddTask(taken);
            Assert.True(started.Wait(Timeout));
            // Taken shows Running while the slot is still held, so the loop has taken it from the
            // queue; later jobs stay queued.
            WaitFor(() => taken.Status == AutoTaskTaskStatus.Running);
            return gate;
        }

        [Fact]
        public void AddedJobRunsWithoutStartAndEndsCompleted()
        {
            using var service = new AutoTaskJobService(new TestLog());
            var ran = new ManualResetEventSlim();
            // The method group ran.Set serves as the job's Action.
            var task = new QueueTask(ran.Set);
            service.AddTask(task);
            Assert.True(ran.Wait(Timeout));
            // The status is polled separately because ran is set inside the job body, before the
            // service can mark the job Completed.
            WaitFor(() => task.Status == AutoTaskTaskStatus.Completed);
        }

        [Fact]
        public void GenericJobRunsWithItsParameters()
        {
            using var service = new AutoTaskJobService(new TestLog());
            var ran = new ManualResetEventSlim();
            string received = null;
            service.AddTask(new QueueTask<string>(p => { received = p; ran.Set(); }, "hello"));
            Assert.True(ran.Wait(Timeout));
            Assert.Equal("hello", received);
        }

        [Fact]
        public void BatchRunsEveryJobAndEmptyInputsChangeNothing()
        {
            using var service = new AutoTaskJobService(new TestLog());
            // A null job, a null list, an empty list and an unknown Id on an empty queue are
            // expected not to throw or block the batch that follows.
            service.AddTask((IQueueTask)null);
            service.AddTask((List<IQueueTask>)null);
            service.AddTask(new List<IQueueTask>());
            service.RemoveTask("unknown");
            var done = new CountdownEvent(3);
            service.AddTask(new List<IQueueTask>
            {
                new QueueTask(() => done.Signal()),
                new QueueTask(() => done.Signal()),
                new QueueTask(() => done.Signal())
            });
            service.RemoveTask("unknown");
            Assert.True(done.Wait(Timeout));
        }

        [Theory]
        [InlineData(2, 2)]
        [InlineData(0, 10)]
        public void NoMoreThanTaskCountJobsRunSideBySide(int taskCount, int slots)
        {
            // With (0, 10), the test expects ten jobs side by side when taskCount is 0.
            using var service = new AutoTaskJobService(new TestLog(), taskCount);
            var gate = new ManualResetEventSlim();
            var done = new CountdownEvent(slots + 1);
            int running = 0;
            // The loop queues slots + 1 jobs, one more than can run; with (2, 2) that is three
            // jobs, of which two should start.
            for (int i = 0; i <= slots; i++)
            {
                service.AddTask(new QueueTask(() => { Interlocked.Increment(ref running); gate.Wait(); done.Signal(); }));
            }
            WaitFor(() => Volatile.Read(ref running) == slots);
            // The pause gives the extra job time to start, so an unchanged count shows it is held
            // back.
            Thread.Sleep(300);
            Assert.Equal(slots, Volatile.Read(ref running));
            // Opening the gate ends the running jobs, which lets the extra one run and finish the
            // countdown.
            gate.Set();
            Assert.True(done.Wait(Timeout));
        }

        [Fact]
        public void JobThatThrowsIsLoggedEndsCompletedAndFreesItsSlot()
        {
            var failing = new QueueTask(() => throw new InvalidOperationException("job failed"));
            var ran = new ManualResetEventSlim();
            var log = new TestLog();
            // With one slot, the second job runs only if the failing job gives its slot back.
            using var service = new AutoTaskJobService(log, 1);
            service.AddTask(failing);
            service.AddTask(new QueueTask(ran.Set));
            Assert.True(ran.Wait(Timeout));
            // A job that throws is still expected to end Completed.
            Assert.Equal(AutoTaskTaskStatus.Completed, failing.Status);
            Assert.True(log.Logged.Wait(Timeout));
            Assert.Equal("job failed", log.Exception.Message);
        }

        [Fact]
        public void SameIdCancelsTheWaitingJob()
        {
            using var service = new AutoTaskJobService(new TestLog(), 1);
            // The held slot keeps the next two jobs queued while the Id clash happens.
            var gate = HoldSlot(service, out _);
            var oldSource = new CancellationTokenSource();
            bool oldRan = false;
            var ran = new ManualResetEventSlim();
            // Passing its own token source lets the test see the cancellation.
            var oldTask = new QueueTask(() => oldRan = true, "job", oldSource);
            service.AddTask(oldTask);
            service.AddTask(new QueueTask(ran.Set, "job"));
            // Checked right after AddTask returns, so the old job must be cancelled within that
            // call.
            Assert.Equal(AutoTaskTaskStatus.Cancelled, oldTask.Status);
            Assert.True(oldSource.IsCancellationRequested);
            gate.Set();
            Assert.True(ran.Wait(Timeout));
            Assert.False(oldRan);
        }

        [Fact]
        public void RemoveTaskCancelsTheWaitingJob()
        {
            using var service = new AutoTaskJobService(new TestLog(), 1);
            var gate = HoldSlot(service, out _);
            var source = new CancellationTokenSource();
            bool removedRan = false;
            var ran = new ManualResetEventSlim();
            service.AddTask(new QueueTask(() => removedRan = true, "removed", source));
            service.AddTask(new QueueTask(ran.Set));
            service.RemoveTask("removed");
            // Checked right after RemoveTask returns, so the cancellation must happen within that
            // call.
            Assert.True(source.IsCancellationRequested);
            gate.Set();
            Assert.True(ran.Wait(Timeout));
            Assert.False(removedRan);
        }

        [Fact]
        public void RemoveTaskWhileTheLoopTakesTheJobStopsIt()
        {
            using var service = new AutoTaskJobService(new TestLog(), 1);
            var gate = new ManualResetEventSlim();
            var started = new ManualResetEventSlim();
            // This job takes the slot alone, so the custom job is the next one the loop takes.
            service.AddTask(new QueueTask(() => { started.Set(); gate.Wait(); }));
            Assert.True(started.Wait(Timeout));
            var taken = new RemovedWhenTakenTask { Service = service };
            var ran = new ManualResetEventSlim();
            service.AddTask(taken);
            service.AddTask(new QueueTask(ran.Set));
            WaitFor(() => taken.Status == AutoTaskTaskStatus.Cancelled);
            gate.Set();
            Assert.True(ran.Wait(Timeout));
            // Ran stays false, so ExecuteAsync was never called on the removed job.
            Assert.False(taken.Ran);
        }

        [Fact]
        public void ClearDropsWaitingJobsAndLetsTheRunningOneFinish()
        {
            using var service = new AutoTaskJobService(new TestLog(), 1);
            // Held is returned so the test can wait until the running job ends.
            var gate = HoldSlot(service, out var held);
            bool droppedRan = false;
            service.AddTask(new QueueTask(() => droppedRan = true));
            service.Clear();
            gate.Set();
            // Clear must leave the running job alone, so it still ends Completed.
            WaitFor(() => held.Status == AutoTaskTaskStatus.Completed);
            var ran = new ManualResetEventSlim();
            // The service must still take jobs after Clear.
            service.AddTask(new QueueTask(ran.Set));
            Assert.True(ran.Wait(Timeout));
            Assert.False(droppedRan);
        }

        [Fact]
        public void DisposedServiceRunsNoNewJob()
        {
            var service = new AutoTaskJobService(new TestLog());
            service.Dispose();
            bool ran = false;
            // AddTask on a disposed service is expected not to throw.
            service.AddTask(new QueueTask(() => ran = true));
            Thread.Sleep(300);
            Assert.False(ran);
        }

        [Fact]
        public void DisposeEndsALoopWaitingForASlot()
        {
            var log = new TestLog();
            var service = new AutoTaskJobService(log, 1);
            var gate = HoldSlot(service, out _);
            // Dispose lands while the loop holds taken and waits for the slot.
            service.Dispose();
            Assert.True(log.Logged.Wait(Timeout));
            // Any OperationCanceledException or subclass counts.
            Assert.IsAssignableFrom<OperationCanceledException>(log.Exception);
            // Opening the gate lets the held job's body return.
            gate.Set();
        }

        [Fact]
        public void LoopExceptionIsLoggedAndStopsTheLoop()
        {
            var log = new TestLog();
            using var service = new AutoTaskJobService(log);
            service.AddTask(new BrokenTask());
            Assert.True(log.Logged.Wait(Timeout));
            Assert.Equal(LogType.Error, log.Type);
            // The message is "AutoTaskJobService Exception." followed by the exception's own
            // message.
            Assert.Equal("AutoTaskJobService Exception.broken", log.Message);
            Assert.IsType<InvalidOperationException>(log.Exception);
            bool ran = false;
            // A job added after the loop failed must not run, so the loop is not restarted.
            service.AddTask(new QueueTask(() => ran = true));
            Thread.Sleep(300);
            Assert.False(ran);
        }

        [Fact]
        public async Task QueueTaskRunsOnItsOwnOnlyWhenNotCancelledOrCompleted()
        {
            int runs = 0;
            // ExecuteAsync runs the action without a service.
            await new QueueTask(() => runs++).ExecuteAsync();
            Assert.Equal(1, runs);

            var source = new CancellationTokenSource();
            var disposed = new QueueTask(() => runs++, "", source);
            // Dispose cancels the job's source, so the next ExecuteAsync skips the action.
            disposed.Dispose();
            await disposed.ExecuteAsync();
            Assert.True(source.IsCancellationRequested);

            // A job already marked Completed is skipped.
            var completed = new QueueTask(() => runs++) { Status = AutoTaskTaskStatus.Completed };
            await completed.ExecuteAsync();

            var cancelledSource = new CancellationTokenSource();
            cancelledSource.Cancel();
            // An already-cancelled source makes ExecuteAsync throw instead of running.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new QueueTask(() => runs++, "", cancelledSource).ExecuteAsync());
            // Runs is still 1, so only the first job ran.
            Assert.Equal(1, runs);
        }
    }
}
