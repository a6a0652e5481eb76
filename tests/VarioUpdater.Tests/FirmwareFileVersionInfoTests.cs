/*
 * Checks three product names against the firmware info that FirmwareFileVersionInfo gives for
 * them. For each, the embedded resource that the info names is read through MemoryImage, and its
 * identifier must equal the name asked for. A name with no embedded image, Vario 440, must give
 * null.
 */
using VarioUpdaterCmd;
using VarioUpdaterDll;

namespace VarioUpdater.Tests;

public class FirmwareFileVersionInfoTests
{
    [Fact]
    public void FindsTheEmbeddedImageOfEachProduct()
    {
        foreach ((string product, Version version) in new[] { ("Vario 340", new Version(2, 1, 0)), ("VarioHID 40", new Version(2, 1, 0)), ("Vario4", new Version(3, 7, 0)) })
        {
            FirmwareFileVersionInfo info = FirmwareFileVersionInfo.GetVersionInfo(product)!;
            Assert.Equal(version, info.FileVersion);

            var image = new MemoryImage();
            image.ReadStream(typeof(FirmwareFileVersionInfo).Assembly.GetManifestResourceStream(info.FileName)!);
            Assert.Equal(product, image.Identifier);
            Assert.Equal(new DateTime(2023, 3, 14, 10, 5, 0), image.Timestamp);
        }

        Assert.Null(FirmwareFileVersionInfo.GetVersionInfo("Vario 440"));
    }
}
