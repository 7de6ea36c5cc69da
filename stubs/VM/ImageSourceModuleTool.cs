// Stand-in for the vision runtime's image source module: its parameters, the image handed to it
// and the image it gave on the last run.
using VM.PlatformSDKCS;

namespace ImageSourceModuleCs
{
    public class ImageSourceParam
    {
        public enum ImageSourceTypeEnum
        {
            LocalImage = 0,
            SDK = 1
        }

        public ImageSourceTypeEnum ImageSourceType { get; set; } = ImageSourceTypeEnum.LocalImage;

        public bool OutMono8 { get; set; }
    }

    public class ImageSourceResult
    {
        public ImageBaseData ImageData { get; internal set; }
    }

    public class ImageSourceModuleTool
    {
        internal ImageSourceModuleTool(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public ImageSourceParam ModuParams { get; } = new ImageSourceParam();

        public ImageSourceResult ModuResult { get; } = new ImageSourceResult();

        /// <summary>
        /// Set once EnableResultCallback has been called.
        /// </summary>
        public bool ResultCallbackEnabled { get; private set; }

        /// <summary>
        /// The image that the next run takes.
        /// </summary>
        internal ImageBaseData InputImage { get; private set; }

        public void SetImageData(ImageBaseData imageData, bool copy)
        {
            InputImage = imageData;
        }

        public void EnableResultCallback()
        {
            ResultCallbackEnabled = true;
        }
    }
}
