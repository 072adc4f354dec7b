using System;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    public class MathHelper
    {
        public const double DoublePrecision = 1e-6;
        public const float FloatPrecision = 1e-6f;

        public static double AngleBetweenTwoLine(Point2D pointOrigin, Point2D pointAnyDir, Point2D pointXDir)
        {
            // Both angles come back in [0, 360), so their difference lies in (-360, 360). Adding
            // 360 to a negative difference maps it into [0, 360). Example: X direction at 350 and
            // the other direction at 10 gives -340 + 360 = 20.
            var thetaX = FastAtan2(pointXDir.Y - pointOrigin.Y,
                pointXDir.X - pointOrigin.X);

            var angle = FastAtan2(pointAnyDir.Y - pointOrigin.Y,
                pointAnyDir.X - pointOrigin.X) - thetaX;
            if (angle < 0)
            {
                angle += 360;
            }

            return angle;
        }

        /// <summary>
        /// return angle in degree
        /// </summary>
        public static double FastAtan2(double y, double x)
        {
            // Math.Atan2 returns (-PI, PI]. After conversion, negative results are shifted up, so
            // the result is always in [0, 360). Example: -90 becomes 270. (0, 0) gives 0.
            var angle = RadianToDegree(Math.Atan2(y, x));

            if (angle < 0)
            {
                angle += 360;
            }


            return angle;

        }

        /// <summary>
        /// Convert degee to radian
        /// </summary>
        public static double DegreeToRadian(double degree)
        {
            return degree * Math.PI / 180;
        }

        /// <summary>
        /// Convert radian to degree
        /// </summary>
        public static double RadianToDegree(double radian)
        {
            return radian * 180 / Math.PI;
        }

        /// <summary>
        /// 绕center 顺时针旋转angle角度，重新计算point点的位置
        /// </summary>
        /// <param name="center"> 圆心 </param>
        /// <param name="angle"> 角度 </param>
        /// <param name="point"> 点 </param>
        /// <returns></returns>
        public static Point2D RotatePoint(Point2D center, double angle, Point2D point)
        {
            /*
                longitudinal Rotation formula:
                     y = cosθ * (y0 - Y ) + sinθ * (x0 - X) + Y
                     x = cosθ * (x0 - X ) + sinθ * (Y - y0) + X
                     point(X,Y) is select point；
                     point0（x0,y0） is rotate of point；
                     θ is counterclockwise angle an angle of rotation(toward the top of a circle is negative, 
                     toward the bottom is positive)
            */

            double theta = DegreeToRadian(angle);   //degree to radian

            var cosTheta = Math.Cos(theta);
            var sinTheta = Math.Sin(theta);
            var x = point.X - center.X;
            var y = point.Y - center.Y;
            // A positive angle turns the +X axis toward +Y.
            var xRotate = x * cosTheta - y * sinTheta;
            var yRotate = x * sinTheta + y * cosTheta;

            // The int cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2. Repeated
            // rotations therefore drift.
            return new Point2D((int)(xRotate + center.X), (int)(yRotate + center.Y));

        }

        /// <summary>
        /// Check whether two double values are the same
        /// </summary>
        /// <param name="one"></param>
        /// <param name="other"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static bool AlmostEqual(double one, double other, double precision = DoublePrecision)
        {
            // The comparison is strict, so a difference exactly equal to precision is not treated
            // as equal.
            return Math.Abs(one - other) < precision;
        }

        /// <summary>
        /// Check whether two float values are the same
        /// </summary>
        /// <param name="one"></param>
        /// <param name="other"></param>
        /// <param name="precision"></param>
        /// <returns></returns>
        public static bool AlmostEqual(float one, double other, float precision = FloatPrecision)
        {
            // The float is widened to double before subtracting.
            return Math.Abs(one - other) < precision;
        }

        /// <summary>
        /// Check whether three points are collinear in 3D
        /// </summary>
        /// <returns></returns>
        public static bool IsCollinear(Point3DF p1, Point3DF p2, Point3DF p3)
        {
            // Calculate vector AB -> p1 and p2, vector CB -> p3 and p2
            var v1 = new Point3DF(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z);
            var v2 = new Point3DF(p2.X - p3.X, p2.Y - p3.Y, p2.Z - p3.Z);

            // Calculate the cross product of AB and CB
            float crossX = v1.X * v2.Y - v1.Y * v2.X;
            // Only whether each component is zero matters, so component order and sign do not
            // change the result. The tolerance is absolute, so long vectors need a proportionally
            // tighter alignment. Coincident points give a zero vector and count as collinear.
            float crossY = v1.X * v2.Z - v1.Z * v2.X;
            float crossZ = v1.Y * v2.Z - v1.Z * v2.Y;

            // Determine whether the cross product is zero
            return Math.Abs(crossX) < MathHelper.FloatPrecision && Math.Abs(crossY) < MathHelper.FloatPrecision &&
                   Math.Abs(crossZ) < FloatPrecision;

        }
    }
}
