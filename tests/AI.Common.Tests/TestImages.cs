using System;
using AI.Common.Implements;
using AI.Common.Interface;

namespace AI.Common.Tests
{
    /// <summary>
    /// Images, contours and label groups the tests make.
    /// </summary>
    internal static class TestImages
    {
        /// <summary>
        /// A tightly packed image whose pixel (x, y) is colour(x, y) = {B, G, R}; the 4th byte of RGB32 is 255.
        /// </summary>
        public static RawImage Image(int width, int height, Func<int, int, byte[]> colour, EnumColorType type = EnumColorType.EnumImageTypeRGB24)
        {
            // Any type other than RGB32 or Gray8 is laid out as three bytes per pixel.
            int bpp = type == EnumColorType.EnumImageTypeRGB32 ? 4 : type == EnumColorType.EnumImageTypeGray8 ? 1 : 3;
            // No row padding: a 4x2 RGB32 image takes 4*2*4 = 32 bytes, pixel (x, y) starting at
            // (y*width + x)*bpp.
            var data = new byte[width * height * bpp];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = colour(x, y);
                    for (int k = 0; k < bpp; k++)
                    {
                        // A colour shorter than three bytes repeats its last byte, so a one-byte
                        // array gives grey; Gray8 writes only c[0].
                        data[(y * width + x) * bpp + k] = k < 3 ? c[Math.Min(k, c.Length - 1)] : (byte)255;
                    }
                }
            }
            return new RawImage(data, width, height, type, needPad: false);
        }

        public static byte[] Bgr(byte b, byte g, byte r)
        {
            return new[] { b, g, r };
        }

        /// <summary>
        /// The contour through the four corners (left, top) .. (right, bottom).
        /// </summary>
        public static SimpleContour Box(int left, int top, int right, int bottom)
        {
            // Corners run top-left, top-right, bottom-right, bottom-left.
            return new SimpleContour(new ContourPoints(new[] { new Point2D(left, top), new Point2D(right, top), new Point2D(right, bottom), new Point2D(left, bottom) }));
        }

        public static int[] Ltwh(Rect rect)
        {
            return new[] { rect.Left, rect.Top, rect.Width, rect.Height };
        }

        public static LabelGroup Labels()
        {
            var group = new LabelGroup("Lesions", new System.Collections.Generic.List<Type>());
            group.RegistLabel(0, "Background");
            group.RegistLabel(1, "Lesion");
            return group;
        }
    }
}
