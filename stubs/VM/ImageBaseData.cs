// Stand-in for the vision runtime's image type: the pixel buffer it is given, and a
// System.Drawing bitmap made from it.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VM.PlatformSDKCS
{
    public enum VMPixelFormat
    {
        VM_PIXEL_MONO_08 = 0,
        VM_PIXEL_RGB24_C3 = 1
    }

    public class ImageBaseData
    {
        public ImageBaseData(byte[] data, uint dataLen, int width, int height, VMPixelFormat pixelFormat)
        {
            Buffer = data;
            Width = width;
            Height = height;
            PixelFormat = pixelFormat;
        }

        internal byte[] Buffer { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public VMPixelFormat PixelFormat { get; private set; }

        /// <summary>
        /// Builds a 24-bit bitmap; Mono8 turns grey, RGB24 is stored as GDI+'s B,G,R.
        /// </summary>
        public Bitmap ToBitmap()
        {
            bool mono = PixelFormat == VMPixelFormat.VM_PIXEL_MONO_08;
            byte[] row = new byte[Width * 3];
            Bitmap bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int s = mono ? y * Width + x : (y * Width + x) * 3;
                    row[x * 3] = Buffer[mono ? s : s + 2];
                    row[x * 3 + 1] = Buffer[mono ? s : s + 1];
                    row[x * 3 + 2] = Buffer[s];
                }
                Marshal.Copy(row, 0, bmpData.Scan0 + y * bmpData.Stride, row.Length);
            }
            bitmap.UnlockBits(bmpData);
            return bitmap;
        }

        /// <summary>
        /// The same image turned into Mono8.
        /// </summary>
        internal ImageBaseData ToMono8()
        {
            byte[] gray = new byte[Width * Height];
            for (int i = 0; i < gray.Length; i++)
            {
                gray[i] = (byte)((Buffer[i * 3] * 299 + Buffer[i * 3 + 1] * 587 + Buffer[i * 3 + 2] * 114) / 1000);
            }
            return new ImageBaseData(gray, (uint)gray.Length, Width, Height, VMPixelFormat.VM_PIXEL_MONO_08);
        }
    }
}
