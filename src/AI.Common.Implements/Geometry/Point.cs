/*
 * Models a single point as a geometry whose contour is a one-element array holding its position.
 * Both constructors create that array before calling OnValueChange, which then writes the position
 * into index 0; the Position setter updates that same element in place. Equality and hashing
 * compare only the position. JSON and an eight-field-free binary form of two integers, X then Y,
 * round-trip the value, and drag and clone work on the position alone.
 */
using System.IO;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// 点
    /// </summary>
    [DataContract]
    [KnownType(typeof(Point))]
    public class Point : GeometryBase
    {
        #region 构造函数

        /// <summary>
        /// 点
        /// </summary>
        /// <param name="position">点的位置</param>
        public Point(Point2D position)
        {
            _position = position;

            // The one-element array must exist before OnValueChange runs, because that method only
            // writes into index 0 and does not create the contour.
            _contour = new ContourPoints(new Point2D[] { new Point2D(0, 0) });

            OnValueChange();
        }

        /// <summary>
        /// 点
        /// </summary>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        public Point(int x, int y)
        {
            _position = new Point2D(x, y);

            _contour = new ContourPoints(new Point2D[] { new Point2D(0, 0) });

            OnValueChange();
        }
        #endregion

        #region 公有变量
        private Point2D _position;
        /// <summary>
        /// 点的位置
        /// </summary>
        [DataMember]
        public Point2D Position
        {
            get { return _position; }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    OnValueChange();
                }
            }
        }
        #endregion

        #region 辅助函数

        private void OnValueChange()
        {
            // Overwrites the single contour entry in place, so the contour object stays the same
            // instance when the position changes.
            _contour.Points[0] = _position;


        }
        #endregion

        #region 公共操作

        public bool Equals(Point other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Point))
            {
                return false;
            }

            Point other = (Point)obj;
            return Equals(this, other);
        }

        public static bool Equals(Point one, Point other)
        {
            // Two nulls are equal; a null and an instance are not; otherwise only the positions
            // are compared.
            if (one is null || other is null)
                return ReferenceEquals(one, other);
            if (one.Position != other.Position)
                return false;
            return true;

        }

        public static bool operator ==(Point left, Point right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Point left, Point right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // Text key "x-y"; for example, position (7,-3) hashes "7--3".
            return $"{_position.X}-{_position.Y}".GetHashCode();
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString(this);
        }

        public static Point FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Point>(str);
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                var writer = new AIStreamWriter(ms);

                // Byte layout is X then Y, matching the read order in FromBytes.
                writer.WriteInt(_position.X);
                writer.WriteInt(_position.Y);

                return ms.ToArray();
            }
        }

        public static Point FromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                ms.Position = 0;

                var reader = new AIStreamReader(ms);

                var positionX = reader.ReadInt();
                var positionY = reader.ReadInt();

                // Uses the (x, y) constructor, so the contour array is created and filled.
                return new Point(positionX, positionY);
            }
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            int dragX = dragEndPoint.X - dragStartPoint.X;
            int dragY = dragEndPoint.Y - dragStartPoint.Y;

            // Shifts by the integer drag offset through the Position setter, so the contour entry
            // is updated.
            Position = new Point2D(_position.X + dragX, _position.Y + dragY);
        }

        public override IGeometry Clone()
        {
            // A new point with its own one-element contour.
            return new Point(_position);
        }
        #endregion
    }
}
