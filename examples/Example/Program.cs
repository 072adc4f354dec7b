/*
 * Builds a tiny three-class image classifier, wraps it in a task and a module, and runs one
 * synthetic image through it. Main first packs the ONNX file into an encrypted model file, which
 * yields the hash code the classifier reports, then loads the network from that directory. The
 * module holds the task in a SequenceTaskContainer. Data then goes from PushOnePieceOfData through
 * SideTask.ProcessOneImage to the network. SideModule reads the results back under the key "Side",
 * the same string the task sets as its result key. A run needs StartProcess, then
 * PushOnePieceOfData, then EndProcess with the same process id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AI.Common.Implements;
using AI.Common.Interface;

namespace AI.Common.Example
{
    /// <summary>
    /// A network: the tiny classifier of tests/models, which tells in which half of the image the bright pixels are.
    /// </summary>
    public class SideClassifier : InferNetOnnxClassifierBasic
    {
        /// <summary>
        /// Hash code returned by ModelFileHelper.CreateEncryptedModelFile; it is reported as
        /// NetworkHashCode and handed on to every clone.
        /// </summary>
        private readonly string _hashCode;

        public SideClassifier(string hashCode)
        {
            _hashCode = hashCode;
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
            // Indexes 0 to 2 give one label for each of the three output channels set above.
            var labels = new LabelGroup("Side", null);
            labels.RegistLabel(0, "left");
            labels.RegistLabel(1, "right");
            labels.RegistLabel(2, "empty");
            _labelGroup = labels;
            ConstructIntermediateVariables();
        }

        public override string NetworkName => "SideClassifier.model";

        protected override string NetworkHashCode => _hashCode;

        /// <summary>
        /// The clone never calls LoadNetwork; it receives this instance's trained model and CPU
        /// count instead.
        /// </summary>
        public override IInferenceNetwork Clone()
        {
            var net = new SideClassifier(_hashCode);
            net.ConstructClonedModelRelatedVariables(_trainedModel, _numCPU);
            return net;
        }
    }

    /// <summary>
    /// A task that runs the network on the whole image.
    /// </summary>
    public class SideTask : ScanPartClassificationBase
    {
        public SideTask(SideClassifier net)
        {
            _resultKey = "Side";
            _labelGroup = net.LabelGroup;
            // The key "side" must match the lookup in ProcessOneImage, or that lookup fails.
            InitializeInferNets(new Dictionary<string, IInferenceNetwork> { { "side", net } });
        }

        public override string Name => "SideTask";

        protected override IDetectedObject[] ProcessOneImage(IRawImage image, IUltrasoundImageRegion imageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo, ref Dictionary<string, IDetectedObject[]> recognizedObjects, int index = 0)
        {
            // The index chooses which set of networks handles the image; the whole image is passed
            // with no region.
            return _inferNets[index]["side"].Process(new InferenceNetworkInputImage(image, null));
        }
    }

    /// <summary>
    /// A module that drives the task and answers with its results.
    /// </summary>
    public class SideModule : ModuleBase
    {
        public SideModule(SideClassifier net)
        {
            _moduleName = "SideModule";
            _tasks = new SequenceTaskContainer(new List<ITaskContainer> { new SideTask(net) });
            _tasks.NotifyProcessFinish += OnTaskProcessFinish;
        }

        protected override IDetectedObject[] GetModelResults(IInputData e)
        {
            // The key "Side" matches the task's _resultKey; a value of any other type makes this
            // cast throw InvalidCastException.
            return (IDetectedObject[])e.ExtendDatas["Side"];
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // Pack the ONNX model into an encrypted model file, as a model provider does, and load it.
            string netsDir = Path.Combine(Path.GetTempPath(), "ai-common-example");
            Directory.CreateDirectory(netsDir);
            // The target file name is the same string NetworkName returns, and LoadNetwork below
            // is given only the directory.
            string hashCode = ModelFileHelper.CreateEncryptedModelFile(new[] { Path.Combine(AppContext.BaseDirectory, "classifier.onnx") }, Path.Combine(netsDir, "SideClassifier.model"));
            var net = new SideClassifier(hashCode);
            net.LoadNetwork(netsDir);

            // A 64x48 black image (B,G,R bytes) with a white rectangle in its left half.
            int width = 64, height = 48;
            // 64 * 48 * 3 = 9216 bytes, all zero, so the image starts black.
            byte[] pixels = new byte[width * height * 3];
            for (int y = 10; y < 40; y++)
            {
                // Row y begins at byte y * 64 * 3; starting at (y * 64 + 4) * 3, 60 bytes cover
                // columns 4 to 23 of rows 10 to 39, inside the left half (columns 0 to 31).
                Array.Fill(pixels, (byte)255, (y * width + 4) * 3, 20 * 3);
            }
            // EnumImageTypeRGB24 means 3 bytes per pixel in B,G,R order, which matches the buffer
            // layout.
            var input = new ImageInputData(new RawImage(pixels, width, height, EnumColorType.EnumImageTypeRGB24, needPad: false));

            // The using declaration disposes the module when Main returns, after EndProcess.
            using var module = new SideModule(net);
            string processId = module.StartProcess();
            foreach (var result in module.PushOnePieceOfData(processId, input))
            {
                Console.WriteLine($"{result.Label.GroupName}: {result.Label.Name} (score {result.Score:F3})");
            }
            module.EndProcess(processId);
        }
    }
}
