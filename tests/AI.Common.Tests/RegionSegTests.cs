/*
 * Checks that UsImageRegionSegHelper.CropWithCvCore returns true with the bounding box of the
 * image area on a dark screen, or false with the whole image when it finds none.
 */
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;
using static AI.Common.Tests.TestImages;

namespace AI.Common.Tests
{
    public class RegionSegTests
    {
        [Theory]
        [InlineData(EnumColorType.EnumImageTypeRGB24)]
        [InlineData(EnumColorType.EnumImageTypeRGB32)]
        public void CropWithCvCoreFindsTheImageAreaOnADarkScreen(EnumColorType type)
        {
            // a grey image area at x 10..29, y 5..19 and a small white mark apart from it
            var screen = Image(40, 30, (x, y) => x >= 10 && x < 30 && y >= 5 && y < 20 ? Bgr(80, 90, 100)
                : x >= 35 && x < 38 && y >= 25 && y < 27 ? Bgr(255, 255, 255) : Bgr(0, 0, 0), type);

            Assert.True(UsImageRegionSegHelper.CropWithCvCore(screen, out Rect rect));
            // Ltwh gives left, top, width and height: x 10..29 is 20 wide and y 5..19 is 15 high,
            // with the white mark left out.
            Assert.Equal(new[] { 10, 5, 20, 15 }, Ltwh(rect));
        }

        [Theory]
        [InlineData(EnumColorType.EnumImageTypeGray8, 80)]  // not RGB24/RGB32
        [InlineData(EnumColorType.EnumImageTypeRGB24, 0)]   // nothing drawn
        public void CropWithCvCoreGivesTheWholeImageAndFalseWhenItFindsNoArea(EnumColorType type, byte value)
        {
            // Every pixel has one value, so nothing stands out.
            var screen = Image(40, 30, (x, y) => Bgr(value, value, value), type);

            Assert.False(UsImageRegionSegHelper.CropWithCvCore(screen, out Rect rect));
            Assert.Equal(new[] { 0, 0, 40, 30 }, Ltwh(rect));
        }
    }
}
