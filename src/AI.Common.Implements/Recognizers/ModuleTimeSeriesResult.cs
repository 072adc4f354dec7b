/*
 * A result holding only a label and a score, which are its only data members. Measurements,
 * Contour, Description and BoundingBox always read as null and ignore assignments.
 */
using AI.Common.Interface;

namespace AI.Common.Implements
{
    [System.Runtime.Serialization.DataContract]
    [System.Runtime.Serialization.KnownType(typeof(ModuleTimeSeriesResult))]
    public class ModuleTimeSeriesResult : IDetectedObject
    {
        #region Field
        private ILabel _label;
        private float _score;
        #endregion

        #region Properties
        [System.Runtime.Serialization.DataMember]
        public ILabel Label { get => _label; set => _label = value; }
        [System.Runtime.Serialization.DataMember]
        public float Score { get => _score; set => _score = value; }

        public IMeasurement[] Measurements { get => null; set { return; } }
        public IContour Contour { get => null; set { return; } }
        public IDescription Description { get => null; set { return; } }
        public IGeometry BoundingBox { get => null; set { return; } }

        #endregion

        #region Method
        public ModuleTimeSeriesResult(ILabel label, float score)
        {
            _label = label;
            _score = score;
        }


        /// <summary>
        /// When a label exists, the copy gets its own cloned label instead of sharing the
        /// original's; a null label stays null.
        /// </summary>
        public IDetectedObject Clone()
        {
            ILabel labelCopy = null;
            if (_label != null)
            {
                labelCopy = _label.Clone();
            }

            return new ModuleTimeSeriesResult(labelCopy, this._score);
        }
        #endregion
    }
}
