// Stand-in for the camera itself: a plain simulation of two devices, a GigE mono camera and a
// USB3 colour camera, with the feature nodes BelmeZa uses and frames computed from them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using static MVSDK_Net.IMVDefine;

namespace MVSDK_Net
{
    internal enum NodeKind
    {
        Int,
        Float,
        Bool,
        Enum,
        String,
        Command
    }

    internal sealed class FeatureNode
    {
        public NodeKind Kind;
        public long IntValue;
        public long IntMin;
        public long IntMax;
        public double FloatValue;
        public double FloatMin;
        public double FloatMax;
        public string[] Symbols;
        public ulong[] SymbolValues;
        public string StringValue;
        public bool ReadOnly;
        public bool LockedWhileGrabbing;
    }

    /// <summary>
    /// Return codes of the stand-in.
    /// </summary>
    internal static class SdkError
    {
        public const int Error = -101;
        public const int InvalidHandle = -102;
        public const int InvalidParameter = -103;
        public const int NotFound = -104;
        public const int WrongType = -105;
        public const int OutOfRange = -106;
        public const int AccessDenied = -107;
        public const int Busy = -108;
        public const int Timeout = -109;
        public const int NotSupported = -110;
        public const int BufferTooSmall = -111;
    }

    internal sealed class SimDevice
    {
        /// <summary>
        /// Interface type bits taken by IMV_EnumDevices; 0 means every interface.
        /// </summary>
        public const uint InterfaceGigE = 1;
        public const uint InterfaceUsb3 = 2;

        public static readonly SimDevice[] All =
        {
            new SimDevice(IMV_ECameraType.typeGigeCamera, "SIM-GE1280M", "GE0001", "127.0.0.1", 1280, 1024, false),
            new SimDevice(IMV_ECameraType.typeU3vCamera, "SIM-U3640C", "U30002", null, 640, 480, true)
        };

        public readonly IMV_ECameraType CameraType;
        public readonly string ModelName;
        public readonly string SerialNumber;
        public readonly string IpAddress;
        public readonly int SensorWidth;
        public readonly int SensorHeight;
        private readonly bool _colour;
        private Dictionary<string, FeatureNode> _nodes;

        /// <summary>
        /// The handle that holds the device open, or null.
        /// </summary>
        public MyCamera Owner;

        private SimDevice(IMV_ECameraType type, string model, string serial, string ip, int width, int height, bool colour)
        {
            CameraType = type;
            ModelName = model;
            SerialNumber = serial;
            IpAddress = ip;
            SensorWidth = width;
            SensorHeight = height;
            _colour = colour;
            ResetNodes();
        }

        public string CameraKey
        {
            get { return "Sim:" + SerialNumber; }
        }

        public uint InterfaceBit
        {
            get { return CameraType == IMV_ECameraType.typeGigeCamera ? InterfaceGigE : InterfaceUsb3; }
        }

        /// <summary>
        /// Puts every node back to its power-on value.
        /// </summary>
        public void ResetNodes()
        {
            var n = new Dictionary<string, FeatureNode>();
            n["Width"] = IntNode(SensorWidth, 16, SensorWidth, true);
            n["Height"] = IntNode(SensorHeight, 16, SensorHeight, true);
            n["OffsetX"] = IntNode(0, 0, 0, false);
            n["OffsetY"] = IntNode(0, 0, 0, false);
            n["BinningSelector"] = EnumNode(false, "Horizontal", "Vertical");
            n["BinningHorizontalMode"] = EnumNode(false, "Sum", "Average");
            n["BinningVerticalMode"] = EnumNode(false, "Sum", "Average");
            n["BinningHorizontal"] = IntNode(1, 1, 4, true);
            n["BinningVertical"] = IntNode(1, 1, 4, true);
            n["ExposureTime"] = FloatNode(10000, 20, 1000000);
            n["ExposureAuto"] = EnumNode(false, "Off", "Continuous");
            n["AutoExposureTimeLowerLimit"] = FloatNode(100, 20, 1000000);
            n["AutoExposureTimeUpperLimit"] = FloatNode(100000, 20, 1000000);
            n["AutoExposureTarget"] = FloatNode(128, 0, 255);
            n["GainAuto"] = EnumNode(false, "Off", "Continuous");
            if (_colour)
            {
                n["GainRaw"] = IntNode(0, 0, 255, false);
            }
            else
            {
                n["Gain"] = FloatNode(0, 0, 24);
                n["Brightness"] = FloatNode(128, 0, 255);
            }
            n["TriggerSelector"] = EnumNode(false, "FrameStart");
            n["TriggerMode"] = EnumNode(false, "Off", "On");
            n["TriggerSource"] = EnumNode(false, "Software", "Line0", "Line1", "Line2", "CounterOut");
            n["TriggerSoftware"] = new FeatureNode { Kind = NodeKind.Command };
            n["DeviceReset"] = new FeatureNode { Kind = NodeKind.Command };
            n["DeviceSerialNumber"] = new FeatureNode { Kind = NodeKind.String, StringValue = SerialNumber, ReadOnly = true };
            n["DeviceModelName"] = new FeatureNode { Kind = NodeKind.String, StringValue = ModelName, ReadOnly = true };
            n["DeviceUserID"] = new FeatureNode { Kind = NodeKind.String, StringValue = string.Empty };
            if (IpAddress != null)
                n["GevCurrentIPAddress"] = new FeatureNode
                {
                    Kind = NodeKind.Int,
                    IntValue = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(IpAddress).GetAddressBytes(), 0)),
                    ReadOnly = true
                };
            n["ReverseX"] = new FeatureNode { Kind = NodeKind.Bool };

