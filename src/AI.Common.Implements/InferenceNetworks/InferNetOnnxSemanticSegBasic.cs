/*
 * Runs the shared semantic-segmentation post-processing over the network output fields inherited
 * from the base class, then optionally remaps each result's score. When a confidence map is
 * present, results whose label index has an entry are rebuilt with the mapped score and every
 * other field passed through. Results without an entry are returned unchanged, and the order of
 * results is kept.
 */
using AI.Common.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AI.Common.Implements
{
    public abstract class InferNetOnnxSemanticSegBasic : InferNetOnnxBasic
    {
        protected Dictionary<int, SemanticSegmentationPostProcessParams> _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>();

        protected InferNetOnnxSemanticSegBasic()
            : base()
        {
        }

        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            var results = InferenceNetworkHelper.GenericSemanticSegmentationPostProcess(_labelGroup, _detectedResultData, _outputAxisOrder, _imageMetas, _modelOutputC, _segPostProcessParam, false);
            if (this._confidenceMapInfo != null)
            {
                List<IDetectedObject> outRes = new List<IDetectedObject>();
                foreach (var item in results)
                {
                    var label = item.Label;
                    // Lookup is by the label's numeric index, so labels from different groups that
                    // share an index use the same mapping.
                    if (this._confidenceMapInfo.ContainsKey(label.Index))
                    {
                        var conf = this._confidenceMapInfo[label.Index].CalculateMappedConfidence(item.Score);
                        // DetectedObject is rebuilt rather than edited, so only the score differs
                        // from the helper's result.
                        var newRes = new DetectedObject(item.Label, conf, item.BoundingBox, item.Contour, item.Description, item.Measurements);
                        outRes.Add(newRes);
                    }
                    else
                    {
                        outRes.Add(item);
                    }
                }
                return outRes.ToArray();
            }
            else
            {
                return results.ToArray();
            }
        }


    }
}
