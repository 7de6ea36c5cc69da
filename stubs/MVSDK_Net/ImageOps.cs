// Stand-in for the camera SDK's image functions: pixel conversion, flip, rotation and saving to
// a file, done for real on Mono8, RGB8, BGR8 and BGRA8 buffers.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using static MVSDK_Net.IMVDefine;

namespace MVSDK_Net
{
    internal static class ImageOps
    {
        internal static int BytesPerPixel(IMV_EPixelType format)
        {
            switch (format)
            {
                case IMV_EPixelType.gvspPixelMono8: return 1;
                case IMV_EPixelType.gvspPixelRGB8:
                case IMV_EPixelType.gvspPixelBGR8: return 3;
                case IMV_EPixelType.gvspPixelBGRA8: return 4;
                // Only these four formats have a size in this stub, so any other format, such as
                // the Bayer data that the SDK's demosaic setting exists for, gives 0 and a
                // NotSupported result; the demosaic setting is never read here.
                default: return 0;
            }
        }

        /// <summary>
        /// Copies width*height pixels of the source out of unmanaged memory.
        /// </summary>
        internal static int ReadSource(IntPtr src, uint srcLen, uint width, uint height, IMV_EPixelType format, out byte[] data)
        {
            data = null;
            int bpp = BytesPerPixel(format);
            if (bpp == 0)
                return SdkError.NotSupported;
            long need = (long)width * height * bpp;
            if (src == IntPtr.Zero || need == 0 || srcLen < need)
                return SdkError.InvalidParameter;
            data = new byte[need];
            Marshal.Copy(src, data, 0, (int)need);
            return IMV_OK;
        }

        internal static int WriteDestination(byte[] data, IntPtr dst, uint dstSize, ref uint dstLen)
        {
            if (dst == IntPtr.Zero)
                return SdkError.InvalidParameter;
            if (dstSize < data.Length)
                return SdkError.BufferTooSmall;
            Marshal.Copy(data, 0, dst, data.Length);
            dstLen = (uint)data.Length;
            return IMV_OK;
        }

        internal static byte[] Convert(byte[] src, IMV_EPixelType from, IMV_EPixelType to)
        {
            int srcBpp = BytesPerPixel(from);
            int dstBpp = BytesPerPixel(to);
            int pixels = src.Length / srcBpp;
            byte[] dst = new byte[pixels * dstBpp];
            for (int i = 0; i < pixels; i++)
            {
                int s = i * srcBpp;
                int d = i * dstBpp;
                byte r, g, b;
                if (from == IMV_EPixelType.gvspPixelMono8)
                {
                    r = g = b = src[s];
                }
                else if (from == IMV_EPixelType.gvspPixelRGB8)
                {
                    r = src[s]; g = src[s + 1]; b = src[s + 2];
                }
                else
                {
                    b = src[s]; g = src[s + 1]; r = src[s + 2];
                }

                if (to == IMV_EPixelType.gvspPixelMono8)
                {
                    dst[d] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                }
                else if (to == IMV_EPixelType.gvspPixelRGB8)
                {
                    dst[d] = r; dst[d + 1] = g; dst[d + 2] = b;
                }
                else
                {
                    dst[d] = b; dst[d + 1] = g; dst[d + 2] = r;
                    if (dstBpp == 4)
                        dst[d + 3] = 255;
                }
            }
            return dst;
        }

        internal static byte[] Flip(byte[] src, int width, int height, int bpp, IMV_EFlipType flipType)
        {
            byte[] dst = new byte[src.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int dx = flipType == IMV_EFlipType.typeFlipHorizontal ? width - 1 - x : x;
                    int dy = flipType == IMV_EFlipType.typeFlipVertical ? height - 1 - y : y;
                    Buffer.BlockCopy(src, (y * width + x) * bpp, dst, (dy * width + dx) * bpp, bpp);
                }
            }
            return dst;
        }

        /// <summary>
        /// Rotates clockwise; 90 and 270 degrees swap width and height.
        /// </summary>
        internal static byte[] Rotate(byte[] src, int width, int height, int bpp, IMV_ERotationAngle angle)
        {
            byte[] dst = new byte[src.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int dstIndex;
                    if (angle == IMV_ERotationAngle.rotationAngle90)
                        dstIndex = x * height + (height - 1 - y);
                    else if (angle == IMV_ERotationAngle.rotationAngle180)
                        dstIndex = (height - 1 - y) * width + (width - 1 - x);
                    else
                        dstIndex = (width - 1 - x) * height + y;
                    Buffer.BlockCopy(src, (y * width + x) * bpp, dst, dstIndex * bpp, bpp);
                }
            }
            return dst;
        }

        internal static void Save(byte[] src, int width, int height, IMV_EPixelType format, string path, IMV_ESaveFileType type, uint quality)
        {
            byte[] bgr = Convert(src, format, IMV_EPixelType.gvspPixelBGR8);
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(bgr, y * width * 3, bmpData.Scan0 + y * bmpData.Stride, width * 3);
                }
                bitmap.UnlockBits(bmpData);

                switch (type)
                {
                    case IMV_ESaveFileType.typeSaveJpeg:
                        ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using (EncoderParameters parameters = new EncoderParameters(1))
                        {
                            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                            bitmap.Save(path, jpeg, parameters);
                        }
                        break;
                    case IMV_ESaveFileType.typeSavePng:
                        bitmap.Save(path, ImageFormat.Png);
                        break;
                    case IMV_ESaveFileType.typeSaveTiff:
                        bitmap.Save(path, ImageFormat.Tiff);
                        break;
                    default:
                        bitmap.Save(path, ImageFormat.Bmp);
                        break;
                }
            }
        }
    }
}
