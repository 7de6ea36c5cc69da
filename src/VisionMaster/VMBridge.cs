/*
 * Wraps the VisionMaster platform SDK's process-wide `VmSolution` singleton. It loads and unloads
 * a solution file, finds procedures and image-source modules by name, pushes image data into
 * image-source modules, runs procedures and reads back their results. Almost every public
 * operation first checks `_isLoaded` and throws `VMBridgeException` when no solution is loaded;
 * `VmException`s from the SDK are rewrapped with the error code in hex. The usual order is
 * `LoadSolution`, then optionally `SetImageSourceToSDK` and `SetContinuousRun`, then
 * `SetImageData` and `RunProcedure`, then the result getters. `UnloadSolution` or `Dispose` clears
 * this instance's lookup caches and disposes the singleton. The file also defines the exception
 * type and two plain result holders, `VMModuleResult` and `VMImageResult`.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ImageSourceModuleCs;
using VM.Core;
using VM.PlatformSDKCS;

namespace BelmeZa.VisionMaster
{
    /// <summary>
    /// VM桥接类
    /// </summary>
    public class VMBridge : IDisposable
    {
        #region 成员变量

        /// <summary>
        /// Gate for nearly every operation. It becomes true only after `VmSolution.Load` returns
        /// without throwing, and is reset by `UnloadSolution`.
        /// </summary>
        private bool _isLoaded = false;
        private string _solutionPath = string.Empty;
        /// <summary>
        /// Maps "flow.module" keys to image-source module objects from the currently loaded
        /// solution. `UnloadSolution` clears it, so no object from a disposed solution is handed
        /// out.
        /// </summary>
        private Dictionary<string, ImageSourceModuleTool> _inputModuleCache = new Dictionary<string, ImageSourceModuleTool>();
        /// <summary>
        /// Maps flow names to procedure objects. It has the same lifetime as `_inputModuleCache`.
        /// </summary>
        private Dictionary<string, VmProcedure> _procedureCache = new Dictionary<string, VmProcedure>();
        private bool _disposed = false;

        #endregion

        #region 属性

        /// <summary>
        /// 是否已加载方案
        /// </summary>
        public bool IsLoaded
        {
            get { return _isLoaded; }
        }

        /// <summary>
        /// 方案路径
        /// </summary>
        public string SolutionPath
        {
            get { return _solutionPath; }
        }

        /// <summary>
        /// VM方案实例
        /// </summary>
        public VmSolution Solution
        {
            // Returns the SDK singleton directly, without checking `_isLoaded`.
            get { return VmSolution.Instance; }
        }

        #endregion

        #region 方案管理方法

        /// <summary>
        /// 加载VM方案
        /// </summary>
        /// <param name="solPath">方案路径</param>
        /// <param name="password">方案密码</param>
        /// <returns>是否成功</returns>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 加载VisionMaster方案文件</para>
        /// <para>- 如果已有方案加载，会先卸载旧方案</para>
        /// <para>- 加载后禁用模块回调，避免不必要的事件</para>
        /// <para>参数说明:</para>
        /// <para>- solPath: 方案文件路径</para>
        /// <para>- password: 方案密码，默认为空字符串</para>
        /// <para>返回值:</para>
        /// <para>- true: 加载成功</para>
        /// <para>- 失败时抛出VMBridgeException</para>
        /// <para>整体备注:</para>
        /// <para>- 加载方案后会自动调用DisableModulesCallback禁用回调</para>
        /// <para>- 建议先使用HasPassword()检查方案是否需要密码</para>
        /// </remarks>
        public bool LoadSolution(string solPath, string password = "")
        {
            try
            {
                if (string.IsNullOrEmpty(solPath))
                {
                    // This `ArgumentException` is not passed through as is. The final `catch
                    // (Exception)` below wraps it in a `VMBridgeException` like any other non-SDK
                    // error.
                    throw new ArgumentException("方案路径不能为空", "solPath");
                }

                if (!System.IO.File.Exists(solPath))
                {
                    // Thrown as a `VMBridgeException`, so the middle catch rethrows it unchanged.
                    throw new VMBridgeException("方案文件不存在: " + solPath);
                }

                // 如果已有方案加载，先卸载
                if (_isLoaded)
                {
                    // Unloading first drops cached modules and procedures from the previous
                    // solution before the new one replaces it.
                    UnloadSolution();
                }

                LogHelper.LogInfo("正在加载VM方案: " + solPath);
                VmSolution.Load(solPath, password, false);

                // Path and loaded flag are set only after `Load` succeeds, so a failed load leaves
                // the bridge marked unloaded.
                _solutionPath = solPath;
                _isLoaded = true;

                // 禁用模块回调
                VmSolution.Instance.DisableModulesCallback();
                LogHelper.LogInfo("VM方案加载成功");
                return true;
            }
            catch (VmException ex)
            {
                // The error code is shown as eight hex digits; for example, code 255 prints as
                // 0x000000FF.
                string msg = string.Format("加载VM方案失败, 错误码: 0x{0:X8}", ex.errorCode);
                LogHelper.LogError(msg, ex);
                throw new VMBridgeException(msg, ex);
            }
            catch (VMBridgeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("加载VM方案异常: " + ex.Message, ex);
                throw new VMBridgeException("加载VM方案异常: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 卸载VM方案
        /// </summary>
        public void UnloadSolution()
        {
            // Does nothing when this bridge has not loaded a solution itself, even if the
            // singleton holds one.
            if (!_isLoaded) return;

            try
            {
                _inputModuleCache.Clear();
                _procedureCache.Clear();
                if (VmSolution.Instance != null)
                {
                    // Disposes the shared singleton instance, which affects any other code that
                    // uses `VmSolution.Instance`.
                    VmSolution.Instance.Dispose();
                }
                _isLoaded = false;
                _solutionPath = string.Empty;
                LogHelper.LogInfo("VM方案已卸载");
            }
            catch (Exception ex)
            {
                // Failures are only logged. If `Dispose` throws, the caches are already cleared
                // but `_isLoaded` and `_solutionPath` keep their old values.
                LogHelper.LogError("卸载VM方案异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 保存VM方案
        /// </summary>
        public void SaveSolution()
        {
            // The loaded check sits outside the `try`. Only `VmException`s from `Save` are
            // rewrapped; any other exception propagates unchanged.
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                VmSolution.Save();
                LogHelper.LogInfo("VM方案已保存");
            }
            catch (VmException ex)
            {
                string msg = string.Format("保存VM方案失败, 错误码: 0x{0:X8}", ex.errorCode);
                LogHelper.LogError(msg, ex);
                throw new VMBridgeException(msg, ex);
            }
        }

        /// <summary>
        /// 检查方案是否需要密码
        /// </summary>
        public bool HasPassword(string path)
        {
            try
            {
                // Works without a loaded solution. Any exception is logged and reported as false,
                // so a failed check looks the same as "no password".
                return VmSolution.Instance.HasPassword(path);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("检查方案密码异常: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 获取方案版本信息
        /// </summary>
        public string GetSolutionVersion(string path, string password = "")
        {
            try
            {
                return VmSolution.Instance.GetSolutionVersion(path, password);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("获取方案版本异常: " + ex.Message);
                // On any failure the caller gets the literal "Unknown" instead of an exception.
                return "Unknown";
            }
        }

        #endregion

        #region 获取模块/流程

        /// <summary>
        /// 获取流程节点
        /// </summary>
        public VmProcedure GetProcedure(string flowName)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            // A cached procedure is returned without asking the SDK again; the cache lives until
            // `UnloadSolution`.
            if (_procedureCache.ContainsKey(flowName))
            {
                return _procedureCache[flowName];
            }

            try
            {
                // The `as` cast yields null both when the name is absent and when the entry is
                // some other type; both cases lead to the not-found exception.
                VmProcedure proced = VmSolution.Instance[flowName] as VmProcedure;
                if (proced == null)
                {
                    // Thrown inside the `try` but not a `VmException`, so it reaches the caller
                    // unwrapped.
                    throw new VMBridgeException(string.Format("未找到流程: {0}", flowName));
                }
                _procedureCache[flowName] = proced;
                return proced;
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取流程[{0}]失败, 错误码: 0x{1:X8}", flowName, ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 获取图像输入模块
        /// </summary>
        public ImageSourceModuleTool GetImageSourceModule(string flowName, string moduleName)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            // The key joins flow and module with a dot. With the `VMConfig` defaults it is
            // "Flow1.Image Source1", which is both the SDK lookup path and the cache key.
            string key = flowName + "." + moduleName;
            if (_inputModuleCache.ContainsKey(key))
            {
                return _inputModuleCache[key];
            }

            try
            {
                ImageSourceModuleTool module = VmSolution.Instance[key] as ImageSourceModuleTool;
                if (module == null)
                {
                    throw new VMBridgeException(string.Format("未找到图像输入模块: {0}", key));
                }
                _inputModuleCache[key] = module;
                return module;
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取图像输入模块[{0}.{1}]失败, 错误码: 0x{2:X8}", flowName, moduleName, ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 获取任意模块 (基础逻辑相关)
        /// </summary>
        /// <typeparam name="T">目标模块类型</typeparam>
        /// <param name="fullPath">模块全路径 (如: "Flow1.FindCircle1")</param>
        /// <returns>模块实例</returns>
        public T GetModule<T>(string fullPath) where T : class
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");
            try
            {
                // Unlike the procedure and image-source lookups, this result is not cached, so
                // every call goes back to the singleton's indexer.
                T module = VmSolution.Instance[fullPath] as T;
                if (module == null)
                {
                    throw new VMBridgeException(string.Format("未找到模块或类型不匹配: {0}", fullPath));
                }
                return module;
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取模块[{0}]失败, 错误码: 0x{1:X8}", fullPath, ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 获取任意模块 (通过流程名和模块名)
        /// </summary>
        public T GetModule<T>(string flowName, string moduleName) where T : class
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");
            try
            {
                // Resolves the procedure through the cached `GetProcedure`, then looks up the
                // module by its name within that procedure.
                VmProcedure procedure = GetProcedure(flowName);
                T module = procedure[moduleName] as T;
                if (module == null)
                {
                    throw new VMBridgeException(string.Format("未找到模块或类型不匹配: {0}.{1}", flowName, moduleName));
                }
                return module;
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取模块[{0}.{1}]失败, 错误码: 0x{2:X8}", flowName, moduleName, ex.errorCode), ex);
            }
        }

        #endregion

        #region 设置图像数据

        /// <summary>
        /// 设置图像输入模式为SDK取图
        /// </summary>
        public void SetImageSourceToSDK(string flowName, string moduleName, bool outMono8 = true)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                ImageSourceModuleTool module = GetImageSourceModule(flowName, moduleName);
                // Both settings are written to the cached module object returned by
                // `GetImageSourceModule`.
                module.ModuParams.ImageSourceType = ImageSourceModuleCs.ImageSourceParam.ImageSourceTypeEnum.SDK;
                module.ModuParams.OutMono8 = outMono8;
                LogHelper.LogInfo(string.Format("图像输入模块[{0}.{1}]已设置为SDK取图模式, Mono8={2}", flowName, moduleName, outMono8));
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("设置图像输入模式失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 设置图像数据 (ImageBaseData版本)
        /// </summary>
        public void SetImageData(string flowName, string moduleName, ImageBaseData imageData)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");
            // Only null is rejected here; the pixel buffer inside `imageData` is passed to the
            // module as is.
            if (imageData == null) throw new ArgumentNullException("imageData");

            try
            {
                ImageSourceModuleTool module = GetImageSourceModule(flowName, moduleName);
                module.SetImageData(imageData, true);
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("设置图像数据失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 设置图像数据 (原始像素数据版本)
        /// </summary>
        public void SetImageData(string flowName, string moduleName, byte[] data, int width, int height, bool isMono8)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");
            if (data == null || data.Length == 0) throw new ArgumentNullException("data");

            try
            {
                ImageSourceModuleTool module = GetImageSourceModule(flowName, moduleName);
                // Unlike `ImageConverter`, no BGR-to-RGB swap happens here. Non-Mono8 bytes are
                // labeled RGB24 exactly as passed, and the length is `data.Length` regardless of
                // width and height.
                VMPixelFormat pixelFormat = isMono8 ? VMPixelFormat.VM_PIXEL_MONO_08 : VMPixelFormat.VM_PIXEL_RGB24_C3;
                ImageBaseData imageData = new ImageBaseData(data, (uint)data.Length, width, height, pixelFormat);
                module.SetImageData(imageData, true);
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("设置图像数据失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        #endregion

        #region 执行控制

        /// <summary>
        /// 执行流程
        /// </summary>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 执行指定的VisionMaster流程</para>
        /// <para>参数说明:</para>
        /// <para>- flowName: 流程名称</para>
        /// <para>整体备注:</para>
        /// <para>- 建议先使用SetContinuousRun(flowName, false)禁用连续运行</para>
        /// </remarks>
        public void RunProcedure(string flowName)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                VmProcedure procedure = GetProcedure(flowName);
                // Only `VmException` is rewrapped; other exceptions from `Run` reach the caller
                // unchanged.
                procedure.Run();
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("执行流程[{0}]失败, 错误码: 0x{1:X8}", flowName, ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 设置流程连续运行
        /// </summary>
        public void SetContinuousRun(string flowName, bool enable)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                VmProcedure procedure = GetProcedure(flowName);
                procedure.ContinuousRunEnable = enable;
                LogHelper.LogInfo(string.Format("流程[{0}]连续运行: {1}", flowName, enable));
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("设置连续运行失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 启用模块结果回调
        /// </summary>
        /// <remarks>
        /// <para>功能说明:</para>
        /// <para>- 启用指定模块的执行结果回调事件</para>
        /// <para>- 模块类型没有EnableResultCallback方法时不做任何处理</para>
        /// <para>参数说明:</para>
        /// <para>- fullPath: 模块全路径</para>
        /// </remarks>
        public void EnableModuleResultCallback<T>(string fullPath) where T : class
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                T module = GetModule<T>(fullPath);
                // 尝试调用EnableResultCallback方法
                var method = module.GetType().GetMethod("EnableResultCallback");
                if (method != null)
                {
                    method.Invoke(module, null);
                    LogHelper.LogInfo("已启用模块结果回调: " + fullPath);
                }
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("启用模块回调失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 启用流程结果回调
        /// </summary>
        public void EnableProcedureResultCallback(string flowName)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                VmProcedure procedure = GetProcedure(flowName);
                procedure.EnableResultCallback();
                LogHelper.LogInfo("已启用流程结果回调: " + flowName);
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("启用流程回调失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        #endregion

        #region 获取结果

        /// <summary>
        /// 获取模块执行结果 (图像输入模块专用)
        /// </summary>
        public ImageBaseData GetImageSourceResult(string flowName, string moduleName)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                ImageSourceModuleTool module = GetImageSourceModule(flowName, moduleName);
                // Returns the image held in the module's `ModuResult`. No copy or conversion is
                // made here.
                return module.ModuResult.ImageData;
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取图像结果失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 获取流程输出图像
        /// </summary>
        public ImageBaseData GetProcedureOutputImage(string flowName, string outputName)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                VmProcedure procedure = GetProcedure(flowName);
                // The named output is read from the procedure's own result object, not from a
                // module.
                return procedure.ModuResult.GetOutputImageV2(outputName);
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取流程输出图像失败, 错误码: 0x{0:X8}", ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 获取模块输出 (任意模块通用)
        /// </summary>
        public object GetModuleOutput(string fullPath)
        {
            if (!_isLoaded) throw new VMBridgeException("方案未加载");

            try
            {
                // Returns the indexer's value. A non-empty array yields only its first element; an
                // empty array or null is returned as is.
                object module = VmSolution.Instance[fullPath];
                if (module is Array arr && arr.Length > 0)
                {
                    return arr.GetValue(0);
                }
                return module;
            }
            catch (VmException ex)
            {
                throw new VMBridgeException(string.Format("获取模块输出[{0}]失败, 错误码: 0x{1:X8}", fullPath, ex.errorCode), ex);
            }
        }

        /// <summary>
        /// 获取模块执行结果数据 (用于视觉工具结果解析)
        /// </summary>
        public T GetModuleForResult<T>(string fullPath) where T : class
        {
            // Same lookup and exceptions as `GetModule<T>(fullPath)`; it adds no caching or result
            // extraction.
            return GetModule<T>(fullPath);
        }

        #endregion

        #region IDisposable实现

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed after an explicit `Dispose`, so `Dispose(false)` will
            // not run later for this instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// UnloadSolution runs only on an explicit Dispose; a finalized bridge leaves the shared
        /// runtime singleton to its other users.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // `_disposed` makes repeated `Dispose` calls no-ops.
            if (!_disposed)
            {
                if (disposing)
                {
                    // The caches are cleared here as well, because `UnloadSolution` returns early
                    // when no solution is loaded and would leave them untouched.
                    _inputModuleCache.Clear();
                    _procedureCache.Clear();
                    UnloadSolution();
                }
                _disposed = true;
            }
        }

        ~VMBridge()
        {
            // The finalizer only marks the bridge disposed. It touches no managed objects and does
            // not unload the solution.
            Dispose(false);
        }

        #endregion
    }

    #region 辅助类和异常

    /// <summary>
    /// VM Bridge 异常类
    /// </summary>
    public class VMBridgeException : Exception
    {
        public VMBridgeException(string message) : base(message) { }
        public VMBridgeException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// VM模块执行结果
    /// </summary>
    public class VMModuleResult
    {
        /// <summary>
        /// 模块名称
        /// </summary>
        public string ModuleName { get; private set; }

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsOk { get; private set; }

        /// <summary>
        /// 模块输出结果
        /// </summary>
        public object RawResult { get; private set; }

        /// <summary>
        /// 模块输出数据引用集合
        /// </summary>
        private Dictionary<string, object> _outputs = new Dictionary<string, object>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public VMModuleResult(string moduleName, bool isOk, object rawResult)
        {
            ModuleName = moduleName;
            IsOk = isOk;
            RawResult = rawResult;
        }

        /// <summary>
        /// 添加执行结果输出
        /// </summary>
        public void AddOutput(string key, object value)
        {
            // Adding an existing key overwrites its previous value.
            _outputs[key] = value;
        }

        /// <summary>
        /// 获取执行结果输出
        /// </summary>
        public T GetOutput<T>(string key)
        {
            if (_outputs.ContainsKey(key))
            {
                // A direct cast: a stored value of another type throws `InvalidCastException`, and
                // a stored null with a value-type `T` throws on unboxing. A missing key returns
                // `default(T)`.
                return (T)_outputs[key];
            }
            return default(T);
        }

        /// <summary>
        /// 尝试获取执行结果输出
        /// </summary>
        public bool TryGetOutput<T>(string key, out T value)
        {
            // The `is T` test rejects both wrong types and stored nulls, so those cases return
            // false with `default(T)` instead of throwing.
            if (_outputs.ContainsKey(key) && _outputs[key] is T)
            {
                value = (T)_outputs[key];
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// 获取所有输出Key
        /// </summary>
        public IEnumerable<string> GetOutputKeys()
        {
            // Returns the dictionary's live key collection, which reflects later `AddOutput`
            // calls.
            return _outputs.Keys;
        }

        /// <summary>
        /// 打印结果信息
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0}] Ok={1}, Outputs={2}", ModuleName, IsOk, _outputs.Count);
        }
    }

    /// <summary>
    /// VM图像结果
    /// </summary>
    public class VMImageResult
    {
        /// <summary>
        /// 图像数据
        /// </summary>
        public ImageBaseData ImageData { get; private set; }

        /// <summary>
        /// 图像宽度
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// 图像高度
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// 图像像素格式
        /// </summary>
        public VMPixelFormat PixelFormat { get; private set; }

        /// <summary>
        /// 是否为Mono8格式
        /// </summary>
        public bool IsMono8
        {
            get { return PixelFormat == VMPixelFormat.VM_PIXEL_MONO_08; }
        }

        /// <summary>
        /// Width, Height and PixelFormat are taken from the image.
        /// </summary>
        public VMImageResult(ImageBaseData imageData)
        {
            ImageData = imageData;
            // With a null image, Width and Height stay 0 and `PixelFormat` keeps the enum's
            // default value.
            if (imageData != null)
            {
                Width = imageData.Width;
                Height = imageData.Height;
                PixelFormat = imageData.PixelFormat;
            }
        }

        /// <summary>
        /// 转换为Bitmap
        /// </summary>
        public System.Drawing.Bitmap ToBitmap()
        {
            // A result built from a null image converts to a null bitmap instead of throwing.
            if (ImageData == null) return null;
            return ImageData.ToBitmap();
        }
    }
#endregion
}
