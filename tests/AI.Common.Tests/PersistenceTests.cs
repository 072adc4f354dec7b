using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class PersistenceTests
    {
        [Fact]
        public void ShapesRoundTripThroughJson()
        {
            var point = new Point(5, 7);
            Assert.Equal(point, Point.FromString(point.ToString()));

            var rectangle = new Rectangle(new Point2D(20, 30), 10, 6);
            var restored = Rectangle.FromString(rectangle.ToString());
            Assert.Equal(rectangle, restored);
            Assert.Equal(rectangle.Contour.BoundingBox().Left, restored.Contour.BoundingBox().Left);
        }
    }
}
