/*
 * Tests how a lesion task reuses results across the frames of one video. With history on and a
 * long minimum interval, frames of an already processed case get cloned results without a new
 * ProcessOneImage call. A new case, history off, or a zero interval makes the task process the
 * frame. The file also runs many frames through two parallel copies, and checks that lesions are
 * tracked by label, that regions are tracked as unmovable, and how a contour is moved between
 * boxes.
 */
using System.Collections.Generic;
using System.Linq;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class VideoContinuityTests
    {
        /// <summary>
        /// The task finds one Nodule in every frame, so any result on an input without a new call
        /// must have come from history.
        /// </summary>
        private static UserTask LesionTask(bool history)
        {
            var task = new UserTask("Lesions", "Lesions", (image, region, pre, index) => new IDetectedObject[] { Make.Object("Lesions", "Nodule") });
            task.EnableRestoreFromHistory = history;
            task.EnablePredictFromHistory = history;
            task.MinimumProcessIntervalMilliseconds = 60000;
            return task;
        }

        [Fact]
        public void FramesOfAVideoAreRestoredOrPredictedFromHistory()
        {
            var task = LesionTask(true);
            var first = Make.Run(task, Make.Frame("case1", 0.0));

            // Both the repeated time stamp and the frame 0.04 later are served from history, which
            // keeps Calls at 1. A frame from case2 is processed, giving 2.
            var repeated = Make.Run(task, Make.Frame("case1", 0.0));
            var next = Make.Run(task, Make.Frame("case1", 0.04));
            Assert.Equal(1, task.Calls);
            Make.Run(task, Make.Frame("case2", 0.04));

            Assert.Equal(2, task.Calls);
            var original = Assert.Single(Make.Results(first, "Lesions"));
            foreach (var input in new[] { repeated, next })
            {
                var copy = Assert.Single(Make.Results(input, "Lesions"));
                // Restored results are clones, not the stored object, yet they keep the label and
                // the 20-pixel box width.
                Assert.NotSame(original, copy);
                Assert.Equal("Nodule", copy.Label.Name);
                Assert.Equal(20, copy.BoundingBox.Contour.BoundingBox().Width);
            }
        }

        [Fact]
        public void FramesAreProcessedWhenHistoryIsOffOrTheIntervalHasPassed()
        {
            var off = LesionTask(false);
            var passed = LesionTask(true);
            // A zero interval makes every frame be processed, even with history restore and
            // prediction on.
            passed.MinimumProcessIntervalMilliseconds = 0;

            foreach (var task in new[] { off, passed })
            {
                Make.Run(task, Make.Frame("case1", 0.0));
                Make.Run(task, Make.Frame("case1", 0.04));
                Assert.Equal(2, task.Calls);

                // once 80 s is processed, the frames more than 30 s before 40 s are out of the history
                Make.Run(task, Make.Frame("case1", 40.0));
                Make.Run(task, Make.Frame("case1", 80.0));
                Make.Run(task, Make.Frame("case1", 0.04));
                // Frames at 40 and 80 add two calls, and the return to 0.04 adds a fifth.
                Assert.Equal(5, task.Calls);
            }
        }

        [Fact]
        public void CopiesCleaningExpiredHistoryAtOnceDoNotCrash()
        {
            var task = LesionTask(true);
            task.MaxParallelCopyNum = 2;
            // Two copies share one history while 4000 frames cycle over three cases with
            // one-second time steps, so expired entries are cleaned up often and concurrently.
            task.MaximumTimeSpanInMillisecondsForPredict = 0;
            var finishes = new Finishes(task);

            var ids = Enumerable.Range(0, 4000).Select(i => task.AddProcessRequest(Make.Frame("case" + i % 3, i))).ToArray();

            // Waits on each id in turn, up to 5 s each, so one request that never finishes fails
            // the test.
            Assert.True(ids.All(finishes.Wait));
        }

        [Fact]
        public void LesionsAreTrackedByLabelAndRegionsAsUnmovableObjects()
        {
            var nodule0 = Make.Object("Lesions", "Nodule");
            var nodule1 = Make.Object("Lesions", "Nodule", new Rect(12, 10, 20, 20));
            var cyst = Make.Object("Lesions", "Cyst");
            var noBox = new DetectedObject(new Label("Mass", 2, "Lesions"), 0.5f, null);
            var history = new Dictionary<double, IDetectedObject[]>
            {
                { 0.0, new IDetectedObject[] { nodule0 } },
                { 0.04, new IDetectedObject[] { nodule1, cyst, noBox } },
            };

            var byLabel = new UserTask("Lesions", "Lesions", null).Track(history);
            var unmovable = new UserRegionTask(null).Track(history);

            // By label, the two Nodules form one two-frame track and the Cyst a one-frame track.
            // No track holds the box-less Mass.
            Assert.Equal(new[] { 2, 1 }, byLabel.Select(t => t.Count));
            Assert.Same(nodule0, byLabel[0][0.0]);
            // As unmovable objects, the four inputs give three one-frame tracks, so the two
            // nodules, whose boxes differ by 2 pixels, are not joined.
            Assert.Equal(new[] { 1, 1, 1 }, unmovable.Select(t => t.Count));

            var far = Make.Object("Lesions", "Nodule", new Rect(60, 60, 20, 20));
            history[0.0] = new IDetectedObject[] { far, nodule0 };
            // With a second Nodule far away at (60, 60) in the first frame, the track still picks
            // nodule0, the one next to nodule1.
            Assert.Same(nodule0, new UserTask("Lesions", "Lesions", null).Track(history)[0][0.0]);
        }

        [Fact]
        public void TransformContourAccordingToBoundBoxMovesAndScalesTheContour()
        {
            var contour = new SimpleContour(new Rect(10, 10, 10, 10).Contour);

            var moved = new UserTask("Lesions", "Lesions", null).Transform(contour, new Rect(10, 10, 10, 10), new Rect(30, 40, 20, 20));

            var box = moved.Contours[0].BoundingBox();
            // Mapping box (10,10,10,10) onto (30,40,20,20) shifts the contour to 30,40 and doubles
            // its size, giving right 50 and bottom 60.
            Assert.Equal((30, 40, 50, 60), (box.Left, box.Top, box.Right, box.Bottom));
            // The input contour is left unchanged, so the transform returns a new contour.
            Assert.Equal(10, contour.Contours[0].BoundingBox().Left);
        }
    }
}
