/*
 * Tests VMBridge against solution files written as plain text lines: a Version line, an optional
 * Password line, and Flow.Module lines that declare each module. xUnit builds a new instance for
 * every test, so each test gets its own temporary directory and bridge, which Dispose removes.
 * Most tests follow the order the bridge requires: load a solution, switch an image source to SDK
 * input, hand it an image, run the flow, then read results. The cases cover loading, saving and
 * unloading, the refusals when nothing is loaded, lookups by name and their caching, and the plain
 * result and config types.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using BelmeZa.VisionMaster;
using ImageSourceModuleCs;
using VM.Core;
using VM.PlatformSDKCS;
using Xunit;

namespace BelmeZa.Tests
{
    public class VisionMasterTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder keeps tests that run in parallel from sharing solution files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly VMBridge _bridge = new VMBridge();

        public VisionMasterTests()
        {
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// The bridge is disposed before its directory is deleted, so the solution file is no
        /// longer in use when the folder goes.
        /// </summary>
        public void Dispose()
        {
            _bridge.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Every call writes to the same test.sol and overwrites it, so a later call replaces the
        /// solution an earlier call wrote.
        /// </summary>
        private string Solution(params string[] lines)
        {
            string path = Path.Combine(_dir, "test.sol");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Keeps the bridge's required order: a flow can only run after its module has been
        /// switched to SDK input and given an image.
        /// </summary>
        private void LoadAndFeed(ImageBaseData image, bool outMono8)
        {
            _bridge.LoadSolution(Solution("Version=1.0", "Flow1.Image Source1"));
            _bridge.SetImageSourceToSDK("Flow1", "Image Source1", outMono8);
            _bridge.SetImageData("Flow1", "Image Source1", image);
            _bridge.RunProcedure("Flow1");
        }

        /// <summary>
        /// NoInlining keeps the new bridge inside this frame, so nothing references it once the
        /// method returns and the collector can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AbandonLoadedBridge(string path)
        {
            new VMBridge().LoadSolution(path);
        }

        [Fact]
        public void Solution_LoadSaveAndUnload()
        {
            // The Password line makes HasPassword true, and reading the version then needs "pw".
            string path = Solution("Version=2.1", "Password=pw", "Flow1.Image Source1");
            Assert.True(_bridge.HasPassword(path));
            Assert.Equal("2.1", _bridge.GetSolutionVersion(path, "pw"));
            Assert.True(_bridge.LoadSolution(path, "pw"));
            Assert.True(_bridge.IsLoaded);
            Assert.Equal(path, _bridge.SolutionPath);
            // Loading disables module callbacks on the shared VmSolution instance, not just on
            // this bridge.
            Assert.True(VmSolution.Instance.ModulesCallbackDisabled);

            _bridge.SetImageSourceToSDK("Flow1", "Image Source1", false);
            _bridge.SaveSolution();
            // Saving writes the SDK switch back as "Flow.Module=SDK," followed by the outMono8
            // flag.
            Assert.Contains("Flow1.Image Source1=SDK,False", File.ReadAllLines(path));
            _bridge.UnloadSolution();
            Assert.False(_bridge.IsLoaded);
            Assert.Equal(string.Empty, _bridge.SolutionPath);

            // Reloading reads that saved line back, so the module comes up already set to SDK
            // input.
            Assert.True(_bridge.LoadSolution(path, "pw"));
            Assert.Equal(ImageSourceParam.ImageSourceTypeEnum.SDK, _bridge.GetImageSourceModule("Flow1", "Image Source1").ModuParams.ImageSourceType);
            // This overwrites test.sol without a Password line, so the following load succeeds
            // with no password.
            Assert.False(_bridge.HasPassword(Solution("Version=1.0", "Flow1.Image Source1")));
            Assert.True(_bridge.LoadSolution(Path.Combine(_dir, "test.sol")));

            // A bridge that is only finalized leaves the shared solution to the other bridges.
            AbandonLoadedBridge(path);
            // Collecting and waiting runs the abandoned bridge's finalizer; Flow1 must still be
            // reachable in the shared solution afterwards.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.NotNull(VmSolution.Instance["Flow1"]);
        }

        [Fact]
        public void LoadSolution_RefusesEmptyPathMissingFileAndWrongPassword()
        {
            string path = Solution("Version=1.0", "Password=pw", "Flow1.Image Source1");
            // An empty path is not thrown bare: the ArgumentException arrives wrapped as the inner
            // exception.
            Assert.IsType<ArgumentException>(Assert.Throws<VMBridgeException>(() => _bridge.LoadSolution("")).InnerException);
            Assert.Throws<VMBridgeException>(() => _bridge.LoadSolution(Path.Combine(_dir, "missing.sol")));
            VMBridgeException wrong = Assert.Throws<VMBridgeException>(() => _bridge.LoadSolution(path, "nope"));
            // The message carries the inner error code as 0x and eight upper-case hex digits; a
            // code of 255, for example, would appear as 0x000000FF.
            Assert.Contains(string.Format("0x{0:X8}", ((VmException)wrong.InnerException).errorCode), wrong.Message);
            Assert.False(_bridge.IsLoaded);
            // A wrong password makes GetSolutionVersion return "Unknown" rather than throw.
            Assert.Equal("Unknown", _bridge.GetSolutionVersion(path, "nope"));
        }

        [Fact]
        public void NoSolutionLoaded_EveryOperationRefuses()
        {
            // A one-byte 1 by 1 mono image is only an argument; each call must fail on the missing
            // solution before using it.
            var image = new ImageBaseData(new byte[1], 1, 1, 1, VMPixelFormat.VM_PIXEL_MONO_08);
            var calls = new Action[]
            {
                () => _bridge.SaveSolution(),
                () => _bridge.GetProcedure("Flow1"),
                () => _bridge.GetImageSourceModule("Flow1", "Image Source1"),
                () => _bridge.GetModule<ImageSourceModuleTool>("Flow1.Image Source1"),
                () => _bridge.GetModule<ImageSourceModuleTool>("Flow1", "Image Source1"),
                () => _bridge.SetImageSourceToSDK("Flow1", "Image Source1"),
                () => _bridge.SetImageData("Flow1", "Image Source1", image),
                () => _bridge.SetImageData("Flow1", "Image Source1", new byte[1], 1, 1, true),
                () => _bridge.RunProcedure("Flow1"),
                () => _bridge.SetContinuousRun("Flow1", false),
                () => _bridge.EnableProcedureResultCallback("Flow1"),
                () => _bridge.EnableModuleResultCallback<ImageSourceModuleTool>("Flow1.Image Source1"),
                () => _bridge.GetImageSourceResult("Flow1", "Image Source1"),
                () => _bridge.GetProcedureOutputImage("Flow1", "Image Source1"),
                () => _bridge.GetModuleOutput("Flow1.Image Source1.Width"),
            };
            // Every operation must throw a VMBridgeException carrying the same fixed message.
            foreach (Action call in calls)
            {
                Assert.Equal("方案未加载", Assert.Throws<VMBridgeException>(call).Message);
            }
        }

        [Fact]
        public void FlowsAndModules_FoundByNameAndUnknownNamesRefused()
        {
            _bridge.LoadSolution(Solution("Version=1.0", "Flow1.Image Source1", "Flow2.Camera In"));
            VmProcedure procedure = _bridge.GetProcedure("Flow1");
            // A second lookup returns the same instance, so procedures and modules are cached
            // after the first lookup.
            Assert.Same(procedure, _bridge.GetProcedure("Flow1"));
            ImageSourceModuleTool module = _bridge.GetImageSourceModule("Flow1", "Image Source1");
            // The dotted form and the two-argument form resolve to the same cached module.
            Assert.Same(module, _bridge.GetModule<ImageSourceModuleTool>("Flow1.Image Source1"));
            Assert.Same(module, _bridge.GetModule<ImageSourceModuleTool>("Flow1", "Image Source1"));
            Assert.Same(module, _bridge.GetModuleForResult<ImageSourceModuleTool>("Flow1.Image Source1"));
            Assert.NotNull(_bridge.GetImageSourceModule("Flow2", "Camera In"));

            Assert.Throws<VMBridgeException>(() => _bridge.GetProcedure("Flow9"));
            // A module name that exists only in another flow is refused rather than found there.
            Assert.Throws<VMBridgeException>(() => _bridge.GetImageSourceModule("Flow1", "Camera In"));
            Assert.Throws<VMBridgeException>(() => _bridge.GetModule<ImageSourceModuleTool>("Flow1.Nothing"));
            // An existing name asked for as the wrong type is refused as well.
            Assert.Throws<VMBridgeException>(() => _bridge.GetModule<VmProcedure>("Flow1.Image Source1"));
            Assert.Throws<VMBridgeException>(() => _bridge.GetModule<ImageSourceModuleTool>("Flow9", "Image Source1"));
        }

        [Fact]
        public void UnloadSolution_EmptiesTheCachesSoAChangedFileIsSeen()
        {
            string path = Solution("Version=1.0", "Flow1.Image Source1");
            _bridge.LoadSolution(path);
            VmProcedure before = _bridge.GetProcedure("Flow1");
            _bridge.GetImageSourceModule("Flow1", "Image Source1");
            _bridge.UnloadSolution();

            // The rewritten file renames the module; after the reload the old name must fail,
            // which shows the caches were emptied.
            File.WriteAllLines(path, new[] { "Version=1.1", "Flow1.Image Source2" });
            _bridge.LoadSolution(path);
            Assert.NotSame(before, _bridge.GetProcedure("Flow1"));
            Assert.NotNull(_bridge.GetImageSourceModule("Flow1", "Image Source2"));
            Assert.Throws<VMBridgeException>(() => _bridge.GetImageSourceModule("Flow1", "Image Source1"));
        }

        [Fact]
        public void FeedAndRun_TheFlowGivesItsImage()
        {
            _bridge.LoadSolution(Solution("Version=1.0", "Flow1.Image Source1", "Flow2.Camera In"));
            // With outMono8 true, the source converts whatever it is fed to mono8.
            _bridge.SetImageSourceToSDK("Flow1", "Image Source1", true);
            _bridge.SetContinuousRun("Flow1", true);
            Assert.True(_bridge.GetProcedure("Flow1").ContinuousRunEnable);
            _bridge.EnableProcedureResultCallback("Flow1");
            Assert.True(_bridge.GetProcedure("Flow1").ResultCallbackEnabled);
            _bridge.EnableModuleResultCallback<ImageSourceModuleTool>("Flow1.Image Source1");
            Assert.True(_bridge.GetImageSourceModule("Flow1", "Image Source1").ResultCallbackEnabled);

            // Six bytes over a 2 by 1 image is three bytes per pixel, yet the result comes back as
            // MONO_08 with width 2 because the source was set to output mono8.
            _bridge.SetImageData("Flow1", "Image Source1", new byte[] { 255, 255, 255, 0, 0, 0 }, 2, 1, false);
            _bridge.RunProcedure("Flow1");
            ImageBaseData result = _bridge.GetImageSourceResult("Flow1", "Image Source1");
            Assert.Equal(VMPixelFormat.VM_PIXEL_MONO_08, result.PixelFormat);
            Assert.Equal(2, result.Width);

            // Six bytes for a 3 by 2 image, one byte per pixel, already in mono8.
            var mono = new ImageBaseData(new byte[6], 6, 3, 2, VMPixelFormat.VM_PIXEL_MONO_08);
            _bridge.SetImageData("Flow1", "Image Source1", mono);
            _bridge.RunProcedure("Flow1");
            // An image that is already mono8 comes back as the very object that was fed in.
            Assert.Same(mono, _bridge.GetImageSourceResult("Flow1", "Image Source1"));

            // Flow2's module was never switched to SDK input.
            Assert.IsType<VmException>(Assert.Throws<VMBridgeException>(() => _bridge.RunProcedure("Flow2")).InnerException);
        }

        [Fact]
        public void Results_ReadAsImagesAndOutputs()
        {
            byte[] pixels = { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120 };
            // Twelve bytes form a 4 by 3 mono8 image, one byte per pixel, fed without mono8
            // conversion.
            LoadAndFeed(new ImageBaseData(pixels, 12, 4, 3, VMPixelFormat.VM_PIXEL_MONO_08), false);

            ImageBaseData output = _bridge.GetProcedureOutputImage("Flow1", "Image Source1");
            // The procedure output image and the image source result are the same object.
            Assert.Same(_bridge.GetImageSourceResult("Flow1", "Image Source1"), output);
            // A dotted path of flow, module and output reads a single output, while a bare flow
            // name returns the procedure itself.
            Assert.Equal(4, _bridge.GetModuleOutput("Flow1.Image Source1.Width"));
            Assert.Equal(3, _bridge.GetModuleOutput("Flow1.Image Source1.Height"));
            Assert.IsType<VmProcedure>(_bridge.GetModuleOutput("Flow1"));
            Assert.Throws<VMBridgeException>(() => _bridge.GetProcedureOutputImage("Flow1", "Other"));

            var image = new VMImageResult(output);
            Assert.Equal(4, image.Width);
            Assert.Equal(3, image.Height);
            Assert.True(image.IsMono8);
            using (Bitmap bitmap = image.ToBitmap())
            {
                // Pixel (2, 1) sits at index 1 × 4 + 2 = 6, whose byte 70 becomes the gray colour
                // (70, 70, 70).
                Assert.Equal(Color.FromArgb(70, 70, 70).ToArgb(), bitmap.GetPixel(2, 1).ToArgb());
            }
            // RGB24 data does not count as mono8, and a result built from null gives no bitmap.
            Assert.False(new VMImageResult(new ImageBaseData(new byte[3], 3, 1, 1, VMPixelFormat.VM_PIXEL_RGB24_C3)).IsMono8);
            Assert.Null(new VMImageResult(null).ToBitmap());
        }

        [Fact]
        public void ModuleResult_GetOutputThrowsWhereTryGetOutputDeclines()
        {
            var circle = new VMCircleFindResult { CenterX = 1.5, CenterY = 2, Radius = 3, IsFound = true };
            var module = new VMModuleResult("FindCircle1", true, circle);
            module.AddOutput("Radius", 3.0);
            module.AddOutput("Circle", circle);

            Assert.Equal(3.0, module.GetOutput<double>("Radius"));
            // A missing key yields default(int), 0, whereas a key holding another type throws
            // InvalidCastException.
            Assert.Equal(0, module.GetOutput<int>("Missing"));
            Assert.Throws<InvalidCastException>(() => module.GetOutput<string>("Radius"));
            string text;
            // TryGetOutput declines a type mismatch instead: it returns false and leaves the out
            // value null.
            Assert.False(module.TryGetOutput("Radius", out text));
            Assert.Null(text);
            VMCircleFindResult found;
            Assert.True(module.TryGetOutput("Circle", out found));
            // ToString prints the doubles with two decimals, so 1.5 shows as 1.50.
            Assert.Equal("圆心=(1.50, 2.00), 半径=3.00, 找到=True", found.ToString());
            // Keys come back in the order they were added.
            Assert.Equal(new[] { "Radius", "Circle" }, module.GetOutputKeys());

            var procedure = new VMProcedureResult("Flow1", true, 12);
            procedure.ModuleResults.Add(module);
            // The summary shows the flow name, the Ok flag, the 12 ms elapsed time and the count
            // of one added module result.
            Assert.Equal("[Flow1] Ok=True, 耗时=12ms, 模块数=1", procedure.ToString());
        }

        [Fact]
        public void VMConfig_DefaultsAndIsValid()
        {
            VMConfig config = VMConfig.CreateDefault("a.sol");
            // CreateDefault with a path must equal a default-initialized config with only
            // SolutionPath set, compared through ToString.
            Assert.Equal(new VMConfig { SolutionPath = "a.sol" }.ToString(), config.ToString());
            Assert.True(config.IsValid());
            // A config without a solution path is invalid, and so is one whose image source module
            // name is empty.
            Assert.False(VMConfig.CreateDefault().IsValid());
            config.ImageSourceModuleName = "";
            Assert.False(config.IsValid());
        }
    }
}
