/*
 * Computes a left ventricle volume by the method of disks from an apex point, a bottom line and a
 * set of slice lines, whose lengths are used as disk diameters. The same geometry is held twice:
 * in the typed fields, and in the inherited _measureMarks array laid out as apex, bottom line,
 * then slices. Each change handler copies one side onto the other. It then recomputes the volume
 * when _cmPerPixel is positive and every part is present, and publishes the volume, or null, as
 * the entry of _measureValues.
 */
using System;
using System.Linq;

using AI.Common.Interface;

namespace AI.Common.Implements
{
    public class LongAxisLeftVentricleVolumeMeasurement : MeasurementBase
    {

        #region Properties

        /// <summary>
        /// Null until a volume can be computed. Each recalculation creates a new
        /// VolumeMeasureValue, so a reference read earlier does not follow later changes.
        /// </summary>
        public VolumeMeasureValue LeftVentricleVolume { get => _volume; }

        [System.Runtime.Serialization.DataMember]
        public Point ApexPoint
        {
            get => _apexPoint;
            set
            {
                if (_apexPoint != value)
                {
                    // Only an object of exactly type Point is stored. Null and subclasses are
                    // ignored without error, so this setter can never clear the apex.
                    if (value?.GetType() == typeof(Point))
                    {
                        _apexPoint = value;
                        OnApexPositionChange();
                    }
                }
            }
        }

        [System.Runtime.Serialization.DataMember]
        public Line BottomLine
        {
            get => _bottomLine;
            set
            {
                if (_bottomLine != value)
                {
                    // As with ApexPoint, only an exact Line is accepted; null or a subclass leaves
                    // the bottom line unchanged.
                    if (value?.GetType() == typeof(Line))
                    {
                        _bottomLine = value;
                        OnBottomPositionChange();
                    }
                }
            }
        }
        
        [System.Runtime.Serialization.DataMember]
        public Line[] Slices
        {
            get => _slices;
            set
            {
                if (_slices != value)
                {
                    // Only an exact Line[] is accepted, so null cannot clear the slices. The count
                    // is set before the handler runs, because the handler sizes _measureMarks as 2
                    // + _sliceCount.
                    if (value?.GetType() == typeof(Line[]))
                    {
                        _slices = value;
                        _sliceCount = value != null ? value.Length : 0;
                        OnSlicesPositionChange();
                    }
                }
            }
        }
        #endregion

        #region Method

        /// <summary>
        /// Returns null instead of throwing for an index outside 0 to _sliceCount - 1.
        /// </summary>
        public Line GetSlice(int index)
        {
            if (index >= 0 && index < _sliceCount)
            {
                return _slices[index];
            }
            return null;
        }
        
        /// <summary>
        /// Replaces one slice in place, so the number of slices never changes here. An out-of-range
        /// index, the same slice, null or a non-Line subclass is ignored without error.
        /// </summary>
        public void SetSlice(int index, Line slice)
        {
            if (index >= 0 && index < _sliceCount) 
            {
                if (_slices[index] != slice)
                {
                    if (slice?.GetType() == typeof(Line))
                    {
                        _slices[index] = slice;
                        OnSlicesPositionChange();
                    }
                }
            }
        }

        /// <summary>
        /// Starts with no geometry and no volume. A _cmPerPixel of 0 keeps every later
        /// recalculation from producing a volume until it becomes positive.
        /// </summary>
        public LongAxisLeftVentricleVolumeMeasurement()
        {
            _apexPoint = null;
            _bottomLine = null;
            _slices = Array.Empty<Line>();
            _measureMarks = Array.Empty<IGeometry>();
            _volume = null;
            _measureValues = Array.Empty<VolumeMeasureValue>();
            _cmPerPixel = 0;
            _sliceCount = 0;
        }

        /// <summary>
        /// slices must not be null, since it is concatenated and its Length read. The marks are
        /// built here in the apex, bottom line, slices layout the handlers rely on.
        /// OnCmPerPixelChange then computes the first volume; with the default cmPerPixel of 0, the
        /// volume stays null and _measureValues stays empty.
        /// </summary>
        public LongAxisLeftVentricleVolumeMeasurement(Point apexPoint, Line bottomLine, Line[] slices, double cmPerPixel = 0)
        {
            _apexPoint = apexPoint;
            _bottomLine = bottomLine;
            _slices = slices;
            _measureMarks = new IGeometry[] { _apexPoint, _bottomLine }.Concat(_slices).ToArray();
            _volume = null;
            _measureValues = Array.Empty<VolumeMeasureValue>();
            _cmPerPixel = cmPerPixel;
            _sliceCount = _slices.Length;

            OnCmPerPixelChange();
        }


