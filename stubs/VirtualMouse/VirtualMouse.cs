// STAND-IN for the Logitech MX Master 4 (a device), not the real mouse. These machines have no HID
// device, so this plugs two virtual HID collections into HidSharp's device list:
//   1. a HID++ receiver (20-byte reports) with two paired mice on device indices 1 and 2;
//   2. a HID Haptics (usage page 0x0E) collection with a real report descriptor and waveform list.
// It decodes what it receives and writes each play, level and stop to stderr (and to Mouse.Received).
// Installed by the startup hook below (DOTNET_STARTUP_HOOKS=<path>/VirtualMouse.dll) or Mouse.Install().
// Run as a program it stands in for the macOS BLE helper: `TX <hex>` in, `RX <hex>` out, `QUIT`.
using System.Collections.Concurrent;
using HidSharp;
using HidSharp.Reports;

/// <summary>.NET startup hook: installs the stand-in before the program's Main runs.</summary>
public static class StartupHook
{
    public static void Initialize()
    {
        // `dotnet run` itself inherits the hook; that process has no HidSharp and nothing to install.
        try { VirtualMouse.Mouse.Install(); } catch (FileNotFoundException) { }
    }
}

namespace VirtualMouse
{
    public static class Mouse
    {
        private static readonly List<string> _received = new();

        /// <summary>Every play, level and stop the mouse has received, oldest first.</summary>
        public static IReadOnlyList<string> Received { get { lock (_received) return _received.ToList(); } }

        internal static void Felt(string what)
        {
            lock (_received) _received.Add(what);
            Console.Error.WriteLine("[VirtualMouse] " + what);
        }

        /// <summary>Makes the stand-in HidSharp's DeviceList.Local (its setter is private).</summary>
        public static void Install() =>
            typeof(DeviceList).GetProperty(nameof(DeviceList.Local))!.SetValue(null, new VirtualDeviceList());
    }

    /// <summary>HID++ 2.0 side of one mouse: frames are [feature index][function | sw id][params].</summary>
    internal sealed class HidppMouse
    {
        public const string Name = "MX Master 4";
        public const uint AllWaves = 0x7FFFu | 1u << 0x1B;   // ids 0x00..0x0E and WHISPER_COLLISION 0x1B
        public const uint NoWhisper = AllWaves & ~(1u << 0x1B);  // the second mouse: no WHISPER_COLLISION
        private const byte HapticIdx = 0x0B, NameIdx = 0x05;
        private const byte InvalidArgument = 0x02, InvalidFeatureIndex = 0x06, InvalidFunctionId = 0x07;

        public readonly byte Index;
        private readonly uint _mask;

        public HidppMouse(byte index, uint mask) { Index = index; _mask = mask; }

        /// <summary>The reply frame, 2 + 16 bytes; an error is [0xFF][feature][function | sw id][code].</summary>
        public byte[] Handle(byte feature, byte fnSw, byte[] p)
        {
            Array.Resize(ref p, 16);
            int fn = fnSw >> 4;
            switch (feature)
            {
                case 0x00 when fn == 0:
                    int id = p[0] << 8 | p[1];
                    return Reply(feature, fnSw, id == 0x19B0 ? HapticIdx : id == 0x0005 ? NameIdx : (byte)0);
                case HapticIdx when fn == 0:
                    return Reply(feature, fnSw, 0, 0, 0, 0, (byte)(_mask >> 24), (byte)(_mask >> 16), (byte)(_mask >> 8), (byte)_mask);
                case HapticIdx when fn == 2:
                    Mouse.Felt($"hidpp dev={Index} setLevel enable={p[0]} level={p[1]}");
                    return Reply(feature, fnSw, p[0], p[1]);
                case HapticIdx when fn == 4:
                    if (p[0] >= 32 || (_mask & 1u << p[0]) == 0) return Error(feature, fnSw, InvalidArgument);
                    Mouse.Felt($"hidpp dev={Index} play wave=0x{p[0]:X2}");
                    return Reply(feature, fnSw, p[0]);
                case NameIdx when fn == 0:
                    return Reply(feature, fnSw, (byte)Name.Length);
                case NameIdx when fn == 1:
                    return Reply(feature, fnSw, Name.Skip(p[0]).Take(16).Select(c => (byte)c).ToArray());
                case 0x00 or HapticIdx or NameIdx:
                    return Error(feature, fnSw, InvalidFunctionId);
                default:
                    return Error(feature, fnSw, InvalidFeatureIndex);
            }
        }

        private static byte[] Reply(byte feature, byte fnSw, params byte[] p)
        {
            var r = new byte[18];
            r[0] = feature; r[1] = fnSw;
            p.CopyTo(r, 2);
            return r;
        }

