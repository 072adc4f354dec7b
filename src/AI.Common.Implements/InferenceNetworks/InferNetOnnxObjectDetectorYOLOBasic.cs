/*
 * Holds the post-processing settings for YOLO-style detectors and turns them into detections.
 * ConstructIntermediateVariables runs the base shape setup and then copies the fields into a
 * YoloMetas. The values are passed by value, so changing a field afterwards has no effect until
 * that method runs again. PostProcess hands the raw output, image metadata, YoloMetas and record
 * layout to a helper for decoding. It then remaps the confidences of any classes listed in
 * _confidenceMapInfo.
 */
using System.Collections.Generic;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Object detection network deal with models exported from the codes of YOLO version 3.Support ONNX API
    /// </summary>
    public abstract class InferNetOnnxObjectDetectorYOLOBasic : InferNetOnnxBasic
    {
        protected int _allBoxesNums;
        protected int _classesNums;

        /// <summary>
        /// Gives the offset of each value within one output record of _resultDataLength floats.
        /// Changing the order or the length must match how the exported model lays out its output.
        /// </summary>
        protected Dictionary<EnumObjectDetectionOutputDataType, int> _resultDataOrder =
            new Dictionary<EnumObjectDetectionOutputDataType, int>()
            {
                { EnumObjectDetectionOutputDataType.ClassId, 0 },
                { EnumObjectDetectionOutputDataType.Confidence, 1 },
                { EnumObjectDetectionOutputDataType.NormBoxLeft, 2 },
                { EnumObjectDetectionOutputDataType.NormBoxTop, 3 },
                { EnumObjectDetectionOutputDataType.NormBoxRight, 4 },
                { EnumObjectDetectionOutputDataType.NormBoxBottom, 5 },
            };

        protected int _resultDataLength = 6;

        protected int _batchSize = 1;
        protected int _maxDet = 5;
        protected int _errorMsgMaxLen = 256;
        protected float _boxConfThres = 0.6f;
        protected float _clsConfThres = 0.3f;
        protected float _minBoxRatio = 1e-3f;
        protected int _postProcessTopK = 5;

        protected bool _enableIouFilt = true;
        protected float _iouFltth = 0.3f;
        protected float _iosFltth = 0.3f;
        protected bool _enableUnion = false;
        protected float _unionIouTh = 1.0f;
        protected float _unionIosTh = 1.0f;
        protected float _unionUoBTh = 1.0f;
        protected bool _enableIouFiltDiffCls = true;
        protected float _iouFltthDiffCls = 0.3f;
        protected float _iosFltthDiffCls = 0.3f;
        /// <summary>
        /// These two flags default to false, whereas the two matching IoU flags default to true.
        /// All of these values go into YoloMetas unchanged.
        /// </summary>
        protected bool _enableIosFilt;
        protected bool _enableIosFiltDiffCls;

        protected YoloMetas _yoloMetas;

        public override IDetectedObject[] PostProcess(
            InferenceNetworkInputImage image)
        {
            List<IDetectedObject> results = InferenceNetworkHelper.GenericYoloObjectDetectionPostProcess(_labelGroup, _detectedResultData, _imageMetas, _yoloMetas,
                _resultDataOrder, _resultDataLength);
            // Without a map, the helper's results are returned as they are. With a map, classes
            // that have no entry pass through untouched.
            if (_confidenceMapInfo != null)
            {
                List<IDetectedObject> afterMapResults = new List<IDetectedObject>();
                foreach (var detectedObject in results)
                {
                    var label = detectedObject.Label;
                    if (_confidenceMapInfo.ContainsKey(label.Index))
                    {
                        var afterMapConfidence = _confidenceMapInfo[label.Index].CalculateMappedConfidence(detectedObject.Score);
                        // The new object copies the label, box, contour, description and
                        // measurements, so only the score differs from the decoded detection.
                        var afterMapObject = new DetectedObject(detectedObject.Label, afterMapConfidence,
                            detectedObject.BoundingBox, detectedObject.Contour, detectedObject.Description, detectedObject.Measurements);
                        afterMapResults.Add(afterMapObject);
                    }
                    else
                    {
                        afterMapResults.Add(detectedObject);
                    }
                }

                return afterMapResults.ToArray();
            }
            return results.ToArray();
        }

        protected override void ConstructIntermediateVariables()
        {
            // The base call must come first so that the shapes and molded image exist. YoloMetas
            // also reads _modelInputW and _modelInputH.
            base.ConstructIntermediateVariables();
            _yoloMetas = new YoloMetas(
                _allBoxesNums,
                _classesNums,
                _batchSize,
                _maxDet,
                _errorMsgMaxLen,
                _modelInputW,
                _modelInputH,
                _boxConfThres,
                _clsConfThres,
                _minBoxRatio,
                _postProcessTopK,
                _enableIouFilt,
                _enableIosFilt,
                _iouFltth,
                _iosFltth,
                _enableUnion,
                _unionIouTh,
                _unionIosTh,
                _unionUoBTh,
                _enableIouFiltDiffCls,
                _enableIosFiltDiffCls,
                _iouFltthDiffCls,
                _iosFltthDiffCls);
        }
    }
}
