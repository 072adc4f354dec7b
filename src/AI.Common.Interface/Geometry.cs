using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace AI.Common.Interface
{
    /// <summary>
    /// The way the pixels of a line are connected.
    /// </summary>
    public enum EnumLineType
    {
        /// <summary>
        /// Each pixel touches the next one by a side or a corner.
        /// </summary>
        EightNeighborhood
    }

    /// <summary>
    /// What dragging a geometry control point does.
    /// </summary>
    public enum EnumGeometryControlPointType
    {
        /// <summary>
        /// Moves the whole geometry.
        /// </summary>
        PositionControl,

        /// <summary>
        /// Resizes the geometry along the control point's direction.
        /// </summary>
        SizeControl,

        /// <summary>
        /// Rotates the geometry about its center.
        /// </summary>
        RotateControl
    }

    /// <summary>
    /// A pixel position. Blittable (two ints), so arrays of it can be pinned and passed to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point2D : IEquatable<Point2D>
    {
        /// <summary>
        /// X coordinate (column).
        /// </summary>
        public int X;

        /// <summary>
        /// Y coordinate (row, growing downwards).
        /// </summary>
        public int Y;

        /// <summary>
        /// Constructor of <see cref="Point2D"/>.
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        public Point2D(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        public static float Distance(Point2D one, Point2D other)
        {
            double dx = one.X - (double)other.X;
            double dy = one.Y - (double)other.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Middle point of two points (coordinates rounded towards zero).
        /// </summary>
        public static Point2D MidPoint(Point2D one, Point2D other)
        {
            return new Point2D((int)((one.X + (long)other.X) / 2), (int)((one.Y + (long)other.Y) / 2));
        }

        public bool Equals(Point2D other)
        {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals(object obj)
        {
            return obj is Point2D other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y);
        }

        public static bool operator ==(Point2D left, Point2D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Point2D left, Point2D right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// A point with float coordinates.
    /// </summary>
    public struct Point2DF
    {
        /// <summary>
        /// X coordinate.
        /// </summary>
        public float X;

        /// <summary>
        /// Y coordinate.
        /// </summary>
        public float Y;

        /// <summary>
        /// Constructor of <see cref="Point2DF"/>.
        /// </summary>
        public Point2DF(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A 3D point (or vector) with float coordinates.
    /// </summary>
    public struct Point3DF
    {
        /// <summary>
        /// X coordinate.
        /// </summary>
        public float X;

        /// <summary>
        /// Y coordinate.
        /// </summary>
        public float Y;

        /// <summary>
        /// Z coordinate.
        /// </summary>
        public float Z;

        /// <summary>
        /// Constructor of <see cref="Point3DF"/>.
        /// </summary>
        public Point3DF(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Axis-aligned rectangle, Right = Left + Width and Bottom = Top + Height. Immutable.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Rect))]
    public class Rect : IGeometry
    {
        [DataMember(Name = "Left")]
        private int _left;

        [DataMember(Name = "Top")]
        private int _top;

        [DataMember(Name = "Width")]
        private int _width;

        [DataMember(Name = "Height")]
        private int _height;

        private ContourPoints _contour;

        /// <summary>
        /// The empty rectangle (0, 0, 0, 0).
        /// </summary>
        public static readonly Rect Empty = new Rect();

        #region form

        public int Left => _left;

        public int Top => _top;

        public int Width => _width;

        public int Height => _height;

        public int Right => _left + _width;

        public int Bottom => _top + _height;

        /// <summary>
        /// Width * Height.
        /// </summary>
        public int Area => _width * _height;

        /// <summary>
        /// The border of the rectangle, an 8-connected closed contour whose bounding box is this rectangle.
        /// </summary>
        public ContourPoints Contour
        {
            get
            {
                if (_contour == null)
                {
                    _contour = new ContourPoints(GetBorderPoints());
                }

                return _contour;
            }
        }

        #endregion

        /// <summary>
        /// Constructor of an empty <see cref="Rect"/>.
        /// </summary>
        public Rect()
        {
        }

        /// <summary>
        /// Constructor of <see cref="Rect"/>.
        /// </summary>
        /// <param name="left">left</param>
        /// <param name="top">top</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        public Rect(int left, int top, int width, int height)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Whether the rectangle has no area.
        /// </summary>
        public bool IsEmpty()
        {
            return _width <= 0 || _height <= 0;
        }

        /// <summary>
        /// Intersection over union of two rectangles, 0 when they do not overlap.
        /// </summary>
        public static float CalcIOU(Rect one, Rect other)
        {
            if (one == null || other == null || one.IsEmpty() || other.IsEmpty())
            {
                return 0f;
            }

            long interWidth = Math.Min(one.Right, other.Right) - (long)Math.Max(one.Left, other.Left);
            long interHeight = Math.Min(one.Bottom, other.Bottom) - (long)Math.Max(one.Top, other.Top);
            if (interWidth <= 0 || interHeight <= 0)
            {
                return 0f;
            }

            double intersection = (double)interWidth * interHeight;
            double union = (double)one.Width * one.Height + (double)other.Width * other.Height - intersection;
            return (float)(intersection / union);
        }

        public IGeometry Clone()
        {
            return new Rect(_left, _top, _width, _height);
        }

        private Point2D[] GetBorderPoints()
        {
            Point2D leftTop = new Point2D(Left, Top);
            Point2D rightBottom = new Point2D(Right, Bottom);
            if (_width == 0 || _height == 0)
            {
                return ContourHelper.PointsOnTheLine(leftTop, rightBottom, EnumLineType.EightNeighborhood);
            }

            Point2D rightTop = new Point2D(Right, Top);
            Point2D leftBottom = new Point2D(Left, Bottom);
            return ContourHelper.ContourResample(new Point2D[] { leftTop, rightTop, rightBottom, leftBottom });
        }
    }

    /// <summary>
    /// The points of one contour.
    /// </summary>
    [DataContract]
    [KnownType(typeof(ContourPoints))]
    public class ContourPoints
    {
        [DataMember(Name = "Points")]
        private Point2D[] _points;

        /// <summary>
        /// The points. This is the contour's own array (not a copy): writing an element changes the contour.
        /// </summary>
        public Point2D[] Points
        {
            get
            {
                if (_points == null)
                {
                    _points = Array.Empty<Point2D>();
                }

                return _points;
            }
        }

        /// <summary>
        /// Constructor of an empty <see cref="ContourPoints"/>.
        /// </summary>
        public ContourPoints()
        {
            _points = Array.Empty<Point2D>();
        }

        /// <summary>
        /// Constructor of <see cref="ContourPoints"/>. The array is kept, not copied.
        /// </summary>
        /// <param name="points">contour points</param>
        public ContourPoints(Point2D[] points)
        {
            _points = points ?? Array.Empty<Point2D>();
        }

        /// <summary>
        /// The smallest rectangle holding all points (Right = max X, Bottom = max Y); Rect.Empty when there are no points.
        /// </summary>
        public Rect BoundingBox()
        {
            Point2D[] points = Points;
            if (points.Length == 0)
            {
                return Rect.Empty;
            }

            int left = points[0].X;
            int top = points[0].Y;
            int right = left;
            int bottom = top;
            for (int i = 1; i < points.Length; i++)
            {
                left = Math.Min(left, points[i].X);
                top = Math.Min(top, points[i].Y);
                right = Math.Max(right, points[i].X);
                bottom = Math.Max(bottom, points[i].Y);
            }

            return new Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Deep copy.
        /// </summary>
        public ContourPoints Clone()
        {
            return new ContourPoints((Point2D[])Points.Clone());
        }
    }

    /// <summary>
    /// Links of a contour to the other contours of the same shape, by index; -1 means none.
    /// </summary>
    public struct Hierarchy
    {
        /// <summary>
        /// Next contour at the same level.
        /// </summary>
        public int Next;

        /// <summary>
        /// Previous contour at the same level.
        /// </summary>
        public int Previous;

        /// <summary>
        /// First child contour.
        /// </summary>
        public int Child;

        /// <summary>
        /// Father contour.
        /// </summary>
        public int Father;

        /// <summary>
        /// Constructor of <see cref="Hierarchy"/>.
        /// </summary>
        public Hierarchy(int next, int previous, int child, int father)
        {
            Next = next;
            Previous = previous;
            Child = child;
            Father = father;
        }
    }
}
