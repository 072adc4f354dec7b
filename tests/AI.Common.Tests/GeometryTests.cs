/*
 * Tests the geometry shapes that sit around one centre C at (50, 50), and builds worked
 * expectations from their numbers. The tests cover contour rasterisation and bounding boxes, the
 * bounding rotated rect, point hit tests with and without tolerance, and dragging the whole shape.
 * Control-point lookup and dragging are tested only on RotatedRect, whose handles move, resize or
 * turn it. They also cover null and value equality, and how Sector handles negative spans.
 * AllShapes returns new instances on each call, so a test that drags shapes leaves the other tests
 * unaffected. Box is also used by ContourTests.
 */
using System;
using System.Collections.Generic;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class GeometryTests
    {
        private static readonly Point2D C = new Point2D(50, 50);

        internal static (int, int, int, int) Box(Rect r) => (r.Left, r.Top, r.Width, r.Height);

        /// <summary>
        /// This measures the rasterised contour points, not the parameters stored in the shape.
        /// </summary>
        internal static (int, int, int, int) Box(IGeometry g) => Box(g.Contour.BoundingBox());

        /// <summary>
        /// The order matters: the expected boxes below are indexed by it, index 1 is the open line
        /// and indexes 2 and 8 are cast back to Circle and Sector.
        /// </summary>
        private static GeometryBase[] AllShapes() => new GeometryBase[]
        {
            new Point(50, 50),
            new Line(new Point2D(30, 50), new Point2D(70, 50)),
            new Circle(C, 10),
            new Ellipse(C, 40, 20),
            new RotatedRect(C, 40, 20, 0),
            new Rectangle(C, 40, 20),
            new Square(C, 20),
            new Parallelogram(C, 40, 20, 60),
            new Sector(C, 0, 90, 10, 10),
        };

        [Fact]
        public void EachShapeBuildsItsContourAndBoundingBoxFromItsParameters()
        {
            // For example, Ellipse(C, 40, 20) spans 30..70 by 40..60, which gives (30, 40, 40,
            // 20). The sector's box, 50..70 by 30..50, is the quarter above and to the right of
            // the centre, because y grows downward, and it reaches radius 20, which is 10 plus the
            // span of 10.
            var expected = new[]
            {
                (50, 50, 0, 0), (30, 50, 40, 0), (40, 40, 20, 20), (30, 40, 40, 20), (30, 40, 40, 20),
                (30, 40, 40, 20), (40, 40, 20, 20), (25, 42, 50, 16), (50, 30, 20, 20),
            };
            GeometryBase[] shapes = AllShapes();
            for (int i = 0; i < shapes.Length; i++)
            {
                Assert.Equal(expected[i], Box(shapes[i]));
                Point2D[] points = shapes[i].Contour.Points;
                int closing = i == 1 ? 1 : 0; // a line is open; every other contour closes on itself
                // Consecutive points must be 8-connected, that is, no more than 1 apart on either
                // axis. The modulo wraps the last point back to the first so the closing step of a
                // closed contour is checked too.
                for (int j = 0; j < points.Length - closing; j++)
                {
                    Point2D next = points[(j + 1) % points.Length];
                    Assert.True(Math.Abs(next.X - points[j].X) <= 1 && Math.Abs(next.Y - points[j].Y) <= 1, $"{shapes[i].GetType().Name} gap at {j}");
                }
            }

            var circle = (Circle)shapes[2];
            // Rasterised points must stay within 0.7 of radius 10.
            Assert.All(circle.Contour.Points, p => Assert.InRange(Point2D.Distance(p, C), 9.3f, 10.7f));
            // Reversing the endpoints gives the same box, so endpoint order does not change it.
            Assert.Equal((30, 50, 40, 0), Box(new Line(new Point2D(70, 50), new Point2D(30, 50))));
            Assert.Equal((40, 30, 20, 40), Box(new Ellipse(C, 40, 20, 90)));
            Assert.Equal((40, 30, 20, 40), Box(new RotatedRect(C, 40, 20, 90)));
            Assert.Equal((30, 40, 40, 20), Box(new Parallelogram(C, 40, 20, 90)));
            var sector = (Sector)shapes[8];
            // StartUp lies at radius 10 on angle 0, giving (60, 50); EndDown lies at radius 20 on
            // angle 90, giving (50, 30) because up is smaller y.
            Assert.Equal(new Point2D(60, 50), sector.StartUp);
            Assert.Equal(new Point2D(50, 30), sector.EndDown);
        }

        [Fact]
        public void ShapesReportTheirBoundingRotatedRect()
        {
            // From (30, 50) to (70, 10): the midpoint is (50, 30), the length is sqrt(40² + 40²) =
            // sqrt(3200) ≈ 56.57, and the angle is 45 because the line rises to the right on
            // screen.
            var line = new Line(new Point2D(30, 50), new Point2D(70, 10));
            Assert.Equal(new Point2D(50, 30), line.BoundingBox.Center);
            Assert.Equal(Math.Sqrt(3200), line.BoundingBox.Width, 3);
            Assert.Equal(45, line.BoundingBox.Angle, 3);
            Assert.Equal(20, new Circle(C, 10).BoundingBox.Height);
            var ellipse = new Ellipse(C, 40, 20, 30);
            // RotatedRect == compares by value; a one-degree difference breaks equality further
            // down.
            Assert.True(ellipse.BoundingBox == new RotatedRect(C, 40, 20, 30));
            Assert.True(new Rectangle(C, 40, 20).BoundingBox == new RotatedRect(C, 40, 20, 0));
            var rotated = new RotatedRect(C, 40, 20, 30);
            Assert.Same(rotated, rotated.BoundingBox);
            // The parallelogram's bounding rect is the axis-aligned 50 × 16 box seen in its
            // contour box above.
            Assert.True(new Parallelogram(C, 40, 20, 60).BoundingBox == new RotatedRect(C, 50, 16, 0));
        }

        [Fact]
        public void InShapeAndOnContourHitTheShape()
        {
            var circle = new Circle(C, 10);
            Assert.True(circle.InShape(C));
            // (62, 50) is 12 from the centre, outside radius 10 but within 10 + tolerance 3.
            Assert.False(circle.InShape(new Point2D(62, 50)));
            Assert.True(circle.InShape(new Point2D(62, 50), 3));
            // A point 1 beyond the radius counts as on the contour, while the centre does not.
            Assert.True(circle.OnContour(new Point2D(61, 50)));
            Assert.False(circle.OnContour(C));
            Assert.Throws<ArgumentOutOfRangeException>(() => circle.InShape(C, -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => circle.OnContour(C, -1));

            var line = new Line(new Point2D(30, 50), new Point2D(70, 50));
            // The line lies on y = 50, so an offset of 2 is within tolerance 2 and an offset of 3
            // is not.
            Assert.True(line.InShape(new Point2D(40, 52), 2));
            Assert.False(line.InShape(new Point2D(40, 53), 2));
            var ellipse = new Ellipse(C, 40, 20, 90);
            // Turned 90 degrees, the 40-wide axis is vertical: 18 above the centre is inside, 18
            // to the right is outside the half-axis of 10.
            Assert.True(ellipse.InShape(new Point2D(50, 32)));
            Assert.False(ellipse.InShape(new Point2D(68, 50)));
            var parallelogram = new Parallelogram(C, 40, 20, 60);
            // Six pixels above the centre, x = 70 is inside and x = 30 is outside, so the shape
            // leans right as it rises.
            Assert.True(parallelogram.InShape(new Point2D(70, 44)));
            Assert.False(parallelogram.InShape(new Point2D(30, 44)));
            var sector = new Sector(C, 0, 90, 10, 10);
            // (60, 40) is about 14.1 out, between radii 10 and 20, in the upper-right quarter.
            // (53, 47) is about 4.2 out, inside the inner radius. (40, 60) lies in the lower-left
            // quarter.
            Assert.True(sector.InShape(new Point2D(60, 40)));
            Assert.False(sector.InShape(new Point2D(53, 47)));
            Assert.False(sector.InShape(new Point2D(40, 60)));
            // A span of 120 from 300 wraps past 360 to 60. (65, 45) is at about 18 degrees (dx 15,
            // dy 5 upward) and 15.8 out, so it is inside.
            Assert.True(new Sector(C, 300, 120, 10, 10).InShape(new Point2D(65, 45)));
            // a negative span from 10 degrees starts at -20, that is 340
            Assert.True(new Sector(C, 10, -30, 10, 10).InShape(new Point2D(65, 52)));
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(30f)]
        [InlineData(90f)]
        public void RotatedRectInShapeFollowsItsAngle(float angle)
        {
            var rect = new RotatedRect(C, 40, 10, angle);
            double rad = angle * Math.PI / 180;
            // Along turns offsets in the rect's own frame (x along the width, y along the height)
            // into image coordinates, flipping y so positive angles turn counter-clockwise on
            // screen.
            Point2D Along(double x, double y) =>
                new Point2D((int)Math.Round(50 + x * Math.Cos(rad) - y * Math.Sin(rad)), (int)Math.Round(50 - x * Math.Sin(rad) - y * Math.Cos(rad)));

            Assert.True(rect.InShape(C));
            // The half-extents are 20 by 5: (15, 2) is inside, (2, 15) is outside, and (24, 0) is
            // 4 past the end, which tolerance 5 covers.
            Assert.True(rect.InShape(Along(15, 2)));
            Assert.False(rect.InShape(Along(2, 15)));
            Assert.False(rect.InShape(Along(24, 0)));
            Assert.True(rect.InShape(Along(24, 0), 5));
        }

        [Fact]
        public void RectangleAndSquareHoldTheirWholeBorder()
        {
            var rectangle = new Rectangle(C, 40, 20);
            var square = new Square(C, 20);
            // The square's border lies at 40 and 60, and border points count as inside.
            foreach (var p in new[] { new Point2D(50, 40), new Point2D(50, 60), new Point2D(40, 50), new Point2D(60, 50) })
            {
                Assert.True(square.InShape(p));
            }

            foreach (var p in new[] { new Point2D(50, 40), new Point2D(50, 60), new Point2D(30, 50), new Point2D(70, 50) })
            {
                Assert.True(rectangle.InShape(p));
            }

            // y = 38 is 2 above the top edge at 40, so it takes tolerance 2 to hit it.
            Assert.False(rectangle.InShape(new Point2D(50, 38)));
            Assert.True(rectangle.InShape(new Point2D(50, 38), 2));
            Assert.False(square.InShape(new Point2D(61, 50)));
        }

        [Fact]
        public void DragWholeGeometryMovesEveryShape()
        {
            foreach (GeometryBase shape in AllShapes())
            {
                var (left, top, width, height) = Box(shape);
                // Dragging from (10, 10) to (15, 7) shifts each shape by (+5, -3) whatever the
                // start point, and its size stays the same.
                shape.DragWholeGeometry(new Point2D(10, 10), new Point2D(15, 7));
                Assert.Equal((left + 5, top - 3, width, height), Box(shape));
            }
        }

        [Fact]
        public void ShapesWithoutControlPointsRefuseToDragOne()
        {
            foreach (GeometryBase shape in AllShapes())
            {
                // RotatedRect is skipped because it has control points; the tests below drag them.
                if (shape is RotatedRect)
                {
                    continue;
                }

                Assert.Throws<NotSupportedException>(() => shape.DragControlPoint(0, C, new Point2D(60, 60)));
            }

            var tolerances = new Dictionary<EnumGeometryControlPointType, float> { { EnumGeometryControlPointType.PositionControl, 3 } };
            Assert.Empty(new Circle(C, 10).OnControlPoint(C, tolerances));
            // (51, 51) is within tolerance 3 of the sector's centre and is reported as index 0.
            Assert.Equal(new[] { 0 }, new Sector(C, 0, 90, 10, 10).OnControlPoint(new Point2D(51, 51), tolerances));
        }

        [Fact]
        public void OnControlPointFindsRotatedRectControlPointsByType()
        {
            // For 40 × 20 at C, size handle 1 is near the right edge midpoint (70, 50) and handle
            // 6 near the top-left corner (30, 40). (60, 50) matches no size handle but matches
            // rotate handle 9.
            var rect = new RotatedRect(C, 40, 20, 0);
            var size = new Dictionary<EnumGeometryControlPointType, float> { { EnumGeometryControlPointType.SizeControl, 3 } };
            Assert.Equal(new[] { 1 }, rect.OnControlPoint(new Point2D(69, 51), size));
            Assert.Equal(new[] { 6 }, rect.OnControlPoint(new Point2D(31, 41), size));
            Assert.Empty(rect.OnControlPoint(new Point2D(60, 50), size));
            var rotate = new Dictionary<EnumGeometryControlPointType, float> { { EnumGeometryControlPointType.RotateControl, 3 } };
            Assert.Equal(new[] { 9 }, rect.OnControlPoint(new Point2D(60, 50), rotate));
            // With no tolerances passed, the centre still resolves to index 0.
            Assert.Equal(new[] { 0 }, rect.OnControlPoint(C));
            var negative = new Dictionary<EnumGeometryControlPointType, float> { { EnumGeometryControlPointType.SizeControl, -1 } };
            Assert.Throws<ArgumentOutOfRangeException>(() => rect.OnControlPoint(C, negative));
        }

        [Fact]
        public void RotatedRectControlPointsPointFromTheCentreToThemselves()
        {
            var rect = new RotatedRect(new Point2D(500, 500), 400, 200, 30);
            for (int i = 1; i <= 8; i++)
            {
                GeometryControlPoint point = rect.ControlPoints[i];
                double expected = MathHelper.FastAtan2(500 - point.Position.Y, point.Position.X - 500);
                // Adding 540, taking the result mod 360 and subtracting 180 wraps the difference
                // across 0/360. For example, a direction of 359 against 1 gives |(358 + 540) % 360
                // - 180| = 2.
                double difference = Math.Abs((point.Direction - expected + 540) % 360 - 180);
                Assert.True(difference < 1, $"control point {i}: direction {point.Direction}, towards {expected}");
            }
        }

        /// <summary>
        /// Handle 0 moves the centre. Edge handles resize along one axis only and ignore the other
        /// component; the centre moves by half the growth, so handle 1 dragged 10 right gives width
        /// 50 and centre 55. Corner handles 5 to 8 resize both axes. In the last row the width
        /// stops at 0 and the centre lands on the fixed left edge at 30.
        /// </summary>
        [Theory]
        [InlineData(0, 5, 5, 40f, 20f, 55, 55)]
        [InlineData(1, 10, 3, 50f, 20f, 55, 50)]
        [InlineData(2, 3, -6, 40f, 26f, 50, 47)]
        [InlineData(3, -10, 0, 50f, 20f, 45, 50)]
        [InlineData(4, 0, 6, 40f, 26f, 50, 53)]
        [InlineData(5, 10, -6, 50f, 26f, 55, 47)]
        [InlineData(6, -10, -6, 50f, 26f, 45, 47)]
        [InlineData(7, -10, 6, 50f, 26f, 45, 53)]
        [InlineData(8, 10, 6, 50f, 26f, 55, 53)]
        [InlineData(8, -50, 0, 0f, 20f, 30, 50)]
        public void RotatedRectControlPointsMoveOrResizeAlongTheirDirection(int index, int dx, int dy, float width, float height, int x, int y)
        {
            var rect = new RotatedRect(C, 40, 20, 0);
            Point2D start = rect.ControlPoints[index].Position;
            rect.DragControlPoint(index, start, new Point2D(start.X + dx, start.Y + dy));
            Assert.Equal((width, height, new Point2D(x, y)), (rect.Width, rect.Height, rect.Center));
        }

        [Fact]
        public void RotatedRectResizesInItsOwnFrameAndTurnsAboutItsCentre()
        {
            // At 90 degrees, handle 1 sits at (50, 30). Dragging it 10 upward grows Width,
            // measured in the rect's own frame, to 50 and moves the centre 5 up.
            var rect = new RotatedRect(C, 40, 20, 90);
            rect.DragControlPoint(1, new Point2D(50, 30), new Point2D(50, 20));
            Assert.Equal((50f, 20f, new Point2D(50, 45)), (rect.Width, rect.Height, rect.Center));

            rect = new RotatedRect(C, 40, 20, 0);
            // Moving rotate handle 9 from (60, 50) to (50, 40) turns it from 0 to 90 degrees about
            // the centre, so the box becomes 20 wide and 40 tall.
            rect.DragControlPoint(9, new Point2D(60, 50), new Point2D(50, 40));
            Assert.Equal((90f, 40f, 20f, C), (rect.Angle, rect.Width, rect.Height, rect.Center));
            Assert.Equal((40, 30, 20, 40), Box(rect));
            // Index 10 is past the last handle, so the valid handles run from 0 to 9.
            Assert.Throws<ArgumentOutOfRangeException>(() => rect.DragControlPoint(10, C, C));
        }

        [Fact]
        public void ShapesCompareWithNull()
        {
            // Comparing any of these shapes with null yields false rather than throwing.
            Assert.False(new Point(1, 2) == null || new Line(C, C) == null || new Circle(C, 1) == null || new Ellipse(C, 2, 1) == null);
            Assert.True(new Point(1, 2) != null && new Line(C, C) != null && new Circle(C, 1) != null && new Ellipse(C, 2, 1) != null);
            var rect = new RotatedRect(C, 40, 20, 30);
            Assert.False(rect == null);
            Assert.True(rect != null);
            Assert.False(rect.Equals((RotatedRect)null));
            Assert.True((RotatedRect)null == null);
            Assert.True(rect == (RotatedRect)rect.Clone());
            Assert.False(rect == new RotatedRect(C, 40, 20, 31));
        }

        [Fact]
        public void SectorRefusesANegativeSpan()
        {
            var sector = new Sector(C, 0, 90, 10, 10);
            // Negative spans are refused by the setters, which leave the old values in place.
            Assert.Throws<ArgumentException>(() => sector.AngleSpan = -10);
            Assert.Throws<ArgumentException>(() => sector.RadiusSpan = -5);
            Assert.Equal((90f, 10f), (sector.AngleSpan, sector.RadiusSpan));
            // The constructor normalises negative spans: a start of 90 with a span of -90 becomes
            // 0 with 90, and a radius of 20 with a span of -10 becomes 10 with 10.
            Assert.True(new Sector(C, 90, -90, 20, -10) == sector);
        }
    }
}
