// Stand-in for one Vario braille display (see StartupHook.cs): its protocols, reports, bootloader
// and flash memory as SharedLibrary lays them out, with HidSharp's HidDevice and HidStream over it.
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using HidSharp;

namespace VarioDevice;

internal enum Mode { Classic, Brltty, Hid, Bootloader }

internal class SimulatedDisplay
{
    private static readonly TimeSpan restartTime = TimeSpan.FromSeconds(1);

    private readonly object gate = new();
    private readonly string model;
    private Version? firmware;
    private string buildDate = "Jun 1 2021 - 12:00:00";
    private Mode mode;
    private Mode applicationMode;
    private Mode? storedMode;
    private byte elementType;
    private readonly SortedDictionary<uint, byte[]> flashed = [];
    private DateTime pluggedAt = DateTime.MaxValue;
    private DateTime bootloaderByHandAt = DateTime.MaxValue;
    private DateTime backAt = DateTime.MinValue;

    private SimulatedDisplay(string model, Version? firmware, Mode mode)
    {
        this.model = model;
        this.firmware = firmware;
        this.mode = mode;
    }

    /// <summary>
    /// Reads `model,firmware[,protocol]`: firmware is major.minor or none, protocol is classic,
    /// brltty or hid (by default classic for the Vario 340, brltty for the others).
    /// </summary>
    public static SimulatedDisplay Parse(string setting)
    {
        string[] parts = setting.Split(',', StringSplitOptions.TrimEntries);
        string model = parts[0];
        if (model is not ("Vario 340" or "VarioHID 40" or "Vario 440" or "Vario 464" or "Vario 480" or "VarioPro2 80"))
            throw new ArgumentException($"VARIO_DEVICE: unknown model '{model}'");
        Version? firmware = parts.Length > 1 && parts[1] != "none" ? Version.Parse(parts[1]) : null;
        string protocol = parts.Length > 2 ? parts[2] : model == "Vario 340" ? "classic" : "brltty";
        Mode mode = protocol switch
        {
            "classic" => Mode.Classic,
            "brltty" => Mode.Brltty,
            "hid" => Mode.Hid,
            _ => throw new ArgumentException($"VARIO_DEVICE: unknown protocol '{protocol}'")
        };
        return new SimulatedDisplay(model, firmware, mode);
    }

    public int Generation { get; private set; }

    public bool IsHid => model != "VarioPro2 80";

    private bool IsVario4 => model is "Vario 440" or "Vario 464" or "Vario 480";

    public bool IsPresent
    {
        get { lock (gate) return DateTime.UtcNow >= pluggedAt && DateTime.UtcNow >= backAt; }
    }

    public (int VendorId, int ProductId, string ProductName) UsbIdentity
    {
        get
        {
            lock (gate)
            {
                if (!IsHid)
                    return (0x0403, 0xfe8e, model);
                return mode switch
                {
                    Mode.Classic => (0x0904, 0x6201, model == "Vario 340" ? model : "VarioClassic"),
                    Mode.Brltty => (0x0904, model == "Vario 464" ? 0x6004 : model == "Vario 480" ? 0x6005 : 0x6001, IsVario4 ? model : "VarioClassic"),
                    Mode.Hid => (0x0904, 0x6301, "VarioHID"),
                    _ => (0x0904, 0x6200, IsVario4 ? "Vario 430 Bootloader" : "Vario 340 Bootloader"),
                };
            }
        }
    }

    public int FeatureReportLength
    {
        get { lock (gate) return mode switch { Mode.Hid => 17, Mode.Bootloader => 9, _ => 54 }; }
    }

    public string SerialNumber => model switch
    {
        "Vario 340" => "44000072",
        "VarioHID 40" => "46000072",
        "Vario 440" => "45000040",
        "Vario 464" => "45000064",
        "Vario 480" => "45000080",
        _ => ""
    };

    public void Schedule(DateTime start, TimeSpan plugAfter, TimeSpan bootloaderAfter)
    {
        pluggedAt = start + plugAfter;
        if (IsVario4 && bootloaderAfter != TimeSpan.MaxValue)
            bootloaderByHandAt = pluggedAt + bootloaderAfter;
    }

