/*
 * A detected object with a label, score, bounding box, contour, description and measurements, all
 * marked as data members for data-contract serialization. Clone makes a deep copy by cloning each
 * part that is not null; the score is a value type and is copied directly.
 */
using AI.Common.Interface;

namespace AI.Common.Implements
{
    [System.Runtime.Serialization.DataContract]
    [System.Runtime.Serialization.KnownType(typeof(ModuleRecognizedObject))]
    public class ModuleRecognizedObject : IDetectedObject
    {
        #region Field
        private ILabel _label;
        private float _score;
        private IGeometry _boundBox;
        private IContour _contour;
        private IDescription _description;
        private IMeasurement[] _measurements;
        #endregion

        #region Properties
        [System.Runtime.Serialization.DataMember]
        public ILabel Label { get => _label; set => _label = value; }
        [System.Runtime.Serialization.DataMember]
        public float Score { get => _score; set => _score = value; }
        [System.Runtime.Serialization.DataMember]
        public IContour Contour { get => _contour; set => _contour = value; }
        [System.Runtime.Serialization.DataMember]
        public IDescription Description { get => _description; set => _description = value; }
        [System.Runtime.Serialization.DataMember]
        public IMeasurement[] Measurements { get => _measurements; set => _measurements = value; }
        [System.Runtime.Serialization.DataMember]
        public IGeometry BoundingBox { get => _boundBox; set => _boundBox = value; }

        #endregion

        #region Method
        /// <summary>
        /// Leaves every part null and the score 0; the parts can be filled in afterwards through
        /// the property setters.
        /// </summary>
        public ModuleRecognizedObject()
        {
            
        }

        public ModuleRecognizedObject(ILabel label, float score, IGeometry boundBox, IContour contour, IDescription description, IMeasurement[] measurements)
        {
            _label = label;
            _score = score;
            _boundBox = boundBox;
            _contour = contour;
            _description = description;
            _measurements = measurements;
        }

        /// <summary>
        /// A null measurements array becomes an empty array in the copy, while the other null parts
        /// stay null. Every measurement entry must be non-null, since Clone is called on each one.
        /// </summary>
        public IDetectedObject Clone()
        {
            ILabel labelCopy = null;
            IGeometry boundBoxCopy = null;
            IContour contourCopy = null;
            IDescription descriptionCopy = null;
            IMeasurement[] measurementsCopy = new IMeasurement[0];
            
            if (_label != null)
            {
                labelCopy = _label.Clone();
            }
            if (_boundBox != null)
            {
                boundBoxCopy = _boundBox.Clone();
            }
            if (_contour != null)
            {
                contourCopy = _contour.Clone();
            }
            if (_description != null)
            {
                descriptionCopy = _description.Clone();
            }
            if (_measurements != null)
            {
                measurementsCopy = new IMeasurement[_measurements.Length];
                for (int i = 0; i < _measurements.Length; i++) 
                {
                    // Each measurement clones itself. LongAxisLeftVentricleVolumeMeasurement, for
                    // example, rebuilds its geometry and recomputes its volume in the copy.
                    measurementsCopy[i] = _measurements[i].Clone();
                }
            }

            return new ModuleRecognizedObject(labelCopy, this._score, boundBoxCopy, contourCopy, descriptionCopy, measurementsCopy);
        }
        #endregion
    }
}
