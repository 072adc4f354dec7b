/*
 * MoldedImage.Process takes an image and its ROIs and crops a rectangle around the chosen ROI, or
 * takes the whole image. It can black out everything outside a mask ROI on a copy of the image. It
 * then resizes the crop into the network size by the chosen mode and writes a float tensor to
 * DataBuffer, with channel order, axis order, mean, scale and normalisation applied. The returned
 * metadata gives the crop rectangle in the source image and where the crop landed in the network
 * input.
 */
using System.Linq;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;
using static AI.Common.Tests.TestImages;

namespace AI.Common.Tests
{
    public class MoldedImageTests
    {
        /// <param name="mean">R, G, B</param>
        /// <param name="scale">R, G, B</param>
        private static MoldedImage Mold(int netH, int netW, int netC = 3, EnumResizeMode resize = EnumResizeMode.Warp,
            EnumMeanValueType meanType = EnumMeanValueType.UseDefinedData, float[] mean = null,
            EnumScaleValueType scaleType = EnumScaleValueType.ConstantScale, float[] scale = null,
            EnumNormalizationType norm = EnumNormalizationType.None, EnumChannelOrder order = EnumChannelOrder.RGB,
            EnumAxisOrder axis = EnumAxisOrder.CHW, int rectRoi = -1, int expand = 0, int maskRoi = -1)
        {
            // A missing mean becomes zeros and a missing scale becomes ones; an ROI index of -1
            // means no ROI is used.
            mean = mean ?? new float[3];
            scale = scale ?? new[] { 1f, 1f, 1f };
            return new MoldedImage(netH, netW, netC, resize, meanType, mean[0], mean[1], mean[2], scaleType, scale[0], scale[1], scale[2],
                norm, order, axis, rectRoi, expand, maskRoi, 0);
        }

        private static float[] Repeat(params (float value, int count)[] runs)
        {
            // Expands (value, count) runs in order, so (30,24),(20,24) gives twenty-four 30s
            // followed by twenty-four 20s.
            return runs.SelectMany(r => Enumerable.Repeat(r.value, r.count)).ToArray();
        }

        [Fact]
        public void ProcessCropsTheExpandedRoiAndExtractsTheTensor()
        {
            // a (B10,G20,R30) block at x 3..8, y 2..5 on a black 12x8 screen; the ROI is the block shrunk by 1
            var image = Image(12, 8, (x, y) => x >= 3 && x <= 8 && y >= 2 && y <= 5 ? Bgr(10, 20, 30) : Bgr(0, 0, 0));
            // The ROI Box(4,3,8,5) grown by 1 on each side is the block exactly: 6 × 4 pixels at
            // (3,2). That equals the 4 × 6 network size, so each plane holds 24 copies of one
            // block value.
            using var mold = Mold(4, 6, mean: new[] { 10f, 10f, 10f }, scale: new[] { 2f, 2f, 2f }, rectRoi: 0, expand: 1);

            var metas = mold.Process(new InferenceNetworkInputImage(image, new IContour[] { Box(4, 3, 8, 5) }));

            Assert.Equal(new[] { 3, 2, 6, 4 }, new[] { metas.ROIRectLeft, metas.ROIRectTop, metas.ROIRectWidth, metas.ROIRectHeight });
            Assert.Equal(new[] { 0, 0, 6, 4 }, new[] { metas.MoldLeft, metas.MoldTop, metas.MoldWidth, metas.MoldHeight });
            Assert.Equal(new[] { 4, 6, 3, 8, 12 }, new[] { metas.NetImgInputHeight, metas.NetImgInputWidth, metas.NetImgInputChannels, metas.OrigImgHeight, metas.OrigImgWidth });
            // planes R, G, B of the values as they are: a defined mean is not subtracted, a constant scale does not divide
            Assert.Equal(Repeat((30f, 24), (20f, 24), (10f, 24)), mold.DataBuffer);
        }

        [Fact]
        public void ProcessBlacksOutTheImageOutsideTheMaskRoiOfACopy()
        {
            var image = Image(4, 4, (x, y) => Bgr(10, 20, 30));
            using var mold = Mold(4, 4, netC: 1, maskRoi: 0);

            // With mask ROI 0 and one channel, only the two columns covered by the box keep their
            // grey value of 21.85 (0.299·30 + 0.587·20 + 0.114·10); every other value becomes 0.
            // The source image's bytes stay non-zero, so the masking is done on a copy.
            mold.Process(new InferenceNetworkInputImage(image, new IContour[] { Box(0, 0, 1, 3) }));

            var expected = Enumerable.Range(0, 16).Select(i => i % 4 < 2 ? 21.85f : 0f).ToArray();
            Assert.Equal(expected, mold.DataBuffer, (a, b) => System.Math.Abs(a - b) < 1e-4);
            Assert.All(image.DataBuffer, v => Assert.NotEqual(0, v));
        }

