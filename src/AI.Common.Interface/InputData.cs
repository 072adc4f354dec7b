using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AI.Common.Interface
{
    /// <summary>
    /// An image pushed into the tasks, with the extend datas (pre-results and results) keyed by name.
    /// </summary>
    public class ImageInputData : IInputData
    {
        #region fields and properties

        private readonly ConcurrentDictionary<string, object> _extendDatas = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, Type> _extendDataTypes = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// A unique id of this data.
        /// </summary>
        public string DataId { get; } = Guid.NewGuid().ToString();

        public IRawImage Image { get; }

        public IImageContinuityExtraInfo ContinuityExtraInfo { get; }

        public IImageMeasuringScaleExtraInfo MeasuringScaleExtraInfo { get; }

        public IReadOnlyDictionary<string, object> ExtendDatas => _extendDatas;

        #endregion

        public ImageInputData(IRawImage image, IImageContinuityExtraInfo continuityExtraInfo = null, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo = null)
        {
            Image = image;
            ContinuityExtraInfo = continuityExtraInfo;
            MeasuringScaleExtraInfo = measuringScaleExtraInfo;
        }

        #region public funcs

        public object GetExtendData(string key)
        {
            return _extendDatas[key];
        }

        /// <summary>
        /// Register the type of the values that a key may hold.
        /// </summary>
        public void RegistExtendDataKeyAndValueType(string key, Type valueType)
        {
            _extendDataTypes[key] = valueType;
        }

        /// <summary>
        /// Add the value of a registered key, or overwrite it.
        /// </summary>
        public void AddExtendData(string key, object value)
        {
            if (!_extendDataTypes.TryGetValue(key, out var valueType))
            {
                throw new ArgumentException("The key '" + key + "' is not registered.", nameof(key));
            }
            if (value != null && !valueType.IsInstanceOfType(value))
            {
                throw new ArgumentException("The value of '" + key + "' should be of type " + valueType + ", but got " + value.GetType() + ".", nameof(value));
            }
            _extendDatas[key] = value;
        }

        #endregion
    }

    /// <summary>
    /// Where an image stands in a video: its case, data and time stamp in seconds.
    /// </summary>
    public class ImageContinuityExtraInfo : IImageContinuityExtraInfo
    {
        public bool IsVideo { get; }

        public string CaseId { get; }

        public string DataId { get; }

        public double FrameTimeStamp { get; }

        public ImageContinuityExtraInfo(bool isVideo, string caseId, string dataId, double frameTimeStamp)
        {
            IsVideo = isVideo;
            CaseId = caseId;
            DataId = dataId;
            FrameTimeStamp = frameTimeStamp;
        }
    }

    /// <summary>
    /// The configurations of an inference network, per key and device.
    /// </summary>
    public class InferenceConfig
    {
        private readonly Dictionary<(EnumInferenceConfigKey, EnumDeviceType), object> _configs = new Dictionary<(EnumInferenceConfigKey, EnumDeviceType), object>();

        public void SetConfig(EnumInferenceConfigKey key, EnumDeviceType device, object value)
        {
            _configs[(key, device)] = value;
        }

        /// <summary>
        /// The value set for the key and device, or null.
        /// </summary>
        public object GetConfig(EnumInferenceConfigKey key, EnumDeviceType device)
        {
            return _configs.TryGetValue((key, device), out var value) ? value : null;
        }
    }

    /// <summary>
    /// The image an inference network processes, with its regions of interest.
    /// </summary>
    public class InferenceNetworkInputImage
    {
        public IRawImage Image { get; }

        public IContour[] ROIs { get; }

        public InferenceNetworkInputImage(IRawImage image, IContour[] rois)
        {
            Image = image;
            ROIs = rois ?? Array.Empty<IContour>();
        }
    }

    /// <summary>
    /// Details of a task.
    /// </summary>
    public class TaskDetail
    {
    }

    /// <summary>
    /// Details of a module.
    /// </summary>
    public class ModuleDetail
    {
    }
}
