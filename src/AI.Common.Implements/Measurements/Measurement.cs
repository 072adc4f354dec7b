/*
 * Keeps measurement marks drawn on an image, in pixels, in step with length values in centimeters
 * derived from a centimeters-per-pixel scale. MeasurementBase owns the mark array, the value array
 * and the scale; setting MeasureMarks or CmPerPixel calls subclass hooks that validate marks and
 * recompute values. The single-line and two-line bases mirror typed mark fields into those arrays.
 * Per-mark setters in the transverse/longitudinal class each update one slot. A length is the
 * line's pixel Length times the scale, so 120 pixels at 0.05 gives 6 cm.
 */
using System;
using System.Runtime.Serialization;

namespace AI.Common.Implements
{
    using AI.Common.Interface;

    [DataContract]
    [KnownType(typeof(MeasurementBase))]
    public abstract class MeasurementBase : IMeasurement
    {
        /// <summary>
        /// Generic views of the marks and values; subclasses also hold typed fields pointing at the
        /// same objects and must keep both in step.
        /// </summary>
        protected IGeometry[] _measureMarks;
        protected IMeasureValues[] _measureValues;
        protected double _cmPerPixel;

        protected abstract void OnCmPerPixelChange();
        protected abstract void OnMeasureMarksChange();
        public abstract IMeasurement Clone();

        public IGeometry[] MeasureMarks
        {
            get { return this._measureMarks; }
            set
            {
                // Reference comparison: assigning the same array again, even after editing its
                // elements, does not rerun validation or recompute values.
                if (this._measureMarks != value)
                {
                    this._measureMarks = value;
                    this.OnMeasureMarksChange();
                }
            }
        }
        public IMeasureValues[] MeasureValues { get { return this._measureValues; } }

        [DataMember]
        public double CmPerPixel
        {
            get { return this._cmPerPixel; }
            set
            {
                // Negative scales are clamped to 0, which the subclasses treat as having no scale,
                // so no length values are produced. The hook runs whenever the incoming number
                // differs from the stored one.
                if (this._cmPerPixel != value)
                {
                    if (value < 0)
                    {
                        this._cmPerPixel = 0;
                    }
                    else
                        this._cmPerPixel = value;
                    this.OnCmPerPixelChange();
                }
            }
        }

    }

    [DataContract]
    [KnownType(typeof(TransverseLongitudinalDiameterMeasurement))]
    public class TransverseLongitudinalDiameterMeasurement : TwoIndependentLengthMeasurementBase
    {
        #region TwoLineBased LengthMeasurementBase

        /// <summary>
        ///横径
        /// </summary>
        public LengthMeasureValue TransverseDiameterValue { get { return this._value1; } }

