using System;
using System.Collections.Generic;

namespace AI.Common.Interface
{
    /// <summary>
    /// Builds and measures pixel contours.
    /// Angles are in degrees and counter-clockwise on screen (the y axis points down), 0 pointing to +x.
    /// </summary>
    public static class ContourHelper
    {
        /// <summary>
        /// Largest distance between two consecutive samples of a curve, in pixels, so that the rounded samples stay 8-connected.
        /// </summary>
        private const double CurveSampleStep = 0.9;

        /// <summary>
        /// Pixels of the line from start to end (Bresenham), both ends included, start first and end last.
        /// </summary>
        /// <param name="start">start point</param>
        /// <param name="end">end point</param>
        /// <param name="type">how the pixels are connected</param>
        /// <returns>points of the line</returns>
        public static Point2D[] PointsOnTheLine(Point2D start, Point2D end, EnumLineType type)
        {
            if (type != EnumLineType.EightNeighborhood)
            {
                throw new ArgumentOutOfRangeException(nameof(type), $"unsupported line type {type}.");
            }

            int dx = Math.Abs(end.X - start.X);
            int dy = Math.Abs(end.Y - start.Y);
            int stepX = start.X < end.X ? 1 : -1;
            int stepY = start.Y < end.Y ? 1 : -1;
            Point2D[] points = new Point2D[Math.Max(dx, dy) + 1];
            int error = dx - dy;
            int x = start.X;
            int y = start.Y;
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new Point2D(x, y);
                int doubleError = 2 * error;
                if (doubleError > -dy)
                {
                    error -= dy;
                    x += stepX;
                }

                if (doubleError < dx)
                {
                    error += dx;
                    y += stepY;
                }
            }

            return points;
        }

        /// <summary>
        /// Pixels of a circular arc, 8-connected, at least 3 points, the first at startAngle and the last at startAngle + angleSpan.
        /// A full circle (|angleSpan| >= 360) does not repeat its first point at the end.
        /// </summary>
        /// <param name="center">center of the circle</param>
        /// <param name="radius">radius</param>
        /// <param name="startAngle">start angle (degree)</param>
        /// <param name="angleSpan">span of the arc (degree), counter-clockwise when positive</param>
        /// <returns>points of the arc</returns>
        public static Point2D[] PointsOnTheArc(Point2D center, float radius, float startAngle, float angleSpan)
        {
            return PointsOnTheEllipse(center, 2 * radius, 2 * radius, 0, startAngle, angleSpan);
        }

        /// <summary>
        /// Pixels of an elliptic arc, 8-connected, at least 3 points, the first at startAngle and the last at startAngle + angleSpan.
        /// A full ellipse (|angleSpan| >= 360) does not repeat its first point at the end.
        /// </summary>
        /// <param name="center">center of the ellipse</param>
        /// <param name="axesW">full length of the axis along the ellipse's own x direction</param>
        /// <param name="axesH">full length of the axis along the ellipse's own y direction</param>
        /// <param name="angle">rotation of the ellipse (degree)</param>
        /// <param name="startAngle">start parameter angle, measured in the ellipse's own frame (degree)</param>
        /// <param name="angleSpan">span of the arc (degree), counter-clockwise when positive</param>
        /// <returns>points of the arc</returns>
        public static Point2D[] PointsOnTheEllipse(Point2D center, float axesW, float axesH, float angle,
            float startAngle, float angleSpan)
        {
            double a = Math.Abs(axesW) / 2.0;
            double b = Math.Abs(axesH) / 2.0;
            double rotation = angle * Math.PI / 180.0;
            double cosRotation = Math.Cos(rotation);
            double sinRotation = Math.Sin(rotation);
            double start = startAngle * Math.PI / 180.0;
            double span = angleSpan * Math.PI / 180.0;
            bool isClosed = Math.Abs(angleSpan) >= 360;

            int segmentCount = Math.Max(2, (int)Math.Ceiling(Math.Abs(span) * Math.Max(a, b) / CurveSampleStep));
            Point2D[] samples = new Point2D[segmentCount + 1];
            for (int i = 0; i <= segmentCount; i++)
            {
                double t = start + span * i / segmentCount;
                double localX = a * Math.Cos(t);
                double localY = b * Math.Sin(t);
                samples[i] = new Point2D(
                    (int)Math.Round(center.X + localX * cosRotation - localY * sinRotation),
                    (int)Math.Round(center.Y - (localX * sinRotation + localY * cosRotation)));
            }

            List<Point2D> points = new List<Point2D>(samples.Length);
            foreach (Point2D sample in samples)
            {
                if (points.Count == 0 || points[points.Count - 1] != sample)
                {
                    points.Add(sample);
                }
            }

            if (isClosed && points.Count > 1 && points[points.Count - 1] == points[0])
            {
                points.RemoveAt(points.Count - 1);
            }

            // a tiny arc collapses to one or two pixels: keep the raw start, middle and end samples
            if (points.Count < 3)
            {
                return new Point2D[] { samples[0], samples[segmentCount / 2], samples[segmentCount] };
            }

            return points.ToArray();
        }

