/*
 * Converts camera frames and raw pixel buffers into two forms: VisionMaster `ImageBaseData`
 * objects and GDI+ `Bitmap`s. `FrameToImageBaseData` takes a native IMV frame and gets managed
 * bytes from it. It copies Mono8 frames as they are; for other formats it asks the camera for
 * Mono8 and falls back to BGR8. It then hands the bytes to the byte-array `ToImageBaseData`, which
 * swaps BGR data into RGB order. On the bitmap side, `ToBitmap` picks `Mono8ToBitmap` or
 * `BGR8ToBitmap` from the frame's `IsMono8` flag. Every method is static and no state is shared
 * between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using VM.PlatformSDKCS;
using MVSDK_Net;

namespace BelmeZa.Core
{
    public static class ImageConverter
    {
        public static ImageBaseData ToImageBaseData(Camera.FrameReceivedEventArgs args)
        {
            // A null argument, a null array and a zero-length array all end in the same
            // `ArgumentNullException`.
            if (args == null || args.ImageData == null || args.ImageData.Length == 0)
            {
                throw new ArgumentNullException("args", "帧数据为空");
            }

            // Any frame that is not Mono8 holds BGR8 and is labeled RGB24, so its bytes are
            // reordered into a copy.
            VMPixelFormat pixelFormat;
            // On the Mono8 path the frame's own array is passed on without a copy, so later writes
            // to `args.ImageData` are seen by the returned object.
            byte[] imageData = args.ImageData;
            if (args.IsMono8)
            {
                pixelFormat = VMPixelFormat.VM_PIXEL_MONO_08;
            }
            else
            {
                pixelFormat = VMPixelFormat.VM_PIXEL_RGB24_C3;
                imageData = BgrToRgb(imageData);
            }

            // The length passed is the byte count of the buffer actually handed over. `BgrToRgb`
            // returns a copy of the same size, so for a 640x480 BGR frame both are 921600.
            return new ImageBaseData(
                imageData,
                (uint)imageData.Length,
                args.Width,
                args.Height,
                pixelFormat);
        }

        /// <summary>
        /// Same conversion as the frame overload, for Mono8 or BGR8 data already held in memory;
        /// width and height are not checked against the buffer length.
        /// </summary>
        public static ImageBaseData ToImageBaseData(byte[] imageData, int width, int height, bool isMono8)
        {
            if (imageData == null || imageData.Length == 0)
            {
                throw new ArgumentNullException("imageData", "图像数据为空");
            }

            VMPixelFormat pixelFormat = isMono8 ? VMPixelFormat.VM_PIXEL_MONO_08 : VMPixelFormat.VM_PIXEL_RGB24_C3;

            // The length comes from the input array. It still matches when `BgrToRgb` is used,
            // because the copy has the same length.
            return new ImageBaseData(
                isMono8 ? imageData : BgrToRgb(imageData),
                (uint)imageData.Length,
                width,
                height,
                pixelFormat);
        }

        /// <summary>
        /// BGR8数据转为RGB顺序的副本
        /// </summary>
        private static byte[] BgrToRgb(byte[] bgrData)
        {
            // `Clone` gives the right length and keeps each middle (green) byte, so the loop only
            // swaps bytes 0 and 2 of each triple. For example, B,G,R = 10,20,30 becomes 30,20,10.
            // Reads come from the untouched source, so the writes do not affect later reads.
            byte[] rgbData = (byte[])bgrData.Clone();
            // The `i + 2 < Length` test stops before an incomplete trailing group. Any one or two
            // leftover bytes keep their cloned values.
            for (int i = 0; i + 2 < rgbData.Length; i += 3)
            {
                rgbData[i] = bgrData[i + 2];
                rgbData[i + 2] = bgrData[i];
            }
            return rgbData;
        }

        public static Bitmap Mono8ToBitmap(byte[] monoData, int width, int height)
        {
            if (monoData == null || monoData.Length == 0)
                throw new ArgumentNullException("monoData");

            // An 8bpp indexed bitmap needs a palette mapping index i to gray (i,i,i) for the pixel
            // values to display as intensities.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
            {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }
            // `Bitmap.Palette` returns a copy, so the edited palette only takes effect once it is
            // assigned back here.
            bitmap.Palette = palette;

            BitmapData bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format8bppIndexed);

            try
            {
                int stride = bmpData.Stride;
                // GDI+ rounds each row up to a multiple of 4 bytes. When the width is already a
                // multiple of 4, a single block copy works. Otherwise rows are copied one at a
                // time: for width 641, stride is 644 and row y lands at offset y*644.
                if (stride == width)
                {
                    Marshal.Copy(monoData, 0, bmpData.Scan0, monoData.Length);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(monoData, y * width, bmpData.Scan0 + y * stride, width);
                    }
                }
            }
            finally
            {
                // Unlocking in `finally` keeps the bitmap usable even when a copy throws partway
                // through.
                bitmap.UnlockBits(bmpData);
            }

            return bitmap;
        }

        public static Bitmap BGR8ToBitmap(byte[] bgrData, int width, int height)
        {
            if (bgrData == null || bgrData.Length == 0)
                throw new ArgumentNullException("bgrData");

            // `Format24bppRgb` stores pixels in memory as B,G,R, so BGR8 data is copied in without
            // the byte swap that `ToImageBaseData` applies.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            BitmapData bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format24bppRgb);

            try
            {
                int stride = bmpData.Stride;
                int bytesPerPixel = 3;

                // For width 641 a row holds 1923 bytes but stride is 1924, so this case takes the
                // row-by-row path.
                if (stride == width * bytesPerPixel)
                {
                    Marshal.Copy(bgrData, 0, bmpData.Scan0, bgrData.Length);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(bgrData, y * width * bytesPerPixel, bmpData.Scan0 + y * stride, width * bytesPerPixel);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(bmpData);
            }

            return bitmap;
        }

        public static Bitmap ToBitmap(Camera.FrameReceivedEventArgs args)
        {
            // Empty arrays are not checked here. They are rejected by the `Mono8ToBitmap` and
            // `BGR8ToBitmap` calls below.
            if (args == null || args.ImageData == null)
                throw new ArgumentNullException("args");

            if (args.IsMono8)
            {
                return Mono8ToBitmap(args.ImageData, args.Width, args.Height);
            }
            else
            {
                return BGR8ToBitmap(args.ImageData, args.Width, args.Height);
            }
        }

        public static ImageBaseData FrameToImageBaseData(Camera.ObsafenCamera camera, ref IMVDefine.IMV_Frame frame)
        {
            // The camera must be open before conversion, because the non-Mono8 path calls
            // `camera.PixelConvert`.
            if (camera == null || !camera.IsOpened)
                throw new InvalidOperationException("相机未打开");

            int width = (int)frame.frameInfo.width;
            int height = (int)frame.frameInfo.height;

            byte[] convertedData;
            bool isMono8;

            // A Mono8 frame is copied from the native `pData` using `frameInfo.size`. The managed
            // array therefore stays valid independently of the frame buffer.
            if (frame.frameInfo.pixelFormat == IMVDefine.IMV_EPixelType.gvspPixelMono8)
            {
                convertedData = new byte[frame.frameInfo.size];
                Marshal.Copy(frame.pData, convertedData, 0, (int)frame.frameInfo.size);
                isMono8 = true;
            }
            else
            {
                // Any exception from the Mono8 conversion triggers a second attempt producing
                // BGR8. If that also fails, its exception propagates to the caller.
                try
                {
                    convertedData = camera.PixelConvert(ref frame, IMVDefine.IMV_EPixelType.gvspPixelMono8);
                    isMono8 = true;
                }
                catch
                {
                    convertedData = camera.PixelConvert(ref frame, IMVDefine.IMV_EPixelType.gvspPixelBGR8);
                    isMono8 = false;
                }
            }

            // Going through the byte-array overload means a BGR8 result is reordered to RGB before
            // it is wrapped.
            return ToImageBaseData(convertedData, width, height, isMono8);
        }
    }
}
