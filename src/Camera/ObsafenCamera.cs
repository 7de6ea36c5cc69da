/*
 * Wraps one industrial camera handle from the MVSDK_Net library. Static helpers enumerate devices
 * and read the SDK version; an instance opens a device by index, key or IP address, configures it
 * through named feature nodes, streams or fetches frames, and converts, flips, rotates or saves
 * images. Most instance operations first check IsOpened, which needs both the cached _isOpened
 * flag and a live SDK query, and turn any non-OK SDK return code into ObsafenCameraException.
 * Opening subscribes connection and stream-event callbacks, and StartGrabbing attaches a frame
 * callback; all three raise the public events. The expected order is Open, optional ApplyConfig,
 * StartGrabbing or GetOneFrame, then Close or Dispose, which stops grabbing before closing and
 * destroying the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MVSDK_Net;
using static MVSDK_Net.IMVDefine;

namespace BelmeZa.Camera
{
    /// <summary>
    /// 华睿相机核心类 - 基于MVSDK_Net封装
    /// 支持GigE Vision和USB3 Vision协议的工业相机
    /// </summary>
    public class ObsafenCamera : IDisposable
    {
        /// <summary>
        /// SDK handle object, created fresh by each Open variant after Close and set back to null
        /// once its handle is destroyed; null means no device is held.
        /// </summary>
        private MyCamera _camera;
        /// <summary>
        /// Description of the opened device, filled from the camera's own feature nodes after a
        /// successful open rather than taken from the enumeration list.
        /// </summary>
        private CameraDeviceInfo _deviceInfo;
        /// <summary>
        /// Local record that IMV_Open succeeded. IsOpened also requires the SDK to confirm, so this
        /// flag alone does not decide the open state.
        /// </summary>
        private bool _isOpened = false;
        /// <summary>
        /// Set only after IMV_StartGrabbing returns OK, and cleared by StopGrabbing even when the
        /// stop call fails or throws.
        /// </summary>
        private bool _isGrabbing = false;
        /// <summary>
        /// Passed as the user pointer to every SDK subscription; it stays zero and none of the
        /// callbacks here read it.
        /// </summary>
        private IntPtr _userData = IntPtr.Zero;

        // 回调委托
        private IMV_FrameCallBack _frameCallback;
        /// <summary>
        /// The connection and stream-event delegates are held in fields, like _frameCallback, so
        /// they stay reachable for as long as native code can call them.
        /// </summary>
        private IMV_ConnectCallBack _connectCallback;
        private IMV_StreamCallBack _streamCallback;

        // 图像获取锁
        private readonly object _grabLock = new object();

        /// <summary>
        /// 图像接收事件
        /// </summary>
        public event EventHandler<FrameReceivedEventArgs> FrameReceived;

        /// <summary>
        /// 设备连接状态变化事件
        /// </summary>
        public event EventHandler<CameraConnectionEventArgs> ConnectionChanged;

        /// <summary>
        /// 取流异常事件
        /// </summary>
        public event EventHandler<CameraStreamErrorEventArgs> StreamError;

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public CameraDeviceInfo DeviceInfo => _deviceInfo;

        /// <summary>
        /// 相机是否已打开
        /// </summary>
        public bool IsOpened
        {
            get
            {
                // The cached flag and the SDK must agree. The flag check comes first so the SDK is
                // not queried through a handle that was never opened.
                if (_camera == null || !_isOpened)
                    return false;
                try
                {
                    return _camera.IMV_IsOpen();
                }
                catch
                {
                    // An SDK exception counts as closed, so this property never throws, and every
                    // guard that uses it reports the device as not open instead.
                    return false;
                }
            }
        }

        /// <summary>
        /// 相机是否正在取流
        /// </summary>
        public bool IsGrabbing
        {
            get
            {
                // Same two-step check as IsOpened: the local flag first, then the SDK's own
                // grabbing state, with any exception read as not grabbing.
                if (_camera == null || !_isGrabbing)
                    return false;
                try
                {
                    return _camera.IMV_IsGrabbing();
                }
                catch
                {
                    return false;
                }
            }
        }

        #region 静态方法 - 设备枚举

        /// <summary>
        /// 枚举设备
        /// </summary>
        /// <param name="interfaceType">接口类型</param>
        /// <returns>设备列表</returns>
        public static List<CameraDeviceInfo> EnumerateDevices(uint interfaceType = 0)
        {
            // On any failure the list comes back empty, never null, and every exception is logged
            // here, so this method does not throw.
            var deviceList = new List<CameraDeviceInfo>();

            try
            {
                IMV_DeviceList devList = new IMV_DeviceList();
                // interfaceType is handed to the SDK unchanged to choose which interfaces are
                // searched.
                int nRet = MyCamera.IMV_EnumDevices(ref devList, interfaceType);

                if (nRet != IMVDefine.IMV_OK)
                {
                    // Codes are printed as eight hex digits of the int, so a negative code such as
                    // -101 shows as 0xFFFFFF9B.
                    LogHelper.LogError($"枚举设备失败, 错误码: 0x{nRet:X8}");
                    return deviceList;
                }

                LogHelper.LogInfo($"枚举到 {devList.nDevNum} 台设备");

                // 解析设备列表
                for (int i = 0; i < (int)devList.nDevNum; i++)
                {
                    // The SDK returns a contiguous native array. Element i starts i struct sizes
                    // past pDevInfo, so with struct size S the third device (i = 2) is read at
                    // offset 2·S and copied into a managed struct.
                    IMV_DeviceInfo devInfo = (IMV_DeviceInfo)Marshal.PtrToStructure(
                        devList.pDevInfo + Marshal.SizeOf(typeof(IMV_DeviceInfo)) * i,
                        typeof(IMV_DeviceInfo));

                    // The loop index becomes CameraDeviceInfo.Index, the value
                    // Open(CameraDeviceInfo) later passes to IMV_CreateHandle in modeByIndex.
                    CameraDeviceInfo deviceInfo = ParseDeviceInfo(devInfo, i);
                    deviceList.Add(deviceInfo);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"枚举设备异常: {ex.Message}");
            }

            return deviceList;
        }

        /// <summary>
        /// 解析设备信息
        /// </summary>
        private static CameraDeviceInfo ParseDeviceInfo(IMV_DeviceInfo devInfo, int index)
        {
            // Each field is read in its own try, so one string that fails to marshal leaves only
            // that property at its default.
            CameraDeviceInfo info = new CameraDeviceInfo();
            info.Index = index;

            // 序列号
            try
            {
                info.SerialNumber = devInfo.serialNumber;
            }
            catch { }

            // 型号名称
            try
            {
                info.ModelName = devInfo.modelName;
            }
            catch { }

            // 厂商
            info.ManufacturerName = "ObsafenTech";

            // 相机Key
            try
            {
                info.CameraKey = devInfo.cameraKey;
            }
            catch
            {
                // If the key cannot be read, the serial number is used as the key. It may itself
                // be unset when its own read also failed.
                info.CameraKey = info.SerialNumber;
            }

            // 接口类型 - 使用nCameraType字段
            try
            {
                // Only the GigE and USB3 camera types get a name. Any other type value, or a
                // failed read, gives Unknown.
                if (devInfo.nCameraType == IMV_ECameraType.typeGigeCamera)
                {
                    info.InterfaceType = "GigE";
                }
                else if (devInfo.nCameraType == IMV_ECameraType.typeU3vCamera)
                {
                    info.InterfaceType = "USB3";
                }
                else
                {
                    info.InterfaceType = "Unknown";
                }
            }
            catch
            {
                info.InterfaceType = "Unknown";
            }

            return info;
        }

        /// <summary>
        /// 获取SDK版本号
        /// </summary>
        public static string GetSdkVersion()
        {
            try
            {
                // Returns the SDK's version text. After an exception the text Unknown is returned
                // instead, so callers never see an exception from this method.
                return MyCamera.IMV_GetVersion();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取SDK版本异常: {ex.Message}");
                return "Unknown";
            }
        }

        #endregion

        #region 设备控制

        /// <summary>
        /// 通过索引打开相机
        /// </summary>
        /// <param name="deviceIndex">设备索引</param>
        public bool Open(int deviceIndex)
        {
            try
            {
                // Close first releases any handle this instance already holds, so reopening the
                // same object does not leave the previous device open.
                Close();

                _camera = new MyCamera();

                // 创建句柄
                int nRet = _camera.IMV_CreateHandle(IMV_ECreateHandleMode.modeByIndex, deviceIndex, "");
                // modeByIndex selects the device by deviceIndex, which matches the Index values
                // that EnumerateDevices assigns.
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"创建句柄失败, 错误码: 0x{nRet:X8}");
                }

                // 打开设备
                nRet = _camera.IMV_Open();
                if (nRet != IMVDefine.IMV_OK)
                {
                    // A handle that was created but could not be opened is destroyed before
                    // throwing, so it does not remain behind.
                    _camera.IMV_DestroyHandle();
                    _camera = null;
                    throw new ObsafenCameraException(nRet, $"打开设备失败, 错误码: 0x{nRet:X8}");
                }

                _isOpened = true;
                // Device info is read only after _isOpened is set, because GetDeviceInfoFromCamera
                // returns an empty object unless IsOpened is true.
                _deviceInfo = GetDeviceInfoFromCamera();
                _deviceInfo.Index = deviceIndex;

                // 注册回调
                RegisterConnectCallback();

                LogHelper.LogInfo($"设备[{deviceIndex}]打开成功: {_deviceInfo.DisplayName}");
                return true;
            }
            catch (ObsafenCameraException)
            {
                // SDK errors already carry their own code and are rethrown unchanged. Any other
                // exception is logged and wrapped with code -1, so callers only need to catch
                // ObsafenCameraException.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"打开设备异常: {ex.Message}");
                throw new ObsafenCameraException(-1, $"打开设备异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 通过设备信息打开相机
        /// </summary>
        public bool Open(CameraDeviceInfo deviceInfo)
        {
            // The passed object is kept only until Open(int) succeeds. That call replaces it with
            // info read from the camera and copies just the index back; on failure the passed
            // object remains as DeviceInfo.
            _deviceInfo = deviceInfo;
            return Open(deviceInfo.Index);
        }

        /// <summary>
        /// 通过SN或型号打开相机
        /// </summary>
        /// <param name="cameraKey">相机序列号或型号名称</param>
        public bool OpenByKey(string cameraKey)
        {
            try
            {
                Close();

                _camera = new MyCamera();

                // 创建句柄
                int nRet = _camera.IMV_CreateHandle(IMV_ECreateHandleMode.modeByCameraKey, 0, cameraKey);
                // modeByCameraKey finds the device by the given string, with the index argument
                // fixed at 0.
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"通过Key创建句柄失败, 错误码: 0x{nRet:X8}");
                }

                // 打开设备
                nRet = _camera.IMV_Open();
                if (nRet != IMVDefine.IMV_OK)
                {
                    _camera.IMV_DestroyHandle();
                    _camera = null;
                    throw new ObsafenCameraException(nRet, $"打开设备失败, 错误码: 0x{nRet:X8}");
                }

                _isOpened = true;
                _deviceInfo = GetDeviceInfoFromCamera();
                // The caller's key replaces whatever key the camera reported, so after a
                // successful open DeviceInfo.CameraKey matches the string used to open.
                _deviceInfo.CameraKey = cameraKey;

                RegisterConnectCallback();

                LogHelper.LogInfo($"设备[{cameraKey}]打开成功");
                return true;
            }
            catch (ObsafenCameraException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"通过Key打开设备异常: {ex.Message}");
                throw new ObsafenCameraException(-1, $"通过Key打开设备异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 通过IP地址打开相机(仅GigE)
        /// </summary>
        /// <param name="ipAddress">相机IP地址</param>
        public bool OpenByIP(string ipAddress)
        {
            try
            {
                Close();

                _camera = new MyCamera();

                // 创建句柄
                int nRet = _camera.IMV_CreateHandle(IMV_ECreateHandleMode.modeByIPAddress, 0, ipAddress);
                // Same create, open and destroy-on-failure sequence as OpenByKey, but in
                // modeByIPAddress. The address string is handed to the SDK as given, with no
                // parsing here.
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"通过IP创建句柄失败, 错误码: 0x{nRet:X8}");
                }

                // 打开设备
                nRet = _camera.IMV_Open();
                if (nRet != IMVDefine.IMV_OK)
                {
                    _camera.IMV_DestroyHandle();
                    _camera = null;
                    throw new ObsafenCameraException(nRet, $"打开设备失败, 错误码: 0x{nRet:X8}");
                }

                _isOpened = true;
                // No index or key is set afterwards. IpAddress and InterfaceType come only from
                // the GevCurrentIPAddress read inside GetDeviceInfoFromCamera.
                _deviceInfo = GetDeviceInfoFromCamera();

                RegisterConnectCallback();

                LogHelper.LogInfo($"设备[{ipAddress}]打开成功");
                return true;
            }
            catch (ObsafenCameraException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"通过IP打开设备异常: {ex.Message}");
                throw new ObsafenCameraException(-1, $"通过IP打开设备异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 关闭相机
        /// </summary>
        public void Close()
        {
            // Does nothing when no handle is held, so repeated calls, and the call at the start of
            // every Open variant, have no effect on an idle instance.
            if (_camera != null)
            {
                try
                {
                    // Streaming stops before the device closes, and the handle is destroyed last:
                    // the reverse of the open sequence.
                    if (_isGrabbing)
                    {
                        StopGrabbing();
                    }

                    if (_isOpened)
                    {
                        _camera.IMV_Close();
                        _isOpened = false;
                    }

                    // The handle is destroyed even when _isOpened is false, which covers a handle
                    // left by an earlier open attempt whose creation failed.
                    _camera.IMV_DestroyHandle();
                    _camera = null;

                    LogHelper.LogInfo("设备已关闭");
                }
                catch (Exception ex)
                {
                    // Shutdown errors are logged and swallowed, so Close, and therefore Dispose
                    // and the finalizer, never throw.
                    LogHelper.LogError($"关闭设备异常: {ex.Message}");
                }
            }
        }

        #endregion

        #region 参数配置

        /// <summary>
        /// 应用完整配置
        /// </summary>
        public void ApplyConfig(CameraConfig config)
        {
            // Most steps below throw on the first rejected node and abort the remaining steps.
            // Binning, the gain target, SetGain and the buffer count only log their failures.
            if (!IsOpened)
            {
                throw new ObsafenCameraException(-1, "设备未打开");
            }

            try
            {
                // Grabbing is stopped because some parameters are rejected while streaming, and
                // started again at the end when it was running.
                bool wasGrabbing = IsGrabbing;
                if (wasGrabbing)
                {
                    StopGrabbing();
                }

                // === OffsetX/Y 必须先归零再设 Width/Height ===
                SetEnumFeatureSymbol("TriggerMode", "Off");

                // 1. 先归零偏移
                if (config.Width > 0 && config.Height > 0)
                {
                    // Offsets go to zero before the size changes because the largest Width a
                    // camera accepts shrinks as OffsetX grows. On a sensor 2048 wide with OffsetX
                    // at 1024, a Width of 2048 is refused until the offset is zeroed. The whole
                    // region block is skipped unless both Width and Height are positive.
                    SetIntFeatureValue("OffsetX", 0);
                    SetIntFeatureValue("OffsetY", 0);

                    // 2. 再设置宽高
                    SetIntFeatureValue("Width", config.Width);
                    SetIntFeatureValue("Height", config.Height);

                    // 3. 最后设置非零偏移（如有）
                    if (config.OffsetX > 0) SetIntFeatureValue("OffsetX", config.OffsetX);
                    // An offset of 0 or less in config is never written and stays at the zero from
                    // step 1, so offsets are applied only together with a positive width and
                    // height.
                    if (config.OffsetY > 0) SetIntFeatureValue("OffsetY", config.OffsetY);
                }

                // 像素合并（如果两个都是1则跳过）
                ApplyBinning(config.BinningHorizontal, config.BinningVertical);

                // 曝光设置
                if (config.AutoExposure)
                {
                    // Automatic exposure runs between a fixed lower limit of 100 and
                    // config.ExposureTime as the upper limit. ExposureTime is therefore a ceiling
                    // in auto mode but the exact value in manual mode.
                    SetEnumFeatureSymbol("ExposureAuto", "Continuous");
                    SetDoubleFeatureValue("AutoExposureTimeLowerLimit", 100);
                    SetDoubleFeatureValue("AutoExposureTimeUpperLimit", config.ExposureTime);
                    // TargetBrightness also feeds the auto-gain target below, so one config value
                    // drives both automatic loops.
                    SetDoubleFeatureValue("AutoExposureTarget", config.TargetBrightness);
                }
                else
                {
                    SetEnumFeatureSymbol("ExposureAuto", "Off");
                    SetDoubleFeatureValue("ExposureTime", config.ExposureTime);
                }

                // 增益设置 - 尝试配置增益，失败时仅警告不中断流程
                if (config.AutoGain)
                {
                    SetEnumFeatureSymbol("GainAuto", "Continuous");
                    try
                    {
                        // The fallback from AutoGainTarget to Brightness catches only
                        // ObsafenCameraException. Any other exception still reaches the outer
                        // handler and aborts the configuration.
                        SetDoubleFeatureValue("AutoGainTarget", config.TargetBrightness);
                    }
                    catch (ObsafenCameraException)
                    {
                        // AutoGainTarget 不存在时尝试备选节点
                        try
                        {
                            SetDoubleFeatureValue("Brightness", config.TargetBrightness);
                        }
                        catch (ObsafenCameraException ex)
                        {
                            LogHelper.LogWarning($"自动增益目标值设置失败: {ex.Message}");
                        }
                    }
                }
                else
                {
                    SetEnumFeatureSymbol("GainAuto", "Off");
                    // SetGain does not throw. If no Gain or GainRaw node accepts the value it only
                    // logs a warning, and the gain stays as it was.
                    SetGain(config.Gain);
                }

                // 触发模式
                SetTriggerMode(config.TriggerMode, config.TriggerSource);

                // 缓存
                SetBufferCount(config.BufferCount);

                // Grabbing restarts only if it was running on entry. If an earlier step threw,
                // this line is not reached and the stream remains stopped.
                if (wasGrabbing)
                {
                    StartGrabbing();
                }

                LogHelper.LogInfo("相机配置已应用: " + config.ToString());
            }
            catch (ObsafenCameraException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"应用配置异常: {ex.Message}");
                throw new ObsafenCameraException(-1, $"应用配置异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用像素合并（Binning）配置
        /// </summary>
        private void ApplyBinning(int binningH, int binningV)
        {
            // A factor of 1 or less leaves that axis untouched. With both factors at 1 or less, no
            // binning node is accessed at all.
            if (binningH <= 1 && binningV <= 1) return;  // 不需要合并

            try
            {
                if (binningH > 1)
                {
                    // BinningSelector chooses which axis the mode and factor nodes that follow
                    // address, so it is written first for each axis.
                    SetEnumFeatureSymbol("BinningSelector", "Horizontal");
                    SetEnumFeatureSymbol("BinningHorizontalMode", "Average");
                    SetIntFeatureValue("BinningHorizontal", binningH);
                }
                if (binningV > 1)
                {
                    SetEnumFeatureSymbol("BinningSelector", "Vertical");
                    SetEnumFeatureSymbol("BinningVerticalMode", "Average");
                    SetIntFeatureValue("BinningVertical", binningV);
                }
                LogHelper.LogInfo($"像素合并已设置: 水平x{binningH}, 垂直x{binningV}");
            }
            catch (Exception ex)
            {
                // Every failure is only logged, including one that happens after the horizontal
                // axis was already applied, so binning can end up set on one axis only.
                LogHelper.LogWarning($"Binning 设置失败（相机可能不支持）: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置触发模式
        /// </summary>
        public void SetTriggerMode(TriggerMode mode, TriggerSource source = TriggerSource.Software)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            try
            {
                // Continuous mode writes only TriggerMode Off; TriggerSelector and TriggerSource
                // keep whatever values they had.
                if (mode == TriggerMode.Continuous)
                {
                    // 多种相机型号可能使用不同的节点做触发关闭
                    SetEnumFeatureSymbol("TriggerMode", "Off");
                }
                else
                {
                    // 使用 TriggerSelector 以兼容不同触发节点命名
                    SetEnumFeatureSymbol("TriggerSelector", "FrameStart");
                    // The selector is written before the mode so that TriggerMode and
                    // TriggerSource act on the FrameStart trigger.
                    SetEnumFeatureSymbol("TriggerMode", "On");

                    // Software is the starting symbol, so any TriggerSource value not listed in
                    // the switch maps to software triggering.
                    string sourceSymbol = "Software";
                    switch (source)
                    {
                        case TriggerSource.Software:  sourceSymbol = "Software"; break;
                        case TriggerSource.Line0:     sourceSymbol = "Line0"; break;
                        case TriggerSource.Line1:     sourceSymbol = "Line1"; break;
                        case TriggerSource.Line2:     sourceSymbol = "Line2"; break;
                        case TriggerSource.CounterOut:  sourceSymbol = "CounterOut"; break;
                    }
                    SetEnumFeatureSymbol("TriggerSource", sourceSymbol);
                }

                LogHelper.LogInfo($"触发模式已设置为: {mode}");
            }
            catch (ObsafenCameraException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"设置触发模式异常: {ex.Message}");
                throw new ObsafenCameraException(-1, $"设置触发模式异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 执行软触发
        /// </summary>
        public void TriggerSoftware()
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // Pairs with SetTriggerMode in a non-continuous mode with TriggerSource.Software; a
            // non-OK result throws with the SDK code.
            int nRet = _camera.IMV_ExecuteCommandFeature("TriggerSoftware");
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"软触发失败, 错误码: 0x{nRet:X8}");
            }
        }

        #endregion

        #region 属性读写

        /// <summary>
        /// 获取整型属性
        /// </summary>
        public long GetIntFeatureValue(string featureName)
        {
            // Each typed get, set or execute accessor in this region, except SetBufferCount,
            // follows one pattern: check IsOpened, call the SDK with the node name, and throw
            // ObsafenCameraException carrying the SDK code on anything but IMV_OK. Out values
            // start at zero and are returned only on success.
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            long value = 0;
            int nRet = _camera.IMV_GetIntFeatureValue(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取整型属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 设置整型属性
        /// </summary>
        public void SetIntFeatureValue(string featureName, long value)
        {
            // The value is not clamped here; range checking is left to the SDK. GetIntFeatureMin
            // and GetIntFeatureMax give the accepted bounds beforehand.
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            int nRet = _camera.IMV_SetIntFeatureValue(featureName, value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"设置整型属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 获取整型属性范围 - 最小值
        /// </summary>
        public long GetIntFeatureMin(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            long value = 0;
            int nRet = _camera.IMV_GetIntFeatureMin(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取整型属性[{featureName}]最小值失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 获取整型属性范围 - 最大值
        /// </summary>
        public long GetIntFeatureMax(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            long value = 0;
            int nRet = _camera.IMV_GetIntFeatureMax(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取整型属性[{featureName}]最大值失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 获取浮点型属性
        /// </summary>
        public double GetDoubleFeatureValue(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            double value = 0;
            int nRet = _camera.IMV_GetDoubleFeatureValue(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取浮点属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 设置浮点型属性
        /// </summary>
        public void SetDoubleFeatureValue(string featureName, double value)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            int nRet = _camera.IMV_SetDoubleFeatureValue(featureName, value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"设置浮点属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 获取浮点型属性范围 - 最小值
        /// </summary>
        public double GetDoubleFeatureMin(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            double value = 0;
            int nRet = _camera.IMV_GetDoubleFeatureMin(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取浮点属性[{featureName}]最小值失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 获取浮点型属性范围 - 最大值
        /// </summary>
        public double GetDoubleFeatureMax(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            double value = 0;
            int nRet = _camera.IMV_GetDoubleFeatureMax(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取浮点属性[{featureName}]最大值失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 获取布尔型属性
        /// </summary>
        public bool GetBoolFeatureValue(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            bool value = false;
            int nRet = _camera.IMV_GetBoolFeatureValue(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取布尔属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 设置布尔型属性
        /// </summary>
        public void SetBoolFeatureValue(string featureName, bool value)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            int nRet = _camera.IMV_SetBoolFeatureValue(featureName, value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"设置布尔属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 获取枚举型属性 - 获取当前值
        /// </summary>
        public ulong GetEnumFeatureValue(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            ulong value = 0;
            // Returns the numeric entry value of the enumeration, not its name;
            // GetEnumFeatureSymbol gives the text form that SetEnumFeatureSymbol accepts.
            int nRet = _camera.IMV_GetEnumFeatureValue(featureName, ref value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取枚举属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
            return value;
        }

        /// <summary>
        /// 设置枚举型属性
        /// </summary>
        public void SetEnumFeatureValue(string featureName, ulong value)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // Writes the numeric entry value; SetGain uses this as its third attempt when the Gain
            // node is an enumeration.
            int nRet = _camera.IMV_SetEnumFeatureValue(featureName, value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"设置枚举属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 获取枚举型属性 - 获取当前符号
        /// </summary>
        public string GetEnumFeatureSymbol(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            IMV_String val = new IMV_String();
            // The SDK fills an IMV_String struct, and only its str field is returned.
            int nRet = _camera.IMV_GetEnumFeatureSymbol(featureName, ref val);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取枚举属性符号[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
            return val.str;
        }

        /// <summary>
        /// 设置枚举型属性 - 通过符号设置
        /// </summary>
        public void SetEnumFeatureSymbol(string featureName, string symbol)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // Every symbolic write in this class, such as TriggerMode, ExposureAuto, GainAuto and
            // the binning nodes, goes through here, so one failing name throws with both node and
            // symbol in the message.
            int nRet = _camera.IMV_SetEnumFeatureSymbol(featureName, symbol);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"设置枚举属性符号[{featureName}={symbol}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 获取字符串型属性
        /// </summary>
        public string GetStringFeatureValue(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            IMV_String val = new IMV_String();
            // GetDeviceInfoFromCamera reads the serial number, model name and user ID through this
            // accessor.
            int nRet = _camera.IMV_GetStringFeatureValue(featureName, ref val);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取字符串属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
            return val.str;
        }

        /// <summary>
        /// 设置字符串型属性
        /// </summary>
        public void SetStringFeatureValue(string featureName, string value)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            int nRet = _camera.IMV_SetStringFeatureValue(featureName, value);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"设置字符串属性[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 执行命令型属性
        /// </summary>
        public void ExecuteCommandFeature(string featureName)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            int nRet = _camera.IMV_ExecuteCommandFeature(featureName);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"执行命令[{featureName}]失败, 错误码: 0x{nRet:X8}");
            }
        }

        /// <summary>
        /// 设置取流缓存个数
        /// </summary>
        public void SetBufferCount(uint count)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // Unlike the other setters, a failure here is only logged, so ApplyConfig carries on
            // when the buffer count is refused.
            int nRet = _camera.IMV_SetBufferCount(count);
            if (nRet != IMVDefine.IMV_OK)
            {
                LogHelper.LogWarning($"设置缓存个数失败, 错误码: 0x{nRet:X8}");
            }
        }

        #endregion

        #region 取流控制

        /// <summary>
        /// 开始取流(使用私有取流缓存)
        /// </summary>
        public void StartGrabbing()
        {
            // The guard uses IsGrabbing, so a second StartGrabbing call only logs a warning and
            // does not attach another callback.
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            if (IsGrabbing)
            {
                LogHelper.LogWarning("已在取流中");
                return;
            }

            try
            {
                // 使用字段引用保持引用，防止回调被GC回收
                _frameCallback = OnFrameCallback;

                // The frame callback is attached before IMV_StartGrabbing so that frames are
                // delivered to a handler as soon as streaming starts.
                int nRet = _camera.IMV_AttachGrabbing(_frameCallback, _userData);
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"注册取流回调失败, 错误码: 0x{nRet:X8}");
                }

                nRet = _camera.IMV_StartGrabbing();
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"开始取流失败, 错误码: 0x{nRet:X8}");
                }

                // The flag is set only after both calls succeed. After any failure it stays false,
                // and IsGrabbing reports false.
                _isGrabbing = true;
                LogHelper.LogInfo("开始取流");
            }
            catch (ObsafenCameraException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"开始取流异常: {ex.Message}");
                throw new ObsafenCameraException(-1, $"开始取流异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 停止取流
        /// </summary>
        public void StopGrabbing()
        {
            // Returns quietly when nothing is open or streaming, which lets Close and ApplyConfig
            // call it without checking first.
            if (!IsOpened)
                return;
            if (!IsGrabbing)
                return;

            try
            {
                int nRet = _camera.IMV_StopGrabbing();
                if (nRet != IMVDefine.IMV_OK)
                {
                    LogHelper.LogWarning($"停止取流失败, 错误码: 0x{nRet:X8}");
                }

                // The flag is cleared even when the SDK reports a failure or throws, so afterwards
                // local state treats the stream as stopped.
                _isGrabbing = false;
                LogHelper.LogInfo("停止取流");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"停止取流异常: {ex.Message}");
                _isGrabbing = false;
            }
        }

        /// <summary>
        /// 获取一帧图像(同步)
        /// </summary>
        /// <param name="timeoutMS">超时时间(毫秒)</param>
        /// <returns>图像数据事件参数</returns>
        public FrameReceivedEventArgs GetOneFrame(uint timeoutMS = 1000)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // _grabLock is taken only here, so the get, convert and release of one frame are not
            // interleaved with another GetOneFrame call; GetRawFrame does not take it.
            lock (_grabLock)
            {
                IMV_Frame frame = new IMV_Frame();

                // timeoutMS bounds the wait for a frame. A timeout or any other non-OK code
                // throws, with the timeout included in the message.
                int nRet = _camera.IMV_GetFrame(ref frame, timeoutMS);
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"获取帧失败, 错误码: 0x{nRet:X8}, 超时: {timeoutMS}ms");
                }

                try
                {
                    // The conversion copies pixel data into a managed array, so the returned args
                    // stay valid after the finally block hands the frame back to the SDK.
                    return ConvertFrameToEventArgs(ref frame);
                }
                finally
                {
                    // The release runs even when the conversion throws, so a failed conversion
                    // does not keep the SDK's frame.
                    _camera.IMV_ReleaseFrame(ref frame);
                }
            }
        }

        /// <summary>
        /// 获取一帧原始数据(同步)
        /// </summary>
        public IMV_Frame GetRawFrame(uint timeoutMS = 1000)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // The caller receives the SDK frame with its native data pointer and must pass it to
            // ReleaseFrame when done, because this method never releases it.
            IMV_Frame frame = new IMV_Frame();

            int nRet = _camera.IMV_GetFrame(ref frame, timeoutMS);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"获取帧失败, 错误码: 0x{nRet:X8}");
            }

            return frame;
        }

        /// <summary>
        /// 释放帧数据
        /// </summary>
        public void ReleaseFrame(ref IMV_Frame frame)
        {
            // After Close this does nothing, because the handle is gone or no longer reports open.
            if (_camera != null && IsOpened)
            {
                _camera.IMV_ReleaseFrame(ref frame);
            }
        }

        #endregion

        #region 图像处理

        /// <summary>
        /// 像素格式转换
        /// </summary>
        public byte[] PixelConvert(ref IMV_Frame frame, IMV_EPixelType targetFormat)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // 计算目标缓冲区大小
            // Mono8: 1 byte/pixel, RGB/BGR: 3 bytes/pixel, BGRA: 4 bytes/pixel
            uint dstSize = 0;
            // Destination size is width × height × bytes per pixel. A 1280 × 1024 frame needs
            // 1,310,720 bytes as Mono8, 3,932,160 as BGR8 or RGB8, and 5,242,880 as BGRA8. Any
            // other target reuses the source byte size.
            if (targetFormat == IMV_EPixelType.gvspPixelMono8)
            {
                dstSize = frame.frameInfo.width * frame.frameInfo.height; // 1 byte/pixel
            }
            else if (targetFormat == IMV_EPixelType.gvspPixelBGR8 || targetFormat == IMV_EPixelType.gvspPixelRGB8)
            {
                dstSize = frame.frameInfo.width * frame.frameInfo.height * 3; // 3 bytes/pixel
            }
            else if (targetFormat == IMV_EPixelType.gvspPixelBGRA8)
            {
                dstSize = frame.frameInfo.width * frame.frameInfo.height * 4; // 4 bytes/pixel
            }
            else
            {
                dstSize = frame.frameInfo.size; // fallback: use source size
            }

            // The SDK writes through a raw pointer, so the destination is unmanaged memory, freed
            // in finally whether the conversion succeeds or throws.
            IntPtr dstBuffer = Marshal.AllocHGlobal((int)dstSize);

            try
            {
                IMV_PixelConvertParam convertParam = new IMV_PixelConvertParam();
                convertParam.nWidth = frame.frameInfo.width;
                convertParam.nHeight = frame.frameInfo.height;
                convertParam.ePixelFormat = frame.frameInfo.pixelFormat;
                convertParam.pSrcData = frame.pData;
                convertParam.nSrcDataLen = frame.frameInfo.size;
                convertParam.nPaddingX = frame.frameInfo.paddingX;
                convertParam.nPaddingY = frame.frameInfo.paddingY;
                // Bayer source formats are demosaiced with bilinear interpolation.
                convertParam.eBayerDemosaic = IMV_EBayerDemosaic.demosaicBilinear;
                convertParam.eDstPixelFormat = targetFormat;
                convertParam.pDstBuf = dstBuffer;
                convertParam.nDstBufSize = dstSize;

                int nRet = _camera.IMV_PixelConvert(ref convertParam);
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"像素转换失败, 错误码: 0x{nRet:X8}");
                }

                // The result is sized to nDstDataLen, the byte count the SDK reports writing, not
                // to dstSize, so unused space at the end of the buffer is not copied.
                byte[] result = new byte[convertParam.nDstDataLen];
                Marshal.Copy(dstBuffer, result, 0, (int)convertParam.nDstDataLen);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(dstBuffer);
            }
        }

        /// <summary>
        /// 保存图像到文件
        /// </summary>
        public void SaveImageToFile(ref IMV_Frame frame, string filePath, IMV_ESaveFileType format, int quality = 90)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            IMV_SaveImageToFileParam saveParam = new IMV_SaveImageToFileParam();
            saveParam.nWidth = frame.frameInfo.width;
            saveParam.nHeight = frame.frameInfo.height;
            saveParam.ePixelFormat = frame.frameInfo.pixelFormat;
            saveParam.pSrcData = frame.pData;
            saveParam.nSrcDataLen = frame.frameInfo.size;
            saveParam.eImageType = format;
            saveParam.nQuality = (uint)quality;
            // The path goes straight to the SDK, which writes the file; this method does not check
            // or create directories.
            saveParam.pImagePath = filePath;

            int nRet = _camera.IMV_SaveImageToFile(ref saveParam);
            if (nRet != IMVDefine.IMV_OK)
            {
                throw new ObsafenCameraException(nRet, $"保存图像失败, 错误码: 0x{nRet:X8}");
            }

            LogHelper.LogInfo($"图像已保存: {filePath}");
        }

        /// <summary>
        /// 图像翻转
        /// </summary>
        public byte[] FlipImage(ref IMV_Frame frame, IMV_EFlipType flipType)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // Flipping keeps the pixel count and format, so the destination is given exactly the
            // source frame's byte size.
            uint dstSize = frame.frameInfo.size;
            IntPtr dstBuffer = Marshal.AllocHGlobal((int)dstSize);

            try
            {
                IMV_FlipImageParam flipParam = new IMV_FlipImageParam();
                flipParam.nWidth = frame.frameInfo.width;
                flipParam.nHeight = frame.frameInfo.height;
                flipParam.ePixelFormat = frame.frameInfo.pixelFormat;
                flipParam.pSrcData = frame.pData;
                flipParam.nSrcDataLen = frame.frameInfo.size;
                flipParam.eFlipType = flipType;
                flipParam.pDstBuf = dstBuffer;
                flipParam.nDstBufSize = dstSize;

                int nRet = _camera.IMV_FlipImage(ref flipParam);
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"图像翻转失败, 错误码: 0x{nRet:X8}");
                }

                byte[] result = new byte[flipParam.nDstDataLen];
                Marshal.Copy(dstBuffer, result, 0, (int)flipParam.nDstDataLen);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(dstBuffer);
            }
        }

        /// <summary>
        /// 图像旋转
        /// </summary>
        public byte[] RotateImage(ref IMV_Frame frame, IMV_ERotationAngle rotateAngle)
        {
            if (!IsOpened)
                throw new ObsafenCameraException(-1, "设备未打开");

            // Rotation uses the source byte size too, because a turn can swap width and height but
            // keeps their product.
            uint dstSize = frame.frameInfo.size;
            IntPtr dstBuffer = Marshal.AllocHGlobal((int)dstSize);

            try
            {
                IMV_RotateImageParam rotParam = new IMV_RotateImageParam();
                rotParam.nWidth = frame.frameInfo.width;
                rotParam.nHeight = frame.frameInfo.height;
                rotParam.ePixelFormat = frame.frameInfo.pixelFormat;
                rotParam.pSrcData = frame.pData;
                rotParam.nSrcDataLen = frame.frameInfo.size;
                rotParam.eRotationAngle = rotateAngle;
                rotParam.pDstBuf = dstBuffer;
                rotParam.nDstBufSize = dstSize;

                int nRet = _camera.IMV_RotateImage(ref rotParam);
                if (nRet != IMVDefine.IMV_OK)
                {
                    throw new ObsafenCameraException(nRet, $"图像旋转失败, 错误码: 0x{nRet:X8}");
                }

                byte[] result = new byte[rotParam.nDstDataLen];
                Marshal.Copy(dstBuffer, result, 0, (int)rotParam.nDstDataLen);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(dstBuffer);
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 从相机获取设备信息
        /// </summary>
        private CameraDeviceInfo GetDeviceInfoFromCamera()
        {
            // Starts from an empty object so a closed camera yields defaults rather than an
            // exception. Each node read below is wrapped separately, so a missing node leaves only
            // its own field unset.
            CameraDeviceInfo info = new CameraDeviceInfo();

            if (!IsOpened)
                return info;

            try
            {
                info.SerialNumber = GetStringFeatureValue("DeviceSerialNumber");
            }
            catch { }

            try
            {
                info.ModelName = GetStringFeatureValue("DeviceModelName");
            }
            catch { }

            try
            {
                info.UserID = GetStringFeatureValue("DeviceUserID");
            }
            catch { }

            try
            {
                // GevCurrentIPAddress is an integer node holding the address, high byte first.
                long ipValue = GetIntFeatureValue("GevCurrentIPAddress");
                // Only the low 32 bits take part; any higher bits of the long are masked away by
                // the & 0xFF on each part.
                string ip = string.Format("{0}.{1}.{2}.{3}",
                    (ipValue >> 24) & 0xFF, (ipValue >> 16) & 0xFF, (ipValue >> 8) & 0xFF, ipValue & 0xFF);
                // The formatted text is never empty, so any successful read of the node marks the
                // device as GigE. A camera without the node throws and keeps the defaults.
                if (!string.IsNullOrEmpty(ip))
                {
                    info.IpAddress = ip;
                    info.InterfaceType = "GigE";
                }
            }
            catch { }

            // The manufacturer is a fixed name, not a value read from the device.
            info.ManufacturerName = "ObsafenTech";

            return info;
        }

        /// <summary>
        /// 获取当前分辨率宽度
        /// </summary>
        public long GetWidth()
        {
            // Reads the current Width node through the guarded accessor, so it throws
            // ObsafenCameraException when the device is not open.
            return GetIntFeatureValue("Width");
        }

        /// <summary>
        /// 获取当前分辨率高度
        /// </summary>
        public long GetHeight()
        {
            return GetIntFeatureValue("Height");
        }

        /// <summary>
        /// 获取曝光时间
        /// </summary>
        public double GetExposureTime()
        {
            return GetDoubleFeatureValue("ExposureTime");
        }

        /// <summary>
        /// 获取增益
        /// </summary>
        public double GetGain()
        {
            // Gain 节点类型因相机型号而异
            // 依次尝试 Float → Int → Enum → 原始值
            try { return GetDoubleFeatureValue("Gain"); }
            catch (ObsafenCameraException) { }
            // Each read is tried in turn and the first that succeeds wins; Int and Enum results
            // are widened to double. If all five fail, the method logs a warning and returns 0.
            try { return GetIntFeatureValue("Gain"); }
            catch (ObsafenCameraException) { }
            try { return GetEnumFeatureValue("Gain"); }
            catch (ObsafenCameraException) { }
            try { return GetDoubleFeatureValue("GainRaw"); }
            catch (ObsafenCameraException) { }
            try { return GetIntFeatureValue("GainRaw"); }
            catch (ObsafenCameraException) { }

            LogHelper.LogWarning("无法读取增益参数：Gain/GainRaw 节点不存在或不支持读取");
            return 0;
        }

        /// <summary>
        /// 设置增益
        /// </summary>
        public void SetGain(double value)
        {
            // Gain 节点类型因相机型号而异
            // 依次尝试 Float → Int → Enum → 原始值 写入
            try { SetDoubleFeatureValue("Gain", value); return; }
            catch (ObsafenCameraException) { }
            // The casts truncate toward zero, so a requested 3.7 is written as 3 to an integer or
            // enum node. Only the first node that accepts the value is written; the method then
            // returns.
            try { SetIntFeatureValue("Gain", (long)value); return; }
            catch (ObsafenCameraException) { }
            try { SetEnumFeatureValue("Gain", (ulong)value); return; }
            catch (ObsafenCameraException) { }
            try { SetDoubleFeatureValue("GainRaw", value); return; }
            catch (ObsafenCameraException) { }
            try { SetIntFeatureValue("GainRaw", (long)value); return; }
            catch (ObsafenCameraException) { }

            // No exception leaves this method, which is why ApplyConfig can call it without a
            // handler of its own.
            LogHelper.LogWarning($"无法设置增益参数[{value}]：Gain/GainRaw 节点不存在或不支持写入");
        }

        /// <summary>
        /// 注册连接回调
        /// </summary>
        private void RegisterConnectCallback()
        {
            try
            {
                // The delegates are stored before subscribing so that native code keeps a
                // reachable target. A failure is only logged, so Open still reports success
                // without these events.
                _connectCallback = OnConnectCallback;
                _camera.IMV_SubscribeConnectArg(_connectCallback, _userData);

                _streamCallback = OnStreamCallback;
                _camera.IMV_SubscribeStreamArg(_streamCallback, _userData);
            }
            catch (Exception ex)
            {
                LogHelper.LogWarning($"注册回调异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 帧回调函数
        /// </summary>
        private void OnFrameCallback(ref IMV_Frame frame, IntPtr pUser)
        {
            try
            {
                // Pixel data is copied into managed memory before the event fires. Exceptions from
                // the conversion or from any handler are logged here and not passed back into the
                // native caller.
                FrameReceivedEventArgs args = ConvertFrameToEventArgs(ref frame);
                FrameReceived?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"帧回调处理异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 连接状态回调
        /// </summary>
        private void OnConnectCallback(ref IMV_SConnectArg connectArg, IntPtr pUser)
        {
            try
            {
                // Only the onLine event counts as connected; any other event type is reported as
                // disconnected.
                bool isConnected = connectArg.EvType == IMV_EVType.onLine;
                LogHelper.LogInfo($"设备连接状态变化: {(isConnected ? "已连接" : "已断开")}");
                ConnectionChanged?.Invoke(this, new CameraConnectionEventArgs(isConnected));
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"连接回调异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 取流异常回调
        /// </summary>
        private void OnStreamCallback(ref IMV_SStreamArg streamArg, IntPtr pUser)
        {
            try
            {
                // 处理取流异常事件
                int errorCode = (int)streamArg.eStreamEventStatus;
                // eStreamEventStatus becomes the error code, while status and channel only go into
                // the message text.
                string message = $"流事件: status={streamArg.status}, channel={streamArg.channel}";
                LogHelper.LogError($"取流异常: 错误码=0x{errorCode:X8}, 消息={message}");
                StreamError?.Invoke(this, new CameraStreamErrorEventArgs(errorCode, message));
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"流回调异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 转换帧数据到事件参数
        /// </summary>
        private FrameReceivedEventArgs ConvertFrameToEventArgs(ref IMV_Frame frame)
        {
            // Width, height and the source pixel format and byte size are taken before any
            // conversion, so the event reports the source frame's format and size even when data
            // holds converted bytes.
            int width = (int)frame.frameInfo.width;
            int height = (int)frame.frameInfo.height;
            uint pixelFormat = (uint)frame.frameInfo.pixelFormat;
            uint dataSize = frame.frameInfo.size;

            // 检查像素格式：Mono8 直接拷贝，其他格式先尝试转 Mono8，失败再转 BGR8
            byte[] data;
            bool isMono = false;
            // Mono8 frames are copied as they are. Other formats try Mono8 first, then BGR8, and
            // only if both conversions throw is the raw buffer copied, with isMono false.
            if (frame.frameInfo.pixelFormat == IMV_EPixelType.gvspPixelMono8)
            {
                // Mono8 格式，直接拷贝
                data = new byte[frame.frameInfo.size];
                Marshal.Copy(frame.pData, data, 0, (int)frame.frameInfo.size);
                isMono = true;
            }
            else
            {
                // 先尝试 → Mono8，失败则尝试 → BGR8
                try
                {
                    // PixelConvert checks IsOpened itself, so a frame handled while the camera no
                    // longer reports open fails both conversions and falls back to the raw copy.
                    data = PixelConvert(ref frame, IMV_EPixelType.gvspPixelMono8);
                    isMono = true;
                }
                catch
                {
                    try
                    {
                        data = PixelConvert(ref frame, IMV_EPixelType.gvspPixelBGR8);
                    }
                    catch
                    {
                        // 最后兜底：直接拷贝原始数据
                        data = new byte[frame.frameInfo.size];
                        Marshal.Copy(frame.pData, data, 0, (int)frame.frameInfo.size);
                        isMono = false;
                    }
                }
            }

            return new FrameReceivedEventArgs(data, width, height, pixelFormat, dataSize, 0, 0, isMono);
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Set after the first cleanup, so later Dispose calls and the finalizer do nothing.
        /// </summary>
        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because Close has already released the native handle.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both the disposing path and the finalizer path reach Close, since the SDK handle
            // must be released either way.
            if (!_disposed)
            {
                if (disposing)
                {
                    // 托管资源释放
                }

                // 非托管资源释放
                Close();

                _disposed = true;
            }
        }

        ~ObsafenCamera()
        {
            // Runs only if Dispose was never called; Close then stops streaming and destroys the
            // handle from the finalizer thread.
            Dispose(false);
        }

        #endregion
    }
}
