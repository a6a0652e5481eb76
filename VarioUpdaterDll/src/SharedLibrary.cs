/*
 * Finds USB HID devices by vendor id, gives them names, and drives them through mode switches,
 * bootloader entry, firmware writes and version queries. GetProductName checks the USB product id,
 * the product string and the serial number against each other. Its "N/A" results feed
 * IsRecognized, and its names feed the line, bootloader and device-line helpers. Device operations
 * each open their own stream through TryOpen rather than sharing one. Feature reports carry a
 * CRC-8 from ComputeCrc8 and use one of two layouts, chosen by GetDeviceMode from the product id.
 * Most I/O failures are caught and dropped, so callers see null, false, a partly filled result or
 * nothing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using HidSharp;

namespace VarioUpdaterDll;

public static class SharedLibrary
{
    /// <summary>
    /// Only HID devices with this vendor id are returned by ScanDevices.
    /// </summary>
    public const ushort vidRenmeTec = 0x0904;

    public const ushort productIdBootloader = 0x6200;
    public const ushort productIdApplication340 = 0x6201;
    public const ushort productIdApplication440 = 0x6001;
    public const ushort productIdApplication464 = 0x6004;
    public const ushort productIdApplication480 = 0x6005;
    public const ushort productIdVarioHid = 0x6301;

    private const byte reportIdentifier = 0;

    /// <summary>
    /// A match needs all three: the vendor id, the product id and a case-insensitive substring of
    /// the USB product name. DisplayName is what ScanNonUpdatableDevices reports.
    /// </summary>
    private record NonUpdatableProduct(int VendorId, int ProductId, string UsbNameContains, string DisplayName);

    private static readonly NonUpdatableProduct[] nonUpdatableProducts =
    [
        new(0x0403, 0xfe8e, "VarioPro2", "VarioPro2 80"),
    ];

    public static IEnumerable<HidDevice> ScanDevices()
    {
        return DeviceList.Local.GetHidDevices().Where(device => device.VendorID == vidRenmeTec);
    }

    public static List<string> ScanNonUpdatableDevices()
    {
        // Each connected USB device maps to the first entry that matches all three fields, or to
        // null. Nulls are dropped, so one device yields at most one name, and no matches give an
        // empty list rather than null.
        return UsbDeviceScanner.GetConnectedDevices()
            .Select(device => nonUpdatableProducts.FirstOrDefault(product =>
                product.VendorId == device.VendorId &&
                product.ProductId == device.ProductId &&
                device.ProductName.Contains(product.UsbNameContains, StringComparison.OrdinalIgnoreCase)))
            .Where(product => product != null)
            .Select(product => product!.DisplayName)
            .ToList();
    }

    /// <summary>
    /// Returns null instead of throwing when the device can't be opened. Callers test for null,
    /// then own the stream and must close it.
    /// </summary>
    public static HidStream? TryOpen(HidDevice device)
    {
        try
        {
            HidStream stream = device.Open();
            stream.ReadTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
            stream.WriteTimeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
            return stream;
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// A missing or unreadable string becomes "". The comparisons in GetProductName then fall
    /// through to NotRecognized instead of throwing.
    /// </summary>
    private static string TryGetUsbProductName(HidDevice device)
    {
        try { return device.GetProductName() ?? ""; }
        catch (Exception) { return ""; }
    }

    private static string TryGetUsbSerialNumber(HidDevice device)
    {
        try { return device.GetSerialNumber() ?? ""; }
        catch (Exception) { return ""; }
    }

    public static string GetProductName(HidDevice device)
    {
        // Bootloader ids are named only by their product string, and two different strings
        // collapse to the same bootloader name.
        if (device.ProductID == productIdBootloader)
        {
            string rawProductString = TryGetUsbProductName(device);
            if (rawProductString == "Vario 340 Bootloader" || rawProductString == "Vario Bootloader")
                return "Vario Bootloader";

            if (rawProductString == "Vario 430 Bootloader")
                return "Vario 4 Bootloader";

            return NotRecognized(rawProductString);
        }
        else
        {
            string productName = TryGetUsbProductName(device);
            string usbSerial = TryGetUsbSerialNumber(device);

            // Product ids outside the five known application ids are rejected before any string
            // checks.
            if (device.ProductID != productIdApplication340 &&
                device.ProductID != productIdApplication440 &&
                device.ProductID != productIdApplication464 &&
                device.ProductID != productIdApplication480 &&
                device.ProductID != productIdVarioHid)
                return NotRecognized(productName);

            if (productName == "Vario 340")
            {
                // This name is accepted only with its own legacy id, and no serial check is done
                // on this path.
                if (device.ProductID != productIdApplication340)
                    return NotRecognized(productName);

                return "Vario 340";
            }

            bool legacyVario4 = productName == "Vario 440" || productName == "Vario 464" || productName == "Vario 480";
            bool currentVario = productName == "VarioClassic" || productName == "VarioHID";

            if (!legacyVario4 && !currentVario)
                return NotRecognized(productName);

            // Both sides must agree. The HID name string requires productIdVarioHid, and the other
            // current name requires some other id; a mismatch either way is rejected.
            if (currentVario && (productName == "VarioHID") != (device.ProductID == productIdVarioHid))
                return NotRecognized(productName);

            string? derivedIdentity = null;

            // Shorter serials leave derivedIdentity null, which ends in NotRecognized below.
            // Characters 0–1 give the device code and characters 6–7 the family code; e.g. serial
            // "45ABCD64" gives ("45","64") and picks that switch arm.
            if (usbSerial.Length >= 8)
            {
                string familyCode = usbSerial.Substring(6, 2);
                string deviceCode = usbSerial.Substring(0, 2);

                derivedIdentity = (deviceCode, familyCode) switch
                {
                    ("44", "72") => "Vario 340",
                    ("46", "72") => "VarioHID 40",
                    ("45", "40") => "Vario 440",
                    ("45", "64") => "Vario 464",
                    ("45", "80") => "Vario 480",
                    _ => null
                };
            }

            if (derivedIdentity == null)
                return NotRecognized(productName);

            // A legacy name must equal the identity its serial yields, while the current names
            // accept any derived identity.
            if (legacyVario4 && productName != derivedIdentity)
                return NotRecognized(productName);

            // Each identity lists the product ids it may appear under, and productIdVarioHid is
            // allowed for all of them.
            bool productIdFits = derivedIdentity switch
            {
                "Vario 340" or "VarioHID 40" => device.ProductID == productIdApplication440 || device.ProductID == productIdApplication340 || device.ProductID == productIdVarioHid,
                "Vario 440" => device.ProductID == productIdApplication440 || device.ProductID == productIdVarioHid,
                "Vario 464" => device.ProductID == productIdApplication464 || device.ProductID == productIdVarioHid,
                "Vario 480" => device.ProductID == productIdApplication480 || device.ProductID == productIdVarioHid,
                _ => false
            };

            return productIdFits ? derivedIdentity : NotRecognized(productName);
        }
    }

    /// <summary>
    /// IsRecognized tests for this "N/A" prefix, so both must change together. Empty input gives
    /// plain "N/A".
    /// </summary>
    private static string NotRecognized(string productString)
    {
        if (!string.IsNullOrEmpty(productString))
            return "N/A (" + productString + ")";
        else
            return "N/A";
    }

    public static bool IsRecognized(string productName)
    {
        return !productName.StartsWith("N/A");
    }

    public static bool IsVario4Line(string productName)
    {
        return productName == "Vario 440" || productName == "Vario 464" || productName == "Vario 480";
    }

    public static bool IsVario3Line(string productName)
    {
        return productName == "Vario 340" || productName == "VarioHID 40";
    }

    public enum DeviceLine { Unknown, Vario3, Vario4 }

    /// <summary>
    /// Bootloader names map to a line as well, so a device in bootloader mode still gets a line.
    /// </summary>
    public static DeviceLine GetDeviceLine(string productName)
    {
        if (IsVario3Line(productName) || productName == "Vario Bootloader")
            return DeviceLine.Vario3;
        if (IsVario4Line(productName) || productName == "Vario 4 Bootloader")
            return DeviceLine.Vario4;
        return DeviceLine.Unknown;
    }

    /// <summary>
    /// These are sent as two bytes from BitConverter, so they go out in the machine's byte order.
    /// </summary>
    private const ushort cmdStartBootloader = 250;
    private const ushort cmdStartApplication = 170;

    public enum BrailleElementType { Unchanged = 0, Sc11 = 1, Sc11Old = 2 }

    public static bool IsBootloader(string productName)
    {
        return productName == "Vario Bootloader" || productName == "Vario 4 Bootloader";
    }

    public static bool IsLegacyVario340(HidDevice device)
    {
        return device.ProductID == productIdApplication340 && TryGetUsbProductName(device) == "Vario 340";
    }

    /// <summary>
    /// Minimum feature report lengths, used as thresholds against GetMaxFeatureReportLength.
    /// </summary>
    private enum FeatureReportLength
    {
        BootLoader = 9,
        ApplicationHidBraille = 17,
        ApplicationHidBaum = 54
    }

    public enum DeviceMode { Unknown, VarioClassicBrltty, VarioClassicClassic, VarioHID }

    /// <summary>
    /// The mode is inferred from the product id alone, with no I/O.
    /// </summary>
    public static DeviceMode GetDeviceMode(HidDevice device)
    {
        return device.ProductID switch
        {
            productIdApplication340 => DeviceMode.VarioClassicClassic,
            productIdApplication440 or productIdApplication464 or productIdApplication480 => DeviceMode.VarioClassicBrltty,
            productIdVarioHid => DeviceMode.VarioHID,
            _ => DeviceMode.Unknown
        };
    }

    /// <summary>
    /// These bytes go into the switch field of the feature report. Unknown throws
    /// ArgumentException.
    /// </summary>
    private static byte SwitchControlByte(DeviceMode target)
    {
        return target switch
        {
            DeviceMode.VarioHID => 3,
            DeviceMode.VarioClassicBrltty => 4,
            DeviceMode.VarioClassicClassic => 5,
            _ => throw new ArgumentException($"No switch target: {target}", nameof(target))
        };
    }

    /// <summary>
    /// Sends one feature report whose layout follows the device's current mode, not the target
    /// mode. Errors after opening are dropped, so the caller can't tell whether the switch
    /// happened.
    /// </summary>
    public static void SwitchProtocol(HidDevice device, DeviceMode target)
    {
        HidStream? stream = TryOpen(device);

        if (stream != null)
        {
            byte switchByte = SwitchControlByte(target);

            try
            {
                byte[] reportBuffer = new byte[stream.Device.GetMaxFeatureReportLength()];

                // HID layout: report id 0, four fixed header bytes, the switch byte at 15 and a
                // CRC at 16 over bytes 1 to length minus 2 ([1..^1]). For a 17-byte report that
                // covers bytes 1 through 15.
                if (GetDeviceMode(device) == DeviceMode.VarioHID)
                {
                    reportBuffer[0] = reportIdentifier;
                    reportBuffer[1] = 0x34;
                    reportBuffer[2] = 0x35;
                    reportBuffer[3] = 0x64;
                    reportBuffer[4] = 0xc8;
                    reportBuffer[15] = switchByte;
                    reportBuffer[16] = ComputeCrc8(reportBuffer[1..^1]);
                }
                else
                {
                    // Classic layout: report id 0x90, the switch byte at 52 and a CRC at 53 over
                    // bytes 1 through 52, because the range 1..53 excludes 53.
                    reportBuffer[0] = 0x90;
                    reportBuffer[52] = switchByte;
                    reportBuffer[53] = ComputeCrc8(reportBuffer[1..53]);
                }

                stream.SetFeature(reportBuffer);
            }
            catch (Exception)
            {
            }
            finally
            {
                stream.Close();
            }
        }
    }

    /// <summary>
    /// Unknown never reaches this method, because the caller writes 0 for it instead.
    /// </summary>
    private static byte ProtocolFieldValue(DeviceMode target)
    {
        return target switch
        {
            DeviceMode.VarioClassicBrltty => 1,
            DeviceMode.VarioHID => 2,
            DeviceMode.VarioClassicClassic => 3,
            _ => throw new ArgumentException($"No protocol field value: {target}", nameof(target))
        };
    }

    /// <summary>
    /// Sends two 0x90 reports. The first carries the config with byte 52 set to 0, and the second
    /// is otherwise empty with byte 52 set to 1.
    /// </summary>
    public static void SetPersistentConfigAndRestart(HidDevice device, DeviceMode protocol, BrailleElementType brailleElements)
    {
        HidStream? stream = TryOpen(device);

        if (stream != null)
        {
            try
            {
                int reportLength = stream.Device.GetMaxFeatureReportLength();

                // Devices with shorter reports get nothing. Returning here still runs the finally
                // block, which closes the stream.
                if (reportLength < (int)FeatureReportLength.ApplicationHidBaum)
                    return;

                byte[] configReport = new byte[reportLength];
                configReport[0] = 0x90;
                // The protocol goes at byte 21 and the braille element type at byte 22. Unknown
                // writes 0, and Unchanged is also 0.
                configReport[21] = protocol == DeviceMode.Unknown ? (byte)0 : ProtocolFieldValue(protocol);
                configReport[22] = (byte)brailleElements;
                configReport[52] = 0;
                configReport[53] = ComputeCrc8(configReport[1..53]);
                stream.SetFeature(configReport);

                byte[] startReport = new byte[reportLength];
                startReport[0] = 0x90;
                startReport[52] = 1;
                startReport[53] = ComputeCrc8(startReport[1..53]);
                stream.SetFeature(startReport);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Close is guarded so that a failure here isn't thrown out of the method.
                try { stream.Close(); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Devices on the classic protocol get the command on this stream. HID-mode devices are
    /// switched to classic mode instead, and their stream is closed first because SwitchProtocol
    /// opens its own.
    /// </summary>
    public static void StartBootloader(HidDevice device)
    {
        HidStream? stream = TryOpen(device);

        if (stream != null)
        {
            // Reads version info through a second, separate stream. Only its Protocol field,
            // derived from the product id, is used here.
            DeviceVersionInfo versionInfo = GetDeviceVersionInfo(device);

            if (versionInfo.Protocol == DeviceVersionInfo.DeviceProtocol.VarioClassic)
            {
                try
                {
                    // Written without a leading report id, unlike StartApplication.
                    stream.Write(BitConverter.GetBytes(cmdStartBootloader));
                }
                catch (Exception)
                {
                }
                finally
                {
                    stream.Close();
                }
            }
            else if (versionInfo.Protocol == DeviceVersionInfo.DeviceProtocol.VarioHID)
            {
                stream.Close();
                SwitchProtocol(device, DeviceMode.VarioClassicClassic);
            }
            else
            {
                stream.Close();
            }
        }
    }

    public static void StartApplication(HidDevice device)
    {
        HidStream? stream = TryOpen(device);

        if (stream != null)
        {
            try
            {
                // The bytes are report id 0 followed by the command's two bytes, three bytes in
                // all.
                byte[] commandData = BitConverter.GetBytes(cmdStartApplication).Prepend(reportIdentifier).ToArray();
                stream.Write(commandData);
            }
            catch (Exception)
            {
            }
            finally
            {
                stream.Close();
            }
        }
    }

    /// <summary>
    /// Returns true only when every block was written. It returns false if the device won't open or
    /// any write throws, and in that case earlier blocks have already been sent.
    /// </summary>
    public static bool FlashFirmware(HidDevice device, MemoryImage image, Action<int>? onProgress = null)
    {
        HidStream? stream = TryOpen(device);

        if (stream == null)
            return false;

        try
        {
            foreach (MemoryBlock block in image.GetBlocks())
            {
                // Each packet holds the value 1, the block's percent, its address (all in machine
                // byte order via BitConverter) and then the block data. Report id 0 is prepended
                // below.
                List<byte> data =
                [
                    .. BitConverter.GetBytes((ushort)1),
                    .. BitConverter.GetBytes(block.Percent),
                    .. BitConverter.GetBytes(block.Address),
                    .. block.Data
                ];

                byte[] cmdData = [.. data.Prepend(reportIdentifier)];

                stream.Write(cmdData);

                // Progress is reported after each write, using that block's percent.
                onProgress?.Invoke(block.Percent);
            }

            // The blocks carry percents below 100, so 100 is reported once every block is written.
            onProgress?.Invoke(100);

            return true;
        }
        catch (Exception)
        {
        }
        finally
        {
            stream.Close();
        }

        return false;
    }

    /// <summary>
    /// Bitwise CRC-8, most significant bit first, with polynomial 0xd5, start value 0 and no final
    /// XOR. Example: for {0x01} the bit shifts up seven times to 0x80, and the eighth shift gives
    /// (0x100 ^ 0xd5) truncated to a byte, which is 0xd5. Empty input returns 0.
    /// </summary>
    private static byte ComputeCrc8(byte[] data)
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

    /// <summary>
    /// Protocol is set from the product id before any I/O, so it is filled even when the device
    /// can't be opened or the reads fail. The other fields keep their defaults in that case.
    /// </summary>
    public static DeviceVersionInfo GetDeviceVersionInfo(HidDevice device)
    {
        DeviceVersionInfo info = new();
        DeviceMode mode = GetDeviceMode(device);

        info.Protocol = mode switch
        {
            DeviceMode.VarioClassicBrltty or DeviceMode.VarioClassicClassic => DeviceVersionInfo.DeviceProtocol.VarioClassic,
            DeviceMode.VarioHID => DeviceVersionInfo.DeviceProtocol.VarioHID,
            _ => DeviceVersionInfo.DeviceProtocol.Unknown
        };

        HidStream? stream = TryOpen(device);

        if (stream != null)
        {
            try
            {
                int configReportLength = stream.Device.GetMaxFeatureReportLength();

                // Non-HID modes with a report of at least 54 bytes use the long 0x56 report.
                // Otherwise, a known mode with at least 17 bytes uses the short report below.
                if (mode != DeviceMode.VarioHID && configReportLength >= (int)FeatureReportLength.ApplicationHidBaum)
                {
                    try
                    {
                        byte[] feature = new byte[configReportLength];
                        feature[0] = 0x56;
                        stream.GetFeature(feature);

                        byte hwRev = feature[1];

                        // The major version is byte 3 and the minor is byte 2. The firmware
                        // version likewise uses byte 5 and then byte 4, with build 0.
                        Version bootLoaderVersion = new(feature[3], feature[2]);

                        Version fwVersion = new(feature[5], feature[4], 0);

                        // Reads bytes 6 through 29 as ASCII, and Trim('\0') strips NULs from both
                        // ends.
                        string productDate = Encoding.ASCII.GetString(feature[6..30]).Trim('\0');

                        uint[] calibration =
                        [
                            BinaryPrimitives.ReadUInt32BigEndian(feature.AsSpan()[30..34]),
                            BinaryPrimitives.ReadUInt32BigEndian(feature.AsSpan()[34..38]),
                            BinaryPrimitives.ReadUInt32BigEndian(feature.AsSpan()[38..42]),
                            BinaryPrimitives.ReadUInt32BigEndian(feature.AsSpan()[42..46]),
                        ];

                        string serNo = Encoding.ASCII.GetString(feature[46..54]);

                        // Runs of whitespace are collapsed to one space before the exact parse.
                        // Timestamp is assigned first, so a date that fails to parse throws before
                        // any field is set and leaves them all unset.
                        info.Timestamp = DateTime.ParseExact(Regex.Replace(productDate, @"\s+", " "), "MMM d yyyy - HH:mm:ss", CultureInfo.InvariantCulture);
                        info.HardwareRevision = hwRev;
                        info.BootloaderVersion = bootLoaderVersion;
                        info.FirmwareVersion = fwVersion;
                        info.SerialNumber = serNo;
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (mode != DeviceMode.Unknown && configReportLength >= (int)FeatureReportLength.ApplicationHidBraille)
                {
                    try
                    {
                        byte[] featureReportBuffer = new byte[configReportLength];
                        // The request id is 0 in HID mode and 0xff in any other mode.
                        featureReportBuffer[0] = mode == DeviceMode.VarioHID ? (byte)0x00 : (byte)0xff;
                        stream.GetFeature(featureReportBuffer);

                        // The data is used only if the four fixed header bytes match and byte 16
                        // equals the CRC of bytes 1 through 15.
                        if (featureReportBuffer[1] == 0x34 &&
                            featureReportBuffer[2] == 0x35 &&
                            featureReportBuffer[3] == 0x64 &&
                            featureReportBuffer[4] == 0xc8 &&
                            featureReportBuffer[16] == ComputeCrc8(featureReportBuffer[1..16]))
                        {
                            info.FirmwareVersion = new Version(featureReportBuffer[13], featureReportBuffer[14], 0);
                            // The fallback reads bytes 5 and 6 as a little-endian number with at
                            // least four digits. Example: byte 5 = 0x10 and byte 6 = 0x00 give 16,
                            // shown as "0016".
                            info.SerialNumber = device.GetSerialNumber() ?? $"{featureReportBuffer[5] | (featureReportBuffer[6] << 8):D4}";
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    stream.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        return info;
    }
}
