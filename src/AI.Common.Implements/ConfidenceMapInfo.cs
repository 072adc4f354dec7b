/*
 * Remaps a raw network confidence onto another range using a piecewise-linear curve that is
 * clamped at both ends. The constructor checks and stores two ranges, a source confidence range
 * and a target threshold range. CalculateMappedConfidence then returns the lower threshold below
 * the source range, the upper threshold above it, and a straight-line interpolation in between.
 */
using System;

namespace AI.Common.Implements
{
    public class ConfidenceMapInfo
    {
        private readonly float _minConfidence;
        private readonly float _maxConfidence;

        private readonly float _minimumThreshold;
        private readonly float _maximumThreshold;

        /// <summary>
        /// With the defaults, 0.75 maps to (0.95 - 0.5) * (0.75 - 0.5) / (1.0 - 0.5) + 0.5 = 0.725.
        /// Anything under 0.5 gives 0.5, and anything over 1.0 gives 0.95. A NaN input fails both
        /// comparisons and comes out as NaN.
        /// </summary>
        public float CalculateMappedConfidence(float confidence)
        {
            if (confidence < _minConfidence)
            {
                return _minimumThreshold;
            }

            if (confidence > _maxConfidence)
            {
                return _maximumThreshold;
            }

            // The constructor requires minConfidence < maxConfidence, so this divisor is never
            // zero.
            return (_maximumThreshold - _minimumThreshold) * (confidence - _minConfidence) /
                   (_maxConfidence - _minConfidence) +
                   _minimumThreshold;
        }


        public ConfidenceMapInfo(
            float minConfidence = 0.5f,
            float maxConfidence = 1.0f,
            float minimumThreshold = 0.5f,
            float maximumThreshold = 0.95f)
        {
            if (minConfidence < 0)
            {
                throw new ArgumentOutOfRangeException("minConfidence",
                    "minConfidence should be no less than 0.");
            }

            if (maxConfidence < 0 || maxConfidence > 1)
            {
                throw new ArgumentOutOfRangeException("maxConfidence",
                    "maxConfidence should be no less than 0 or no more than 1");
            }

            if (minimumThreshold < 0)
            {
                throw new ArgumentOutOfRangeException("minimumThreshold",
                    "minimumThreshold should be no less than 0.");
            }

            if (maximumThreshold < 0 || maximumThreshold > 1)
            {
                throw new ArgumentOutOfRangeException("maximumThreshold",
                    "maximumThreshold should be no less than 0 or no more than 1.");
            }

            // These two strict-order checks keep each range non-empty. Since maxConfidence is at
            // most 1, they also keep minConfidence below 1.
            if (minConfidence >= maxConfidence)
            {
                throw new ArgumentOutOfRangeException("minConfidence",
                    "minConfidence should not >= maxConfidence");
            }

            if (minimumThreshold >= maximumThreshold)
            {
                throw new ArgumentOutOfRangeException("minimumThreshold",
                    "minimumThreshold should not >= maximumThreshold");
            }

            _minConfidence = minConfidence;
            _maxConfidence = maxConfidence;
            _minimumThreshold = minimumThreshold;
            _maximumThreshold = maximumThreshold;
        }
    }
}
