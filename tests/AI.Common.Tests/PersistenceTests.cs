/*
 * Checks that each geometry shape, a label and two label extra-info types come back equal after
 * being written out and read back. Shapes go both through their string form and through bytes;
 * labels and extra infos go through their string form only. One generic helper does every shape
 * round trip, and it also checks that an edited string gives an unequal shape, so the equality
 * checks cannot pass just because Equals always says yes.
 */
using System;
using System.Collections.Generic;
using AI.Common.Implements;
using AI.Common.Interface;
using Xunit;

namespace AI.Common.Tests
{
    public class PersistenceTests
    {
        [Fact]
        public void EveryShapeRoundTripsThroughJsonAndBytes()
        {
            // The centre has a negative Y, and the sizes mix whole and fractional values, so each
            // round trip must keep signs and fractions; the 50 in its X is what the helper's last
            // check edits.
            var c = new Point2D(50, -40);
            RoundTrip(new Point(50, -7), Point.FromString, s => s.ToBytes(), Point.FromBytes);
            RoundTrip(new Line(c, new Point2D(3, 4)), Line.FromString, s => s.ToBytes(), Line.FromBytes);
            RoundTrip(new Circle(c, 10.5f), Circle.FromString, s => s.ToBytes(), Circle.FromBytes);
            RoundTrip(new Ellipse(c, 40.25f, 20, 33.3f), Ellipse.FromString, s => s.ToBytes(), Ellipse.FromBytes);
            RoundTrip(new RotatedRect(c, 40, 20.5f, -12.5f), RotatedRect.FromString, s => s.ToBytes(), RotatedRect.FromBytes);
            RoundTrip(new Rectangle(c, 40, 21), Rectangle.FromString, s => s.ToBytes(), Rectangle.FromBytes);
            RoundTrip(new Square(c, 21.5f), Square.FromString, s => s.ToBytes(), Square.FromBytes);
            RoundTrip(new Parallelogram(c, 40, 20, 70.5f), Parallelogram.FromString, s => s.ToBytes(), Parallelogram.FromBytes);
            RoundTrip(new Sector(c, 30, 120.5f, 10, 25.5f), Sector.FromString, s => s.ToBytes(), Sector.FromBytes);
        }

        /// <summary>
        /// Each shape type has its own static FromString and FromBytes, so these come in as
        /// delegates; the GeometryBase constraint gives access to Contour.
        /// </summary>
        private static void RoundTrip<T>(T shape, Func<string, T> fromString, Func<T, byte[]> toBytes, Func<byte[], T> fromBytes) where T : GeometryBase
        {
            T fromJson = fromString(shape.ToString());
            T fromBinary = fromBytes(toBytes(shape));
            foreach (T restored in new[] { fromJson, fromBinary })
            {
                Assert.Equal(shape, restored);
                // The contour points are compared as well, so a restored shape that Equals accepts
                // but whose derived outline differs still fails.
                Assert.Equal(shape.Contour.Points, restored.Contour.Points);
            }

            // Replace changes each "50" in the string, the centre's X among them, so the parsed
            // shape must differ; this shows the parse really reads the values and Equals really
            // compares them.
            Assert.NotEqual(shape, fromString(shape.ToString().Replace("50", "51")));
        }

        [Fact]
        public void LabelsAndExtraInfosRoundTripThroughJson()
        {
            // A label with no extra infos; the next one adds two extra infos, so both forms of the
            // string must parse back.
            var label = new Label("nodule", 3, "thyroid");
            Assert.Equal(label, Label.FromString(label.ToString()));
            var withExtraInfos = new Label("nodule", 3, "thyroid", new ILabelExtraInfo[]
            {
                new LesionMalignantDegreeLabelExtraInfo(EnumLesionMalignantDegree.Malignant), new LesionInvolvedScopeLabelExtraInfo(EnumLesionInvolvedScope.Diffuse),
            });
            Assert.Equal(withExtraInfos, Label.FromString(withExtraInfos.ToString()));
            // Renaming "nodule" to "cyst" must give an unequal label, so the name takes part in
            // equality.
            Assert.NotEqual(label, Label.FromString(label.ToString().Replace("nodule", "cyst")));

            var degree = new LesionMalignantDegreeLabelExtraInfo(EnumLesionMalignantDegree.Malignant);
            Assert.Equal(degree, LesionMalignantDegreeLabelExtraInfo.FromString(degree.ToString()));
            // Each extra info is compared with one holding another enum value, so equality depends
            // on that value and not only on the type.
            Assert.NotEqual(degree, new LesionMalignantDegreeLabelExtraInfo(EnumLesionMalignantDegree.Benign));
            var scope = new LesionInvolvedScopeLabelExtraInfo(EnumLesionInvolvedScope.Diffuse);
            Assert.Equal(scope, LesionInvolvedScopeLabelExtraInfo.FromString(scope.ToString()));
            Assert.NotEqual(scope, new LesionInvolvedScopeLabelExtraInfo(EnumLesionInvolvedScope.Local));
        }
    }
}
