using System;
using System.Collections.Generic;

namespace AI.Common.Interface
{
    #region geometry and contour

    /// <summary>
    /// A shape that has a contour.
    /// </summary>
    public interface IGeometry
    {
        /// <summary>
        /// The points of the shape's contour.
        /// </summary>
        ContourPoints Contour { get; }

        IGeometry Clone();
    }

    /// <summary>
    /// A shape that can be edited through control points.
    /// </summary>
    public interface IEditableGeometry : IGeometry
    {
    }

    /// <summary>
    /// The image area of an ultrasound image.
    /// </summary>
    public interface IUltrasoundImageRegion : IGeometry
    {
    }

    /// <summary>
    /// A group of contours (outer ones and holes).
    /// </summary>
    public interface IContour
    {
        ContourPoints[] Contours { get; }

        ContourPoints[] OuterContours { get; }

        Rect BoundingBox { get; }

        IContour Clone();
    }

    #endregion

    #region labels, descriptions and measurements

    public interface ILabel
    {
        string Name { get; }

        int Index { get; }

        string GroupName { get; }

        ILabel Clone();
    }

    public interface ILabelGroup
    {
        ILabel GetLabel(int labelIndex);
    }

    public interface ILabelExtraInfo
    {
    }

    public interface IDescription
    {
        IDescription Clone();
    }

    public interface IMeasureValues
    {
    }

    public interface IMeasurement
    {
        IMeasurement Clone();
    }

    /// <summary>
    /// An object recognized in an image.
    /// </summary>
    public interface IDetectedObject
    {
        ILabel Label { get; }

        float Score { get; }

        IGeometry BoundingBox { get; }

        IContour Contour { get; }

        IDescription Description { get; }

        IMeasurement[] Measurements { get; set; }

        IDetectedObject Clone();
    }

    #endregion

    #region images and inputs

    /// <summary>
    /// An image as tightly packed bytes (stride = Width * BytesPerPixel).
    /// </summary>
    public interface IRawImage
    {
        int Width { get; }

        int Height { get; }

        int BytesPerPixel { get; }

        /// <summary>
        /// The live pixel buffer (not a copy).
        /// </summary>
        byte[] DataBuffer { get; }

        EnumColorType ColorType { get; }

        /// <summary>
        /// A deep copy.
        /// </summary>
        IRawImage Clone();
    }

    /// <summary>
    /// The data pushed into a task, with the results the tasks add to it.
    /// </summary>
    public interface IInputData
    {
        string DataId { get; }

        IReadOnlyDictionary<string, object> ExtendDatas { get; }

        object GetExtendData(string key);

        void RegistExtendDataKeyAndValueType(string key, Type valueType);

        void AddExtendData(string key, object value);
    }

    /// <summary>
    /// Where an image stands in a video.
    /// </summary>
    public interface IImageContinuityExtraInfo
    {
        bool IsVideo { get; }

        string CaseId { get; }

        string DataId { get; }

        /// <summary>
        /// The frame's time stamp in seconds.
        /// </summary>
        double FrameTimeStamp { get; }
    }

    public interface IImageMeasuringScaleExtraInfo
    {
    }

    /// <summary>
    /// One request queued in a task.
    /// </summary>
    public interface ITaskInput
    {
        IRawImage Image { get; }

        DateTime EnqueueTime { get; }

        string RequestId { get; }

        IUltrasoundImageRegion UltrasoundImageRegion { get; }

        IImageContinuityExtraInfo ContinuityExtraInfo { get; }

        IImageMeasuringScaleExtraInfo MeasuringScaleExtraInfo { get; }

        Dictionary<string, IDetectedObject[]> RecognizedObjects { get; }
    }

    #endregion

    #region tasks, modules and networks

    public interface ITask
    {
    }

    public interface IModule
    {
    }

    /// <summary>
    /// Something that processes input data on its own threads and reports when it is done.
    /// </summary>
    public interface ITaskContainer
    {
        string Name { get; }

        IReadOnlyDictionary<string, ILabelGroup> ResultKeyAndLabelGroups { get; }

        string AddProcessRequest(IInputData input);

        event EventHandler<KeyValuePair<string, IInputData>> NotifyProcessFinish;

        event EventHandler<LogEventArgs> NotifyLog;
    }

    public interface IInferenceNetwork : IDisposable
    {
        /// <summary>
        /// An independent instance of the same network.
        /// </summary>
        IInferenceNetwork Clone();

        IDetectedObject[] Process(InferenceNetworkInputImage image);
    }

    #endregion
}

namespace AI.Common.Interface.Calculator
{
}

namespace AI.Common.Interface.InferenceNetwork
{
}
