/*
 * Bundles one image with its request id, enqueue time, ultrasound region, continuity and
 * measuring-scale extras, and the objects already recognized on it into one ITaskInput. The
 * constructor stores each argument in a protected field, and the public properties only read those
 * fields back, so outside code cannot reassign them while derived classes can.
 */
using System;
using System.Collections.Generic;
using AI.Common.Interface;
using Microsoft.ML.OnnxRuntime;
using System.Numerics;

namespace AI.Common.Implements
{
    public class TaskInput : ITaskInput
    {
        public IRawImage Image => _image;
        public DateTime EnqueueTime => _enqueueTime;
        public string RequestId => _requestId;
        public IUltrasoundImageRegion UltrasoundImageRegion => _ultrasoundImageRegion;
        public IImageContinuityExtraInfo ContinuityExtraInfo => _continuityExtraInfo;
        public IImageMeasuringScaleExtraInfo MeasuringScaleExtraInfo => _measuringScaleExtraInfo;
        public Dictionary<string, IDetectedObject[]> RecognizedObjects => _recognizedObjects;
        protected IRawImage _image;
        protected string _requestId;
        protected DateTime _enqueueTime;
        protected IUltrasoundImageRegion _ultrasoundImageRegion;
        protected IImageContinuityExtraInfo _continuityExtraInfo;
        protected IImageMeasuringScaleExtraInfo _measuringScaleExtraInfo;
        protected Dictionary<string, IDetectedObject[]> _recognizedObjects;

        public TaskInput(IRawImage image, Dictionary<string, IDetectedObject[]> recognizedObjects, DateTime enqueueTime, string requestId, IUltrasoundImageRegion ultrasoundImageRegion, IImageContinuityExtraInfo continuityExtraInfo, IImageMeasuringScaleExtraInfo measuringScaleExtraInfo)
        {
            // No argument is checked for null; a null is stored as is and returned by its
            // property.
            _image = image;
            _ultrasoundImageRegion = ultrasoundImageRegion;
            // The dictionary is stored by reference, not copied, so later changes the caller makes
            // to it show through RecognizedObjects.
            _recognizedObjects = recognizedObjects;
            _enqueueTime = enqueueTime;
            _requestId = requestId;
            _continuityExtraInfo = continuityExtraInfo;
            _measuringScaleExtraInfo = measuringScaleExtraInfo;
        }
    }
}