            var pixel = _colour
                ? EnumNode(true, "BGR8", "Mono8")
                : EnumNode(true, "Mono8");
            pixel.SymbolValues = _colour
                ? new[] { (ulong)IMV_EPixelType.gvspPixelBGR8, (ulong)IMV_EPixelType.gvspPixelMono8 }
                : new[] { (ulong)IMV_EPixelType.gvspPixelMono8 };
            pixel.IntValue = (long)pixel.SymbolValues[0];
            n["PixelFormat"] = pixel;
            _nodes = n;
        }

        private static FeatureNode IntNode(long value, long min, long max, bool locked)
        {
            return new FeatureNode { Kind = NodeKind.Int, IntValue = value, IntMin = min, IntMax = max, LockedWhileGrabbing = locked };
        }

        private static FeatureNode FloatNode(double value, double min, double max)
        {
            return new FeatureNode { Kind = NodeKind.Float, FloatValue = value, FloatMin = min, FloatMax = max };
        }

        private static FeatureNode EnumNode(bool locked, params string[] symbols)
        {
            var values = new ulong[symbols.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = (ulong)i;
            return new FeatureNode { Kind = NodeKind.Enum, Symbols = symbols, SymbolValues = values, LockedWhileGrabbing = locked };
        }

        #region Nodes

        /// <summary>
        /// Finds a node of the given kind; returns an error code for a missing node or another kind.
        /// </summary>
        public int Find(string name, NodeKind kind, out FeatureNode node)
        {
            if (name == null || !_nodes.TryGetValue(name, out node))
            {
                node = null;
                return SdkError.NotFound;
            }
            return node.Kind == kind ? IMV_OK : SdkError.WrongType;
        }

        private int CheckWrite(FeatureNode node, bool grabbing)
        {
            if (node.ReadOnly)
                return SdkError.AccessDenied;
            if (node.LockedWhileGrabbing && grabbing)
                return SdkError.Busy;
            return IMV_OK;
        }

        private long Int(string name)
        {
            return _nodes[name].IntValue;
        }

        private string Symbol(string name)
        {
            return SymbolOf(_nodes[name]);
        }

        public static string SymbolOf(FeatureNode node)
        {
            return node.Symbols[Array.IndexOf(node.SymbolValues, (ulong)node.IntValue)];
        }

        /// <summary>
        /// Ranges of the ROI follow the binned sensor size and the other half of the ROI.
        /// </summary>
        public void IntRange(string name, FeatureNode node, out long min, out long max)
        {
            long sensorW = SensorWidth / Int("BinningHorizontal");
            long sensorH = SensorHeight / Int("BinningVertical");
            min = node.IntMin;
            switch (name)
            {
                case "Width": max = sensorW - Int("OffsetX"); break;
                case "Height": max = sensorH - Int("OffsetY"); break;
                case "OffsetX": max = sensorW - Int("Width"); break;
                case "OffsetY": max = sensorH - Int("Height"); break;
                default: max = node.IntMax; break;
            }
        }

        public int SetInt(string name, long value, bool grabbing)
        {
            FeatureNode node;
            int ret = Find(name, NodeKind.Int, out node);
            if (ret == IMV_OK)
                ret = CheckWrite(node, grabbing);
            if (ret != IMV_OK)
                return ret;
            long min, max;
            IntRange(name, node, out min, out max);
            if (value < min || value > max)
                return SdkError.OutOfRange;

            if (name == "BinningHorizontal" || name == "BinningVertical")
            {
                // The ROI keeps covering the same part of the sensor, in binned pixels.
                string size = name == "BinningHorizontal" ? "Width" : "Height";
                string offset = name == "BinningHorizontal" ? "OffsetX" : "OffsetY";
                _nodes[size].IntValue = Math.Max(_nodes[size].IntMin, _nodes[size].IntValue * node.IntValue / value);
                _nodes[offset].IntValue = _nodes[offset].IntValue * node.IntValue / value;
            }
            node.IntValue = value;
            return IMV_OK;
        }

        public int SetFloat(string name, double value)
        {
            FeatureNode node;
            int ret = Find(name, NodeKind.Float, out node);
            if (ret != IMV_OK)
                return ret;
            if (value < node.FloatMin || value > node.FloatMax)
                return SdkError.OutOfRange;
            node.FloatValue = value;
            return IMV_OK;
        }

        public int SetEnum(string name, ulong value, bool grabbing)
        {
            FeatureNode node;
            int ret = Find(name, NodeKind.Enum, out node);
            if (ret == IMV_OK)
                ret = CheckWrite(node, grabbing);
            if (ret != IMV_OK)
                return ret;
            if (Array.IndexOf(node.SymbolValues, value) < 0)
                return SdkError.OutOfRange;
            node.IntValue = (long)value;
            return IMV_OK;
        }

        public int SetEnumSymbol(string name, string symbol, bool grabbing)
        {
            FeatureNode node;
            int ret = Find(name, NodeKind.Enum, out node);
            if (ret != IMV_OK)
                return ret;
            int index = Array.IndexOf(node.Symbols, symbol);
            if (index < 0)
                return SdkError.OutOfRange;
            return SetEnum(name, node.SymbolValues[index], grabbing);
        }

        public int SetString(string name, string value)
        {
            FeatureNode node;
            int ret = Find(name, NodeKind.String, out node);
            if (ret == IMV_OK)
                ret = CheckWrite(node, false);
            if (ret != IMV_OK)
                return ret;
            node.StringValue = value ?? string.Empty;
            return IMV_OK;
        }

        public int SetBool(string name, bool value)
        {
            FeatureNode node;
            int ret = Find(name, NodeKind.Bool, out node);
            if (ret != IMV_OK)
                return ret;
            node.IntValue = value ? 1 : 0;
            return IMV_OK;
        }

        #endregion

        #region Frames

        /// <summary>
        /// True when a running grab makes frames by itself (TriggerMode Off).
        /// </summary>
        public bool FreeRunning
        {
            get { return Symbol("TriggerMode") == "Off"; }
        }

        /// <summary>
        /// True when TriggerSoftware makes a frame.
        /// </summary>
        public bool SoftwareTriggered
        {
            get { return Symbol("TriggerMode") == "On" && Symbol("TriggerSource") == "Software"; }
        }

        /// <summary>
        /// Computes a frame from the current settings into unmanaged memory: a diagonal ramp over
        /// the sensor that moves with the frame counter, scaled by exposure and gain.
        /// </summary>
        public IMV_Frame MakeFrame(long counter)
        {
            int width = (int)Int("Width");
            int height = (int)Int("Height");
            int offsetX = (int)Int("OffsetX");
            int offsetY = (int)Int("OffsetY");
            int binH = (int)Int("BinningHorizontal");
            int binV = (int)Int("BinningVertical");
            bool reverseX = Int("ReverseX") != 0;
            IMV_EPixelType format = (IMV_EPixelType)(uint)Int("PixelFormat");
            int bpp = ImageOps.BytesPerPixel(format);

            double gain = _nodes.ContainsKey("Gain") ? 1 + _nodes["Gain"].FloatValue / 8 : 1 + Int("GainRaw") / 32.0;
            double scale = _nodes["ExposureTime"].FloatValue / 10000.0 * gain;
            byte[] lut = new byte[256];
            for (int i = 0; i < 256; i++)
                lut[i] = (byte)Math.Min(255, (int)(i * scale));

            byte[] data = new byte[width * height * bpp];
            for (int y = 0; y < height; y++)
            {
                int sy = (offsetY + y) * binV;
                for (int x = 0; x < width; x++)
                {
                    int sx = (offsetX + (reverseX ? width - 1 - x : x)) * binH;
                    int p = (y * width + x) * bpp;
                    data[p] = lut[(int)((sx + sy) / 4 + counter) & 0xFF];
                    if (bpp == 3)
                    {
                        data[p + 1] = lut[sx * 255 / SensorWidth];
                        data[p + 2] = lut[sy * 255 / SensorHeight];
                    }
                }
            }

            IMV_Frame frame = new IMV_Frame();
            frame.pData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, frame.pData, data.Length);
            frame.frameInfo.width = (uint)width;
            frame.frameInfo.height = (uint)height;
            frame.frameInfo.size = (uint)data.Length;
            frame.frameInfo.pixelFormat = format;
            return frame;
        }

        #endregion
    }
}