        /// <summary>
        /// Clones the apex, the bottom line and every slice, then passes them to the full
        /// constructor, which rebuilds the marks and recomputes the volume rather than copying
        /// them. Every slice must be non-null here.
        /// </summary>
        public override IMeasurement Clone()
        {
            Line[] slicesArray = new Line[_sliceCount];
            for (int i = 0; i < _sliceCount; i++)
            {
                slicesArray[i] = (Line)_slices[i].Clone();
            }

            return new LongAxisLeftVentricleVolumeMeasurement((Point)_apexPoint?.Clone(), (Line)_bottomLine?.Clone(), slicesArray, _cmPerPixel);
        }


        /// <summary>
        /// Resizes _measureMarks when its length is not 2 + _sliceCount, for example after the
        /// default constructor left it empty, so that slot 0 exists before the apex is written.
        /// </summary>
        protected void OnApexPositionChange()
        {
            if (_measureMarks?.Length != 2 + _sliceCount) 
            {
                System.Array.Resize(ref _measureMarks, 2 + _sliceCount);
            }
            _measureMarks[0] = _apexPoint;

            // The volume needs all three parts, at least one slice and a positive scale. Otherwise
            // it is reset to null rather than keeping its old value.
            if (_cmPerPixel > 0 && _apexPoint != null && _bottomLine != null && _slices != null && _slices.Length > 0)
            {
                var volume = CalculateLeftVentricleVolume(_apexPoint, _bottomLine, _slices, _cmPerPixel);
                _volume = new VolumeMeasureValue(volume, EnumMeasureUnitNames.CubicCentimeter);
            }
            else
            {
                _volume = null;
            }

            // After this step _measureValues holds exactly one entry, which may be null.
            if (_measureValues?.Length != 1)
            {
                Array.Resize(ref _measureValues, 1);
            }
            _measureValues[0] = _volume;
        }

        /// <summary>
        /// Same steps as OnApexPositionChange, but writes the bottom line into slot 1.
        /// </summary>
        protected void OnBottomPositionChange()
        {
            if (_measureMarks?.Length != 2 + _sliceCount)
            {
                Array.Resize(ref _measureMarks, 2 + _sliceCount);
            }
            _measureMarks[1] = _bottomLine;

            if (_cmPerPixel > 0 && _apexPoint != null && _bottomLine != null && _slices != null && _slices.Length > 0)
            {
                var volume = CalculateLeftVentricleVolume(_apexPoint, _bottomLine, _slices, _cmPerPixel);
                _volume = new VolumeMeasureValue(volume, EnumMeasureUnitNames.CubicCentimeter);
            }
            else
            {
                _volume = null;
            }

            if (_measureValues?.Length != 1)
            {
                Array.Resize(ref _measureValues, 1);
            }
            _measureValues[0] = _volume;
        }

        /// <summary>
        /// Array.Resize keeps existing entries, so shrinking drops trailing slots and growing adds
        /// slots at the end; the loop below then overwrites slots 2 onward.
        /// </summary>
        protected void OnSlicesPositionChange()
        {
            if (_measureMarks?.Length != 2 + _sliceCount)
            {
                Array.Resize(ref _measureMarks, 2 + _sliceCount);
            }

            for (int i = 0; i < _sliceCount; i++)
            {
                _measureMarks[2 + i] = _slices[i];
            }

            if (_cmPerPixel > 0 && _apexPoint != null && _bottomLine != null && _slices != null && _slices.Length > 0)
            {
                var volume = CalculateLeftVentricleVolume(_apexPoint, _bottomLine, _slices, _cmPerPixel);
                _volume = new VolumeMeasureValue(volume, EnumMeasureUnitNames.CubicCentimeter);
            }
            else
            {
                _volume = null;
            }

            if (_measureValues?.Length != 1)
            {
                Array.Resize(ref _measureValues, 1);
            }
            _measureValues[0] = _volume;
        }

        /// <summary>
        /// Called from the full constructor. Unlike the position handlers, a missing part leaves
        /// _measureValues as an empty array rather than one null entry. The checks require exactly
        /// Point, Line and Line[].
        /// </summary>
        protected override void OnCmPerPixelChange()
        {
            if (_apexPoint?.GetType() == typeof(Point) && _bottomLine?.GetType() == typeof(Line) && _slices?.GetType() == typeof(Line[]) && _slices != null && _slices.Length != 0 && _cmPerPixel > 0)
            {
                double volume = CalculateLeftVentricleVolume(_apexPoint, _bottomLine, _slices, _cmPerPixel);
                _volume = new VolumeMeasureValue(volume, EnumMeasureUnitNames.CubicCentimeter);
                _measureValues = new VolumeMeasureValue[] { _volume };
            }
            else
            {
                _volume = null;
                _measureValues = Array.Empty<VolumeMeasureValue>();
            }
        }