    /// <summary>
    /// The user's own steps: a Vario 4-line display is put into its bootloader by hand.
    /// </summary>
    public void Update()
    {
        lock (gate)
        {
            if (DateTime.UtcNow >= bootloaderByHandAt)
            {
                bootloaderByHandAt = DateTime.MaxValue;
                if (mode != Mode.Bootloader)
                    EnterBootloader(mode);
            }
        }
    }

    /// <summary>
    /// A device or stream from before a restart, or from while the display is gone, throws.
    /// </summary>
    public void CheckPresent(int generation)
    {
        lock (gate)
        {
            if (generation != Generation || !IsPresent)
                throw new IOException("The display is not connected.");
        }
    }

    public void GetFeature(int generation, Span<byte> report)
    {
        lock (gate)
        {
            CheckPresent(generation);
            if (firmware == null || mode == Mode.Bootloader)
                throw new IOException("The display does not answer this report.");

            if (report[0] == 0x56 && mode != Mode.Hid && report.Length >= 54)
            {
                report[1..54].Clear();
                report[1] = 3;
                report[2] = 5;
                report[3] = 1;
                report[4] = (byte)firmware.Minor;
                report[5] = (byte)firmware.Major;
                Encoding.ASCII.GetBytes(buildDate, report[6..30]);
                for (int i = 30; i < 46; i++)
                    report[i] = (byte)i;
                Encoding.ASCII.GetBytes(SerialNumber, report[46..54]);
            }
            else if (report[0] == (mode == Mode.Hid ? 0x00 : 0xff) && report.Length >= 17)
            {
                report[1..17].Clear();
                hidHeader.CopyTo(report[1..5]);
                BinaryPrimitives.WriteUInt16LittleEndian(report[5..7], 72);
                report[13] = (byte)firmware.Major;
                report[14] = (byte)firmware.Minor;
                report[16] = Crc8(report[1..16]);
            }
            else
                throw new IOException("The display does not know this report.");
        }
    }

    public void SetFeature(int generation, ReadOnlySpan<byte> report)
    {
        lock (gate)
        {
            CheckPresent(generation);
            if (mode == Mode.Hid && report.Length >= 17 && report[1..5].SequenceEqual(hidHeader) && report[16] == Crc8(report[1..16]))
            {
                if (report[15] == 4)
                    Restart(Mode.Brltty);
                else if (report[15] == 5)
                    EnterBootloader(Mode.Classic);
            }
            else if (mode is Mode.Classic or Mode.Brltty && report.Length >= 54 && report[0] == 0x90 && report[53] == Crc8(report[1..53]))
            {
                switch (report[52])
                {
                    case 0:
                        storedMode = report[21] switch { 1 => Mode.Brltty, 2 => Mode.Hid, 3 => Mode.Classic, _ => storedMode };
                        elementType = report[22];
                        break;
                    case 1:
                        Restart(storedMode ?? mode);
                        break;
                    case 3:
                        Restart(Mode.Hid);
                        break;
                    case 4:
                        Restart(Mode.Brltty);
                        break;
                    case 5:
                        Restart(Mode.Classic);
                        break;
                }
            }
        }
    }

    public void Write(int generation, ReadOnlySpan<byte> data)
    {
        lock (gate)
        {
            CheckPresent(generation);
            if (mode is Mode.Classic or Mode.Brltty && data.Length >= 2 && BinaryPrimitives.ReadUInt16LittleEndian(data) == 250)
            {
                EnterBootloader(mode);
            }
            else if (mode == Mode.Bootloader && data.Length >= 3 && data[0] == 0)
            {
                ushort command = BinaryPrimitives.ReadUInt16LittleEndian(data[1..3]);
                // Command 1: percent (2 bytes), address (4 bytes), then a block of 64 data bytes.
                if (command == 1 && data.Length >= 73)
                    flashed[BinaryPrimitives.ReadUInt32LittleEndian(data[5..9])] = data[9..73].ToArray();
                else if (command == 170)
                    StartApplication();
            }
        }
    }

