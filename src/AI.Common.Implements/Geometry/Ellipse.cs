/*
 * Models a rotated ellipse by its center, two full axis lengths and an angle in degrees. It caches
 * a contour sampled around the whole ellipse and a rotated bounding rectangle of the same size and
 * angle. Every constructor call and every real change to a property goes through OnValueChange,
 * which rebuilds both cached shapes. InShape tests points with the ellipse inequality in the
 * ellipse's own axes. Equality, hashing, JSON and a binary layout all use the same four values,
 * and FromBytes and Clone rebuild through the constructor.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// 椭圆
    /// </summary>
    [DataContract]
    [KnownType(typeof(Ellipse))]
    public class Ellipse : GeometryBase
    {
        #region 构造函数

        /// <summary>
        /// 椭圆
        /// </summary>
        /// <param name="center">中心坐标</param>
        /// <param name="axesWidth">轴宽度</param>
        /// <param name="axesHeight">轴高度</param>
        /// <param name="angle">轴角度(角度值)</param>
        public Ellipse(Point2D center, float axesWidth, float axesHeight, float angle = 0F)
        {
            _center = center;
            _axesWidth = axesWidth;
            _axesHeight = axesHeight;
            _angle = angle;

            // Computes the contour and bounding box once all four fields are set, so they reflect
            // the complete set of values.
            OnValueChange();
        }
        #endregion

        #region 公有变量
        private Point2D _center;
        /// <summary>
        /// 中心坐标
        /// </summary>
        [DataMember]
        public Point2D Center
        {
            get { return _center; }
            set
            {
                if (_center != value)
                {
                    _center = value;
                    OnValueChange();
                }
            }
        }

        private float _axesWidth;
        /// <summary>
        /// 轴宽度
        /// </summary>
        [DataMember]
        public float AxesWidth
        {
            get { return _axesWidth; }
            set
            {
                // The float properties use AlmostEqual, so a change within tolerance keeps the old
                // value and does not rebuild the contour.
                if (!MathHelper.AlmostEqual(_axesWidth, value))
                {
                    _axesWidth = value;
                    OnValueChange();
                }
            }
        }

        private float _axesHeight;
        /// <summary>
        /// 轴高度
        /// </summary>
        [DataMember]
        public float AxesHeight
        {
            get { return _axesHeight; }
            set
            {
                if (!MathHelper.AlmostEqual(_axesHeight, value))
                {
                    _axesHeight = value;
                    OnValueChange();
                }
            }
        }

        private float _angle;
        /// <summary>
        /// 轴角度(角度值)
        /// </summary>
        [DataMember]
        public float Angle
        {
            get { return _angle; }
            set
            {
                if (!MathHelper.AlmostEqual(_angle, value))
                {
                    _angle = value;
                    OnValueChange();
                }
            }
        }
        #endregion

        #region 辅助函数

        private void OnValueChange()
        {
            //获取椭圆的轮廓点集
            Point2D[] points = ContourHelper.PointsOnTheEllipse(_center, _axesWidth, 
                _axesHeight, _angle, 0, 360);
            // The bounding box built next is a RotatedRect that uses the full axis lengths as its
            // width and height and shares the ellipse angle, so it encloses the ellipse exactly.
            _contour = new ContourPoints(points);

            //构建边界矩形
            _boundingBox = new RotatedRect(new Point2D(_center.X, _center.Y), _axesWidth, _axesHeight, _angle);
        }
        #endregion

        #region 公共操作

        public bool Equals(Ellipse other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Ellipse))
            {
                return false;
            }

            Ellipse other = (Ellipse)obj;
            return Equals(this, other);
        }

        public static bool Equals(Ellipse one, Ellipse other)
        {
            // Null only equals null; otherwise the center must match exactly and all three float
            // values must be AlmostEqual.
            if (one is null || other is null) return ReferenceEquals(one, other);
            if (one.Center != other.Center) return false;
            if (!MathHelper.AlmostEqual(one.AxesWidth, other.AxesWidth)) return false;
            if (!MathHelper.AlmostEqual(one.AxesHeight, other.AxesHeight)) return false;
            return MathHelper.AlmostEqual(one.Angle, other.Angle);
        }

        public static bool operator ==(Ellipse left, Ellipse right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Ellipse left, Ellipse right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // Text key with the three floats rounded to three decimals, for example
            // "10-20-8.000-4.000-30.000".
            return $"{_center.X}-{_center.Y}-{_axesWidth:F3}-{_axesHeight:F3}-{_angle:F3}".GetHashCode();
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString(this);
        }

        public static Ellipse FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Ellipse>(str);
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                var writer = new AIStreamWriter(ms);

                // Byte order is center X, center Y, width, height, angle, and FromBytes reads them
                // back in the same order.
                writer.WriteInt(_center.X);
                writer.WriteInt(_center.Y);
                writer.WriteFloat(_axesWidth);
                writer.WriteFloat(_axesHeight);
                writer.WriteFloat(_angle);

                return ms.ToArray();
            }
        }

        public static Ellipse FromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                ms.Position = 0;

                var reader = new AIStreamReader(ms);

                var centerX = reader.ReadInt();
                var centerY = reader.ReadInt();
                var axesWidth = reader.ReadFloat();
                var axesHeight = reader.ReadFloat();
                var angle = reader.ReadFloat();

                // Rebuilds through the constructor so the cached contour matches the decoded
                // values.
                return new Ellipse(new Point2D(centerX, centerY), axesWidth, axesHeight, angle);
            }
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance);
            // With radian = 180° minus the angle, cos flips sign and sin keeps it, and the
            // squaring below removes the sign flip. The net effect projects the offset onto the
            // axes of an ellipse turned counterclockwise on a screen whose Y axis points down.
            var radian = MathHelper.DegreeToRadian(180 - _angle);
            var cos = Math.Cos(radian);
            var sin = Math.Sin(radian);

            var x0 = _center.X;
            var y0 = _center.Y;
            var x = point.X;
            var y = point.Y;

            // AxesWidth and AxesHeight are full lengths, so they are halved here, and the
            // tolerance widens each semi-axis before squaring.
            var squaredSemiWidth = Math.Pow(_axesWidth / 2 + distanceTolerance, 2);
            var squaredSemiHeight = Math.Pow(_axesHeight / 2 + distanceTolerance, 2);


            // These are the squared offsets along the ellipse's own X and Y axes; the second uses
            // x0 - x to get the perpendicular axis.
            var squaredRotatedX = Math.Pow(cos * (x - x0) + sin * (y - y0), 2);
            var squaredRotatedY = Math.Pow(sin * (x0 - x) + cos * (y - y0), 2);

            // The standard ellipse test: with angle 0, center (0,0), width 20, height 10 and point
            // (10,0), the value is 100/100 + 0 = 1, so the point lies on the boundary and counts
            // as inside.
            var value = squaredRotatedX / squaredSemiWidth + squaredRotatedY / squaredSemiHeight;
            return value <= 1.0;
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            int dragX = dragEndPoint.X - dragStartPoint.X;
            int dragY = dragEndPoint.Y - dragStartPoint.Y;

            // Translates by the integer drag offset through the Center setter, so the contour and
            // bounding box are rebuilt.
            Center = new Point2D(_center.X + dragX, _center.Y + dragY);
        }

        public override IGeometry Clone()
        {
            // Builds a new ellipse from the current values, so the clone computes its own contour.
            return new Ellipse(_center, _axesWidth, _axesHeight, _angle);
        }
        #endregion
    }
}
