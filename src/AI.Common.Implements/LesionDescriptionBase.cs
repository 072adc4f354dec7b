using System;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of lesion description in Task Containers
    /// </summary>
    public abstract class LesionDescriptionBase : Task
    {

        #region fields and properties
        private int _boundBoxOffsetMin = 15; // Minimal offset range of processing band that is used to describe lesion
        private int _boundBoxOffsetMax = 45; // Maximal offset range of processing band that is used to describe lesion
        private double _boundBoxOffsetRatio = 0.15; // Offset ratio of processing band that is used to describe lesion
        protected bool _enableOrganCheck = true; // Control whether need to recognize organ. 
                                                //If EnableOrganCheck is false, the lesion description is forced to do, otherwise, the lesion description can only be done when organs is found in the image.
        protected bool _enableLesionCheck = true; // Control whether need to recognize lesion. 
                                                 //If EnableLesionCheck is false, the lesion description is forced to do, otherwise, the lesion description can only be done when lesion is found in the image.
        #endregion

        /// <summary>
        /// Correct processing band according to the size of lesion region
        /// </summary>
        /// <param name="imgRoi">Input ultrasound image ROI</param>
        /// <param name="lesionRoi">Lesion ROI</param>
        /// <returns> Corrected processing band</returns>
        protected Rect CorrectRoi(Rect imgRoi, Rect lesionRoi)
        {
            //calc bound box offset
            int boundBoxOffset;
            // When min equals max, the offset is fixed and the size-based ratio is ignored.
            if (_boundBoxOffsetMin == _boundBoxOffsetMax)
            {
                boundBoxOffset = _boundBoxOffsetMin;
            }
            else
            {
                // The offset is 15% of the geometric mean of the lesion sides, truncated and
                // clamped to [15, 45]. A 100x64 lesion gives sqrt(6400) = 80, then 12, then 15; a
                // 200x200 lesion gives 30; a 400x400 lesion gives 60, then 45.
                boundBoxOffset = Math.Min(_boundBoxOffsetMax, Math.Max(_boundBoxOffsetMin, (int)(Math.Sqrt(lesionRoi.Width * lesionRoi.Height) * _boundBoxOffsetRatio)));
            }

            //calc bound box region
            int left = Math.Min(Math.Max(lesionRoi.Left - boundBoxOffset, imgRoi.Left), imgRoi.Right);
            // Each edge is pushed outward by the offset and then clamped inside imgRoi, so the
            // band never leaves the image region.
            int right = Math.Min(Math.Max(lesionRoi.Right + boundBoxOffset, imgRoi.Left), imgRoi.Right);
            int top = Math.Min(Math.Max(lesionRoi.Top - boundBoxOffset, imgRoi.Top), imgRoi.Bottom);
            int bottom = Math.Min(Math.Max(lesionRoi.Bottom + boundBoxOffset, imgRoi.Top), imgRoi.Bottom);
            // If the expanded edges cross, the width becomes zero instead of negative.
            if (right < left)
            {
                right = left;
            }
            if (bottom < top)
            {
                bottom = top;
            }

            //create new roi
            int rectWidth = right - left;
            int rectHeight = bottom - top;
            return new Rect(left, top, rectWidth, rectHeight);

        }
    }
}
