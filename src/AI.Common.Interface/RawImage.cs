using System;

namespace AI.Common.Interface
{
    /// <summary>
    /// An image held as tightly packed bytes: rows follow each other with a stride of Width * BytesPerPixel.
    /// RGB24 pixels are 3 bytes in B,G,R order.
    /// </summary>
    public class RawImage : IRawImage, IDisposable
    {
        #region fields and properties

        private byte[] _dataBuffer;
        private int _width;
        private int _height;
        private readonly EnumColorType _colorType;

        /// <summary>
        /// Width in pixels; setting it grows the buffer to fit.
        /// </summary>
        public int Width
        {
            get => _width;
            set
            {
                _width = value;
                EnsureBufferSize();
            }
        }

        /// <summary>
        /// Height in pixels; setting it grows the buffer to fit.
        /// </summary>
        public int Height
        {
            get => _height;
            set
            {
                _height = value;
                EnsureBufferSize();
            }
        }

        public int BytesPerPixel => GetBytesPerPixel(_colorType);

        /// <summary>
        /// The live pixel buffer: native code writes through it.
        /// </summary>
        public byte[] DataBuffer => _dataBuffer;

        public EnumColorType ColorType => _colorType;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">Pixel data; it is used as it is unless needPad is true.</param>
        /// <param name="width">Width in pixels</param>
        /// <param name="height">Height in pixels</param>
        /// <param name="colorType">Pixel layout</param>
        /// <param name="needPad">True when each row of data is padded to a multiple of 4 bytes; the padding is taken out.</param>
        public RawImage(byte[] data, int width, int height, EnumColorType colorType, bool needPad)
        {
            _colorType = colorType;
            _width = width;
            _height = height;
            int rowSize = width * BytesPerPixel;
            if (needPad)
            {
                int paddedRowSize = (rowSize + 3) / 4 * 4;
                _dataBuffer = new byte[rowSize * height];
                for (int y = 0; y < height; y++)
                {
                    Buffer.BlockCopy(data, y * paddedRowSize, _dataBuffer, y * rowSize, rowSize);
                }
            }
            else
            {
                _dataBuffer = data;
                EnsureBufferSize();
            }
        }

        #region public funcs

        public IRawImage Clone()
        {
            return new RawImage((byte[])_dataBuffer.Clone(), _width, _height, _colorType, needPad: false);
        }

        /// <summary>
        /// Set every pixel to the given pixel value.
        /// </summary>
        public void Fill(byte[] pixelValue)
        {
            int bpp = BytesPerPixel;
            for (int i = 0; i < _width * _height * bpp; i++)
            {
                _dataBuffer[i] = pixelValue[i % bpp];
            }
        }

        /// <summary>
        /// A new image holding the given area of this one.
        /// </summary>
        public RawImage CropRect(Rect rect)
        {
            byte[] data = new byte[rect.Width * rect.Height * BytesPerPixel];
            CropRect(rect, ref data);
            return new RawImage(data, rect.Width, rect.Height, _colorType, needPad: false);
        }

        /// <summary>
        /// Copy the given area of this image into dst, growing dst when it is too small.
        /// </summary>
        public void CropRect(Rect rect, ref byte[] dst)
        {
            CheckRect(rect);
            int bpp = BytesPerPixel;
            int rowSize = rect.Width * bpp;
            if (dst.Length < rowSize * rect.Height)
            {
                Array.Resize(ref dst, rowSize * rect.Height);
            }
            for (int y = 0; y < rect.Height; y++)
            {
                Buffer.BlockCopy(_dataBuffer, ((rect.Top + y) * _width + rect.Left) * bpp, dst, y * rowSize, rowSize);
            }
        }

        /// <summary>
        /// A new image of the given size.
        /// </summary>
        public RawImage Resize(int width, int height, EnumResizeMethod method)
        {
            byte[] data = new byte[width * height * BytesPerPixel];
            Resize(width, height, method, ref data);
            return new RawImage(data, width, height, _colorType, needPad: false);
        }

        /// <summary>
        /// Resize this image into dst, growing dst when it is too small.
        /// Bilinear: each output pixel centre is mapped back into this image and its four neighbours are weighted.
        /// </summary>
        public void Resize(int width, int height, EnumResizeMethod method, ref byte[] dst)
        {
            int bpp = BytesPerPixel;
            if (dst.Length < width * height * bpp)
            {
                Array.Resize(ref dst, width * height * bpp);
            }
            double scaleX = (double)_width / width;
            double scaleY = (double)_height / height;
            for (int y = 0; y < height; y++)
            {
                double sy = Math.Clamp((y + 0.5) * scaleY - 0.5, 0, _height - 1);
                int y0 = (int)sy;
                int y1 = Math.Min(y0 + 1, _height - 1);
                double fy = sy - y0;
                for (int x = 0; x < width; x++)
                {
                    double sx = Math.Clamp((x + 0.5) * scaleX - 0.5, 0, _width - 1);
                    int x0 = (int)sx;
                    int x1 = Math.Min(x0 + 1, _width - 1);
                    double fx = sx - x0;
                    for (int c = 0; c < bpp; c++)
                    {
                        double top = _dataBuffer[(y0 * _width + x0) * bpp + c] * (1 - fx) + _dataBuffer[(y0 * _width + x1) * bpp + c] * fx;
                        double bottom = _dataBuffer[(y1 * _width + x0) * bpp + c] * (1 - fx) + _dataBuffer[(y1 * _width + x1) * bpp + c] * fx;
                        dst[(y * width + x) * bpp + c] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
                    }
                }
            }
        }

        /// <summary>
        /// Copy src into the given area of this image; src must have the area's size.
        /// </summary>
        public void PasteRect(RawImage src, Rect rect)
        {
            CheckRect(rect);
            int rowSize = rect.Width * BytesPerPixel;
            for (int y = 0; y < rect.Height; y++)
            {
                Buffer.BlockCopy(src.DataBuffer, y * rowSize, _dataBuffer, ((rect.Top + y) * _width + rect.Left) * BytesPerPixel, rowSize);
            }
        }

        public void Dispose()
        {
            _dataBuffer = Array.Empty<byte>();
            _width = 0;
            _height = 0;
        }

        #endregion

        #region private funcs

        private static int GetBytesPerPixel(EnumColorType colorType)
        {
            switch (colorType)
            {
                case EnumColorType.EnumImageTypeGray8:
                    return 1;
                case EnumColorType.EnumImageTypeRGB24:
                    return 3;
                default:
                    return 4;
            }
        }

        private void EnsureBufferSize()
        {
            int size = _width * _height * BytesPerPixel;
            if (_dataBuffer.Length < size)
            {
                Array.Resize(ref _dataBuffer, size);
            }
        }

        private void CheckRect(Rect rect)
        {
            if (rect.Left < 0 || rect.Top < 0 || rect.Right > _width || rect.Bottom > _height)
            {
                throw new ArgumentOutOfRangeException(nameof(rect), "The rect is out of the image.");
            }
        }

        #endregion
    }
}
