using System;
using System.Collections.Generic;
using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of scan part classification in Task Containers
    /// </summary>
    public abstract class ScanPartClassificationBase : Task
    {
        /// <summary>
        /// Track out the unmovable objects in historical records. Since the ultrasound image regions can be treated as unmovable objects.
        /// </summary>
        /// <param name="detectedObjects">Dictionary of Timestamp and objects found in the timestamp</param>
        /// <returns>list of track result of the unmovable objects</returns>
        protected override List<Dictionary<Double, IDetectedObject>> TrackObjectsFromHistoryResults(Dictionary<Double, IDetectedObject[]> detectedObjects)
        {
            // Tracking and prediction must use the same strategy. A subclass that needs
            // moving-object tracking should override both hooks together, or the predicted objects
            // will not match how the tracks were built.
            return TrackUnmovableObjectsFromHistoryResults(detectedObjects);
        }

        /// <summary>
        /// Calculate the trackResult of an unmovable object to fill in the lost object
        /// </summary>
        /// <param name="trackResult">Trace result</param>
        /// <param name="timeStamp">Current timestamp</param>
        /// <returns>Predicted object</returns>
        protected override IDetectedObject PredictWithTrackResult(Dictionary<Double, IDetectedObject> trackResult, double timeStamp)
        {
            // Fills a timestamp where the part was missed by using its existing track, on the
            // assumption that it stayed in place.
            return PredictUnmoveableObjectsFromHistoryResults(trackResult, timeStamp);
        }
    }
}