        private static byte[] Error(byte feature, byte fnSw, byte code) => Reply(0xFF, feature, fnSw, code);
    }

    internal sealed class VirtualDeviceList : DeviceList
    {
        private readonly Device[] _devices = { new ReceiverCollection(), new HapticsCollection() };

        public override IEnumerable<Device> GetAllDevices() => _devices;
        public override bool AreDriversBeingInstalled => false;
    }

    /// <summary>One HID collection of the mouse; its report lengths come from its report descriptor.</summary>
    internal abstract class VirtualCollection : HidDevice
    {
        private readonly byte[] _descriptor;
        protected readonly ReportDescriptor Descriptor;
        private readonly string _product;

        protected VirtualCollection(string product, int productId, byte[] descriptor)
        {
            _product = product; ProductID = productId; _descriptor = descriptor;
            Descriptor = new ReportDescriptor(descriptor);
        }

        public override int VendorID => 0x046D;
        public override int ProductID { get; }
        public override int ReleaseNumberBcd => 0x0100;
        public override string DevicePath => $"virtual://046d:{ProductID:x4}";
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => _product;
        public override string GetProductName(GetStringFlags flags) => _product;
        public override string GetManufacturer(GetStringFlags flags) => "Logitech";
        public override byte[] GetRawReportDescriptor() => (byte[])_descriptor.Clone();
        public override int GetMaxInputReportLength() => Descriptor.MaxInputReportLength;
        public override int GetMaxOutputReportLength() => Descriptor.MaxOutputReportLength;
        public override int GetMaxFeatureReportLength() => Descriptor.MaxFeatureReportLength;
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new VirtualStream(this);

        /// <summary>An output report written by the host; input reports go back through the stream.</summary>
        public abstract void Output(byte[] report, VirtualStream stream);

        public virtual void GetFeature(Span<byte> report) => throw new IOException("no such feature report");
    }

    internal sealed class VirtualStream : HidStream
    {
        private readonly BlockingCollection<byte[]> _input = new();
        private readonly VirtualCollection _collection;

        public VirtualStream(VirtualCollection collection) : base(collection) => _collection = collection;

        public override int ReadTimeout { get; set; } = 3000;
        public override int WriteTimeout { get; set; } = 3000;

        public void Input(byte[] report) => _input.Add(report);

        /// <summary>Blocks up to ReadTimeout for an input report, then throws TimeoutException.</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_input.TryTake(out var report, ReadTimeout)) throw new TimeoutException();
            int n = Math.Min(count, report.Length);
            Array.Copy(report, 0, buffer, offset, n);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count) => _collection.Output(buffer[offset..(offset + count)], this);
        public override void GetFeature(byte[] buffer, int offset, int count) => _collection.GetFeature(buffer.AsSpan(offset, count));
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>HID++ long reports (id 0x11): [0x11][device index][feature][function | sw id][16 params].</summary>
    internal sealed class ReceiverCollection : VirtualCollection
    {
        private readonly HidppMouse[] _mice =
        {
            new HidppMouse(1, HidppMouse.AllWaves),
            new HidppMouse(2, HidppMouse.NoWhisper),
        };

        public ReceiverCollection() : base("USB Receiver", 0xC548, new byte[]
        {
            0x06, 0x43, 0xFF,       // Usage Page (Vendor 0xFF43)
            0x0A, 0x02, 0x02,       // Usage (0x0202)
            0xA1, 0x01,             // Collection (Application)
            0x85, 0x11,             //   Report ID (0x11)
            0x75, 0x08, 0x95, 0x13, //   Report Size (8), Report Count (19)
            0x15, 0x00, 0x26, 0xFF, 0x00, // Logical Minimum (0), Logical Maximum (255)
            0x09, 0x02, 0x81, 0x00, //   Usage (0x02), Input (Data, Array)
            0x09, 0x02, 0x91, 0x00, //   Usage (0x02), Output (Data, Array)
            0xC0,                   // End Collection
        }) { }

        public override void Output(byte[] report, VirtualStream stream)
        {
            if (report.Length < 4 || report[0] != 0x11) return;
            var mouse = _mice.FirstOrDefault(m => m.Index == report[1]);
            if (mouse == null) return;   // nothing paired there: no answer
            var reply = mouse.Handle(report[2], report[3], report[4..]);
            stream.Input(new byte[] { 0x11, mouse.Index }.Concat(reply).ToArray());
        }
    }

