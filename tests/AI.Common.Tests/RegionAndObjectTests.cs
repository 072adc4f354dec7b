/*
 * Tests the linear-array ultrasound region: it is a rectangle unless steered, its fields and
 * geometry stay in step both ways, and it rejects invalid values and changes. It also checks that
 * DescriptionBase accepts only the types and values a subclass declares. Finally it checks that
 * four detected-object types clone deeply, by changing the originals and checking the clones.
 */
using System;
using System.Collections.Generic;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class RegionAndObjectTests
    {
        [Fact]
        public void LinearArrayRegionIsARectangleUnlessSteered()
        {
            // The arguments are center depth, depth span, beam position, width span and scan
            // maximum width. The geometry is a rectangle centred at (beam position, center depth)
            // = (250, 200), 400 wide and 300 high.
            var region = new LinearArrayUltrasoundImageRegion(200, 300, 250, 400, 500);
            var rectangle = Assert.IsType<Rectangle>(region.Geometry);
            Assert.True(rectangle == new Rectangle(new Point2D(250, 200), 400, 300));
            // The region exposes the geometry's own contour instance, not a copy.
            Assert.Same(rectangle.Contour, region.Contour);

            // A non-zero steer of 20 gives a parallelogram with the same centre and sizes.
            var steered = new LinearArrayUltrasoundImageRegion(200, 300, 250, 400, 500, 20);
            Assert.True((Parallelogram)steered.Geometry == new Parallelogram(new Point2D(250, 200), 400, 300, 20));
        }

        [Fact]
        public void LinearArrayRegionKeepsFieldsAndGeometryInStep()
        {
            var region = new LinearArrayUltrasoundImageRegion(200, 300, 250, 400, 500);
            // Setting Steer switches the geometry type at once, and setting it back to 0 restores
            // a rectangle.
            region.Steer = 20;
            Assert.IsType<Parallelogram>(region.Geometry);
            region.Steer = 0;
            region.DepthSpan = 100;
            region.BeamPosition = 260;
            region.CenterDepth = 210;
            region.WidthSpan = 300;
            // Each field change is reflected: centre (260, 210), 300 wide and 100 high.
            Assert.True((Rectangle)region.Geometry == new Rectangle(new Point2D(260, 210), 300, 100));

            region.Geometry = new Rectangle(new Point2D(100, 150), 80, 60);
            // Assigning a rectangle writes back center depth from centre y (150), depth span from
            // height (60), beam position from centre x (100), width span from width (80), and
            // steer 0.
            Assert.Equal((150, 60, 100.0, 80.0, 0.0), (region.CenterDepth, region.DepthSpan, region.BeamPosition, region.WidthSpan, region.Steer));
            var steered = new LinearArrayUltrasoundImageRegion(200, 300, 250, 400, 500, 20);
            region.Geometry = steered.Geometry;
            // Assigning a parallelogram also copies its steer of 20.
            Assert.Equal((200, 300, 250.0, 400.0, 20.0), (region.CenterDepth, region.DepthSpan, region.BeamPosition, region.WidthSpan, region.Steer));
            region.DepthSpan = 100;
            // A later field change keeps the steer, so the geometry stays a parallelogram.
            Assert.True((Parallelogram)region.Geometry == new Parallelogram(new Point2D(250, 200), 400, 100, 20));
        }

        [Theory]
        [InlineData(-1, 300, 250, 400, 500)]
        [InlineData(200, -1, 250, 400, 500)]
        [InlineData(200, 300, -1, 400, 500)]
        [InlineData(200, 300, 250, -1, 500)]
        [InlineData(200, 300, 250, 0, -1)]
        [InlineData(200, 300, 250, 501, 500)]
        public void LinearArrayRegionRefusesInvalidValues(int centerDepth, int depthSpan, double beamPosition, double widthSpan, double scanMaxWidth)
        {
            Assert.Throws<ArgumentException>(() => new LinearArrayUltrasoundImageRegion(centerDepth, depthSpan, beamPosition, widthSpan, scanMaxWidth));
        }

        [Fact]
        public void LinearArrayRegionRefusesInvalidChanges()
        {
            // Lowering the scan maximum to 300 below the current width span of 400 is refused.
            Assert.Throws<ArgumentException>(() => new LinearArrayUltrasoundImageRegion(200, 300, 250, 400, 500).ScanMaxWidth = 300);
            // Only rectangle or parallelogram geometry fits the region, so a circle is refused.
            Assert.Throws<ArgumentException>(() => new LinearArrayUltrasoundImageRegion(200, 300, 250, 400, 500).Geometry = new Circle(new Point2D(5, 5), 3));
        }

        private class NoduleDescription : DescriptionBase
        {
            protected override Dictionary<string, string[]> PossibleDescriptionTypeAndValues { get; } = new Dictionary<string, string[]>
            {
                { "Shape", new[] { "Round", "Irregular" } },
                { "Margin", new[] { "Smooth", "Spiculated" } },
            };

            /// <summary>
            /// The clone gets its own dictionary, so later changes to either description do not
            /// reach the other.
            /// </summary>
            public override IDescription Clone() => new NoduleDescription { Descriptions = new Dictionary<string, string>(_descriptions) };
        }

        [Fact]
        public void DescriptionAcceptsOnlyItsPossibleTypesAndValues()
        {
            var description = new NoduleDescription { Descriptions = new Dictionary<string, string> { { "Shape", "Round" }, { "Margin", "Smooth" } } };
            Assert.Equal("Round", description.Descriptions["Shape"]);
            // An undeclared type such as Echo is refused, even next to a valid pair.
            Assert.Throws<ArgumentException>(() => description.Descriptions = new Dictionary<string, string> { { "Shape", "Round" }, { "Echo", "Low" } });
            // A value declared only for a different type is refused.
            Assert.Throws<ArgumentException>(() => description.Descriptions = new Dictionary<string, string> { { "Shape", "Smooth" } });
            // Both refused assignments left the earlier two descriptions in place.
            Assert.Equal(2, description.Descriptions.Count);
            Assert.True(description.IsValidDescriptionType("Margin"));
            Assert.False(description.IsValidDescriptionTypeAndValue("Margin", "Round"));
        }

        [Fact]
        public void DetectedObjectsCloneDeeply()
        {
            // The four factories take different parts. The standard-section result gets no box,
            // contour or description, and the time-series result gets only label and score. Checks
            // on those parts are guarded by null tests below.
            foreach (Func<ILabel, IGeometry, IContour, IDescription, IMeasurement[], IDetectedObject> create in new Func<ILabel, IGeometry, IContour, IDescription, IMeasurement[], IDetectedObject>[]
            {
                (l, b, c, d, m) => new DetectedObject(l, 0.8f, b, c, d, m),
                (l, b, c, d, m) => new ModuleRecognizedObject(l, 0.8f, b, c, d, m),
                (l, b, c, d, m) => new ModuleStandardSectionResult(l, 0.8f, m),
                (l, b, c, d, m) => new ModuleTimeSeriesResult(l, 0.8f),
            })
            {
                var line = new Line(new Point2D(0, 0), new Point2D(30, 0));
                IDetectedObject original = create(
                    new Label("nodule", 1, "thyroid"),
                    new Rectangle(new Point2D(50, 50), 40, 20),
                    new SimpleContour(new Rectangle(new Point2D(50, 50), 40, 20).Contour.Clone()),
                    new NoduleDescription { Descriptions = new Dictionary<string, string> { { "Shape", "Round" } } },
                    new IMeasurement[] { new TransverseLongitudinalDiameterMeasurement(line, line, 0.1) });
                IDetectedObject clone = original.Clone();

                Assert.Equal(0.8f, clone.Score);
                Assert.NotSame(original.Label, clone.Label);
                ((Label)original.Label).Name = "cyst";
                Assert.Equal("nodule", clone.Label.Name);
                if (original.BoundingBox != null)
                {
                    ((Rectangle)original.BoundingBox).Center = new Point2D(0, 0);
                    Assert.Equal(new Point2D(50, 50), ((Rectangle)clone.BoundingBox).Center);
                    original.Contour.Contours[0].Points[0] = new Point2D(-1, -1);
                    Assert.NotEqual(new Point2D(-1, -1), clone.Contour.Contours[0].Points[0]);
                    Assert.NotSame(original.Description, clone.Description);
                    Assert.Equal("Round", ((DescriptionBase)clone.Description).Descriptions["Shape"]);
                }

                if (original.Measurements != null)
                {
                    ((TransverseLongitudinalDiameterMeasurement)original.Measurements[0]).TransverseDiameterMarkPosition = new Line(new Point2D(0, 0), new Point2D(10, 0));
                    var measurement = (TransverseLongitudinalDiameterMeasurement)Assert.Single(clone.Measurements);
                    // After the original's line is replaced, the clone still reports its own
                    // 30-long line times 0.1, so the value is 3 centimeters.
                    Assert.Equal(3, measurement.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), 9);
                }
            }

            // A default object clones without error, giving a null label and an empty Rect box.
            var empty = new DetectedObject().Clone();
            Assert.Null(empty.Label);
            Assert.True(((Rect)empty.BoundingBox).IsEmpty());
        }
    }
}
