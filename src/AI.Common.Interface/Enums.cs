namespace AI.Common.Interface
{
    /// <summary>
    /// Severity of a log message.
    /// </summary>
    public enum EnumLogType
    {
        Debug,
        Warning,
        Error
    }

    /// <summary>
    /// Pixel layout of a raw image.
    /// </summary>
    public enum EnumColorType
    {
        /// <summary>
        /// 1 byte per pixel.
        /// </summary>
        EnumImageTypeGray8,

        /// <summary>
        /// 3 bytes per pixel, in B,G,R order.
        /// </summary>
        EnumImageTypeRGB24,

        /// <summary>
        /// 4 bytes per pixel, in B,G,R,A order.
        /// </summary>
        EnumImageTypeRGB32
    }

    /// <summary>
    /// Units of the measure values.
    /// </summary>
    public enum EnumMeasureUnitNames
    {
        Centimeter,
        Millimeter,
        Meter,
        SquareCentimeter,
        SquareMillimeter,
        SquareMeter,
        CubicCentimeter,
        CubicMillimeter,
        CubicMeter,
        MilliLiter,
        Liter,
        Degree,
        Radian,
        Ratio,
        Percent
    }

    /// <summary>
    /// Malignant degree of a lesion.
    /// </summary>
    public enum EnumLesionMalignantDegree
    {
        Benign,
        Malignant
    }

    /// <summary>
    /// Scope a lesion involves.
    /// </summary>
    public enum EnumLesionInvolvedScope
    {
        Local,
        Diffuse
    }

    /// <summary>
    /// How a lesion area limit is given: in pixels or as a ratio, in the mask or in the original image.
    /// </summary>
    public enum EnumLesionAreaThresholdType
    {
        PixelInMask,
        RatioInMask,
        PixelInOrigImg,
        RatioInOrigImg
    }

    /// <summary>
    /// The items of one row of an object detection output.
    /// </summary>
    public enum EnumObjectDetectionOutputDataType
    {
        ClassId,
        Confidence,
        NormBoxLeft,
        NormBoxTop,
        NormBoxRight,
        NormBoxBottom
    }

    /// <summary>
    /// The device to run an inference network on.
    /// </summary>
    public enum EnumDeviceType
    {
        CPU
    }

    /// <summary>
    /// Keys of the inference configurations.
    /// </summary>
    public enum EnumInferenceConfigKey
    {
        NumCPU
    }

    /// <summary>
    /// Axis order of a tensor (its values cross into native code).
    /// </summary>
    public enum EnumAxisOrder
    {
        CHW = 0,
        HWC = 1
    }

    /// <summary>
    /// How the mean value is found (its values cross into native code).
    /// </summary>
    public enum EnumMeanValueType
    {
        CalcMeanImage = 0,
        CalcMeanPerChannel = 1,
        UseDefinedData = 2
    }

    /// <summary>
    /// How the scale value is found (its values cross into native code).
    /// </summary>
    public enum EnumScaleValueType
    {
        CalcStdImage = 0,
        CalcStdPerChannel = 1,
        ConstantScale = 2
    }

    /// <summary>
    /// Normalization of the input tensor (its values cross into native code).
    /// </summary>
    public enum EnumNormalizationType
    {
        None = 0,
        MinMaxScalingImage = 1
    }

    /// <summary>
    /// Channel order of the input tensor.
    /// </summary>
    public enum EnumChannelOrder
    {
        RGB = 0,
        BGR = 1
    }

    /// <summary>
    /// How an image is fitted into the network input size.
    /// </summary>
    public enum EnumResizeMode
    {
        Warp,
        FitLargeSizeAndPad,
        FitSmallSizeAndCrop
    }

    /// <summary>
    /// Interpolation of a resize.
    /// </summary>
    public enum EnumResizeMethod
    {
        Bilinear
    }
}