    /// <summary>HID Haptics collection: output report 1 plays an ordinal, feature report 2 lists the waveforms.</summary>
    internal sealed class HapticsCollection : VirtualCollection
    {
        private const byte OrdinalStop = 2;
        /// <summary>Waveform ids and durations (ms); list entry i has ordinal i + 3.</summary>
        private static readonly (ushort Id, ushort Ms)[] Waves =
            { (0x1003, 20), (0x1004, 100), (0x1006, 15), (0x1007, 15), (0x1009, 120), (0x1012, 40) };

        public HapticsCollection() : base("MX Master 4", 0xB042, new byte[]
        {
            0x05, 0x0E,             // Usage Page (Haptics)
            0x09, 0x01,             // Usage (Simple Haptic Controller)
            0xA1, 0x01,             // Collection (Application)
            0x85, 0x01,             //   Report ID (1)
            0x15, 0x00, 0x75, 0x08, 0x95, 0x01, // Logical Minimum (0), Report Size (8), Report Count (1)
            0x09, 0x21, 0x25, OrdinalStop + 6, 0x91, 0x02, // Manual Trigger (ordinal), Output
            0x09, 0x23, 0x25, 0x64, 0x91, 0x02,             // Intensity 0..100, Output
            0x09, 0x24, 0x25, 0x0F, 0x91, 0x02,             // Repeat Count 0..15, Output
            0x75, 0x10,                                     // Report Size (16)
            0x09, 0x25, 0x26, 0x10, 0x27, 0x91, 0x02,       // Retrigger Period 0..10000 ms, Output
            0x09, 0x28, 0x26, 0x10, 0x27, 0x91, 0x02,       // Waveform Cutoff Time 0..10000 ms, Output
            0x85, 0x02,             //   Report ID (2)
            0x27, 0xFF, 0xFF, 0x00, 0x00, 0x95, 0x06,       // Logical Maximum (65535), Report Count (6)
            0x09, 0x10, 0xB1, 0x02, //   Waveform List, Feature
            0x09, 0x11, 0xB1, 0x02, //   Duration List, Feature
            0xC0,                   // End Collection
        }) { }

        /// <summary>Decodes the output report through the descriptor's bit layout.</summary>
        public override void Output(byte[] report, VirtualStream stream)
        {
            if (!Descriptor.TryGetReport(ReportType.Output, report[0], out var layout)) return;
            var fields = new Dictionary<uint, uint>();
            layout.Read(report, 0, (buffer, bitOffset, item, _) =>
                fields[item.Usages.GetAllValues().First() & 0xFFFF] = item.ReadRaw(buffer, bitOffset, 0));
            uint ordinal = fields.GetValueOrDefault(0x21u);
            if (ordinal == OrdinalStop) Mouse.Felt("hidspec stop");
            else if (ordinal > OrdinalStop && ordinal - OrdinalStop <= Waves.Length)
                Mouse.Felt($"hidspec play wave=0x{Waves[ordinal - OrdinalStop - 1].Id:X4} intensity={fields.GetValueOrDefault(0x23u)} " +
                           $"repeat={fields.GetValueOrDefault(0x24u)} retrigger={fields.GetValueOrDefault(0x25u)}ms cutoff={fields.GetValueOrDefault(0x28u)}ms");
        }

        /// <summary>Feature report 2: N little-endian u16 ids, then N u16 durations.</summary>
        public override void GetFeature(Span<byte> report)
        {
            if (report[0] != 2) base.GetFeature(report);
            var bytes = new List<byte> { 2 };
            foreach (var w in Waves) bytes.AddRange(BitConverter.GetBytes(w.Id));
            foreach (var w in Waves) bytes.AddRange(BitConverter.GetBytes(w.Ms));
            bytes.Take(report.Length).ToArray().CopyTo(report);
        }
    }

    /// <summary>Stand-in for the macOS BLE helper: the second mouse, reached by HID++ frames on stdin/stdout.</summary>
    internal static class BleHelper
    {
        private static int Main(string[] args)
        {
            bool found = args.Length == 0 || HidppMouse.Name.Contains(args[0], StringComparison.OrdinalIgnoreCase);
            Console.WriteLine(found ? "EVENT ready" : "EVENT nodevice");
            var mouse = new HidppMouse(2, HidppMouse.NoWhisper);
            for (string? line; (line = Console.ReadLine()) != null && line.Trim() != "QUIT";)
            {
                if (!found || !line.StartsWith("TX ")) continue;
                var frame = line[3..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => Convert.ToByte(t, 16)).ToArray();
                if (frame.Length < 2) continue;
                var reply = mouse.Handle(frame[0], frame[1], frame[2..]);
                Console.WriteLine("RX " + string.Join(" ", reply.Select(b => b.ToString("X2"))));
            }
            return 0;
        }
    }
}