        /// <summary>
        /// Accepts only an object whose runtime type is exactly Line; null or a Line subclass is
        /// ignored without error, leaving the old line in place.
        /// </summary>
        [DataMember]
        public Line TransverseDiameterMarkPosition
        {
            get { return this._markPosition1; }
            set
            {
                if (this._markPosition1 != value)
                {
                    if (value?.GetType() == typeof(Line))
                    {
                        this._markPosition1 = value;
                        this.OnMarkPosition1Change();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        ///纵径
        /// </summary>
        public LengthMeasureValue LongitudinalDiameterValue { get { return this._value2; } }

        /// <summary>
        /// Same rules as the transverse setter, but it writes slot 1 of the mark and value arrays
        /// instead of slot 0.
        /// </summary>
        [DataMember]
        public Line LongitudinalDiameterMarkPosition
        {
            get { return this._markPosition2; }
            set
            {
                if (this._markPosition2 != value)
                {
                    if (value?.GetType() == typeof(Line))
                    {
                        this._markPosition2 = value;
                        this.OnMarkPosition2Change();
                    }
                }
            }
        }

        #region Constructor
        /// <summary>
        /// Starts with empty arrays and no scale. The first mark-position setter then resizes both
        /// arrays to length 2, and the other slot stays null until it is set.
        /// </summary>
        public TransverseLongitudinalDiameterMeasurement()
        {
            this._markPosition1 = null;
            this._markPosition2 = null;
            this._measureMarks = new Line[] { };

            this._value1 = null;
            this._value2 = null;

            this._measureValues = new LengthMeasureValue[] { };

            this._cmPerPixel = 0.0f;
        }

        /// <summary>
        /// Stores both lines and computes the values through OnCmPerPixelChange. With the default
        /// scale of 0, the values stay null and MeasureValues is empty.
        /// </summary>
        public TransverseLongitudinalDiameterMeasurement(Line transverseLine, Line longitudinalLine, double cmPerPixel = 0.0f)
        {
            this._markPosition1 = transverseLine;
            this._markPosition2 = longitudinalLine;

            this._measureMarks = new Line[2];
            this._measureMarks[0] = this._markPosition1;
            this._measureMarks[1] = this._markPosition2;

            this._cmPerPixel = cmPerPixel;

            this.OnCmPerPixelChange();
        }

        #endregion
        #region override

        public override IMeasurement Clone()
        {
            // Each line goes through its own Clone, and null lines stay null. The constructor
            // recomputes the values from the scale rather than copying them.
            return new TransverseLongitudinalDiameterMeasurement((Line)this._markPosition1?.Clone(), (Line)this._markPosition2?.Clone(), this._cmPerPixel);
        }
        #endregion
    }

    [DataContract]
    [KnownType(typeof(LengthMeasurementBase))]
    public abstract class LengthMeasurementBase : MeasurementBase
    {
        protected Line _markPosition;
        protected LengthMeasureValue _value;

        /// <summary>
        /// Recomputes from the current line, so 120 pixels at 0.05 cm per pixel gives a 6 cm value.
        /// With no line or a zero scale, the value is cleared and MeasureValues is emptied.
        /// </summary>
        protected override void OnCmPerPixelChange()
        {
            if (this._markPosition?.GetType() == typeof(Line) && this._cmPerPixel > 0)
            {
                this._value = new LengthMeasureValue(this._markPosition.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
                this._measureValues = new LengthMeasureValue[] { this._value };
            }
            else
            {
                this._value = null;
                this._measureValues = new LengthMeasureValue[] { };
            }
        }

        protected override void OnMeasureMarksChange()
        {
            // Requires exactly one mark whose runtime type is exactly Line; anything else throws
            // ArgumentException after the base setter has already stored the new array.
            if (this._measureMarks == null || this._measureMarks?.Length != 1 || this._measureMarks[0]?.GetType() != typeof(Line))
            {
                throw new ArgumentException("measureMarks should be an array consist of 1 line for a LengthMeasurementBase.");
            }
            this._markPosition = (Line)this._measureMarks[0];

            if (this._cmPerPixel > 0)
            {
                this._value = new LengthMeasureValue(this._markPosition.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
                this._measureValues = new LengthMeasureValue[] { this._value };
            }
        }

        /// <summary>
        /// Syncs both arrays from _markPosition by forcing each to one slot and writing the line
        /// and its length into it. The value slot holds null when there is no line or no scale,
        /// whereas OnCmPerPixelChange empties the array in that case.
        /// </summary>
        protected void OnMarkPositionChange()
        {
            if (this._measureMarks?.Length != 1)
            {
                // Array.Resize creates a new array when the field is null, and otherwise copies
                // into a new array of the new size, so holders of the old array don't see later
                // writes.
                Array.Resize(ref this._measureMarks, 1);
            }
            this._measureMarks[0] = this._markPosition;

            if (this._markPosition?.GetType() == typeof(Line) && this._cmPerPixel > 0)
            {
                this._value = new LengthMeasureValue(this._markPosition.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
            }
            else
            {
                this._value = null;
            }

            if (this._measureValues?.Length != 1)
            {
                Array.Resize(ref this._measureValues, 1);
            }
            this._measureValues[0] = this._value;
        }

    }

    [DataContract]
    [KnownType(typeof(TwoIndependentLengthMeasurementBase))]
    public abstract class TwoIndependentLengthMeasurementBase : MeasurementBase
    {
        protected LengthMeasureValue _value1;
        protected LengthMeasureValue _value2;
        protected Line _markPosition1;
        protected Line _markPosition2;

        protected override void OnCmPerPixelChange()
        {
            // Both lines must be present and be exact Line instances. With only one set, both
            // values are cleared, even though one length could be computed.
            if (this._markPosition1?.GetType() == typeof(Line) && this._markPosition2?.GetType() == typeof(Line) && this._cmPerPixel > 0)
            {
                this._value1 = new LengthMeasureValue(this._markPosition1.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
                this._value2 = new LengthMeasureValue(this._markPosition2.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
                this._measureValues = new LengthMeasureValue[] { this._value1, this._value2 };
            }
            else
            {
                this._value1 = null;
                this._value2 = null;
                this._measureValues = new LengthMeasureValue[] { };
            }
        }

        protected override void OnMeasureMarksChange()
        {
            // Needs exactly two non-null marks of exact type Line, taken in order as first line
            // then second line.
            if (this._measureMarks == null || this._measureMarks.Length != 2)
            {
                throw new ArgumentException("measureMarks should be an array consist of 2 line for a TwoIndependentLengthMeasurementBase.");
            }

            foreach (var mark in this._measureMarks)
            {
                if (mark == null || mark.GetType() != typeof(Line))
                {
                    throw new ArgumentException("measureMarks should be an array consist of 2 line for a TwoIndependentLengthMeasurementBase.");
                }
            }

            this._markPosition1 = (Line)this._measureMarks[0];
            this._markPosition2 = (Line)this._measureMarks[1];

            if (this._cmPerPixel > 0)
            {
                this._value1 = new LengthMeasureValue(this._markPosition1.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
                this._value2 = new LengthMeasureValue(this._markPosition2.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
                this._measureValues = new LengthMeasureValue[] { this._value1, this._value2 };
            }
        }

        /// <summary>
        /// Updates slot 0 of both arrays. The transverse setter calls this only after assigning a
        /// non-null Line, so _markPosition1 has a Length to read here.
        /// </summary>
        protected void OnMarkPosition1Change()
        {
            if (this._measureMarks?.Length != 2)
            {
                Array.Resize(ref this._measureMarks, 2);
            }
            this._measureMarks[0] = this._markPosition1;

            if (this._cmPerPixel > 0)
            {
                this._value1 = new LengthMeasureValue(this._markPosition1.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
            }
            else
            {
                this._value1 = null;
            }

            // Growing from the parameterless constructor's empty array gives [value1, null] until
            // the second mark is set.
            if (this._measureValues?.Length != 2)
            {
                Array.Resize(ref this._measureValues, 2);
            }
            this._measureValues[0] = this._value1;
        }

        protected void OnMarkPosition2Change()
        {
            if (this._measureMarks?.Length != 2)
            {
                Array.Resize(ref this._measureMarks, 2);
            }
            this._measureMarks[1] = this._markPosition2;

            if (this._cmPerPixel > 0)
            {
                this._value2 = new LengthMeasureValue(this._markPosition2.Length * this._cmPerPixel, EnumMeasureUnitNames.Centimeter);
            }
            else
            {
                this._value2 = null;
            }

            if (this._measureValues?.Length != 2)
            {
                Array.Resize(ref this._measureValues, 2);
            }
            this._measureValues[1] = this._value2;
        }

    }
}
