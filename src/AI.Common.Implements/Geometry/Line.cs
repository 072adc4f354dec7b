/*
 * Models a directed segment between two integer points. Whenever an endpoint really changes, it
 * recomputes the midpoint, length, screen angle, an eight-neighborhood pixel contour and a
 * zero-height rotated bounding box. Only the two endpoints are stored as data members, and the
 * other values are read-only results of OnValueChange. Equality, hashing and the binary layout
 * depend on which endpoint is the start, so a reversed segment compares unequal. InShape tests the
 * distance from a point against a tolerance.
 */
using System.IO;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// 线
    /// </summary>
    [DataContract]
    [KnownType(typeof(Line))]
    public class Line : GeometryBase
    {
        #region 构造函数

        /// <summary>
        /// 线
        /// </summary>
        /// <param name="lineStart">线的起点</param>
        /// <param name="lineEnd">线的终点</param>
        public Line(Point2D lineStart, Point2D lineEnd)
        {
            _lineStart = lineStart;
            _lineEnd = lineEnd;

            // Fills the derived center, length, angle, contour and bounding box from the two
            // endpoints.
            OnValueChange();
        }
        #endregion

        #region 公有变量
        private Point2D _lineStart;
        /// <summary>
        /// 线的起点
        /// </summary>
        [DataMember]
        public Point2D LineStart
        {
            get { return _lineStart; }
            set
            {
                if (_lineStart != value)
                {
                    _lineStart = value;
                    OnValueChange();
                }
            }
        }

        private Point2D _lineEnd;
        /// <summary>
        /// 线的终点
        /// </summary>
        [DataMember]
        public Point2D LineEnd
        {
            get { return _lineEnd; }
            set
            {
                if (_lineEnd != value)
                {
                    _lineEnd = value;
                    OnValueChange();
                }
            }
        }

        private Point2D _center;
        /// <summary>
        /// 中心坐标
        /// </summary>
        public Point2D Center => _center;

        private float _length;
        /// <summary>
        /// 长度
        /// </summary>
        public float Length => _length;

        private float _angle;
        /// <summary>
        /// 线段与X轴的夹角
        /// </summary>
        public float Angle => _angle;
        #endregion

        #region 辅助函数

        private void OnValueChange()
        {
            // Integer division truncates toward zero: endpoints x = 1 and 2 give center x 1, and
            // -1 and -2 give -1.
            _center = new Point2D((_lineStart.X + _lineEnd.X) / 2, (_lineStart.Y + _lineEnd.Y) / 2);

            // Length is stored as a float, taken from Point2D.Distance.
            _length = Point2D.Distance(_lineStart, _lineEnd);

            // Y is flipped (start minus end) so angles run counterclockwise on a Y-down screen;
            // start (0,0) to end (10,-10) gives atan2(10,10), which is 45 degrees.
            _angle = (float)MathHelper.FastAtan2(_lineStart.Y - _lineEnd.Y, _lineEnd.X - _lineStart.X);

            //获取轮廓点集
            Point2D[] points = ContourHelper.PointsOnTheLine(_lineStart, _lineEnd, EnumLineType.EightNeighborhood);
            // The contour traces the pixels between the endpoints with eight-neighborhood steps.
            // The bounding box that follows is a rectangle as long as the line, with zero height,
            // centered on the midpoint and turned by the line angle.
            _contour = new ContourPoints(points);

            //构建边界矩形
            _boundingBox = new RotatedRect(new Point2D(_center.X, _center.Y), _length, 0, _angle);
        }
        #endregion

        #region 公共操作

        public bool Equals(Line other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Line))
            {
                return false;
            }

            Line other = (Line)obj;
            return Equals(this, other);
        }

        public static bool Equals(Line one, Line other)
        {
            if (one is null || other is null) return ReferenceEquals(one, other);
            // Order matters: (a,b) and (b,a) are different lines, because start is compared with
            // start and end with end.
            if (one.LineStart != other.LineStart) return false;
            if (one.LineEnd != other.LineEnd) return false;
            return true;
        }

        public static bool operator ==(Line left, Line right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Line left, Line right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // The hash key keeps the same start-then-end order, so reversed lines usually hash
            // differently too.
            return $"{_lineStart.X}-{_lineStart.Y}-{_lineEnd.X}-{_lineEnd.Y}".GetHashCode();
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString(this);
        }

        public static Line FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Line>(str);
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                var writer = new AIStreamWriter(ms);

                // Four integers in the order start X, start Y, end X, end Y, which FromBytes reads
                // back in sequence.
                writer.WriteInt(_lineStart.X);
                writer.WriteInt(_lineStart.Y);
                writer.WriteInt(_lineEnd.X);
                writer.WriteInt(_lineEnd.Y);

                return ms.ToArray();
            }
        }

        public static Line FromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                ms.Position = 0;

                var reader = new AIStreamReader(ms);

                var lineStartX = reader.ReadInt();
                var lineStartY = reader.ReadInt();
                var lineEndX = reader.ReadInt();
                var lineEndY = reader.ReadInt();

                return new Line(new Point2D(lineStartX, lineStartY), new Point2D(lineEndX, lineEndY));
            }
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance);

            // With the default tolerance of 0, a point counts as inside only when the helper
            // reports a distance of exactly 0.
            if (ContourHelper.GetPointToLineDistance(_lineStart, _lineEnd, point) <= distanceTolerance)
            {
                return true;
            }
            else { return false; }
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            int dragX = dragEndPoint.X - dragStartPoint.X;
            int dragY = dragEndPoint.Y - dragStartPoint.Y;

            // Each setter runs OnValueChange, so derived values are rebuilt twice; between the two
            // calls they describe the moved start with the old end.
            LineStart = new Point2D(_lineStart.X + dragX, _lineStart.Y + dragY);
            LineEnd = new Point2D(_lineEnd.X + dragX, _lineEnd.Y + dragY);
        }

        public override IGeometry Clone()
        {
            // Rebuilds from the endpoints, so the clone has its own derived values and contour.
            return new Line(_lineStart, _lineEnd);
        }
        #endregion
    }
}
