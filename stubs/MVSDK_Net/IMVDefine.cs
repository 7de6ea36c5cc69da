// Stand-in for the camera maker's .NET SDK (MVSDK_Net) and its camera, which can't be had here.
// It holds only the constants, structs, enums and delegates that BelmeZa calls, written from
// those calls; the camera behind them is the simulation in SimDevice.cs.
using System;
using System.Runtime.InteropServices;

namespace MVSDK_Net
{
    /// <summary>
    /// SDK definitions (stand-in).
    /// </summary>
    public static class IMVDefine
    {
        /// <summary>
        /// Return code of a successful call; every failure is a negative code.
        /// </summary>
        public const int IMV_OK = 0;

        public enum IMV_ECameraType
        {
            typeGigeCamera = 0,
            typeU3vCamera = 1
        }

        public enum IMV_ECreateHandleMode
        {
            modeByIndex = 0,
            modeByCameraKey = 1,
            modeByIPAddress = 2
        }

        /// <summary>
        /// Pixel formats, valued by their GigE Vision pixel format codes.
        /// </summary>
        public enum IMV_EPixelType : uint
        {
            /// <summary>
            /// This stub defines only Mono8, RGB8, BGR8 and BGRA8. The SDK's enum also lists Bayer
            /// and other formats, so a format the SDK can report may be missing here.
            /// </summary>
            gvspPixelMono8 = 0x01080001,
            gvspPixelRGB8 = 0x02180014,
            gvspPixelBGR8 = 0x02180015,
            gvspPixelBGRA8 = 0x02200017
        }

        public enum IMV_EBayerDemosaic
        {
            demosaicBilinear = 0
        }

        public enum IMV_ESaveFileType
        {
            typeSaveBmp = 0,
            typeSaveJpeg = 1,
            typeSavePng = 2,
            typeSaveTiff = 3
        }

        public enum IMV_EFlipType
        {
            typeFlipVertical = 0,
            typeFlipHorizontal = 1
        }

        public enum IMV_ERotationAngle
        {
            rotationAngle90 = 0,
            rotationAngle180 = 1,
            rotationAngle270 = 2
        }

        public enum IMV_EVType
        {
            offLine = 0,
            onLine = 1
        }

        public enum IMV_EStreamEventStatus
        {
            streamEventDeviceLost = 1
        }

        /// <summary>
        /// This stub's struct has four fields. The SDK's device info has more, so this size and
        /// layout are not the SDK's.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct IMV_DeviceInfo
        {
            public IMV_ECameraType nCameraType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string serialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string modelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string cameraKey;
        }

        public struct IMV_DeviceList
        {
            public uint nDevNum;
            /// <summary>
            /// Unmanaged array of nDevNum IMV_DeviceInfo, owned by the SDK.
            /// </summary>
            public IntPtr pDevInfo;
        }

        public struct IMV_String
        {
            public string str;
        }

        public struct IMV_FrameInfo
        {
            public uint width;
            public uint height;
            public uint size;
            public IMV_EPixelType pixelFormat;
            public uint paddingX;
            public uint paddingY;
        }

        public struct IMV_Frame
        {
            public IntPtr pData;
            public IMV_FrameInfo frameInfo;
        }

        public struct IMV_PixelConvertParam
        {
            public uint nWidth;
            public uint nHeight;
            public IMV_EPixelType ePixelFormat;
            public IntPtr pSrcData;
            public uint nSrcDataLen;
            public uint nPaddingX;
            public uint nPaddingY;
            public IMV_EBayerDemosaic eBayerDemosaic;
            public IMV_EPixelType eDstPixelFormat;
            public IntPtr pDstBuf;
            public uint nDstBufSize;
            public uint nDstDataLen;
        }

        public struct IMV_FlipImageParam
        {
            public uint nWidth;
            public uint nHeight;
            public IMV_EPixelType ePixelFormat;
            public IntPtr pSrcData;
            public uint nSrcDataLen;
            public IMV_EFlipType eFlipType;
            public IntPtr pDstBuf;
            public uint nDstBufSize;
            public uint nDstDataLen;
        }

        public struct IMV_RotateImageParam
        {
            public uint nWidth;
            public uint nHeight;
            public IMV_EPixelType ePixelFormat;
            public IntPtr pSrcData;
            public uint nSrcDataLen;
            public IMV_ERotationAngle eRotationAngle;
            public IntPtr pDstBuf;
            public uint nDstBufSize;
            public uint nDstDataLen;
        }

        public struct IMV_SaveImageToFileParam
        {
            public uint nWidth;
            public uint nHeight;
            public IMV_EPixelType ePixelFormat;
            public IntPtr pSrcData;
            public uint nSrcDataLen;
            public IMV_ESaveFileType eImageType;
            public uint nQuality;
            public string pImagePath;
        }

        public struct IMV_SConnectArg
        {
            public IMV_EVType EvType;
        }

        public struct IMV_SStreamArg
        {
            public uint channel;
            public IMV_EStreamEventStatus eStreamEventStatus;
            public uint status;
        }

        public delegate void IMV_FrameCallBack(ref IMV_Frame frame, IntPtr pUser);

        public delegate void IMV_ConnectCallBack(ref IMV_SConnectArg connectArg, IntPtr pUser);

        public delegate void IMV_StreamCallBack(ref IMV_SStreamArg streamArg, IntPtr pUser);
    }
}
