/*
 * Models an axis-aligned rectangle stored as a center plus float width and height. Four corners, a
 * pixel contour and a bounding box are derived from those values. All three constructors end in
 * OnValueChange, which rebuilds the corners from center and size. Center and size therefore decide
 * the final corners, and corners passed in are normalized so leftUp is the top-left one. Setters
 * recompute only when a value actually changes. Equality, hashing and the binary form use center,
 * width and height, and FromBytes rebuilds through the center-and-size constructor.
 */
using AI.Common.Interface;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(Rectangle))]
    public class Rectangle : GeometryBase
    {
        #region variables

        /// <summary>
        /// 矩形中心点
        /// </summary>
        private Point2D _center;

        /// <summary>
        /// 矩形宽
        /// </summary>
        private float _width;

        /// <summary>
        /// 矩形高
        /// </summary>
        private float _height;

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
                // Assigning an equal center skips the contour rebuild.
                if (_center != value)
                {
                    _center = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 矩形宽
        /// </summary>
        [DataMember]
        public float Width
        {
            get { return _width; }
            set
            {
                // Width and height changes within AlmostEqual tolerance are ignored and trigger no
                // recompute.
                if (!MathHelper.AlmostEqual(_width, value))
                {
                    _width = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 矩形高
        /// </summary>
        [DataMember]
        public float Height
        {
            get { return _height; }
            set
            {
                if (!MathHelper.AlmostEqual(_height, value))
                {
                    _height = value;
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
        /// 根据中心点、宽高构造矩形
        /// </summary>
        /// <param name="center">中心点</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        public Rectangle(Point2D center, float width, float height)
        {
            _center = center;
            _width = width;
            _height = height;
            // Half sizes are truncated toward zero. The corners set here are replaced by
            // OnValueChange, which places the right and bottom edges at left and top plus the full
            // truncated size.
            int halfWidth = (int)(0.5 * _width);
            int halfHeight = (int)(0.5 * _height);
            _leftUp = new Point2D(_center.X - halfWidth, _center.Y - halfHeight);
            _rightUp = new Point2D(_center.X + halfWidth, _center.Y - halfHeight);
            _leftDown = new Point2D(_center.X - halfWidth, _center.Y + halfHeight);
            _rightDown = new Point2D(_center.X + halfWidth, _center.Y + halfHeight);
            OnValueChange();
        }

        /// <summary>
        /// 根据左上角点和右下角点构造矩形
        /// </summary>
        /// <param name="leftUp">左上角点</param>
        /// <param name="rightDown">右下角点</param>
        public Rectangle(Point2D leftUp, Point2D rightDown)
        {
            // Example: leftUp (10,20) and rightDown (31,41) give width 21, height 21 and center
            // (20,30). OnValueChange then reproduces exactly these two corners.
            _leftUp = leftUp;
            _rightDown = rightDown;
            _rightUp = new Point2D(rightDown.X, leftUp.Y);
            _leftDown = new Point2D(leftUp.X, rightDown.Y);
            // Abs keeps the size positive when the corners are swapped. For leftUp (31,41) and
            // rightDown (10,20), the size and center come out as in the ordered case, and
            // OnValueChange then makes (10,20) the new leftUp.
            _width = Math.Abs(rightDown.X - leftUp.X);
            _height = Math.Abs(rightDown.Y - leftUp.Y);
            // Integer division truncates the midpoint, so (20 + 41) / 2 gives 30.
            _center = new Point2D((leftUp.X + rightDown.X) / 2, (leftUp.Y + rightDown.Y) / 2);
            OnValueChange();
        }

        public Rectangle(Rect rect)
            : this(new Point2D(rect.Left, rect.Top), new Point2D(rect.Right, rect.Bottom))
        {
        }

        /// <summary>
        /// 计算轮廓等值改变后需要更新的属性值
        /// </summary>
        private void OnValueChange()
        {
            int halfWidth = (int)(0.5 * _width);
            int halfHeight = (int)(0.5 * _height);
            _leftUp = new Point2D(_center.X - halfWidth, _center.Y - halfHeight);
            // The right and bottom edges come from the left and top edges plus the truncated full
            // size, not center plus half. With an odd size the extra pixel falls on the right or
            // bottom. Example: center X 0 and width 21 give half 10, so left is -10 and right is
            // -10 + 21 = 11.
            _rightUp = new Point2D(_leftUp.X + (int)_width, _center.Y - halfHeight);
            _leftDown = new Point2D(_center.X - halfWidth, _leftUp.Y + (int)_height);
            _rightDown = new Point2D(_rightUp.X, _leftDown.Y);
            // The sides are chained top, right, bottom, left, each starting at the previous side's
            // end corner.
            Point2D[] upSide = ContourHelper.PointsOnTheLine(_leftUp, _rightUp, EnumLineType.EightNeighborhood);
            Point2D[] rightSide = ContourHelper.PointsOnTheLine(_rightUp, _rightDown, EnumLineType.EightNeighborhood);
            Point2D[] downSide = ContourHelper.PointsOnTheLine(_rightDown, _leftDown, EnumLineType.EightNeighborhood);
            Point2D[] leftSide = ContourHelper.PointsOnTheLine(_leftDown, _leftUp, EnumLineType.EightNeighborhood);
            // Each loop starts at element 1, so the four loops write exactly the four lengths
            // minus four points and fill the array.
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
            // The box uses the float width and height, not the truncated integer span of the
            // corners.
            _boundingBox = new RotatedRect(new Point2D(_center.X, _center.Y), _width, _height, 0);
        }

        #endregion constructor

        #region override methods

        public bool Equals(Rectangle other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Rectangle))
            {
                return false;
            }
            Rectangle other = (Rectangle)obj;
            return Equals(this, other);
        }

        public static bool Equals(Rectangle one, Rectangle other)
        {
            if (ReferenceEquals(one, other))
                return true;
            if (one is null || other is null)
                return false;
            // Only center and size are compared. Corners follow from them, so they are not checked
            // separately.
            return one.Center == other.Center &&
                MathHelper.AlmostEqual(one.Width, other.Width) &&
                MathHelper.AlmostEqual(one.Height, other.Height);
        }

        public static bool operator ==(Rectangle left, Rectangle right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Rectangle left, Rectangle right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // The hash uses the same three fields as Equals, with floats formatted to three
            // decimals.
            return string.Format("{0}-{1}-{2:F3}-{3:F3}",
                _center.X, _center.Y, _width, _height)
                .GetHashCode();
        }

        public override string ToString()
        {
            // Produces JSON of the data members, which FromString reads back.
            return SerializeDeserializeHelper.SerializeToJsonString<Rectangle>(this);
        }

        public static Rectangle FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Rectangle>(str);
        }

        public byte[] ToBytes()
        {
            byte[] bs;
            using (MemoryStream ms = new MemoryStream())
            {
                AIStreamWriter writer = new AIStreamWriter(ms);
                // Layout is two ints (center X, Y) then two floats (width, height), in the order
                // FromBytes reads them.
                writer.WriteInt(_center.X);
                writer.WriteInt(_center.Y);
                writer.WriteFloat(_width);
                writer.WriteFloat(_height);
                bs = ms.ToArray();
            }
            return bs;
        }

        public static Rectangle FromBytes(byte[] bytes)
        {
            Rectangle ret;
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                ms.Position = 0;
                AIStreamReader reader = new AIStreamReader(ms);
                int centerX = reader.ReadInt();
                int centerY = reader.ReadInt();
                float width = reader.ReadFloat();
                float height = reader.ReadFloat();
                // Rebuilding through the center constructor recomputes corners, contour and
                // bounding box.
                ret = new Rectangle(new Point2D(centerX, centerY), width, height);
            }
            return ret;
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance); // 判断是否圈选了几何图形
            // An inclusive bounds test on the top-left and bottom-right corners, widened by
            // distanceTolerance on every side. With tolerance 0 a point on an edge counts as
            // inside.
            return point.X <= _rightDown.X + distanceTolerance && point.X >= _leftUp.X - distanceTolerance && point.Y >= _leftUp.Y - distanceTolerance && point.Y <= _rightDown.Y + distanceTolerance;
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            var moveX = dragEndPoint.X - dragStartPoint.X;
            var moveY = dragEndPoint.Y - dragStartPoint.Y;
            // Goes through the Center setter so the corners and contour move with the drag. A
            // zero-length drag changes nothing.
            Center = new Point2D(_center.X + moveX, _center.Y + moveY);
        }

        public override IGeometry Clone()
        {
            // The copy runs the constructor, so it derives its own corners, contour and bounding
            // box.
            return new Rectangle(_center, _width, _height);
        }

        #endregion override methods
    }
}
