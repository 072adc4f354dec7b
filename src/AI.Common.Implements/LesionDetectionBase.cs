using System;
using System.Collections.Generic;
using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of lesion detection in Task Containers
    /// </summary>
    public abstract class LesionDetectionBase : Task
    {

        #region fields and properties
        protected bool _enableOrganCheck = true; // Control whether need to recognize organ. 
                                                //If EnableOrganCheck is false, the lesion detection is forced to do, otherwise, the lesion detection can only be done when organs is found in the image.
        #endregion

        /// <summary>
        /// Track out the objects with unmovable labels(The same label has the same locations in the image) in historical records.
        /// </summary>
        /// <param name="detectedObjects">Dictionary of Timestamp and objects found in the timestamp</param>
        /// <returns>list of track result of the unmovable objects</returns>
        protected override List<Dictionary<Double, IDetectedObject>> TrackObjectsFromHistoryResults(Dictionary<Double, IDetectedObject[]> detectedObjects)
        {
            // Delegates to the base tracker for label-unique objects; each list entry maps
            // timestamps to one tracked object.
            return TrackLabelUniqueObjectsFromHistoryResults(detectedObjects);
        }

        /// <summary>
        /// Calculate the trackResult of an lesion object to fill in the lost object
        /// </summary>
        /// <param name="trackResult">Trace result</param>
        /// <param name="timeStamp">Current timestamp</param>
        /// <returns>Predicted object</returns>
        protected override IDetectedObject PredictWithTrackResult(Dictionary<Double, IDetectedObject> trackResult, double timeStamp)
        {
            // A lost lesion is filled in from its track history at timeStamp using the random-move
            // predictor rather than a fixed-position one.
            return PredictRandomMoveObjectsWithTrakResults(trackResult, timeStamp);
        }
    }
}
