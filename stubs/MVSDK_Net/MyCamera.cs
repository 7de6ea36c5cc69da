// Stand-in for the camera SDK's handle class: each IMV_* call that BelmeZa makes, run against the
// simulated cameras of SimDevice.cs. Every call returns IMVDefine.IMV_OK or a negative code.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using static MVSDK_Net.IMVDefine;

namespace MVSDK_Net
{
    public class MyCamera
    {
        /// <summary>
        /// Time between two frames of a free-running grab.
        /// </summary>
        private const int FramePeriodMs = 40;

        private static readonly object _enumLock = new object();
        private static IntPtr _deviceListBuffer = IntPtr.Zero;
        private static List<SimDevice> _lastList = new List<SimDevice>(SimDevice.All);

        private readonly object _sync = new object();
        private readonly Queue<IMV_Frame> _queue = new Queue<IMV_Frame>();
        private readonly HashSet<IntPtr> _handedOut = new HashSet<IntPtr>();
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private SimDevice _device;
        private bool _open;
        private bool _grabbing;
        private long _frameCounter;
        private uint _bufferCount = 8;
        private Thread _grabThread;
        private IMV_FrameCallBack _frameCallback;
        private IntPtr _frameUser;
        private IMV_ConnectCallBack _connectCallback;
        private IntPtr _connectUser;
        private IMV_StreamCallBack _streamCallback;
        private IntPtr _streamUser;

        #region Devices

        public static string IMV_GetVersion()
        {
            // Fixed text in this stub, whereas the SDK reports its own version string.
            return "MVSDK_Net stand-in 1.0.0 (simulated cameras)";
        }

