/*
 * These end-to-end tests cover the classifier, the YOLO detector and the segmenter. Each test
 * packs the network's model into a temporary directory, loads it and runs Process on a black RGB24
 * image with white rectangles. They check labels, scores and boxes in source image coordinates,
 * confidence mapping, and that a clone keeps working after its source is disposed. They also check
 * that a model with other tensors, a network used before loading, and a device other than the CPU
 * are each refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// A black RGB24 image with white rectangles.
        /// </summary>
        internal static RawImage Image(int width, int height, params Rect[] whites)
        {
            // Three bytes per pixel with no row padding, so row y of a rectangle starts at byte
            // (y·width + Left)·3. Rows run from Top up to, but not including, Bottom.
            var data = new byte[width * height * 3];
            foreach (var r in whites)
            {
                for (int y = r.Top; y < r.Bottom; y++)
                {
                    Array.Fill(data, (byte)255, (y * width + r.Left) * 3, r.Width * 3);
                }
            }
            return new RawImage(data, width, height, EnumColorType.EnumImageTypeRGB24, needPad: false);
        }

        internal static InferenceNetworkInputImage Input(RawImage image, params Rect[] rois)
        {
            // Each ROI becomes a four-corner contour going from the top left around to the bottom
            // left.
            var contours = rois.Select(r => (IContour)new SimpleContour(new ContourPoints(new[]
            {
                new Point2D(r.Left, r.Top), new Point2D(r.Right, r.Top), new Point2D(r.Right, r.Bottom), new Point2D(r.Left, r.Bottom)
            })));
            return new InferenceNetworkInputImage(image, contours.ToArray());
        }

        private static Rect Box(IDetectedObject detected)
        {
            return detected.BoundingBox.Contour.BoundingBox();
        }

        private static void AssertNear(Rect expected, Rect actual, int tolerance)
        {
            // All four edges must lie within the tolerance in pixels; the message shows both
            // rectangles when they don't.
            Assert.True(Math.Abs(expected.Left - actual.Left) <= tolerance && Math.Abs(expected.Top - actual.Top) <= tolerance
                && Math.Abs(expected.Right - actual.Right) <= tolerance && Math.Abs(expected.Bottom - actual.Bottom) <= tolerance,
                $"expected {expected.Left},{expected.Top},{expected.Right},{expected.Bottom} got {actual.Left},{actual.Top},{actual.Right},{actual.Bottom}");
        }

        /// <summary>
        /// A network of the kind named, its model packed into netsDir, not loaded yet.
        /// </summary>
        private static InferNetOnnxBasic Create(string kind, string netsDir)
        {
            // Any kind other than "classifier" or "detector" gives a segmenter.
            switch (kind)
            {
                case "classifier":
                    return new TestClassifier(TestClassifier.Pack(netsDir));
                case "detector":
                    return new TestYoloDetector(TestYoloDetector.Pack(netsDir));
                default:
                    return new TestSegmenter(TestSegmenter.Pack(netsDir));
            }
        }

        private static string Describe(IDetectedObject[] results)
        {
            // Label, score and box of every result joined into one string, so two runs can be
            // compared in a single assertion.
            return string.Join(";", results.Select(o => $"{o.Label.Name} {o.Score} {Box(o).Left},{Box(o).Top},{Box(o).Width},{Box(o).Height}"));
        }

        [Fact]
        public void ClassifierNamesWhereTheBrightPixelsAre()
        {
            using var dir = new TempDir();
            using var net = new TestClassifier(TestClassifier.Pack(dir.Path));
            net.LoadNetwork(dir.Path);

            // 64x48 into 16x16: the rectangle covers 5x10 of the 8x16 pixels of one half.
            double e = Math.Exp(255 * 50 / 128.0 / 25);
            AssertClass("left", e / (e + 1 + Math.Exp(3)), net.Process(Input(Image(64, 48, new Rect(4, 9, 20, 30)))));
            AssertClass("right", e / (e + 1 + Math.Exp(3)), net.Process(Input(Image(64, 48, new Rect(36, 9, 20, 30)))));
            AssertClass("empty", Math.Exp(3) / (2 + Math.Exp(3)), net.Process(Input(Image(64, 48))));
        }

        private static void AssertClass(string name, double score, IDetectedObject[] results)
        {
            Assert.Equal(name, results.Single().Label.Name);
            Assert.Equal(score, results[0].Score, 3);
        }

        [Fact]
        public void ClassifierMapsTheConfidenceOfTheLabelsGivenAMap()
        {
            using var dir = new TempDir();
            string hash = TestClassifier.Pack(dir.Path);
            var map = new ConfidenceMapInfo(0.5f, 1f, 0.6f, 0.9f);
            using var plain = new TestClassifier(hash);
            // The map is keyed to label 0; the left result is changed by it, and the empty result
            // keeps its raw score.
            using var mapped = new TestClassifier(hash, new Dictionary<int, ConfidenceMapInfo> { { 0, map } });
            plain.LoadNetwork(dir.Path);
            mapped.LoadNetwork(dir.Path);

            var left = Input(Image(64, 48, new Rect(4, 9, 20, 30)));
            var empty = Input(Image(64, 48));
            float raw = plain.Process(left)[0].Score;
            Assert.Equal(map.CalculateMappedConfidence(raw), mapped.Process(left)[0].Score);
            // This checks that the map really moves the raw score, so the equality two lines up is
            // not trivially true.
            Assert.NotEqual(raw, map.CalculateMappedConfidence(raw));
            Assert.Equal(plain.Process(empty)[0].Score, mapped.Process(empty)[0].Score);
        }

        [Theory]
        [InlineData(EnumResizeMode.Warp)]
        [InlineData(EnumResizeMode.FitLargeSizeAndPad)]
        public void DetectorGivesOneBoxPerObjectInOriginalImageCoordinates(EnumResizeMode resizeMode)
        {
            using var dir = new TempDir();
            using var net = new TestYoloDetector(TestYoloDetector.Pack(dir.Path), resizeMode);
            net.LoadNetwork(dir.Path);
            // The ROI spans x 10 to 90 and y 20 to 60. The 8 × 8 rectangle at the origin lies
            // outside it and must not be reported, and the other two boxes must come back within 1
            // px in the source image's coordinates for both resize modes.
            var leftObject = new Rect(20, 30, 20, 20);
            var rightObject = new Rect(60, 35, 25, 15);
            var outsideRoi = new Rect(0, 0, 8, 8);

            var results = net.Process(Input(Image(100, 80, leftObject, rightObject, outsideRoi), new Rect(10, 20, 80, 40)));

            Assert.Equal(new[] { "left", "right" }, results.Select(r => r.Label.Name));
            AssertNear(leftObject, Box(results[0]), 1);
            AssertNear(rightObject, Box(results[1]), 1);
            Assert.All(results, r => Assert.Equal(0.9f, r.Score, 3));
        }

        [Theory]
        [InlineData(EnumAxisOrder.CHW)]
        [InlineData(EnumAxisOrder.HWC)]
        public void SegmenterOutlinesEachBrightRegion(EnumAxisOrder outputAxisOrder)
        {
            using var dir = new TempDir();
            using var net = new TestSegmenter(TestSegmenter.Pack(dir.Path, outputAxisOrder), outputAxisOrder);
            net.LoadNetwork(dir.Path);
            var small = new Rect(8, 40, 16, 12);
            var large = new Rect(30, 10, 26, 24);

            // Sorting by left edge makes the small region come first.
            var results = net.Process(Input(Image(64, 64, small, large))).OrderBy(r => Box(r).Left).ToArray();

            Assert.Equal(2, results.Length);
            Assert.All(results, r => Assert.Equal("lesion", r.Label.Name));
            Assert.All(results, r => Assert.InRange(r.Score, 0.9f, 1f));
            AssertNear(small, results[0].Contour.BoundingBox, 3);
            AssertNear(large, results[1].Contour.BoundingBox, 3);
        }

        [Theory]
        [InlineData("classifier")]
        [InlineData("detector")]
        [InlineData("segmenter")]
        public void CloneWorksOnAfterTheOriginalIsDisposedWithTheConfiguredCpuNumber(string kind)
        {
            using var dir = new TempDir();
            var config = new InferenceConfig();
            // The configured number of CPUs, 2, must carry over into the clone.
            config.SetConfig(EnumInferenceConfigKey.NumCPU, EnumDeviceType.CPU, 2);
            var net = Create(kind, dir.Path);
            net.LoadNetwork(dir.Path, config);
            var image = Input(Image(64, 64, new Rect(8, 16, 16, 24)));
            string expected = Describe(net.Process(image));

            // The original is disposed only after cloning, and the clone must still give the same
            // labels, scores and boxes.
            using var clone = (InferNetOnnxBasic)net.Clone();
            net.Dispose();

            // A non-empty result keeps the comparison from passing on two empty strings.
            Assert.NotEmpty(expected);
            Assert.Equal(expected, Describe(clone.Process(image)));
            Assert.Equal(2, clone switch { TestClassifier c => c.NumCPU, TestYoloDetector d => d.NumCPU, TestSegmenter g => g.NumCPU, _ => 0 });
        }

        [Theory]
        [InlineData("classifier", "detector.onnx")]
        [InlineData("classifier", "cls_other_out.onnx")]
        [InlineData("classifier", "cls_8x8.onnx")]
        [InlineData("classifier", "cls_f64_in.onnx")]
        [InlineData("classifier", "cls_f64_out.onnx")]
        [InlineData("detector", "classifier.onnx")]
        [InlineData("segmenter", "seg_hwc.onnx")]
        public void ModelWithOtherTensorsIsRefused(string kind, string onnxFile)
        {
            using var dir = new TempDir();
            using var net = Create(kind, dir.Path);

            // A model whose tensors don't fit the network throws an ArgumentException or a subtype
            // of it, and the network stays unloaded.
            Assert.ThrowsAny<ArgumentException>(() => net.LoadNetwork(File.ReadAllBytes(Path.Combine(TestModels.Dir, onnxFile))));
            Assert.False(net.NetworkLoaded);
        }

        [Theory]
        [InlineData("classifier")]
        [InlineData("detector")]
        [InlineData("segmenter")]
        public void UnloadedNetworkAndDevicesOtherThanCpuAreRefused(string kind)
        {
            using var dir = new TempDir();
            using var net = Create(kind, dir.Path);
            var image = Input(Image(64, 64));

            // PreProcess before any model is loaded throws ArgumentNullException, and loading for
            // a device other than the CPU throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentNullException>(() => net.PreProcess(image));
            Assert.Throws<ArgumentOutOfRangeException>(() => net.LoadNetwork(dir.Path, null, (EnumDeviceType)1));
            Assert.False(net.NetworkLoaded);
        }
    }
}
