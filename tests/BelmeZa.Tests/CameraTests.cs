/*
 * Drives the camera wrapper against a simulated SDK with two devices, covering enumeration, the
 * four ways to open, feature access, config application, event and trigger grabbing, raw-frame
 * processing, reset events and error codes. Open and OpenTriggered are the shared helpers;
 * CoreTests also uses OpenTriggered. Each test disposes its cameras through using, and later tests
 * reopen the same devices. A second wrapper cannot open a device that is already held, so a test
 * that left a camera open would break the tests after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BelmeZa.Camera;
using Xunit;
using static MVSDK_Net.IMVDefine;

namespace BelmeZa.Tests
{
    public class CameraTests
    {
        // Index 0 is the simulated GigE mono camera (1280x1024), index 1 the USB3 colour one (640x480).
        internal static ObsafenCamera Open(int index)
        {
            ObsafenCamera.EnumerateDevices();
            var camera = new ObsafenCamera();
            camera.Open(index);
            return camera;
        }

        internal static ObsafenCamera OpenTriggered(int index)
        {
            ObsafenCamera camera = Open(index);
            // Software trigger plus grabbing means frames arrive only on TriggerSoftware. That is
            // why SoftwareTrigger_GetOneFrameAndRawFrame can expect a 50 ms wait to time out
            // before its first trigger.
            camera.SetTriggerMode(TriggerMode.Trigger, TriggerSource.Software);
            camera.StartGrabbing();
            return camera;
        }

        private static void AssertSdkError(ObsafenCameraException ex)
        {
            // -1 is the wrapper's own code for a closed camera (see
            // ClosedCamera_RefusesWithItsOwnCode), so any other negative value counts as a code
            // passed on from the SDK. The message must show it as eight hex digits of its
            // two's-complement form, e.g. -2147483645 as 0x80000003.
            Assert.True(ex.ErrorCode < 0 && ex.ErrorCode != -1, "SDK code expected: " + ex.ErrorCode);
            Assert.Contains(string.Format("0x{0:X8}", ex.ErrorCode), ex.Message);
        }

        [Fact]
        public void EnumerateDevices_AllAndByInterface()
        {
            List<CameraDeviceInfo> all = ObsafenCamera.EnumerateDevices();
            // Enumeration order fixes the indices used throughout: GigE first, then USB3.
            Assert.Equal(new[] { "GigE", "USB3" }, all.Select(d => d.InterfaceType));
            Assert.All(all, d => Assert.False(string.IsNullOrEmpty(d.SerialNumber) || string.IsNullOrEmpty(d.CameraKey)));

            // With argument 2 only the USB3 camera comes back, and its Index counts within the
            // filtered list, so it is 0 here but 1 in the full list.
            List<CameraDeviceInfo> usb = ObsafenCamera.EnumerateDevices(2);
            Assert.Equal(all[1].SerialNumber, Assert.Single(usb).SerialNumber);
            Assert.Equal(0, usb[0].Index);
            Assert.NotEqual("Unknown", ObsafenCamera.GetSdkVersion());
        }

        [Fact]
        public void Open_ByIndexInfoKeyAndIp_ThenClose()
        {
            List<CameraDeviceInfo> devices = ObsafenCamera.EnumerateDevices();
            using (var camera = new ObsafenCamera())
            {
                // Opening by info keeps the full-list index in DeviceInfo.
                Assert.True(camera.Open(devices[1]));
                Assert.True(camera.IsOpened);
                Assert.Equal(devices[1].DisplayName, camera.DeviceInfo.DisplayName);
                Assert.Equal(1, camera.DeviceInfo.Index);
                camera.Close();
                Assert.False(camera.IsOpened);

                // Passing the serial number to OpenByKey and then reading it back as CameraKey
                // shows that the simulated camera's key is its serial number.
                camera.OpenByKey(devices[1].SerialNumber);
                Assert.Equal(devices[1].ModelName, camera.DeviceInfo.ModelName);
                Assert.Equal(devices[1].SerialNumber, camera.DeviceInfo.CameraKey);

                // No Close between OpenByKey, OpenByIP and Open(0): each open on a wrapper that is
                // already open is expected to move it to the new device. The loopback address
                // finds the GigE camera.
                camera.OpenByIP("127.0.0.1");
                Assert.Equal(devices[0].SerialNumber, camera.DeviceInfo.SerialNumber);
                Assert.Equal("GigE", camera.DeviceInfo.InterfaceType);

                camera.Open(0);
                Assert.True(camera.IsOpened);
                using (var second = new ObsafenCamera())
                {
                    // Device 0 is held by camera, so opening it again must fail with an SDK code,
                    // as must an index, key or address that matches no device. None of the
                    // failures may leave second marked open.
                    AssertSdkError(Assert.Throws<ObsafenCameraException>(() => second.Open(0)));
                    AssertSdkError(Assert.Throws<ObsafenCameraException>(() => second.Open(7)));
                    AssertSdkError(Assert.Throws<ObsafenCameraException>(() => second.OpenByKey("no-such-camera")));
                    AssertSdkError(Assert.Throws<ObsafenCameraException>(() => second.OpenByIP("127.0.0.2")));
                    Assert.False(second.IsOpened);
                }
            }
        }

        [Fact]
        public void ApplyConfig_WritesEverySettingAndRestartsTheGrab()
        {
            using (ObsafenCamera camera = Open(0))
            {
                camera.StartGrabbing();
                // ApplyConfig is called while grabbing; the assertion below expects grabbing to be
                // running again afterwards.
                camera.ApplyConfig(new CameraConfig
                {
                    Width = 640, Height = 480, OffsetX = 100, OffsetY = 40,
                    ExposureTime = 5000, Gain = 6,
                    TriggerMode = TriggerMode.Trigger, TriggerSource = TriggerSource.Line1
                });
                Assert.True(camera.IsGrabbing);
                Assert.Equal(new long[] { 640, 480, 100, 40 },
                    new[] { "Width", "Height", "OffsetX", "OffsetY" }.Select(camera.GetIntFeatureValue));
                // Giving an exposure time or gain in the config switches the matching auto mode
                // off. TriggerMode.Trigger reads back as the symbol "On".
                Assert.Equal("Off", camera.GetEnumFeatureSymbol("ExposureAuto"));
                Assert.Equal(5000, camera.GetExposureTime());
                Assert.Equal("Off", camera.GetEnumFeatureSymbol("GainAuto"));
                Assert.Equal(6, camera.GetGain());
                Assert.Equal("On", camera.GetEnumFeatureSymbol("TriggerMode"));
                Assert.Equal("Line1", camera.GetEnumFeatureSymbol("TriggerSource"));

                // TriggerMode is not set in this config, yet TriggerMode reads "Off" afterwards,
                // so the previous trigger setting is not carried over.
                camera.ApplyConfig(new CameraConfig
                {
                    BinningHorizontal = 2, BinningVertical = 2,
                    AutoExposure = true, ExposureTime = 20000, TargetBrightness = 90, AutoGain = true
                });
                Assert.Equal(2, camera.GetIntFeatureValue("BinningHorizontal"));
                // Vertical binning is expected to select the "Average" mode.
                Assert.Equal("Average", camera.GetEnumFeatureSymbol("BinningVerticalMode"));
                Assert.Equal("Continuous", camera.GetEnumFeatureSymbol("ExposureAuto"));
                // With AutoExposure on, ExposureTime becomes the auto upper limit instead of the
                // exposure, and TargetBrightness becomes AutoExposureTarget.
                Assert.Equal(20000, camera.GetDoubleFeatureValue("AutoExposureTimeUpperLimit"));
                Assert.Equal(90, camera.GetDoubleFeatureValue("AutoExposureTarget"));
                Assert.Equal("Continuous", camera.GetEnumFeatureSymbol("GainAuto"));
                Assert.Equal("Off", camera.GetEnumFeatureSymbol("TriggerMode"));
                Assert.True(camera.IsGrabbing);
            }
        }

        [Fact]
        public void Features_ReadAndWriteEachKind()
        {
            using (ObsafenCamera camera = Open(0))
            {
                camera.SetIntFeatureValue("Width", 1000);
                camera.SetIntFeatureValue("OffsetX", 200);
                Assert.Equal(1000, camera.GetWidth());
                // The maximum width shrinks with the offset: a 1280-wide sensor with OffsetX 200
                // allows 1280 - 200 = 1080.
                Assert.Equal(1080, camera.GetIntFeatureMax("Width"));
                Assert.True(camera.GetIntFeatureMin("Width") > 0);
                Assert.Equal(1024, camera.GetHeight());

                camera.SetDoubleFeatureValue("ExposureTime", 2500);
                Assert.Equal(2500, camera.GetExposureTime());
                Assert.True(camera.GetDoubleFeatureMin("ExposureTime") < camera.GetDoubleFeatureMax("ExposureTime"));
                camera.SetGain(3.5);
                Assert.Equal(3.5, camera.GetGain());

                camera.SetBoolFeatureValue("ReverseX", true);
                Assert.True(camera.GetBoolFeatureValue("ReverseX"));

                camera.SetEnumFeatureSymbol("TriggerMode", "On");
                ulong on = camera.GetEnumFeatureValue("TriggerMode");
                camera.SetEnumFeatureSymbol("TriggerMode", "Off");
                // Setting the numeric value read while "On" must restore the "On" symbol, so
                // values and symbols map both ways.
                camera.SetEnumFeatureValue("TriggerMode", on);
                Assert.Equal("On", camera.GetEnumFeatureSymbol("TriggerMode"));

                camera.SetStringFeatureValue("DeviceUserID", "station-1");
                Assert.Equal("station-1", camera.GetStringFeatureValue("DeviceUserID"));

                camera.SetBufferCount(4);
                // Trigger mode was set to On above, so the TriggerSoftware command yields exactly
                // one frame, 1000 wide from the ROI set at the start.
                camera.StartGrabbing();
                camera.ExecuteCommandFeature("TriggerSoftware");
                Assert.Equal(1000, camera.GetOneFrame().Width);
            }
        }

        [Fact]
        public void StartGrabbing_RaisesFrameReceivedUntilStopped()
        {
            // The colour camera is left free-running here, with no trigger mode set.
            using (ObsafenCamera camera = Open(1))
            {
                int count = 0;
                FrameReceivedEventArgs first = null;
                var received = new ManualResetEventSlim();
                camera.FrameReceived += (s, e) =>
                {
                    // The handler may run on the grab thread many times; CompareExchange keeps
                    // only the first frame's arguments.
                    Interlocked.CompareExchange(ref first, e, null);
                    Interlocked.Increment(ref count);
                    received.Set();
                };
                camera.StartGrabbing();
                Assert.True(camera.IsGrabbing);
                Assert.True(received.Wait(5000));
                camera.StopGrabbing();
                Assert.False(camera.IsGrabbing);

                Assert.Equal(640, first.Width);
                // The event arguments hold one byte per pixel and IsMono8 is set, while
                // PixelFormat still reports the camera's BGR8.
                Assert.Equal((uint)IMV_EPixelType.gvspPixelBGR8, first.PixelFormat);
                Assert.True(first.IsMono8);
                Assert.Equal(640 * 480, first.ImageData.Length);
                // After StopGrabbing the count must stay unchanged for 200 ms, so no frame may
                // still be delivered.
                int stopped = count;
                Thread.Sleep(200);
                Assert.Equal(stopped, count);
            }
        }

        [Fact]
        public void SoftwareTrigger_GetOneFrameAndRawFrame()
        {
            using (ObsafenCamera camera = OpenTriggered(0))
            {
                camera.SetBufferCount(2);
                // Nothing has been triggered yet, so a 50 ms wait must fail with an SDK timeout
                // code.
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.GetOneFrame(50)));
                camera.TriggerSoftware();
                camera.TriggerSoftware();
                camera.TriggerSoftware();

                FrameReceivedEventArgs frame = camera.GetOneFrame();
                Assert.Equal(1280, frame.Width);
                Assert.Equal(1024, frame.Height);
                Assert.True(frame.IsMono8);

                IMV_Frame raw = camera.GetRawFrame();
                // The size is one byte per pixel for the mono camera: 1280 * 1024.
                Assert.Equal(1280u * 1024, raw.frameInfo.size);
                camera.ReleaseFrame(ref raw);
                // ReleaseFrame takes the frame by ref and clears its data pointer.
                Assert.Equal(IntPtr.Zero, raw.pData);
                // Two buffers: the first of three frames was dropped.
                Assert.Throws<ObsafenCameraException>(() => camera.GetOneFrame(50));
            }
        }

        [Fact]
        public void RawFrame_ConvertFlipRotateAndSave()
        {
            // A unique temp path keeps runs from colliding; the finally block deletes it.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (ObsafenCamera camera = OpenTriggered(1))
            {
                camera.TriggerSoftware();
                IMV_Frame frame = camera.GetRawFrame();
                try
                {
                    // The source bytes are copied out first, and each check below compares against
                    // them. The test therefore relies on PixelConvert, FlipImage and RotateImage
                    // leaving the frame itself unchanged.
                    byte[] src = new byte[frame.frameInfo.size];
                    Marshal.Copy(frame.pData, src, 0, src.Length);
                    // Three bytes a pixel and 640 pixels a row, so pixel(639, 0) starts at byte
                    // 1917 and pixel(0, 479) at byte 919680.
                    Func<int, int, byte[]> pixel = (x, y) => src.Skip((y * 640 + x) * 3).Take(3).ToArray();

                    byte[] rgb = camera.PixelConvert(ref frame, IMV_EPixelType.gvspPixelRGB8);
                    // Converting to RGB8 reverses the first pixel's bytes, which shows the raw
                    // frame is B,G,R.
                    Assert.Equal(pixel(0, 0).Reverse(), rgb.Take(3));
                    Assert.Equal(640 * 480, camera.PixelConvert(ref frame, IMV_EPixelType.gvspPixelMono8).Length);
                    Assert.Equal(pixel(639, 0), camera.FlipImage(ref frame, IMV_EFlipType.typeFlipHorizontal).Take(3));
                    Assert.Equal(pixel(0, 479), camera.FlipImage(ref frame, IMV_EFlipType.typeFlipVertical).Take(3));
                    // The first output pixel of a 90-degree rotation is the source's bottom-left,
                    // so the rotation turns clockwise. For 180 degrees it is the last source
                    // pixel.
                    Assert.Equal(pixel(0, 479), camera.RotateImage(ref frame, IMV_ERotationAngle.rotationAngle90).Take(3));
                    Assert.Equal(pixel(639, 479), camera.RotateImage(ref frame, IMV_ERotationAngle.rotationAngle180).Take(3));

                    camera.SaveImageToFile(ref frame, path, IMV_ESaveFileType.typeSavePng);
                    using (var saved = new Bitmap(path))
                    {
                        Assert.Equal(640, saved.Width);
                        // The saved PNG must show the first pixel with red from src[2] and blue
                        // from src[0], as the BGR order gives.
                        Assert.Equal(Color.FromArgb(src[2], src[1], src[0]).ToArgb(), saved.GetPixel(0, 0).ToArgb());
                    }
                }
                finally
                {
                    // Runs even when an assertion fails, so the frame is always released.
                    // File.Delete does not throw when the file was never written.
                    camera.ReleaseFrame(ref frame);
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void DeviceReset_RaisesStreamErrorThenDisconnect()
        {
            using (ObsafenCamera camera = Open(0))
            {
                var events = new List<string>();
                // Only whether the code is nonzero is recorded, so the expected list stays
                // independent of the SDK's value.
                camera.StreamError += (s, e) => events.Add("stream " + (e.ErrorCode != 0));
                camera.ConnectionChanged += (s, e) => events.Add("connected " + e.IsConnected);
                camera.StartGrabbing();
                // Resetting while grabbing must raise the stream error before the disconnect, then
                // leave the wrapper closed and not grabbing.
                camera.ExecuteCommandFeature("DeviceReset");
                Assert.Equal(new[] { "stream True", "connected False" }, events);
                Assert.False(camera.IsOpened);
                Assert.False(camera.IsGrabbing);
            }
            // Device 0 must be free to open again after the reset.
            using (ObsafenCamera camera = Open(0))
            {
                Assert.True(camera.IsOpened);
            }
        }

        [Fact]
        public void ApplyConfig_ZeroesOffsetsBeforeASizeThatWouldNotFit()
        {
            using (ObsafenCamera camera = Open(0))
            {
                camera.SetIntFeatureValue("Width", 640);
                camera.SetIntFeatureValue("OffsetX", 600);
                // The old region ends at 600 + 640 = 1240. Writing width 1000 first against offset
                // 600 would reach 1600 and pass the 1280-wide sensor, so the offsets must be
                // cleared before the size is set. The new values fill the sensor exactly: 280 +
                // 1000 = 1280 and 224 + 800 = 1024.
                camera.ApplyConfig(new CameraConfig { Width = 1000, Height = 800, OffsetX = 280, OffsetY = 224 });
                Assert.Equal(1000, camera.GetWidth());
                Assert.Equal(280, camera.GetIntFeatureValue("OffsetX"));
                Assert.Equal(224, camera.GetIntFeatureValue("OffsetY"));
            }
        }

        [Fact]
        public void Gain_FallsBackToTheNodeEachCameraHas()
        {
            using (ObsafenCamera camera = Open(0))
            {
                camera.SetGain(5);
                Assert.Equal(5, camera.GetDoubleFeatureValue("Gain"));
                camera.ApplyConfig(new CameraConfig { AutoGain = true, TargetBrightness = 90 });
                // With only AutoGain on, TargetBrightness goes to the GigE camera's "Brightness"
                // node. Together with AutoExposure, as in
                // ApplyConfig_WritesEverySettingAndRestartsTheGrab, it goes to AutoExposureTarget
                // instead.
                Assert.Equal(90, camera.GetDoubleFeatureValue("Brightness"));
            }
            using (ObsafenCamera camera = Open(1))
            {
                camera.SetGain(7.6);
                // The USB3 camera has only an integer GainRaw node, and 7.6 is stored as 7
                // (truncated, not rounded to 8). GetGain reads that node back.
                Assert.Equal(7, camera.GetIntFeatureValue("GainRaw"));
                Assert.Equal(7, camera.GetGain());
                camera.ApplyConfig(new CameraConfig { AutoGain = true });
                Assert.Equal("Continuous", camera.GetEnumFeatureSymbol("GainAuto"));
            }
        }

        [Fact]
        public void ClosedCamera_RefusesWithItsOwnCode()
        {
            using (var camera = new ObsafenCamera())
            {
                // None of these calls may reach the SDK on a camera that was never opened; each
                // must throw with -1.
                var calls = new Action[]
                {
                    () => camera.ApplyConfig(new CameraConfig()),
                    () => camera.SetTriggerMode(TriggerMode.Continuous),
                    () => camera.TriggerSoftware(),
                    () => camera.GetWidth(),
                    () => camera.SetStringFeatureValue("DeviceUserID", "x"),
                    () => camera.StartGrabbing(),
                    () => camera.GetOneFrame(),
                    () => camera.GetRawFrame(),
                };
                foreach (Action call in calls)
                {
                    Assert.Equal(-1, Assert.Throws<ObsafenCameraException>(call).ErrorCode);
                }
                // StopGrabbing is the exception: on a closed camera it returns without throwing.
                camera.StopGrabbing();
                Assert.False(camera.IsOpened);
            }
        }

        [Fact]
        public void SdkErrors_BecomeExceptionsWithTheirCode()
        {
            using (ObsafenCamera camera = Open(0))
            {
                // These are, in order: a width above the maximum, a symbol the enum lacks, an
                // integer read of a floating node, a node that doesn't exist, and a software
                // trigger while not grabbing. Each must surface the SDK's own code.
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.SetIntFeatureValue("Width", 5000)));
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.SetEnumFeatureSymbol("TriggerMode", "Sometimes")));
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.GetIntFeatureValue("ExposureTime")));
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.GetStringFeatureValue("NoSuchNode")));
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.TriggerSoftware()));
                camera.StartGrabbing();
                // While grabbing, the width is locked. Camera 0 was opened without a trigger mode
                // set, so a software trigger still fails.
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.SetIntFeatureValue("Width", 640)));
                AssertSdkError(Assert.Throws<ObsafenCameraException>(() => camera.TriggerSoftware()));
            }
        }
    }
}
