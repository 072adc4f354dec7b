/*
 * Holds one detection result: label, score, bounding geometry, contour, description and
 * measurements. The constructors fill growing subsets of these, and Clone copies the whole object
 * deeply.
 */
using System;
using System.Runtime.Serialization;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    [DataContract]
    [KnownType(typeof(DetectedObject))]
    public class DetectedObject : IDetectedObject
    {
        /// <summary>
        /// The fields are volatile, so each read sees the latest write from another thread; several
        /// fields set one after another are still not updated as one unit.
        /// </summary>
        private volatile ILabel _label = null;
        private volatile float _score = 0;
        /// <summary>
        /// When unset, the bounding box is Rect.Empty and the measurements are an empty array,
        /// while label, contour and description stay null; a constructor given null replaces these
        /// defaults.
        /// </summary>
        private volatile IGeometry _boundingBox = Rect.Empty;
        private volatile IContour _contour = null;
        private volatile IDescription _description = null;
        private volatile IMeasurement[] _measurements = System.Array.Empty<IMeasurement>();


        #region form

        [DataMember]
        public ILabel Label
        {
            get => _label;
            set => _label = value;
        }

        [DataMember]
        public float Score
        {
            get => _score;
            set => _score = value;
        }

        [DataMember]
        public IGeometry BoundingBox
        {
            get => _boundingBox;
            set => _boundingBox = value;
        }

        [DataMember]
        public IContour Contour
        {
            get => _contour;
            set => _contour = value;
        }

        [DataMember]
        public IDescription Description
        {
            get => _description;
            set => _description = value;
        }

        [DataMember]
        public IMeasurement[] Measurements
        {
            get => _measurements;
            set => _measurements = value;
        }

        #endregion

        /// <summary>
        /// Leaves every field at its initializer value.
        /// </summary>
        public DetectedObject()
        {
        }

        public DetectedObject(ILabel label, float score)
        {
            _label = label;
            _score = score;
        }

        public DetectedObject(ILabel label, float score, IGeometry boundBox)
        {
            _label = label;
            _score = score;
            _boundingBox = boundBox;
        }

        public DetectedObject(ILabel label, float score, IGeometry boundBox, IContour contour)
        {
            _label = label;
            _score = score;
            _boundingBox = boundBox;
            _contour = contour;
        }

        public DetectedObject(ILabel label, float score, IGeometry boundBox, IContour contour, IDescription description, IMeasurement[] measurements)
        {
            _label = label;
            _score = score;
            _boundingBox = boundBox;
            _contour = contour;
            _description = description;
            _measurements = measurements;
        }

        public IDetectedObject Clone()
        {
            // Each non-null member is cloned through its own Clone and a null one stays null. A
            // null measurement array becomes an empty one, and the score is copied as a value.
            ILabel label = null;
            IGeometry boundingBox = null;
            IContour contour = null;
            IDescription description = null;
            IMeasurement[] measurements = Array.Empty<IMeasurement>();

            if (_label != null)
            {
                label = _label.Clone();
            }

            if (_boundingBox != null)
            {
                boundingBox = _boundingBox.Clone();
            }

            if (_contour != null)
            {
                contour = _contour.Clone();
            }

            if (_description != null)
            {
                description = _description.Clone();
            }

            if (_measurements != null)
            {
                // The array is rebuilt element by element, so the copy shares no measurement with
                // the source.
                measurements = new IMeasurement[_measurements.Length];
                for (int i = 0; i < _measurements.Length; i++)
                {
                    measurements[i] = _measurements[i].Clone();
                }
            }

            // The full constructor is used so the copy receives every field at once.
            return new DetectedObject(label, _score, boundingBox, contour, description, measurements);
        }
    }
}
