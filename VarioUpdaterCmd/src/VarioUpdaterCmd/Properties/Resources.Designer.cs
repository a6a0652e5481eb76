#pragma warning disable 1591

namespace VarioUpdaterCmd.Properties {

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VarioUpdaterCmd.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string DeviceFound {
            get {
                return ResourceManager.GetString("DeviceFound", resourceCulture);
            }
        }
        
        internal static string Failed {
            get {
                return ResourceManager.GetString("Failed", resourceCulture);
            }
        }
        
        internal static string FirmwareFileNotFound {
            get {
                return ResourceManager.GetString("FirmwareFileNotFound", resourceCulture);
            }
        }
        
        internal static string BootloaderNotFound {
            get {
                return ResourceManager.GetString("BootloaderNotFound", resourceCulture);
            }
        }
        
        internal static string FirmwareImage {
            get {
                return ResourceManager.GetString("FirmwareImage", resourceCulture);
            }
        }
        
        internal static string InstalledVersion {
            get {
                return ResourceManager.GetString("InstalledVersion", resourceCulture);
            }
        }
        
        internal static string InstalledVersionBelow {
            get {
                return ResourceManager.GetString("InstalledVersionBelow", resourceCulture);
            }
        }
        
        internal static string MultipleDevices {
            get {
                return ResourceManager.GetString("MultipleDevices", resourceCulture);
            }
        }
        
        internal static string NoDevice {
            get {
                return ResourceManager.GetString("NoDevice", resourceCulture);
            }
        }
        
        internal static string NotSuitableProduct {
            get {
                return ResourceManager.GetString("NotSuitableProduct", resourceCulture);
            }
        }
        
        internal static string NotSuitableVersion {
            get {
                return ResourceManager.GetString("NotSuitableVersion", resourceCulture);
            }
        }
        
        internal static string ProgramEnd {
            get {
                return ResourceManager.GetString("ProgramEnd", resourceCulture);
            }
        }
        
        internal static string ProgramStart {
            get {
                return ResourceManager.GetString("ProgramStart", resourceCulture);
            }
        }
        
        internal static string Introduction {
            get {
                return ResourceManager.GetString("Introduction", resourceCulture);
            }
        }
        
        internal static string Preparation {
            get {
                return ResourceManager.GetString("Preparation", resourceCulture);
            }
        }
        
        internal static string PleaseConnectDeviceNow {
            get {
                return ResourceManager.GetString("PleaseConnectDeviceNow", resourceCulture);
            }
        }
        
        internal static string ConnectedDeviceSingle {
            get {
                return ResourceManager.GetString("ConnectedDeviceSingle", resourceCulture);
            }
        }
        
        internal static string ConnectedDevicesMultiple {
            get {
                return ResourceManager.GetString("ConnectedDevicesMultiple", resourceCulture);
            }
        }
        
        internal static string NoFreshlyConnectedDevice {
            get {
                return ResourceManager.GetString("NoFreshlyConnectedDevice", resourceCulture);
            }
        }
        
        internal static string Succeeded {
            get {
                return ResourceManager.GetString("Succeeded", resourceCulture);
            }
        }
        
        internal static string SwitchApplicationMode {
            get {
                return ResourceManager.GetString("SwitchApplicationMode", resourceCulture);
            }
        }
        
        internal static string Updating {
            get {
                return ResourceManager.GetString("Updating", resourceCulture);
            }
        }
        
        internal static string UpToDate {
            get {
                return ResourceManager.GetString("UpToDate", resourceCulture);
            }
        }
        
        internal static string VersionInfo {
            get {
                return ResourceManager.GetString("VersionInfo", resourceCulture);
            }
        }
        
        internal static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }

        internal static string PleaseEnterBootloader {
            get {
                return ResourceManager.GetString("PleaseEnterBootloader", resourceCulture);
            }
        }

        internal static string UnexpectedError {
            get {
                return ResourceManager.GetString("UnexpectedError", resourceCulture);
            }
        }

        internal static string ConnectionLostBeforeFlash {
            get {
                return ResourceManager.GetString("ConnectionLostBeforeFlash", resourceCulture);
            }
        }

        internal static string FlashFailedContactDealer {
            get {
                return ResourceManager.GetString("FlashFailedContactDealer", resourceCulture);
            }
        }

        internal static string VersionNotReadable {
            get {
                return ResourceManager.GetString("VersionNotReadable", resourceCulture);
            }
        }

        internal static string ProtocolSwitchFailed {
            get {
                return ResourceManager.GetString("ProtocolSwitchFailed", resourceCulture);
            }
        }

        internal static string UpdateNotVerifiable {
            get {
                return ResourceManager.GetString("UpdateNotVerifiable", resourceCulture);
            }
        }

        internal static string ProductNotUpdatable {
            get {
                return ResourceManager.GetString("ProductNotUpdatable", resourceCulture);
            }
        }

        internal static string BootloaderNotEntered {
            get {
                return ResourceManager.GetString("BootloaderNotEntered", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
