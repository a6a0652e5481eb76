/*
 * Finds a single connected braille device over HID and waits until it is freshly plugged in. It
 * then flashes firmware embedded in the assembly and checks the version the device reports
 * afterwards. Each step is printed and spoken through Messenger. Vario4 devices take the
 * updateV4Firmware path, where the user must put the device into its bootloader by hand. Other
 * devices are switched to application mode and to the VarioHID protocol if needed, sent into the
 * bootloader by command, flashed, restarted, verified and returned to their original protocol. The
 * local functions share the captured device variable, which is replaced whenever the device
 * re-enumerates.
 */
using HidSharp;
using System.Reflection;
using VarioUpdaterCmd;
using VarioUpdaterCmd.Properties;
using VarioUpdaterDll;
using static VarioUpdaterDll.SharedLibrary;

internal class Program
{
    private static void Main(string[] args)
    {
        // The verbose flag only adds output of the firmware image and version details; the full
        // argument list also goes to Messenger.
        bool verbose = args.Contains("--verbose");
        Messenger messenger = new Messenger(args);
        string programVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? string.Empty;
        messenger.WriteAndSpeakLine(Resources.ProgramStart, programVersion);


        // Every local function reads and reassigns this variable, because each bootloader start,
        // application start or protocol switch makes the device enumerate again under a new
        // HidDevice.
        HidDevice device;
        // Starting at -1 lets LogProgress draw the very first report, including 0%.
        int lastPercent = -1;
        // Environment.Exit raises ProcessExit, so the closing message is spoken after every exit
        // code as well as after a normal return from Main.
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            messenger.WriteAndSpeakLineFinal(Resources.ProgramEnd);
        };
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            messenger.WriteAndSpeakLine(Resources.UnexpectedError);
            // Exit here also triggers the ProcessExit handler above.
            Environment.Exit(-1);
        };
        messenger.WriteAndSpeakLine(Resources.Introduction);
        messenger.WriteAndSpeakLine(Resources.Preparation);
        // Callers never get null: zero or several recognized devices end the process with -1.
        HidDevice findExactlyOneDevice()
        {
            List<HidDevice> candidates = FindDevices();
            if (candidates.Count == 0)
            {
                messenger.WriteAndSpeakLine(Resources.NoDevice);
                Environment.Exit(-1);
            }
            if (candidates.Count > 1)
            {
                messenger.WriteAndSpeakLine(Resources.MultipleDevices);
                Environment.Exit(-1);
            }
            return candidates[0];
        }
        // Set once the device is in application mode and before any protocol switch;
        // RestoreApplicationProtocol compares against it.
        DeviceMode originalMode;

        void updateV4Firmware()
        {
            // A device found in bootloader mode is first started as an application so its
            // installed version can be read.
            if (SharedLibrary.IsBootloader(SharedLibrary.GetProductName(device)))
            {
                SharedLibrary.StartApplication(device);
                device = waitForApplication();
            }
            messenger.WriteAndSpeakLine(Resources.DeviceFound, SharedLibrary.GetProductName(device));
            // The Vario4 firmware entry is looked up by a fixed key, not by the connected product
            // name.
            FirmwareFileVersionInfo? newVersionInfo = FirmwareFileVersionInfo.GetVersionInfo("Vario4");
            if (newVersionInfo == null)
            {
                messenger.WriteAndSpeakLine(Resources.NotSuitableProduct);
                Environment.Exit(-1);
            }
            Version fileVersion = newVersionInfo.FileVersion;
            Stream? resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(newVersionInfo.FileName);
            if (resourceStream == null)
            {
                messenger.WriteAndSpeakLine(Resources.FirmwareFileNotFound);
                Environment.Exit(-1);
            }
            MemoryImage memoryImage = new MemoryImage();
            try
            {
                memoryImage.ReadStream(resourceStream);
            }
            catch (Exception)
            {
                messenger.WriteAndSpeakLine(Resources.FirmwareFileNotFound);
                Environment.Exit(-1);
            }
            if (verbose)
            {
                messenger.WriteAndSpeakLine(Resources.FirmwareImage, memoryImage);
            }
            // Used only for the message: when no version can be read, the user is told the
            // installed version is below 3.6.
            Version legacyProtocolVersion = new Version(3, 6);
            Version? installedVersion = SharedLibrary.GetDeviceVersionInfo(device).FirmwareVersion;
            if (installedVersion != null)
            {
                messenger.WriteAndSpeakLine(Resources.InstalledVersion, installedVersion.ToString(2));
            }
            else
            {
                messenger.WriteAndSpeakLine(Resources.InstalledVersionBelow, legacyProtocolVersion.ToString(2));
            }
            // An unreadable version does not stop the update; only a readable version at or above
            // the file version ends here with exit code 0.
            if (installedVersion != null && installedVersion >= fileVersion)
            {
                messenger.WriteAndSpeakLine(Resources.UpToDate);
                Environment.Exit(0);
            }
            // The user has 90 s to enter the bootloader, with the instruction repeated after every
            // 10 s of silence.
            TimeSpan speechCheckPeriod = TimeSpan.FromSeconds(10);
            TimeSpan speechCheckInterval = TimeSpan.FromSeconds(10);
            TimeSpan speechLingeringTime = TimeSpan.FromSeconds(20);
            DateTime speechDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
            DateTime? nextSpeechCheckDeadline = null;
            DateTime nextSpeechDeadline = DateTime.UtcNow;
            bool shownInstruction = false;
            HidDevice? bootloader = null;
            // Polls every 500 ms while the 90 s last. Afterwards it keeps polling every 250 ms,
            // allowing up to 20 s more while speech continues, then a single 10 s grace period. If
            // nothing is speaking at 90 s, the search ends at about 100 s with bootloader still
            // null.
            while (true)
            {
                HidDevice? candidate = FindOneBootloader(DeviceLine.Vario4);
                if (candidate != null)
                {
                    bootloader = candidate;
                    break;
                }
                if (DateTime.UtcNow >= speechDeadline)
                {
                    if (messenger.IsSpeaking && DateTime.UtcNow < speechDeadline + speechLingeringTime)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(250));
                        continue;
                    }
                    nextSpeechCheckDeadline ??= DateTime.UtcNow + speechCheckInterval;
                    if (DateTime.UtcNow >= nextSpeechCheckDeadline)
                    {
                        break;
                    }
                    Thread.Sleep(TimeSpan.FromMilliseconds(250));
                    continue;
                }
                else
                {
                    if (!messenger.IsSpeaking && DateTime.UtcNow >= nextSpeechDeadline)
                    {
                        // The first reminder is printed and spoken; later ones are only spoken, so
                        // the console shows the instruction once.
                        if (shownInstruction)
                        {
                            messenger.SpeakAsync(Resources.PleaseEnterBootloader);
                        }
                        else
                        {
                            messenger.WriteAndSpeakLineAsync(Resources.PleaseEnterBootloader);
                        }
                        shownInstruction = true;
                        nextSpeechDeadline = DateTime.UtcNow + speechCheckPeriod;
                    }
                    // Pushing the deadline while speech runs makes the 10 s gap count from the end
                    // of speech, not from its start.
                    if (messenger.IsSpeaking)
                    {
                        nextSpeechDeadline = DateTime.UtcNow + speechCheckPeriod;
                    }
                }
                Thread.Sleep(TimeSpan.FromMilliseconds(500));
            }
            // Any reminder still queued is cancelled before the result is announced.
            messenger.CancelSpeech();
            if (bootloader == null)
            {
                messenger.WriteAndSpeakLine(Resources.BootloaderNotEntered);
                Environment.Exit(-1);
            }
            device = bootloader;
            messenger.WriteAndSpeakLine(Resources.DeviceFound, SharedLibrary.GetProductName(device));
            messenger.WriteAndSpeakLine(Resources.Warning);
            // The bootloader must stay openable for 4 s before flashing starts, or the process
            // exits.
            WaitForSafeFlash(DeviceLine.Vario4);
            // FlashFirmware reports progress through LogProgress; a false result exits before any
            // restart is attempted.
            if (!SharedLibrary.FlashFirmware(device, memoryImage, LogProgress))
            {
                messenger.WriteAndSpeakLine(Resources.FlashFailedContactDealer);
                Environment.Exit(-1);
            }
            SharedLibrary.StartApplication(device);
            device = waitForApplication();
            DeviceVersionInfo firmwareVersionInfo = SharedLibrary.GetDeviceVersionInfo(device);
            if (firmwareVersionInfo.FirmwareVersion == null)
            {
                messenger.WriteAndSpeakLine(Resources.UpdateNotVerifiable);
                Environment.Exit(-1);
            }
            messenger.WriteAndSpeakLine(Resources.InstalledVersion, firmwareVersionInfo.FirmwareVersion.ToString(2));
            // An equal or newer reported version counts as success.
            if (firmwareVersionInfo.FirmwareVersion < fileVersion)
            {
                messenger.WriteAndSpeakLine(Resources.Failed);
                Environment.Exit(-1);
            }
            messenger.WriteAndSpeakLine(Resources.Succeeded);
        }
        HidDevice waitForApplication()
        {
            // Waits up to 10 s for exactly one recognized device that is not in bootloader mode.
            // Otherwise it falls back to findExactlyOneDevice, which may return a device still in
            // the bootloader or exit.
            return FindOneDevice(TimeSpan.FromSeconds(10), candidate => !SharedLibrary.IsBootloader(SharedLibrary.GetProductName(candidate))) ?? findExactlyOneDevice();
        }

        // Uses the same timing scheme as the bootloader wait, but here it waits for the device to
        // be connected.
        TimeSpan speechCheckPeriod = TimeSpan.FromSeconds(10);
        TimeSpan speechCheckInterval = TimeSpan.FromSeconds(10);
        TimeSpan speechLingeringTime = TimeSpan.FromSeconds(20);
        DateTime speechDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        DateTime? nextSpeechCheckDeadline = null;
        DateTime nextSpeechDeadline = DateTime.UtcNow + speechCheckPeriod;
        bool firstAnnounce = true;
        HashSet<string> spokenInstructions = new HashSet<string>();
        string? lastAnnounced = null;
        // A device counts as fresh only when exactly one appears after a scan that found none, so
        // a device plugged in at start must be reconnected. Several devices clear the flag: scans
        // of 0, 2, 1 do not break, while 0, 1 does.
        bool sawNoDevice = false;
        bool freshlyConnected = false;
        KnownDevice? freshlyConnectedDevice = null;
        while (true)
        {
            List<KnownDevice> known = ScanDevices();
            if (known.Count == 0)
            {
                sawNoDevice = true;
            }
            else if (known.Count > 1)
            {
                sawNoDevice = false;
            }
            else if (sawNoDevice)
            {
                freshlyConnectedDevice = known[0];
                freshlyConnected = true;
                break;
            }
            if (DateTime.UtcNow >= speechDeadline)
            {
                if (messenger.IsSpeaking && DateTime.UtcNow < speechDeadline + speechLingeringTime)
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(250));
                    continue;
                }
                nextSpeechCheckDeadline ??= DateTime.UtcNow + speechCheckInterval;
                if (DateTime.UtcNow >= nextSpeechCheckDeadline)
                {
                    break;
                }
                Thread.Sleep(TimeSpan.FromMilliseconds(250));
                continue;
            }
            else
            {
                // With nothing connected, the user is asked to connect now; otherwise the
                // instruction lists every product name, including non-updatable ones.
                string currentInstruction = known.Count == 0
                    ? Resources.PleaseConnectDeviceNow
                    : string.Format(known.Count == 1 ? Resources.ConnectedDeviceSingle : Resources.ConnectedDevicesMultiple,
                        string.Join(", ", known.Select(knownDevice => knownDevice.ProductName)));
                // The first announcement is made at once when nothing is connected, otherwise
                // after 10 s. A changed text is announced immediately, even during speech. An
                // unchanged text repeats after 10 s of silence.
                bool announce = false;
                if (firstAnnounce)
                {
                    if (known.Count == 0 || DateTime.UtcNow >= nextSpeechDeadline)
                    {
                        firstAnnounce = false;
                        announce = true;
                    }
                }
                else if (currentInstruction != lastAnnounced)
                {
                    announce = true;
                }
                else if (!messenger.IsSpeaking && DateTime.UtcNow >= nextSpeechDeadline)
                {
                    announce = true;
                }
                if (announce)
                {
                    lastAnnounced = currentInstruction;
                    // HashSet.Add returns true only for a text not seen before, so each distinct
                    // instruction is printed once and only spoken on repeats.
                    if (spokenInstructions.Add(currentInstruction))
                    {
                        messenger.WriteAndSpeakLineAsync(currentInstruction);
                    }
                    else
                    {
                        messenger.SpeakAsync(currentInstruction);
                    }
                    nextSpeechDeadline = DateTime.UtcNow + speechCheckPeriod;
                }
                if (messenger.IsSpeaking)
                {
                    nextSpeechDeadline = DateTime.UtcNow + speechCheckPeriod;
                }
            }
            Thread.Sleep(TimeSpan.FromMilliseconds(500));
        }
        messenger.CancelSpeech();
        // Only the fresh-connection break sets this flag; leaving the loop on timeout exits with
        // -1.
        if (!freshlyConnected)
        {
            messenger.WriteAndSpeakLine(Resources.NoFreshlyConnectedDevice);
            Environment.Exit(-1);
        }
        // A null Hid marks an entry that came from ScanNonUpdatableDevices.
        if (freshlyConnectedDevice != null && freshlyConnectedDevice.Hid == null)
        {
            messenger.WriteAndSpeakLine(Resources.ProductNotUpdatable, freshlyConnectedDevice.ProductName);
            Environment.Exit(-1);
        }
        // Rescans rather than reusing the stored entry, and exits if the recognized list no longer
        // holds exactly one device.
        device = findExactlyOneDevice();
        if (SharedLibrary.GetDeviceLine(SharedLibrary.GetProductName(device)) == DeviceLine.Vario4)
        {
            // On success updateV4Firmware returns, and Main ends here.
            updateV4Firmware();
            return;
        }
        if (SharedLibrary.IsBootloader(SharedLibrary.GetProductName(device)))
        {
            messenger.WriteAndSpeakLine(Resources.SwitchApplicationMode);
            SharedLibrary.StartApplication(device);
            device = waitForApplication();
        }
        messenger.WriteAndSpeakLine(Resources.DeviceFound, SharedLibrary.GetProductName(device));
        originalMode = SharedLibrary.GetDeviceMode(device);
        // Read while the device is still in application mode, before any switching or flashing.
        bool is340 = SharedLibrary.IsLegacyVario340(device);
        SwitchApplicationProtocol();

        FirmwareFileVersionInfo? versionInfo = FirmwareFileVersionInfo.GetVersionInfo(SharedLibrary.GetProductName(device));
        if (versionInfo == null)
        {
            // Early exits after the protocol switch put the device back into originalMode before
            // reporting.
            RestoreApplicationProtocol();
            messenger.WriteAndSpeakLine(Resources.NotSuitableProduct);
            Environment.Exit(-1);
        }
        DeviceVersionInfo oldFirmwareVersionInfo = SharedLibrary.GetDeviceVersionInfo(device);
        if (verbose)
        {
            messenger.WriteAndSpeakLine(Resources.VersionInfo, oldFirmwareVersionInfo);
        }
        if (oldFirmwareVersionInfo.FirmwareVersion == null)
        {
            RestoreApplicationProtocol();
            messenger.WriteAndSpeakLine(Resources.VersionNotReadable);
            Environment.Exit(-1);
        }
        messenger.WriteAndSpeakLine(Resources.InstalledVersion, oldFirmwareVersionInfo.FirmwareVersion.ToString(2));
        // An installed 1.8 is refused with -1. With a file version of 2.1, an installed 2.1 exits
        // with 0 as up to date.
        Version oldProtocolVersion = new Version(1, 9, 0);
        Version newProtocolVersion = new Version(2, 0, 0);
        Version installedVersion = oldFirmwareVersionInfo.FirmwareVersion;
        Version newFileVersion = versionInfo.FileVersion;
        if (installedVersion < oldProtocolVersion)
        {
            RestoreApplicationProtocol();
            messenger.WriteAndSpeakLine(Resources.NotSuitableVersion);
            Environment.Exit(-1);
        }
        else if (installedVersion >= newFileVersion)
        {
            RestoreApplicationProtocol();
            messenger.WriteAndSpeakLine(Resources.UpToDate);
            Environment.Exit(0);
        }
        Stream? firmwareResource = Assembly.GetExecutingAssembly().GetManifestResourceStream(versionInfo.FileName);
        MemoryImage memoryImage = new MemoryImage();
        if (firmwareResource == null)
        {
            messenger.WriteAndSpeakLine(Resources.FirmwareFileNotFound);
            Environment.Exit(-1);
        }
        try
        {
            memoryImage.ReadStream(firmwareResource);
        }
        catch (Exception)
        {
            messenger.WriteAndSpeakLine(Resources.FirmwareFileNotFound);
            Environment.Exit(-1);
        }
        if (verbose)
        {
            messenger.WriteAndSpeakLine(Resources.FirmwareImage, memoryImage);
        }
        // The bootloader is started by command, then exactly one Vario3 bootloader must appear
        // within 4 s.
        SharedLibrary.StartBootloader(device);
        HidDevice? hidDevice = FindOneBootloader(DeviceLine.Vario3, TimeSpan.FromSeconds(4));
        if (hidDevice != null)
        {
            device = hidDevice;
        }
        else
        {
            messenger.WriteAndSpeakLine(Resources.BootloaderNotFound);
            Environment.Exit(-1);
        }
        messenger.WriteAndSpeakLine(Resources.Warning);
        WaitForSafeFlash(DeviceLine.Vario3);
        messenger.WriteAndSpeakLine(Resources.Updating);
        if (!SharedLibrary.FlashFirmware(device, memoryImage, LogProgress))
        {
            messenger.WriteAndSpeakLine(Resources.FlashFailedContactDealer);
            Environment.Exit(-1);
        }
        SharedLibrary.StartApplication(device);
        device = waitForApplication();
        // Passing true makes a failed switch report an unverifiable update instead of a protocol
        // failure.
        SwitchApplicationProtocol(true);
        if (verbose)
        {
            messenger.WriteAndSpeakLine(Resources.DeviceFound, SharedLibrary.GetProductName(device));
        }
        DeviceVersionInfo newFirmwareVersionInfo = SharedLibrary.GetDeviceVersionInfo(device);
        if (verbose)
        {
            messenger.WriteAndSpeakLine(Resources.VersionInfo, newFirmwareVersionInfo);
        }
        if (newFirmwareVersionInfo.FirmwareVersion == null)
        {
            messenger.WriteAndSpeakLine(Resources.UpdateNotVerifiable);
            Environment.Exit(-1);
        }
        messenger.WriteAndSpeakLine(Resources.InstalledVersion, newFirmwareVersionInfo.FirmwareVersion.ToString(2));
        if (newFirmwareVersionInfo.FirmwareVersion < newFileVersion)
        {
            messenger.WriteAndSpeakLine(Resources.Failed);
            Environment.Exit(-1);
        }
        // The original protocol is restored before the persistent configuration is written.
        RestoreApplicationProtocol();
        if (is340)
        {
            // The element type depends on the version installed before the update: devices that
            // started below 2.0.0 get Sc11Old, all others Sc11.
            SharedLibrary.SetPersistentConfigAndRestart(device, DeviceMode.VarioHID, installedVersion < newProtocolVersion ? BrailleElementType.Sc11Old : BrailleElementType.Sc11);
        }
        messenger.WriteAndSpeakLine(Resources.Succeeded);
        // Returns true only when exactly one recognized device is a bootloader of the expected
        // line and can be opened. It closes the test stream and stores the fresh handle in device.
        bool IsBootloaderOpenable(DeviceLine expectedLine)
        {
            HidDevice? candidate = FindOneBootloader(expectedLine);
            if (candidate == null)
            {
                return false;
            }
            HidStream? result = SharedLibrary.TryOpen(candidate);
            if (result == null)
            {
                return false;
            }
            result.Close();
            device = candidate;
            return true;
        }

        // Checks about every 250 ms for 4 s; a single failed check exits with -1 before any
        // firmware is written.
        void WaitForSafeFlash(DeviceLine expectedLine)
        {
            DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(4);
            while (DateTime.UtcNow < deadline)
            {
                if (!IsBootloaderOpenable(expectedLine))
                {
                    messenger.WriteAndSpeakLine(Resources.ConnectionLostBeforeFlash);
                    Environment.Exit(-1);
                }
                Thread.Sleep(TimeSpan.FromMilliseconds(250));
            }
        }
        void SwitchApplicationProtocol(bool firmwareWritten = false)
        {
            // Only a Vario3 device in VarioClassicBrltty mode is switched; every other device is
            // left as it is.
            if (SharedLibrary.GetDeviceMode(device) == DeviceMode.VarioClassicBrltty && SharedLibrary.GetDeviceLine(SharedLibrary.GetProductName(device)) == DeviceLine.Vario3)
            {
                SharedLibrary.SwitchProtocol(device, DeviceMode.VarioHID);
                // Waits up to 10 s for the device to come back outside classic mode, falling back
                // to findExactlyOneDevice.
                device = FindOneDevice(TimeSpan.FromSeconds(10), candidate => SharedLibrary.GetDeviceMode(candidate) != DeviceMode.VarioClassicBrltty) ?? findExactlyOneDevice();
                if (SharedLibrary.GetDeviceMode(device) == DeviceMode.VarioClassicBrltty)
                {
                    messenger.WriteAndSpeakLine(firmwareWritten ? Resources.UpdateNotVerifiable : Resources.ProtocolSwitchFailed);
                    Environment.Exit(-1);
                }
            }
        }
        void RestoreApplicationProtocol()
        {
            // Does nothing when the original mode is Unknown or already active.
            if (originalMode != DeviceMode.Unknown && SharedLibrary.GetDeviceMode(device) != originalMode)
            {
                SharedLibrary.SwitchProtocol(device, originalMode);
                // If the device does not reappear within 10 s, the old handle is kept and no error
                // is reported.
                HidDevice? restored = FindOneDevice(TimeSpan.FromSeconds(10), candidate => SharedLibrary.GetDeviceMode(candidate) == originalMode);
                if (restored != null)
                {
                    device = restored;
                }
            }
        }
        void LogProgress(int percent)
        {
            // Only rising percentages are drawn. lastPercent is updated on every call, so after a
            // drop later increases are shown again.
            if (percent > lastPercent)
            {
                // The bar is 50 characters wide with integer scaling: 37% gives 37*50/100 = 18
                // hashes and 32 dashes.
                int nrHashes = percent * 50 / 100;
                string line = $"[{new string('#', nrHashes)}{new string('-', 50 - nrHashes)}] {percent}%";
                if (percent % 2 == 0)
                {
                    // A leading carriage return redraws the bar in place; only even percentages
                    // are drawn, and multiples of 20 are also spoken.
                    messenger.Write("\r" + line);
                }
                if (percent % 20 == 0)
                {
                    messenger.SpeakAsync($"{percent}%");
                }
                if (percent == 100)
                {
                    // Ends the redrawn line at 100% so later output starts on a new line.
                    messenger.WriteLine("");
                }
            }
            lastPercent = percent;
        }

    }
    /// <summary>
    /// Filters the HID scan to recognized product names; every count of devices in this program
    /// uses this list.
    /// </summary>
    internal static List<HidDevice> FindDevices()
    {
        return SharedLibrary.ScanDevices().Where(candidate => SharedLibrary.IsRecognized(SharedLibrary.GetProductName(candidate))).ToList();
    }

    /// <summary>
    /// Combines updatable HID devices with names from ScanNonUpdatableDevices, which carry a null
    /// Hid.
    /// </summary>
    internal static List<KnownDevice> ScanDevices()
    {
        List<KnownDevice> devices = FindDevices().Select(hid => new KnownDevice(SharedLibrary.GetProductName(hid), hid)).ToList();
        devices.AddRange(SharedLibrary.ScanNonUpdatableDevices().Select(name => new KnownDevice(name, null)));
        return devices;
    }

    /// <summary>
    /// Takes a single snapshot and returns null when there are zero or several recognized devices,
    /// or when the only one is not a bootloader of the given line.
    /// </summary>
    internal static HidDevice? FindOneBootloader(DeviceLine expectedLine)
    {
        List<HidDevice> candidates = FindDevices();
        if (candidates.Count != 1)
        {
            return null;
        }
        string productName = SharedLibrary.GetProductName(candidates[0]);
        if (SharedLibrary.IsBootloader(productName) && SharedLibrary.GetDeviceLine(productName) == expectedLine)
        {
            return candidates[0];
        }
        return null;
    }

    /// <summary>
    /// Polls every 250 ms until exactly one recognized device passes the predicate; returns null on
    /// timeout, and a zero timeout returns null without scanning.
    /// </summary>
    internal static HidDevice? FindOneDevice(TimeSpan timeout, Func<HidDevice, bool> isExpected)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            List<HidDevice> candidates = FindDevices();
            if (candidates.Count == 1 && isExpected(candidates[0]))
            {
                return candidates[0];
            }
            Thread.Sleep(TimeSpan.FromMilliseconds(250));
        }
        return null;
    }

    /// <summary>
    /// Repeats the single-snapshot check every 250 ms until it finds one device or the timeout
    /// passes.
    /// </summary>
    internal static HidDevice? FindOneBootloader(DeviceLine expectedLine, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            HidDevice? candidate = FindOneBootloader(expectedLine);
            if (candidate != null)
            {
                return candidate;
            }
            Thread.Sleep(TimeSpan.FromMilliseconds(250));
        }
        return null;
    }
}
/// <summary>
/// Hid is null for devices that are listed by name but cannot be updated.
/// </summary>
internal record KnownDevice(string ProductName, HidDevice? Hid);
