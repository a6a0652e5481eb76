using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace VarioUpdaterDll;

/// <summary>
/// Lists the connected USB devices, HID or not, from the folder in which Linux shows each of them
/// with its idVendor, idProduct and product files. Where that folder doesn't exist, none is found.
/// </summary>
public static class UsbDeviceScanner
{
    public record UsbDevice(int VendorId, int ProductId, string ProductName);

    public static string DevicesFolder { get; set; } = "/sys/bus/usb/devices";

    public static List<UsbDevice> GetConnectedDevices()
    {
        List<UsbDevice> devices = [];

        if (!Directory.Exists(DevicesFolder))
            return devices;

        foreach (string folder in Directory.GetDirectories(DevicesFolder))
        {
            // Interfaces have folders of their own without idVendor; they are passed over.
            string vendorFile = Path.Combine(folder, "idVendor");
            string productIdFile = Path.Combine(folder, "idProduct");
            if (!File.Exists(vendorFile) || !File.Exists(productIdFile))
                continue;

            try
            {
                string productFile = Path.Combine(folder, "product");
                devices.Add(new UsbDevice(
                    int.Parse(File.ReadAllText(vendorFile).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(File.ReadAllText(productIdFile).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    File.Exists(productFile) ? File.ReadAllText(productFile).Trim() : ""));
            }
            catch (Exception)
            {
                // A device that is unplugged while it is read is left out.
            }
        }

        return devices;
    }
}