        [Theory]
        [InlineData(-1, 0, 0, 0, 12, 8)]  // no ROI: the whole image
        [InlineData(1, 0, 0, 0, 12, 8)]   // ROI index past the ROIs: the whole image
        [InlineData(0, 5, 0, 0, 12, 8)]   // expanded past the edges: clamped to the image
        [InlineData(0, 0, 4, 3, 4, 2)]    // the ROI's bounding box as it is
        public void ProcessPicksTheRoiRect(int rectRoi, int expand, int left, int top, int width, int height)
        {
            var image = Image(12, 8, (x, y) => Bgr(1, 2, 3));
            using var mold = Mold(4, 6, rectRoi: rectRoi, expand: expand);

            // Box(4,3,8,5) gives a rectangle of width 8 - 4 = 4 and height 5 - 3 = 2. Growing it
            // by 5 would pass every edge of the 12 × 8 image, so it is clamped to the whole image.
            var metas = mold.Process(new InferenceNetworkInputImage(image, new IContour[] { Box(4, 3, 8, 5) }));

            Assert.Equal(new[] { left, top, width, height }, new[] { metas.ROIRectLeft, metas.ROIRectTop, metas.ROIRectWidth, metas.ROIRectHeight });
        }

        [Theory]
        [InlineData(EnumResizeMode.Warp, 40, 20, new[] { 0, 0, 40, 20 }, new[] { 0, 0, 10, 10 })]
        [InlineData(EnumResizeMode.FitLargeSizeAndPad, 40, 20, new[] { 0, 0, 40, 20 }, new[] { 0, 2, 10, 5 })]
        [InlineData(EnumResizeMode.FitLargeSizeAndPad, 20, 40, new[] { 0, 0, 20, 40 }, new[] { 2, 0, 5, 10 })]
        [InlineData(EnumResizeMode.FitSmallSizeAndCrop, 40, 20, new[] { 10, 0, 20, 20 }, new[] { 0, 0, 10, 10 })]
        [InlineData(EnumResizeMode.FitSmallSizeAndCrop, 20, 40, new[] { 0, 10, 20, 20 }, new[] { 0, 0, 10, 10 })]
        public void ResizeModesPlaceTheRoiInTheNetworkInput(EnumResizeMode mode, int width, int height, int[] roiLtwh, int[] moldLtwh)
        {
            // grey 50 image, defined mean 20: the image reads 50 and the pad (filled with the mean) reads 20
            var image = Image(width, height, (x, y) => Bgr(50, 50, 50));
            // Warp stretches the whole image over the 10 × 10 input. FitLargeSizeAndPad scales a
            // 40 × 20 image by 10/40 to 10 × 5, sets it at top 2, and pads the rest with the mean.
            // FitSmallSizeAndCrop takes the centred 20 × 20 square, at x 10 for 40 × 20, and fills
            // the whole input with it.
            using var mold = Mold(10, 10, netC: 1, resize: mode, mean: new[] { 20f, 20f, 20f });

            var m = mold.Process(new InferenceNetworkInputImage(image, null));

            Assert.Equal(roiLtwh, new[] { m.ROIRectLeft, m.ROIRectTop, m.ROIRectWidth, m.ROIRectHeight });
            Assert.Equal(moldLtwh, new[] { m.MoldLeft, m.MoldTop, m.MoldWidth, m.MoldHeight });
            // Each of the 100 values is checked: inside the mold rectangle it holds the image's
            // 50, and outside it holds the pad value of 20.
            for (int i = 0; i < 100; i++)
            {
                int x = i % 10, y = i / 10;
                bool inMold = x >= m.MoldLeft && x < m.MoldLeft + m.MoldWidth && y >= m.MoldTop && y < m.MoldTop + m.MoldHeight;
                Assert.Equal(inMold ? 50f : 20f, mold.DataBuffer[i], 3);
            }
        }

