/*
 * Test helpers for the pipeline tests. UserTask and UserRegionTask subclass the library's
 * lesion-detection and region-segmentation bases. Each sends ProcessOneImage to a Work delegate,
 * counts the calls, and makes protected base members public: network setup, history tracking and
 * contour transform. CountingNet is a network that returns no objects and records how often it is
 * cloned and whether it was disposed. Finishes records a container's finish events by key, and
 * Make builds images, inputs, frames and objects, registers pre-results, reads results back, and
 * runs one request to completion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AI.Common.Implements;
using AI.Common.Interface;

namespace AI.Common.Tests
{
    /// <summary>
    /// What a user writes: the work of ProcessOneImage, given as a delegate.
    /// </summary>
    internal delegate IDetectedObject[] Work(IRawImage image, IUltrasoundImageRegion region, Dictionary<string, IDetectedObject[]> preResults, int index);

    /// <summary>
    /// A user's lesion detection task (label-unique tracking) whose ProcessOneImage is user code.
    /// </summary>
    internal class UserTask : LesionDetectionBase
    {
        private readonly string _name;
        private readonly Work _work;

        /// <summary>
        /// Incremented with Interlocked so the count stays exact when several copies of the task
        /// call ProcessOneImage at once. Tests read it only after waiting for the finish events.
        /// </summary>
        public int Calls;

        public UserTask(string name, string resultKey, Work work, params (string Key, string Group, string Label)[] preResults)
        {
            _name = name;
            _work = work;
            _resultKey = resultKey;
            _labelGroup = new LabelGroup(resultKey, null);
            // Each tuple adds a label under its key and group. A key or group is created the first
            // time it appears, so repeats share one entry. A label given twice is appended twice,
            // because the inner list is not de-duplicated.
            foreach (var (key, group, label) in preResults)
            {
                if (!_preResultKeyAndLabelNames.ContainsKey(key))
                {
                    _preResultKeyAndLabelNames.Add(key, new Dictionary<string, List<string>>());
                }
                if (!_preResultKeyAndLabelNames[key].ContainsKey(group))
                {
                    _preResultKeyAndLabelNames[key].Add(group, new List<string>());
                }
                _preResultKeyAndLabelNames[key][group].Add(label);
            }
        }

        public override string Name => _name;

        public bool IsDisposing => _disposing;

        public void UseNetworks(Dictionary<string, IInferenceNetwork> nets) => InitializeInferNets(nets);

        public List<Dictionary<double, IDetectedObject>> Track(Dictionary<double, IDetectedObject[]> history) => TrackObjectsFromHistoryResults(history);

        public IContour Transform(IContour contour, IGeometry before, IGeometry after) => TransformContourAccordingToBoundBox(contour, before, after);

        /// <summary>
        /// The continuity and measuring-scale infos are ignored. The earlier results are passed to
        /// the delegate as its preResults. Tests that build a task with null work use only Track or
        /// Transform, so the delegate is never invoked for them.
        /// </summary>
        protected override IDetectedObject[] ProcessOneImage(IRawImage image, IUltrasoundImageRegion imageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo, ref Dictionary<string, IDetectedObject[]> recognizedObjects, int index = 0)
        {
            Interlocked.Increment(ref Calls);
            return _work(image, imageRegion, recognizedObjects, index);
        }
    }

    /// <summary>
    /// A user's ultrasound image region task (unmovable tracking).
    /// </summary>
    internal class UserRegionTask : UltrasoundImageRegionSegmentationBase
    {
        private readonly Work _work;

        public int Calls;

        public UserRegionTask(Work work)
        {
            _work = work;
            // The result key and label group are fixed here, so every instance writes its output
            // under the same key.
            _resultKey = "UltrasoundImageRegion";
            _labelGroup = new LabelGroup("UltrasoundImageRegion", null);
        }

        public override string Name => "Region";

        public List<Dictionary<double, IDetectedObject>> Track(Dictionary<double, IDetectedObject[]> history) => TrackObjectsFromHistoryResults(history);

        protected override IDetectedObject[] ProcessOneImage(IRawImage image, IUltrasoundImageRegion imageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo, ref Dictionary<string, IDetectedObject[]> recognizedObjects, int index = 0)
        {
            Interlocked.Increment(ref Calls);
            return _work(image, imageRegion, recognizedObjects, index);
        }
    }

    /// <summary>
    /// A network that only counts its copies and whether it was released.
    /// </summary>
    internal class CountingNet : IInferenceNetwork
    {
        public int Clones;

        public bool Disposed;

        /// <summary>
        /// The returned copy has its own counter starting at zero, so only the network that was
        /// cloned records the clone.
        /// </summary>
        public IInferenceNetwork Clone()
        {
            Interlocked.Increment(ref Clones);
            return new CountingNet();
        }

        public IDetectedObject[] Process(InferenceNetworkInputImage image) => Array.Empty<IDetectedObject>();

        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Collects the finish events of a task or container.
    /// </summary>
    internal class Finishes
    {
        public readonly ConcurrentDictionary<string, IInputData> Done = new();

        public Finishes(ITaskContainer tasks)
        {
            // A later finish for the same key overwrites the stored value. The handler is never
            // removed, so each Finishes stays subscribed for the container's lifetime.
            tasks.NotifyProcessFinish += (s, e) => Done[e.Key] = e.Value;
        }

        /// <summary>
        /// Polls the dictionary for up to 5000 ms and returns false if the id never finishes in
        /// that time.
        /// </summary>
        public bool Wait(string id) => SpinWait.SpinUntil(() => Done.ContainsKey(id), 5000);
    }

    internal static class Make
    {
        /// <summary>
        /// The pixel buffer is zero-filled, 3 bytes per RGB24 pixel, so the default 64x48 image
        /// holds 9216 bytes.
        /// </summary>
        public static RawImage Image(int width = 64, int height = 48) => new RawImage(new byte[width * height * 3], width, height, EnumColorType.EnumImageTypeRGB24, false);

        public static ImageInputData Input(IImageContinuityExtraInfo continuity = null) => new ImageInputData(Image(), continuity);

        /// <summary>
        /// The case id is passed for both identifiers, so frames with the same case id and nearby
        /// time stamps count as one video.
        /// </summary>
        public static ImageInputData Frame(string caseId, double timeStamp) => Input(new ImageContinuityExtraInfo(true, caseId, caseId, timeStamp));

        /// <summary>
        /// Every object made here scores 0.9 and uses label index 0. Unless a box is given, it gets
        /// Rect(10, 10, 20, 20).
        /// </summary>
        public static DetectedObject Object(string group, string label, Rect box = null) => new DetectedObject(new Label(label, 0, group), 0.9f, box ?? new Rect(10, 10, 20, 20));

        public static void PreResult(IInputData input, string key, params IDetectedObject[] objects)
        {
            // The key is registered with its value type before the data is added.
            input.RegistExtendDataKeyAndValueType(key, typeof(IDetectedObject[]));
            input.AddExtendData(key, objects);
        }

        /// <summary>
        /// Throws if the key is absent, and fails the cast if the stored value is not an
        /// IDetectedObject array.
        /// </summary>
        public static IDetectedObject[] Results(IInputData input, string key) => (IDetectedObject[])input.ExtendDatas[key];

        /// <summary>
        /// Push one input into a task or container and wait until it finishes.
        /// </summary>
        public static IInputData Run(ITaskContainer tasks, IInputData input)
        {
            // The handler is attached before the request is queued, so a finish raised right away
            // is not missed. The same input is returned, and its extend data then holds the
            // results.
            var finishes = new Finishes(tasks);
            Xunit.Assert.True(finishes.Wait(tasks.AddProcessRequest(input)));
            return input;
        }
    }
}
