/*
 * These tests fix the conventions of MathHelper's angle, unit and tolerance helpers, RotatePoint
 * and IsCollinear, and how ConfidenceMapInfo maps a confidence and checks its four bounds. Each
 * case gives fixed inputs and compares the result with a value worked out by hand.
 */
using System;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class MathTests
    {
        [Fact]
        public void AnglesAreMeasuredInDegreesFromZeroTo360()
        {
            Assert.Equal(45, MathHelper.FastAtan2(1, 1), 9);
            Assert.Equal(270, MathHelper.FastAtan2(-1, 0), 9);
            // Swapping the second and third points turns 90 into 270, so the result depends on the
            // order of the two arms and is not the smaller angle between them.
            Assert.Equal(90, MathHelper.AngleBetweenTwoLine(new Point2D(5, 5), new Point2D(5, 15), new Point2D(15, 5)), 9);
            Assert.Equal(270, MathHelper.AngleBetweenTwoLine(new Point2D(5, 5), new Point2D(15, 5), new Point2D(5, 15)), 9);
            Assert.Equal(Math.PI, MathHelper.DegreeToRadian(180), 12);
            Assert.Equal(90, MathHelper.RadianToDegree(Math.PI / 2), 12);
            // Under the default tolerance a gap of 1e-7 counts as equal and 1e-5 does not; the
            // third call passes its own tolerance of 1e-3, so float 0.1 matches double 0.1.
            Assert.True(MathHelper.AlmostEqual(1.0, 1.0 + 1e-7));
            Assert.False(MathHelper.AlmostEqual(1.0, 1.00001));
            Assert.True(MathHelper.AlmostEqual(0.1f, 0.1, 1e-3f));
        }

        [Theory]
        [InlineData(90, 50, 60)]
        [InlineData(-90, 50, 40)]
        public void RotatePointTurnsAboutTheCentre(double angle, int x, int y)
        {
            // Rotating (60,50) about (50,50) by +90 gives (50,60) and by -90 gives (50,40), so a
            // positive angle turns the +x direction toward +y.
            Assert.Equal(new Point2D(x, y), MathHelper.RotatePoint(new Point2D(50, 50), angle, new Point2D(60, 50)));
        }

        [Theory]
        [InlineData(2, 2, 2, true)]
        [InlineData(2, 2, 3, false)]
        [InlineData(0, 2, 0, false)]
        public void CollinearityChecksTheCrossProduct(float x, float y, float z, bool collinear)
        {
            // The first two points fix the line through the origin along (1,1,1); (2,2,2) lies on
            // it, while (2,2,3) and (0,2,0) do not.
            Assert.Equal(collinear, MathHelper.IsCollinear(new Point3DF(0, 0, 0), new Point3DF(1, 1, 1), new Point3DF(x, y, z)));
        }

        [Fact]
        public void ConfidenceIsMappedOntoTheThresholdRange()
        {
            var standard = new ConfidenceMapInfo();
            Assert.Equal(0.725f, standard.CalculateMappedConfidence(0.75f), 5);
            Assert.Equal(0.95f, standard.CalculateMappedConfidence(1f), 5);

            var custom = new ConfidenceMapInfo(0.2f, 0.8f, 0.3f, 0.9f);
            // In the custom map, 0.5 lies halfway between 0.2 and 0.8, so it maps halfway between
            // 0.3 and 0.9, giving 0.6; 0.1 is below the range and clamps to 0.3, and 0.95 is above
            // it and clamps to 0.9.
            Assert.Equal(0.6f, custom.CalculateMappedConfidence(0.5f), 5);
            Assert.Equal(0.3f, custom.CalculateMappedConfidence(0.1f), 5);
            Assert.Equal(0.9f, custom.CalculateMappedConfidence(0.95f), 5);
        }

        [Theory]
        [InlineData(-0.1f, 1f, 0.5f, 0.95f, "minConfidence")]
        [InlineData(0.5f, 1.1f, 0.5f, 0.95f, "maxConfidence")]
        [InlineData(0.5f, 1f, -0.1f, 0.95f, "minimumThreshold")]
        [InlineData(0.5f, 1f, 0.5f, 1.1f, "maximumThreshold")]
        [InlineData(0.8f, 0.8f, 0.5f, 0.95f, "minConfidence")]
        [InlineData(0.5f, 1f, 0.95f, 0.9f, "minimumThreshold")]
        public void ConfidenceMapRefusesInvalidRanges(float minConfidence, float maxConfidence, float minimumThreshold, float maximumThreshold, string parameter)
        {
            // Each row breaks one rule: a bound outside 0..1, or a minimum not below its maximum.
            // When a pair is equal or inverted, ParamName names the minimum of the pair.
            Assert.Equal(parameter, Assert.Throws<ArgumentOutOfRangeException>(() => new ConfidenceMapInfo(minConfidence, maxConfidence, minimumThreshold, maximumThreshold)).ParamName);
        }
    }
}
