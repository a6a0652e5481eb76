/*
 * Each test starts the built program with dotnet as a separate process, with the display hook
 * loaded through DOTNET_STARTUP_HOOKS and the simulated displays set in VARIO_DEVICE. It then
 * checks the exit code, the console output and the USB product ID that the first display still
 * shows in the hook's USB folder after the program has ended.
 */
using System.Diagnostics;
using System.Reflection;

namespace VarioUpdater.Tests;

/// <summary>
/// One test a job: the built program, started as a user starts it, with the stand-in display.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// The paths come from AssemblyMetadata attributes with the keys ProgramDll and DisplayHookDll,
    /// and Single throws if a key is missing or appears twice.
    /// </summary>
    private static string Built(string name) => Path.GetFullPath(typeof(ProgramTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value!);

    /// <summary>
    /// Also gives the USB product ID that the first display shows when the program has ended, from
    /// the stand-in's USB folder.
    /// </summary>
    private static (int ExitCode, string Output, string? ProductIdAtEnd) Run(string displays, string language = "--en")
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(Built("ProgramDll"));
        startInfo.ArgumentList.Add(language);
        startInfo.ArgumentList.Add("--verbose");
        startInfo.Environment["DOTNET_STARTUP_HOOKS"] = Built("DisplayHookDll");
        startInfo.Environment["VARIO_DEVICE"] = displays;
        // The display is plugged in 1 s after start, and a Vario 4-line display enters its
        // bootloader by hand 2 s after that, which keeps each run short.
        startInfo.Environment["VARIO_PLUG_AFTER"] = "1";
        startInfo.Environment["VARIO_BOOTLOADER_AFTER"] = "2";

        using Process process = Process.Start(startInfo)!;
        // The output is read to its end before the wait, so the child cannot block on a full pipe.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(90)), "The program did not end");
        // The folder is named after the child's process ID, as the hook names it. It is left in
        // place at exit, so it is removed here.
        string usbFolder = Path.Combine(Path.GetTempPath(), $"vario-usb-{process.Id}");
        string idProduct = Path.Combine(usbFolder, "1-1", "idProduct");
        // This is null when the first display's folder is missing at the end, that is, when the
        // display was not plugged in.
        string? productId = File.Exists(idProduct) ? File.ReadAllText(idProduct).Trim() : null;
        Directory.Delete(usbFolder, true);
        return (process.ExitCode, output, productId);
    }

    [Fact]
    public void LegacyUpdateFlashesVario340To21()
    {
        (int exitCode, string output, _) = Run("Vario 340,1.9");

        Assert.Equal(0, exitCode);
        Assert.Contains("Installed firmware version: 1.9", output);
        Assert.Contains("] 100%" + Environment.NewLine, output);
        Assert.Contains("Installed firmware version: 2.1", output);
        Assert.Contains("The update succeeded.", output);
        Assert.EndsWith("The program ends now." + Environment.NewLine + Environment.NewLine, output);
    }

    [Fact]
    public void UpToDateBrlttyDisplayIsSwitchedToHidAndBack()
    {
        (int exitCode, string output, string? productIdAtEnd) = Run("Vario 340,2.1,brltty");

        Assert.Equal(0, exitCode);
        Assert.Contains("Protocol: VarioHID", output);
        Assert.Contains("The firmware is up to date.", output);
        // 6001 is the Vario 340's BRLTTY product ID, so the display was switched back from HID
        // (6301) before the program ended.
        Assert.Equal("6001", productIdAtEnd);
    }

    [Fact]
    public void FirmwareBelow19IsRefused()
    {
        (int exitCode, string output, _) = Run("Vario 340,1.8");

        Assert.Equal(255, exitCode);
        Assert.Contains("The installed firmware is too old to be updated with this program.", output);
        Assert.DoesNotContain("The firmware is being updated.", output);

        // A display in the BRLTTY protocol is switched to HID to read its version, and back.
        (exitCode, _, string? productIdAtEnd) = Run("Vario 340,1.8,brltty");
        Assert.Equal(255, exitCode);
        Assert.Equal("6001", productIdAtEnd);
    }

    [Fact]
    public void Vario4UpdateWaitsForTheBootloaderEnteredByHand()
    {
        (int exitCode, string output, _) = Run("Vario 464,none");

        Assert.Equal(0, exitCode);
        // With no firmware, the simulated display answers no feature report, so the program has to
        // wait for the bootloader.
        Assert.Contains("The installed firmware version is below 3.6.", output);
        Assert.Contains("Please put the display into its bootloader now.", output);
        Assert.Contains("Found: Vario 4 Bootloader.", output);
        Assert.Contains("Installed firmware version: 3.7", output);
        Assert.Contains("The update succeeded.", output);
    }

    [Fact]
    public void VarioPro2IsNamedAsNotUpdatable()
    {
        (int exitCode, string output, _) = Run("VarioPro2 80");

        // The VarioPro2 80 is not a HID device, so the program can only see it through the USB
        // folder.
        Assert.Equal(255, exitCode);
        Assert.Contains("The VarioPro2 80 cannot be updated with this program.", output);
    }

    [Fact]
    public void GermanMessagesWithDe()
    {
        (int exitCode, string output, _) = Run("Vario 480,3.7", "--de");

        Assert.Equal(0, exitCode);
        Assert.Contains("VarioUpdater Version 1.0.", output);
        Assert.Contains("Installierte Firmware-Version: 3.7", output);
        Assert.Contains("Die Firmware ist aktuell.", output);
    }
}
