/*
 * Tests ModuleBase through a small subclass that drives a task or container and answers each input
 * with the objects stored under Organs. Within a started process, data can be pushed
 * synchronously, which returns that data's results, or asynchronously and gathered later by data
 * id. Per-data and per-process timeouts produce null results without blocking the data that
 * follow. Unknown or ended processes are refused, and Dispose passes down to the tasks and their
 * networks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// A user's module: it drives the tasks it is given and answers with their organs.
        /// </summary>
        private class OrganModule : ModuleBase
        {
            public OrganModule(ITaskContainer tasks)
            {
                _tasks = tasks;
                // The base class's handler is attached to the tasks' finish event, which is the
                // path by which finished inputs reach the module.
                _tasks.NotifyProcessFinish += OnTaskProcessFinish;
            }

            /// <summary>
            /// The results are read straight from the Organs extend data and cast, so they are
            /// whatever the organ task stored.
            /// </summary>
            protected override IDetectedObject[] GetModelResults(IInputData e) => (IDetectedObject[])e.ExtendDatas["Organs"];
        }

        private static UserTask OrganTask(string label = "Liver") => new UserTask("Organs", "Organs", (image, r, pre, index) =>
        {
            // The 20 ms sleep keeps results from being ready at the very moment a push is made.
            Thread.Sleep(20);
            return new IDetectedObject[] { Make.Object("Organs", label) };
        });

        private static SequenceTaskContainer Tasks() => new SequenceTaskContainer(new List<ITaskContainer> { OrganTask() });

        [Fact]
        public void PushOnePieceOfDataReturnsTheResultsOfThatData()
        {
            var module = new OrganModule(Tasks());
            string processId = module.StartProcess();

            var results = module.PushOnePieceOfData(processId, Make.Input());

            Assert.Equal("Liver", Assert.Single(results).Label.Name);
        }

        [Fact]
        public void ATaskThatFinishesBeforeItsRequestIsRegisteredIsStillAnswered()
        {
            // With no sleep, the task can finish before the module has registered the request; the
            // loop below repeats that race.
            var module = new OrganModule(new UserTask("Organs", "Organs", (image, r, pre, index) => new IDetectedObject[] { Make.Object("Organs", "Liver") }));
            string processId = module.StartProcess();

            // Each of the 3000 pushes must still come back with exactly one result, whichever side
            // wins the race.
            for (int i = 0; i < 3000; i++)
            {
                Assert.Single(module.PushOnePieceOfData(processId, Make.Input()));
            }
            module.EndProcess(processId);
        }

        [Fact]
        public void ADataThatTimesOutHasNoResultAndTheNextIsStillAnswered()
        {
            var gate = new ManualResetEventSlim();
            var module = new OrganModule(new UserTask("Organs", "Organs", (image, r, pre, index) =>
            {
                gate.Wait(3000);
                return new IDetectedObject[] { Make.Object("Organs", "Liver") };
            }));
            // Both timeouts are far shorter than the gate's 3 s, so the first push and the
            // asynchronous process each time out while the task is held.
            module.TimeOutMillisecondsForOneData = 50;
            module.TimeOutMillisecondsForOneProcess = 50;
            string processId = module.StartProcess();
            string asyncId = module.StartProcess();

            Assert.Null(module.PushOnePieceOfData(processId, Make.Input()));
            module.PushOnePieceOfDataAsync(asyncId, Make.Input());
            // After the process timeout, the one data id is listed, with a null result.
            Assert.Null(Assert.Single(module.GetProcessResults(asyncId)).Value);
            gate.Set();
            // Once the gate is open, the held work can finish; the new push then waits behind it
            // and the asynchronous input, so the per-data limit is raised to leave room.
            module.TimeOutMillisecondsForOneData = 5000;

            Assert.Single(module.PushOnePieceOfData(processId, Make.Input()));
        }

        [Fact]
        public void GetProcessResultsReturnsEveryResultByDataId()
        {
            var module = new OrganModule(Tasks());
            string processId = module.StartProcess();
            var inputs = new[] { Make.Input(), Make.Input() };

            foreach (var input in inputs)
            {
                module.PushOnePieceOfDataAsync(processId, input);
            }
            var results = module.GetProcessResults(processId);

            // The result keys are exactly the DataIds of the pushed inputs.
            Assert.Equal(inputs.Select(i => i.DataId).OrderBy(i => i), results.Keys.OrderBy(k => k));
            Assert.All(results.Values, r => Assert.Equal("Liver", Assert.Single(r).Label.Name));
        }

        [Fact]
        public void GetProcessResultsReturnsAtOnceWhenAllResultsAreIn()
        {
            var tasks = Tasks();
            var module = new OrganModule(tasks);
            module.TimeOutMillisecondsForOneData = 10000;
            module.TimeOutMillisecondsForOneProcess = 10000;
            var finishes = new Finishes(tasks);
            string processId = module.StartProcess();
            module.PushOnePieceOfDataAsync(processId, Make.Input());
            // Waiting until the task container has finished its one input ensures the result is in
            // before GetProcessResults is called.
            Assert.True(SpinWait.SpinUntil(() => finishes.Done.Count == 1, 5000));

            var watch = Stopwatch.StartNew();
            var results = module.GetProcessResults(processId);

            // With the result already in, the call must return well before the 10 s process
            // timeout.
            Assert.True(watch.ElapsedMilliseconds < 2000);
            Assert.Single(Assert.Single(results).Value);
        }

        [Fact]
        public void AnUnknownOrEndedProcessIsRefused()
        {
            var module = new OrganModule(Tasks());
            string processId = module.StartProcess();
            module.EndProcess(processId);

            // An id never issued and an id whose process has ended must both be refused by all
            // three calls.
            foreach (string id in new[] { "unknown", processId })
            {
                Assert.Throws<ArgumentException>(() => module.PushOnePieceOfData(id, Make.Input()));
                Assert.Throws<ArgumentException>(() => module.PushOnePieceOfDataAsync(id, Make.Input()));
                Assert.Throws<ArgumentException>(() => module.GetProcessResults(id));
            }
        }

        [Fact]
        public void DisposeReleasesTheTasks()
        {
            var task = OrganTask();
            var net = new CountingNet();
            // The network belongs to the task, so disposing the module reaches it only through the
            // task.
            task.UseNetworks(new Dictionary<string, IInferenceNetwork> { { "net", net } });
            var module = new OrganModule(task);

            module.Dispose();

            Assert.True(net.Disposed);
        }
    }
}
