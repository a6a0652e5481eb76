/*
 * Checks that UsbDeviceScanner lists devices from a tree of per-device text files, and that
 * SharedLibrary reports the non-updatable ones. It does this by pointing the scanner's static
 * DevicesFolder at a temporary tree.
 */
using VarioUpdaterDll;

namespace VarioUpdater.Tests;

public class UsbDeviceScannerTests
{
    [Fact]
    public void ListsUsbDevicesAndFindsTheNonUpdatableOnes()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        void Device(string name, params (string File, string Text)[] files)
        {
            Directory.CreateDirectory(Path.Combine(folder, name));
            foreach ((string file, string text) in files)
                File.WriteAllText(Path.Combine(folder, name, file), text + "\n");
        }
        Device("1-1", ("idVendor", "0403"), ("idProduct", "fe8e"), ("product", "VarioPro2 80"));
        // This interface folder, whose name has a colon, is not listed as a device of its own:
        // four folders give three devices.
        Device("1-1:1.0", ("bInterfaceClass", "ff"));
        Device("1-2", ("idVendor", "0403"), ("idProduct", "fe8e"));
        Device("2-1", ("idVendor", "0904"), ("idProduct", "6201"), ("product", "Vario 340"));

        string defaultFolder = UsbDeviceScanner.DevicesFolder;
        UsbDeviceScanner.DevicesFolder = folder;
        try
        {
            // Ordinal sorting puts the unnamed device first and Vario 340 before VarioPro2 80,
            // because a space sorts before P.
            Assert.Equal(
                [new(0x0403, 0xfe8e, ""), new(0x0904, 0x6201, "Vario 340"), new(0x0403, 0xfe8e, "VarioPro2 80")],
                UsbDeviceScanner.GetConnectedDevices().OrderBy(device => device.ProductName, StringComparer.Ordinal).ToList<UsbDeviceScanner.UsbDevice>());
            Assert.Equal(["VarioPro2 80"], SharedLibrary.ScanNonUpdatableDevices());
        }
        finally
        {
            // DevicesFolder is static, so it is restored before the temporary tree is deleted,
            // even when an assertion fails.
            UsbDeviceScanner.DevicesFolder = defaultFolder;
            Directory.Delete(folder, true);
        }
    }
}
