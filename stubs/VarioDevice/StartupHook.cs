// Stand-in for the Vario braille displays on the USB bus, which can't be had on these machines. A
// .NET startup hook (DOTNET_STARTUP_HOOKS), so the program runs unchanged: it replaces HidSharp's
// DeviceList.Local with simulated displays and points UsbDeviceScanner at a folder of its own.
// Settings: VARIO_DEVICE, VARIO_PLUG_AFTER and VARIO_BOOTLOADER_AFTER, as the README sets them out.
using System.Globalization;
using System.Reflection;
using HidSharp;
using VarioDevice;
using VarioUpdaterDll;

internal class StartupHook
{
    public static void Initialize()
    {
        List<SimulatedDisplay> displays = (Environment.GetEnvironmentVariable("VARIO_DEVICE") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(SimulatedDisplay.Parse)
            .ToList();
        var deviceList = new SimulatedDeviceList(displays, Seconds("VARIO_PLUG_AFTER", 2), Seconds("VARIO_BOOTLOADER_AFTER", 5));

        typeof(DeviceList).GetField("<Local>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, deviceList);
        UsbDeviceScanner.DevicesFolder = deviceList.UsbFolder;
    }

    private static TimeSpan Seconds(string name, double defaultSeconds)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        if (value == "never")
            return TimeSpan.MaxValue;
        return TimeSpan.FromSeconds(string.IsNullOrEmpty(value) ? defaultSeconds : double.Parse(value, CultureInfo.InvariantCulture));
    }
}

namespace VarioDevice
{
    /// <summary>
    /// The USB bus with the simulated displays: the HID ones for HidSharp, and a folder laid out like
    /// /sys/bus/usb/devices with a device folder for each display while it is plugged in.
    /// </summary>
    internal class SimulatedDeviceList : DeviceList
    {
        private readonly List<SimulatedDisplay> displays;
        private readonly Dictionary<string, string> writtenFolders = [];
        private readonly Timer timer;
        private bool closed;

        public SimulatedDeviceList(List<SimulatedDisplay> displays, TimeSpan plugAfter, TimeSpan bootloaderAfter)
        {
            this.displays = displays;
            DateTime start = DateTime.UtcNow;
            foreach (SimulatedDisplay display in displays)
                display.Schedule(start, plugAfter, bootloaderAfter);

            if (Directory.Exists(UsbFolder))
                Directory.Delete(UsbFolder, true);
            Directory.CreateDirectory(UsbFolder);
            Tick();
            timer = new Timer(_ => Tick(), null, 100, 100);
            // The folder stays as the bus is when the program ends, for whoever looks at it then.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                lock (writtenFolders)
                {
                    timer.Dispose();
                    Tick();
                    closed = true;
                }
            };
        }

        public string UsbFolder { get; } = Path.Combine(Path.GetTempPath(), $"vario-usb-{Environment.ProcessId}");

        public override bool AreDriversBeingInstalled => false;

        public override IEnumerable<Device> GetAllDevices()
        {
            return displays.Where(display => display.IsHid && display.IsPresent).Select(display => new SimulatedHidDevice(display)).ToList();
        }

        private void Tick()
        {
            lock (writtenFolders)
            {
                if (closed)
                    return;
                for (int i = 0; i < displays.Count; i++)
                {
                    SimulatedDisplay display = displays[i];
                    display.Update();
                    string folder = Path.Combine(UsbFolder, $"1-{i + 1}");
                    (int vendorId, int productId, string productName) = display.UsbIdentity;
                    string content = display.IsPresent ? $"{vendorId:x4}\n{productId:x4}\n{productName}" : "";
                    if (writtenFolders.GetValueOrDefault(folder, "") == content)
                        continue;

                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                    if (content != "")
                    {
                        // Written aside and moved in, so that a scan never sees a half-written device.
                        string newFolder = UsbFolder + ".new";
                        Directory.CreateDirectory(newFolder);
                        File.WriteAllText(Path.Combine(newFolder, "idVendor"), $"{vendorId:x4}\n");
                        File.WriteAllText(Path.Combine(newFolder, "idProduct"), $"{productId:x4}\n");
                        File.WriteAllText(Path.Combine(newFolder, "product"), productName + "\n");
                        Directory.Move(newFolder, folder);
                    }
                    writtenFolders[folder] = content;
                }
            }
        }
    }
}
