/*
 * Settings bag for driving a VisionMaster solution: solution path, password, flow and image-source
 * module names, Mono8 output and callback flags, continuous run, and how the server is started.
 * The property initializers and `CreateDefault` set the same defaults, so changing one default
 * needs changing both places.
 */
namespace BelmeZa.VisionMaster
{
    public class VMConfig
    {
        public string SolutionPath { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string FlowName { get; set; } = "Flow1";
        public string ImageSourceModuleName { get; set; } = "Image Source1";
        public bool OutMono8 { get; set; } = true;
        public bool EnableResultCallback { get; set; } = false;
        public bool ContinuousRun { get; set; } = false;
        public bool StartServerByExe { get; set; } = true;
        public string ServerPath { get; set; } = "C:\\Program Files\\VisionMaster4.4.0\\PlatformDemoCS\\CSharp\\VisionMasterDemo.exe";

        public static VMConfig CreateDefault(string solutionPath = "")
        {
            return new VMConfig
            {
                SolutionPath = solutionPath,
                Password = "",
                FlowName = "Flow1",
                ImageSourceModuleName = "Image Source1",
                OutMono8 = true,
                EnableResultCallback = false,
                ContinuousRun = false,
                StartServerByExe = true,
                ServerPath = "C:\\Program Files\\VisionMaster4.4.0\\PlatformDemoCS\\CSharp\\VisionMasterDemo.exe"
            };
        }

        /// <summary>
        /// Checks only that the path and the two names are non-empty, not that the file exists. A
        /// default config with an empty `SolutionPath` is therefore invalid.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(SolutionPath)
                && !string.IsNullOrEmpty(FlowName)
                && !string.IsNullOrEmpty(ImageSourceModuleName);
        }

        public override string ToString()
        {
            return string.Format("VMConfig: Solution={0}, Flow={1}, ImageSource={2}, Mono8={3}",
                SolutionPath, FlowName, ImageSourceModuleName, OutMono8);
        }
    }
}
