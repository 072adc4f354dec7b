/*
 * Tests InferenceNetworkHelper's post-processing. It checks how normalized boxes and network-input
 * points map back to image coordinates through MoldedImageMetas. It runs semantic segmentation on
 * a synthetic two-class mask, with area and count limits, in both axis orders. It also checks the
 * filters that drop objects outside the first ROI or overlapping extra contours past an IoU.
 * Images, boxes, labels and the left-top-width-height reader come from the TestImages helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;
using static AI.Common.Tests.TestImages;

namespace AI.Common.Tests
{
    public class PostProcessTests
    {
        // a 50x30 image whose ROI (left 5, top 3, 40 wide, 20 high) was fitted into a 10x10 input at mold top 2, 5 high
        private static readonly MoldedImageMetas PaddedMetas = new MoldedImageMetas(10, 10, 3, 30, 50, 3, 5, 20, 40, 2, 0, 5, 10);

        // a 40x40 image warped to a 20x20 network mask
        private static readonly MoldedImageMetas MaskMetas = new MoldedImageMetas(20, 20, 1, 40, 40, 0, 0, 40, 40, 0, 0, 20, 20);

        [Fact]
        public void DenormBoxAndContourMapTheNetworkInputBackToTheImage()
        {
            // Traced in PaddedMetas: x1 = 0.1 gives input x 1, which scales by 40/10 and shifts by
            // the ROI left 5 to 9. y1 = 0.3 gives 3, minus mold top 2 is 1, times 20/5 plus 3 is
            // 7. x2 and y2 map the same way to 25 and 19, giving width 16 and height 12.
            Assert.Equal(new[] { 9, 7, 16, 12 }, Ltwh(InferenceNetworkHelper.DenormBox(0.1f, 0.3f, 0.5f, 0.6f, PaddedMetas)));
            Assert.True(InferenceNetworkHelper.DenormBox(0f, 0f, 0.5f, 0.1f, PaddedMetas).IsEmpty()); // all in the pad

            var points = InferenceNetworkHelper.DenormContour(new[] { new Point2D(1, 3), new Point2D(5, 6), new Point2D(0, 0) }, PaddedMetas);
            // (1,3) and (5,6) map as in the box case. (0,0) lies above the mold top, which would
            // give y -5, but the result is held at the ROI top, 3.
            Assert.Equal(new[] { new Point2D(9, 7), new Point2D(25, 19), new Point2D(5, 3) }, points);
        }

        /// <summary>
        /// Class 1 of a 2-class 20x20 mask: a 6x6 blob of 0.9 at (2,2) and a 3x3 blob of 0.7 at (12,12);
        /// their contour areas are 25 and 4 in the mask, 100 and 16 in the image.
        /// </summary>
        private static float[] Mask(EnumAxisOrder axis)
        {
            var mask = new float[2 * 400];
            for (int i = 0; i < 400; i++)
            {
                // The 400 cells are scanned row by row, so x is the column and y the row of the
                // 20x20 mask.
                int x = i % 20, y = i / 20;
                float v = x >= 2 && x <= 7 && y >= 2 && y <= 7 ? 0.9f : x >= 12 && x <= 14 && y >= 12 && y <= 14 ? 0.7f : 0f;
                // CHW keeps class 1 in the second 400-value plane. HWC interleaves the two
                // classes, putting class 1 at every odd index.
                mask[axis == EnumAxisOrder.CHW ? 400 + i : 2 * i + 1] = v;
                // Class 0 gets the complement, so the two class scores at each pixel sum to 1.
                mask[axis == EnumAxisOrder.CHW ? i : 2 * i] = 1 - v;
            }
            return mask;
        }

        private static List<IDetectedObject> Segment(EnumAxisOrder axis, int maxCount, bool wrap, params LesionAreaRequirement[] limits)
        {
            // Parameters are given only for class 1, so only that class yields lesions. A 2 below
            // is the class count, matching the mask's two planes.
            var param = new SemanticSegmentationPostProcessParams { MaxLesionCount = maxCount, LesionAreaRequirements = limits.ToList() };
            return InferenceNetworkHelper.GenericSemanticSegmentationPostProcess(Labels(), Mask(axis), axis, MaskMetas, 2,
                new Dictionary<int, SemanticSegmentationPostProcessParams> { { 1, param } }, wrap);
        }

        [Theory]
        [InlineData(EnumAxisOrder.CHW, false)]
        [InlineData(EnumAxisOrder.HWC, false)]
        [InlineData(EnumAxisOrder.CHW, true)]
        public void SemanticSegmentationFindsTheLesionsOfEachConfiguredClass(EnumAxisOrder axis, bool wrap)
        {
            var lesions = Segment(axis, 5, wrap);

            Assert.Equal(2, lesions.Count);
            Assert.All(lesions, l => Assert.Equal(1, l.Label.Index));
            Assert.Equal(new[] { 0.9f, 0.7f }, lesions.Select(l => l.Score).ToArray(), (a, b) => Math.Abs(a - b) < 1e-5);
            // The mask-to-image scale is 2. The 6x6 blob at 2 has a contour 5 wide, which becomes
            // left 4 and width 10 in the image.
            Assert.Equal(new[] { 4, 4, 10, 10 }, Ltwh((Rect)lesions[0].BoundingBox));
            // The 3x3 blob at 12 becomes left 24 with a contour 4 wide.
            Assert.Equal(new[] { 24, 24, 4, 4 }, Ltwh(lesions[1].Contour.OuterContours[0].BoundingBox()));
        }

        [Theory]
        [InlineData(EnumLesionAreaThresholdType.PixelInMask, 10f, 400f, 5, 4)]
        [InlineData(EnumLesionAreaThresholdType.RatioInMask, 0f, 0.025f, 5, 24)]
        [InlineData(EnumLesionAreaThresholdType.PixelInOrigImg, 50f, 1600f, 5, 4)]
        [InlineData(EnumLesionAreaThresholdType.RatioInOrigImg, 0f, 0.03125f, 5, 24)]
        [InlineData(EnumLesionAreaThresholdType.PixelInMask, 0f, 400f, 1, 4)]  // MaxLesionCount keeps the largest
        public void SemanticSegmentationKeepsLesionsWithinTheAreaLimitsAndCount(EnumLesionAreaThresholdType type, float min, float max, int maxCount, int keptLeft)
        {
            // Each row keeps one blob. Pixel limits of 10..400 in the mask or 50..1600 in the
            // image keep the 25/100 area blob at left 4. Ratio limits of 0.025 of 400 mask pixels
            // or 0.03125 of 1600 image pixels keep only the 4/16 area blob (0.01) at left 24.
            var lesions = Segment(EnumAxisOrder.CHW, maxCount, false,
                new LesionAreaRequirement { LesionAreaThresholdType = type, LesionMinArea = min, LesionMaxArea = max });

            Assert.Equal(keptLeft, Assert.Single(lesions).Contour.OuterContours[0].BoundingBox().Left);
        }

        [Fact]
        public void SemanticSegmentationRejectsAMaskShorterThanTheClasses()
        {
            // Two classes of 20x20 need 800 values, and only 400 are given.
            Assert.Throws<ArgumentException>(() => InferenceNetworkHelper.GenericSemanticSegmentationPostProcess(Labels(), new float[400],
                EnumAxisOrder.CHW, MaskMetas, 2, new Dictionary<int, SemanticSegmentationPostProcessParams>()));
        }

        private static IDetectedObject Lesion(float score, IContour contour)
        {
            // The bounding box is taken from the contour, so box and contour always agree.
            return new DetectedObject(Labels().GetLabel(1), score, contour.BoundingBox, contour);
        }

        [Fact]
        public void RemoveOutOfRangeContoursDropsObjectsMostlyOutsideTheFirstRoi()
        {
            var objects = new List<IDetectedObject>
            {
                Lesion(0.1f, Box(2, 2, 10, 10)),                                                // inside
                Lesion(0.2f, Box(15, 2, 35, 10)),                                               // a quarter inside
                new DetectedObject(Labels().GetLabel(1), 0.3f, new Rect(1, 20, 10, 10)),        // a box only, inside
            };
            // The single ROI covers the left half of the 40x40 image, x 0 to 19.
            var image = new InferenceNetworkInputImage(Image(40, 40, (x, y) => Bgr(0, 0, 0)), new IContour[] { Box(0, 0, 19, 39) });

            var kept = InferenceNetworkHelper.PostProcessRemoveOutOfRangeContours(image, objects, MaskMetas);

            Assert.Equal(new[] { 0.1f, 0.3f }, kept.Select(o => o.Score));
            // Without any ROI contour, the input list itself comes back unfiltered.
            Assert.Same(objects, InferenceNetworkHelper.PostProcessRemoveOutOfRangeContours(new InferenceNetworkInputImage(image.Image, null), objects, MaskMetas));
        }

        [Theory]
        [InlineData(false, 0.1f)]  // each third overlaps the long object by IoU 1/3; the first third is the short one
        [InlineData(true, 0.2f)]   // the thirds together are the long object
        public void RemoveObjectsOverlappedWithExtraContourDropsThoseOverlappingPastTheIou(bool asGroup, float keptScore)
        {
            var objects = new List<IDetectedObject> { Lesion(0.1f, Box(0, 0, 29, 9)), Lesion(0.2f, Box(0, 0, 9, 9)) };
            var extra = new IContour[] { Box(0, 0, 9, 9), Box(10, 0, 19, 9), Box(20, 0, 29, 9) };

            var kept = InferenceNetworkHelper.PostProcessRemoveObjectsOverlappedWithExtraContour(objects, extra, MaskMetas, asGroup);

            Assert.Equal(keptScore, Assert.Single(kept).Score);
            // With no extra contours, the same list instance is returned.
            Assert.Same(objects, InferenceNetworkHelper.PostProcessRemoveObjectsOverlappedWithExtraContour(objects, null, MaskMetas));
        }
    }
}
