/*
 * Finds the ultrasound image area inside an RGB frame by calling the native CropImage routine. It
 * returns the full frame with false on any unsupported input, native failure or out-of-bounds
 * result.
 */
using System;
using System.Runtime.InteropServices;
using AI.Common.Interface;

namespace AI.Common.Implements
{
    public class UsImageRegionSegHelper
    {
        /// <summary>
        /// imgInfoIn holds width, height, stride and channel count. On success the native side
        /// fills rectInfoOut with x, y, width and height.
        /// </summary>
        [DllImport("CvCropUltImgRegion", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CropImage(IntPtr scrImgData, int[] imgInfoIn, int[] rectInfoOut);

        public static bool CropWithCvCore(IRawImage img, out Rect rect)
        {
            // Only 24- and 32-bit RGB frames are passed to the native code.
            if (img.ColorType != EnumColorType.EnumImageTypeRGB24 && img.ColorType != EnumColorType.EnumImageTypeRGB32)
            {
                rect = new Rect(0, 0, img.Width, img.Height);
                return false;
            }

            // ImageInfo structure
            int[] imgInfoIn = new int[4]
            {
                img.Width,                     // width
                img.Height,                    // height
                img.Width * img.BytesPerPixel,        // stride
                img.BytesPerPixel                    // channel
            };
            // Stride assumes tightly packed rows, for example 640 × 3 = 1920 for a 640-pixel RGB24
            // row.
            int[] rectInfoOut = new int[4];

            // Pin the image data buffer in memory and get its pointer
            GCHandle handle = GCHandle.Alloc(img.DataBuffer, GCHandleType.Pinned);
            // The buffer is pinned only for this call, so the garbage collector cannot move it
            // while native code reads it.
            bool success = CropImage(handle.AddrOfPinnedObject(), imgInfoIn, rectInfoOut);
            if (handle.IsAllocated)
                handle.Free();

            if (!success)
            {
                rect = new Rect(0, 0, img.Width, img.Height);
                return success;
            }

            int x = rectInfoOut[0];
            int y = rectInfoOut[1];
            int width = rectInfoOut[2];
            int height = rectInfoOut[3];
            // The returned rectangle must lie fully inside the image with positive size, or the
            // full-frame fallback is used.
            if (x < 0 || y < 0 || width <= 0 || height <= 0
                || x + width > img.Width || y + height > img.Height)
            {
                rect = new Rect(0, 0, img.Width, img.Height);
                return false;
            }

            rect = new Rect(x, y, width, height);
            return success;

        }
    }
}