        /// <summary>
        /// Lists the simulated devices; interfaceType is a mask of 1 (GigE) and 2 (USB3), 0 for all.
        /// The list stays valid until the next call, and modeByIndex indexes into it.
        /// </summary>
        public static int IMV_EnumDevices(ref IMV_DeviceList deviceList, uint interfaceType)
        {
            // The stub lists only the fixed simulated devices of SimDevice.All, filtered by the
            // mask, where the SDK searches the attached GigE and USB3 interfaces for real cameras.
            lock (_enumLock)
            {
                var found = new List<SimDevice>();
                foreach (SimDevice device in SimDevice.All)
                {
                    if (interfaceType == 0 || (interfaceType & device.InterfaceBit) != 0)
                        found.Add(device);
                }

                if (_deviceListBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(_deviceListBuffer);
                int size = Marshal.SizeOf(typeof(IMV_DeviceInfo));
                _deviceListBuffer = Marshal.AllocHGlobal(Math.Max(1, size * found.Count));
                for (int i = 0; i < found.Count; i++)
                {
                    IMV_DeviceInfo info = new IMV_DeviceInfo();
                    info.nCameraType = found[i].CameraType;
                    info.serialNumber = found[i].SerialNumber;
                    info.modelName = found[i].ModelName;
                    info.cameraKey = found[i].CameraKey;
                    Marshal.StructureToPtr(info, _deviceListBuffer + size * i, false);
                }
                _lastList = found;
                deviceList.nDevNum = (uint)found.Count;
                deviceList.pDevInfo = _deviceListBuffer;
                return IMV_OK;
            }
        }

        /// <summary>
        /// Picks a device by index, by key (camera key, serial number or model name) or by IP address.
        /// </summary>
        public int IMV_CreateHandle(IMV_ECreateHandleMode mode, int index, string key)
        {
            SimDevice found = null;
            lock (_enumLock)
            {
                if (mode == IMV_ECreateHandleMode.modeByIndex)
                {
                    if (index >= 0 && index < _lastList.Count)
                        found = _lastList[index];
                }
                else
                {
                    foreach (SimDevice device in SimDevice.All)
                    {
                        bool match = mode == IMV_ECreateHandleMode.modeByIPAddress
                            ? key == device.IpAddress
                            : key == device.CameraKey || key == device.SerialNumber || key == device.ModelName;
                        if (match && key != null)
                            found = device;
                    }
                }
            }
            if (found == null)
                return SdkError.NotFound;

            lock (_sync)
            {
                if (_open)
                    return SdkError.Busy;
                _device = found;
                return IMV_OK;
            }
        }

        public int IMV_DestroyHandle()
        {
            IMV_Close();
            lock (_sync)
            {
                _device = null;
            }
            return IMV_OK;
        }

        public int IMV_Open()
        {
            lock (_enumLock)
            lock (_sync)
            {
                if (_device == null)
                    return SdkError.InvalidHandle;
                if (_device.Owner != null && _device.Owner != this)
                    return SdkError.Busy;
                // Each open starts from the power-on settings.
                if (_device.Owner == null)
                    _device.ResetNodes();
                _device.Owner = this;
                _open = true;
                return IMV_OK;
            }
        }

        public int IMV_Close()
        {
            StopStream();
            lock (_enumLock)
            lock (_sync)
            {
                if (!_open)
                    return SdkError.InvalidHandle;
                ReleaseAll();
                _device.Owner = null;
                _open = false;
                return IMV_OK;
            }
        }

        public bool IMV_IsOpen()
        {
            lock (_sync)
            {
                return _open;
            }
        }

        public bool IMV_IsGrabbing()
        {
            lock (_sync)
            {
                return _grabbing;
            }
        }

        public int IMV_SubscribeConnectArg(IMV_ConnectCallBack callback, IntPtr pUser)
        {
            lock (_sync)
            {
                _connectCallback = callback;
                _connectUser = pUser;
            }
            return IMV_OK;
        }

        public int IMV_SubscribeStreamArg(IMV_StreamCallBack callback, IntPtr pUser)
        {
            lock (_sync)
            {
                _streamCallback = callback;
                _streamUser = pUser;
            }
            return IMV_OK;
        }

        /// <summary>
        /// DeviceReset: the device drops out, as a pulled cable would make it.
        /// </summary>
        private void DropOut()
        {
            bool wasGrabbing = StopStream();
            IMV_StreamCallBack streamCallback;
            IMV_ConnectCallBack connectCallback;
            lock (_enumLock)
            lock (_sync)
            {
                ReleaseAll();
                _device.Owner = null;
                _open = false;
                streamCallback = _streamCallback;
                connectCallback = _connectCallback;
            }

            if (wasGrabbing && streamCallback != null)
            {
                IMV_SStreamArg streamArg = new IMV_SStreamArg();
                streamArg.eStreamEventStatus = IMV_EStreamEventStatus.streamEventDeviceLost;
                streamCallback(ref streamArg, _streamUser);
            }
            if (connectCallback != null)
            {
                IMV_SConnectArg connectArg = new IMV_SConnectArg();
                connectArg.EvType = IMV_EVType.offLine;
                connectCallback(ref connectArg, _connectUser);
            }
        }

        #endregion

        #region Features

        private delegate int NodeAction(FeatureNode node);

        /// <summary>
        /// Runs an action on an open device's node of the given kind.
        /// </summary>
        private int OnNode(string name, NodeKind kind, NodeAction action)
        {
            lock (_sync)
            {
                if (!_open)
                    return SdkError.InvalidHandle;
                FeatureNode node;
                int ret = _device.Find(name, kind, out node);
                return ret != IMV_OK ? ret : action(node);
            }
        }

        private int OnDevice(Func<int> action)
        {
            lock (_sync)
            {
                return _open ? action() : SdkError.InvalidHandle;
            }
        }

        public int IMV_GetIntFeatureValue(string name, ref long value)
        {
            long result = 0;
            int ret = OnNode(name, NodeKind.Int, n => { result = n.IntValue; return IMV_OK; });
            value = result;
            return ret;
        }

        public int IMV_SetIntFeatureValue(string name, long value)
        {
            return OnDevice(() => _device.SetInt(name, value, _grabbing));
        }

        public int IMV_GetIntFeatureMin(string name, ref long value)
        {
            long min = 0, max = 0;
            int ret = OnNode(name, NodeKind.Int, n => { _device.IntRange(name, n, out min, out max); return IMV_OK; });
            value = min;
            return ret;
        }

        public int IMV_GetIntFeatureMax(string name, ref long value)
        {
            long min = 0, max = 0;
            int ret = OnNode(name, NodeKind.Int, n => { _device.IntRange(name, n, out min, out max); return IMV_OK; });
            value = max;
            return ret;
        }

        public int IMV_GetDoubleFeatureValue(string name, ref double value)
        {
            double result = 0;
            int ret = OnNode(name, NodeKind.Float, n => { result = n.FloatValue; return IMV_OK; });
            value = result;
            return ret;
        }

        public int IMV_SetDoubleFeatureValue(string name, double value)
        {
            return OnDevice(() => _device.SetFloat(name, value));
        }

        public int IMV_GetDoubleFeatureMin(string name, ref double value)
        {
            double result = 0;
            int ret = OnNode(name, NodeKind.Float, n => { result = n.FloatMin; return IMV_OK; });
            value = result;
            return ret;
        }

        public int IMV_GetDoubleFeatureMax(string name, ref double value)
        {
            double result = 0;
            int ret = OnNode(name, NodeKind.Float, n => { result = n.FloatMax; return IMV_OK; });
            value = result;
            return ret;
        }

        public int IMV_GetBoolFeatureValue(string name, ref bool value)
        {
            bool result = false;
            int ret = OnNode(name, NodeKind.Bool, n => { result = n.IntValue != 0; return IMV_OK; });
            value = result;
            return ret;
        }

        public int IMV_SetBoolFeatureValue(string name, bool value)
        {
            return OnDevice(() => _device.SetBool(name, value));
        }

        public int IMV_GetEnumFeatureValue(string name, ref ulong value)
        {
            ulong result = 0;
            int ret = OnNode(name, NodeKind.Enum, n => { result = (ulong)n.IntValue; return IMV_OK; });
            value = result;
            return ret;
        }

        public int IMV_SetEnumFeatureValue(string name, ulong value)
        {
            return OnDevice(() => _device.SetEnum(name, value, _grabbing));
        }

        public int IMV_GetEnumFeatureSymbol(string name, ref IMV_String value)
        {
            string result = null;
            int ret = OnNode(name, NodeKind.Enum, n => { result = SimDevice.SymbolOf(n); return IMV_OK; });
            value.str = result;
            return ret;
        }

        public int IMV_SetEnumFeatureSymbol(string name, string symbol)
        {
            return OnDevice(() => _device.SetEnumSymbol(name, symbol, _grabbing));
        }

        public int IMV_GetStringFeatureValue(string name, ref IMV_String value)
        {
            string result = null;
            int ret = OnNode(name, NodeKind.String, n => { result = n.StringValue; return IMV_OK; });
            value.str = result;
            return ret;
        }

        public int IMV_SetStringFeatureValue(string name, string value)
        {
            return OnDevice(() => _device.SetString(name, value));
        }

        /// <summary>
        /// TriggerSoftware makes one frame of a running grab in software trigger; DeviceReset
        /// makes the device drop out.
        /// </summary>
        public int IMV_ExecuteCommandFeature(string name)
        {
            IMV_Frame frame = new IMV_Frame();
            int ret = OnNode(name, NodeKind.Command, n =>
            {
                // In this stub only TriggerSoftware and DeviceReset have an effect; any other
                // command node that is found returns IMV_OK and does nothing, while the SDK runs
                // the command on the device.
                if (name != "TriggerSoftware")
                    return IMV_OK;
                if (!_grabbing || !_device.SoftwareTriggered)
                    return SdkError.Error;
                frame = _device.MakeFrame(_frameCounter++);
                return IMV_OK;
            });
            if (ret != IMV_OK)
                return ret;

            if (frame.pData != IntPtr.Zero)
                Deliver(frame);
            else if (name == "DeviceReset")
                DropOut();
            return IMV_OK;
        }

        #endregion

        #region Grabbing

        public int IMV_SetBufferCount(uint count)
        {
            if (count == 0)
                return SdkError.InvalidParameter;
            return OnDevice(() =>
            {
                _bufferCount = count;
                while (_queue.Count > _bufferCount)
                    Marshal.FreeHGlobal(_queue.Dequeue().pData);
                return IMV_OK;
            });
        }

        public int IMV_AttachGrabbing(IMV_FrameCallBack callback, IntPtr pUser)
        {
            lock (_sync)
            {
                _frameCallback = callback;
                _frameUser = pUser;
            }
            return IMV_OK;
        }

        public int IMV_StartGrabbing()
        {
            lock (_sync)
            {
                if (!_open)
                    return SdkError.InvalidHandle;
                if (_grabbing)
                    return SdkError.Busy;
                _grabbing = true;
                _stopEvent.Reset();
                _grabThread = new Thread(GrabLoop);
                _grabThread.IsBackground = true;
                _grabThread.Start();
                return IMV_OK;
            }
        }

        public int IMV_StopGrabbing()
        {
            return StopStream() ? IMV_OK : SdkError.Error;
        }

        /// <summary>
        /// Waits up to timeoutMS for a queued frame; the caller gives it back with IMV_ReleaseFrame.
        /// </summary>
        public int IMV_GetFrame(ref IMV_Frame frame, uint timeoutMS)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMS);
            lock (_sync)
            {
                while (_queue.Count == 0)
                {
                    if (!_open)
                        return SdkError.InvalidHandle;
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_sync, left))
                        return SdkError.Timeout;
                }
                frame = _queue.Dequeue();
                _handedOut.Add(frame.pData);
                return IMV_OK;
            }
        }

        public int IMV_ReleaseFrame(ref IMV_Frame frame)
        {
            lock (_sync)
            {
                if (!_handedOut.Remove(frame.pData))
                    return SdkError.InvalidParameter;
                Marshal.FreeHGlobal(frame.pData);
                frame.pData = IntPtr.Zero;
                return IMV_OK;
            }
        }

        private void GrabLoop()
        {
            // Free-running frames come at a fixed 40 ms period in this stub, whatever the exposure
            // or frame-rate settings are, unlike a real camera, whose rate follows them.
            while (!_stopEvent.WaitOne(FramePeriodMs))
            {
                IMV_Frame frame;
                lock (_sync)
                {
                    if (!_grabbing || !_device.FreeRunning)
                        continue;
                    frame = _device.MakeFrame(_frameCounter++);
                }
                Deliver(frame);
            }
        }

        /// <summary>
        /// Hands a new frame to the grab callback, then queues it for IMV_GetFrame, the oldest
        /// dropped past the buffer count.
        /// </summary>
        private void Deliver(IMV_Frame frame)
        {
            IMV_FrameCallBack callback;
            IntPtr user;
            lock (_sync)
            {
                callback = _frameCallback;
                user = _frameUser;
            }
            if (callback != null)
            {
                IMV_Frame copy = frame;
                callback(ref copy, user);
            }

            lock (_sync)
            {
                if (!_grabbing)
                {
                    Marshal.FreeHGlobal(frame.pData);
                    return;
                }
                _queue.Enqueue(frame);
                while (_queue.Count > _bufferCount)
                    Marshal.FreeHGlobal(_queue.Dequeue().pData);
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// Ends a running grab and drops its queued frames; false when none was running.
        /// </summary>
        private bool StopStream()
        {
            Thread thread;
            lock (_sync)
            {
                if (!_grabbing)
                    return false;
                _grabbing = false;
                _stopEvent.Set();
                thread = _grabThread;
                _grabThread = null;
                while (_queue.Count > 0)
                    Marshal.FreeHGlobal(_queue.Dequeue().pData);
                Monitor.PulseAll(_sync);
            }
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            return true;
        }

        private void ReleaseAll()
        {
            foreach (IntPtr data in _handedOut)
                Marshal.FreeHGlobal(data);
            _handedOut.Clear();
        }

        #endregion

        #region Image functions

        public int IMV_PixelConvert(ref IMV_PixelConvertParam param)
        {
            byte[] src;
            int ret = ImageOps.ReadSource(param.pSrcData, param.nSrcDataLen, param.nWidth, param.nHeight, param.ePixelFormat, out src);
            if (ret != IMV_OK)
                return ret;
            if (ImageOps.BytesPerPixel(param.eDstPixelFormat) == 0)
                return SdkError.NotSupported;
            byte[] dst = ImageOps.Convert(src, param.ePixelFormat, param.eDstPixelFormat);
            return ImageOps.WriteDestination(dst, param.pDstBuf, param.nDstBufSize, ref param.nDstDataLen);
        }

        public int IMV_FlipImage(ref IMV_FlipImageParam param)
        {
            byte[] src;
            int ret = ImageOps.ReadSource(param.pSrcData, param.nSrcDataLen, param.nWidth, param.nHeight, param.ePixelFormat, out src);
            if (ret != IMV_OK)
                return ret;
            if (!Enum.IsDefined(typeof(IMV_EFlipType), param.eFlipType))
                return SdkError.NotSupported;
            byte[] dst = ImageOps.Flip(src, (int)param.nWidth, (int)param.nHeight, ImageOps.BytesPerPixel(param.ePixelFormat), param.eFlipType);
            return ImageOps.WriteDestination(dst, param.pDstBuf, param.nDstBufSize, ref param.nDstDataLen);
        }

        public int IMV_RotateImage(ref IMV_RotateImageParam param)
        {
            byte[] src;
            int ret = ImageOps.ReadSource(param.pSrcData, param.nSrcDataLen, param.nWidth, param.nHeight, param.ePixelFormat, out src);
            if (ret != IMV_OK)
                return ret;
            if (!Enum.IsDefined(typeof(IMV_ERotationAngle), param.eRotationAngle))
                return SdkError.NotSupported;
            byte[] dst = ImageOps.Rotate(src, (int)param.nWidth, (int)param.nHeight, ImageOps.BytesPerPixel(param.ePixelFormat), param.eRotationAngle);
            return ImageOps.WriteDestination(dst, param.pDstBuf, param.nDstBufSize, ref param.nDstDataLen);
        }

        public int IMV_SaveImageToFile(ref IMV_SaveImageToFileParam param)
        {
            byte[] src;
            int ret = ImageOps.ReadSource(param.pSrcData, param.nSrcDataLen, param.nWidth, param.nHeight, param.ePixelFormat, out src);
            if (ret != IMV_OK)
                return ret;
            if (!Enum.IsDefined(typeof(IMV_ESaveFileType), param.eImageType))
                return SdkError.NotSupported;
            if (string.IsNullOrEmpty(param.pImagePath))
                return SdkError.InvalidParameter;
            try
            {
                ImageOps.Save(src, (int)param.nWidth, (int)param.nHeight, param.ePixelFormat, param.pImagePath, param.eImageType, param.nQuality);
                return IMV_OK;
            }
            catch (Exception)
            {
                return SdkError.Error;
            }
        }

        #endregion
    }
}
