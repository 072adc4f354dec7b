/*
 * Models an editable parallelogram whose top and bottom edges are horizontal, stored as a center,
 * a horizontal side length, a slant side length and an angle in degrees. The four corners, the
 * pixel contour and an axis-aligned bounding box are derived values that OnValueChange recomputes
 * from those four fields. The constructor and every setter that actually changes a value call it.
 * Equality, hashing and the binary form use only the four stored fields. FromBytes and Clone
 * rebuild through the constructor, which also folds the angle into 0..180.
 */
using AI.Common.Interface;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(Parallelogram))]
    public class Parallelogram : GeometryBase
    {
        #region variables

        /// <summary>
        /// 平行四边形中心点
        /// </summary>
        private Point2D _center;

        /// <summary>
        /// 水平轴边长
        /// </summary>
        private float _horizontalSideLength;

        /// <summary>
        /// 斜边边长
        /// </summary>
        private float _slantSideLength;

        /// <summary>
        /// 角度
        /// </summary>
        private float _angle;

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
        /// 平行四边形中心点
        /// </summary>
        [DataMember]
        public Point2D Center
        {
            get { return _center; }
            set
            {
                // Center is compared with != so assigning the same point skips the whole contour
                // rebuild.
                if (_center != value)
                {
                    _center = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 水平轴边长
        /// </summary>
        [DataMember]
        public float HorizontalSideLength
        {
            get { return _horizontalSideLength; }
            set
            {
                // AlmostEqual filters out tiny float changes, so a new length within its tolerance
                // leaves the stored value, corners and contour untouched.
                if (!MathHelper.AlmostEqual(_horizontalSideLength, value))
                {
                    _horizontalSideLength = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 斜边边长
        /// </summary>
        [DataMember]
        public float SlantSideLength
        {
            get { return _slantSideLength; }
            set
            {
                if (!MathHelper.AlmostEqual(_slantSideLength, value))
                {
                    _slantSideLength = value;
                    OnValueChange();
                }
            }
        }

        /// <summary>
        /// 角度
        /// </summary>
        [DataMember]
        public float Angle
        {
            get { return _angle; }
            set
            {
                // Unlike the constructor, this setter stores the angle as given; only the
                // constructor folds angles into 0..180.
                if (!MathHelper.AlmostEqual(_angle, value))
                {
                    _angle = value;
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

        public Parallelogram(Point2D center, float horizontalSideLength, float slantSideLength, float angle)
        {
            _center = center;
            _horizontalSideLength = horizontalSideLength;
            _slantSideLength = slantSideLength;
            // Folds the angle into 0..180 by whole half-turns, so -30 becomes 150 and 250 becomes
            // 70. Adding 180 flips the signs of both cos and sin, which swaps the upper and lower
            // corner pairs without changing the shape, so the folded angle gives the same
            // parallelogram with corners named by position.
            while (angle < 0)
                angle += 180;
            while (angle > 180)
                angle -= 180;
            _angle = angle;
            double radian = MathHelper.DegreeToRadian(_angle);
            double cosValue = Math.Cos(radian);
            double sinValue = Math.Sin(radian);
            // These use the same corner formulas as OnValueChange, fed with the folded angle.
            _leftUp = new Point2D(center.X - (int)(0.5 * (_horizontalSideLength - slantSideLength * cosValue)), center.Y - (int)(0.5 * slantSideLength * sinValue));
            _rightUp = new Point2D(center.X + (int)(0.5 * (_horizontalSideLength + slantSideLength * cosValue)), center.Y - (int)(0.5 * slantSideLength * sinValue));
            _leftDown = new Point2D(center.X - (int)(0.5 * (_horizontalSideLength + slantSideLength * cosValue)), center.Y + (int)(0.5 * slantSideLength * sinValue));
            _rightDown = new Point2D(center.X + (int)(0.5 * (_horizontalSideLength - slantSideLength * cosValue)), center.Y + (int)(0.5 * slantSideLength * sinValue));
            // Rebuilds the corners from the stored fields and also produces the contour and
            // bounding box, which the code above does not set.
            OnValueChange();
        }

        /// <summary>
        /// 计算轮廓等值改变后需要更新的属性值
        /// </summary>
        private void OnValueChange()
        {
            double radian = MathHelper.DegreeToRadian(_angle);
            double cosValue = Math.Cos(radian);
            double sinValue = Math.Sin(radian);
            // Each edge is H long. The top edge's midpoint is shifted right of the center by
            // S·cos/2 and the bottom edge's midpoint left by the same amount, with S·sin/2 above
            // and below the center. Every offset is truncated toward zero by the int cast.
            // Example: center (100,100), H 40, S 20 and angle 60 give leftUp (85,92), rightUp
            // (125,92), leftDown (75,108) and rightDown (115,108).
            _leftUp = new Point2D(_center.X - (int)(0.5 * (_horizontalSideLength - _slantSideLength * cosValue)), _center.Y - (int)(0.5 * _slantSideLength * sinValue));
            _rightUp = new Point2D(_center.X + (int)(0.5 * (_horizontalSideLength + _slantSideLength * cosValue)), _center.Y - (int)(0.5 * _slantSideLength * sinValue));
            _leftDown = new Point2D(_center.X - (int)(0.5 * (_horizontalSideLength + _slantSideLength * cosValue)), _center.Y + (int)(0.5 * _slantSideLength * sinValue));
            _rightDown = new Point2D(_center.X + (int)(0.5 * (_horizontalSideLength - _slantSideLength * cosValue)), _center.Y + (int)(0.5 * _slantSideLength * sinValue));
            // The four sides are traced as a closed chain, top, right, bottom, left, each starting
            // at the corner where the previous one ends.
            Point2D[] upSide = ContourHelper.PointsOnTheLine(_leftUp, _rightUp, EnumLineType.EightNeighborhood);
            Point2D[] rightSide = ContourHelper.PointsOnTheLine(_rightUp, _rightDown, EnumLineType.EightNeighborhood);
            Point2D[] downSide = ContourHelper.PointsOnTheLine(_rightDown, _leftDown, EnumLineType.EightNeighborhood);
            Point2D[] leftSide = ContourHelper.PointsOnTheLine(_leftDown, _leftUp, EnumLineType.EightNeighborhood);
            // Each loop below copies a side from element 1 onward, so the four loops write exactly
            // the four lengths minus four points and fill this array with no gap.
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
            double centerX, centerY, width;
            // Both top corners share one Y and both bottom corners share another, so the left pair
            // gives the full vertical extent. In the example this is 108 - 92 = 16.
            double height = _leftDown.Y - _leftUp.Y; // 贴边短边
            // When the top is shifted right (angle below 90), leftDown is the leftmost corner and
            // rightUp the rightmost. Otherwise leftUp and rightDown are, and at exactly 90 the two
            // X values are equal and the else branch is taken. Example at 60: corners (75,108) and
            // (125,92) give center (100,100) and width 50. At 120 the corners (75,92) and
            // (125,108) give the same center and width.
            if (_leftUp.X > _leftDown.X)
            {
                centerX = (_leftDown.X + _rightUp.X) / 2;
                centerY = (_leftDown.Y + _rightUp.Y) / 2;
                width = _rightUp.X - _leftDown.X; // 普通宽
            }
            else
            {
                centerX = (_leftUp.X + _rightDown.X) / 2;
                centerY = (_leftUp.Y + _rightDown.Y) / 2;
                width = _rightDown.X - _leftUp.X; // 倒置宽
            }
            // Angle 0 keeps the box axis-aligned, spanning the extreme corners horizontally and
            // the slanted height vertically.
            _boundingBox = new RotatedRect(new Point2D((int)centerX, (int)centerY), (float)width, (float)height, 0);
        }

        #endregion constructor

        #region override methods

        public bool Equals(Parallelogram other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Parallelogram))
            {
                return false;
            }
            Parallelogram other = (Parallelogram)obj;
            return Equals(this, other);
        }

        public static bool Equals(Parallelogram one, Parallelogram other)
        {
            if (ReferenceEquals(one, other))
                return true;
            if (one is null || other is null)
                return false;
            // Corners, contour and bounding box are not compared. Centers must match exactly, and
            // the three floats only within AlmostEqual tolerance.
            return one.Center == other.Center &&
                MathHelper.AlmostEqual(one.HorizontalSideLength, other.HorizontalSideLength) &&
                MathHelper.AlmostEqual(one.SlantSideLength, other.SlantSideLength) &&
                MathHelper.AlmostEqual(one.Angle, other.Angle);
        }

        public static bool operator ==(Parallelogram left, Parallelogram right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Parallelogram left, Parallelogram right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // The hash is built from the same fields Equals compares, with the floats formatted to
            // three decimals.
            return string.Format("{0}-{1}-{2:F3}-{3:F3}-{4:F3}",
                _center.X, _center.Y, _horizontalSideLength, _slantSideLength, _angle)
                .GetHashCode();
        }

        public override string ToString()
        {
            // Returns the JSON form of the data members, not a short label, and FromString parses
            // it back.
            return SerializeDeserializeHelper.SerializeToJsonString<Parallelogram>(this);
        }

        public static Parallelogram FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<Parallelogram>(str);
        }

        public byte[] ToBytes()
        {
            byte[] bs;
            using (MemoryStream ms = new MemoryStream())
            {
                AIStreamWriter writer = new AIStreamWriter(ms);
                // Fixed layout of two ints (center X, Y) then three floats (horizontal, slant,
                // angle). FromBytes reads the values in this exact order.
                writer.WriteInt(_center.X);
                writer.WriteInt(_center.Y);
                writer.WriteFloat(_horizontalSideLength);
                writer.WriteFloat(_slantSideLength);
                writer.WriteFloat(_angle);
                bs = ms.ToArray();
            }
            return bs;
        }

        public static Parallelogram FromBytes(byte[] bytes)
        {
            Parallelogram ret;
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                ms.Position = 0;
                AIStreamReader reader = new AIStreamReader(ms);
                int centerX = reader.ReadInt();
                int centerY = reader.ReadInt();
                float horizontalSideLength = reader.ReadFloat();
                float slantSideLength = reader.ReadFloat();
                float angle = reader.ReadFloat();
                // Building through the constructor folds the angle and recomputes corners, contour
                // and bounding box from the five values read.
                ret = new Parallelogram(new Point2D(centerX, centerY), horizontalSideLength, slantSideLength, angle);
            }
            return ret;
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance); // 判断是否圈选了几何图形

            // Corners are passed in ring order so the ray-crossing test sees the outline as a
            // simple polygon. A point outside it still counts when OnContour accepts it for
            // distanceTolerance.
            return ContourHelper.IsPointInPolygonRayMethod(new Point2D[] { _leftUp, _rightUp, _rightDown, _leftDown }, point) || OnContour(point, distanceTolerance);
        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            var moveX = dragEndPoint.X - dragStartPoint.X;
            var moveY = dragEndPoint.Y - dragStartPoint.Y;
            // Moving through the Center setter makes corners, contour and bounding box follow the
            // drag. A zero-length drag leaves everything as it was.
            Center = new Point2D(_center.X + moveX, _center.Y + moveY);
        }

        public override IGeometry Clone()
        {
            // The copy is built through the constructor, so it derives its own corners and
            // contour, and its angle is folded into 0..180.
            return new Parallelogram(_center, _horizontalSideLength, _slantSideLength, _angle);
        }

        #endregion override methods
    }
}
