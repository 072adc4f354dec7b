using System.Collections.Generic;
using AI.Common.Interface;
using System;

namespace AI.Common.Implements
{
    /// <summary>
    /// The base class for InferNetOnnx and InferNetTensorrt.
    /// </summary>
    public abstract class InferNetBasic : IInferenceNetwork, IDisposable
    {
        /// <summary>
        /// Together with NetworkHashCode, this name is read by the directory overload of
        /// LoadNetwork to find the network file, so it must be available before any network is
        /// loaded.
        /// </summary>
        public abstract string NetworkName { get; }

        /// <summary>
        /// Create a new instance of this model
        /// </summary>
        /// <returns>A new instance of this model currently loaded.</returns>
        public abstract IInferenceNetwork Clone();


        /// <summary>
        /// This method will load network data from the input byte array.
        /// </summary>
        /// <param name="trainedNetwork">Trained deep learning network data</param>
        /// <param name="config">
        /// Model configurations. Keys supported by InferNetOnnx are EnumInferenceConfigKey.NumCPU.
        /// Keys supported by InferNetTensorrt are EnumInferenceConfigKey.GpuDeviceId, EnumInferenceConfigKey.LocalDirToSaveTrtFiles,
        /// EnumInferenceConfigKey.LongestSideLength, EnumInferenceConfigKey.ShortestSideLength, EnumInferenceConfigKey.EnableTrainedNetworkCaching.
        /// </param>
        /// <param name="device">
        /// The device to run the deep learning network, only supports EnumDeviceType.CPU in InferNetOnnx.
        /// Support EnumDeviceType.GPU and EnumDeviceType.CPU in InferNetTensorrt but not EnumDeviceType.AUTO.
        /// </param>
        public abstract void LoadNetwork(byte[] trainedNetwork,
            InferenceConfig config = null,
            EnumDeviceType device = EnumDeviceType.CPU);

        /// <summary>
        /// The hash code of the network, used to verify the network.
        /// </summary>
        protected abstract string NetworkHashCode { get; }

        /// <summary>
        /// Load the model and initialize it
        /// </summary>
        /// <param name="netsDir">The path to load the model from.</param>
        /// <param name="config">
        /// Model configurations. Keys supported by InferNetOnnx are EnumInferenceConfigKey.NumCPU.
        /// Keys supported by InferNetTensorrt are EnumInferenceConfigKey.GpuDeviceId, EnumInferenceConfigKey.LocalDirToSaveTrtFiles,
        /// EnumInferenceConfigKey.LongestSideLength, EnumInferenceConfigKey.ShortestSideLength, EnumInferenceConfigKey.EnableTrainedNetworkCaching.
        /// </param>
        /// <param name="device">
        /// The device to run the deep learning network, only supports EnumDeviceType.CPU in InferNetOnnx.
        /// Support EnumDeviceType.GPU and EnumDeviceType.CPU in InferNetTensorrt but not EnumDeviceType.AUTO.
        /// </param>
        public virtual void LoadNetwork(string netsDir,
            InferenceConfig config = null,
            EnumDeviceType device = EnumDeviceType.CPU)
        {
            // Both abstract members are read before anything is loaded, so derived classes must
            // not compute them from state that LoadNetwork sets up.
            byte[] trainedNetwork =
                InferenceNetworkHelper.ReadNetworkDataFromFile(netsDir, NetworkName, NetworkHashCode);
            // Hands off to the byte-array overload through virtual dispatch, so a derived class
            // only has to implement loading from bytes; config and device pass through unchanged.
            LoadNetwork(trainedNetwork, config, device);
        }

        /// <summary>
        /// Returns whatever a derived class stored in _labelGroup; it stays null until one does.
        /// </summary>
        public virtual ILabelGroup LabelGroup
        {
            get
            {
                return _labelGroup;
            }
        }

        /// <summary>
        /// Convert the model input image into a tensor
        /// </summary>
        /// <param name="image">The model input image</param>
        public abstract void PreProcess(InferenceNetworkInputImage image);

        /// <summary>
        /// Run forward inference using the network loaded
        /// </summary>
        public abstract void RunModel();

        /// <summary>
        /// Generate results from the model output tensor
        /// </summary>
        /// <param name="image">The model input image</param>
        public abstract IDetectedObject[] PostProcess(InferenceNetworkInputImage image);

