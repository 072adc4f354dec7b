/*
 * Runs an ONNX model on the CPU through a fixed pair of buffers that are bound once at load time.
 * The input tensor wraps _moldedImage.DataBuffer, and the output tensor wraps _detectedResultData.
 * PreProcess fills the input buffer, RunModel has the session write results straight into
 * _detectedResultData, and subclass PostProcess methods read that array.
 * ConstructIntermediateVariables must run before either load path, because both read _moldedImage
 * and the tensor shapes. The model bytes are kept so that ConstructClonedModelRelatedVariables can
 * open a second session from them.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using AI.Common.Interface;

namespace AI.Common.Implements;

/// <summary>
/// Inference network support ONNX API
/// </summary>
public abstract class InferNetOnnxBasic : InferNetBasic
{
    /// <summary>
    /// Number of cpu to be used
    /// </summary>
    protected int _numCPU;
    protected InferenceSession _inferSession;
    protected FixedBufferOnnxValue _inputValue;
    protected FixedBufferOnnxValue _outputValue;
    protected string[] _inputTensorNames;
    protected string[] _outputTensorNames;
    protected FixedBufferOnnxValue[] _inputValues;
    protected FixedBufferOnnxValue[] _outputValues;
    protected float[] _detectedResultData;
    protected byte[] _trainedModel;

    public override void LoadNetwork(byte[] trainedNetwork, 
        InferenceConfig config = null,
        EnumDeviceType device = EnumDeviceType.CPU)
    {
        // Only EnumDeviceType.CPU is accepted; any other device throws before any state changes.
        if (device != EnumDeviceType.CPU)
        {
            throw new ArgumentOutOfRangeException("device",
                "The expected type of device is:" + EnumDeviceType.CPU + ",but got:" + device + ".");
        }
        // Without a config, one thread is used.
        var numCPU = 1;
        if (config != null)
        {
            numCPU = Convert.ToInt32(config.GetConfig(EnumInferenceConfigKey.NumCPU, device));
        }

        _numCPU = numCPU;
        using SessionOptions option = new SessionOptions();
        // The same count is used for both inter-op and intra-op threading.
        option.InterOpNumThreads = numCPU;
        option.IntraOpNumThreads = numCPU;
        lock (_modelLocker)
        {
            // On a reload, the old session and fixed buffers are disposed before they are
            // replaced, all under the same lock that RunModel takes.
            if (_modelLoaded)
            {
                _inferSession.Dispose();
                _inputValue?.Dispose();
                _outputValue?.Dispose();
            }

            _inferSession = new InferenceSession(trainedNetwork, option);

            List<int[]> inputShapes = new List<int[]> { _inputVariableShape }; 
            List<int[]> outputShapes = new List<int[]> { _outputVariableShape };
            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };
            // The single input and output names and their shapes are passed here to be checked
            // against the new session.
            InferenceNetworkHelper.CheckOnnxModel(_inferSession , _inputTensorNames, _outputTensorNames,
                inputShapes, outputShapes);

            // The output length is the product of the shape. For example, {1, 10} gives 10 floats.
            // ConstructIntermediateVariables leaves zero dimensions out of the shape.
            int outputSize = 1;
            foreach (var item in _outputVariableShape)
            {
                outputSize *= item;
            }

            _detectedResultData = new float[outputSize];

            // The tensors wrap the existing arrays rather than copying them, so data molded in
            // PreProcess and written by Run is seen without an extra copy.
            var inputTensor = new DenseTensor<float>(_moldedImage.DataBuffer, _inputVariableShape);
            var outputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };
        }
            
        // A private copy of the model bytes is kept so that later changes to the caller's array
        // cannot affect cloning.
        _trainedModel = new byte[trainedNetwork.Length];
        System.Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
        // The volatile flag is set only after the session and buffers are ready.
        _modelLoaded = true;
    }

    public override void PreProcess(InferenceNetworkInputImage image)
    {
        if (!_modelLoaded)
        {
            throw new ArgumentNullException("_inferSession",
                "The model should be successfully loaded before use.");
        }

        // The image metadata is kept for the following PostProcess call on the same image.
        _imageMetas = _moldedImage.Process(image);
    }

    public override void RunModel()
    {
        lock (_modelLocker)
        {
            // Run writes into _outputValues, which means into _detectedResultData.
            _inferSession.Run(_inputTensorNames, _inputValues, _outputTensorNames, _outputValues);
        }
    }

    protected override void DoDispose()
    {
        lock (_modelLocker)
        {
            _inferSession?.Dispose();
            _inferSession = null;
        }

        // The fixed buffers and the molded image are released outside the lock, after the session
        // is gone.
        _inputValue?.Dispose();
        _outputValue?.Dispose();
        _moldedImage?.Dispose();
        _modelLoaded = false;
    }

    /// <summary>
    /// Builds a session from bytes taken from another instance, using the given thread count. It
    /// skips the device check, the model check and the disposal of any earlier session. It needs
    /// _moldedImage and the shapes to be set already.
    /// </summary>
    protected virtual void ConstructClonedModelRelatedVariables(byte[] trainedModel,int numCpu)
    {
        using SessionOptions option = new SessionOptions();
        option.InterOpNumThreads = numCpu;
        option.IntraOpNumThreads = numCpu;
        _numCPU = numCpu;
        lock (_modelLocker)
        {
            _inferSession = new InferenceSession(trainedModel,option);
        }
        _inputTensorNames = new string[] { _inputVariableName };
        _outputTensorNames = new string[] { _outputVariableName };
        int outputSize = 1;
        foreach (var item in _outputVariableShape)
        {
            outputSize *= item;
        }

        _detectedResultData = new float[outputSize];
        var inputTensor = new DenseTensor<float>(_moldedImage.DataBuffer, _inputVariableShape);
        var outputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);
        _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
        _outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
        _inputValues = new FixedBufferOnnxValue[] { _inputValue };
        _outputValues = new FixedBufferOnnxValue[] { _outputValue };

        _trainedModel = new byte[trainedModel.Length];
        System.Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
        _modelLoaded = true;
    }
}
