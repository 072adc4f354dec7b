/*
 * Reads the network output as one score per class and turns the top score into a single detection,
 * optionally remapping its confidence for that class. For example, output {0.1, 0.7, 0.2} gives
 * class 1 with 0.7, which a default ConfidenceMapInfo turns into 0.68.
 */
using System;
using System.Linq;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Classification inference network.Support ONNX API
    /// </summary>
    public abstract class InferNetOnnxClassifierBasic : InferNetOnnxBasic
    {
        public override IDetectedObject[] PostProcess(
            InferenceNetworkInputImage image)
        {
            // An empty output array makes Max throw InvalidOperationException.
            var confidence = _detectedResultData.Max();
            // IndexOf returns the first match, so on a tie the lowest class index wins.
            var idx = Array.IndexOf(_detectedResultData, confidence);
            if (_confidenceMapInfo != null && _confidenceMapInfo.ContainsKey(idx))
            {
                confidence = _confidenceMapInfo[idx].CalculateMappedConfidence(confidence);
            }

            DetectedObject res = new DetectedObject(_labelGroup.GetLabel(idx),
                confidence);
            return new IDetectedObject[] { res };
        }
    }
}
