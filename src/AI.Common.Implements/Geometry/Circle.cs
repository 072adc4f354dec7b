/*
 * Models a circle as an integer center and a float radius, and keeps two derived shapes in step
 * with them: a contour of points along the full 0 to 360 degree arc, and a square bounding box.
 * The constructor and both property setters go through OnValueChange, so the cached shapes are
 * rebuilt whenever a stored value actually changes. Equality, hashing, JSON text and a binary
 * layout all work from the same two values. FromBytes and Clone call the constructor, so a new
 * instance rebuilds its own contour rather than reusing another's.
 */
using System.IO;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// 圆
    /// </summary>
    [DataContract]
    [KnownType(typeof(Circle))]
    public class Circle : GeometryBase
    {
        #region 构造函数

        /// <summary>
        /// 圆
        /// </summary>
        /// <param name="center">圆心坐标</param>
        /// <param name="radius">半径</param>
        public Circle(Point2D center, float radius)
        {
            _center = center;
            _radius = radius;

            // Builds the contour and bounding box from the values just stored; without it the
            // derived shapes would not describe this circle.
            OnValueChange();
        }
        #endregion

        #region 公有变量
        private Point2D _center;
        /// <summary>
        /// 圆心坐标
        /// </summary>
        [DataMember]
        public Point2D Center
        {
            get { return _center; }
            set
            {
                // Assigning an equal center does nothing, so no contour is rebuilt needlessly.
                if (_center != value)
                {
                    _center = value;
                    OnValueChange();
                }
            }
        }

        private float _radius;
        /// <summary>
        /// 半径
        /// </summary>
        [DataMember]
        public float Radius
        {
            get { return _radius; }
            set
            {
                // Radius is compared with AlmostEqual, so a change within that tolerance keeps the
                // old value and skips the rebuild.
                if (!MathHelper.AlmostEqual(_radius, value))
                {
                    _radius = value;
                    OnValueChange();
                }
            }
        }
        #endregion

        #region 辅助函数

        private void OnValueChange()
        {
            //获取圆的轮廓点集
            Point2D[] points = ContourHelper.PointsOnTheArc(_center, _radius, 0, 360);
            // The contour is replaced by a new object. The bounding box built next is an unrotated
            // square of side 2r around the center; for example, center (50,40) and radius 10 give
            // a 20 by 20 box centered at (50,40).
            _contour = new ContourPoints(points);

            //构建边界矩形
            _boundingBox = new RotatedRect(new Point2D(_center.X, _center.Y), 2 * _radius, 2 * _radius, 0);
        }
        #endregion

        #region 公共操作

        public bool Equals(Circle other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Circle))
            {
                return false;
            }

            Circle other = (Circle)obj;
            return Equals(this, other);
        }

        public static bool Equals(Circle one, Circle other)
        {
            // Two nulls count as equal; one null and one instance do not.
            if (one is null || other is null) return ReferenceEquals(one, other);
            if (one.Center != other.Center) return false;
            // The center must match exactly, while the radius only has to be AlmostEqual.
            return MathHelper.AlmostEqual(one.Radius, other.Radius);
        }

        public static bool operator ==(Circle left, Circle right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Circle left, Circle right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // Hashes a text key with the radius rounded to three decimals; center (3,4) and radius
            // 2.5 give "3-4-2.500".
            return $"{_center.X}-{_center.Y}-{_radius:F3}".GetHashCode();
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString(this);
        }

        public static Circle FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Circle>(str);
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                var writer = new AIStreamWriter(ms);

                // Byte layout is center X, center Y, then radius, and FromBytes must read the
                // fields in this same order.
                writer.WriteInt(_center.X);
                writer.WriteInt(_center.Y);
                writer.WriteFloat(_radius);

                return ms.ToArray();
            }
        }

        public static Circle FromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                ms.Position = 0;

                var reader = new AIStreamReader(ms);

                var centerX = reader.ReadInt();
                var centerY = reader.ReadInt();
                var radius = reader.ReadFloat();

                // Goes through the constructor so the contour and bounding box are rebuilt for the
                // decoded values.
                return new Circle(new Point2D(centerX, centerY), radius);
            }
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance);
            // Inside or on the edge, widened by the tolerance; center (0,0), radius 5 and point
            // (3,4) give distance 5, so the result is true even with zero tolerance.
            if (Point2D.Distance(point, _center) <= (_radius + distanceTolerance))
            {
                return true;
            }
            else { return false; }
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            int dragX = dragEndPoint.X - dragStartPoint.X;
            int dragY = dragEndPoint.Y - dragStartPoint.Y;

            // Moves by the integer drag offset through the Center setter, so the contour is
            // rebuilt; a drag from (10,10) to (13,8) shifts the center by (3,-2).
            Center = new Point2D(_center.X + dragX, _center.Y + dragY);
        }

        public override IGeometry Clone()
        {
            // A new circle built from the same values, with its own freshly computed contour.
            return new Circle(_center, _radius);
        }
        #endregion
    }
}
