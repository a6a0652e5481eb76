/*
 * Checks how SharedLibrary names displays and reads their version record, using in-memory HidSharp
 * devices instead of hardware. Display reports a fixed vendor ID and a chosen product ID, product
 * string and serial, and passes each feature-report read to a callback that fills the buffer. The
 * version test supplies a well-formed record, one with an impossible date, and a HID reply with a
 * bad CRC.
 */
using System.Text;
using HidSharp;
using VarioUpdaterDll;
using static VarioUpdaterDll.SharedLibrary;

namespace VarioUpdater.Tests;

public class SharedLibraryTests
{
    /// <summary>
    /// The test's own display: its USB identity, and the feature report it answers (none: it throws).
    /// </summary>
    private class Display(int productId, string productName, string serialNumber = "", int featureLength = 54, Action<byte[]>? answer = null) : HidDevice
    {
        public override int VendorID => vidRenmeTec;
        public override int ProductID => productId;
        public override int ReleaseNumberBcd => 0;
        public override string DevicePath => productName;
        public override string GetFileSystemName() => DevicePath;
        public override int GetMaxInputReportLength() => featureLength;
        public override int GetMaxOutputReportLength() => featureLength;
        public override int GetMaxFeatureReportLength() => featureLength;
        public override string GetProductName(GetStringFlags flags) => productName;
        public override string GetSerialNumber(GetStringFlags flags) => serialNumber;
        /// <summary>
        /// Opening gives a stream whose feature reads call answer, which ignores offset and count
        /// and fills the buffer from index 0; without an answer, every feature read throws
        /// IOException.
        /// </summary>
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new Stream(this, answer ?? (_ => throw new IOException()));

        private class Stream(Display display, Action<byte[]> answer) : HidStream(display)
        {
            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
            public override void GetFeature(byte[] buffer, int offset, int count) => answer(buffer);
            public override void SetFeature(byte[] buffer, int offset, int count) { }
            /// <summary>
            /// Reads always time out, and writes and SetFeature are discarded, so only GetFeature
            /// carries data.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => throw new TimeoutException();
            public override void Write(byte[] buffer, int offset, int count) { }
        }
    }

    [Fact]
    public void NamesDisplaysByUsbNameIdAndSerial()
    {
        Assert.Equal("Vario 340", GetProductName(new Display(productIdApplication340, "Vario 340")));
        Assert.Equal("VarioHID 40", GetProductName(new Display(productIdApplication440, "VarioClassic", "46000072")));
        Assert.Equal("Vario 464", GetProductName(new Display(productIdVarioHid, "VarioHID", "45000064")));
        // When product ID, USB name and serial disagree, the result is N/A with the USB name in
        // brackets, as in the next two lines.
        Assert.Equal("N/A (Vario 464)", GetProductName(new Display(productIdApplication440, "Vario 464", "45000064")));
        Assert.Equal("N/A (Vario 464)", GetProductName(new Display(productIdApplication464, "Vario 464", "45000040")));
        Assert.Equal("N/A (VarioHID)", GetProductName(new Display(productIdApplication440, "VarioHID", "46000072")));
        Assert.Equal("Vario Bootloader", GetProductName(new Display(productIdBootloader, "Vario 340 Bootloader")));
        Assert.Equal("Vario 4 Bootloader", GetProductName(new Display(productIdBootloader, "Vario 430 Bootloader")));

        // The resulting names are then classified: N/A names are not recognized, bootloader names
        // are detected, and each name maps to a device line, with Unknown for N/A.
        Assert.False(IsRecognized("N/A (Vario 464)"));
        Assert.True(IsRecognized("Vario 464"));
        Assert.Equal(DeviceLine.Vario3, GetDeviceLine("Vario Bootloader"));
        Assert.Equal(DeviceLine.Vario3, GetDeviceLine("VarioHID 40"));
        Assert.Equal(DeviceLine.Vario4, GetDeviceLine("Vario 4 Bootloader"));
        Assert.Equal(DeviceLine.Unknown, GetDeviceLine("N/A"));
        Assert.True(IsBootloader("Vario 4 Bootloader"));
        Assert.False(IsBootloader("Vario 480"));
    }

    /// <summary>
    /// Builds a callback that checks the first byte of the requested report, then fills in version
    /// bytes, an ASCII date at offset 6 and an ASCII serial at offset 46.
    /// </summary>
    private static Action<byte[]> VersionRecord(string date) => report =>
    {
        Assert.Equal(0x56, report[0]);
        report[1] = 3;
        report[2] = 5;
        report[3] = 1;
        report[4] = 1;
        report[5] = 2;
        Encoding.ASCII.GetBytes(date).CopyTo(report, 6);
        Encoding.ASCII.GetBytes("44000072").CopyTo(report, 46);
    };

    [Fact]
    public void ReadsTheVersionRecordOnlyWhenItIsWhole()
    {
        // From these bytes the record yields firmware 2.1.0, bootloader 1.5, the date and time
        // parsed from the text, and the VarioClassic protocol.
        DeviceVersionInfo info = GetDeviceVersionInfo(new Display(productIdApplication340, "Vario 340", answer: VersionRecord("Mar  4 2023 - 10:05:00")));
        Assert.Equal(new Version(2, 1, 0), info.FirmwareVersion);
        Assert.Equal(new Version(1, 5), info.BootloaderVersion);
        Assert.Equal(new DateTime(2023, 3, 4, 10, 5, 0), info.Timestamp);
        Assert.Equal("44000072", info.SerialNumber);
        Assert.Equal(DeviceVersionInfo.DeviceProtocol.VarioClassic, info.Protocol);

        // Day 44 cannot be parsed, and the whole record is then dropped, not just the timestamp:
        // there is no firmware version, the hardware revision is zero and there is no serial.
        info = GetDeviceVersionInfo(new Display(productIdApplication340, "Vario 340", answer: VersionRecord("Mar 44 2023 - 10:05:00")));
        Assert.Null(info.FirmwareVersion);
        Assert.Equal(0, info.HardwareRevision);
        Assert.Null(info.SerialNumber);

        // A HID reply with the right header but a wrong CRC.
        info = GetDeviceVersionInfo(new Display(productIdVarioHid, "VarioHID", "44000072", 17, report =>
        {
            byte[] reply = [0, 0x34, 0x35, 0x64, 0xc8, 72, 0, 0, 0, 0, 0, 0, 0, 2, 1, 0, 0xAA];
            reply.CopyTo(report, 0);
        }));
        // The bad CRC discards the reply's contents, but the protocol is still reported as
        // VarioHID.
        Assert.Null(info.FirmwareVersion);
        Assert.Equal(DeviceVersionInfo.DeviceProtocol.VarioHID, info.Protocol);
    }
}
