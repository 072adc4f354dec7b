/*
 * Runs two user subclasses of the library's network tasks. The organ detection feeds the tiny YOLO
 * detector the part of the image inside the ultrasound region; when its scan-part check is on, it
 * detects nothing unless the ScanPart result is Abdomen. The lesion measurement adds transverse
 * and longitudinal diameter lines to earlier nodule lesions that have a contour. A helper builds
 * each input with a region and a ScanPart result already in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class NetworkTaskTests
    {
        /// <summary>
        /// A user's organ detection: the tiny YOLO detector on abdominal images within the ultrasound region.
        /// </summary>
        private class OrganDetection : OrganDetectionBase
        {
            public OrganDetection(IInferenceNetwork net, bool scanPartCheck)
            {
                _resultKey = "Organs";
                _labelGroup = TestModels.Labels("Half", "left", "right");
                _enableScanPartCheck = scanPartCheck;
                // The region is required under its key with no label list.
                _preResultKeyAndLabelNames.Add("UltrasoundImageRegion", new Dictionary<string, List<string>>());
                // Only an Abdomen scan part satisfies this requirement; whether it matters depends
                // on the scan-part check, as the second test shows.
                _preResultKeyAndLabelNames.Add("ScanPart", new Dictionary<string, List<string>> { { "ScanPart", new List<string> { "Abdomen" } } });
                InitializeInferNets(new Dictionary<string, IInferenceNetwork> { { "detector", net } });
            }

            public override string Name => "OrganDetection";
        }

        /// <summary>
        /// A user's lesion measurement on the lesions found before.
        /// </summary>
        private class LesionMeasurement : LesionMeasurementBase
        {
            public LesionMeasurement()
            {
                _resultKey = "LesionMeasurements";
                _labelGroup = new LabelGroup("Lesions", null);
                _preResultKeyAndLabelNames.Add("Lesions", new Dictionary<string, List<string>> { { "Lesions", new List<string> { "Nodule" } } });
            }

            public override string Name => "LesionMeasurement";

            /// <summary>
            /// Tracking across earlier results uses the base class's label-unique tracking.
            /// </summary>
            protected override List<Dictionary<double, IDetectedObject>> TrackObjectsFromHistoryResults(Dictionary<double, IDetectedObject[]> detectedObjects) => TrackLabelUniqueObjectsFromHistoryResults(detectedObjects);

            /// <summary>
            /// The prediction from a track uses the base class's
            /// PredictRandomMoveObjectsWithTrakResults.
            /// </summary>
            protected override IDetectedObject PredictWithTrackResult(Dictionary<double, IDetectedObject> trackResult, double timeStamp) => PredictRandomMoveObjectsWithTrakResults(trackResult, timeStamp);
        }

        private static ImageInputData Input(string scanPart, params Rect[] whites)
        {
            var input = new ImageInputData(NetworkTests.Image(100, 80, whites));
            input.RegistExtendDataKeyAndValueType("UltrasoundImageRegion", typeof(IUltrasoundImageRegion));
            // The organ test checks that a white box outside this region is not detected.
            input.AddExtendData("UltrasoundImageRegion", new LinearArrayUltrasoundImageRegion(40, 40, 50, 80, 100));
            Make.PreResult(input, "ScanPart", Make.Object("ScanPart", scanPart));
            return input;
        }

        /// <summary>
        /// The box is turned into integer left, top, width and height for comparison.
        /// </summary>
        private static int[] Box(IDetectedObject detected) => TestImages.Ltwh(detected.BoundingBox.Contour.BoundingBox());

        [Fact]
        public void OrganDetectionRunsItsNetworkOnTheImageWithinTheRegion()
        {
            using var dir = new TempDir();
            var net = new TestYoloDetector(TestYoloDetector.Pack(dir.Path));
            net.LoadNetwork(dir.Path);
            using var task = new OrganDetection(net, true);

            // The 8x8 white at the origin must not be detected, since only the image within the
            // region is looked at; the other two give one organ each.
            var input = Make.Run(task, Input("Abdomen", new Rect(0, 0, 8, 8), new Rect(20, 30, 20, 20), new Rect(60, 35, 25, 15)));

            var organs = Make.Results(input, "Organs");
            Assert.Equal(new[] { "left", "right" }, organs.Select(o => o.Label.Name));
            // The detector works on a 32x32 input while the image is 100x80, so each coordinate
            // may be off by one pixel after scaling.
            Assert.All(Box(organs[0]).Zip(new[] { 20, 30, 20, 20 }), p => Assert.InRange(p.First, p.Second - 1, p.Second + 1));
            Assert.All(Box(organs[1]).Zip(new[] { 60, 35, 25, 15 }), p => Assert.InRange(p.First, p.Second - 1, p.Second + 1));
        }

        [Fact]
        public void OrganDetectionNeedsTheScanPartOnlyWhenTheCheckIsOn()
        {
            using var dir = new TempDir();
            var net = new TestYoloDetector(TestYoloDetector.Pack(dir.Path));
            net.LoadNetwork(dir.Path);
            using var checking = new OrganDetection(net, true);
            // Forced has the check turned off and uses its own clone of the loaded network.
            using var forced = new OrganDetection(net.Clone(), false);
            var organ = new Rect(20, 30, 20, 20);

            // With the check on, a Head scan part yields an empty Organs result; with the check
            // off, the same organ is still detected.
            Assert.Empty(Make.Results(Make.Run(checking, Input("Head", organ)), "Organs"));
            Assert.Single(Make.Results(Make.Run(forced, Input("Head", organ)), "Organs"));
        }

        [Fact]
        public void LesionMeasurementGivesEachLesionItsTransverseAndLongitudinalDiameters()
        {
            using var task = new LesionMeasurement();
            var nodule = Make.Object("Lesions", "Nodule", new Rect(20, 30, 40, 20));
            // The contour runs from 20,30 to 59,49, which is the 40 by 20 box counted with both
            // ends included.
            nodule.Contour = TestImages.Box(20, 30, 59, 49);
            var noContour = Make.Object("Lesions", "Nodule");
            var input = new ImageInputData(NetworkTests.Image(100, 80));
            // The Cyst does not match the Nodule label the task asks for, so it is left out.
            Make.PreResult(input, "Lesions", nodule, noContour, Make.Object("Lesions", "Cyst"));

            Make.Run(task, input);

            // The results are the same objects that came in, and measurements are attached to
            // them.
            Assert.Equal(new[] { nodule, noContour }, Make.Results(input, "LesionMeasurements"));
            var measurement = Assert.IsType<TransverseLongitudinalDiameterMeasurement>(Assert.Single(nodule.Measurements));
            var transverse = measurement.TransverseDiameterMarkPosition;
            var longitudinal = measurement.LongitudinalDiameterMarkPosition;
            // The transverse line is horizontal; its ends differ by 39 in X, because pixels 20 and
            // 59 are both included, so adding 1 gives 40.
            Assert.Equal((40, 0), (Math.Abs(transverse.LineEnd.X - transverse.LineStart.X) + 1, transverse.LineEnd.Y - transverse.LineStart.Y));
            Assert.Equal((0, 20), (longitudinal.LineEnd.X - longitudinal.LineStart.X, Math.Abs(longitudinal.LineEnd.Y - longitudinal.LineStart.Y) + 1));
            // A lesion with no contour stays in the results but gets no measurement.
            Assert.Null(noContour.Measurements);
        }
    }
}