        /// <summary>
        /// Rebuilds the typed fields from _measureMarks. It requires at least three marks: slot 0
        /// exactly a Point, slot 1 exactly a Line, and every later slot exactly a Line. Otherwise
        /// it throws ArgumentException before any field is changed. For example, 5 marks give 3
        /// slices.
        /// </summary>
        protected override void OnMeasureMarksChange()
        {
            if (_measureMarks == null)
            {
                throw new ArgumentException("measureMarks should be an array of IGeometry for a LongAxisLeftVentricleVolumeMeasurement.");
            }
            else
            {
                int newSliceCount = _measureMarks.Length - 2;
                if (newSliceCount <= 0)
                {
                    throw new ArgumentException("measureMarks should be an array consist of one apex point, one bottom line and " + newSliceCount + " slice line for a LongAxisLeftVentricleVolumeMeasurement.");
                }

                if (_measureMarks[0].GetType() != typeof(Point))
                {
                    throw new ArgumentException("measureMarks should be an array of IGeometry which the first item should be the apex point for a LongAxisLeftVentricleVolumeMeasurement.");
                }

                if (_measureMarks[1].GetType() != typeof(Line))
                {
                    throw new ArgumentException("measureMarks should be an array of IGeometry which the second item should be the bottom line for a LongAxisLeftVentricleVolumeMeasurement.");
                }

                for (int i = 0; i < newSliceCount; i++)
                {
                    if (_measureMarks[2 + i].GetType() != typeof(Line))
                    {
                        throw new ArgumentException("measureMarks should be an array of IGeometry which the " + i + " item should be a slice line for a LongAxisLeftVentricleVolumeMeasurement.");
                    }
                }

                // update 

                _apexPoint = (Point)_measureMarks[0];
                _bottomLine = (Line)_measureMarks[1];
                // When the length already matches, the existing _slices array, including one
                // handed out earlier by Slices, is reused and its entries are overwritten.
                if (_slices?.Length != newSliceCount)
                {
                    Array.Resize(ref _slices, newSliceCount);
                }
                for (int i = 0; i < newSliceCount; i++)
                {
                    _slices[i] = (Line)_measureMarks[i + 2];
                }
                // Keeps _sliceCount equal to _slices.Length, which GetSlice, SetSlice and the
                // handlers rely on.
                _sliceCount = newSliceCount;
            }

            if (_cmPerPixel > 0 && _apexPoint != null && _bottomLine != null && _slices != null && _slices.Length > 0)
            {
                var volume = CalculateLeftVentricleVolume(_apexPoint, _bottomLine, _slices, _cmPerPixel);
                _volume = new VolumeMeasureValue(volume, EnumMeasureUnitNames.CubicCentimeter);
            }
            else
            {
                _volume = null;
            }

            if (_measureValues?.Length != 1)
            {
                Array.Resize(ref _measureValues, 1);
            }
            _measureValues[0] = _volume;
        }

        #endregion

        #region Field

        private Point _apexPoint;

        private Line _bottomLine;

        private Line[] _slices;

        private VolumeMeasureValue _volume;

        /// <summary>
        /// Mirrors _slices.Length. It is kept in step by the Slices setter, the constructors and
        /// OnMeasureMarksChange.
        /// </summary>
        private int _sliceCount;

        #endregion

        #region Helper

        /// <summary>
        /// Each slice length D (in pixels) is a disk diameter. The distance L from the apex to the
        /// bottom line's center is split into n equal disk heights. The volume is the sum of
        /// pi·D²/4 · L/n, scaled by cmPerPixel³. Example: slices of 10 and 20 px, L = 30 px and 0.1
        /// cm/px give (100 + 400) · 30 · 0.001 · pi/4 / 2 ≈ 5.89 cm³. Returns 0 when an input is
        /// missing or the scale is not positive.
        /// </summary>
        private double CalculateLeftVentricleVolume(Point apexPoint, Line bottomLine, Line[] slices, double cmPerPixel)
        {
            double leftVentricleVolumeInCm3 = 0;
            if (apexPoint?.GetType() == typeof(Point) && bottomLine?.GetType() == typeof(Line) && slices?.GetType() == typeof(Line[]) && slices != null && slices.Length > 0 && cmPerPixel > 0)
            {
                var distanceLeftVentricularToBasalDisk = Point2D.Distance(apexPoint.Position, bottomLine.Center);

                //disk area = Pi*ri*ri 
                double accumulationDsq = 0;
                for (var i = 0; i < slices.Length; i++)
                {
                    // The squared length D² is all the disk area pi·D²/4 needs, so no square root
                    // is taken.
                    var dXsq = Math.Pow(slices[i].LineStart.X - slices[i].LineEnd.X, 2);
                    var dYsq = Math.Pow(slices[i].LineStart.Y - slices[i].LineEnd.Y, 2);
                    accumulationDsq += dXsq + dYsq;   //for partial volume

                }
                // Combines the per-disk factors: cmPerPixel³ turns pixel³ into cm³, pi/4 turns D²
                // into an area, and 1/n is each disk's share of L.
                double diskVolume = Math.Pow(cmPerPixel, 3) * Math.PI / 4 / slices.Length;
                //volume = disk area*distance between slide * scale between pixel to cm
                leftVentricleVolumeInCm3 = accumulationDsq * distanceLeftVentricularToBasalDisk * diskVolume;
            }

            return leftVentricleVolumeInCm3; 
        }
       
        #endregion
    }
}
