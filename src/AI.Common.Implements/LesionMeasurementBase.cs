using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of lesion measurement in Task Containers
    /// </summary>
    public abstract class LesionMeasurementBase : Task
    {
        #region struct for C++ dll importing

        /// <summary>
        /// Passed by value to native code, so these four ints must keep this order to match the
        /// native rectangle layout.
        /// </summary>
        internal struct StructCppRoiRect
        {
            public int x;
            public int y;
            public int width;
            public int height;
        };

        /// <summary>
        /// Filled by the native call through ref; Point2D must match the native point layout, and
        /// the field order must match the native struct.
        /// </summary>
        internal struct StructCppAxisPoint
        {
            public Point2D horizonPt1;
            public Point2D horizonPt2;
            public Point2D verticalPt1;
            public Point2D verticalPt2;
        };

        #endregion

        #region C++ dll importing
        /// <summary>
        /// Cdecl must match the native export. contour_points points to contourLen Point2D values
        /// stored back to back.
        /// </summary>
        [DllImport("LesionAxis", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MyLesionAxisProcess(StructCppRoiRect lesionRect, int contourLen, IntPtr contour_points, ref StructCppAxisPoint axisPt);
        #endregion

        #region fields and properties
        private int _boundBoxOffsetMin = 15; // Minimal offset of processing band that is used to measure lesion
        private int _boundBoxOffsetMax = 45; // Maximal offset of processing band that is used to measure lesion
        private double _boundBoxOffsetRatio = 0.15; // Offset ratio of processing band that is used to measure lesion
        protected bool _enableLesionCheck = true; // Control whether need to recognize lesion. 
                                                 //If EnableLesionCheck is false, the lesion measurement is forced to do, otherwise, the lesion measurement can only be done when lesion is found in the image.
        #endregion

        /// <summary>
        /// Correct processing band according to the size of lesion region
        /// </summary>
        /// <param name="imgRoi">Input ultrasound image ROI</param>
        /// <param name="lesionRoi">Lesion ROI</param>
        /// <returns> Corrected processing band</returns>
        protected Rect CorrectRoi(Rect imgRoi, Rect lesionRoi)
        {
            // calc bound box offset
            int boundBoxOffset;
            if (_boundBoxOffsetMin == _boundBoxOffsetMax)
            {
                boundBoxOffset = _boundBoxOffsetMin;
            }
            else
            {
                // Same clamp as the description band: a 100x64 lesion gives an offset of 15, and a
                // 400x400 lesion gives 45.
                boundBoxOffset = Math.Min(_boundBoxOffsetMax, Math.Max(_boundBoxOffsetMin, (int)(Math.Sqrt(lesionRoi.Width * lesionRoi.Height) * _boundBoxOffsetRatio)));
            }

            // locate bound box
            int left = Math.Min(Math.Max(lesionRoi.Left - boundBoxOffset, imgRoi.Left), imgRoi.Right);
            int right = Math.Min(Math.Max(lesionRoi.Right + boundBoxOffset, imgRoi.Left), imgRoi.Right);
            int top = Math.Min(Math.Max(lesionRoi.Top - boundBoxOffset, imgRoi.Top), imgRoi.Bottom);
            int bottom = Math.Min(Math.Max(lesionRoi.Bottom + boundBoxOffset, imgRoi.Top), imgRoi.Bottom);
            if (right < left)
            {
                right = left;
            }
            if (bottom < top)
            {
                bottom = top;
            }

            // create processing band
            int rectWidth = right - left;
            int rectHeight = bottom - top;
            return new Rect(left, top, rectWidth, rectHeight);
        }

        /// <summary>
        /// Lesion measurement process
        /// </summary>
        /// <param name="image">Input ultrasound image</param>
        /// <param name="lesionRoi">Lesion ROI</param>
        /// <param name="contour">Contour of lesion</param>
        /// <param name="measurements">Lesion measurement results</param>
        /// <returns>Process is successful or not</returns>
        protected bool LesionMeasurement(IRawImage image, Rect lesionRoi, IContour contour, out IMeasurement[] measurements)
        {
            try
            {
                // A zero or negative area returns false with null measurements before any native
                // call.
                if (lesionRoi.Width * lesionRoi.Height <= 0)
                {
                    measurements = null;
                    return false;
                }

                if (contour == null || contour.Contours == null || contour.Contours.Length == 0)
                {
                    measurements = null;
                    return false;
                }

                //transfrom contour to point array
                int contourNum = contour.Contours.Length;
                // Point counts are gathered first so the flat buffer is sized exactly. For
                // contours of 30 and 20 points, contourLen is 50, holding indices 0–29 then 30–49.
                int[] contourPointNum = new int[contourNum];
                int contourLen = 0;
                for (int i = 0; i < contourNum; i++)
                {
                    var singleContourPointNum = contour.Contours[i].Points.Length;
                    contourPointNum[i] = singleContourPointNum;
                    contourLen += singleContourPointNum;
                }

                Point2D[] contourPoints = new Point2D[contourLen];
                int k = 0;
                for (int i = 0; i < contourNum; i++)
                {
                    for (int j = 0; j < contourPointNum[i]; j++)
                    {
                        contourPoints[k] = contour.Contours[i].Points[j];
                        k++;
                    }
                }
                // Only the total length reaches native code, so several contours arrive as one
                // continuous point sequence.
                StructCppRoiRect roiRect;
                roiRect.x = lesionRoi.Left;
                roiRect.y = lesionRoi.Top;
                roiRect.width = lesionRoi.Width;
                roiRect.height = lesionRoi.Height;

                var imageHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
                imageHandle.AddrOfPinnedObject();
                // Pinning stops the GC from moving the array while native code reads it through
                // the raw pointer; the finally block releases it even if the call throws.
                var contourHandle = GCHandle.Alloc(contourPoints, GCHandleType.Pinned);
                IntPtr contourPointsPtr = contourHandle.AddrOfPinnedObject();

                StructCppAxisPoint axisPt = new StructCppAxisPoint();
                try
                {
                    MyLesionAxisProcess(roiRect, contourLen, contourPointsPtr, ref axisPt);
                }
                finally
                {
                    if (imageHandle.IsAllocated) imageHandle.Free();
                    if (contourHandle.IsAllocated) contourHandle.Free();
                }

                // Single instance
                IMeasurement measurement = new TransverseLongitudinalDiameterMeasurement(new Line(axisPt.horizonPt1, axisPt.horizonPt2), new Line(axisPt.verticalPt1, axisPt.verticalPt2));
                measurements = new IMeasurement[1] { measurement };
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged and reported as false with null measurements; nothing is
                // rethrown to the caller.
                OnLogWrite(new LogEventArgs(EnumLogType.Error, "Error at LesionMeasurement", e.Message));
                measurements = null;
                return false;
            }
        }

        /// <summary>
        /// Process method, a specified inference network is used to process the data
        /// </summary>
        /// <param name="image">Input image</param>
        /// <param name="imageRegion">Ultrasound image region</param>
        /// <param name="continuityExtraInfo">Extra information of continuity</param>
        /// <param name="measuringScaleExtraInfo">Extra information of scale measurement</param>
        /// <param name="recognizedObjects">Dictionary of timestamp and objects in the timestamp</param>
        /// <param name="index">Index of the specified inference network</param>
        /// <returns>Process result objects</returns>
        protected override IDetectedObject[] ProcessOneImage(IRawImage image, IUltrasoundImageRegion imageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo, ref Dictionary<string, IDetectedObject[]> recognizedObjects, int index = 0)
        {
            // Get lesion recognition results
            List<IDetectedObject> lesionObjects = new List<IDetectedObject>();
            // Only the exact, case-sensitive key "Lesions" is read; all other recognized objects
            // are ignored.
            foreach (var k in recognizedObjects.Keys)
            {
                if (k == "Lesions")
                {
                    lesionObjects.AddRange(recognizedObjects[k]);
                }
            }
            //if imageRegion is null, create a simple region
            if (imageRegion == null)
            {
                // The fallback region is built only from the image size, so CorrectRoi always has
                // bounds to clamp against.
                imageRegion = new LinearArrayUltrasoundImageRegion(image.Height / 2, image.Height, image.Width / 2, image.Width, image.Width, 0);
            }

            // if lesion parts can't be found, then lesion check has not been passed and lesion measurment can't be done
            if (lesionObjects.Count == 0 && _enableLesionCheck)
            {
                //return empty result
                return Array.Empty<IDetectedObject>();
            }

            // If no lesions are found and the check is disabled, this loop runs zero times and an
            // empty array is still returned.
            foreach (var lesion in lesionObjects)
            {
                // The lesion box is widened and clamped to the ultrasound region before
                // measurement; the lesion's own contour is passed unchanged.
                var imgRoi = CorrectRoi(imageRegion.Contour.BoundingBox(), lesion.BoundingBox.Contour.BoundingBox());
                
                // Lesion measurment process
                LesionMeasurement(image, imgRoi, lesion.Contour, out IMeasurement[] measurements);

                // The lesion objects from recognizedObjects are changed in place, and Measurements
                // is null whenever LesionMeasurement fails.
                lesion.Measurements = measurements;
            }
            return lesionObjects.ToArray();
        }
    }
}
