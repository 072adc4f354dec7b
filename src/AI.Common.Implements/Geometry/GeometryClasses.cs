/*
 * Models a shape that can be edited by dragging. GeometryBase keeps its contour points, rotated
 * bounding box and control points, and offers hit tests that decide whether a point is inside the
 * shape, near its outline or near its control points. Subclasses must implement whole-shape
 * dragging; control-point dragging throws NotSupportedException unless overridden.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Plain holder of a control point's type, position and direction; OnControlPoint reads its
    /// Type to pick a tolerance.
    /// </summary>
    public class GeometryControlPoint
    {
        private EnumGeometryControlPointType _type;
        private Point2D _position;
        private float _direction;

        #region form

        public EnumGeometryControlPointType Type
        {
            get => _type;
            set => _type = value;
        }

        public Point2D Position
        {
            get => _position;
            set => _position = value;
        }

        public float Direction
        {
            get => _direction;
            set => _direction = value;
        }

        #endregion

        public GeometryControlPoint(EnumGeometryControlPointType type, Point2D position, float direction)
        {
            _type = type;
            _position = position;
            _direction = direction;
        }
    }

    [DataContract]
    [KnownType(typeof(GeometryBase))]
    public abstract class GeometryBase : IEditableGeometry
    {
        protected ContourPoints _contour = new ContourPoints();
        protected RotatedRect _boundingBox = RotatedRect.Empty;
        protected GeometryControlPoint[] _controlPoints = Array.Empty<GeometryControlPoint>();

        public abstract void DragWholeGeometry(Point2D dragStartPoint, Point2D dragEndPoint);

        /// <summary>
        /// This default serves geometries whose control points cannot be moved; callers get a
        /// NotSupportedException that names the concrete type.
        /// </summary>
        public virtual void DragControlPoint(int controlPointIndex, Point2D dragStartPoint, Point2D dragEndPoint)
        {
            throw new NotSupportedException($"Dragging a control point of a {GetType().Name} is not supported.");
        }

        public abstract IGeometry Clone();

        public ContourPoints Contour
        {
            get => _contour;
        }

        public RotatedRect BoundingBox
        {
            get => _boundingBox;
        }

        public GeometryControlPoint[] ControlPoints
        {
            get => _controlPoints;
        }

        /// <summary>
        /// The base version only rejects a negative tolerance and then reports every point as
        /// inside; it does no geometric test.
        /// </summary>
        public virtual bool InShape(Point2D point, float distanceTolerance = 0)
        {
            if (distanceTolerance < 0)
            {
                throw new ArgumentOutOfRangeException("distanceTolerance", "distanceTolerance should be no less than 0.");
            }

            return true;
        }

        public virtual bool OnContour(Point2D point, float distanceTolerance = 5)
        {
            if (distanceTolerance < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(distanceTolerance), "distanceTolerance should be no less than 0.");
            }

            if (_contour == null)
            {
                return false;
            }

            Point2D[] points = _contour.Points;

            if (points == null || points.Length == 0)
            {
                return false;
            }

            // Only contour vertices are tested, not the segments between them. The distance must
            // be strictly below the tolerance, so a tolerance of 0 never matches. Example: vertex
            // (10,10) and point (13,14) are 5 apart, which misses at the default 5.
            for (int i = 0, length = points.Length; i < length; i++)
            {
                if (Point2D.Distance(points[i], point) < distanceTolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get manipulated control point index.
        /// </summary>
        /// <param name="point">mouse position</param>
        /// <param name="distanceTolerances">include type and its tolerance to select; null selects every type within 5, as OnContour does</param>
        /// <returns>control point index.</returns>
        public virtual int[] OnControlPoint(Point2D point, Dictionary<EnumGeometryControlPointType, float> distanceTolerances = null)
        {
            if (_controlPoints == null || _controlPoints.Length == 0)
            {
                return Array.Empty<int>();
            }

            // Builds a tolerance for every enum value. With no dictionary, all types get 5. With
            // one, listed types use their value (a negative value throws) and unlisted types get
            // 0, which excludes them because the test below is strict.
            Dictionary<EnumGeometryControlPointType, float> tolerances = new Dictionary<EnumGeometryControlPointType, float>();
            foreach (EnumGeometryControlPointType type in Enum.GetValues(typeof(EnumGeometryControlPointType)))
            {
                if (distanceTolerances != null && distanceTolerances.ContainsKey(type))
                {
                    if (distanceTolerances[type] < 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(distanceTolerances), "distanceTolerance should be no less than 0.");
                    }

                    tolerances.Add(type, distanceTolerances[type]);
                }
                else
                {
                    tolerances.Add(type, distanceTolerances == null ? 5.0f : 0.0f);
                }
            }

            List<int> indexes = new List<int>();

            // Every control point within its type's tolerance is returned in ascending index
            // order, so overlapping points can give several indexes, and no match gives an empty
            // array.
            for (int i = 0, length = _controlPoints.Length; i < length; i++)
            {
                GeometryControlPoint controlPoint = _controlPoints[i];
                float currentTolerance = Point2D.Distance(point, controlPoint.Position);
                float targetTolerance = tolerances[controlPoint.Type];
                if (currentTolerance < targetTolerance)
                {
                    indexes.Add(i);
                }
            }

            return indexes.ToArray();
        }
    }
}