        /// <summary>
        /// Distance from a point to the line segment from lineStart to lineEnd.
        /// </summary>
        /// <param name="lineStart">start of the segment</param>
        /// <param name="lineEnd">end of the segment</param>
        /// <param name="point">the point</param>
        /// <returns>the shortest distance from the point to the segment</returns>
        public static float GetPointToLineDistance(Point2D lineStart, Point2D lineEnd, Point2D point)
        {
            double dx = lineEnd.X - (double)lineStart.X;
            double dy = lineEnd.Y - (double)lineStart.Y;
            double lengthSquare = dx * dx + dy * dy;
            double t = 0;
            if (lengthSquare > 0)
            {
                t = ((point.X - (double)lineStart.X) * dx + (point.Y - (double)lineStart.Y) * dy) / lengthSquare;
                t = Math.Max(0, Math.Min(1, t));
            }

            double nearestX = lineStart.X + t * dx;
            double nearestY = lineStart.Y + t * dy;
            return (float)Math.Sqrt((point.X - nearestX) * (point.X - nearestX) + (point.Y - nearestY) * (point.Y - nearestY));
        }

        /// <summary>
        /// Whether a point lies inside a polygon or on its border (ray casting).
        /// </summary>
        /// <param name="polygon">vertexes of the polygon, in order</param>
        /// <param name="point">the point</param>
        /// <returns>true if the point is inside the polygon or on its border</returns>
        public static bool IsPointInPolygonRayMethod(Point2D[] polygon, Point2D point)
        {
            if (polygon == null || polygon.Length == 0)
            {
                return false;
            }

            bool isInside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Point2D one = polygon[i];
                Point2D other = polygon[j];

                // on the edge
                long cross = (long)(other.X - one.X) * (point.Y - one.Y) - (long)(other.Y - one.Y) * (point.X - one.X);
                if (cross == 0 &&
                    point.X >= Math.Min(one.X, other.X) && point.X <= Math.Max(one.X, other.X) &&
                    point.Y >= Math.Min(one.Y, other.Y) && point.Y <= Math.Max(one.Y, other.Y))
                {
                    return true;
                }

                if ((one.Y > point.Y) != (other.Y > point.Y))
                {
                    double crossX = one.X + (point.Y - (double)one.Y) * (other.X - one.X) / (other.Y - one.Y);
                    if (point.X < crossX)
                    {
                        isInside = !isInside;
                    }
                }
            }

            return isInside;
        }

        /// <summary>
        /// Slope and intercept of the line through two points, y = slope * x + intercept.
        /// Both are NaN for a vertical line (or two equal points).
        /// </summary>
        /// <param name="one">a point on the line</param>
        /// <param name="other">another point on the line</param>
        /// <param name="slope">slope</param>
        /// <param name="intercept">y-intercept</param>
        public static void GetSlopeAndIntercept(Point2D one, Point2D other, out double slope, out double intercept)
        {
            if (one.X == other.X)
            {
                slope = double.NaN;
                intercept = double.NaN;
                return;
            }

            slope = (other.Y - (double)one.Y) / (other.X - (double)one.X);
            intercept = one.Y - slope * one.X;
        }

        /// <summary>
        /// Makes a closed contour continuous: consecutive points (and the last and first) are joined by
        /// 8-connected lines, and repeated consecutive points are dropped.
        /// </summary>
        /// <param name="points">points of a closed contour, e.g. after scaling</param>
        /// <returns>an 8-connected closed contour</returns>
        public static Point2D[] ContourResample(Point2D[] points)
        {
            if (points == null || points.Length == 0)
            {
                return Array.Empty<Point2D>();
            }

            List<Point2D> resampled = new List<Point2D>(points.Length);
            resampled.Add(points[0]);
            for (int i = 1; i <= points.Length; i++)
            {
                Point2D current = resampled[resampled.Count - 1];
                Point2D next = points[i % points.Length];
                if (next == current)
                {
                    continue;
                }

                Point2D[] line = PointsOnTheLine(current, next, EnumLineType.EightNeighborhood);
                for (int j = 1; j < line.Length; j++)
                {
                    resampled.Add(line[j]);
                }
            }

            // the closing line ends on the first point
            if (resampled.Count > 1 && resampled[resampled.Count - 1] == resampled[0])
            {
                resampled.RemoveAt(resampled.Count - 1);
            }

            return resampled.ToArray();
        }
    }
}