        [Theory]
        [InlineData(3, EnumChannelOrder.RGB, EnumAxisOrder.CHW, new[] { 3f, 6f, 2f, 5f, 1f, 4f })]
        [InlineData(3, EnumChannelOrder.BGR, EnumAxisOrder.CHW, new[] { 1f, 4f, 2f, 5f, 3f, 6f })]
        [InlineData(3, EnumChannelOrder.RGB, EnumAxisOrder.HWC, new[] { 3f, 2f, 1f, 6f, 5f, 4f })]
        [InlineData(3, EnumChannelOrder.BGR, EnumAxisOrder.HWC, new[] { 1f, 2f, 3f, 4f, 5f, 6f })]
        [InlineData(1, EnumChannelOrder.RGB, EnumAxisOrder.CHW, new[] { 2.185f, 5.185f })]
        public void ChannelsAndAxesAreLaidOutAsAsked(int channels, EnumChannelOrder order, EnumAxisOrder axis, float[] expected)
        {
            // The pixels are (B1,G2,R3) and (B4,G5,R6). CHW writes one plane per channel (RGB
            // gives 3,6 | 2,5 | 1,4), and HWC interleaves per pixel (RGB gives 3,2,1 | 6,5,4). A
            // single channel gives the greys 2.185 and 5.185 from the weights 0.299, 0.587 and
            // 0.114.
            var image = Image(2, 1, (x, y) => x == 0 ? Bgr(1, 2, 3) : Bgr(4, 5, 6));
            using var mold = Mold(1, 2, netC: channels, order: order, axis: axis);

            mold.Process(new InferenceNetworkInputImage(image, null));

            Assert.Equal(expected, mold.DataBuffer, (a, b) => System.Math.Abs(a - b) < 1e-4);
        }

        [Theory]
        [InlineData(3, EnumMeanValueType.CalcMeanPerChannel, EnumScaleValueType.CalcStdPerChannel, EnumNormalizationType.None,
            new[] { -1f, 1f, -1f, 1f, -1f, 1f })]
        [InlineData(3, EnumMeanValueType.CalcMeanImage, EnumScaleValueType.CalcStdImage, EnumNormalizationType.None,
            new[] { -1.2330f, -0.5012f, -0.8671f, 0.5964f, -0.5012f, 1.6940f })]
        [InlineData(1, EnumMeanValueType.CalcMeanImage, EnumScaleValueType.CalcStdImage, EnumNormalizationType.None,
            new[] { -0.7994f, 0.7994f })]
        [InlineData(3, EnumMeanValueType.UseDefinedData, EnumScaleValueType.ConstantScale, EnumNormalizationType.None,
            new[] { 10f, 30f, 20f, 60f, 30f, 90f })]
        [InlineData(3, EnumMeanValueType.UseDefinedData, EnumScaleValueType.CalcStdPerChannel, EnumNormalizationType.None,
            new[] { 0.7071f, 2.1213f, 0.7071f, 2.1213f, 0.7071f, 2.1213f })]
        [InlineData(3, EnumMeanValueType.CalcMeanImage, EnumScaleValueType.CalcStdImage, EnumNormalizationType.MinMaxScalingImage,
            new[] { 0f, 0.25f, 0.125f, 0.625f, 0.25f, 1f })]
        public void MeanScaleAndNormalisationAreApplied(int channels, EnumMeanValueType meanType, EnumScaleValueType scaleType, EnumNormalizationType norm, float[] expected)
        {
            // pixels (B10,G20,R30) and (B30,G60,R90); defined mean R,G,B = 30,20,10 and scale 60,40,20; planes B, G, R
            var image = Image(2, 1, (x, y) => x == 0 ? Bgr(10, 20, 30) : Bgr(30, 60, 90));
            // Per channel, each plane's two values sit symmetrically about their mean, so they
            // become -1 and 1 (blue: 10 and 30 about 20). With a defined mean and a constant
            // scale, the raw values pass through unchanged. Min-max scaling sends the smallest
            // value, 10, to 0 and the largest, 90, to 1, so 30 becomes (30 - 10)/80 = 0.25.
            using var mold = Mold(1, 2, netC: channels, meanType: meanType, mean: new[] { 30f, 20f, 10f },
                scaleType: scaleType, scale: new[] { 60f, 40f, 20f }, norm: norm, order: EnumChannelOrder.BGR);

            mold.Process(new InferenceNetworkInputImage(image, null));

            Assert.Equal(expected, mold.DataBuffer, (a, b) => System.Math.Abs(a - b) < 1e-3);
        }
    }
}
