/*
 * Stores one measured number with its unit and converts it on request. Each subclass fills a table
 * of unit ratios relative to a base unit of its quantity, and its constructor rejects any unit not
 * in that table. GetValue converts through the table and then optionally rounds to a multiple of a
 * precision step. Clone rebuilds the object from the stored number and unit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.Common.Implements
{
    using AI.Common.Interface;

    [DataContract]
    public abstract class MeasureValueBase : IMeasureValues
    {
        protected double _value;
        protected EnumMeasureUnitNames _unit;
        /// <summary>
        /// Each ratio is how many of that unit make one base unit, for example 10 millimeters per
        /// centimeter. Every subclass constructor fills this table before it checks the unit.
        /// </summary>
        protected Dictionary<EnumMeasureUnitNames, double> _validUnitConvertRatios = new Dictionary<EnumMeasureUnitNames, double>();

        public abstract IMeasureValues Clone();

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a unit outside this quantity's table, such as
        /// asking a length for square meters.
        /// </summary>
        public double GetValue(EnumMeasureUnitNames unit, double precision = MathHelper.DoublePrecision)
        {
            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit.");
            }
            var val = this._value;
            if (this._unit != unit)
            {
                val = this.ConvertUnit(this._value, this._unit, unit);
            }

            // A precision of 0 returns the converted value unrounded. Otherwise the value is
            // rounded to the nearest multiple: 25.4567 with a step of 0.01 gives round(2545.67) =
            // 2546, so 25.46. Math.Round by default rounds exact halves to even.
            if (precision != 0)
            {
                val = Math.Round(val / precision) * precision;
            }

            return val;
        }

        /// <summary>
        /// Divides the target ratio by the source ratio: 2.5 cm in millimeters is 2.5 × 10/1 = 25,
        /// and 300 mm in meters is 300 × 0.01/10 = 0.3.
        /// </summary>
        protected virtual double ConvertUnit(double value, EnumMeasureUnitNames unitBef, EnumMeasureUnitNames unitAft)
        {
            var ratio = this._validUnitConvertRatios[unitAft] / this._validUnitConvertRatios[unitBef];
            return value * ratio;
        }
    }

    [DataContract]
    public class LengthMeasureValue : MeasureValueBase
    {
        public LengthMeasureValue(double length, EnumMeasureUnitNames unit = EnumMeasureUnitNames.Centimeter)
        {
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Centimeter, 1);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Millimeter, 10);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Meter, 0.01);

            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit for LengthMeasureValue.");
            }
            this._value = length;
            this._unit = unit;
        }

        /// <summary>
        /// Produces an independent object with its own ratio table.
        /// </summary>
        public override IMeasureValues Clone()
        {
            return new LengthMeasureValue(this._value, this._unit);
        }

    }

    [DataContract]
    public class AreaMeasureValue : MeasureValueBase
    {
        public AreaMeasureValue(double area, EnumMeasureUnitNames unit = EnumMeasureUnitNames.SquareCentimeter)
        {
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.SquareCentimeter, 1);
            // Ratios are the squares of the length ratios, for example 100 square millimeters per
            // square centimeter.
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.SquareMillimeter, 100);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.SquareMeter, 0.0001);

            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit for AreaMeasureValue.");
            }
            this._value = area;
            this._unit = unit;
        }

        public override IMeasureValues Clone()
        {
            return new AreaMeasureValue(this._value, this._unit);
        }

    }
    [DataContract]
    public class VolumeMeasureValue : MeasureValueBase
    {
        public VolumeMeasureValue(double volume, EnumMeasureUnitNames unit = EnumMeasureUnitNames.MilliLiter)
        {
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.CubicCentimeter, 1);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.CubicMillimeter, 1000);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.CubicMeter, 0.000001);
            // Milliliter and cubic centimeter share ratio 1, so converting between them leaves the
            // number unchanged; 500 mL in liters is 500 × 0.001 = 0.5.
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.MilliLiter, 1);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Liter, 0.001);
            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit for VolumeMeasureValue.");
            }
            this._value = volume;
            this._unit = unit;
        }

        public override IMeasureValues Clone()
        {
            return new VolumeMeasureValue(this._value, this._unit);
        }

    }

    [DataContract]
    public class AngleMeasureValue : MeasureValueBase
    {
        public AngleMeasureValue(double angle, EnumMeasureUnitNames unit = EnumMeasureUnitNames.Degree)
        {
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Degree, 1);
            // Converting 180 degrees to radians multiplies by this ratio, giving about 3.14159.
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Radian, 0.0174532925199432957692369076848861);
            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit for AngleMeasureValue.");
            }
            this._value = angle;
            this._unit = unit;
        }

        public override IMeasureValues Clone()
        {
            return new AngleMeasureValue(this._value, this._unit);
        }

    }
    [DataContract]
    public class RatioMeasureValue : MeasureValueBase
    {
        public RatioMeasureValue(double ratio, EnumMeasureUnitNames unit = EnumMeasureUnitNames.Ratio)
        {
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Ratio, 1);
            // A ratio of 1 reads as 100 in percent, so 0.25 becomes 25.
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Percent, 100);

            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit for RatioMeasureValue.");
            }
            this._value = ratio;
            this._unit = unit;
        }

        public RatioMeasureValue(double value1, double value2, EnumMeasureUnitNames unit = EnumMeasureUnitNames.Ratio)
        {
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Ratio, 1);
            this._validUnitConvertRatios.Add(EnumMeasureUnitNames.Percent, 100);

            if (!this._validUnitConvertRatios.ContainsKey(unit))
            {
                throw new ArgumentOutOfRangeException(nameof(unit), "Unexpected unit for RatioMeasureValue.");
            }
            // If the divisor's magnitude is below the precision step, NaN is stored instead of
            // dividing, and NaN then passes through conversion and rounding unchanged. Otherwise 3
            // and 4 give 0.75.
            if (Math.Abs(value2) < MathHelper.DoublePrecision)
                this._value = double.NaN;
            else
                this._value = value1 / value2;
            this._unit = unit;
        }


        public override IMeasureValues Clone()
        {
            // Uses the single-value constructor, so a NaN quotient is copied as is rather than
            // recomputed.
            return new RatioMeasureValue(this._value, this._unit);
        }

    }
}