    private void EnterBootloader(Mode returnTo)
    {
        applicationMode = returnTo;
        flashed.Clear();
        Restart(Mode.Bootloader);
    }

    /// <summary>
    /// The flashed firmware tells its version and build date in its text.
    /// </summary>
    private void StartApplication()
    {
        if (flashed.Count > 0)
        {
            string text = Encoding.Latin1.GetString(flashed.Values.SelectMany(block => block).ToArray());
            Match version = Regex.Match(text, @"V(\d+)\.(\d+)");
            if (version.Success)
                firmware = new Version(int.Parse(version.Groups[1].Value), int.Parse(version.Groups[2].Value));
            Match date = Regex.Match(text, @"[A-Z][a-z]{2} +\d{1,2} \d{4} - \d{2}:\d{2}:\d{2}");
            if (date.Success)
                buildDate = date.Value;
        }
        Restart(applicationMode);
    }

    private void Restart(Mode next)
    {
        mode = next;
        Generation++;
        backAt = DateTime.UtcNow + restartTime;
    }

    private static readonly byte[] hidHeader = [0x34, 0x35, 0x64, 0xc8];

    /// <summary>
    /// CRC-8 with polynomial 0xD5, start 0, as the displays check it.
    /// </summary>
    private static byte Crc8(ReadOnlySpan<byte> data)
    {
        byte crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0xd5) : (byte)(crc << 1);
        }
        return crc;
    }
}

internal class SimulatedHidDevice : HidDevice
{
    private readonly SimulatedDisplay display;
    private readonly int generation;
    private readonly int productId;
    private readonly string productName;
    private readonly int featureReportLength;

    public SimulatedHidDevice(SimulatedDisplay display)
    {
        this.display = display;
        generation = display.Generation;
        (_, productId, productName) = display.UsbIdentity;
        featureReportLength = display.FeatureReportLength;
    }

    public override int VendorID => 0x0904;
    public override int ProductID => productId;
    /// <summary>
    /// Fixed at 0x0100 in this stub, whereas HidSharp's HidDevice gives the release number that the
    /// device itself reports.
    /// </summary>
    public override int ReleaseNumberBcd => 0x0100;
    public override string DevicePath => $"/dev/vario/{productName}/{generation}";

    public override string GetFileSystemName() => DevicePath;
    public override int GetMaxInputReportLength() => featureReportLength;
    public override int GetMaxOutputReportLength() => featureReportLength;
    public override int GetMaxFeatureReportLength() => featureReportLength;

    public override string GetProductName(GetStringFlags flags)
    {
        display.CheckPresent(generation);
        return productName;
    }

    public override string GetSerialNumber(GetStringFlags flags)
    {
        display.CheckPresent(generation);
        return display.SerialNumber;
    }

    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
    {
        display.CheckPresent(generation);
        return new SimulatedHidStream(this, display, generation);
    }
}

internal class SimulatedHidStream(SimulatedHidDevice device, SimulatedDisplay display, int generation) : HidStream(device)
{
    /// <summary>
    /// Both timeouts are only stored here, whereas HidSharp's HidStream applies them to its reads
    /// and writes.
    /// </summary>
    public override int ReadTimeout { get; set; }
    public override int WriteTimeout { get; set; }

    public override void GetFeature(byte[] buffer, int offset, int count) => display.GetFeature(generation, buffer.AsSpan(offset, count));
    public override void SetFeature(byte[] buffer, int offset, int count) => display.SetFeature(generation, buffer.AsSpan(offset, count));
    public override void Write(byte[] buffer, int offset, int count) => display.Write(generation, buffer.AsSpan(offset, count));
    /// <summary>
    /// Every read throws at once in this stub, unlike HidSharp's HidStream, which waits up to
    /// ReadTimeout for an input report and throws TimeoutException only then.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => throw new TimeoutException("The display sends no input reports here.");
}
