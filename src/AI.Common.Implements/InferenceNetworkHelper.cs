/*
 * Turns raw ONNX model outputs into lists of IDetectedObject. It also reads and hash-checks
 * encrypted network files and checks that an InferenceSession's tensor names, element types and
 * shapes match what the caller expects. Most of the geometry runs in two native libraries reached
 * through P/Invoke. The managed methods flatten contours into one packed Point2D array plus a
 * per-contour length array, and pin every buffer with GCHandle for the native call. They then
 * rebuild SimpleContour objects by walking the lengths the call returns. DenormBox and
 * DenormContour map network-input coordinates back to the original image through MoldedImageMetas.
 */
using AI.Common.Interface;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AI.Common.Implements
{
    /// <summary>
    /// Holds no instance state: every member is static or a nested interop type, so methods can be
    /// called in any order and share nothing between calls.
    /// </summary>
    public class InferenceNetworkHelper
    {

        /// <summary>
        /// Marshaled to native code as the underlying int inside StructContourStatus, so the member
        /// order (Keep = 0, Remove = 1, Modify = 2) is part of the contract with
        /// PostProcessContourWrap and must not be reordered.
        /// </summary>
        internal enum EnumContourStatus
        {
            /// <summary>
            /// Keep the contour unchanged.
            /// </summary> 
            Keep,
            /// <summary>
            /// Remove the contour.
            /// </summary>
            Remove,
            /// <summary>
            /// Generate a new contour.
            /// </summary>
            Modify
        }

        /// <summary>
        /// One element per detected object in the array pinned for PostProcessContourWrap; after
        /// the call the managed side reads Status, CtrLen and the points behind CtrPts back out of
        /// the same pinned memory.
        /// </summary>
        internal struct StructContourStatus
        {
            /// <summary>
            /// Set to Keep before the native call; the post-call loop treats Remove as drop and
            /// Modify as rebuild the contour from CtrPts.
            /// </summary>
            public EnumContourStatus Status;
            /// <summary>
            /// Number of valid points behind CtrPts; the caller reads this field again after the
            /// call and copies exactly that many points, so it may change on the native side.
            /// </summary>
            public int CtrLen;
            /// <summary>
            /// Address of a pinned Point2D array allocated with twice the original point count; it
            /// stays valid only while the matching handle in pinnedPointRoot is allocated.
            /// </summary>
            public IntPtr CtrPts;
        }

        /// <summary>
        /// Passed by value to PostProcessOneMaskForSemanticSeg; the four area bounds are the
        /// intersection of every LesionAreaRequirements entry for one label, and MaxNumContour is
        /// also the length of the contourLen and confidence arrays handed over with it.
        /// </summary>
        internal struct StructContourSelectParam
        {
            //! min area of contour in (spatial) normalized output tensor
            public int ContMinAreaInMask;
            //! max area of contour in (spatial) normalized output tensor
            public int ContMaxAreaInMask;
            //! min area of contour in original image
            public int ContMinAreaInOrigImg;
            //! max area of contour in original image
            public int ContMaxAreaInOrigImg;
            //! maximum lesion number
            public int MaxNumContour;
        }

        /// <summary>
        /// Describes the pixel buffer handed to the native mask painter; Stride is filled as Width
        /// * BytesPerPixel, so rows are expected to be packed with no padding.
        /// </summary>
        internal struct StructImageInfo
        {
            //! image width
            public int Width;
            //! image height
            public int Height;
            //! row stride, in bytes
            public int Stride;
            //! channel number, e.g., 1, 3, 4
            public int Channel;
        }

        /// <summary>
        /// Passed by value to native code, so field order and the int types must stay in step with
        /// the native definition; GenericSemanticSegmentationPostProcess assigns every field one by
        /// one from MoldedImageMetas.
        /// </summary>
        internal struct StructMoldedImageMetas
        {
            //! image height fed to semantic segmentation network
            public int NetImgInputHeight;
            //! image width fed to semantic segmentation network
            public int NetImgInputWidth;
            //! original input image height
            public int OrigImgHeight;
            //! original input image width
            public int OrigImgWidth;
            //! y-direction coordinates in original input image where ROI begins
            public int RoiRectTop;
            //! x-direction coordinates in original input image where ROI begins
            public int RoiRectLeft;
            //! height of ROI
            public int RoiRectHeight;
            //! width of ROI
            public int RoiRectWidth;
            //! y-direction coordinates in uniformly resized image where padding operation begins
            public int MoldTop;
            //! x-direction coordinates in uniformly resized image where padding operation begins
            public int MoldLeft;
            //! height of image uniformly resized from original image
            public int MoldHeight;
            //! width of image uniformly resized from original image
            public int MoldWidth;
        }

        /// <summary>
        /// Takes one label's probability map (NetImgInputHeight * NetImgInputWidth floats) and, on
        /// success, fills contourLen per contour, the packed points behind contourPoints and one
        /// confidence per contour; the caller reads the points back in contourLen order and throws
        /// when it returns false.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessOneMaskForSemanticSeg(IntPtr origMaskData, StructMoldedImageMetas imageMetas, float threshold, StructContourSelectParam contourSelectParam,
                                                        int[] contourLen, IntPtr contourPoints, float[] confidence);
        /// <summary>
        /// Receives the pinned pixel buffer of an image plus contours packed as lengths and
        /// consecutive points; it returns nothing, so any effect is in the buffers passed to it.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void GenMaskOnImageAccordingToContours(IntPtr origImageDataP, StructImageInfo imageInfo, int numContour, int[] contourLen, IntPtr contourPoints, int kernelSize);

        /// <summary>
        /// Merges packed input contours that each carry a label, score and priority; numContourDst
        /// is passed by ref to receive the output contour count, and contourPointsDstArrayMaxSize
        /// tells the native side how many Point2D slots the output buffer holds.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessContourMerge(int numContourSrc, IntPtr contourPointsSrc, int[] contourLenSrc, int[] labelPerContourSrc, float[] confidencePerContourSrc, int[] priorityPerContourSrc, int imgWidth, int imgHeight, int kernel, ref int numContourDst, IntPtr contourPointsDst, int[] contourLenDst, int[] labelPerContourDst, float[] confidencePerContourDst, int contourPointsDstArrayMaxSize);


        /// <summary>
        /// The info array is marshaled [In, Out], so the native results are copied back into the
        /// caller's array; both callers size it to one element when contours1AsGroup is true and to
        /// numContourSrc1 elements otherwise.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool PostProcessContourShortestDistanceAndIouIos(int numContourSrc1, IntPtr contourPointsSrc1, int[] contourLen1,
                                                                    IntPtr contourPointsSrc2, int oneContourLen2, int imgWidth, int imgHeight, 
                                                                    bool contours1AsGroup, [In,Out] StructCppContourIouIosDistanceInfo[] contourIouIosDistanceInfos);

        /// <summary>
        /// Works in place on the pinned StructContourStatus array and the point buffers its CtrPts
        /// fields point to; the managed caller reads the changes straight from that memory once the
        /// call returns true.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool PostProcessContourWrap(IntPtr contourStatusArray, int numContour, int imgHeight, int imgWidth);


        /// <summary>
        /// The struct goes by value, but its IntPtr fields point into pinned managed arrays, so the
        /// selected boxes come back through the array behind OutputResult rather than through the
        /// struct.
        /// </summary>
        [DllImport("YOLOOutputPostProcessUtil", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool SelectNeededBoxes(YoloDetectInput input);


        /// <summary>
        /// Decodes a flat detection tensor in which each object takes objectDetectionDataLength
        /// consecutive floats and the dictionary gives the offset of each field inside a row. Every
        /// row is mapped to the original image by DenormBox, and rows whose box ends up empty are
        /// dropped. A missing key in objectDetectionDataOrders raises KeyNotFoundException before
        /// any row is read.
        /// </summary>
        internal static List<IDetectedObject> GenericObjectDetectionPostProcess(ILabelGroup labelGroup, IList<float> detections,
                                                                                MoldedImageMetas imageMetas, Dictionary<EnumObjectDetectionOutputDataType, int> objectDetectionDataOrders, 
                                                                                int objectDetectionDataLength)
        {
            List<IDetectedObject> detectedObjects = new List<IDetectedObject>();

            // All six field offsets must be present and smaller than objectDetectionDataLength, or
            // the row reads below land in the neighbouring row or past the end of the list.
            int classIdOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.ClassId];
            int confidenceOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.Confidence];
            int normLeftOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxLeft];
            int normTopOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxTop];
            int normRightOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxRight];
            int normBottomOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxBottom];

            // Integer division drops any trailing partial row: with Count = 13 and a row length of
            // 6, two objects are read and the last float is ignored.
            int detectionObjectsCount = detections.Count / objectDetectionDataLength;
            for(int i = 0; i < detectionObjectsCount; i++)
            {
                // The class id is stored as a float and the cast truncates toward zero, so 2.9
                // becomes label 2.
                int classId = (int)detections[i * objectDetectionDataLength + classIdOrder];
                float confidence = detections[i * objectDetectionDataLength + confidenceOrder];
                float normLeft = detections[i * objectDetectionDataLength + normLeftOrder];
                float normTop = detections[i * objectDetectionDataLength + normTopOrder];
                float normRight = detections[i * objectDetectionDataLength + normRightOrder];
                float normBottom = detections[i * objectDetectionDataLength + normBottomOrder];

                // DenormBox returns a default Rect when the box collapses after clamping to the
                // ROI, which is how boxes outside the ROI or zero-width boxes are filtered out
                // here.
                Rect rect = DenormBox(normLeft, normTop, normRight, normBottom, imageMetas);
                if (!rect.IsEmpty())
                {
                    IDetectedObject detectedObject = new DetectedObject(labelGroup.GetLabel(classId), confidence, rect);
                    detectedObjects.Add(detectedObject);
                }
            }
            return detectedObjects;
        }



        /// <summary>
        /// Resolves the network file path, checks its content hash against netHashCode and returns
        /// the AES-decrypted bytes. A mismatch or a missing file throws instead of returning data.
        /// </summary>
        public static byte[] ReadNetworkDataFromFile(string netsDir, string netFileName, string netHashCode)
        {
            string netFilePath;
            // An existing netsDir wins even if the file is not inside it; in that case the lookup
            // does not fall back to the other locations and the existence check below throws.
            if (System.IO.Directory.Exists(netsDir))
            {
                netFilePath = System.IO.Path.Combine(netsDir, netFileName);
            }
            else if (System.IO.File.Exists(netFileName))
            {
                netFilePath = netFileName;
            }
            else
            {
                // Last resort: a Networks folder under the application base directory.
                netFilePath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Networks"), netFileName);
            }
            if (!System.IO.File.Exists(netFilePath))
            {
                // Logs all three candidate inputs before throwing, so a failed lookup can be
                // traced back to which branch picked the path.
                LogHelper.ErrorLog(new string[] { "InferenceNetworkUtils.Failed to load network:", "DstDir:" + netsDir, 
                                                            "NetFileName:" + netFileName, "NetFilePath:" + netFilePath });
                throw new System.IO.FileNotFoundException("Failed to load network:" + netFileName.ToString() + " from:" + netFilePath + ".");
            }

            var data = System.IO.File.ReadAllBytes(netFilePath);
            // The hash is taken over the file bytes as stored, before decryption, and
            // string.Equals is an ordinal, case-sensitive comparison, so netHashCode must match
            // CryptoHelper.ComputeHashCode's exact text format.
            if (!string.Equals(CryptoHelper.ComputeHashCode(data), netHashCode))
            {
                throw new ArgumentException("Unexpected parameter data file(" + netFilePath +  ") for the current version of AIDiagSystem", "netFilePath");
            }
            return CryptoHelper.AESDecrypt(data);
        }

        /// <summary>
        /// Runs once per label channel of a segmentation output. Labels without a postProcessParams
        /// entry are skipped. For the others, the area limits are intersected and the channel is
        /// copied out of the tensor in CHW or HWC order. The native routine then thresholds it at
        /// 0.5 and returns contours, each of which becomes a DetectedObject with its own
        /// confidence. When doWrapContourProcess is set, all objects from every label pass through
        /// PostProcessContourWrap together, which may keep, replace or remove each one.
        /// </summary>
        public static List<IDetectedObject> GenericSemanticSegmentationPostProcess(ILabelGroup labelGroup, float[] detectedResults, EnumAxisOrder axisOrder, MoldedImageMetas imageMetas, int modelLabelCount, 
                                                                    Dictionary<int, SemanticSegmentationPostProcessParams> postProcessParams, bool doWrapContourProcess = false)
        {
            List<IDetectedObject> detectedObjects = new List<IDetectedObject>();
            // Number of pixels in one label plane of the network output; the offsets, the length
            // check and the mask-area limits are all based on it.
            int netImgInputArea = imageMetas.NetImgInputHeight * imageMetas.NetImgInputWidth;

            // The tensor must hold at least one full plane per label; for a 256x256 input with 3
            // labels that is 196608 floats, and any extra floats are ignored.
            if (detectedResults.Length < netImgInputArea * modelLabelCount)
            {
                throw new ArgumentException("detectedResults", "Unexpected mask data length, the expected mask data length is no less than " + (netImgInputArea * modelLabelCount) + ", but got:" + detectedResults.Length);
            }

            // Also the upper bound for original-image area limits and the capacity of the contour
            // point buffer below.
            int origImgArea = imageMetas.OrigImgWidth * imageMetas.OrigImgHeight;

            for (int modelLabelIndex = 0; modelLabelIndex < modelLabelCount; modelLabelIndex++)
            {
                // A label with no parameters, for example one the caller does not want reported,
                // yields no objects at all.
                if(!postProcessParams.ContainsKey(modelLabelIndex))
                {
                    continue;
                }
                // Every field is assigned explicitly so the local struct is definitely assigned
                // before it is passed; a field added to StructMoldedImageMetas must also be set
                // here or the call will not compile.
                StructMoldedImageMetas structImageMetas;
                structImageMetas.NetImgInputHeight = imageMetas.NetImgInputHeight;
                structImageMetas.NetImgInputWidth = imageMetas.NetImgInputWidth;
                structImageMetas.OrigImgHeight = imageMetas.OrigImgHeight;
                structImageMetas.OrigImgWidth = imageMetas.OrigImgWidth;
                structImageMetas.MoldHeight = imageMetas.MoldHeight;
                structImageMetas.MoldWidth = imageMetas.MoldWidth;
                structImageMetas.MoldLeft = imageMetas.MoldLeft;
                structImageMetas.MoldTop = imageMetas.MoldTop;
                structImageMetas.RoiRectLeft = imageMetas.ROIRectLeft;
                structImageMetas.RoiRectTop = imageMetas.ROIRectTop;
                structImageMetas.RoiRectWidth = imageMetas.ROIRectWidth;
                structImageMetas.RoiRectHeight = imageMetas.ROIRectHeight;

                // Start with the widest range, [0, whole image] and [0, whole mask], and narrow
                // it: each requirement raises the minimum with Math.Max and lowers the maximum
                // with Math.Min, so several entries of the same kind combine as an intersection.
                Int32 contourMinAreaInOrigImage = 0;
                Int32 contourMaxAreaInOrigImage = origImgArea;
                Int32 contourMinAreaInMaskBeforeProc = 0;
                Int32 contourMaxAreaInMaskBeforeProc = netImgInputArea;

                var selectParam = postProcessParams[modelLabelIndex].LesionAreaRequirements;

                foreach (var areaLimits in selectParam)
                {
                    switch (areaLimits.LesionAreaThresholdType)
                    {
                        case EnumLesionAreaThresholdType.PixelInMask:
                            // Example: PixelInMask min 50 and RatioInMask min 0.001 on a 256x256
                            // mask give max(50, 65) = 65 as the minimum mask area.
                            contourMinAreaInMaskBeforeProc = Math.Max(contourMinAreaInMaskBeforeProc, (int)areaLimits.LesionMinArea);
                            contourMaxAreaInMaskBeforeProc = Math.Min(contourMaxAreaInMaskBeforeProc, (int)areaLimits.LesionMaxArea);
                            break;
                        case EnumLesionAreaThresholdType.RatioInMask:
                            // Ratios are multiplied by the plane area and truncated toward zero by
                            // the int cast, so 0.0015 * 65536 = 98.3 becomes 98.
                            contourMinAreaInMaskBeforeProc = Math.Max(contourMinAreaInMaskBeforeProc, (int)(areaLimits.LesionMinArea * netImgInputArea));
                            contourMaxAreaInMaskBeforeProc = Math.Min(contourMaxAreaInMaskBeforeProc, (int)(areaLimits.LesionMaxArea * netImgInputArea));
                            break;
                        case EnumLesionAreaThresholdType.PixelInOrigImg:
                            contourMinAreaInOrigImage = Math.Max(contourMinAreaInOrigImage, (int)areaLimits.LesionMinArea);
                            contourMaxAreaInOrigImage = Math.Min(contourMaxAreaInOrigImage, (int)areaLimits.LesionMaxArea);
                            break;
                        case EnumLesionAreaThresholdType.RatioInOrigImg:
                            // Same conversion for the original image, based on OrigImgWidth *
                            // OrigImgHeight; requirement types not listed in the switch leave the
                            // limits unchanged.
                            contourMinAreaInOrigImage = Math.Max(contourMinAreaInOrigImage, (int)((areaLimits.LesionMinArea * origImgArea)));
                            contourMaxAreaInOrigImage = Math.Min(contourMaxAreaInOrigImage, (int)((areaLimits.LesionMaxArea * origImgArea)));
                            break;
                    }
                }

                StructContourSelectParam contourSelectParam = new StructContourSelectParam
                {
                    ContMinAreaInMask = contourMinAreaInMaskBeforeProc,
                    ContMaxAreaInMask = contourMaxAreaInMaskBeforeProc,
                    ContMinAreaInOrigImg = contourMinAreaInOrigImage,
                    ContMaxAreaInOrigImg = contourMaxAreaInOrigImage,
                    MaxNumContour = postProcessParams[modelLabelIndex].MaxLesionCount
                };

                // contourLen and confidence get one slot per allowed contour (MaxLesionCount), and
                // the point buffer gets one Point2D per original-image pixel, which is the most
                // points the native call can write into it.
                var contourLen = new int[postProcessParams[modelLabelIndex].MaxLesionCount];
                var contourPoints = new Point2D[origImgArea];
                var confidence = new float[postProcessParams[modelLabelIndex].MaxLesionCount];

                // Buffer.BlockCopy works in bytes, so the float size (4) converts plane offsets
                // and lengths from elements to bytes.
                int confSize = Marshal.SizeOf(typeof(Single));
                float[] data = new float[netImgInputArea];
                if (axisOrder == EnumAxisOrder.CHW)
                {
                    // CHW layout stores each label plane contiguously: with a 4-pixel plane, label
                    // 2 occupies floats 8..11, which is byte offset 32 and 16 bytes long.
                    Buffer.BlockCopy(detectedResults, modelLabelIndex * netImgInputArea * confSize, data, 0, netImgInputArea * confSize);
                }
                else
                {
                    for (int i = 0; i < netImgInputArea; i++)
                    {
                        // HWC layout interleaves labels per pixel, so this label's value for pixel
                        // i sits at i * modelLabelCount + modelLabelIndex.
                        data[i] = detectedResults[i * modelLabelCount + modelLabelIndex];
                    }
                }

                // Both arrays are pinned so the GC cannot move them while native code holds their
                // addresses; the handles are freed right after the call and before the success
                // check, so a failure does not leave them pinned.
                var origMaskDataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                IntPtr origMaskDataIntPtr = origMaskDataHandle.AddrOfPinnedObject();

                var contourPointsHandle = GCHandle.Alloc(contourPoints, GCHandleType.Pinned);
                IntPtr contourPointsIntPtr = contourPointsHandle.AddrOfPinnedObject();

                // The probability threshold is fixed at 0.5 here rather than taken from
                // postProcessParams.
                bool success = PostProcessOneMaskForSemanticSeg(origMaskDataIntPtr, structImageMetas, 0.5f, contourSelectParam, contourLen, contourPointsIntPtr, confidence);
                if (origMaskDataHandle.IsAllocated) origMaskDataHandle.Free();
                if (contourPointsHandle.IsAllocated) contourPointsHandle.Free();
                if (!success)
                {
                    throw new Exception("Failed at calling PostProcessOneMaskForSemanticSeg.");
                }

                // The native side packs contour points back to back; index is the running offset
                // into contourPoints and advances only for slots with a positive length. Example:
                // lengths [4, 3, 0] give points 0..3, then 4..6, and the third slot yields
                // nothing.
                int index = 0;
                for (int i = 0; i < postProcessParams[modelLabelIndex].MaxLesionCount; i++)
                {
                    int pointNum = contourLen[i];
                    if (pointNum > 0)
                    {
                        Point2D[] detectedContourPoints = new Point2D[pointNum];
                        for (int j = 0; j < pointNum; j++)
                        {
                            detectedContourPoints[j] = contourPoints[j + index];
                        }
                        index += pointNum;


                        SimpleContour contour = new SimpleContour(new ContourPoints(detectedContourPoints));
                        var rect = contour.BoundingBox;
                        // The confidence array is indexed by the same slot i as contourLen, so
                        // skipped zero-length slots do not shift which score belongs to which
                        // contour.
                        var score = confidence[i];


                        // The label comes from the channel index, so channel order must match
                        // labelGroup's label indexes; the box is taken from the contour's
                        // BoundingBox.
                        IDetectedObject detectedObject = new DetectedObject(labelGroup.GetLabel(modelLabelIndex), score, rect, contour);
                        detectedObjects.Add(detectedObject);

                    }
                }
            }

            // The wrap pass sees objects of all labels in one array, in the order they were added:
            // by label index, then by native contour slot.
            if(doWrapContourProcess)
            {
                StructContourStatus[] contourStatus = new StructContourStatus[detectedObjects.Count];
                GCHandle[] pinnedPointRoot = new GCHandle[detectedObjects.Count];
                for (int i = 0; i < detectedObjects.Count; i++)
                {
                    StructContourStatus status = new StructContourStatus();
                    status.Status = EnumContourStatus.Keep;

                    // Only the first outer contour of each object is sent; objects built above
                    // always have exactly one.
                    int ctrLen = detectedObjects[i].Contour.OuterContours[0].Points.Length;
                    status.CtrLen = ctrLen;

                    Point2D[] ctrPoints = new Point2D[ctrLen * 2];   // In wrap contour process, the points may be doubled
                    for (int j = 0; j < ctrLen; j++)
                    {
                        ctrPoints[j] = detectedObjects[i].Contour.OuterContours[0].Points[j];
                    }
                    // The handles are kept in pinnedPointRoot instead of being freed here, because
                    // the native call may write new points into these buffers and the results are
                    // read through the handles after it returns.
                    var ctrPtsHandle = GCHandle.Alloc(ctrPoints, GCHandleType.Pinned);
                    var ctrPtsIntPtr = ctrPtsHandle.AddrOfPinnedObject();
                    pinnedPointRoot[i] = ctrPtsHandle;
                    status.CtrPts = ctrPtsIntPtr;
                    contourStatus[i] = status;
                }
                // StructContourStatus holds only an enum, an int and an IntPtr, so the pinned
                // array is the actual managed memory; the Status and CtrLen changes the native
                // call makes are visible in contourStatus afterwards.
                var contStatusHandle = GCHandle.Alloc(contourStatus, GCHandleType.Pinned);
                bool succ = PostProcessContourWrap(contStatusHandle.AddrOfPinnedObject(), detectedObjects.Count,
                                                            imageMetas.OrigImgHeight, imageMetas.OrigImgWidth);
                if (contStatusHandle.IsAllocated) contStatusHandle.Free();
                if (!succ)
                {
                    // On failure the per-contour point buffers are unpinned before throwing; on
                    // success they stay pinned until every Modify entry has been copied out.
                    foreach (GCHandle handle in pinnedPointRoot)
                    {
                        handle.Free();
                    }
                    throw new Exception("Failed at calling PostProcessContourWrap!");
                }
                else
                {
                    List<int> removeIndexes = new List<int>();
                    for (int i = 0; i < contourStatus.Length; i++)
                    {
                        var status = contourStatus[i];
                        // Removals are only recorded here so that indexes in contourStatus and
                        // detectedObjects stay aligned while the loop runs.
                        if (status.Status == EnumContourStatus.Remove)
                        {
                            removeIndexes.Add(i);
                            continue;
                        }
                        else if (status.Status == EnumContourStatus.Modify)
                        {
                            // Reads status.CtrLen points from a buffer that holds twice the
                            // original count, using the length the native call left in the struct.
                            Point2D[] ctrPts = new Point2D[status.CtrLen];
                            // The handle's Target is the same array whose address went into
                            // CtrPts, so it holds whatever the native call wrote.
                            Point2D[] pointsInArray = (Point2D[])pinnedPointRoot[i].Target;
                            for (int j = 0; j < status.CtrLen; j++)
                            {
                                ctrPts[j].X = pointsInArray[j].X;
                                ctrPts[j].Y = pointsInArray[j].Y;
                            }
                            var newContour = new SimpleContour(new ContourPoints(ctrPts));

                            var rect = newContour.BoundingBox;
                            var score = detectedObjects[i].Score;
                            // The replacement keeps the original label and score; only the contour
                            // and the bounding box derived from it change.
                            var detectedObject = new DetectedObject(detectedObjects[i].Label, score, rect, newContour);
                            detectedObjects[i] = detectedObject;
                        }
                    }
                    // Unpinned only after the Modify branch has copied its points, since Target
                    // must still refer to the written buffers.
                    foreach (GCHandle handle in pinnedPointRoot)
                    {
                        handle.Free();
                    }
                    if (removeIndexes.Count > 0)
                    {
                        // Sorting descending means each RemoveAt leaves the lower indexes
                        // untouched: removing [1, 3] from five objects deletes index 3 first and
                        // then 1.
                        removeIndexes.Sort((int x, int y) => -x.CompareTo(y));
                        foreach (var index in removeIndexes)
                        {
                            detectedObjects.RemoveAt(index);
                        }
                    }
                }
            }
            return detectedObjects;
        }

        /// <summary>
        /// Keeps only the detections that lie sufficiently inside the input image's first ROI. The
        /// outer contours of ROIs[0] are flattened into one group, and each detection is compared
        /// against that group by the native distance/IoU/IoS routine. The detection is kept when
        /// ios2Ratio is at least ios2Threshold. Detections without a contour are compared through
        /// the four corners of their bounding box. When there is no ROI, the input list itself is
        /// returned; otherwise a new list of new DetectedObject instances is built.
        /// </summary>
        public static List<IDetectedObject> PostProcessRemoveOutOfRangeContours(InferenceNetworkInputImage image, List<IDetectedObject> detectedResults, MoldedImageMetas imageMetas, float ios2Threshold = 0.6f)
        {
            if (image.ROIs == null || image.ROIs.Length == 0)
            {
                return detectedResults;
            }

            List<IDetectedObject> resultsAfterMerge = new List<IDetectedObject>();

            // Only the first ROI is used; any further ROIs have no effect.
            ContourPoints[] contours = image.ROIs[0].OuterContours;
            var contourSize = contours.Length;
            int[] contourPointsSizes = new int[contourSize];
            int allPointsLen = 0;

            // First pass totals the points so allPoints can be allocated once; the second pass
            // copies them in the same contour order that contourPointsSizes records.
            for (int i = 0; i < contourSize; i++)
            {
                int ctrSize = contours[i].Points.Length;
                contourPointsSizes[i] = ctrSize;
                allPointsLen += ctrSize;
            }
            Point2D[] allPoints = new Point2D[allPointsLen];
            int index = 0;

            for (int i = 0; i < contourSize; i++)
            {
                int ctrSize = contours[i].Points.Length;
                for (int j = 0; j < ctrSize; j++)
                {
                    allPoints[index] = contours[i].Points[j];
                    index++;
                }
            }
            for (int i = 0; i < detectedResults.Count; i++)
            {
                // Set to true here, so a single info entry is allocated and the ROI contours are
                // measured as one group.
                bool contours1AsGroup = true;
                StructCppContourIouIosDistanceInfo[] infos;
                if (contours1AsGroup)
                {
                    infos = new StructCppContourIouIosDistanceInfo[1];
                }
                else
                {
                    infos = new StructCppContourIouIosDistanceInfo[contourSize];
                }
                for (int j = 0; j < infos.Length; j++)
                {
                    // Ratios start at 0 and distances at their type maximum, so an entry the
                    // native side does not fill reads as no overlap and infinitely far away.
                    infos[j] = new StructCppContourIouIosDistanceInfo
                    {
                        iouRatio = 0,
                        ios1Ratio = 0,
                        ios2Ratio = 0,
                        shortestDistance = float.MaxValue,
                        xDirectionDistance = int.MaxValue,
                        yDirectionDistance = int.MaxValue
                    };
                }
                int ctrLen;
                Point2D[] detectedArea;
                // Corners are listed top-left, top-right, bottom-right, bottom-left, giving the
                // native side a closed four-point polygon for box-only detections.
                if (detectedResults[i].Contour == null || detectedResults[i].Contour.OuterContours.Length == 0)
                {
                    //instantaneity points only have bounding boxes
                    var boundingbox = (Rect)detectedResults[i].BoundingBox;
                    ctrLen = 4;
                    detectedArea = new Point2D[] { new Point2D { X = boundingbox.Left, Y = boundingbox.Top },
                                                                    new Point2D { X = boundingbox.Right, Y = boundingbox.Top },
                                                                    new Point2D { X = boundingbox.Right, Y = boundingbox.Bottom },
                                                                    new Point2D { X = boundingbox.Left, Y = boundingbox.Bottom }};
                }
                else
                {
                    // Only the first outer contour of a detection is measured; any other outer
                    // contours of the same object are ignored.
                    int ctrLenOfDetect = detectedResults[i].Contour.OuterContours[0].Points.Length;
                    ctrLen = ctrLenOfDetect;
                    detectedArea = new Point2D[ctrLenOfDetect];
                    for (int j = 0; j < ctrLenOfDetect; j++)
                    {
                        detectedArea[j] = detectedResults[i].Contour.OuterContours[0].Points[j];
                    }
                }

                // allPoints is pinned and released once per detection, so it stays pinned only for
                // the duration of each native call.
                var allPointsHandle = GCHandle.Alloc(allPoints, GCHandleType.Pinned);
                var allPointsIntPtr = allPointsHandle.AddrOfPinnedObject();

                var detectedAreaHandle = GCHandle.Alloc(detectedArea, GCHandleType.Pinned);
                var detectedAreaIntPtr = detectedAreaHandle.AddrOfPinnedObject();

                bool succ = PostProcessContourShortestDistanceAndIouIos(contourSize, allPointsIntPtr, contourPointsSizes, detectedAreaIntPtr, ctrLen, 
                                                                        imageMetas.OrigImgWidth, imageMetas.OrigImgHeight, contours1AsGroup, infos);

                if (allPointsHandle.IsAllocated) allPointsHandle.Free();
                if (detectedAreaHandle.IsAllocated) detectedAreaHandle.Free();

                if (!succ)
                {
                    throw new Exception("Failed at calling PostProcessRemoveOutOfRangeContours.");
                }

                // Written as a negated less-than, so values equal to the threshold are kept, and a
                // NaN ratio is kept as well. With the default 0.6, a ratio of 0.7 is kept and 0.5
                // is dropped.
                if (!(infos[0].ios2Ratio < ios2Threshold))
                {
                    var score = detectedResults[i].Score;
                    var label = detectedResults[i].Label;
                    var geometry = detectedResults[i].BoundingBox;
                    var contour = detectedResults[i].Contour;
                    // Label, score, box and contour are reused as-is; only the wrapper object is
                    // new.
                    IDetectedObject detectedObject = new DetectedObject(label, score, geometry, contour);
                    resultsAfterMerge.Add(detectedObject);
                }
            }
            return resultsAfterMerge;
        }

        /// <summary>
        /// Sends every outer contour of every result to PostProcessContourMerge. Each contour
        /// carries its owner's label index, score and priority level: background label 0 gets
        /// priority 0, and any other label must have an entry in labelPriorityLevel or a
        /// KeyNotFoundException is thrown. The merged contours come back packed in the same way and
        /// become new DetectedObject instances labelled through labelGroup. Every result must have
        /// a non-null Contour.
        /// </summary>
        internal static List<IDetectedObject> SemanticSegmentationPostProcessForFocalContourMerge(ILabelGroup labelGroup, List<IDetectedObject> postProcessResult, MoldedImageMetas imageMetas, Dictionary<int, int> labelPriorityLevel)
        {
            List<IDetectedObject> postProcessAfterMerge = new List<IDetectedObject>();
            // Kernel size passed to the native merge; it is fixed here and not taken from any
            // parameter.
            int kernel = 3;


            int resultsNum = postProcessResult.Count;
            int[] contoursNumInSameResult = new int[resultsNum];
            // Grown with Array.Resize once per result, so its entries follow result order and,
            // within a result, outer-contour order, the same order the points are copied in below.
            int[] contourLensInput = new int[0];
            int totalPointsNumInput = 0;
            #region calculate&get input_point
            for (int i = 0; i < resultsNum; i++)
            {
                // Unlike the other post-processing methods, there is no fallback here for a
                // missing contour.
                int numContourCurrent = postProcessResult[i].Contour.OuterContours.Length;
                contoursNumInSameResult[i] = numContourCurrent;
                int numContourLensCurrent = contourLensInput.Length;
                Array.Resize(ref contourLensInput, numContourLensCurrent + numContourCurrent);
                for (int c2 = 0; c2 < numContourCurrent; c2++)
                {
                    int ctrSize = postProcessResult[i].Contour.OuterContours[c2].Points.Length;
                    contourLensInput[numContourLensCurrent + c2] = ctrSize;
                    totalPointsNumInput += ctrSize;
                }

            }
            Point2D[] pointsInput = new Point2D[totalPointsNumInput];
            int nowNum = 0;
            for (int i = 0; i < resultsNum; i++)
            {
                int numContourCurrent = contoursNumInSameResult[i];
                for (int c2 = 0; c2 < numContourCurrent; c2++)
                {
                    int ctrSize = postProcessResult[i].Contour.OuterContours[c2].Points.Length;
                    for (int j = 0; j < ctrSize; j++)
                    {
                        pointsInput[nowNum] = postProcessResult[i].Contour.OuterContours[c2].Points[j];
                        nowNum++;
                    }

                }
            }
            #endregion
            #region do input_label&input_priority&input_score
            // lenOfPoint is the number of contours (the length of contourLensInput), so the label,
            // score and priority arrays hold one entry per contour, not per point.
            int lenOfPoint = contourLensInput.Length;
            int[] labelForPointsInput = new int[lenOfPoint];
            float[] scoreForPointsInput = new float[lenOfPoint];
            int[] priorityLevelForPointsInput = new int[lenOfPoint];
            nowNum = 0;
            for (int i = 0; i < resultsNum; i++)
            {
                for (int c2 = 0; c2 < contoursNumInSameResult[i]; c2++)
                {
                    int labelIndex = postProcessResult[i].Label.Index;
                    labelForPointsInput[nowNum] = labelIndex;
                    scoreForPointsInput[nowNum] = postProcessResult[i].Score;

                    // Background never looks up labelPriorityLevel, so the dictionary does not
                    // need an entry for index 0.
                    if (labelIndex == 0) // it is background
                    {
                        priorityLevelForPointsInput[nowNum] = 0;
                    }
                    else
                    {
                        priorityLevelForPointsInput[nowNum] = labelPriorityLevel[labelIndex];
                    }
                    nowNum++;
                }
            }
            #endregion
            #region wrap&call
            int imgWidth = imageMetas.OrigImgWidth; // img width
            int imgHeight = imageMetas.OrigImgHeight;// img height
            int contourNumDst = 0;
            // The output point buffer holds one Point2D per original-image pixel, and the
            // per-contour output arrays are sized to the input contour count; both sizes are what
            // the native call is told it may use.
            int arraySizeDst = imgHeight * imgWidth;
            Point2D[] pointsOutput = new Point2D[arraySizeDst];
            int[] contourLensOutput = new int[lenOfPoint];
            int[] labelOutput = new int[lenOfPoint];
            float[] scoreOutput = new float[lenOfPoint];
            var pointsInputHandle = GCHandle.Alloc(pointsInput, GCHandleType.Pinned);
            var pointsInputIntPtr = pointsInputHandle.AddrOfPinnedObject();

            var pointsOutputHandle = GCHandle.Alloc(pointsOutput, GCHandleType.Pinned);
            var pointsOutputIntPtr = pointsOutputHandle.AddrOfPinnedObject();

            bool succ = PostProcessContourMerge(lenOfPoint, pointsInputIntPtr, contourLensInput, labelForPointsInput, scoreForPointsInput, priorityLevelForPointsInput, imgWidth, imgHeight, kernel,
                                    ref contourNumDst, pointsOutputIntPtr, contourLensOutput, labelOutput, scoreOutput, arraySizeDst);
            // Both handles are released before the success check, so a failure does not leave the
            // arrays pinned.
            if (pointsInputHandle.IsAllocated) pointsInputHandle.Free();
            if (pointsOutputHandle.IsAllocated) pointsOutputHandle.Free();
            if (!succ)
            {
                throw new Exception("Failed at calling SemanticSegmentationPostProcessForFocalContourMerge.");
            }
            #endregion
            #region get postprocess_after_instantaneity_type_for_result
            // contourNum is the running offset into pointsOutput, advanced only for contours with
            // points, the same packing used in GenericSemanticSegmentationPostProcess.
            int contourNum = 0;
            for (int i = 0; i < contourNumDst; i++)
            {
                int pointNum = contourLensOutput[i];
                if (pointNum > 0)
                {
                    Point2D[] detectedContourPoints = new Point2D[pointNum];
                    for (int j = 0; j < pointNum; j++)
                    {
                        detectedContourPoints[j] = pointsOutput[j + contourNum];
                    }
                    SimpleContour contour = new SimpleContour(new ContourPoints(detectedContourPoints));
                    contourNum += pointNum;
                    var rect = contour.BoundingBox;
                    var score = scoreOutput[i];
                    var label = labelOutput[i];
                    // The label index returned by the native merge is mapped back through
                    // labelGroup; the box is recomputed from the merged contour.
                    IDetectedObject detectedObject = new DetectedObject(labelGroup.GetLabel(label), score, rect, contour);
                    postProcessAfterMerge.Add(detectedObject);
                }
            }
            #endregion
            return postProcessAfterMerge;
        }

        /// <summary>
        /// Drops each detection whose overlap with the extra contours reaches iouThreshold. The
        /// first outer contour of every extra contour is flattened and passed to the native
        /// distance/IoU/IoS routine. With contours1AsGroup the extra contours count as one region
        /// and produce one ratio; otherwise each gets its own ratio, and any single one at or above
        /// the threshold drops the detection. Example with threshold 0.5: ratios [0.2, 0.55] drop
        /// it, and [0.2, 0.4] keep it. A null or empty extraContours returns the input list itself.
        /// </summary>
        public static List<IDetectedObject> PostProcessRemoveObjectsOverlappedWithExtraContour(List<IDetectedObject> detectedResults, IContour[] extraContours, MoldedImageMetas imageMetas, bool contours1AsGroup = false,  float iouThreshold = 0.5f)
        {

            if (extraContours == null || extraContours.Length == 0)
            {
                return detectedResults;
            }

            List<IDetectedObject> resultsAfterMerge = new List<IDetectedObject>();

            var contourSize = extraContours.Length;
            int[] contourPointsSizes = new int[contourSize];
            int allPointsLen = 0;


            for (int i = 0; i < contourSize; i++)
            {
                // Only OuterContours[0] of each extra contour is used, so every entry must have at
                // least one outer contour.
                int ctrSize = extraContours[i].OuterContours[0].Points.Length;
                contourPointsSizes[i] = ctrSize;
                allPointsLen += ctrSize;
            }
            Point2D[] allPoints = new Point2D[allPointsLen];
            int index = 0;

            for (int i = 0; i < contourSize; i++)
            {
                int ctrSize = extraContours[i].OuterContours[0].Points.Length;
                for (int j = 0; j < ctrSize; j++)
                {
                    allPoints[index] = extraContours[i].OuterContours[0].Points[j];
                    index++;
                }
            }
            for (int i = 0; i < detectedResults.Count; i++)
            {
                StructCppContourIouIosDistanceInfo[] infos;
                // The info array length follows the grouping mode because the native call writes
                // one entry per group member or a single entry for the whole group.
                if (contours1AsGroup)
                {
                    infos = new StructCppContourIouIosDistanceInfo[1];
                }
                else
                {
                    infos = new StructCppContourIouIosDistanceInfo[contourSize];
                }
                for (int j = 0; j < infos.Length; j++)
                {
                    infos[j] = new StructCppContourIouIosDistanceInfo
                    {
                        iouRatio = 0,
                        ios1Ratio = 0,
                        ios2Ratio = 0,
                        shortestDistance = float.MaxValue,
                        xDirectionDistance = int.MaxValue,
                        yDirectionDistance = int.MaxValue
                    };
                }

                int ctrLen;
                Point2D[] detectedArea;
                // Same box fallback as in PostProcessRemoveOutOfRangeContours: a detection with no
                // contour is measured as its four bounding-box corners.
                if (detectedResults[i].Contour == null || detectedResults[i].Contour.OuterContours.Length == 0)
                {
                    //instantaneity points only have bounding boxes
                    var boundingbox = (Rect)detectedResults[i].BoundingBox;
                    ctrLen = 4;
                    detectedArea = new Point2D[] { new Point2D { X = boundingbox.Left, Y = boundingbox.Top },
                                                                    new Point2D { X = boundingbox.Right, Y = boundingbox.Top },
                                                                    new Point2D { X = boundingbox.Right, Y = boundingbox.Bottom },
                                                                    new Point2D { X = boundingbox.Left, Y = boundingbox.Bottom }};
                }
                else
                {
                    int ctrLenOfDetect = detectedResults[i].Contour.OuterContours[0].Points.Length;
                    ctrLen = ctrLenOfDetect;
                    detectedArea = new Point2D[ctrLenOfDetect];
                    for (int j = 0; j < ctrLenOfDetect; j++)
                    {
                        detectedArea[j] = detectedResults[i].Contour.OuterContours[0].Points[j];
                    }
                }
                var allPointsHandle = GCHandle.Alloc(allPoints, GCHandleType.Pinned);
                var allPointsIntPtr = allPointsHandle.AddrOfPinnedObject();

                var detectedAreaHandle = GCHandle.Alloc(detectedArea, GCHandleType.Pinned);
                var detectedAreaIntPtr = detectedAreaHandle.AddrOfPinnedObject();
                bool succ = PostProcessContourShortestDistanceAndIouIos(contourSize, allPointsIntPtr, contourPointsSizes, detectedAreaIntPtr, ctrLen, 
                                                                            imageMetas.OrigImgWidth, imageMetas.OrigImgHeight, contours1AsGroup, infos);

                if (allPointsHandle.IsAllocated) allPointsHandle.Free();
                if (detectedAreaHandle.IsAllocated) detectedAreaHandle.Free();

                if (!succ)
                {
                    throw new Exception("Failed at calling PostProcessContourShortestDistanceAndIouIos.");
                }
                // A detection is kept only if no info entry reaches the threshold; the loop stops
                // at the first one that does.
                bool save = true;
                for (int k = 0; k < infos.Length; k++)
                {
                    if (infos[k].iouRatio >= iouThreshold)
                    {
                        save = false;
                        break;
                    }
                }
                if (save)
                {
                    var score = detectedResults[i].Score;
                    var label = detectedResults[i].Label;
                    var geometry = detectedResults[i].BoundingBox;
                    var contour = detectedResults[i].Contour;
                    IDetectedObject detectedObject = new DetectedObject(label, score, geometry, contour);
                    resultsAfterMerge.Add(detectedObject);
                }
            }
            return resultsAfterMerge;
        }

        /// <summary>
        /// Throws unless the session matches the caller's expected model. The input count must
        /// match exactly, while the output count may be larger. Each named tensor must exist and
        /// hold float elements. Each expected shape must have the same rank, and for axis 1 onward
        /// either the same size or -1 in the session metadata. Axis 0 is never compared. Example:
        /// expected [1, 3, 512, 512] passes against [-1, 3, -1, 512] and fails at axis 1 against
        /// [1, 1, 512, 512].
        /// </summary>
        public static void CheckOnnxModel(InferenceSession inferSession, string[] inputTensorNames, string[] outputTensorNames, List<int[]> inputTensorDimensions, List<int[]> outputTensorDimensions)
        {
            if (inferSession.InputMetadata.Count != inputTensorNames.Length)
            {
                throw new ArgumentOutOfRangeException("input", "The expected model input number is " + inputTensorNames.Length + ", but got " + inferSession.InputMetadata.Count + ".");
            }
            foreach (string inputTensorName in inputTensorNames)
            {
                if (!inferSession.InputMetadata.ContainsKey(inputTensorName))
                {
                    throw new ArgumentOutOfRangeException("inputTensorName", "Find no input tensor with expected name of " + inputTensorName + ".");
                }
                if (inferSession.InputMetadata[inputTensorName].ElementType != typeof(float))
                {
                    throw new ArgumentException("inputTensorType", "The expected input tensor type is float, but got " + inferSession.InputMetadata[inputTensorName].ElementType.ToString() + ".");
                }
            }

            // Extra outputs in the model are allowed; only the named ones are checked.
            if (inferSession.OutputMetadata.Count < outputTensorNames.Length)
            {
                throw new ArgumentOutOfRangeException("output", "The expected model output number is " + outputTensorNames.Length + ", but got " + inferSession.OutputMetadata.Count + ".");
            }
            foreach (string outputTensorName in outputTensorNames)
            {
                if (!inferSession.OutputMetadata.ContainsKey(outputTensorName))
                {
                    throw new ArgumentOutOfRangeException("outputTensorName", "Find no output tensor with expected name of " + outputTensorName + ".");
                }
                if (inferSession.OutputMetadata[outputTensorName].ElementType != typeof(float))
                {
                    throw new ArgumentException("outputTensorType", "The expected output tensor type if float, but got " + inferSession.OutputMetadata[outputTensorName].ElementType.ToString() + ".");
                }
            }

            // Checked after the name checks, so a name problem is reported before a mismatched
            // dimension list.
            if (inputTensorDimensions.Count != inputTensorNames.Length)
            {
                throw new ArgumentException("inputTensorDimensions", "The inputTensorDimensions and inputTensorNames should have the same length.");
            }
            for (int i = 0; i < inputTensorNames.Length; i++)
            {
                // currentInputTensorDims come from the session and modelInputTensorDims from the
                // caller; -1 is only accepted on the session side.
                int[] currentInputTensorDims = inferSession.InputMetadata[inputTensorNames[i]].Dimensions;
                int[] modelInputTensorDims = inputTensorDimensions[i];
                if (currentInputTensorDims.Length != modelInputTensorDims.Length)
                {
                    throw new ArgumentException("inputTensorDimensionLength", "The expected input tensor dimension length is " + modelInputTensorDims.Length + ", but got " + currentInputTensorDims.Length + ".");
                }
                // Starts at 1 so the first axis, whatever its size on either side, is not
                // compared.
                for (int j = 1; j < currentInputTensorDims.Length; j++)
                {
                    if (currentInputTensorDims[j] != modelInputTensorDims[j] && currentInputTensorDims[j] != -1)
                    {
                        throw new ArgumentException("inputTensorDimension", "The expected input tensor dimension is " + modelInputTensorDims[j] + ", but got " + currentInputTensorDims[j] + " for the " + j + "th axis.");
                    }
                }
            }

            if (outputTensorDimensions.Count != outputTensorNames.Length)
            {
                throw new ArgumentException("outputTensorDimensions", "The outputTensorDimensions and outputTensorNames should have the same length.");
            }
            for (int i = 0; i < outputTensorNames.Length; i++)
            {
                // Same rule as for inputs: equal rank, and each axis from 1 on either equal or -1
                // in the session metadata.
                int[] currentOutputTensorDims = inferSession.OutputMetadata[outputTensorNames[i]].Dimensions;
                int[] modelOutputTensorDims = outputTensorDimensions[i];
                if (currentOutputTensorDims.Length != modelOutputTensorDims.Length)
                {
                    throw new ArgumentException("outputTensorDimensionLength", "The expected output tensor dimension length is " + modelOutputTensorDims.Length + ", but got " + currentOutputTensorDims.Length + ".");
                }
                for (int j = 1; j < currentOutputTensorDims.Length; j++)
                {
                    if (currentOutputTensorDims[j] != modelOutputTensorDims[j] && currentOutputTensorDims[j] != -1)
                    {
                        throw new ArgumentException("outputTensorDimension", "The expected output tensor dimension is" + modelOutputTensorDims[j] + ", but got " + currentOutputTensorDims[j] + " for the " + j + "th axis.");
                    }
                }
            }
        }

        /// <summary>
        /// Flattens every outer contour of contour into a length array and one packed point array,
        /// pins them with the image's DataBuffer, and hands both to the native painter together
        /// with contourMaskKernelSize. A null contour returns without touching the image.
        /// </summary>
        internal static void GenMaskOnImageAccordingToContours(IRawImage image, IContour contour, int contourMaskKernelSize)
        {
            if (contour == null)
            {
                return;
            }
            // Stride is derived as Width * BytesPerPixel, so the buffer is described as tightly
            // packed rows; Channel equals the byte count per pixel.
            StructImageInfo imageInfo = new StructImageInfo
            {
                Width = image.Width,
                Height = image.Height,
                Stride = image.Width * image.BytesPerPixel,
                Channel = image.BytesPerPixel
            }; 

            int numContour = contour.OuterContours.Length;
            int[] contourLen = new int[numContour];

            int countPoints = 0;
            for (int i = 0; i < numContour; i++)
            {
                int numPoints = contour.OuterContours[i].Points.Length;
                countPoints += numPoints;
                contourLen[i] = numPoints;
            }
            var contourPoints = new Point2D[countPoints];
            int index = 0;
            for (int i = 0; i < numContour; i++)
            {
                int numPoints = contour.OuterContours[i].Points.Length;
                for (int j=0; j < numPoints; j++)
                {
                    contourPoints[index] = contour.OuterContours[i].Points[j];
                    index++;
                }
            }
            // GCHandle.Alloc with Pinned requires a blittable object such as a primitive array,
            // otherwise it throws; the pin lasts only for the native call.
            var imageDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imageDataIntPtr = imageDataHandle.AddrOfPinnedObject();
            
            var contourPointsHandle = GCHandle.Alloc(contourPoints, GCHandleType.Pinned);
            IntPtr contourPointsIntPtr = contourPointsHandle.AddrOfPinnedObject();

            GenMaskOnImageAccordingToContours(imageDataIntPtr, imageInfo, numContour, contourLen, contourPointsIntPtr, contourMaskKernelSize);
            if (imageDataHandle.IsAllocated) imageDataHandle.Free();
            if (contourPointsHandle.IsAllocated) contourPointsHandle.Free();
        }


        /// <summary>
        /// Pack = 1 and the field order define the byte layout that the native library reads, so
        /// fields must not be added, removed or reordered without the same change on the native
        /// side; the bool fields are marshaled as one byte each.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        internal struct YoloDetectInput
        {
            //! [in] raw output from Yolo model shaped in [batch_size,yolo_output_length]
            public IntPtr AllDetectResult;
            //! [in] output parameter array in [yolo_max_det * yolo_output_length]
            public IntPtr OutputResult;
            //! [out] Error message to be filled.
            public IntPtr ErrorMsg;
            //! [in] box confidence threshold
            public Single BoxConfThres;
            //! [in] class confidence threshold
            public Single ClsConfThres;
            //! [in] batch size
            public Int32 BatchSize;
            //! [in] all box number in yolo inference detection
            public Int32 AllBoxesNums;
            //! [in] class number in model 
            public Int32 ClassesNums;
            //! [in] Max number of detection
            public Int32 MaxDet;
            //! [in] error msg max len
            public Int32 ErrorMsgMaxLen;
            //! [in] model input height
            public Int32 ModelInputHeight;
            //! [in] model input width
            public Int32 ModelInputWidth;
            //! [in] The minimum width or length of the output box, that is, the minimum threshold of the output
            public Single MinBoxRatio;
            //! [in] post process を実行したTop ｋ，NMS前に，topk個者だけ残す  
            public Int32 PostProcessTopk;
            //! [in] iou filt threshold
            public Single IouFltth;
            //! [in] ios filt threshold
            public Single IosFltth;
            //! [in] union iou threshold
            public Single UnionIouTh;
            //! [in] union ios threshold
            public Single UnionIosTh;
            //! [in] union uob threshold
            public Single UnionUoBth;
            //! [in] iou filt threshold of different label
            public Single IouFltthDiffCls;
            //! [in] ios filt threshold of different label
            public Single IosFltthDiffCls;
            //! [in] use iou filt when set true
            [MarshalAs(UnmanagedType.I1)]
            public Boolean EnableIouFilt;
            //! [in] use ios filt when set true
            [MarshalAs(UnmanagedType.I1)]
            public Boolean EnableIosFilt;
            //! [in] use union when set true
            [MarshalAs(UnmanagedType.I1)]
            public Boolean EnableUnion;
            //! [in] use iou filt when set true for diff cls
            [MarshalAs(UnmanagedType.I1)]
            public Boolean EnableIouFiltDiffCls;
            //! [in] use ios filt when set true for diff cls
            [MarshalAs(UnmanagedType.I1)]
            public Boolean EnableIosFiltDiffCls;
        }


        /// <summary>
        /// Fills YoloDetectInput from yoloMetas and pins the raw tensor, an output buffer of
        /// BatchSize * MaxDet rows and an error-message buffer. It then lets SelectNeededBoxes
        /// write the kept boxes into the output buffer. After the handles are freed, the first
        /// MaxDet rows are decoded exactly as in GenericObjectDetectionPostProcess. Rows the native
        /// call leaves at zero denormalize to an empty box and are dropped.
        /// </summary>
        internal static List<IDetectedObject> GenericYoloObjectDetectionPostProcess(ILabelGroup labelGroup, float[] detectedResults, MoldedImageMetas imageMetas, YoloMetas yoloMetas, Dictionary<EnumObjectDetectionOutputDataType, int> objectDetectionDataOrders, int objectDetectionDataLength)
        {
            List<IDetectedObject> detectedObjects = new List<IDetectedObject>();
            // Allocated and zero-filled by the runtime; one row is objectDetectionDataLength
            // floats, and MaxDet rows are reserved per batch item.
            Single[] outputResult = new Single[yoloMetas.BatchSize * yoloMetas.MaxDet * objectDetectionDataLength];
            // Char is two bytes in .NET, so ErrorMsgMaxLen counts UTF-16 units in this buffer.
            Char[] yoloProcessErrorMsg = new Char[yoloMetas.ErrorMsgMaxLen];
            YoloDetectInput yoloPostProcessInput = new YoloDetectInput();

            // All three buffers stay pinned until SelectNeededBoxes returns, because the struct
            // only carries their addresses.
            var detectedResultsHandle = GCHandle.Alloc(detectedResults, GCHandleType.Pinned);
            yoloPostProcessInput.AllDetectResult = detectedResultsHandle.AddrOfPinnedObject();

            var outputResultHandle = GCHandle.Alloc(outputResult, GCHandleType.Pinned);
            yoloPostProcessInput.OutputResult = outputResultHandle.AddrOfPinnedObject();

            var yoloProcessErrorMsgHandle = GCHandle.Alloc(yoloProcessErrorMsg, GCHandleType.Pinned);
            yoloPostProcessInput.ErrorMsg = yoloProcessErrorMsgHandle.AddrOfPinnedObject();

            yoloPostProcessInput.BoxConfThres = yoloMetas.BoxConfThres;
            yoloPostProcessInput.ClsConfThres = yoloMetas.ClsConfThres;
            yoloPostProcessInput.BatchSize = yoloMetas.BatchSize;
            yoloPostProcessInput.AllBoxesNums = yoloMetas.AllBoxesNums;
            yoloPostProcessInput.ClassesNums = yoloMetas.ClassesNums;
            yoloPostProcessInput.MaxDet = yoloMetas.MaxDet;
            yoloPostProcessInput.ErrorMsgMaxLen = yoloMetas.ErrorMsgMaxLen;
            yoloPostProcessInput.ModelInputHeight = yoloMetas.ModelInputHeight;
            yoloPostProcessInput.ModelInputWidth = yoloMetas.ModelInputWidth;
            yoloPostProcessInput.MinBoxRatio = yoloMetas.MinBoxRatio;
            yoloPostProcessInput.PostProcessTopk = yoloMetas.PostProcessTopk;
            yoloPostProcessInput.EnableIouFilt = yoloMetas.EnableIouFilt;
            yoloPostProcessInput.EnableIosFilt = yoloMetas.EnableIosFilt;
            yoloPostProcessInput.IouFltth = yoloMetas.IouFltth;
            yoloPostProcessInput.IosFltth = yoloMetas.IosFltth;
            yoloPostProcessInput.EnableUnion = yoloMetas.EnableUnion;
            yoloPostProcessInput.UnionIouTh = yoloMetas.UnionIouTh;
            yoloPostProcessInput.UnionIosTh = yoloMetas.UnionIosTh;
            yoloPostProcessInput.UnionUoBth = yoloMetas.UnionUoBth;
            yoloPostProcessInput.EnableIouFiltDiffCls = yoloMetas.EnableIouFiltDiffCls;
            yoloPostProcessInput.EnableIosFiltDiffCls = yoloMetas.EnableIosFiltDiffCls;
            yoloPostProcessInput.IouFltthDiffCls = yoloMetas.IouFltthDiffCls;
            yoloPostProcessInput.IosFltthDiffCls = yoloMetas.IosFltthDiffCls;

            // The struct is copied for the call, so the only results are those written through the
            // pinned pointers and the returned flag.
            bool success = SelectNeededBoxes(yoloPostProcessInput);
            if (detectedResultsHandle.IsAllocated) detectedResultsHandle.Free();
            if (outputResultHandle.IsAllocated) outputResultHandle.Free();
            if (yoloProcessErrorMsgHandle.IsAllocated) yoloProcessErrorMsgHandle.Free();
            if (!success)
            {
                throw new Exception("Failed at calling GenericYoloObjectDetectionPostProcess.");
            }

            Single[] detections = outputResult;

            int classIdOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.ClassId];
            int confidenceOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.Confidence];
            int normLeftOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxLeft];
            int normTopOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxTop];
            int normRightOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxRight];
            int normBottomOrder = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxBottom];

            // Only MaxDet rows are read, starting at row 0, so with BatchSize above 1 only the
            // first batch item's slice is decoded.
            int detectionObjectsCount = yoloMetas.MaxDet;
            for (int i = 0; i < detectionObjectsCount; i++)
            {
                int classId = (int)detections[i * objectDetectionDataLength + classIdOrder];
                float confidence = detections[i * objectDetectionDataLength + confidenceOrder];
                float normLeft = detections[i * objectDetectionDataLength + normLeftOrder];
                float normTop = detections[i * objectDetectionDataLength + normTopOrder];
                float normRight = detections[i * objectDetectionDataLength + normRightOrder];
                float normBottom = detections[i * objectDetectionDataLength + normBottomOrder];

                // An all-zero row gives left = right, which collapses to an empty Rect and is
                // skipped.
                Rect rect = DenormBox(normLeft, normTop, normRight, normBottom, imageMetas);
                if (!rect.IsEmpty())
                {
                    IDetectedObject detectedObject = new DetectedObject(labelGroup.GetLabel(classId), confidence, rect);
                    detectedObjects.Add(detectedObject);
                }
            }
            return detectedObjects;
        }



        /// <summary>
        /// Maps a box given as fractions of the network input back to original-image pixels. It
        /// scales by the network input size, removes the mold padding offset, and stretches by ROI
        /// size over mold size. It then clamps to the ROI and shifts by the ROI origin. Example:
        /// input 640x640, mold 640x360 at (0, 140), ROI 1280x720 at (100, 50); normleft 0.25 gives
        /// 160, then 320, then 420, and normtop 0.5 gives 320, then 360, then 410. A box with no
        /// positive width or height after truncation becomes a default Rect, which callers test
        /// with IsEmpty.
        /// </summary>
        public static Rect DenormBox(float normleft, float normtop, float normright, float normbottom, MoldedImageMetas imageMetas)
        {
            // Scale from resized-image pixels back to ROI pixels, computed in float; with a
            // 1280-wide ROI and 640-wide mold it is 2.
            float norm2uniformResizeKx = (float)imageMetas.ROIRectWidth / imageMetas.MoldWidth;
            float norm2uniformResizeKy = (float)imageMetas.ROIRectHeight / imageMetas.MoldHeight;

            float left = normleft * imageMetas.NetImgInputWidth;
            float right = normright * imageMetas.NetImgInputWidth;
            float top = normtop * imageMetas.NetImgInputHeight;
            float bottom = normbottom * imageMetas.NetImgInputHeight;

            float leftUniform = (left - imageMetas.MoldLeft) * norm2uniformResizeKx;
            float rightUniform = (right - imageMetas.MoldLeft) * norm2uniformResizeKx;
            float topUniform = (top - imageMetas.MoldTop) * norm2uniformResizeKy;
            float bottomUniform = (bottom - imageMetas.MoldTop) * norm2uniformResizeKy;

            // Clamping to [0, ROI size] pulls coordinates in the padding area, or beyond the
            // resized image, onto the ROI border, so a box lying fully in the padding collapses to
            // zero width or height.
            leftUniform = Math.Min(Math.Max(leftUniform, 0), imageMetas.ROIRectWidth);
            rightUniform = Math.Min(Math.Max(rightUniform, 0), imageMetas.ROIRectWidth);
            topUniform = Math.Min(Math.Max(topUniform, 0), imageMetas.ROIRectHeight);
            bottomUniform = Math.Min(Math.Max(bottomUniform, 0), imageMetas.ROIRectHeight);

            // The int casts truncate toward zero, so 419.9 becomes 419; width and height are the
            // differences of these truncated edges.
            int origLeft = (int)((leftUniform) + imageMetas.ROIRectLeft);
            int origRight = (int)((rightUniform) + imageMetas.ROIRectLeft);
            int origTop = (int)((topUniform) + imageMetas.ROIRectTop);
            int origBottom = (int)((bottomUniform) + imageMetas.ROIRectTop);

            if (origRight > origLeft && origBottom > origTop)
            {
                return new Rect(origLeft, origTop, origRight - origLeft, origBottom - origTop);
            }
            else
            {
                return new Rect();
            }
        }
        /// <summary>
        /// Applies the same mold-to-ROI mapping as DenormBox point by point, but the input points
        /// are already in network-input pixels, so there is no multiplication by NetImgInputWidth
        /// or NetImgInputHeight. With the metas from the DenormBox example, x = 160 maps to 420. A
        /// new array of the same length is returned and the input is not changed.
        /// </summary>
        public static Point2D[] DenormContour(Point2D[] contour, MoldedImageMetas imageMetas)
        {

            int ROIWidth = imageMetas.ROIRectWidth;
            int ROIHeight = imageMetas.ROIRectHeight;
            int MoldWidth = imageMetas.MoldWidth;
            int MoldHeight = imageMetas.MoldHeight;
            int MoldLeft = imageMetas.MoldLeft;
            int MoldTop = imageMetas.MoldTop;
            int ROIRectLeft = imageMetas.ROIRectLeft;
            int ROIRectTop = imageMetas.ROIRectTop;

            float norm2uniformResizeKx = (float)ROIWidth / MoldWidth;
            float norm2uniformResizeKy = (float)ROIHeight / MoldHeight;

            int contoursize = contour.Length;
            Point2D[] denormalizedContour = new Point2D[contoursize];

            for (int i = 0; i < contoursize; i++)
            {
                float x = contour[i].X;
                float y = contour[i].Y;

                float leftUniform = (x - MoldLeft) * norm2uniformResizeKx;
                float topUniform = (y - MoldTop) * norm2uniformResizeKy;

                // Points are clamped independently per axis, so a point in the padding lands on
                // the ROI edge instead of being removed, which keeps the contour's point count
                // unchanged.
                leftUniform = Math.Min(Math.Max(leftUniform, 0), ROIWidth);
                topUniform = Math.Min(Math.Max(topUniform, 0), ROIHeight);

                float origLeft = (leftUniform) + ROIRectLeft;
                float origTop = (topUniform) + ROIRectTop;
                // Coordinates are truncated toward zero when stored back into the integer point.
                denormalizedContour[i].X = (int)origLeft;
                denormalizedContour[i].Y = (int)origTop;


            }
            return denormalizedContour;
        }
    }
}
