using System;
using System.IO;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Sector Geometry used to represent a sector.
    /// Definition of a sector geometry：
    ///      startup
    ///    |---------|
    ///            /        \
    ///          /            \
    ///        /                \
    ///         \                 \
    ///           \               /
    ///             \            /
    ///               \          /
    ///                \ center/
    /// </summary>
    [DataContract]
    [KnownType(typeof(Sector))]
    public class Sector : GeometryBase
    {
        /// <summary>
        /// These five values alone define the sector and back the only data members. OnValueChange
        /// rebuilds the corner points, contour, control point and bounding box from them.
        /// </summary>
        private Point2D _centerOfArc;
        private float _startAngle;
        private float _angleSpan;
        private float _startRadius;
        private float _radiusSpan;

        #region Corner points: startup，endup，startdown，enddown

        private Point2D _startUp;
        private Point2D _endUp;
        private Point2D _startDown;
        private Point2D _endDown;

        #endregion

        /// <summary>
        /// Coordinate of the center of the arc.
        /// </summary>
        [DataMember]
        public Point2D CenterOfArc
        {
            get { return _centerOfArc; }
            set
            {
                if (_centerOfArc != value)
                {
                    _centerOfArc = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// The start angle of the arc.
        /// </summary>
        [DataMember]
        public float StartAngle
        {
            get { return _startAngle; }
            set
            {
                if (!MathHelper.AlmostEqual(_startAngle, value, MathHelper.FloatPrecision))
                {
                    _startAngle = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// The central angle of an arc is the angle between two radii drawn to the ends of the arc.
        /// </summary>
        [DataMember]
        public float AngleSpan
        {
            get { return _angleSpan; }
            set
            {
                // The constructor folds a negative span into the start angle, but this setter
                // rejects it instead. The 360 cap is applied only in the constructor.
                if (value < 0)
                {
                    throw new ArgumentException("AngleSpan should be greater than 0.", "AngleSpan");
                }

                if (!MathHelper.AlmostEqual(_angleSpan, value, MathHelper.FloatPrecision))
                {
                    _angleSpan = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// The start radius of the arc.
        /// </summary>
        [DataMember]
        public float StartRadius
        {
            get { return _startRadius; }
            set
            {
                if (!MathHelper.AlmostEqual(_startRadius, value, MathHelper.FloatPrecision))
                {
                    _startRadius = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// The end radius = startRadius + radiusSpan
        /// </summary>
        [DataMember]
        public float RadiusSpan
        {
            get { return _radiusSpan; }
            set
            {
                // A negative radius span throws here, whereas the constructor folds it into the
                // start radius.
                if (value < 0)
                {
                    throw new ArgumentException("RadiusSpan should be greater than 0.", "RadiusSpan");
                }

                if (!MathHelper.AlmostEqual(_radiusSpan, value, MathHelper.FloatPrecision))
                {
                    _radiusSpan = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// The start point between radians on the inside of a Sector ,readonly.
        /// </summary>
        public Point2D StartUp
        {
            get { return _startUp; }
        }

        /// <summary>
        /// The end point between radians on the inside of a Sector ,readonly.
        /// </summary>
        public Point2D EndUp
        {
            get { return _endUp; }
        }

        /// <summary>
        /// The start point between radians on the outside of a Sector ,readonly.
        /// </summary>
        public Point2D StartDown
        {
            get { return _startDown; }
        }

        /// <summary>
        /// The end point between radians on the outside of a Sector ,readonly.
        /// </summary>
        public Point2D EndDown
        {
            get { return _endDown; }
        }

        /// <summary>
        /// Constructor of class <see cref="Sector"/>
        /// </summary>
        /// <param name="centerOfArc">Coordinate of the center of the arc</param>
        /// <param name="startAngle">The start angle of the arc</param>
        /// <param name="angleSpan">The central angle of an arc is the angle between two radii drawn to the ends of the arc.</param>
        /// <param name="startRadius">The start radius of the arc.</param>
        /// <param name="radiusSpan">The end radius = startRadius + radiusSpan</param>
        public Sector(Point2D centerOfArc, float startAngle, float angleSpan,
            float startRadius, float radiusSpan)
        {
            _centerOfArc = centerOfArc;
            // A negative span is folded into the start: start 30 with span -60 becomes start -30
            // with span 60, which covers the same arc.
            if (angleSpan < 0)
            {
                _startAngle = startAngle + angleSpan;
                _angleSpan = -angleSpan;
            }
            else
            {
                _startAngle = startAngle;
                _angleSpan = angleSpan;
            }

            // Spans above a full turn are capped at 360.
            if (_angleSpan > 360)
            {
                _angleSpan = 360;
            }

            // Radii are folded the same way: start 50 with span -20 becomes start 30 with span 20.
            // Because of this, the outer radius is never below the inner one.
            if (radiusSpan < 0)
            {
                _startRadius = startRadius + radiusSpan;
                _radiusSpan = -radiusSpan;
            }
            else
            {
                _startRadius = startRadius;
                _radiusSpan = radiusSpan;
            }

            OnValueChange();
        }

        /// <summary>
        /// Determine whether the fan-shaped parameters change
        /// </summary>
        private void OnValueChange()
        {
            // arcUp follows the inner radius and arcDown the outer one, both running from the
            // start angle through the span. Their first and last points become the four corners.
            Point2D[] arcUp = ContourHelper.PointsOnTheArc(_centerOfArc, _startRadius, _startAngle, _angleSpan);
            Point2D[] arcDown = ContourHelper.PointsOnTheArc(_centerOfArc, _startRadius + _radiusSpan, _startAngle,
                _angleSpan);
            _startUp = arcUp[0];
            _endUp = arcUp[arcUp.Length - 1];
            _startDown = arcDown[0];
            _endDown = arcDown[arcDown.Length - 1];
            Point2D[] startLine = ContourHelper.PointsOnTheLine(_startUp, _startDown, EnumLineType.EightNeighborhood);
            Point2D[] endLine = ContourHelper.PointsOnTheLine(_endUp, _endDown, EnumLineType.EightNeighborhood);
            // The contour runs along the inner arc forward, down the end line outward, along the
            // outer arc backward, then up the start line inward. Each piece skips the point it
            // shares with the previous piece, which is why four points are subtracted and the loop
            // closes without repeated corners.
            Point2D[] points = new Point2D[arcUp.Length + arcDown.Length + startLine.Length + endLine.Length - 4];
            int pointIdx = 0;
            for (int i = 1; i < arcUp.Length; i++)
            {
                points[pointIdx] = arcUp[i];
                pointIdx++;
            }

            for (int i = 1; i < endLine.Length; i++)
            {
                points[pointIdx] = endLine[i];
                pointIdx++;
            }

            for (int i = arcDown.Length - 2; i >= 0; i--)
            {
                points[pointIdx] = arcDown[i];
                pointIdx++;
            }

            for (int i = startLine.Length - 2; i >= 0; i--)
            {
                points[pointIdx] = startLine[i];
                pointIdx++;
            }

            _contour = new ContourPoints(points);
            // The single control point is a position control at the arc center. DragWholeGeometry
            // reads it back to move the sector.
            _controlPoints = new GeometryControlPoint[1];
            _controlPoints[0] = new GeometryControlPoint(EnumGeometryControlPointType.PositionControl, _centerOfArc,
                0);
            // This simplifies to start + span/2 - 270; for example, start 0 with span 90 gives
            // -225.
            double rectangleToXAngle = 90 - (360 - (_startAngle + 0.5 * _angleSpan));
            _boundingBox = CalculateSectorExternalRectangle(_startUp, _endUp, _startDown, _endDown, _centerOfArc,
                arcDown, _angleSpan, rectangleToXAngle);
        }

        /// <summary>
        /// Calculate fan-shaped external rectangle
        /// </summary>
        /// <param name="startUp">The start point between radians on the inside of a Sector</param>
        /// <param name="endUp">The end point between radians on the inside of a Sector</param>
        /// <param name="startDown">The start point between radians on the outside of a Sector</param>
        /// <param name="endDown">The end point between radians on the outside of a Sector</param>
        /// <param name="centerOfArc">Coordinates of the center of the arc</param>
        /// <param name="arcDown">Points on the Sector's outer arc</param>
        /// <param name="angleSpan">The central angle of an arc is the angle between two radii drawn to the ends of the arc.</param>
        /// <param name="rectangleToXAngle">The angle between the outer rectangle and the X-axis</param>
        /// <returns></returns>
        private RotatedRect CalculateSectorExternalRectangle(Point2D startUp, Point2D endUp, Point2D startDown,
            Point2D endDown, Point2D centerOfArc, Point2D[] arcDown, float angleSpan, double rectangleToXAngle)
        {
            ContourHelper.GetSlopeAndIntercept(startUp, endUp, out double slope, out double intercept); //Slope of line
            // Needs at least three outer-arc points, because the neighbour index is Length/2 + 1.
            Point2D middlePoint = arcDown[arcDown.Length / 2]; //Midpoint of the outer arc
            Point2D nearMiddlePoint = arcDown[arcDown.Length / 2 + 1]; //Adjacent to Midpoint point of outer arc
            Point2DF crossPoint = new Point2DF(0, 0); //Vertical arc midpoint
            double middlePointSlope;
            // A zero Y offset is recorded as slope 0 and a zero X offset as NaN, so neither case
            // divides by zero. A midpoint lying on the center itself counts as slope 0.
            if (middlePoint.Y - centerOfArc.Y == 0)
            {
                middlePointSlope = 0;
            }
            else if (middlePoint.X - centerOfArc.X == 0)
            {
                middlePointSlope = double.NaN;
            }
            else
            {
                middlePointSlope = (middlePoint.Y - centerOfArc.Y) / (double)(middlePoint.X - centerOfArc.X);
            }

            // The outer-arc midpoint is used when its radius is horizontal, vertical or exactly
            // perpendicular to the inner chord. Otherwise the next point along the arc is used.
            if (middlePointSlope == 0 || double.IsNaN(middlePointSlope) || middlePointSlope == -(1 / slope))
            {
                crossPoint.X = middlePoint.X;
                crossPoint.Y = middlePoint.Y;
            }
            else
            {
                crossPoint.X = nearMiddlePoint.X;
                crossPoint.Y = nearMiddlePoint.Y;
            }

            double width;
            double height;
            double rectangleOriX;
            double rectangleOriY;
            if (angleSpan <= 180) //Determine whether the central angle is greater than 180
            {
                // These are integer divisions, so the chord midpoint is truncated before it
                // becomes a double; for example, X values 3 and 4 give 3.
                double upMiddlePointX = (startUp.X + endUp.X) / 2;
                double upMiddlePointY = (startUp.Y + endUp.Y) / 2;
                // For spans up to 180, the box is centered halfway between the inner chord
                // midpoint and the chosen arc point. Its height is the outer chord length.
                rectangleOriX = (upMiddlePointX + crossPoint.X) / 2d; //Rectangle center x,y
                rectangleOriY = (upMiddlePointY + crossPoint.Y) / 2d;
                height = Math.Sqrt(Math.Pow(endDown.X - startDown.X, 2) +
                                   Math.Pow(endDown.Y - startDown.Y, 2));
                width = Math.Sqrt(Math.Pow(crossPoint.X - upMiddlePointX, 2) +
                                  Math.Pow(crossPoint.Y - upMiddlePointY, 2));
            }
            else
            {
                //If the central angle is greater than one hundred eighty degrees, use the tangency points on the inner arc's chord line
                double distance = Math.Sqrt(Math.Pow(crossPoint.X - centerOfArc.X, 2) +
                                     Math.Pow(crossPoint.Y - centerOfArc.Y, 2));
                // The two points are where the line through the center, parallel to the inner
                // chord, meets a circle of radius distance. The height is therefore that diameter;
                // for example, distance 50 gives 100.
                GetSectorTangencyPoint(startUp, endUp, centerOfArc, distance,
                    out double firstUpArcTangencyPointX,
                    out double firstUpArcTangencyPointY,
                    out double secondUpArcTangencyPointX,
                    out double secondUpArcTangencyPointY);
                // Above 180, the radial extent runs from the outer chord midpoint to the chosen
                // arc point, and the box is centered between them.
                double downMiddlePointX = (startDown.X + endDown.X) / 2;
                double downMiddlePointY = (startDown.Y + endDown.Y) / 2;
                rectangleOriX = (downMiddlePointX + crossPoint.X) / 2d;
                rectangleOriY = (downMiddlePointY + crossPoint.Y) / 2d;
                height = Math.Sqrt(Math.Pow(secondUpArcTangencyPointX - firstUpArcTangencyPointX, 2) +
                                   Math.Pow(secondUpArcTangencyPointY - firstUpArcTangencyPointY, 2));
                width = Math.Sqrt(Math.Pow(crossPoint.X - downMiddlePointX, 2) +
                                  Math.Pow(crossPoint.Y - downMiddlePointY, 2));
            }

            // The chord length goes in the first size slot and the radial depth in the second. The
            // center is truncated to whole pixels.
            return new RotatedRect(new Point2D((int)rectangleOriX, (int)rectangleOriY),
                (float)height,
                (float)width,
                (float)rectangleToXAngle);
        }

        /// <summary>
        /// Finding the points of Sector angles at inner arc tangent to a line segment.
        /// </summary>
        /// <param name="startUp"></param>
        /// <param name="endUp"></param>
        /// <param name="centerPoint"></param>
        /// <param name="dis"> distance between 'Fan-shaped center of inner arc' to 'the middle point of outer arc'</param>
        /// <param name="firstTangencyPointX"></param>
        /// <param name="firstTangencyPointY"></param>
        /// <param name="secondTangencyPointX"></param>
        /// <param name="secondTangencyPointY"></param>
        private void GetSectorTangencyPoint(Point2D startUp, Point2D endUp, Point2D centerPoint, double dis,
            out double firstTangencyPointX,
            out double firstTangencyPointY,
            out double secondTangencyPointX,
            out double secondTangencyPointY)
        {
            // Returning early avoids dividing by a zero X difference when computing p.
            if (endUp.X == startUp.X)
            {
                //A vertical line segment: the points lie straight above and below the center
                firstTangencyPointX = secondTangencyPointX = centerPoint.X;
                firstTangencyPointY = centerPoint.Y - dis;
                secondTangencyPointY = centerPoint.Y + dis;
                return;
            }
            double p = ((endUp.Y - (double)startUp.Y)) /
                       ((double)endUp.X - startUp.X); //Calculate the slope of the line segment
            // q makes the line pass through the center with the chord's slope p. Substituting y =
            // p*x + q into the circle of radius dis about the center gives f*x^2 + g*x + h = 0.
            double q = centerPoint.Y - p * centerPoint.X; //y-intercept when b = p*x + q
            double f = 1 + p * p; //Coefficient of the one-dimensional quadratic term x ^ 2
            double g = 2 * (p * q - p * centerPoint.Y - centerPoint.X); //Coefficient of the one-dimensional quadratic term x
            double h = (double)centerPoint.X * centerPoint.X + (q - centerPoint.Y) * (q - centerPoint.Y) -
                       dis * dis; //Constan term;
            double delta = g * g - 4 * f * h;
            if (delta < 0)
            {
                firstTangencyPointX = Math.Sqrt(-delta);
                secondTangencyPointX = Math.Sqrt(-delta);
            }
            else if (delta > 0)
            {
                //Unary quadratic equation has two nonzero solution
                firstTangencyPointX = (-g - Math.Sqrt(delta)) / (2 * f);
                secondTangencyPointX = (-g + Math.Sqrt(delta)) / (2 * f);
            }
            else
            {
                firstTangencyPointX = secondTangencyPointX = -g / (2 * f); //Unary quadratic equation has unique solution
            }

            // Y comes from the same line, so both points lie on the line through the center.
            firstTangencyPointY = p * firstTangencyPointX + q;
            secondTangencyPointY = p * secondTangencyPointX + q;
        }

        public bool Equals(Sector other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || obj is not Sector)
            {
                return false;
            }

            Sector other = (Sector)obj;
            return Equals(this, other);
        }

        public static bool Equals(Sector one, Sector other)
        {
            if (ReferenceEquals(one, other))
            {
                return true;
            }

            if (ReferenceEquals(one, null) || ReferenceEquals(other, null))
            {
                return false;
            }

            // The center must match exactly; the four floats only need to match within
            // FloatPrecision.
            return one.CenterOfArc == other.CenterOfArc &&
                   MathHelper.AlmostEqual(one.StartAngle, other.StartAngle, MathHelper.FloatPrecision) &&
                   MathHelper.AlmostEqual(one.AngleSpan, other.AngleSpan, MathHelper.FloatPrecision) &&
                   MathHelper.AlmostEqual(one.StartRadius, other.StartRadius, MathHelper.FloatPrecision) &&
                   MathHelper.AlmostEqual(one.RadiusSpan, other.RadiusSpan, MathHelper.FloatPrecision);
        }

        public static bool operator ==(Sector left, Sector right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Sector left, Sector right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Hash code.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // Uses the same fields as Equals, with the floats rounded to three decimals.
            return string.Format("{0}-{1}-{2:F3}-{3:F3}-{4:F3}-{5:F3}", _centerOfArc.X, _centerOfArc.Y,
                _startAngle, _angleSpan, _startRadius, _radiusSpan).GetHashCode();
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString(this);
        }

        public static Sector FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Sector>(str);
        }

        /// <summary>
        /// Layout is center X and Y as ints, then start angle, angle span, start radius and radius
        /// span as floats. FromBytes reads this order.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes;
            using (var memoryStream = new MemoryStream())
            {
                AIStreamWriter writer = new AIStreamWriter(memoryStream);
                writer.WriteInt(_centerOfArc.X);
                writer.WriteInt(_centerOfArc.Y);
                writer.WriteFloat(_startAngle);
                writer.WriteFloat(_angleSpan);
                writer.WriteFloat(_startRadius);
                writer.WriteFloat(_radiusSpan);

                bytes = memoryStream.ToArray();
            }

            return bytes;
        }

        public static Sector FromBytes(byte[] bytes)
        {
            Sector sector;
            using (var memoryStream = new MemoryStream(bytes))
            {
                memoryStream.Position = 0;
                AIStreamReader reader = new AIStreamReader(memoryStream);

                int x = reader.ReadInt();
                int y = reader.ReadInt();
                float startAngle = reader.ReadFloat();
                float angleSpan = reader.ReadFloat();
                float startRadius = reader.ReadFloat();
                float radiusSpan = reader.ReadFloat();

                // Going through the constructor applies its negative-span folding and 360 cap to
                // the values read.
                sector = new Sector(new Point2D(x, y), startAngle, angleSpan, startRadius, radiusSpan);
            }

            return sector;
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0.0f)
        {
            base.InShape(point, distanceTolerance);
            float distance = Point2D.Distance(point, _centerOfArc);
            // Angles are in degrees and are taken as 360 minus FastAtan2 of the offset from the
            // arc center.
            float pointAngle = 360 - (float)MathHelper.FastAtan2(point.Y - _centerOfArc.Y,
                point.X - _centerOfArc.X);
            // This maps the start into [0, 360); for example, -30 becomes 330 and 390 becomes 30.
            float startAngle = (_startAngle % 360 + 360) % 360; // a negative span can leave the start below 0
            // A sector crossing 360 is tested as two ranges. For example, start 330 with span 60
            // accepts angles 330 to 360 and 0 to 30.
            if (startAngle + _angleSpan > 360)
            {
                return (distance >= _startRadius - distanceTolerance && distance <= _startRadius + _radiusSpan + distanceTolerance &&
                        pointAngle >= startAngle &&
                        pointAngle <= 360) ||
                       (pointAngle >= 0 && pointAngle <= startAngle + _angleSpan - 360 &&
                        distance >= _startRadius - distanceTolerance &&
                        distance <= _startRadius + _radiusSpan + distanceTolerance);
            }

            // Both bounds are inclusive, and the tolerance widens only the radial band, never the
            // angular range.
            return distance >= _startRadius - distanceTolerance && distance <= _startRadius + _radiusSpan + distanceTolerance &&
                   pointAngle >= startAngle && pointAngle <= startAngle + _angleSpan;
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            int dragX = dragEndPoint.X - dragStartPoint.X;
            int dragY = dragEndPoint.Y - dragStartPoint.Y;
            // The move starts from the stored control point, which OnValueChange keeps equal to
            // the center. The setter then rebuilds everything.
            CenterOfArc = new Point2D(_controlPoints[0].Position.X + dragX,
                _controlPoints[0].Position.Y + dragY);
        }

        public override void DragControlPoint(int controlPointIndex, Point2D dragStartPoint, Point2D dragEndPoint)
        {
            throw new NotSupportedException("Dragging a control point of a sector is not supported.");
        }

        public override IGeometry Clone()
        {
            // The constructor rebuilds all derived state; the stored spans are never negative, so
            // folding does not change them.
            return new Sector(_centerOfArc, _startAngle, _angleSpan, _startRadius, _radiusSpan);
        }
    }
}
