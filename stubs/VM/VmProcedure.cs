// Stand-in for the vision runtime's flow: its image source modules, a run over them and the
// images they gave.
using System.Collections.Generic;
using ImageSourceModuleCs;
using VM.PlatformSDKCS;

namespace VM.Core
{
    public class VmProcedure
    {
        internal VmProcedure(string name)
        {
            Name = name;
            ModuResult = new ProcedureModuResult(this);
        }

        public string Name { get; private set; }

        internal List<ImageSourceModuleTool> Modules { get; } = new List<ImageSourceModuleTool>();

        public bool ContinuousRunEnable { get; set; }

        public ProcedureModuResult ModuResult { get; private set; }

        /// <summary>
        /// Set once EnableResultCallback has been called.
        /// </summary>
        public bool ResultCallbackEnabled { get; private set; }

        /// <summary>
        /// The module of this flow with that name, or null.
        /// </summary>
        public object this[string moduleName]
        {
            get { return Modules.Find(m => m.Name == moduleName); }
        }

        /// <summary>
        /// Runs the flow once: each image source module in SDK mode gives the image it was handed,
        /// in Mono8 when OutMono8 is set.
        /// </summary>
        public void Run()
        {
            foreach (ImageSourceModuleTool module in Modules)
            {
                if (module.ModuParams.ImageSourceType != ImageSourceParam.ImageSourceTypeEnum.SDK || module.InputImage == null)
                {
                    throw new VmException(VmError.ModuleNotReady, "module " + Name + "." + module.Name + " has no SDK image");
                }
            }
            foreach (ImageSourceModuleTool module in Modules)
            {
                ImageBaseData image = module.InputImage;
                if (module.ModuParams.OutMono8 && image.PixelFormat == VMPixelFormat.VM_PIXEL_RGB24_C3)
                {
                    image = image.ToMono8();
                }
                module.ModuResult.ImageData = image;
            }
        }

        public void EnableResultCallback()
        {
            ResultCallbackEnabled = true;
        }
    }

    public class ProcedureModuResult
    {
        private readonly VmProcedure _procedure;

        internal ProcedureModuResult(VmProcedure procedure)
        {
            _procedure = procedure;
        }

        /// <summary>
        /// The last result image of the flow's module of that name.
        /// </summary>
        public ImageBaseData GetOutputImageV2(string name)
        {
            ImageSourceModuleTool module = _procedure[name] as ImageSourceModuleTool;
            if (module == null || module.ModuResult.ImageData == null)
            {
                throw new VmException(VmError.NoOutput, "no output image: " + name);
            }
            return module.ModuResult.ImageData;
        }
    }
}
