/*
 * Plain data holder for a device's magic number, hardware revision, bootloader and firmware
 * versions, timestamp, serial number and protocol, with a one-line text summary.
 */
using System;

namespace VarioUpdaterDll;

public class DeviceVersionInfo
{
    public uint MagicNumber { get; set; }
    public byte HardwareRevision { get; set; }
    public Version? BootloaderVersion { get; set; }
    public Version? FirmwareVersion { get; set; }
    public DateTime? Timestamp { get; set; }
    public string? SerialNumber { get; set; }
    /// <summary>
    /// Stays Unknown (0) until a caller sets it.
    /// </summary>
    public DeviceProtocol Protocol { get; set; } = DeviceProtocol.Unknown;

    public enum DeviceProtocol
    {
        Unknown = 0,
        VarioClassic = 1,
        VarioHID = 2,
    }

    public override string ToString()
    {
        // Magic number, hardware revision and bootloader version are left out.
        return $"Firmware: {FirmwareVersion}, Timestamp: {Timestamp:yyyy-MM-dd HH:mm:ss}, SerialNumber: {SerialNumber}, Protocol: {Protocol}";
    }
}
