/*
 * Tests a single task. The task runs its work on its own named thread and passes it only the
 * earlier results whose labels it asks for. It appends its objects to any already stored under its
 * key, refuses wrong input types and inputs missing a needed result, and logs failures while still
 * finishing the input. Further tests cover cloned networks for parallel copies, the Busying and
 * WaitingNum counters, the rolling average time, inputs still waiting at Dispose, and how the
 * region task fills in the ultrasound region.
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
    public class TaskTests
    {
        [Fact]
        public void TaskProcessesTheImageOnItsOwnThreadAndAddsItsResultsToTheInput()
        {
            string threadName = null;
            Dictionary<string, IDetectedObject[]> seen = null;
            var task = new UserTask("Organs", "Organs", (image, region, pre, index) =>
            {
                // The thread name is recorded to show the work runs on the task's own thread,
                // named from the key and copy index 0.
                threadName = Thread.CurrentThread.Name;
                seen = pre;
                Thread.Sleep(20);
                return new IDetectedObject[] { Make.Object("Organs", "Liver") };
            }, ("ScanPart", "ScanPart", "Abdomen"));
            var logs = new List<LogEventArgs>();
            task.NotifyLog += (s, e) => logs.Add(e);
            var input = Make.Input();
            // Head is filtered out because the task asks only for Abdomen under ScanPart.
            Make.PreResult(input, "ScanPart", Make.Object("ScanPart", "Abdomen"), Make.Object("ScanPart", "Head"));
            // An earlier Kidney under Organs stays, and the task's Liver is appended after it.
            Make.PreResult(input, "Organs", Make.Object("Organs", "Kidney"));

            Make.Run(task, input);

            Assert.Equal("Organs_0", threadName);
            Assert.Equal("Abdomen", Assert.Single(seen["ScanPart"]).Label.Name);
            Assert.Equal(new[] { "Kidney", "Liver" }, Make.Results(input, "Organs").Select(o => o.Label.Name));
            // The 20 ms sleep sets a lower bound on the average.
            Assert.True(task.AverageProcessTime >= TimeSpan.FromMilliseconds(20));
            Assert.Equal(0, task.WaitingNum);
            Assert.Empty(logs);
        }

        [Fact]
        public void TaskRefusesInputsOtherThanImageInputDataAndInputsMissingAPreResult()
        {
            var task = new UserTask("Organs", "Organs", (image, region, pre, index) => null, ("ScanPart", "ScanPart", "Abdomen"));
            var derived = new DerivedInput(Make.Image());
            // The derived input does have ScanPart, so only its type can cause the refusal.
            Make.PreResult(derived, "ScanPart");

            Assert.Throws<ArgumentException>(() => task.AddProcessRequest(derived));
            // The plain input is refused because it lacks the ScanPart result.
            Assert.Throws<ArgumentException>(() => task.AddProcessRequest(Make.Input()));
        }

        [Fact]
        public void AFailingProcessIsLoggedAndTheInputStillFinishesWithNoResults()
        {
            var task = new UserTask("Organs", "Organs", (image, region, pre, index) => throw new InvalidOperationException("broken"));
            var logs = new ConcurrentQueue<LogEventArgs>();
            task.NotifyLog += (s, e) => logs.Enqueue(e);

            var input = Make.Run(task, Make.Input());

            // The input still finishes, with an empty Organs result.
            Assert.Empty(Make.Results(input, "Organs"));
            Assert.Contains("broken", Assert.Single(logs).Messages);
        }

        [Fact]
        public void MaxParallelCopyNumClonesTheNetworksAndEachThreadUsesItsOwnCopy()
        {
            // Each call decrements the counter, then spins until both have started, so the calls
            // overlap only when two copies run at once.
            int notStarted = 2;
            var indexes = new ConcurrentBag<int>();
            var task = new UserTask("Organs", "Organs", (image, region, pre, index) =>
            {
                indexes.Add(index);
                Interlocked.Decrement(ref notStarted);
                SpinWait.SpinUntil(() => notStarted <= 0, 3000);
                return Array.Empty<IDetectedObject>();
            });
            var net = new CountingNet();
            task.MaxParallelCopyNum = 2;
            task.UseNetworks(new Dictionary<string, IInferenceNetwork> { { "net", net } });
            var finishes = new Finishes(task);

            var ids = Enumerable.Range(0, 3).Select(i => task.AddProcessRequest(Make.Input())).ToArray();

            Assert.True(ids.All(finishes.Wait));
            // Two copies need one clone in addition to the network the task was given.
            Assert.Equal(1, net.Clones);
            // Both copy indexes 0 and 1 must do work across the three requests.
            Assert.Equal(new[] { 0, 1 }, indexes.Distinct().OrderBy(i => i));
        }

        [Fact]
        public void BusyingHoldsWhileAnyCopyProcessesAndTheAveragesCoverTheLastRequests()
        {
            var gate = new ManualResetEventSlim();
            var task = new UserTask("Organs", "Organs", (image, region, pre, index) =>
            {
                // Only the 8x8 request waits on the gate.
                if (image.Width == 8)
                {
                    gate.Wait(3000);
                }
                return Array.Empty<IDetectedObject>();
            });
            task.MaxParallelCopyNum = 2;
            task.AverageTimeSpanCalcNum = 2;
            var finishes = new Finishes(task);

            var held = task.AddProcessRequest(new ImageInputData(Make.Image(8, 8)));
            // A Calls value of 1 means the held request is inside the work, occupying one copy.
            Assert.True(SpinWait.SpinUntil(() => task.Calls == 1, 3000));
            // two requests waiting start the second copy, which processes both
            var quick = new[] { task.AddProcessRequest(Make.Input()), task.AddProcessRequest(Make.Input()) };
            Assert.True(quick.All(finishes.Wait));
            // Busying stays true while the held copy works, even though the other copy is idle.
            Assert.True(task.Busying);
            Thread.Sleep(300);
            gate.Set();
            Assert.True(finishes.Wait(held));
            Assert.False(task.Busying);
            var average = task.AverageProcessTime;
            Make.Run(task, Make.Input());
            Make.Run(task, Make.Input());

            // the last two are quick: all five together would average at least two fifths of the held one and the one before
            Assert.True(task.AverageProcessTime < average / 4);
        }

        [Fact]
        public void DisposeFinishesTheInputsStillWaitingAndReleasesTheNetworks()
        {
            var gate = new ManualResetEventSlim();
            var task = new UserTask("Organs", "Organs", (image, region, pre, index) =>
            {
                gate.Wait(3000);
                return new IDetectedObject[] { Make.Object("Organs", "Liver") };
            });
            var net = new CountingNet();
            task.UseNetworks(new Dictionary<string, IInferenceNetwork> { { "net", net } });
            var finishes = new Finishes(task);
            var inputs = new[] { Make.Input(), Make.Input(), Make.Input() };
            // The first of the three enters the work and is held there; the other two queue behind
            // it.
            var ids = inputs.Select(i => task.AddProcessRequest(i)).ToArray();
            Assert.True(SpinWait.SpinUntil(() => task.Calls == 1, 3000));
            // WaitingNum counts the request being processed as well, so it is 3 and not 2.
            Assert.Equal(3, task.WaitingNum);

            // Dispose runs on its own thread because it waits for the held work, which is released
            // only after IsDisposing is seen.
            var disposing = new Thread(task.Dispose);
            disposing.Start();
            Assert.True(SpinWait.SpinUntil(() => task.IsDisposing, 3000));
            gate.Set();

            Assert.True(disposing.Join(3000));
            // Every request is reported finished, yet only the first was processed: it has its
            // Liver, while the second never gets an Organs key.
            Assert.Equal(ids, ids.Where(finishes.Done.ContainsKey));
            Assert.Equal(1, task.Calls);
            Assert.Single(Make.Results(inputs[0], "Organs"));
            Assert.False(inputs[1].ExtendDatas.ContainsKey("Organs"));
            Assert.Equal(0, task.WaitingNum);
            Assert.True(net.Disposed);
        }

        [Fact]
        public void ARegionTaskPutsTheRegionItFindsOrTheWholeImageIntoTheInput()
        {
            var found = new LinearArrayUltrasoundImageRegion(24, 30, 32, 40, 64);
            // The first call finds a region and the second finds none.
            var regions = new Queue<IDetectedObject[]>(new[] { new IDetectedObject[] { new DetectedObject(new Label("Linear", 0, "Region"), 1f, found) }, Array.Empty<IDetectedObject>() });
            var task = new UserRegionTask((image, region, pre, index) => regions.Dequeue());

            var first = Make.Run(task, Make.Input());
            var second = Make.Run(task, Make.Input());

            Assert.Same(found, first.GetExtendData("UltrasoundImageRegion"));
            var whole = Assert.IsType<LinearArrayUltrasoundImageRegion>(second.GetExtendData("UltrasoundImageRegion")).Contour.BoundingBox();
            // With nothing found, the region covers the whole image, which here is 64 by 48.
            Assert.Equal((0, 0, 64, 48), (whole.Left, whole.Top, whole.Width, whole.Height));
        }

        [Fact]
        public void ARegionTaskLeavesARegionTheInputAlreadyHas()
        {
            var task = new UserRegionTask((image, region, pre, index) => Array.Empty<IDetectedObject>());
            var given = new LinearArrayUltrasoundImageRegion(24, 30, 32, 40, 64);
            var input = Make.Input();
            input.RegistExtendDataKeyAndValueType("UltrasoundImageRegion", typeof(IUltrasoundImageRegion));
            input.AddExtendData("UltrasoundImageRegion", given);

            Make.Run(task, input);

            // A region already present means the work is never called.
            Assert.Equal(0, task.Calls);
            Assert.Same(given, input.GetExtendData("UltrasoundImageRegion"));
        }

        /// <summary>
        /// The subclass exists only to be refused, since the task accepts ImageInputData itself and
        /// not types derived from it.
        /// </summary>
        private class DerivedInput : ImageInputData
        {
            public DerivedInput(IRawImage image) : base(image)
            {
            }
        }
    }
}
