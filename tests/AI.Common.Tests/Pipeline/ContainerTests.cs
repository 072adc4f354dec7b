/*
 * Tests the two task containers. A sequence container runs its tasks in turn, so a later task can
 * read what an earlier one stored in the input; a parallel container runs them at once, keeps
 * going when one throws, and passes the failure on as a log. Other tests cover the Busying flag
 * and the rolling average time, several threads adding requests at the same moment, and containers
 * nested inside containers whose result keys and label groups are merged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class ContainerTests
    {
        [Fact]
        public void SequenceTaskContainerRunsItsTasksOneAfterAnother()
        {
            IUltrasoundImageRegion organRegion = null;
            IDetectedObject[] organsSeen = null;
            // The region task finds nothing, so the region the organs task receives is the one the
            // region task puts into the input; a later check requires it to be that very object.
            var region = new UserRegionTask((image, r, pre, index) => Array.Empty<IDetectedObject>());
            var organs = new UserTask("Organs", "Organs", (image, r, pre, index) =>
            {
                organRegion = r;
                return new IDetectedObject[] { Make.Object("Organs", "Liver") };
            }, ("UltrasoundImageRegion", "", ""));
            var lesions = new UserTask("Lesions", "Lesions", (image, r, pre, index) =>
            {
                organsSeen = pre["Organs"];
                return new IDetectedObject[] { Make.Object("Lesions", "Nodule") };
            }, ("Organs", "Organs", "Liver"));
            var container = new SequenceTaskContainer(new List<ITaskContainer> { region, organs, lesions });
            string[] keysAtFinish = null;
            // The keys are captured when the container reports its finish and sorted, so the check
            // needs all three results to be present at that point, in any order.
            container.NotifyProcessFinish += (s, e) => keysAtFinish = e.Value.ExtendDatas.Keys.OrderBy(k => k).ToArray();

            var input = Make.Run(container, Make.Input());

            Assert.Equal(new[] { "Lesions", "Organs", "UltrasoundImageRegion" }, keysAtFinish);
            Assert.Same(input.GetExtendData("UltrasoundImageRegion"), organRegion);
            Assert.Equal("Liver", Assert.Single(organsSeen).Label.Name);
            // The container's key map takes in every contained task, the region task included.
            Assert.Equal(new[] { "Lesions", "Organs", "UltrasoundImageRegion" }, container.ResultKeyAndLabelGroups.Keys.OrderBy(k => k));
        }

        [Fact]
        public void ParallelTaskContainerRunsItsTasksAtOnceAndForwardsTheirLogs()
        {
            // Each task signals and then waits up to 3 s for the other. The wait succeeds only if
            // both are running at the same time; otherwise the task throws, so a one-after-another
            // run would fail Organs too. Lesions throws even when the two meet.
            var started = new CountdownEvent(2);
            Work work(string group) => (image, r, pre, index) =>
            {
                started.Signal();
                if (!started.Wait(3000) || group == "Lesions")
                {
                    throw new InvalidOperationException(group + " failed");
                }
                return new IDetectedObject[] { Make.Object(group, "Any") };
            };
            var container = new ParallelTaskContainer(new List<ITaskContainer> { new UserTask("Organs", "Organs", work("Organs")), new UserTask("Lesions", "Lesions", work("Lesions")) });
            var logs = new ConcurrentQueue<string>();
            container.NotifyLog += (s, e) => logs.Enqueue(string.Join(" ", e.Messages));
            string[] keysAtFinish = null;
            container.NotifyProcessFinish += (s, e) => keysAtFinish = e.Value.ExtendDatas.Keys.OrderBy(k => k).ToArray();

            var input = Make.Run(container, Make.Input());

            // The Lesions key is present at the finish even though its task threw.
            Assert.Equal(new[] { "Lesions", "Organs" }, keysAtFinish);
            Assert.Single(Make.Results(input, "Organs"));
            // The failure reaches the container's own log event exactly once and carries the
            // exception's message.
            Assert.Contains("Lesions failed", Assert.Single(logs));
            Assert.Equal(new[] { "Lesions", "Organs" }, container.ResultKeyAndLabelGroups.Keys.OrderBy(k => k));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AContainerIsBusyingWhileItProcessesAndItsAveragesCoverTheLastRequests(bool sequence)
        {
            var gate = new ManualResetEventSlim();
            var task = new UserTask("Organs", "Organs", (image, r, pre, index) =>
            {
                gate.Wait(3000);
                return Array.Empty<IDetectedObject>();
            });
            var tasks = new List<ITaskContainer> { task };
            TaskContainerBase container = sequence ? new SequenceTaskContainer(tasks) : new ParallelTaskContainer(tasks);
            // With 2, the average covers only the last two requests, which the final check depends
            // on.
            container.AverageTimeSpanCalcNum = 2;
            var finishes = new Finishes(container);

            var held = container.AddProcessRequest(Make.Input());
            // The check waits for the task itself to start, so the container's Busying is read
            // while the request is really in flight.
            Assert.True(SpinWait.SpinUntil(() => task.Busying, 3000));
            Assert.True(container.Busying);
            // The sleep makes the held request last at least 300 ms, so it dominates the first
            // average.
            Thread.Sleep(300);
            gate.Set();
            Assert.True(finishes.Wait(held));
            Assert.False(container.Busying);
            var slow = container.AverageProcessTime;
            Make.Run(container, Make.Input());
            Make.Run(container, Make.Input());

            // the last two are quick: all three together would average at least a third of the first
            Assert.True(container.AverageProcessTime < slow / 3);
        }

        /// <summary>
        /// A sequence container that counts the workers it starts.
        /// </summary>
        private class CountingContainer : SequenceTaskContainer
        {
            /// <summary>
            /// The counter is incremented with Interlocked because, if the container ever started
            /// two workers, they would increment it at the same time.
            /// </summary>
            public int Workers;

            public CountingContainer(List<ITaskContainer> tasks) : base(tasks)
            {
            }

            protected override void DoProcess()
            {
                Interlocked.Increment(ref Workers);
                base.DoProcess();
            }
        }

        [Fact]
        public void RequestsAddedAtOnceStartOneWorker()
        {
            // The race between the adders is timing-dependent, so it is run 50 times to give it
            // many chances to happen.
            for (int i = 0; i < 50; i++)
            {
                var container = new CountingContainer(new List<ITaskContainer> { new UserTask("Organs", "Organs", (image, r, pre, index) => Array.Empty<IDetectedObject>()) });
                var finishes = new Finishes(container);
                // The barrier releases all four adder threads together, so their AddProcessRequest
                // calls overlap.
                var start = new Barrier(4);
                var ids = new ConcurrentBag<string>();
                var adders = Enumerable.Range(0, 4).Select(_ => new Thread(() => { start.SignalAndWait(); ids.Add(container.AddProcessRequest(Make.Input())); })).ToList();
                adders.ForEach(t => t.Start());
                adders.ForEach(t => t.Join());

                Assert.True(ids.All(finishes.Wait));
                // Four requests added at the same moment must share a single worker.
                Assert.Equal(1, container.Workers);
                container.Dispose();
            }
        }

        [Fact]
        public void ContainersNestAndMergeTheResultKeysAndLabelGroupsOfTheirTasks()
        {
            var organs = new UserTask("Organs", "Organs", (image, r, pre, index) => Array.Empty<IDetectedObject>());
            var lesions = new UserTask("Lesions", "Lesions", (image, r, pre, index) => Array.Empty<IDetectedObject>());
            // OtherOrgans shares the Organs result key with the inner organs task but has its own
            // label group.
            var otherOrgans = new UserTask("OtherOrgans", "Organs", (image, r, pre, index) => Array.Empty<IDetectedObject>());

            var inner = new ParallelTaskContainer(new List<ITaskContainer> { organs, lesions });
            var outer = new SequenceTaskContainer(new List<ITaskContainer> { otherOrgans, inner });
            var input = Make.Run(outer, Make.Input());

            Assert.Equal(new[] { "Lesions", "Organs" }, outer.ResultKeyAndLabelGroups.Keys.OrderBy(k => k));
            // The merged map keeps one Organs entry, and it holds the label group of otherOrgans,
            // which is listed first in the outer sequence.
            Assert.Same(otherOrgans.LabelGroup, outer.ResultKeyAndLabelGroups["Organs"]);
            Assert.True(input.ExtendDatas.ContainsKey("Lesions"));
        }
    }
}
