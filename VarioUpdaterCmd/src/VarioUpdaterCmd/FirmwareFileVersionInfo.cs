/*
 * Looks up the firmware image embedded in this assembly for a given product name. It scans
 * manifest resources ending in ".hex" and parses each name with a regex into family, model and a
 * three-part version. It returns the first resource in enumeration order whose family plus model
 * equals the request, or null when none does. Instances come only from GetVersionInfo, since the
 * constructor is private.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace VarioUpdaterCmd;

internal class FirmwareFileVersionInfo
{
    private FirmwareFileVersionInfo(string fileName, string productFamily, string productModel, Version fileVersion)
    {
        FileName = fileName;
        // The product name is the plain concatenation of family and model, matching the comparison
        // in GetVersionInfo.
        ProductName = productFamily + productModel;
        FileVersion = fileVersion;
    }

    internal static FirmwareFileVersionInfo? GetVersionInfo(string productName)
    {
        string[] fileNames = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(name => name.EndsWith(".hex")).ToArray();

        foreach (string fileName in fileNames)
        {
            // The pattern is not anchored, so a match may start anywhere in the resource name;
            // names that fail to match are skipped silently.
            Match m = regex.Match(fileName);
            if (m.Success)
            {
                string currentProductFamily = m.Groups["ProductFamily"].Value;
                string currentProductModel = m.Groups["ProductModel"].Value;

                // Example: "Tool.Abc X2-1-4-7.hex" yields family "Abc" and model " X2", so the
                // product name "Abc X2" matches, and the version is 1.4.7.
                if (currentProductFamily + currentProductModel == productName)
                {
                    Version currentFileVersion = new Version(int.Parse(m.Groups["FileVersionMajor"].Value),
                                                             int.Parse(m.Groups["FileVersionMinor"].Value),
                                                             int.Parse(m.Groups["FileVersionBuild"].Value));
                    return new FirmwareFileVersionInfo(fileName, currentProductFamily, currentProductModel, currentFileVersion);
                }
            }
        }

        return null;
    }

    internal string FileName { get; }

    internal string ProductName { get; }

    internal Version FileVersion { get; }

    /// <summary>
    /// The family is one capital followed by lowercase letters. The model may contain spaces,
    /// capitals and digits, and the three dash-separated numbers form major, minor and build.
    /// </summary>
    private static readonly Regex regex = new Regex(@"(?<AssemblyName>[A-Za-z]+)\." +
                                                    @"(?<ProductFamily>[A-Z][a-z]+)(?<ProductModel>[ A-Z0-9]+)-" +
                                                    @"(?<FileVersionMajor>[0-9]+)-" +
                                                    @"(?<FileVersionMinor>[0-9]+)-" +
                                                    @"(?<FileVersionBuild>[0-9]+)", RegexOptions.Compiled);
}
