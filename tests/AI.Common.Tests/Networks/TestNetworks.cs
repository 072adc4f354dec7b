using System;
using System.Collections.Generic;
using System.IO;
using AI.Common.Implements;
using AI.Common.Interface;

namespace AI.Common.Tests
{
    /// <summary>
    /// The tiny ONNX models of tests/models (see make_models.py), copied beside the tests.
    /// </summary>
    public static class TestModels
    {
        /// <summary>
        /// Resolved from the test binaries' folder, so the models are found whatever the working
        /// directory is.
        /// </summary>
        public static string Dir => Path.Combine(AppContext.BaseDirectory, "models");

        /// <summary>
        /// Packs an ONNX model into netsDir as netName, as a user does, and gives the hash the network checks.
        /// </summary>
        public static string Pack(string onnxFile, string netsDir, string netName)
        {
            // The returned hash is what the network constructors below take and give back as
            // NetworkHashCode.
            return ModelFileHelper.CreateEncryptedModelFile(new[] { Path.Combine(Dir, onnxFile) }, Path.Combine(netsDir, netName));
        }

        /// <summary>
        /// Label ids follow the order of names: Labels("Side", "left", "right", "empty") gives left
        /// 0, right 1 and empty 2.
        /// </summary>
        internal static LabelGroup Labels(string groupName, params string[] names)
        {
            var group = new LabelGroup(groupName, null);
            for (int i = 0; i < names.Length; i++)
            {
                group.RegistLabel(i, names[i]);
            }
            return group;
        }
    }

    /// <summary>
    /// Classifies a 16x16 colour image as "left" or "right" (where the bright pixels are) or "empty".
    /// </summary>
    public class TestClassifier : InferNetOnnxClassifierBasic
    {
        private readonly string _hashCode;

        /// <summary>
        /// Every shape and setting is assigned before ConstructIntermediateVariables, which is
        /// called last.
        /// </summary>
        public TestClassifier(string hashCode, Dictionary<int, ConfidenceMapInfo> confidenceMapInfo = null)
        {
            _hashCode = hashCode;
            _confidenceMapInfo = confidenceMapInfo;
            _inputVariableName = "image";
            _outputVariableName = "prob";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 16;
            _modelInputW = 16;
            _modelInputC = 3;
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 3;
            _meanValueType = EnumMeanValueType.UseDefinedData;
            _scaleType = EnumScaleValueType.ConstantScale;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;
            _labelGroup = TestModels.Labels("Side", "left", "right", "empty");
            ConstructIntermediateVariables();
        }

        public const string FileName = "TestClassifier.model";

        public override string NetworkName => FileName;

        protected override string NetworkHashCode => _hashCode;

        public int NumCPU => _numCPU;

        /// <summary>
        /// The clone gets the same hash and options, then takes over the trained model and CPU
        /// count, so it needs no LoadNetwork of its own.
        /// </summary>
        public override IInferenceNetwork Clone()
        {
            var net = new TestClassifier(_hashCode, _confidenceMapInfo);
            net.ConstructClonedModelRelatedVariables(_trainedModel, _numCPU);
            return net;
        }

        public static string Pack(string netsDir)
        {
            return TestModels.Pack("classifier.onnx", netsDir, FileName);
        }
    }

    /// <summary>
    /// Finds the box of the bright pixels in each half of a 32x32 colour image: label "left" or "right".
    /// The model gives every box twice (the copy 1 px larger and less confident) for the suppression to remove.
    /// The ROI at index 0, if any, is what it looks at.
    /// </summary>
    public class TestYoloDetector : InferNetOnnxObjectDetectorYOLOBasic
    {
        private readonly string _hashCode;

        /// <summary>
        /// Warp is the default; Clone passes the chosen mode on.
        /// </summary>
        public TestYoloDetector(string hashCode, EnumResizeMode resizeMode = EnumResizeMode.Warp)
        {
            _hashCode = hashCode;
            _resizeMode = resizeMode;
            _inputVariableName = "images";
            _outputVariableName = "output0";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 32;
            _modelInputW = 32;
            _modelInputC = 3;
            _outputAxisOrder = EnumAxisOrder.HWC;
            // A 4 x 7 output in HWC order gives one row of 7 values for each of the 4 boxes of
            // _allBoxesNums: the two halves, each given twice.
            _modelOutputH = 4;
            _modelOutputW = 7;
            _allBoxesNums = 4;
            _classesNums = 2;
            _meanValueType = EnumMeanValueType.UseDefinedData;
            _scaleType = EnumScaleValueType.ConstantScale;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;
            // Index 0 is the ROI the detector looks at.
            _rectRoiIndex = 0;
            _labelGroup = TestModels.Labels("Half", "left", "right");
            ConstructIntermediateVariables();
        }

        public const string FileName = "TestYoloDetector.model";

        public override string NetworkName => FileName;

        protected override string NetworkHashCode => _hashCode;

        public int NumCPU => _numCPU;

        public override IInferenceNetwork Clone()
        {
            var net = new TestYoloDetector(_hashCode, _resizeMode);
            net.ConstructClonedModelRelatedVariables(_trainedModel, _numCPU);
            return net;
        }

        public static string Pack(string netsDir)
        {
            return TestModels.Pack("detector.onnx", netsDir, FileName);
        }
    }

    /// <summary>
    /// Segments the pixels brighter than 127 of a 32x32 grey image as "lesion" (class 1),
    /// from a [1,C,H,W] (CHW) or a [1,H,W,C] (HWC) model output.
    /// </summary>
    public class TestSegmenter : InferNetOnnxSemanticSegBasic
    {
        private readonly string _hashCode;

        public TestSegmenter(string hashCode, EnumAxisOrder outputAxisOrder = EnumAxisOrder.CHW)
        {
            _hashCode = hashCode;
            _inputVariableName = "x";
            _outputVariableName = "mask";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 32;
            _modelInputW = 32;
            _modelInputC = 1;
            _outputAxisOrder = outputAxisOrder;
            _modelOutputC = 2;
            _modelOutputH = 32;
            _modelOutputW = 32;
            _meanValueType = EnumMeanValueType.UseDefinedData;
            _scaleType = EnumScaleValueType.ConstantScale;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;
            _labelGroup = TestModels.Labels("Lesion", "background", "lesion");
            // Key 1 is the "lesion" label, so at most two lesions are kept.
            _segPostProcessParam[1] = new SemanticSegmentationPostProcessParams { MaxLesionCount = 2 };
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// The name depends on the output order, so both variants can be packed into one folder:
        /// CHW gives "TestSegmenterCHW.model".
        /// </summary>
        public override string NetworkName => FileNameFor(_outputAxisOrder);

        protected override string NetworkHashCode => _hashCode;

        public int NumCPU => _numCPU;

        public static string FileNameFor(EnumAxisOrder outputAxisOrder)
        {
            return "TestSegmenter" + outputAxisOrder + ".model";
        }

        public override IInferenceNetwork Clone()
        {
            var net = new TestSegmenter(_hashCode, _outputAxisOrder);
            net.ConstructClonedModelRelatedVariables(_trainedModel, _numCPU);
            return net;
        }

        public static string Pack(string netsDir, EnumAxisOrder outputAxisOrder = EnumAxisOrder.CHW)
        {
            // The model is packed under the same name that NetworkName gives for this order.
            return TestModels.Pack(outputAxisOrder == EnumAxisOrder.CHW ? "seg_chw.onnx" : "seg_hwc.onnx", netsDir, FileNameFor(outputAxisOrder));
        }
    }
}
