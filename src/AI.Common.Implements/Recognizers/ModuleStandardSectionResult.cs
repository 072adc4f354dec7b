/*
 * A result that keeps only a label, a score and measurements. Contour, Description and BoundingBox
 * always return null and their setters discard the value. They carry no DataMember attribute, so
 * data-contract serialization writes only the three stored parts.
 */
using AI.Common.Interface;

namespace AI.Common.Implements
{
    [System.Runtime.Serialization.DataContract]
    [System.Runtime.Serialization.KnownType(typeof(ModuleStandardSectionResult))]
    public class ModuleStandardSectionResult : IDetectedObject
    {
        #region Field
        private ILabel _label;
        private float _score;
        private IMeasurement[] _measurements;
        #endregion

        #region Properties
        [System.Runtime.Serialization.DataMember]
        public ILabel Label { get => _label; set => _label = value; }
        
        [System.Runtime.Serialization.DataMember]
        public float Score { get => _score; set => _score = value; }

        [System.Runtime.Serialization.DataMember]
        public IMeasurement[] Measurements { get => _measurements; set => _measurements = value; }

        /// <summary>
        /// These satisfy IDetectedObject without storing anything, so a value that is set reads
        /// back as null.
        /// </summary>
        public IContour Contour { get => null; set { return; } }
        public IDescription Description { get => null; set { return; } }
        public IGeometry BoundingBox { get => null; set { return; } }

        #endregion

        #region Method
        public ModuleStandardSectionResult(ILabel label, float score, IMeasurement[] measurements)
        {
            _label = label;
            _score = score;
            _measurements = measurements;
        }

        /// <summary>
        /// Clones the label and each measurement; a null measurements array becomes an empty one in
        /// the copy.
        /// </summary>
        public IDetectedObject Clone()
        {
            ILabel labelCopy = null;
            IMeasurement[] measurementsCopy = new IMeasurement[0];
            if (_label != null)
            {
                labelCopy = _label.Clone();
            }
            if (_measurements != null)
            {
                measurementsCopy = new IMeasurement[_measurements.Length];
                for (int i = 0; i < _measurements.Length; i++)
                {
                    measurementsCopy[i] = _measurements[i].Clone();
                }
            }

            return new ModuleStandardSectionResult(labelCopy, this._score, measurementsCopy);
        }
        #endregion
    }
}
