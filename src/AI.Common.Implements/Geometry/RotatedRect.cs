/*
 * Models a rectangle turned by an angle in degrees around an integer center, with a width and
 * height that the setters clamp at zero. OnValueChange derives the four axis endpoints and four
 * corners, traces the outline as a contour, sets the rectangle as its own bounding box and lays
 * out ten control points for moving, resizing and rotating. DragControlPoint reads those control
 * points: the center moves the whole shape, edge and corner handles resize while keeping the
 * opposite side fixed, and the rotate handle changes the angle. Equality, hashing, JSON and a
 * binary layout cover center, size and angle.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// 旋转矩形
    /// </summary>
    [DataContract]
    [KnownType(typeof(RotatedRect))]
    public class RotatedRect : GeometryBase
    {
        #region 构造函数
        /// <summary>
        /// 旋转矩形
        /// </summary>
        /// <param name="center">中心坐标</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <param name="angle">旋转角度(角度制)</param>
        public RotatedRect(Point2D center, float width, float height, float angle)
        {
            _center = center;
            _width = width;
            _height = height;
            _angle = angle;

            // Derives every corner, endpoint, contour point and control point from the four stored
            // values.
            OnValueChange();
        }

        /// <summary>
        /// 旋转矩形
        /// </summary>
        public RotatedRect()
        {
            _center = new Point2D(0, 0);
            _width = 0F;
            _height = 0F;
            _angle = 0F;

            // The parameterless form sets all derived points to the origin directly and does not
            // call OnValueChange.
            _horizontalLeft = new Point2D(0, 0);
            _horizontalRight = new Point2D(0, 0);
            _verticalUp = new Point2D(0, 0);
            _verticalDown = new Point2D(0, 0);
            _cornerLeftUp = new Point2D(0, 0);
            _cornerRightUp = new Point2D(0, 0);
            _cornerLeftDown = new Point2D(0, 0);
            _cornerRightDown = new Point2D(0, 0);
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

        private float _width;

        /// <summary>
        /// 宽度
        /// </summary>
        [DataMember]
        public float Width
        {
            get { return _width; }
            set
            {
                // Negative widths are clamped to 0, so assigning -5 stores 0 and a rectangle is
                // never given a negative width through this setter.
                var width = value < 0 ? 0 : value;

                // Compared after clamping, so assigning -5 when the width is already 0 changes
                // nothing.
                if (!MathHelper.AlmostEqual(_width, width))
                {
                    _width = width;
                    OnValueChange();
                }
            }
        }

        private float _height;

        /// <summary>
        /// 高度
        /// </summary>
        [DataMember]
        public float Height
        {
            get { return _height; }
            set
            {
                // Height is clamped the same way as width.
                var height = value < 0 ? 0 : value;

                if (!MathHelper.AlmostEqual(_height, height))
                {
                    _height = height;
                    OnValueChange();
                }
            }
        }

        private float _angle;

        /// <summary>
        /// 旋转角度(角度值)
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

        private Point2D _horizontalLeft;
        /// <summary>
        /// 中心左侧的X轴端点
        /// </summary>
        public Point2D HorizontalLeft => _horizontalLeft;

        private Point2D _horizontalRight;
        /// <summary>
        /// 中心右侧的X轴端点
        /// </summary>
        public Point2D HorizontalRight => _horizontalRight;

        private Point2D _verticalUp;
        /// <summary>
        /// 中心上侧的Y轴端点
        /// </summary>
        public Point2D VerticalUp => _verticalUp;

        private Point2D _verticalDown;
        /// <summary>
        /// 中心下侧的Y轴端点
        /// </summary>
        public Point2D VerticalDown => _verticalDown;

        private Point2D _cornerLeftUp;
        /// <summary>
        /// 旋转矩形左上角的角点
        /// </summary>
        public Point2D CornerLeftUp => _cornerLeftUp;

        private Point2D _cornerRightUp;
        /// <summary>
        /// 旋转矩形右上角的角点
        /// </summary>
        public Point2D CornerRightUp => _cornerRightUp;

        private Point2D _cornerLeftDown;
        /// <summary>
        /// 旋转矩形左下角的角点
        /// </summary>
        public Point2D CornerLeftDown => _cornerLeftDown;

        private Point2D _cornerRightDown;
        /// <summary>
        /// 旋转矩形右下角的角点
        /// </summary>
        public Point2D CornerRightDown => _cornerRightDown;
        #endregion

        #region 辅助函数
        private void OnValueChange()
        {
            //获取角度值的弧度表达值
            double angleInRadian = MathHelper.DegreeToRadian(_angle);
            //获取弧度值的余弦值
            double cos = Math.Cos(angleInRadian);
            //获取弧度值的正弦值
            double sin = Math.Sin(angleInRadian);

            //中心左侧的X轴端点
            _horizontalLeft.X = _center.X - (int)(0.5F * _width * cos);
            // Axis endpoints sit half a side from the center along the rotated axes, with Y
            // subtracted for the counterclockwise direction on a Y-down screen. With center
            // (100,100), width 40 and angle 0, the X endpoints are (80,100) and (120,100); with
            // angle 90, HorizontalRight is (100,80), above the center. Each offset is truncated
            // toward zero by the int cast.
            _horizontalLeft.Y = _center.Y + (int)(0.5F * _width * sin);
            //中心右侧的X轴端点
            _horizontalRight.X = _center.X + (int)(0.5F * _width * cos);
            _horizontalRight.Y = _center.Y - (int)(0.5F * _width * sin);
            //中心上侧的Y轴端点
            _verticalUp.X = _center.X - (int)(0.5F * _height * sin);
            _verticalUp.Y = _center.Y - (int)(0.5F * _height * cos);
            //中心下侧的Y轴端点
            _verticalDown.X = _center.X + (int)(0.5F * _height * sin);
            _verticalDown.Y = _center.Y + (int)(0.5F * _height * cos);
            //旋转矩形左上角的角点
            _cornerLeftUp.X = _center.X - (int)(0.5F * _width * cos + 0.5F * _height * sin);
            // Each corner combines the half-width and half-height offsets along both rotated axes.
            // With center (100,100), width 40, height 20 and angle 0, left-up is (80,90), right-up
            // (120,90), left-down (80,110) and right-down (120,110).
            _cornerLeftUp.Y = _center.Y - (int)(0.5F * _height * cos - 0.5F * _width * sin);
            //旋转矩形右上角的角点
            _cornerRightUp.X = _center.X + (int)(0.5F * _width * cos - 0.5F * _height * sin);
            _cornerRightUp.Y = _center.Y - (int)(0.5F * _height * cos + 0.5F * _width * sin);
            //旋转矩形左下角的角点
            _cornerLeftDown.X = _center.X - (int)(0.5F * _width * cos - 0.5F * _height * sin);
            _cornerLeftDown.Y = _center.Y + (int)(0.5F * _width * sin + 0.5F * _height * cos);
            //旋转矩形右下角的角点
            _cornerRightDown.X = _center.X + (int)(0.5F * _width * cos + 0.5F * _height * sin);
            _cornerRightDown.Y = _center.Y + (int)(0.5F * _height * cos - 0.5F * _width * sin);

            //获取轮廓点集
            var upSide = ContourHelper.PointsOnTheLine(_cornerLeftUp, _cornerRightUp, EnumLineType.EightNeighborhood);
            // The sides run left-up to right-up, right-up to right-down, right-down to left-down
            // and left-down back to left-up, so the contour goes around the rectangle in one
            // direction.
            var rightSide = ContourHelper.PointsOnTheLine(_cornerRightUp, _cornerRightDown, EnumLineType.EightNeighborhood);
            var downSide = ContourHelper.PointsOnTheLine(_cornerRightDown, _cornerLeftDown, EnumLineType.EightNeighborhood);
            var leftSide = ContourHelper.PointsOnTheLine(_cornerLeftDown, _cornerLeftUp, EnumLineType.EightNeighborhood);

            // The array is four shorter than all sides together because index 0 of each of the
            // four sides is left out by the loops below.
            Point2D[] points = new Point2D[upSide.Length + rightSide.Length + downSide.Length + leftSide.Length - 4];

            var pointCount = 0;
            // Each loop starts at 1, matching the four entries subtracted in the array size, and
            // pointCount carries on from one side to the next.
            for (int i = 1; i < upSide.Length; i++)
            {
                points[pointCount] = upSide[i];
                pointCount++;
            }
            for (int i = 1; i < rightSide.Length; i++)
            {
                points[pointCount] = rightSide[i];
                pointCount++;
            }
            for (int i = 1; i < downSide.Length; i++)
            {
                points[pointCount] = downSide[i];
                pointCount++;
            }
            for (int i = 1; i < leftSide.Length; i++)
            {
                points[pointCount] = leftSide[i];
                pointCount++;
            }

            _contour = new ContourPoints(points);

            // A rectangle is its own bounding box; this stores a reference to the same instance,
            // so later changes are visible through it.
            _boundingBox = this;

            //获取控制点
            _controlPoints = new GeometryControlPoint[10];
            // Index layout: 0 is the center, 1 to 4 are the X-right, Y-up, X-left and Y-down
            // endpoints, whose directions are the angle plus 0, 90, 180 and 270 degrees. Indices 5
            // to 8 are the corners, and 9 is the rotate handle; DragControlPoint relies on these
            // directions.
            _controlPoints[0] = new GeometryControlPoint(EnumGeometryControlPointType.PositionControl, _center, 0F); //中心坐标控制点
            _controlPoints[1] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _horizontalRight, _angle); //X轴方向控制点
            _controlPoints[2] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _verticalUp, _angle + 90F); //Y轴方向控制点
            _controlPoints[3] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _horizontalLeft, _angle + 180F); //X轴方向控制点
            _controlPoints[4] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _verticalDown, _angle + 270F); //Y轴方向控制点

            // This is the angle between the diagonal and the local X axis; for width 40 and height
            // 20 it is about 26.57 degrees. The corner handles use it so their directions point
            // outward along the diagonals.
            float innerAngle = (float)MathHelper.FastAtan2(_height, _width); //旋转矩形对角线与X轴的夹角
            _controlPoints[5] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _cornerRightUp, _angle + innerAngle);//旋转矩形右上角的角点，起点与X轴正方向的夹角
            _controlPoints[6] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _cornerLeftUp, _angle + 180F - innerAngle);//旋转矩形左上角的角点
            _controlPoints[7] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _cornerLeftDown, _angle + innerAngle + 180F);//旋转矩形左下角的角点
            _controlPoints[8] = new GeometryControlPoint(EnumGeometryControlPointType.SizeControl, _cornerRightDown, _angle - innerAngle);//旋转矩形右下角的角点

            // The rotate handle sits halfway between the center and the right X endpoint.
            Point2D rotateControl = Point2D.MidPoint(_center, _horizontalRight);
            _controlPoints[9] = new GeometryControlPoint(EnumGeometryControlPointType.RotateControl, rotateControl, _angle + 90F); //旋转点
        }


        #endregion

        #region 公共操作
        /// <summary>
        /// A shared zero-sized rectangle at the origin, built by the parameterless constructor.
        /// </summary>
        public static readonly RotatedRect Empty = new RotatedRect();
        public bool Equals(RotatedRect other)
        {
            return Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is RotatedRect))
            {
                return false;
            }

            RotatedRect other = (RotatedRect)obj;
            return Equals(this, other);
        }

        public static bool Equals(RotatedRect one, RotatedRect other)
        {
            // Null only equals null. Center, Width and Height must match exactly, and only Angle
            // uses AlmostEqual.
            if (one is null || other is null)
                return ReferenceEquals(one, other);
            if (one.Center != other.Center)
                return false;
            if (one.Width != other.Width)
                return false;
            if (one.Height != other.Height)
                return false;
            return MathHelper.AlmostEqual(one.Angle, other.Angle);
        }

        public static bool operator ==(RotatedRect left, RotatedRect right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(RotatedRect left, RotatedRect right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            // The hash key uses the center and the width and height rounded to three decimals; the
            // angle does not enter the key.
            return $"{_center.X}-{_center.Y}-{_width:F3}-{_height:F3}".GetHashCode();
        }

        public override string ToString()
        {
            return SerializeDeserializeHelper.SerializeToJsonString(this);
        }

        public static RotatedRect FromString(string str)
        {
            return SerializeDeserializeHelper.DeserializeJsonResult<RotatedRect>(str);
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
                writer.WriteFloat(_width);
                writer.WriteFloat(_height);
                writer.WriteFloat(_angle);

                return ms.ToArray();
            }
        }

        public static RotatedRect FromBytes(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                ms.Position = 0;

                var reader = new AIStreamReader(ms);

                var centerX = reader.ReadInt();
                var centerY = reader.ReadInt();
                var width = reader.ReadFloat();
                var height = reader.ReadFloat();
                var angle = reader.ReadFloat();

                // Decodes through the constructor, so all corners, the contour and the control
                // points are rebuilt.
                return new RotatedRect(new Point2D(centerX, centerY), width, height, angle);
            }
        }

        public override bool InShape(Point2D point, float distanceTolerance = 0)
        {
            base.InShape(point, distanceTolerance);
            // A negative tolerance is treated as 0.
            float tolerance = distanceTolerance < 0 ? 0 : distanceTolerance;
            // The point is rotated about the center by the rectangle angle. It is then tested
            // against an unrotated box of half-width and half-height around the center, each
            // widened by the tolerance.
            var pointInRotatedCoordinate = MathHelper.RotatePoint(_center, _angle, point);
            if (Math.Abs(pointInRotatedCoordinate.X - _center.X) <= 0.5 * _width + tolerance
                && Math.Abs(pointInRotatedCoordinate.Y - _center.Y) <= 0.5 * _height + tolerance)
            {
                return true;
            }
            else { return false; }

        }

        public override void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint)
        {
            int dragX = dragEndPoint.X - dragStartPoint.X;
            int dragY = dragEndPoint.Y - dragStartPoint.Y;

            // Moves by the integer drag offset through the Center setter, so everything derived is
            // rebuilt.
            Center = new Point2D(_center.X + dragX, _center.Y + dragY);
        }

        /// <summary>
        /// 拖动控制点：位置控制点平移，尺寸控制点沿其方向改变宽高(对边不动)，旋转控制点绕中心旋转
        /// </summary>
        /// <param name="controlPointIndex">控制点序号</param>
        /// <param name="dragStartPoint">拖动起点</param>
        /// <param name="dragEndPoint">拖动终点</param>
        public override void DragControlPoint(int controlPointIndex, Point2D dragStartPoint, Point2D dragEndPoint)
        {
            // Valid indices run from 0 to one less than the number of control points, which is 10
            // after OnValueChange.
            if (controlPointIndex < 0 || controlPointIndex >= _controlPoints.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(controlPointIndex), "controlPointIndex should be the index of a control point.");
            }

            GeometryControlPoint controlPoint = _controlPoints[controlPointIndex];
            switch (controlPoint.Type)
            {
                case EnumGeometryControlPointType.PositionControl:
                    // The center handle moves the whole rectangle by the same offset as
                    // DragWholeGeometry.
                    DragWholeGeometry(dragStartPoint, dragEndPoint);
                    break;

                case EnumGeometryControlPointType.SizeControl:
                    //旋转矩形自身坐标系：X轴沿旋转角度，Y轴向上(屏幕坐标Y轴向下)
                    double angleInRadian = MathHelper.DegreeToRadian(_angle);
                    double cos = Math.Cos(angleInRadian);
                    double sin = Math.Sin(angleInRadian);
                    //控制点方向在自身坐标系中的正负决定移动哪条边，0表示该方向不变
                    double directionInRadian = MathHelper.DegreeToRadian(controlPoint.Direction - _angle);
                    double directionX = Math.Cos(directionInRadian);
                    double directionY = Math.Sin(directionInRadian);
                    int signX = Math.Abs(directionX) < MathHelper.DoublePrecision ? 0 : Math.Sign(directionX);
                    int signY = Math.Abs(directionY) < MathHelper.DoublePrecision ? 0 : Math.Sign(directionY);
                    //拖动量在自身坐标系中的分量
                    int dragX = dragEndPoint.X - dragStartPoint.X;
                    int dragY = dragEndPoint.Y - dragStartPoint.Y;
                    // This projects the screen drag onto the local axes, with Y negated because
                    // the local Y axis points up. At angle 0, a drag of (10,0) gives dragAlongX
                    // 10, and a drag of (0,-10) gives dragAlongY 10.
                    double dragAlongX = dragX * cos - dragY * sin;
                    double dragAlongY = -dragX * sin - dragY * cos;
                    // Width grows by the drag along the handle's side and is clamped at 0, so
                    // dragging past the opposite edge collapses the rectangle instead of flipping
                    // it.
                    float width = Math.Max(0F, _width + (float)(signX * dragAlongX));
                    float height = Math.Max(0F, _height + (float)(signY * dragAlongY));
                    //对边不动，中心沿控制点方向移动宽高变化量的一半
                    double shiftX = 0.5 * signX * (width - _width);
                    double shiftY = 0.5 * signY * (height - _height);
                    // The local shift is rotated back into screen axes, with the Y term subtracted
                    // for the Y-down screen, then rounded.
                    _center = new Point2D(_center.X + (int)Math.Round(shiftX * cos - shiftY * sin),
                        _center.Y - (int)Math.Round(shiftX * sin + shiftY * cos));
                    // Fields are set directly, and then OnValueChange runs once, so center, width
                    // and height change together before corners and handles are rebuilt.
                    _width = width;
                    _height = height;
                    OnValueChange();
                    break;

                case EnumGeometryControlPointType.RotateControl:
                    //拖动起点和终点相对中心的角度差即旋转角度
                    double startAngle = MathHelper.FastAtan2(_center.Y - dragStartPoint.Y, dragStartPoint.X - _center.X);
                    double endAngle = MathHelper.FastAtan2(_center.Y - dragEndPoint.Y, dragEndPoint.X - _center.X);
                    double rotateAngle = endAngle - startAngle;
                    // The difference is wrapped into the range -180 to 180; a move from 170 to
                    // -170 gives -340, which becomes +20, the short way round.
                    if (rotateAngle > 180)
                    {
                        rotateAngle -= 360;
                    }
                    else if (rotateAngle <= -180)
                    {
                        rotateAngle += 360;
                    }

                    // Goes through the Angle setter, so a rotation within AlmostEqual tolerance
                    // leaves the rectangle unchanged.
                    Angle = _angle + (float)rotateAngle;
                    break;
            }
        }

        public override IGeometry Clone()
        {
            // A new rectangle with its own corners, contour and control points, built from the
            // current values.
            return new RotatedRect(_center, _width, _height, _angle);
        }
        #endregion
    }
}
