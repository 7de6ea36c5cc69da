/*
 * Command-line sample that lists the cameras found, opens the first one, takes a single
 * software-triggered frame and passes it to the image input module of a VM solution. It then runs
 * that flow once and saves the module's output image to the path given as the second argument. The
 * first argument names the solution file, and VMConfig.CreateDefault builds from it the flow and
 * module settings used below. The using blocks dispose the camera and the bridge on every exit
 * from them, including return 3 and any exception, which Main does not catch. Exit codes are 1 for
 * too few arguments, 2 for no camera, 3 for an invalid VM config and 0 after the image is saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BelmeZa.Camera;
using BelmeZa.Core;
using BelmeZa.VisionMaster;
using VM.PlatformSDKCS;

namespace BelmeZa.Example
{
    /// <summary>
    /// 示例程序：相机取一帧，送入VM方案的图像输入模块，执行流程并保存结果图像
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法: BelmeZa.Example.exe <方案文件> <输出图像文件>");
                return 1;
            }

            LogHelper.EnableConsoleOutput = true;

            // Devices are printed before the count check, so the list shows even when the run
            // stops here; index 0 of this list is the camera opened below.
            List<CameraDeviceInfo> devices = ObsafenCamera.EnumerateDevices();
            foreach (CameraDeviceInfo device in devices)
            {
                Console.WriteLine("设备[{0}]: {1}, {2}, Key={3}", device.Index, device.DisplayName, device.InterfaceType, device.CameraKey);
            }
            if (devices.Count == 0)
            {
                Console.WriteLine("未找到相机");
                return 2;
            }

            using (ObsafenCamera camera = new ObsafenCamera())
            using (VMBridge bridge = new VMBridge())
            {
                camera.Open(devices[0]);
                // Trigger mode with a software source is applied before StartGrabbing, and
                // TriggerSoftware is sent after it, so the grab is already running when the single
                // frame is requested.
                camera.ApplyConfig(new CameraConfig
                {
                    TriggerMode = TriggerMode.Trigger,
                    TriggerSource = TriggerSource.Software
                });
                camera.StartGrabbing();
                camera.TriggerSoftware();
                FrameReceivedEventArgs frame = camera.GetOneFrame();
                Console.WriteLine("取到一帧: {0}x{1}, 格式=0x{2:X8}, Mono8={3}", frame.Width, frame.Height, frame.PixelFormat, frame.IsMono8);

                ImageBaseData imageData = ImageConverter.ToImageBaseData(frame);

                VMConfig config = VMConfig.CreateDefault(args[0]);
                // An invalid config ends the run with exit code 3 before anything is loaded into
                // the bridge, although the camera is already grabbing by then.
                if (!config.IsValid())
                {
                    Console.WriteLine("VM配置无效: " + config);
                    return 3;
                }
                bridge.LoadSolution(config.SolutionPath, config.Password);
                bridge.SetImageSourceToSDK(config.FlowName, config.ImageSourceModuleName, config.OutMono8);
                bridge.SetContinuousRun(config.FlowName, false);
                bridge.SetImageData(config.FlowName, config.ImageSourceModuleName, imageData);

                // The stopwatch spans only RunProcedure, so the elapsed milliseconds in the result
                // leave out loading, image setup and reading the result back.
                Stopwatch watch = Stopwatch.StartNew();
                bridge.RunProcedure(config.FlowName);
                watch.Stop();

                VMImageResult image = new VMImageResult(bridge.GetImageSourceResult(config.FlowName, config.ImageSourceModuleName));
                // The result is built as succeeded and holds just the image input module, with the
                // image read back from it.
                VMProcedureResult result = new VMProcedureResult(config.FlowName, true, watch.ElapsedMilliseconds);
                result.ModuleResults.Add(new VMModuleResult(config.ImageSourceModuleName, true, image.ImageData));
                Console.WriteLine("流程结果: " + result);
                Console.WriteLine("结果图像: {0}x{1}, 格式={2}", image.Width, image.Height, image.PixelFormat);

                using (System.Drawing.Bitmap bitmap = image.ToBitmap())
                {
                    bitmap.Save(args[1]);
                }
                Console.WriteLine("结果图像已保存: " + args[1]);
                // Close is called only on this success path; on the early return or an exception
                // only the using block's Dispose runs.
                camera.Close();
            }
            return 0;
        }
    }
}
