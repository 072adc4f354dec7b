/*
 * Tests the three contour kinds built from ContourPoints: a single outline, an outline with one
 * hole, and an outline with several holes. For each kind they check the flat contour list, the
 * per-contour hierarchy links and the outer, external and inner views. Square takes its outline
 * from a Rectangle's contour, and H flattens a Hierarchy into one tuple so each link set compares
 * in a single assertion. The clone test runs every kind, including multi-hole contours with an
 * empty or a null hole list, and compares each copy with its source. Boxes are compared through
 * GeometryTests.Box.
 */
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class ContourTests
    {
        /// <summary>
        /// The rectangle spans left to left + size on both axes, so Square(10, 20, 40) yields the
        /// box (10, 20, 40, 40) checked below.
        /// </summary>
        private static ContourPoints Square(int left, int top, int size) =>
            new Rectangle(new Point2D(left, top), new Point2D(left + size, top + size)).Contour;

        /// <summary>
        /// The tuple order is Next, Previous, Child, Father, and -1 marks a missing link in these
        /// assertions.
        /// </summary>
        private static (int, int, int, int) H(Hierarchy h) => (h.Next, h.Previous, h.Child, h.Father);

        [Fact]
        public void SimpleContourHoldsOneExternalOuterContour()
        {
            ContourPoints outer = Square(10, 20, 40);
            var contour = new SimpleContour(outer);
            Assert.Equal(new[] { outer }, contour.Contours);
            Assert.Equal((-1, -1, -1, -1), H(Assert.Single(contour.Hierarchies)));
            Assert.Equal(new[] { outer }, contour.OuterContours);
            Assert.Equal(new[] { outer }, contour.ExternalContours);
            Assert.Empty(contour.InnerContours);
            Assert.Equal((10, 20, 40, 40), GeometryTests.Box(contour.BoundingBox));
        }

        [Fact]
        public void AnnularAndMultiHoleContoursLinkTheirHolesToTheOuterContour()
        {
            ContourPoints outer = Square(0, 0, 100);
            ContourPoints hole = Square(10, 10, 20);
            var annular = new AnnularContour(outer, hole);
            Assert.Equal(new[] { outer, hole }, annular.Contours);
            // The outer contour at index 0 points to the hole at index 1 as its child, and the
            // hole points back to index 0 as its father.
            Assert.Equal((-1, -1, 1, -1), H(annular.Hierarchies[0]));
            Assert.Equal((-1, -1, -1, 0), H(annular.Hierarchies[1]));
            Assert.Equal(new[] { outer }, annular.OuterContours);
            Assert.Equal(new[] { outer }, annular.ExternalContours);
            Assert.Equal(new[] { hole }, annular.InnerContours);
            Assert.Equal((0, 0, 100, 100), GeometryTests.Box(annular.BoundingBox));

            ContourPoints hole2 = Square(50, 50, 20);
            var multi = new MultiHoleContour(outer, new[] { hole, hole2 });
            Assert.Equal(new[] { outer, hole, hole2 }, multi.Contours);
            // Only the first hole is the outer contour's child; the holes chain to each other
            // through Next and Previous (1 → 2, 2 → 1), and each has father 0.
            Assert.Equal((-1, -1, 1, -1), H(multi.Hierarchies[0]));
            Assert.Equal((2, -1, -1, 0), H(multi.Hierarchies[1]));
            Assert.Equal((-1, 1, -1, 0), H(multi.Hierarchies[2]));
            Assert.Equal(new[] { outer }, multi.OuterContours);
            Assert.Equal(new[] { outer }, multi.ExternalContours);
            Assert.Equal(new[] { hole, hole2 }, multi.InnerContours);
            Assert.Equal((0, 0, 100, 100), GeometryTests.Box(multi.BoundingBox));
        }

        [Fact]
        public void ContoursCloneDeeply()
        {
            ContourPoints outer = Square(0, 0, 100);
            ContourPoints hole = Square(10, 10, 20);
            // The last two entries check that an empty hole array and a null one both clone
            // without error.
            IContour[] contours =
            {
                new SimpleContour(outer), new AnnularContour(outer, hole), new MultiHoleContour(outer, new[] { hole }),
                new MultiHoleContour(outer, new ContourPoints[0]), new MultiHoleContour(outer, null),
            };
            foreach (IContour contour in contours)
            {
                var clone = (ContourBase)contour.Clone();
                var original = (ContourBase)contour;
                Assert.Equal(original.Contours.Length, clone.Contours.Length);
                for (int i = 0; i < clone.Contours.Length; i++)
                {
                    // NotSame together with equal Points shows that every ContourPoints is copied
                    // rather than shared with the original.
                    Assert.NotSame(original.Contours[i], clone.Contours[i]);
                    Assert.Equal(original.Contours[i].Points, clone.Contours[i].Points);
                    Assert.Equal(H(original.Hierarchies[i]), H(clone.Hierarchies[i]));
                }

                Assert.Equal(GeometryTests.Box(original.BoundingBox), GeometryTests.Box(clone.BoundingBox));
                Assert.Equal(original.InnerContours.Length, clone.InnerContours.Length);
            }
        }
    }
}
