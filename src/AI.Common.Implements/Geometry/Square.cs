/*
 * Models an axis-aligned square stored as a center and one float side length. Four corners, a
 * pixel contour and a bounding box are derived from these. The constructor and any setter that
 * actually changes a value call OnValueChange, which places each corner at the center plus or
 * minus the truncated half side. It then traces the outline and builds the box. Equality, hashing
 * and the binary form use only center and side length.
 */
using AI.Common.Interface;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(Square))]
    public class Square : GeometryBase
    {
        #region variables

        /// <summary>
        /// 矩形中心点
        /// </summary>
        private Point2D _center;

        /// <summary>
        /// 矩形边长
        /// </summary>
        private float _sideLength;

        /// <summary>
        /// 左上顶点
        /// </summary>
        private Point2D _leftUp;

        /// <summary>
        /// 右上顶点
        /// </summary>
        private Point2D _rightUp;

        /// <summary>
        /// 左下顶点
        /// </summary>
        private Point2D _leftDown;

        /// <summary>
        /// 右下顶点
        /// </summary>
        private Point2D _rightDown;

        #endregion variables

        #region public properties

        /// <summary>
        /// 矩形中心点
        /// </summary>
        [DataMember]
        public Point2D Center
        {
            get { return _center; }
            set
            {
                // An unchanged center skips the rebuild.
                if (_center != value)
                {
                    _center = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 矩形边长
        /// </summary>
        [DataMember]
        public float SideLength
        {
            get { return _sideLength; }
            set
            {
                // A new side length within AlmostEqual tolerance of the old one is ignored.
                if (!MathHelper.AlmostEqual(_sideLength, value))
                {
                    _sideLength = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 左上顶点
        /// </summary>
        public Point2D LeftUp => _leftUp;

        /// <summary>
        /// 右上顶点
        /// </summary>
        public Point2D RightUp => _rightUp;

        /// <summary>
        /// 左下顶点
        /// </summary>
        public Point2D LeftDown => _leftDown;

        /// <summary>
        /// 右下顶点
        /// </summary>
        public Point2D RightDown => _rightDown;

        #endregion public properties

        #region constructor

        /// <summary>
        /// 根据中心点和边长构造正方形
        /// </summary>
        /// <param name="center">中心点</param>
        /// <param name="sideLength">边长</param>
        public Square(Point2D center, float sideLength)
        {
            _center = center;
            _sideLength = sideLength;
            // The corners set here match the ones OnValueChange recomputes from the same fields
            // right after.
            int halfLength = (int)(0.5 * _sideLength);
            _leftUp = new Point2D(_center.X - halfLength, _center.Y - halfLength);
            _rightUp = new Point2D(_center.X + halfLength, _center.Y - halfLength);
            _leftDown = new Point2D(_center.X - halfLength, _center.Y + halfLength);
            _rightDown = new Point2D(_center.X + halfLength, _center.Y + halfLength);
            OnValueChange();
        }

        #endregion constructor

        #region private methods

        /// <summary>
        /// 计算轮廓等值改变后需要更新的属性值
        /// </summary>
        private void OnValueChange()
        {
            // The half side is truncated toward zero, so the corners are 2·(int)(side/2) apart.
            // Side 21 gives half 10 and corners at ±10, 20 apart, while side 20 gives the same
            // corners.
            int halfLength = (int)(0.5 * _sideLength);
            _leftUp = new Point2D(_center.X - halfLength, _center.Y - halfLength);
            _rightUp = new Point2D(_center.X + halfLength, _center.Y - halfLength);
            _leftDown = new Point2D(_center.X - halfLength, _center.Y + halfLength);
            _rightDown = new Point2D(_center.X + halfLength, _center.Y + halfLength);
            // The sides are chained top, right, bottom, left, each starting at the corner the
            // previous one ends on.
            Point2D[] upSide = ContourHelper.PointsOnTheLine(_leftUp, _rightUp, EnumLineType.EightNeighborhood);
            Point2D[] rightSide = ContourHelper.PointsOnTheLine(_rightUp, _rightDown, EnumLineType.EightNeighborhood);
            Point2D[] downSide = ContourHelper.PointsOnTheLine(_rightDown, _leftDown, EnumLineType.EightNeighborhood);
            Point2D[] leftSide = ContourHelper.PointsOnTheLine(_leftDown, _leftUp, EnumLineType.EightNeighborhood);
            // Every loop starts at element 1, so the loops write exactly the four lengths minus
            // four points and fill the array.
            Point2D[] points = new Point2D[upSide.Length + rightSide.Length + downSide.Length + leftSide.Length - 4];
            int index = 0;
            for (int i = 1; i < upSide.Length; i++)
            {
                points[index] = upSide[i];
                index++;
            }
            for (int i = 1; i < rightSide.Length; i++)
            {
                points[index] = rightSide[i];
                index++;
            }
            for (int i = 1; i < downSide.Length; i++)
            {
                points[index] = downSide[i];
                index++;
            }
            for (int i = 1; i < leftSide.Length; i++)
            {
                points[index] = leftSide[i];
                index++;
            }
            _contour = new ContourPoints(points);
            // The box uses the float side length itself, so with side 21 its size is 21 while the
            // corners are 20 apart.
            _boundingBox = new RotatedRect(new Point2D(_center.X, _center.Y), _sideLength, _sideLength, 0);
        }

        #endregion private methods

        #region override methods

        public bool Equals(Square other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Square))
            {
                return false;
            }
            Square other = (Square)obj;
            return Equals(this, other);
        }

        public static bool Equals(Square one, Square other)
        {
            if (ReferenceEquals(one, other))
                return true;
            if (one is null || other is null)
                return false;
            // Only center and side length are compared, the side within AlmostEqual tolerance.
            return one.Center == other.Center &&
                MathHelper.AlmostEqual(one.SideLength, other.SideLength);
        }

        public static bool operator ==(Square left, Square right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Square left, Square right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // The hash is built from the compared fields, with the side formatted to three
            // decimals.
            return string.Format("{0}-{1}-{2:F3}",
                _center.X, _center.Y, _sideLength)
                .GetHashCode();
        }

        public override string ToString()
        {
            // Emits JSON of the data members, which FromString parses back.
            return SerializeDeserializeHelper.SerializeToJsonString<Square>(this);
        }

        public static Square FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Square>(str);
        }

        public byte[] ToBytes()
        {
            byte[] bs;
            using (MemoryStream ms = new MemoryStream())
            {
                AIStreamWriter writer = new AIStreamWriter(ms);
                // Layout is two ints (center X, Y) then one float (side length), matching the
                // order FromBytes reads.
                writer.WriteInt(_center.X);
                writer.WriteInt(_center.Y);
                writer.WriteFloat(_sideLength);
                bs = ms.ToArray();
            }
            return bs;
        }

        public static Square FromBytes(byte[] bytes)
        {
            Square ret;
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                ms.Position = 0;
                AIStreamReader reader = new AIStreamReader(ms);
                int centerX = reader.ReadInt();
                int centerY = reader.ReadInt();
                float sideLength = reader.ReadFloat();
                // Constructing anew recomputes corners, contour and bounding box from the values
                // read.
                ret = new Square(new Point2D(centerX, centerY), sideLength);
            }
            return ret;
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance); // 判断是否圈选了几何图形
            // An inclusive range test between the top-left and bottom-right corners, expanded by
            // distanceTolerance on each side.
            return point.X <= _rightDown.X + distanceTolerance && point.X >= _leftUp.X - distanceTolerance && point.Y >= _leftUp.Y - distanceTolerance && point.Y <= _rightDown.Y + distanceTolerance;
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            var moveX = dragEndPoint.X - dragStartPoint.X;
            var moveY = dragEndPoint.Y - dragStartPoint.Y;
            // Moving via the Center setter keeps the corners and contour in step with the drag. A
            // drag that ends where it starts changes nothing.
            Center = new Point2D(_center.X + moveX, _center.Y + moveY);
        }

        public override IGeometry Clone()
        {
            // The constructor gives the copy its own derived corners, contour and bounding box.
            return new Square(_center, _sideLength);
        }

        #endregion override methods
    }
}