        /// <summary>
        /// Run end to end processing for a single image.
        /// </summary>
        /// <param name="image">The model iutput image</param>
        public virtual IDetectedObject[] Process(InferenceNetworkInputImage image)
        {
            // The three steps share instance state: PreProcess fills the input tensor that
            // RunModel consumes, and PostProcess reads the output RunModel leaves behind, so their
            // order cannot change.
            PreProcess(image);
            RunModel();
            return PostProcess(image);
        }

        /// <summary>
        /// Release resources
        /// </summary>
        protected abstract void DoDispose();

        /// <summary>
        /// Release resources
        /// </summary>
        public void Dispose()
        {
            // Dispose is not virtual; derived classes release their resources in DoDispose. If
            // DoDispose throws, SuppressFinalize is never reached, so a finalizer in a derived
            // class would still run.
            DoDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Create the image molding worker and the input and output tensor shapes.
        /// </summary>
        protected virtual void ConstructIntermediateVariables()
        {
            // The molding worker receives copies of the current field values, so every input,
            // mean, scale, normalization and ROI field must be set before this method runs; later
            // changes to those fields do not reach this worker.
            _moldedImage = new MoldedImage(_modelInputH, _modelInputW, _modelInputC, _resizeMode,
                _meanValueType, _meanR, _meanG, _meanB,
                _scaleType, _scaleR, _scaleG, _scaleB,
                _normType, _channelOrder, _inputAxisOrder,
                _rectRoiIndex, _rectExpandSize, _maskRoiIndex, _maskKernelSize);

            // Batch size is fixed at 1, and any axis order other than CHW is laid out
            // channels-last: with C=3, H=224, W=224 this gives {1,3,224,224} for CHW and
            // {1,224,224,3} otherwise.
            if (_inputAxisOrder == EnumAxisOrder.CHW)
            {
                _inputVariableShape = new int[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new int[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }

            // The output shape starts with a batch dimension of 1, and every zero-sized dimension
            // is left out, so its rank ranges from 1 to 4. For example, CHW with C=1000, H=0, W=0
            // gives {1,1000}.
            List<int> outputShape = new List<int>();
            outputShape.Add(1);
            if (_outputAxisOrder == EnumAxisOrder.CHW)
            {
                if (_modelOutputC != 0)
                {
                    outputShape.Add(_modelOutputC);
                }

                if (_modelOutputH != 0)
                {
                    outputShape.Add(_modelOutputH);
                }

                if (_modelOutputW != 0)
                {
                    outputShape.Add(_modelOutputW);
                }
            }
            else
            {
                // Any order other than CHW puts height and width before channels, so H=10, W=20,
                // C=5 gives {1,10,20,5}.
                if (_modelOutputH != 0)
                {
                    outputShape.Add(_modelOutputH);
                }

                if (_modelOutputW != 0)
                {
                    outputShape.Add(_modelOutputW);
                }

                if (_modelOutputC != 0)
                {
                    outputShape.Add(_modelOutputC);
                }
            }

            _outputVariableShape = outputShape.ToArray();
        }

        /// <summary>
        /// Determines if networks has been loaded into memory and is ready for use.
        /// </summary>
        public bool NetworkLoaded => _modelLoaded;

        /// <summary>
        /// ModelLoaded flag
        /// </summary>
        protected volatile bool _modelLoaded;

        /// <summary>
        /// The axis order of the input image
        /// </summary>
        protected EnumAxisOrder _inputAxisOrder;

        /// <summary>
        /// Width of the input image
        /// </summary>
        protected int _modelInputW;

        /// <summary>
        /// Height of the input image
        /// </summary>
        protected int _modelInputH;

        /// <summary>
        /// Channel number of the input image
        /// </summary>
        protected int _modelInputC;

        /// <summary>
        /// The axis order of the model output data
        /// </summary>
        protected EnumAxisOrder _outputAxisOrder;

        /// <summary>
        /// Width of the model output data
        /// </summary>
        protected int _modelOutputW;

        /// <summary>
        /// Height of the model output data
        /// </summary>
        protected int _modelOutputH;

        /// <summary>
        /// Channel number the model output data
        /// </summary>
        protected int _modelOutputC;

        /// <summary>
        /// Mean value to subtract when preprocessing the input image.
        /// </summary>
        protected EnumMeanValueType _meanValueType;

        /// <summary>
        /// Mean value to subtract from the ***R*** channel when preprocessing the input image.
        /// Used when _meanValueType is <see cref="EnumMeanValueType.RGB"/>.
        /// </summary>
        protected float _meanR;

        /// <summary>
        /// Mean value to subtract from the ***G*** channel when preprocessing the input image.
        /// Used when _meanValueType is <see cref="EnumMeanValueType.RGB"/>.
        /// </summary>
        protected float _meanG;

        /// <summary>
        /// Mean value to subtract from the ***B*** channel when preprocessing the input image.
        /// Used when _meanValueType is <see cref="EnumMeanValueType.RGB"/>.
        /// </summary>
        protected float _meanB;

        /// <summary>
        /// Scale value to multiply when preprocessing an input image.
        /// </summary>
        protected EnumScaleValueType _scaleType;

        /// <summary>
        /// The normalization type of the input image.
        /// Chosen from <see cref="EnumNormalizationType.Zero2MinusOne"/>,
        /// <see cref="EnumNormalizationType.Zero2One"/> and <see cref="EnumNormalizationType.None"/>.
        /// </summary>
        protected EnumNormalizationType _normType;

        /// <summary>
        /// Channel order of the input image.
        /// Chosen from <see cref="EnumChannelOrder.CHW_RGB"/> and <see cref="EnumChannelOrder.CHW_BGR"/>.
        /// </summary>
        protected EnumChannelOrder _channelOrder;

        /// <summary>
        /// Index of rect roi in the <see cref="RoiCollection"/>(interface <see cref="InferenceNetworkInputImage"/>)
        /// determines the size of the input image,
        /// which is created by <see cref="MoldedImage"/>.
        /// A negative value denotes using the entire image as input image after resizing.
        /// /// </summary>
        protected int _rectRoiIndex;

        /// <summary>
        /// An rect roi is expanded when being found from the <see cref="RoiCollection"/>.
        /// This member denotes the expand size.
        /// Suppose _expandRectSize is <see cref="int"/> x,
        /// then the after expanding rect roi is (rectRoi.Left-x,rectRoi.Top-x,rectRoi.Width+2x,rectRoi.Height+2x).
        /// </summary>
        protected int _rectExpandSize;

        /// <summary>
        /// Lock guarding access to the loaded deep learning network.
        /// </summary>
        protected readonly object _modelLocker = new object();

        /// <summary>
        /// Index of mask roi in the <see cref="RoiCollection"/>(interface <see cref="InferenceNetworkInputImage"/>)
        /// determines a mask image,
        /// which is inputted into the deep learning network.
        /// A negative value denotes we have no mask image to input.
        /// </summary>
        protected int _maskRoiIndex = -1;

        /// <summary>
        /// The kernel size of an op(erosion or dilation).
        /// Used to calculate the final input mask.
        /// </summary>
        protected int _maskKernelSize;

        /// <summary>
        /// A worker instance that convert an image into a tensor.
        /// </summary>
        protected MoldedImage _moldedImage;

        /// <summary>
        /// Shape of the input tensor to the network
        /// </summary>
        protected int[] _inputVariableShape;

        /// <summary>
        /// Shape of the output tensor from the network.
        /// </summary>
        protected int[] _outputVariableShape;

        /// <summary>
        /// Meta data of the input image
        /// </summary>
        protected MoldedImageMetas _imageMetas;

        /// <summary>
        ///  Name of the input tensor.
        /// </summary>
        protected string _inputVariableName = string.Empty;

        /// <summary>
        /// Name of the output tensor.
        /// </summary>
        protected string _outputVariableName = string.Empty;

        /// <summary>
        /// Resize mode used when molding the input image.
        /// </summary>
        protected EnumResizeMode _resizeMode = EnumResizeMode.Warp;

        /// <summary>
        /// Per-channel scale factors, passed to MoldedImage together with _scaleType; they start at
        /// 1, while the mean values start at 0.
        /// </summary>
        protected float _scaleR = 1;
        protected float _scaleG = 1;
        protected float _scaleB = 1;

        /// <summary>
        /// Apply confidence mapping if necessary for a given class(specified by class id).
        /// </summary>
        protected Dictionary<int, ConfidenceMapInfo> _confidenceMapInfo;

        /// <summary>
        /// Assigned by derived classes. LabelGroup returns it and the classifier's PostProcess
        /// calls GetLabel on it, so it must be set before results are produced.
        /// </summary>
        protected ILabelGroup _labelGroup;
    }
}
