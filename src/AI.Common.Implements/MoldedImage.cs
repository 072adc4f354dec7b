/*
 * Turns one image into the float input a network expects: it picks a region, optionally masks it,
 * fits that region into the network's width and height, and writes the pixels as floats into a
 * reused buffer. Process drives the path: it chooses and optionally expands the region, masks a
 * clone if asked, lets CalcResizeImageMetas decide where the region lands, lets DoResizeCppFix
 * build the canvas in _resizedImage through the native library, and then runs a native extraction
 * into _dataBuffer. The canvas, the work images and the float buffer are instance state shared by
 * every call, so each Process overwrites the previous result. Managed versions of the resize and
 * extraction steps sit beside the native ones. Dispose releases the three work images.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    /// <summary>
    /// Holds the preprocessing settings fixed at construction plus reusable work buffers; the
    /// caller must call Dispose to release the RawImage buffers.
    /// </summary>
    public class MoldedImage : IDisposable
    {
        /// <summary>
        /// Image descriptor handed to the native library by reference; its field order and types
        /// must match the native struct, since default struct marshaling lays the fields out in
        /// declaration order.
        /// </summary>
        internal struct StructImageInfo
        {
            public int width;
            public int height;
            /// <summary>
            /// Bytes per pixel, filled from BytesPerPixel; 3 for the RGB24 images used here.
            /// </summary>
            public int channel;
            /// <summary>
            /// Address of a pinned managed byte array; only valid while the GCHandle that pinned it
            /// is still allocated.
            /// </summary>
            public IntPtr pData;
        }

        /// <summary>
        /// Rectangle in pixel units passed to the native crop and paste calls, mirroring Rect's
        /// Left, Top, Width and Height.
        /// </summary>
        internal struct StructRect
        {
            public int left;
            public int top;
            public int width;
            public int height;
        }


        /// <summary>
        /// Normalization settings passed to the native extraction; the enum fields are cast to int,
        /// so the enum values must match the constants the native side expects.
        /// </summary>
        internal struct StructExtractInfo
        {
            public int meanValueType;
            public float meanR;
            public float meanG;
            public float meanB;
            public int scaleValueType;
            public float scaleR;
            public float scaleG;
            public float scaleB;
            public int normalizationType;
            /// <summary>
            /// A C# bool in a marshaled struct is sent as a 4-byte value by default, which the
            /// native struct must agree with.
            /// </summary>
            public bool reverseInputChannels; // BGR=true, RGB=false
            public int axisOrder;
        }




        /// <summary>
        /// Every native entry point returns an int that the wrappers treat as success only when it
        /// is 0; any other value is raised as an Exception carrying the code.
        /// </summary>
        [DllImport("ImageProcessUtilsLib", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int ResizeBilinear(ref StructImageInfo origImg, ref StructImageInfo dstImg);

        [DllImport("ImageProcessUtilsLib", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int FillWithPadValue(ref StructImageInfo origImg, IntPtr padValue);

        [DllImport("ImageProcessUtilsLib", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int CropRect(ref StructImageInfo origImg, ref StructRect cropRect, ref StructImageInfo dstImg);

        [DllImport("ImageProcessUtilsLib", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int PasteRect(ref StructImageInfo srcImg, ref StructRect pasteRect, ref StructImageInfo dstImg);

        [DllImport("ImageProcessUtilsLib", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int ExtractRGB24AsGray(ref StructImageInfo srcImg,
                                         IntPtr dstDataPtr,
                                         ref StructExtractInfo extractInfo);

        [DllImport("ImageProcessUtilsLib", CallingConvention = CallingConvention.Cdecl)]
        internal extern static int ExtractRGB24AsColor(ref StructImageInfo srcImg,
                                         IntPtr dstDataPtr,
                                         ref StructExtractInfo extractInfo);

        /// <summary>
        /// Returns the same array that every Process call refills, so a caller that keeps the
        /// reference sees its contents change on the next call.
        /// </summary>
        public float[] DataBuffer
        {
            get { return _dataBuffer; }
        }


        /// <summary>
        /// Frees only the RawImage work buffers; _dataBuffer is an ordinary managed array.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
        }


        /// <summary>
        /// Steps must run in this order: the region is fixed first, the metas are built from it,
        /// CalcResizeImageMetas may move the region and set the mold rectangle, the resize reads
        /// those metas, and extraction reads the finished canvas.
        /// </summary>
        public MoldedImageMetas Process(InferenceNetworkInputImage image)
        {
            // Element count of the output tensor, e.g. 224 x 224 x 3 = 150528 floats; since the
            // dimensions are readonly and set in the constructor this normally equals the existing
            // length.
            int buffLength = _netImgH * _netImgW * _netImgC;
            if (buffLength != _dataBuffer.Length)
            {
                Array.Resize(ref _dataBuffer, buffLength);
            }

            // -1 turns off ROI selection; an index at or past ROIs.Length also falls back to the
            // whole image, while any other negative value reaches the array index.
            Rect roiRect;
            if (_rectRoiIndex != -1 && _rectRoiIndex < image.ROIs.Length)
            {
                roiRect = image.ROIs[_rectRoiIndex].BoundingBox;
                if (_rectExpandSize != 0)
                {
                    // Grows the box by _rectExpandSize on every side (shrinks it when negative)
                    // and clamps it to the image; see ChangeRectSize.
                    roiRect = ChangeRectSize(roiRect, _rectExpandSize, image.Image.Width, image.Image.Height);
                }
            }
            else
            {
                // Whole image as the region, e.g. a 640 x 480 image gives Rect(0, 0, 640, 480).
                roiRect = new Rect(0, 0, image.Image.Width, image.Image.Height);
            }

            // Captures the region before resizing; CalcResizeImageMetas may later narrow
            // ROIRectLeft/Top/Width/Height in FitSmallSizeAndCrop mode.
            MoldedImageMetas imageMetas = new MoldedImageMetas(_netImgH, _netImgW, _netImgC,
                image.Image.Height, image.Image.Width, roiRect.Top, roiRect.Left, roiRect.Height, roiRect.Width);

            IRawImage targetImage;
            // Masking is enabled by the same rule as the rectangle ROI: index not -1 and inside
            // ROIs.
            if (_maskRoiIndex != -1 && _maskRoiIndex < image.ROIs.Length)
            {
                targetImage = image.Image.Clone(); // can't change the original image data
                // The mask is drawn onto the clone, so later steps read the masked pixels while
                // the caller's image keeps its data.
                InferenceNetworkHelper.GenMaskOnImageAccordingToContours(targetImage, image.ROIs[_maskRoiIndex], _maskKernelSize);
            }
            else
            {
                targetImage = image.Image; // no need to clone image
            }

            // Passed by ref so the mold rectangle and any cropped region written here are visible
            // to DoResizeCppFix and in the returned metas.
            CalcResizeImageMetas(ref imageMetas);
            DoResizeCppFix(targetImage, imageMetas);

            // The constructor only accepts 1 or 3 channels, so every other case here is 3-channel
            // color.
            if (imageMetas.NetImgInputChannels == 1)
            {
                // startInd 0 writes the tensor from the start of _dataBuffer.
                ExtractRGB24AsGrayCpp(0);
            }
            else
            {
                ExtractRGB24AsColorCpp(0);
            }

            return imageMetas;
        }




        #region private 成员

        private readonly int _netImgH;
        private readonly int _netImgW;
        private readonly int _netImgC;
        /// <summary>
        /// These initializers run before the constructor body, which then assigns every one of
        /// these fields from its arguments.
        /// </summary>
        private readonly EnumResizeMode _resizeMode = EnumResizeMode.Warp;
        private readonly EnumMeanValueType _meanValueType;
        private readonly float _meanR;
        private readonly float _meanG;
        private readonly float _meanB;
        private readonly EnumScaleValueType _scaleValueType;
        private readonly float _scaleR = 1.0f;
        private readonly float _scaleG = 1.0f;
        private readonly float _scaleB = 1.0f;
        private readonly EnumNormalizationType _normalizationType;
        private readonly EnumChannelOrder _channelOrder;
        private readonly EnumAxisOrder _axisOrder;
        private readonly int _rectRoiIndex;
        private readonly int _rectExpandSize;
        private readonly int _maskRoiIndex = -1;
        private readonly int _maskKernelSize;
        /// <summary>
        /// Network-sized 3-byte-per-pixel canvas, netImgW x netImgH even when netImgC is 1;
        /// padding, pasting and extraction all act on it.
        /// </summary>
        private RawImage _resizedImage;
        /// <summary>
        /// Holds the cropped region; starts as 0 x 0 and its Width and Height are reset on each
        /// call.
        /// </summary>
        private RawImage _croppedROIImage;
        /// <summary>
        /// Holds the region after it is resized to the mold size; starts as 0 x 0 like
        /// _croppedROIImage.
        /// </summary>
        private RawImage _moldedImage;
        /// <summary>
        /// Three bytes in B, G, R order, matching the byte order read from each canvas pixel
        /// (offset 0 = B, 2 = R).
        /// </summary>
        private byte[] _padValue;

        private float[] _dataBuffer; // 每次Process生成的tensor对应的数据

        #endregion



        #region public 方法
        /// <summary>
        ///  创建图像预处理器：裁剪ROI、缩放到网络输入尺寸，并抽取为灰度或彩色数据存到_dataBuffer中
        /// </summary>
        /// <param name="netImgH">网络需要的图像高度</param>
        /// <param name="netImgW">网络需要的图像宽度</param>
        /// <param name="netImgC">网络需要的通道数（1/3）</param>
        /// <param name="resizeMode">图像resize的方式</param>
        /// <param name="meanType">计算均值的方式</param>
        /// <param name="meanR">R通道均值</param>
        /// <param name="meanG">G通道均值</param>
        /// <param name="meanB">B通道均值</param>
        /// <param name="scaleType">计算标准差的方式</param>
        /// <param name="scaleR">R通道标准差</param>
        /// <param name="scaleG">G通道标准差</param>
        /// <param name="scaleB">B通道标准差</param>
        /// <param name="normType">归一化的方式</param>
        /// <param name="channelOrder">图像的通道顺序</param>
        /// <param name="axisOrder">图像的存储顺序</param>
        /// <param name="rectRoiIndex">La Roi的索引</param>
        /// <param name="rectExpandSize">La Roi的扩展</param>
        /// <param name="maskRoiIndex">Lrc Roi的索引</param>
        /// <param name="maskKernelSize">Lrc Roi的掩模大小</param>
        public MoldedImage( int netImgH,
                            int netImgW,
                            int netImgC,
                            EnumResizeMode resizeMode,
                            EnumMeanValueType meanType,
                            float meanR,
                            float meanG,
                            float meanB,
                            EnumScaleValueType scaleType,
                            float scaleR,
                            float scaleG,
                            float scaleB,
                            EnumNormalizationType normType,
                            EnumChannelOrder channelOrder,
                            EnumAxisOrder axisOrder,
                            int rectRoiIndex,
                            int rectExpandSize,
                            int maskRoiIndex,
                            int maskKernelSize)
        {
            // Checks run before any field is set, so an invalid argument throws without building
            // the buffers.
            if (netImgC != 1 && netImgC != 3)
            {
                throw new ArgumentOutOfRangeException(nameof(netImgC), "The expected channel number is 1 or 3, but got " + netImgC + ".");
            }

            if (netImgH <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(netImgH), "The expected network height is greater than 0, but got " + netImgH + ".");
            }

            if (netImgW <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(netImgW), "The expected network width is greater than 0, but got " + netImgW + ".");
            }

            // Scale values are only checked for ConstantScale, where the absolute value must be at
            // least 1e-10; other scale types accept any value, including 0.
            if ((scaleType == EnumScaleValueType.ConstantScale) && (Math.Abs(scaleR) < 1e-10))
            {
                throw new ArgumentOutOfRangeException(nameof(scaleR), "The expected scaleR is greater than 1e-10 or less than -1e10 when devideScale is true, but got " + scaleR + ".");
            }

            if ((scaleType == EnumScaleValueType.ConstantScale) && (Math.Abs(scaleG) < 1e-10))
            {
                throw new ArgumentOutOfRangeException(nameof(scaleG), "The expected scaleG is greater than 1e-10 or less than -1e10 when devideScale is true, but got " + scaleG + ".");
            }

            if (scaleType == EnumScaleValueType.ConstantScale && Math.Abs(scaleB) < 1e-10)
            {
                throw new ArgumentOutOfRangeException(nameof(scaleB), "The expected scaleB is greater than 1e-10 or less than -1e10 when devideScale is true, but got " + scaleB + ".");
            }

            _netImgH = netImgH;
            _netImgW = netImgW;
            _netImgC = netImgC;

            _resizeMode = resizeMode;
            _meanValueType = meanType;
            _meanR = meanR;
            _meanG = meanG;
            _meanB = meanB;
            _scaleValueType = scaleType;
            _scaleR = scaleR;
            _scaleG = scaleG;
            _scaleB = scaleB;
            _normalizationType = normType;
            _channelOrder = channelOrder;
            _axisOrder = axisOrder;

            _rectRoiIndex = rectRoiIndex;
            _rectExpandSize = rectExpandSize;
            _maskRoiIndex = maskRoiIndex;
            _maskKernelSize = maskKernelSize;

            // Canvas of netImgH * netImgW * 3 bytes, e.g. 224 x 224 gives 150528 bytes.
            _resizedImage = new RawImage(new byte[netImgH * netImgW * 3], netImgW, netImgH, EnumColorType.EnumImageTypeRGB24, needPad: false);
            _croppedROIImage = new RawImage(new byte[0], 0, 0, EnumColorType.EnumImageTypeRGB24, needPad: false);
            _moldedImage = new RawImage(new byte[0], 0, 0, EnumColorType.EnumImageTypeRGB24, needPad: false);
            // Mean values are cast to byte, so the padding color is each channel mean truncated
            // toward zero, e.g. 123.68 becomes 123.
            _padValue = new byte[3] { (byte)_meanB, (byte)_meanG, (byte)_meanR };

            // Sized for the output tensor: one plane when netImgC is 1, three when it is 3.
            _dataBuffer = new float[netImgH * netImgW * netImgC];

        }
        #endregion


        #region private 方法

        /// <summary>
        /// Decides which source rectangle is used and where it lands on the canvas; scaleWidth and
        /// scaleHeight are source pixels per network pixel.
        /// </summary>
        private void CalcResizeImageMetas(ref MoldedImageMetas imageMetas)
        {

            double scaleWidth = (double)(imageMetas.ROIRectWidth) / imageMetas.NetImgInputWidth;
            double scaleHeight = (double)(imageMetas.ROIRectHeight) / imageMetas.NetImgInputHeight;
            switch (_resizeMode)
            {
                // Fits the whole region inside the canvas, keeping aspect ratio, and centers it;
                // the rest of the canvas keeps the pad color. Example: region 200 x 100 into 100 x
                // 100 gives scales 2 and 1, so the scale becomes 2, the mold is 100 x 50 and
                // MoldTop is (100 - 50) / 2 = 25.
                case EnumResizeMode.FitLargeSizeAndPad:
                    {
                        int moldWidth, moldHeight;

                        if (scaleWidth > scaleHeight)
                        {
                            scaleHeight = scaleWidth;
                            moldWidth = imageMetas.NetImgInputWidth;
                            // Math.Round uses banker's rounding by default, so a .5 result goes to
                            // the even neighbor.
                            moldHeight = (int)Math.Round(imageMetas.ROIRectHeight / scaleHeight);
                        }
                        else
                        {
                            scaleWidth = scaleHeight;
                            moldWidth = (int)Math.Round(imageMetas.ROIRectWidth / scaleWidth);
                            moldHeight = imageMetas.NetImgInputHeight;
                        }

                        imageMetas.MoldLeft = (imageMetas.NetImgInputWidth - moldWidth) / 2;
                        imageMetas.MoldTop = (imageMetas.NetImgInputHeight - moldHeight) / 2;
                        imageMetas.MoldWidth = moldWidth;
                        imageMetas.MoldHeight = moldHeight;
                        break;
                    }
                // Keeps aspect ratio by trimming the longer side of the region so it fills the
                // whole canvas. Example: region 200 x 100 into 100 x 100 gives scales 2 and 1; the
                // width scale becomes 1, newWidth = 100, diff = (200 - 100) / 2 = 50, so the
                // region moves right 50 pixels and becomes 100 wide.
                case EnumResizeMode.FitSmallSizeAndCrop:
                    {
                        int diff;
                        if (scaleWidth > scaleHeight)
                        {
                            scaleWidth = scaleHeight;
                            int newWidth = (int)Math.Round(imageMetas.NetImgInputWidth * scaleWidth);
                            // Integer division centers the trimmed window; with an odd difference
                            // the extra pixel is trimmed on the right or bottom.
                            diff = (imageMetas.ROIRectWidth - newWidth) / 2;
                            imageMetas.ROIRectLeft = imageMetas.ROIRectLeft + diff;
                            imageMetas.ROIRectWidth = newWidth;
                        }
                        else
                        {
                            scaleHeight = scaleWidth;
                            int newHeight = (int)Math.Round(imageMetas.NetImgInputHeight * scaleHeight);
                            diff = (imageMetas.ROIRectHeight - newHeight) / 2;
                            imageMetas.ROIRectTop = imageMetas.ROIRectTop + diff;
                            imageMetas.ROIRectHeight = newHeight;
                        }

                        imageMetas.MoldLeft = 0;
                        imageMetas.MoldTop = 0;
                        imageMetas.MoldWidth = imageMetas.NetImgInputWidth;
                        imageMetas.MoldHeight = imageMetas.NetImgInputHeight;
                        break;
                    }
                // Stretches the full region to the canvas size, so aspect ratio is not kept, e.g.
                // 200 x 100 is squeezed to 100 x 100.
                case EnumResizeMode.Warp:
                    {
                        imageMetas.MoldLeft = 0;
                        imageMetas.MoldTop = 0;
                        imageMetas.MoldWidth = imageMetas.NetImgInputWidth;
                        imageMetas.MoldHeight = imageMetas.NetImgInputHeight;
                        break;
                    }
                // Any other mode leaves the Mold fields as MoldedImageMetas set them.
                default:
                    break;
            }
        }

        /// <summary>
        /// Managed RawImage version of the resize: pad the canvas, crop, bilinear resize, paste,
        /// then dispose the two images it created.
        /// </summary>
        private void DoResize(RawImage image, MoldedImageMetas imageMetas)
        {
            // The pad fill must come before the paste, so only the area outside the mold rectangle
            // keeps the pad color.
            _resizedImage.Fill(_padValue);
            var croppedRoiImage = image.CropRect(new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop, imageMetas.ROIRectWidth, imageMetas.ROIRectHeight));
            var moldedImage = croppedRoiImage.Resize(imageMetas.MoldWidth, imageMetas.MoldHeight, method: EnumResizeMethod.Bilinear);
            _resizedImage.PasteRect(moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop, imageMetas.MoldWidth, imageMetas.MoldHeight));

            croppedRoiImage.Dispose();
            moldedImage.Dispose();
        }

        /// <summary>
        /// Managed version that reuses _croppedROIImage and _moldedImage instead of creating new
        /// images each call; their Width and Height are set first so they describe the data written
        /// into their buffers.
        /// </summary>
        private void DoResizeFix(RawImage image, MoldedImageMetas imageMetas)
        {
            _resizedImage.Fill(_padValue);

            _croppedROIImage.Width = imageMetas.ROIRectWidth;
            _croppedROIImage.Height = imageMetas.ROIRectHeight;
            var croppedROIData = _croppedROIImage.DataBuffer;
            image.CropRect(new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop, imageMetas.ROIRectWidth, imageMetas.ROIRectHeight), ref croppedROIData);

            _moldedImage.Width = imageMetas.MoldWidth;
            _moldedImage.Height = imageMetas.MoldHeight;
            var moldedImage = _moldedImage.DataBuffer;
            _croppedROIImage.Resize(imageMetas.MoldWidth, imageMetas.MoldHeight, method: EnumResizeMethod.Bilinear, ref moldedImage);

            _resizedImage.PasteRect(_moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop, imageMetas.MoldWidth, imageMetas.MoldHeight));
        }

        /// <summary>
        /// Native version that creates a new cropped and resized image on each call and disposes
        /// both after the paste.
        /// </summary>
        private void DoResizeCpp(RawImage image, MoldedImageMetas imageMetas)
        {
            FillPadValWithCpp(_resizedImage, _padValue);

            var croppedRoiImage = CropRectWithCpp(image, new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop, imageMetas.ROIRectWidth, imageMetas.ROIRectHeight));
            var moldedImage = ResizeBilinearWithCpp(croppedRoiImage, imageMetas.MoldWidth, imageMetas.MoldHeight);
            PasteRectWithCpp(_resizedImage, moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop, imageMetas.MoldWidth, imageMetas.MoldHeight));

            croppedRoiImage.Dispose();
            moldedImage.Dispose();
        }

        /// <summary>
        /// Native version used by Process: it reuses _croppedROIImage and _moldedImage, so no
        /// images are allocated per call once the buffers are big enough.
        /// </summary>
        private void DoResizeCppFix(IRawImage image, MoldedImageMetas imageMetas)
        {
            // Fills the whole canvas with _padValue first; the paste below overwrites only the
            // mold rectangle, leaving the bars from FitLargeSizeAndPad in the pad color.
            FillPadValWithCpp(_resizedImage, _padValue);

            // Width and Height are set before the crop so _croppedROIImage describes the region
            // size that the resize step reads from it.
            _croppedROIImage.Width = imageMetas.ROIRectWidth;
            _croppedROIImage.Height = imageMetas.ROIRectHeight;
            var croppedROIData = _croppedROIImage.DataBuffer;
            // The helper grows the array passed by ref when it is smaller than width x height x
            // bytes per pixel and never shrinks it.
            CropRectWithCpp(image, new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop, imageMetas.ROIRectWidth, imageMetas.ROIRectHeight), ref croppedROIData);

            _moldedImage.Width = imageMetas.MoldWidth;
            _moldedImage.Height = imageMetas.MoldHeight;
            var moldedImage = _moldedImage.DataBuffer;
            // Source dimensions come from _croppedROIImage's Width and Height, so a buffer larger
            // than needed is read only for the region's pixels.
            ResizeBilinearWithCpp(_croppedROIImage, imageMetas.MoldWidth, imageMetas.MoldHeight, ref moldedImage);

            // Pastes at (MoldLeft, MoldTop); for Warp and FitSmallSizeAndCrop that is (0, 0) with
            // the full canvas size.
            PasteRectWithCpp(_resizedImage, _moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop, imageMetas.MoldWidth, imageMetas.MoldHeight));
        }

        /// <summary>
        /// Managed gray extraction: converts each canvas pixel to luminance, applies mean, scale
        /// and min-max steps, and writes one plane row by row from startInd.
        /// </summary>
        private void ExtractRGB24AsGray(int startInd)
        {
            float meanR, meanG, meanB, meanImg;
            // Both calculated mean types give per-channel means and a gray mean from the canvas;
            // otherwise the constants are used and the gray mean is their luminance.
            if (_meanValueType == EnumMeanValueType.CalcMeanImage ||
                _meanValueType == EnumMeanValueType.CalcMeanPerChannel)
            {
                CalcMean(out meanR, out meanG, out meanB, out meanImg);
            }
            else
            {
                meanR = _meanR;
                meanG = _meanG;
                meanB = _meanB;
                meanImg = PixelRGBToGray(meanR, meanG, meanB);
            }

            float scaleR, scaleG, scaleB, scaleImg;
            if (_scaleValueType == EnumScaleValueType.CalcStdImage ||
                _scaleValueType == EnumScaleValueType.CalcStdPerChannel)
            {
                float stdR, stdG, stdB;
                // Only scaleImg is used in the gray path; the per-channel results go to locals.
                CalcStd(meanR, meanG, meanB, meanImg, out stdR, out stdG, out stdB, out scaleImg);
            }
            else
            {
                scaleR = _scaleR;
                scaleG = _scaleG;
                scaleB = _scaleB;
                scaleImg = PixelRGBToGray(scaleR, scaleG, scaleB);
            }

            float minR, minG, minB, minImg, maxR, maxG, maxB, maxImg;
            minR = minG = minB = minImg = maxR = maxG = maxB = maxImg = 0.0f;
            // The min and max are passed through the same mean and scale steps as the pixels, so
            // (value - min) / (max - min) is computed on matching units.
            if (_normalizationType != EnumNormalizationType.None)
            {
                CalcMinMax(out minR, out maxR, out minG, out maxG, out minB, out maxB, out minImg, out maxImg);

                if (_meanValueType != EnumMeanValueType.UseDefinedData)
                {
                    minImg -= meanImg;
                    maxImg -= meanImg;
                }

                if (_scaleValueType != EnumScaleValueType.ConstantScale)
                {
                    minImg /= scaleImg;
                    maxImg /= scaleImg;
                }
            }

            byte[] srcData = _resizedImage.DataBuffer;
            int imgH = _resizedImage.Height;
            int imgW = _resizedImage.Width;

            for (int row = 0; row < imgH; row++)
            {
                int wxH = imgW * row;
                for (int col = 0; col < imgW; col++)
                {
                    // Row start in bytes: 3 bytes per pixel, e.g. row 2 of a 224-wide canvas
                    // starts at 224 * 2 * 3 = 1344.
                    int wxHxC = wxH * 3;
                    int offsetSrc = wxHxC + 3 * col;
                    // Canvas bytes are stored B, G, R within each pixel.
                    float valB = srcData[offsetSrc + 0];
                    float valG = srcData[offsetSrc + 1];
                    float valR = srcData[offsetSrc + 2];

                    // Example: B=0, G=0, R=255 gives 0.299 * 255 = 76.245.
                    float valImg = PixelRGBToGray(valR, valG, valB);

                    if (_meanValueType != EnumMeanValueType.UseDefinedData)
                    {
                        valImg -= meanImg;
                    }

                    if (_scaleValueType != EnumScaleValueType.ConstantScale)
                    {
                        valImg /= scaleImg;
                    }

                    if (_normalizationType != EnumNormalizationType.None)
                    {
                        valImg = (valImg - minImg) / (maxImg - minImg);
                    }

                    // Gray output is one plane in row-major order: row * width + col, e.g. row 1,
                    // col 3 of a 224-wide canvas lands at 227.
                    int offsetDst = startInd + wxH + col;
                    _dataBuffer[offsetDst] = valImg;
                }
            }
        }

        /// <summary>
        /// Native gray extraction used by Process; the two buffers are pinned so the native code
        /// can read and write them in place.
        /// </summary>
        private void ExtractRGB24AsGrayCpp(int startInd)
        {
            var imgDataHandle = GCHandle.Alloc(_resizedImage.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo info = new StructImageInfo()
            {
                width = _resizedImage.Width,
                height = _resizedImage.Height,
                channel = _resizedImage.BytesPerPixel,
                pData = imgDataPtr,
            };


            // _dataBuffer is pinned as a whole; the pointer is then moved startInd floats in, i.e.
            // startInd * 4 bytes.
            var tensorDataHandle = GCHandle.Alloc(_dataBuffer, GCHandleType.Pinned);
            IntPtr tensorDataPtr = tensorDataHandle.AddrOfPinnedObject();
            tensorDataPtr = IntPtr.Add(tensorDataPtr, startInd * sizeof(float));
            // Only the constant means and scales and the type codes are sent; no mean or std is
            // computed on the managed side for this call.
            StructExtractInfo extractInfo = new StructExtractInfo()
            {
                meanValueType = (int)_meanValueType,
                meanR = _meanR,
                meanG = _meanG,
                meanB = _meanB,
                scaleValueType = (int)_scaleValueType,
                scaleR = _scaleR,
                scaleG = _scaleG,
                scaleB = _scaleB,
                normalizationType = (int)_normalizationType,
                reverseInputChannels = (_channelOrder == EnumChannelOrder.BGR),
                axisOrder = (int)_axisOrder,
            };

            var result = ExtractRGB24AsGray(ref info, tensorDataPtr, ref extractInfo);

            // Both handles are freed before the result is checked, so a nonzero code is raised
            // after the buffers are unpinned.
            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (tensorDataHandle.IsAllocated)
            {
                tensorDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: ExtractRGB24AsGray.(error code: " + result + ").");
            }
        }



        /// <summary>
        /// Managed color extraction: handles each canvas channel separately, applies mean, scale
        /// and min-max per channel, and places values by axis order and channel order.
        /// </summary>
        private void ExtractRGB24AsColor(int startInd)
        {
            float meanR, meanG, meanB, meanImg;
            if (_meanValueType == EnumMeanValueType.CalcMeanImage ||
                _meanValueType == EnumMeanValueType.CalcMeanPerChannel)
            {
                CalcMean(out meanR, out meanG, out meanB, out meanImg);
            }
            else
            {
                meanR = _meanR;
                meanG = _meanG;
                meanB = _meanB;
                meanImg = PixelRGBToGray(meanR, meanG, meanB);
            }

            float scaleR, scaleG, scaleB, scaleImg;
            if (_scaleValueType == EnumScaleValueType.CalcStdImage ||
                _scaleValueType == EnumScaleValueType.CalcStdPerChannel)
            {
                // Unlike the gray path, all four std results are kept because the color path may
                // use each channel's value.
                CalcStd(meanR, meanG, meanB, meanImg, out scaleR, out scaleG, out scaleB, out scaleImg);
            }
            else
            {
                scaleR = _scaleR;
                scaleG = _scaleG;
                scaleB = _scaleB;
                scaleImg = PixelRGBToGray(scaleR, scaleG, scaleB);
            }

            float minR, minG, minB, minImg, maxR, maxG, maxB, maxImg;
            minR = minG = minB = minImg = maxR = maxG = maxB = maxImg = 0.0f;
            if (_normalizationType != EnumNormalizationType.None)
            {
                // Per-channel and whole-image extremes are both computed; which pair is used is
                // chosen below by the normalization type.
                CalcMinMax(out minR, out maxR, out minG, out maxG, out minB, out maxB, out minImg, out maxImg);

                if (_meanValueType != EnumMeanValueType.UseDefinedData)
                {
                    minR -= meanR;
                    maxR -= meanR;
                    minG -= meanG;
                    maxG -= meanG;
                    minB -= meanB;
                    maxB -= meanB;
                    minImg -= meanImg;
                    maxImg -= meanImg;
                }

                if (_scaleValueType != EnumScaleValueType.ConstantScale)
                {
                    minR /= scaleR;
                    maxR /= scaleR;
                    minG /= scaleG;
                    maxG /= scaleG;
                    minB /= scaleB;
                    maxB /= scaleB;
                    minImg /= scaleImg;
                    maxImg /= scaleImg;
                }
            }

            // Arrays are indexed in canvas byte order: 0 = B, 1 = G, 2 = R.
            float[] meanChannels = new float[3];
            // CalcMeanImage applies the single gray mean to all three channels; every other type
            // uses per-channel values.
            if (_meanValueType == EnumMeanValueType.CalcMeanImage)
            {
                meanChannels[0] = meanImg;
                meanChannels[1] = meanImg;
                meanChannels[2] = meanImg;
            }
            else
            {
                meanChannels[0] = meanB;
                meanChannels[1] = meanG;
                meanChannels[2] = meanR;
            }

            float[] scaleChannels = new float[3];
            if (_scaleValueType == EnumScaleValueType.CalcStdImage)
            {
                scaleChannels[0] = scaleImg;
                scaleChannels[1] = scaleImg;
                scaleChannels[2] = scaleImg;
            }
            else
            {
                scaleChannels[0] = scaleB;
                scaleChannels[1] = scaleG;
                scaleChannels[2] = scaleR;
            }

            float[] minChannels = new float[3];
            float[] maxChannels = new float[3];
            // MinMaxScalingImage uses the whole-image range for all channels; any other non-None
            // type uses each channel's own range.
            if (_normalizationType == EnumNormalizationType.MinMaxScalingImage)
            {
                minChannels[0] = minImg;
                minChannels[1] = minImg;
                minChannels[2] = minImg;
                maxChannels[0] = maxImg;
                maxChannels[1] = maxImg;
                maxChannels[2] = maxImg;
            }
            else
            {
                minChannels[0] = minB;
                minChannels[1] = minG;
                minChannels[2] = minR;
                maxChannels[0] = maxB;
                maxChannels[1] = maxG;
                maxChannels[2] = maxR;
            }

            byte[] srcData = _resizedImage.DataBuffer;
            int imgH = _resizedImage.Height;
            int imgW = _resizedImage.Width;
            // Plane size in pixels, used as the stride between channel planes in CHW.
            int imageSize = imgH * imgW;


            // Outer loop over source channel, so the source is read three times, once per B, G, R
            // byte.
            for (int channel = 0; channel < 3; channel++)
            {
                for (int row = 0; row < imgH; row++)
                {
                    int wxH = imgW * row;
                    for (int col = 0; col < imgW; col++)
                    {
                        int wxHxC = imgW * 3 * row;

                        int offsetSrc = wxHxC + 3 * col + channel;
                        float valC = srcData[offsetSrc];

                        if (_meanValueType != EnumMeanValueType.UseDefinedData)
                        {
                            valC -= meanChannels[channel];
                        }

                        if (_scaleValueType != EnumScaleValueType.ConstantScale)
                        {
                            valC /= scaleChannels[channel];
                        }

                        if (_normalizationType != EnumNormalizationType.None)
                        {
                            valC = (valC - minChannels[channel]) / (maxChannels[channel] - minChannels[channel]);
                        }

                        int offsetDst = 0;
                        switch (_axisOrder)
                        {
                            // CHW writes three planes. With BGR the source channel index is the
                            // plane index; with RGB it is reversed, so R (channel 2) goes to plane
                            // 0. Example on a 2 x 2 canvas (imageSize 4): R at row 1, col 0 with
                            // RGB lands at 0 * 4 + 2 + 0 = 2.
                            case EnumAxisOrder.CHW:
                                {
                                    if (_channelOrder == EnumChannelOrder.BGR)
                                    {
                                        offsetDst = imageSize * channel + wxH + col;
                                    }
                                    else
                                    {
                                        offsetDst = imageSize * (2 - channel) + wxH + col;
                                    }
                                    break;
                                }
                            // HWC keeps three values per pixel together: pixel (row, col) starts
                            // at (row * width + col) * 3, and RGB order reverses the three slots
                            // within the pixel.
                            case EnumAxisOrder.HWC:
                                {
                                    if (_channelOrder == EnumChannelOrder.BGR)
                                    {
                                        offsetDst = wxH * 3 + 3 * col + channel;
                                    }
                                    else
                                    {
                                        offsetDst = wxH * 3 + 3 * col + (2 - channel);
                                    }
                                    break;
                                }
                            // Only CHW and HWC compute a position here.
                            default:
                                break;
                        }
                        offsetDst += startInd;
                        _dataBuffer[offsetDst] = valC;
                    }
                }
            }
        }

        /// <summary>
        /// Native color extraction used by Process; the same pinning and settings as the gray call,
        /// with the channel order and axis order left to the native code.
        /// </summary>
        private void ExtractRGB24AsColorCpp(int startInd)
        {
            var imgDataHandle = GCHandle.Alloc(_resizedImage.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo info = new StructImageInfo()
            {
                width = _resizedImage.Width,
                height = _resizedImage.Height,
                channel = _resizedImage.BytesPerPixel,
                pData = imgDataPtr,
            };

            var tensorDataHandle = GCHandle.Alloc(_dataBuffer, GCHandleType.Pinned);
            IntPtr tensorDataPtr = tensorDataHandle.AddrOfPinnedObject();
            tensorDataPtr = IntPtr.Add(tensorDataPtr, startInd * sizeof(float));
            StructExtractInfo extractInfo = new StructExtractInfo()
            {
                meanValueType = (int)_meanValueType,
                meanR = _meanR,
                meanG = _meanG,
                meanB = _meanB,
                scaleValueType = (int)_scaleValueType,
                scaleR = _scaleR,
                scaleG = _scaleG,
                scaleB = _scaleB,
                normalizationType = (int)_normalizationType,
                reverseInputChannels = (_channelOrder == EnumChannelOrder.BGR),
                axisOrder = (int)_axisOrder,
            };

            var result = ExtractRGB24AsColor(ref info, tensorDataPtr, ref extractInfo);

            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (tensorDataHandle.IsAllocated)
            {
                tensorDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: ExtractRGB24AsColor.(error code: " + result + ").");
            }
        }

        /// <summary>
        /// Disposes only the work images; calling Process after Dispose would use disposed images.
        /// </summary>
        private void DoDispose()
        {
            _resizedImage.Dispose();
            _croppedROIImage.Dispose();
            _moldedImage.Dispose();
        }

        /// <summary>
        /// Sums each channel as float over every canvas pixel and divides by the pixel count; the
        /// count is at least 1 because the constructor rejects non-positive sizes.
        /// </summary>
        private void CalcMean(out float meanR, out float meanG, out float meanB, out float meanImg)
        {
            meanR = 0.0f;
            meanG = 0.0f;
            meanB = 0.0f;

            int size = _resizedImage.Width * _resizedImage.Height;
            byte[] data = _resizedImage.DataBuffer;
            for (int pixelIndex = 0; pixelIndex < size; pixelIndex++)
            {
                int wxHxC = 3 * pixelIndex;
                meanB += data[wxHxC];
                meanG += data[wxHxC + 1];
                meanR += data[wxHxC + 2];
            }

            meanR /= size;
            meanG /= size;
            meanB /= size;
            // Luminance is linear, so the gray of the channel means equals the mean of the
            // per-pixel gray values.
            meanImg = PixelRGBToGray(meanR, meanG, meanB);
        }

        /// <summary>
        /// Population standard deviation: squared differences are summed in double and divided by
        /// the pixel count, not the count minus one.
        /// </summary>
        private void CalcStd(float meanR, float meanG, float meanB, float meanImg, out float stdR, out float stdG, out float stdB, out float stdImg)
        {
            double SumStdR = 0.0, SumStdG = 0.0, SumStdB = 0.0, SumStdImg = 0.0;
            var size = _resizedImage.Width * _resizedImage.Height;
            var data = _resizedImage.DataBuffer;

            for (int pixelIndex = 0; pixelIndex < size; pixelIndex++)
            {
                var offset = 3 * pixelIndex;
                var pixelB = data[offset + 0];
                var pixelG = data[offset + 1];
                var pixelR = data[offset + 2];
                SumStdB += Math.Pow(pixelB - meanB, 2);
                SumStdG += Math.Pow(pixelG - meanG, 2);
                SumStdR += Math.Pow(pixelR - meanR, 2);
                // The image-wide value pools all three channels' differences from the gray mean,
                // so it covers 3 x size samples rather than gray pixel values.
                SumStdImg += Math.Pow(pixelR - meanImg, 2) + Math.Pow(pixelG - meanImg, 2) + Math.Pow(pixelB - meanImg, 2);
            }

            stdR = (float)Math.Sqrt(SumStdR / size);
            stdG = (float)Math.Sqrt(SumStdG / size);
            stdB = (float)Math.Sqrt(SumStdB / size);
            // Example: one pixel (R, G, B) = (10, 20, 30) with meanImg 20 gives (100 + 0 + 100) /
            // 3, so stdImg is about 8.165.
            stdImg = (float)Math.Sqrt(SumStdImg / (size * 3));
        }

        /// <summary>
        /// Per-channel extremes start at the float limits so the first pixel always replaces them.
        /// </summary>
        private void CalcMinMax(out float minR, out float maxR, out float minG, out float maxG, out float minB, out float maxB, out float minImg, out float maxImg)
        {
            minR = float.MaxValue;
            minG = float.MaxValue;
            minB = float.MaxValue;
            maxR = float.MinValue;
            maxG = float.MinValue;
            maxB = float.MinValue;

            int size = _resizedImage.Width * _resizedImage.Height;
            byte[] data = _resizedImage.DataBuffer;

            for (int pixelIndex = 0; pixelIndex < size; pixelIndex++)
            {
                var offset = 3 * pixelIndex;
                var valB = data[offset + 0];
                var valG = data[offset + 1];
                var valR = data[offset + 2];

                if (valR < minR)
                {
                    minR = valR;
                }

                if (valR > maxR)
                {
                    maxR = valR;
                }

                if (valG < minG)
                {
                    minG = valG;
                }

                if (valG > maxG)
                {
                    maxG = valG;
                }

                if (valB < minB)
                {
                    minB = valB;
                }

                if (valB > maxB)
                {
                    maxB = valB;
                }
            }

            // The whole-image extremes come from LINQ over every byte of the canvas, so they span
            // all three channels together rather than gray values.
            minImg = data.Min();
            maxImg = data.Max();
        }

        /// <summary>
        /// ITU-R BT.601 luma weights; they sum to 1, so a pixel with equal R, G and B maps to that
        /// same value.
        /// </summary>
        private float PixelRGBToGray(float Rvalue, float Gvalue, float Bvalue)
        {
            return (0.299f * Rvalue + 0.587f * Gvalue + 0.114f * Bvalue);
        }

        /// <summary>
        /// Returns a new RawImage of dstWidth x dstHeight with the source's color type; the caller
        /// owns it and must dispose it, as DoResizeCpp does.
        /// </summary>
        private RawImage ResizeBilinearWithCpp(IRawImage image, int dstWidth, int dstHeight)
        {
            var imgDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo origImg = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgDataPtr,
            };

            RawImage dstRawImage = new RawImage(new byte[dstWidth * dstHeight * image.BytesPerPixel], dstWidth, dstHeight, image.ColorType, false);
            var dstDataHandle = GCHandle.Alloc(dstRawImage.DataBuffer, GCHandleType.Pinned);
            IntPtr dstDataPtr = dstDataHandle.AddrOfPinnedObject();
            StructImageInfo dstImg = new StructImageInfo()
            {
                width = dstRawImage.Width,
                height = dstRawImage.Height,
                channel = dstRawImage.BytesPerPixel,
                pData = dstDataPtr,
            };

            var result = ResizeBilinear(ref origImg, ref dstImg);

            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (dstDataHandle.IsAllocated)
            {
                dstDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: ResizeBilinear.(error code: " + result + ").");
            }

            return dstRawImage;
        }

        /// <summary>
        /// Writes into a caller-supplied buffer; the buffer grows when it is too small, and
        /// Array.Resize replaces the array, which the ref parameter hands back to the caller.
        /// </summary>
        private void ResizeBilinearWithCpp(IRawImage image, int dstWidth, int dstHeight, ref byte[] dstImgDataBuffer)
        {
            int bytesPerPixel = image.BytesPerPixel;
            int desSize = dstWidth * dstHeight * bytesPerPixel;
            if (dstImgDataBuffer.Length < desSize)
            {
                Array.Resize(ref dstImgDataBuffer, desSize);
            }

            var imgDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo origImg = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgDataPtr,
            };

            var dstDataHandle = GCHandle.Alloc(dstImgDataBuffer, GCHandleType.Pinned);
            IntPtr dstDataPtr = dstDataHandle.AddrOfPinnedObject();
            // Destination dimensions come from the arguments, not from the buffer length, which
            // may be larger than needed.
            StructImageInfo dstImg = new StructImageInfo()
            {
                width = dstWidth,
                height = dstHeight,
                channel = bytesPerPixel,
                pData = dstDataPtr,
            };

            var result = ResizeBilinear(ref origImg, ref dstImg);

            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (dstDataHandle.IsAllocated)
            {
                dstDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: ResizeBilinear.(error code: " + result + ").");
            }
        }

        /// <summary>
        /// The native fill receives only a pointer to padValue; the number of bytes it reads
        /// follows from the image's channel count, 3 for the canvas.
        /// </summary>
        private void FillPadValWithCpp(IRawImage image, byte[] padValue)
        {
            var imgDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo origImg = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgDataPtr,
            };
            var padValueHandle = GCHandle.Alloc(padValue, GCHandleType.Pinned);
            IntPtr padValuePtr = padValueHandle.AddrOfPinnedObject();

            var result = FillWithPadValue(ref origImg, padValuePtr);

            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (padValueHandle.IsAllocated)
            {
                padValueHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: FillWithPadValue.(error code: " + result + ").");
            }
        }

        /// <summary>
        /// Allocating crop: returns a new image of the rectangle's size that the caller must
        /// dispose.
        /// </summary>
        private RawImage CropRectWithCpp(IRawImage image, Rect cropRect)
        {
            var imgDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo origImg = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgDataPtr,
            };

            RawImage dstImage = new RawImage(new byte[cropRect.Width * cropRect.Height * image.BytesPerPixel], cropRect.Width, cropRect.Height, image.ColorType, needPad: false);
            var dstImgDataHandle = GCHandle.Alloc(dstImage.DataBuffer, GCHandleType.Pinned);
            IntPtr dstImgDataPtr = dstImgDataHandle.AddrOfPinnedObject();
            StructImageInfo dstImg = new StructImageInfo()
            {
                width = dstImage.Width,
                height = dstImage.Height,
                channel = dstImage.BytesPerPixel,
                pData = dstImgDataPtr,
            };
            StructRect dfRect = new StructRect()
            {
                left = cropRect.Left,
                top = cropRect.Top,
                width = cropRect.Width,
                height = cropRect.Height,
            };

            var result = CropRect(ref origImg, ref dfRect, ref dstImg);

            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (dstImgDataHandle.IsAllocated)
            {
                dstImgDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: CropRect.(error code: " + result + ").");
            }

            return dstImage;
        }

        /// <summary>
        /// Crop into a reused buffer that grows, never shrinks, when it is smaller than width x
        /// height x bytes per pixel; e.g. a 50 x 40 region of an RGB24 image needs 6000 bytes.
        /// </summary>
        private void CropRectWithCpp(IRawImage image, Rect cropRect, ref byte[] dstImgDataBuffer)
        {
            int bytesPerPixel = image.BytesPerPixel;
            int cropRectWidth = cropRect.Width;
            int cropRectHeight = cropRect.Height;
            int desSize = cropRectWidth * cropRectHeight * bytesPerPixel;
            if (dstImgDataBuffer.Length < desSize)
            {
                Array.Resize(ref dstImgDataBuffer, desSize);
            }

            var imgDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgDataPtr = imgDataHandle.AddrOfPinnedObject();
            StructImageInfo origImg = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgDataPtr,
            };

            var dstImgDataHandle = GCHandle.Alloc(dstImgDataBuffer, GCHandleType.Pinned);
            IntPtr dstImgDataPtr = dstImgDataHandle.AddrOfPinnedObject();
            StructImageInfo dstImg = new StructImageInfo()
            {
                width = cropRectWidth,
                height = cropRectHeight,
                channel = bytesPerPixel,
                pData = dstImgDataPtr,
            };

            StructRect dfRect = new StructRect()
            {
                left = cropRect.Left,
                top = cropRect.Top,
                width = cropRect.Width,
                height = cropRect.Height,
            };
            var result = CropRect(ref origImg, ref dfRect, ref dstImg);

            if (imgDataHandle.IsAllocated)
            {
                imgDataHandle.Free();
            }

            if (dstImgDataHandle.IsAllocated)
            {
                dstImgDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: CropRect.(error code: " + result + ").");
            }
        }

        /// <summary>
        /// Copies srcImg into dstImg at pasteRect, changing dstImg in place; the native call takes
        /// the source first even though this wrapper takes the destination first.
        /// </summary>
        private void PasteRectWithCpp(IRawImage dstImg, RawImage srcImg, Rect pasteRect)
        {
            var srcDataHandle = GCHandle.Alloc(srcImg.DataBuffer, GCHandleType.Pinned);
            IntPtr srcDataPtr = srcDataHandle.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = srcImg.Width,
                height = srcImg.Height,
                channel = srcImg.BytesPerPixel,
                pData = srcDataPtr,
            };

            var dstDataHandle = GCHandle.Alloc(dstImg.DataBuffer, GCHandleType.Pinned);
            IntPtr dstDataPtr = dstDataHandle.AddrOfPinnedObject();
            StructImageInfo dstImgInfo = new StructImageInfo()
            {
                width = dstImg.Width,
                height = dstImg.Height,
                channel = dstImg.BytesPerPixel,
                pData = dstDataPtr,
            };

            StructRect dfRect = new StructRect()
            {
                left = pasteRect.Left,
                top = pasteRect.Top,
                width = pasteRect.Width,
                height = pasteRect.Height,
            };

            var result = PasteRect(ref srcImgInfo, ref dfRect, ref dstImgInfo);

            if (srcDataHandle.IsAllocated)
            {
                srcDataHandle.Free();
            }

            if (dstDataHandle.IsAllocated)
            {
                dstDataHandle.Free();
            }

            if (result != 0)
            {
                throw new Exception("Failed at calling cpp func: PasteRect.(error code: " + result + ").");
            }
        }

        /// <summary>
        /// Moves each edge outward by size (inward when size is negative), collapses an inverted
        /// side to its midpoint, then clamps all edges to the image.
        /// </summary>
        private Rect ChangeRectSize(Rect roi, int size, int imageWidth, int imageHeight)
        {
            int roiDilatedLeft = roi.Left - size;
            int roiDilatedRight = roi.Right + size;
            int roiDilatedTop = roi.Top - size;
            int roiDilatedBottom = roi.Bottom + size;

            if (roiDilatedRight < roiDilatedLeft)
            {
                // When shrinking makes right cross left, both become their midpoint, giving width
                // 0; e.g. left 20, right 10 becomes 15 and 15.
                roiDilatedRight = roiDilatedLeft = (roiDilatedRight + roiDilatedLeft) / 2;
            }

            if (roiDilatedBottom < roiDilatedTop)
            {
                roiDilatedBottom = roiDilatedTop = (roiDilatedTop + roiDilatedBottom) / 2;
            }


            // Edges are clamped to [0, width] and [0, height]. Example: Left 10 and Right 30 with
            // size 5 become 5 and 35; in a 32-wide image right clamps to 32, so the width is 27.
            roiDilatedLeft = Math.Min(Math.Max(roiDilatedLeft, 0), imageWidth);
            roiDilatedRight = Math.Min(Math.Max(roiDilatedRight, 0), imageWidth);
            roiDilatedTop = Math.Min(Math.Max(roiDilatedTop, 0), imageHeight);
            roiDilatedBottom = Math.Min(Math.Max(roiDilatedBottom, 0), imageHeight);

            int imageWidthDilated = roiDilatedRight - roiDilatedLeft;
            int imageHeightDilated = roiDilatedBottom - roiDilatedTop;

            return new Rect(roiDilatedLeft, roiDilatedTop, imageWidthDilated, imageHeightDilated);
        }

        #endregion //private 方法
    }

}
