using System;
using System.Collections.Generic;
using AI.Common.Interface;
using AI.Common.Interface.Calculator;
using AI.Common.Interface.InferenceNetwork;

namespace AI.Common.Implements
{
    /// <summary>
    /// Abstract class of organ detection in Task Containers
    /// </summary>
    public abstract class OrganDetectionBase : Task
    {
        #region fields and properties
        protected bool _enableScanPartCheck = true; // Control whether need to recognize scan part. 
                                                   //If EnableScanPartCheck is false, the organ detection is forced to do, otherwise, the organ detection can only be done when scan part is ultrasound.
        #endregion

        /// <summary>
        /// Process method, a specified inference network is used to process the data
        /// </summary>
        /// <param name="image">Input image</param>
        /// <param name="imageRegion">Ultrasound image region</param>
        /// <param name="continuityExtraInfo">Extra information of continuity</param>
        /// <param name="measuringScaleExtraInfo">Extra information of scale measurement</param>
        /// <param name="recognizedObjects">Dictionary of timestamp and objects in the timestamp</param>
        /// <param name="index">Index of the specified inference network</param>
        /// <returns>Process result objects</returns>
        protected override IDetectedObject[] ProcessOneImage(IRawImage image, IUltrasoundImageRegion imageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo, ref Dictionary<string, IDetectedObject[]> recognizedObjects, int index = 0)
        {
            //Get scan part recognition results
            List<IDetectedObject> scanPartObjects = new List<IDetectedObject>();
            // Only the entry keyed exactly "ScanPart" counts as scan part evidence. Results stored
            // under any other key are ignored by the check below.
            foreach (var k in recognizedObjects.Keys)
            {
                if (k == "ScanPart")
                {
                    scanPartObjects.AddRange(recognizedObjects[k]);
                }
            }
            //If imageRegion is null, create a simple region
            if (imageRegion == null)
            {
                // This fallback region is built from the image size alone, with the same arguments
                // DoProcess uses when no region result exists. For example, a 640x480 image gives
                // (240, 480, 320, 640, 640, 0). Integer division truncates odd sizes.
                imageRegion = new LinearArrayUltrasoundImageRegion(image.Height / 2, image.Height, image.Width / 2, image.Width, image.Width, 0);
            }

            // If scan part parts can't be found and EnableScanPartCheck is true, then scan part check has not been passed and organ detection can't be done
            if (scanPartObjects.Count == 0 && _enableScanPartCheck)
            {
                // An empty array, not null, so DoProcess stores and reports it like any other
                // result.
                return Array.Empty<IDetectedObject>();
            }
            // If scan part parts has been found or EnableScanPartCheck is false, the organ detection can be done.
            InferenceNetworkInputImage inferInput = new InferenceNetworkInputImage(image,
            new IContour[] { new SimpleContour(imageRegion.Contour) });

            IInferenceNetwork net = null;

            lock (_inferNetLocker)
            {
                // Each worker thread passes its own index, so each thread uses its own copy of the
                // networks. An index at or beyond the number of copies throws, and DoProcess logs
                // that as a failed request.
                if (_inferNets.Count <= index)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                // Only the first network of the copy is used. With several networks in a copy, the
                // one chosen follows the dictionary's enumeration order.
                foreach (var k in _inferNets[index].Keys)
                {
                    net = _inferNets[index][k];
                    break;
                }
            }
            // The network runs outside the lock, so copies at different indices can process at the
            // same time. If the copy holds no networks, net is still null here and this call
            // throws.
            return net.Process(inferInput);
        }

        /// <summary>
        /// Track out the objects with unmovable labels(The same label has the same locations in the image) in historical records. 
        /// </summary>
        /// <param name="detectedObjects">Dictionary of Timestamp and objects found in the timestamp</param>
        /// <returns>list of track result of the unmovable objects</returns>
        protected override List<Dictionary<Double, IDetectedObject>> TrackObjectsFromHistoryResults(Dictionary<Double, IDetectedObject[]> detectedObjects)
        {
            // Objects are linked across frames by equal label group and name, and IoU chooses
            // among those. With the default threshold of 0, a same-label candidate that has a
            // contour is accepted even when the overlap is poor.
            return TrackLabelUniqueObjectsFromHistoryResults(detectedObjects);
        }

        /// <summary>
        /// Calculate the trackResult of an randommove object to fill in the lost object
        /// </summary>
        /// <param name="trackResult">Trace result</param>
        /// <param name="timeStamp">Current timestamp</param>
        /// <returns>Predicted object</returns>
        protected override IDetectedObject PredictWithTrackResult(Dictionary<Double, IDetectedObject> trackResult, double timeStamp)
        {
            // The prediction is a clone of the newest tracked object, so later changes to the
            // returned object leave the stored history untouched.
            return PredictRandomMoveObjectsWithTrakResults(trackResult, timeStamp);
        }
    }
}
