/*
 * Tests the image converter and the logger. The converter tests build bitmaps and runtime images
 * from small Mono8 and B,G,R arrays and from one raw frame of the simulated colour camera. The
 * logger test redirects Console.Out and adds a trace listener, and the Trace output follows
 * EnableFileOutput. The assembly attribute runs every test in the assembly one at a time, which
 * these tests need because they open the same simulated devices and change LogHelper's static
 * settings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BelmeZa.Camera;
using ImageConverter = BelmeZa.Core.ImageConverter;
using MVSDK_Net;
using VM.PlatformSDKCS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeZa.Tests
{
    public class ImageConverterTests
    {
        [Fact]
        public void Mono8ToBitmap_CopiesPaddedRowsAsGrey()
        {
            // A 3x2 image: pixel (2, 0) is byte 2 (100), and pixel (1, 1) is byte 1 * 3 + 1 = 4
            // (200). Each 3-byte row sits in a 4-byte padded bitmap row.
            byte[] mono = { 0, 50, 100, 150, 200, 250 };
            using (Bitmap bitmap = ImageConverter.Mono8ToBitmap(mono, 3, 2))
            {
                Assert.Equal(PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
                // GetPixel goes through the 8-bit palette, so grey output requires a grey palette.
                Assert.Equal(Color.FromArgb(100, 100, 100).ToArgb(), bitmap.GetPixel(2, 0).ToArgb());
                Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
            }
        }

        [Fact]
        public void BGR8ToBitmap_CopiesPaddedRowsAndToBitmapPicksTheFormat()
        {
            // Width 5 gives 15 bytes a row, which GDI+ pads to 16.
            byte[] bgr = new byte[5 * 2 * 3];
            for (int i = 0; i < bgr.Length; i++)
                bgr[i] = (byte)(i * 8);
            // The final false marks the frame as colour, which is why ToBitmap must pick 24-bit
            // RGB.
            var args = new FrameReceivedEventArgs(bgr, 5, 2, 0, (uint)bgr.Length, 0, 0, false);
            using (Bitmap bitmap = ImageConverter.ToBitmap(args))
            {
                Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
                // Pixel (4, 1) is the last of the second row: p = 27, holding B=216, G=224, R=232.
                // It lands after the first row's padding byte.
                int p = (1 * 5 + 4) * 3;
                Assert.Equal(Color.FromArgb(bgr[p + 2], bgr[p + 1], bgr[p]).ToArgb(), bitmap.GetPixel(4, 1).ToArgb());
            }
            var monoArgs = new FrameReceivedEventArgs(new byte[4], 2, 2, 0, 4, 0, 0, true);
            using (Bitmap bitmap = ImageConverter.ToBitmap(monoArgs))
            {
                Assert.Equal(PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
            }
        }

        [Fact]
        public void FramesAndBuffersBecomeImageBaseData()
        {
            // A colour frame and buffer hold B,G,R; the runtime's RGB24 image must show the same colour.
            var colour = ImageConverter.ToImageBaseData(new FrameReceivedEventArgs(new byte[] { 10, 20, 30 }, 1, 1, 0, 3, 0, 0, false));
            Assert.Equal(VMPixelFormat.VM_PIXEL_RGB24_C3, colour.PixelFormat);
            using (Bitmap bitmap = colour.ToBitmap())
                Assert.Equal(Color.FromArgb(30, 20, 10).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            using (Bitmap bitmap = ImageConverter.ToImageBaseData(new byte[] { 10, 20, 30 }, 1, 1, false).ToBitmap())
                Assert.Equal(Color.FromArgb(30, 20, 10).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            var mono = ImageConverter.ToImageBaseData(new byte[6], 3, 2, true);
            Assert.Equal(VMPixelFormat.VM_PIXEL_MONO_08, mono.PixelFormat);
            Assert.Equal(3, mono.Width);
            // Empty data is refused with ArgumentNullException specifically, not a plain
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => ImageConverter.ToImageBaseData(new byte[0], 1, 1, true));

            IMVDefine.IMV_Frame frame;
            using (ObsafenCamera camera = CameraTests.OpenTriggered(1))
            {
                camera.TriggerSoftware();
                frame = camera.GetRawFrame();
                try
                {
                    // The colour camera's BGR8 frame is converted to Mono8.
                    ImageBaseData data = ImageConverter.FrameToImageBaseData(camera, ref frame);
                    Assert.Equal(VMPixelFormat.VM_PIXEL_MONO_08, data.PixelFormat);
                    Assert.Equal(640, data.Width);
                    Assert.Equal(480, data.Height);
                }
                finally
                {
                    camera.ReleaseFrame(ref frame);
                }
                camera.Close();
                // Once the camera is closed, conversion is refused with InvalidOperationException
                // rather than an SDK code. The frame has already been released by then.
                Assert.Throws<InvalidOperationException>(() => ImageConverter.FrameToImageBaseData(camera, ref frame));
            }
        }
    }

    public class LogHelperTests
    {
        [Fact]
        public void LevelsFilterAndEachOutputFollowsItsSwitch()
        {
            // Kept so the finally block can put the real console back.
            TextWriter oldOut = Console.Out;
            var console = new StringWriter();
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Console.SetOut(console);
            Trace.Listeners.Add(listener);
            try
            {
                LogHelper.EnableConsoleOutput = true;
                // At Warning, d1 and i1 are dropped while w1, e1 and e2 get through.
                LogHelper.MinLogLevel = LogLevel.Warning;
                LogHelper.LogDebug("d1");
                LogHelper.LogInfo("i1");
                LogHelper.LogWarning("w1");
                LogHelper.LogError("e1");
                // The exception's message is appended after " - ".
                LogHelper.LogError("e2", new Exception("boom"));
                LogHelper.MinLogLevel = LogLevel.Debug;
                LogHelper.LogDebug("d2");
                // With console output off, i2 must be missing from the console but still reach the
                // trace listener, since file output is on.
                LogHelper.EnableConsoleOutput = false;
                LogHelper.LogInfo("i2");
                LogHelper.EnableConsoleOutput = true;
                // With file output off, w3 appears on the console but not in the trace.
                LogHelper.EnableFileOutput = false;
                LogHelper.LogWarning("w3");
                // Flushed so the StringWriter holds every trace line before it is read.
                listener.Flush();

                string text = console.ToString();
                Assert.DoesNotContain("d1", text);
                Assert.DoesNotContain("i1", text);
                Assert.Contains("[WARN]", text);
                Assert.Contains("e1", text);
                Assert.Contains("e2 - boom", text);
                Assert.Contains("[DEBUG]", text);
                Assert.DoesNotContain("i2", text);
                Assert.Contains("[INFO]", trace.ToString());
                Assert.Contains("i2", trace.ToString());
                Assert.Contains("w3", text);
                Assert.DoesNotContain("w3", trace.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                Console.SetOut(oldOut);
                // LogHelper's settings are static, so they are reset here to console off, file on
                // and Info for any test that runs later.
                LogHelper.EnableConsoleOutput = false;
                LogHelper.EnableFileOutput = true;
                LogHelper.MinLogLevel = LogLevel.Info;
            }
        }
    }
}
