/*
 * These tests check the measure value types (length, area, volume, angle, ratio): reading them in
 * each unit, rounding them, and refusing units of the wrong kind. They also check the two
 * measurements built from marked geometry. In those measurements, each change to a mark or to
 * CmPerPixel recomputes the values, and MeasureMarks and MeasureValues follow the individual
 * properties. A zero or negative scale leaves no values. The left-ventricle cases use a
 * hand-computed disc-sum volume.
 */
using System;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class MeasurementTests
    {
        /// <summary>
        /// A horizontal line at height y from x 0 to x length, so its pixel length is exactly
        /// length.
        /// </summary>
        private static Line HorizontalLine(int y, int length) => new Line(new Point2D(0, y), new Point2D(length, y));

        [Fact]
        public void MeasureValuesReadInEachOfTheirUnits()
        {
            // With no unit given, the value is read as centimetres, and the plain GetValue rounds
            // to six decimals: 1.23456789 cm gives 1.234568 cm, 12.345679 mm and 0.012346 m. A
            // step of 0.01 rounds 12.3456789 mm to 12.35, and a step of 0 leaves the value
            // unrounded.
            var length = new LengthMeasureValue(1.23456789);
            Assert.Equal(1.234568, length.GetValue(EnumMeasureUnitNames.Centimeter), 9);
            Assert.Equal(12.345679, length.GetValue(EnumMeasureUnitNames.Millimeter), 9);
            Assert.Equal(0.012346, length.GetValue(EnumMeasureUnitNames.Meter), 9);
            Assert.Equal(12.35, length.GetValue(EnumMeasureUnitNames.Millimeter, 0.01), 9);
            Assert.Equal(12.3456789, length.GetValue(EnumMeasureUnitNames.Millimeter, 0), 9);
            Assert.Equal(123.456789, new LengthMeasureValue(1.23456789, EnumMeasureUnitNames.Meter).GetValue(EnumMeasureUnitNames.Centimeter), 9);

            var area = new AreaMeasureValue(2);
            // Area defaults to square centimetres (2 cm² is 200 mm²), and volume defaults to cubic
            // centimetres (3 cm³ is 3000 mm³ or 0.003 L). The square and cubic metre reads pass a
            // finer step than the default.
            Assert.Equal((200, 0.0002), (area.GetValue(EnumMeasureUnitNames.SquareMillimeter), area.GetValue(EnumMeasureUnitNames.SquareMeter, 1e-9)));
            var volume = new VolumeMeasureValue(3);
            Assert.Equal(3, volume.GetValue(EnumMeasureUnitNames.CubicCentimeter), 9);
            Assert.Equal(3000, volume.GetValue(EnumMeasureUnitNames.CubicMillimeter), 9);
            Assert.Equal(3e-6, volume.GetValue(EnumMeasureUnitNames.CubicMeter, 1e-9), 12);
            Assert.Equal(0.003, volume.GetValue(EnumMeasureUnitNames.Liter), 9);
            Assert.Equal(3000, new VolumeMeasureValue(3, EnumMeasureUnitNames.Liter).GetValue(EnumMeasureUnitNames.MilliLiter), 9);
            // Angles default to degrees and ratios to a plain ratio: 180° reads as pi to six
            // decimals, and 0.25 reads as 25 percent.
            var angle = new AngleMeasureValue(180);
            Assert.Equal(3.141593, angle.GetValue(EnumMeasureUnitNames.Radian), 9);
            Assert.Equal(90, new AngleMeasureValue(Math.PI / 2, EnumMeasureUnitNames.Radian).GetValue(EnumMeasureUnitNames.Degree), 9);
            Assert.Equal(25, new RatioMeasureValue(0.25).GetValue(EnumMeasureUnitNames.Percent), 9);
            Assert.Equal(0.4, new RatioMeasureValue(40, EnumMeasureUnitNames.Percent).GetValue(EnumMeasureUnitNames.Ratio), 9);
        }

        [Fact]
        public void MeasureValuesRefuseUnitsOfAnotherKind()
        {
            // A unit of the wrong kind is refused both when the value is read and when it is given
            // to a constructor, including the two-value ratio constructor.
            Assert.Throws<ArgumentOutOfRangeException>(() => new LengthMeasureValue(1).GetValue(EnumMeasureUnitNames.SquareCentimeter));
            Assert.Throws<ArgumentOutOfRangeException>(() => new LengthMeasureValue(1, EnumMeasureUnitNames.Degree));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AreaMeasureValue(1, EnumMeasureUnitNames.Centimeter));
            Assert.Throws<ArgumentOutOfRangeException>(() => new VolumeMeasureValue(1, EnumMeasureUnitNames.SquareMeter));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AngleMeasureValue(1, EnumMeasureUnitNames.Percent));
            Assert.Throws<ArgumentOutOfRangeException>(() => new RatioMeasureValue(1, EnumMeasureUnitNames.Degree));
            Assert.Throws<ArgumentOutOfRangeException>(() => new RatioMeasureValue(1, 2, EnumMeasureUnitNames.Degree));
        }

        [Fact]
        public void RatioOfTwoValuesIsNaNForAZeroDivisor()
        {
            // The two-value ratio is the first value divided by the second, 1/4 = 0.25. A divisor
            // of 1e-7 gives NaN just as 0 does, so a divisor close to zero is treated as zero.
            Assert.Equal(0.25, new RatioMeasureValue(1.0, 4.0).GetValue(EnumMeasureUnitNames.Ratio), 9);
            Assert.True(double.IsNaN(new RatioMeasureValue(1.0, 0.0).GetValue(EnumMeasureUnitNames.Percent)));
            Assert.True(double.IsNaN(new RatioMeasureValue(1.0, 1e-7).GetValue(EnumMeasureUnitNames.Ratio)));
        }

        [Fact]
        public void TransverseLongitudinalDiameterMeasuresBothLines()
        {
            // Lines of 30 px and 40 px at 0.1 cm per pixel read as 3 cm and 40 mm.
            var measurement = new TransverseLongitudinalDiameterMeasurement(HorizontalLine(0, 30), HorizontalLine(10, 40), 0.1);
            Assert.Equal(3, measurement.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), 9);
            Assert.Equal(40, measurement.LongitudinalDiameterValue.GetValue(EnumMeasureUnitNames.Millimeter), 9);
            // MeasureValues lists the transverse value first and the longitudinal value second.
            Assert.Equal(new IMeasureValues[] { measurement.TransverseDiameterValue, measurement.LongitudinalDiameterValue }, measurement.MeasureValues);

            Line longer = HorizontalLine(0, 50);
            // Replacing a mark recomputes its value at once (50 px gives 5 cm), and MeasureMarks
            // and MeasureValues then hold the new line and the new value in the transverse slot.
            measurement.TransverseDiameterMarkPosition = longer;
            Assert.Equal(5, measurement.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), 9);
            Assert.Same(longer, measurement.MeasureMarks[0]);
            Assert.Same(measurement.TransverseDiameterValue, measurement.MeasureValues[0]);
            measurement.LongitudinalDiameterMarkPosition = HorizontalLine(0, 20);
            Assert.Equal(2, ((LengthMeasureValue)measurement.MeasureValues[1]).GetValue(EnumMeasureUnitNames.Centimeter), 9);

            // A new scale recomputes both values: 50 px × 0.2 = 10 cm and 20 px × 0.2 = 4 cm.
            measurement.CmPerPixel = 0.2;
            Assert.Equal((10, 4), (measurement.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), measurement.LongitudinalDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter)));
            // A negative scale is stored as 0, and with a zero scale there are no values at all,
            // so MeasureValues is empty.
            measurement.CmPerPixel = -1;
            Assert.Equal(0, measurement.CmPerPixel);
            Assert.Null(measurement.TransverseDiameterValue);
            Assert.Empty(measurement.MeasureValues);

            var built = new TransverseLongitudinalDiameterMeasurement { CmPerPixel = 0.1 };
            // Setting the two marks at once fills the transverse slot from the first line and the
            // longitudinal slot from the second.
            built.MeasureMarks = new IGeometry[] { HorizontalLine(0, 30), HorizontalLine(0, 60) };
            Assert.Equal((3, 6), (built.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), built.LongitudinalDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter)));
            // The clone keeps its 3 cm after the source's mark is changed, so the two do not share
            // that state.
            var clone = (TransverseLongitudinalDiameterMeasurement)built.Clone();
            built.TransverseDiameterMarkPosition = HorizontalLine(0, 10);
            Assert.Equal(3, clone.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), 9);

            // Cloning with only one mark set keeps that mark and leaves the other null.
            var half = new TransverseLongitudinalDiameterMeasurement { TransverseDiameterMarkPosition = HorizontalLine(0, 30) };
            var halfClone = (TransverseLongitudinalDiameterMeasurement)half.Clone();
            Assert.Equal(half.TransverseDiameterMarkPosition, halfClone.TransverseDiameterMarkPosition);
            Assert.Null(halfClone.LongitudinalDiameterMarkPosition);
        }

        [Fact]
        public void TransverseLongitudinalDiameterMarksMustBeTwoLines()
        {
            var measurement = new TransverseLongitudinalDiameterMeasurement(HorizontalLine(0, 30), HorizontalLine(10, 40), 0.1);
            // Exactly two non-null lines are accepted. A rejected assignment leaves the earlier
            // marks and values as they were, which is why the reading stays at 3 cm.
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { HorizontalLine(0, 30) });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { HorizontalLine(0, 30), new Circle(new Point2D(5, 5), 3) });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { HorizontalLine(0, 30), null });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = null);
            Assert.Equal(3, measurement.TransverseDiameterValue.GetValue(EnumMeasureUnitNames.Centimeter), 9);
        }

        // apex (50,0), bottom line centred on (50,100): 100 px long axis; slice diameters 40 and 30 px; 0.1 cm per px.
        // Discs: pi/4 * (40^2 + 30^2) * (100 / 2) * 0.1^3 = 98.17477 cm3
        private const double ExpectedVolume = Math.PI / 4 * 2500 * 50 * 0.001;

        /// <summary>
        /// The second slice is vertical yet still counts as a 30 px diameter, so only a slice's
        /// length enters the volume.
        /// </summary>
        private static Line[] Slices() => new[] { new Line(new Point2D(30, 40), new Point2D(70, 40)), new Line(new Point2D(50, 55), new Point2D(50, 85)) };

        private static Line Bottom() => new Line(new Point2D(30, 100), new Point2D(70, 100));

        /// <summary>
        /// The value is read in millilitres with step 0, so it is unrounded and can be compared to
        /// nine decimals.
        /// </summary>
        private static double Volume(LongAxisLeftVentricleVolumeMeasurement m) => m.LeftVentricleVolume.GetValue(EnumMeasureUnitNames.MilliLiter, 0);

        [Fact]
        public void LeftVentricleVolumeComesFromApexBottomSlicesAndScale()
        {
            // The marks are the apex, the bottom line and then each slice, which makes four marks
            // here, and the measurement has a single value: the volume.
            var built = new LongAxisLeftVentricleVolumeMeasurement(new Point(50, 0), Bottom(), Slices(), 0.1);
            Assert.Equal(ExpectedVolume, Volume(built), 9);
            Assert.Same(built.LeftVentricleVolume, Assert.Single(built.MeasureValues));
            Assert.Equal(4, built.MeasureMarks.Length);
            Assert.Equal(ExpectedVolume, Volume((LongAxisLeftVentricleVolumeMeasurement)built.Clone()), 9);

            // Without a scale there is no volume; one appears as soon as CmPerPixel is set.
            var set = new LongAxisLeftVentricleVolumeMeasurement { ApexPoint = new Point(50, 0), BottomLine = Bottom(), Slices = Slices() };
            Assert.Null(set.LeftVentricleVolume);
            set.CmPerPixel = 0.1;
            Assert.Equal(ExpectedVolume, Volume(set), 9);
            Assert.Same(set.Slices[1], set.MeasureMarks[3]);
            // The replacement slice is 40 px long, so the sum of squared diameters grows from 40²
            // + 30² = 2500 to 40² + 40² = 3200, and the volume grows by the same ratio.
            set.SetSlice(1, new Line(new Point2D(50, 55), new Point2D(50, 95)));
            Assert.Equal(ExpectedVolume * 3200 / 2500, Volume(set), 9);
            set.CmPerPixel = 0;
            Assert.Null(set.LeftVentricleVolume);

            // The scale enters the volume cubed, so doubling it from 0.1 to 0.2 multiplies the
            // volume by 8. Every mark after the first two becomes a slice.
            var marked = new LongAxisLeftVentricleVolumeMeasurement { CmPerPixel = 0.2 };
            marked.MeasureMarks = new IGeometry[] { new Point(50, 0), Bottom(), Slices()[0], Slices()[1] };
            Assert.Equal(ExpectedVolume * 8, Volume(marked), 9);
            Assert.Equal(2, marked.Slices.Length);
            Assert.Null(((LongAxisLeftVentricleVolumeMeasurement)new LongAxisLeftVentricleVolumeMeasurement().Clone()).ApexPoint);
        }

        [Fact]
        public void LeftVentricleMarksMustBeApexBottomAndSlices()
        {
            var measurement = new LongAxisLeftVentricleVolumeMeasurement();
            // The rejected sets are: fewer than three marks, a first mark that is not a Point, a
            // second mark that is not a Line, a slice that is not a Line, and a null array.
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { new Point(50, 0), Bottom() });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { Bottom(), Bottom(), Bottom() });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { new Point(50, 0), new Point(50, 0), Bottom() });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = new IGeometry[] { new Point(50, 0), Bottom(), new Point(50, 0) });
            Assert.Throws<ArgumentException>(() => measurement.MeasureMarks = null);
        }
    }
}
