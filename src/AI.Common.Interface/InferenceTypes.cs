/*
 * Plain data types for post-processing inference output: area limits and lesion-count settings
 * that turn one class of a segmentation mask into lesions, a struct laid out for native code to
 * fill with contour overlap and distance figures, and the settings of a YOLO detector's
 * post-processing. None of them check their values. The YOLO settings are fixed once by the
 * constructor, while the other types can be changed after creation.
 */
using System.Collections.Generic;

namespace AI.Common.Interface
{
    /// <summary>
    /// A limit of a lesion's area.
    /// </summary>
    public class LesionAreaRequirement
    {
        public EnumLesionAreaThresholdType LesionAreaThresholdType { get; set; }

        /// <summary>
        /// The minimum and maximum are stored as given; nothing checks that the minimum is at most
        /// the maximum, or that either is positive.
        /// </summary>
        public float LesionMinArea { get; set; }

        public float LesionMaxArea { get; set; }
    }

    /// <summary>
    /// How the mask of one class of a semantic segmentation network turns into lesions.
    /// </summary>
    public class SemanticSegmentationPostProcessParams
    {
        /// <summary>
        /// Starts at 1, so unless this is set, at most one lesion per class is expected.
        /// </summary>
        public int MaxLesionCount { get; set; } = 1;

        /// <summary>
        /// Starts as an empty list rather than null; the setter can still replace it with any list,
        /// null included.
        /// </summary>
        public List<LesionAreaRequirement> LesionAreaRequirements { get; set; } = new List<LesionAreaRequirement>();
    }

    /// <summary>
    /// The overlap and distance between contours, filled by native code (the field order is the native one).
    /// </summary>
    public struct StructCppContourIouIosDistanceInfo
    {
        public float iouRatio;
        public float ios1Ratio;
        public float ios2Ratio;
        public float shortestDistance;
        /// <summary>
        /// Unlike the float ratios above, the per-axis distances are whole numbers; being a struct,
        /// each assignment copies all six fields, so results must be read from the instance the
        /// native call filled.
        /// </summary>
        public int xDirectionDistance;
        public int yDirectionDistance;
    }

    /// <summary>
    /// The settings of a YOLO detector's output post-processing.
    /// </summary>
    public class YoloMetas
    {
        /// <summary>
        /// Every property is get-only and set only by the constructor, so an instance cannot change
        /// after it is built.
        /// </summary>
        public int AllBoxesNums { get; }
        public int ClassesNums { get; }
        public int BatchSize { get; }
        public int MaxDet { get; }
        public int ErrorMsgMaxLen { get; }
        public int ModelInputWidth { get; }
        public int ModelInputHeight { get; }
        public float BoxConfThres { get; }
        public float ClsConfThres { get; }
        public float MinBoxRatio { get; }
        public int PostProcessTopk { get; }
        public bool EnableIouFilt { get; }
        public bool EnableIosFilt { get; }
        public float IouFltth { get; }
        public float IosFltth { get; }
        public bool EnableUnion { get; }
        public float UnionIouTh { get; }
        public float UnionIosTh { get; }
        public float UnionUoBth { get; }
        public bool EnableIouFiltDiffCls { get; }
        public bool EnableIosFiltDiffCls { get; }
        public float IouFltthDiffCls { get; }
        public float IosFltthDiffCls { get; }

        /// <summary>
        /// All 23 arguments are positional, and many neighbours share a type (runs of floats and
        /// bools), so a mix-up in their order still compiles.
        /// </summary>
        public YoloMetas(int allBoxesNums, int classesNums, int batchSize, int maxDet, int errorMsgMaxLen, int modelInputWidth, int modelInputHeight,
            float boxConfThres, float clsConfThres, float minBoxRatio, int postProcessTopk, bool enableIouFilt, bool enableIosFilt, float iouFltth, float iosFltth,
            bool enableUnion, float unionIouTh, float unionIosTh, float unionUoBth, bool enableIouFiltDiffCls, bool enableIosFiltDiffCls, float iouFltthDiffCls, float iosFltthDiffCls)
        {
            // Each argument is copied straight into its property with no range check, so zero or
            // negative sizes and thresholds are kept as passed.
            AllBoxesNums = allBoxesNums;
            ClassesNums = classesNums;
            BatchSize = batchSize;
            MaxDet = maxDet;
            ErrorMsgMaxLen = errorMsgMaxLen;
            ModelInputWidth = modelInputWidth;
            ModelInputHeight = modelInputHeight;
            BoxConfThres = boxConfThres;
            ClsConfThres = clsConfThres;
            MinBoxRatio = minBoxRatio;
            PostProcessTopk = postProcessTopk;
            EnableIouFilt = enableIouFilt;
            EnableIosFilt = enableIosFilt;
            IouFltth = iouFltth;
            IosFltth = iosFltth;
            EnableUnion = enableUnion;
            UnionIouTh = unionIouTh;
            UnionIosTh = unionIosTh;
            UnionUoBth = unionUoBth;
            EnableIouFiltDiffCls = enableIouFiltDiffCls;
            EnableIosFiltDiffCls = enableIosFiltDiffCls;
            IouFltthDiffCls = iouFltthDiffCls;
            IosFltthDiffCls = iosFltthDiffCls;
        }
    }
}
