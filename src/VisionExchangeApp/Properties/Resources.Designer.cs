namespace VisionExchangeApp.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VisionExchangeApp.Properties.Resources", typeof(Resources).Assembly);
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
        
        internal static string NoInterNetAccess {
            get {
                return ResourceManager.GetString("NoInterNetAccess", resourceCulture);
            }
        }
        
        internal static string InvalidIPAddress {
            get {
                return ResourceManager.GetString("InvalidIPAddress", resourceCulture);
            }
        }
        
        internal static string InvalidPasscode {
            get {
                return ResourceManager.GetString("InvalidPasscode", resourceCulture);
            }
        }
        
        internal static string InvalidUserToken {
            get {
                return ResourceManager.GetString("InvalidUserToken", resourceCulture);
            }
        }
        
        internal static string WindowTitleDisconnected {
            get {
                return ResourceManager.GetString("WindowTitleDisconnected", resourceCulture);
            }
        }
        
        internal static string WindowTitleSessionClosed {
            get {
                return ResourceManager.GetString("WindowTitleSessionClosed", resourceCulture);
            }
        }
        
        internal static string TextBlockSessionClosed {
            get {
                return ResourceManager.GetString("TextBlockSessionClosed", resourceCulture);
            }
        }
        
        internal static string TextBlockDisconnected {
            get {
                return ResourceManager.GetString("TextBlockDisconnected", resourceCulture);
            }
        }
        
        internal static string DownloadFailed {
            get {
                return ResourceManager.GetString("DownloadFailed", resourceCulture);
            }
        }
        
        internal static string FailedToGetSnapshotList {
            get {
                return ResourceManager.GetString("FailedToGetSnapshotList", resourceCulture);
            }
        }
        
        internal static string NoSnapshot {
            get {
                return ResourceManager.GetString("NoSnapshot", resourceCulture);
            }
        }
        
        internal static string SignInPageTitle {
            get {
                return ResourceManager.GetString("SignInPageTitle", resourceCulture);
            }
        }
        
        internal static string MenuPageTitle {
            get {
                return ResourceManager.GetString("MenuPageTitle", resourceCulture);
            }
        }
        
        internal static string MirroringPageTitle {
            get {
                return ResourceManager.GetString("MirroringPageTitle", resourceCulture);
            }
        }
        
        internal static string ControlPageTitle {
            get {
                return ResourceManager.GetString("ControlPageTitle", resourceCulture);
            }
        }
        
        internal static string DownloadPageTitle {
            get {
                return ResourceManager.GetString("DownloadPageTitle", resourceCulture);
            }
        }
        
        internal static string SettingsPageTitle {
            get {
                return ResourceManager.GetString("SettingsPageTitle", resourceCulture);
            }
        }
        
        internal static string DisclaimerPageTitle {
            get {
                return ResourceManager.GetString("DisclaimerPageTitle", resourceCulture);
            }
        }
        
        internal static string LicenseAgreementPageTitle {
            get {
                return ResourceManager.GetString("LicenseAgreementPageTitle", resourceCulture);
            }
        }
        
        internal static string EULAPageTitle {
            get {
                return ResourceManager.GetString("EULAPageTitle", resourceCulture);
            }
        }
        
        internal static string LabelOSSLicense {
            get {
                return ResourceManager.GetString("LabelOSSLicense", resourceCulture);
            }
        }
        
        internal static string MirroringOn {
            get {
                return ResourceManager.GetString("MirroringOn", resourceCulture);
            }
        }
        
        internal static string MirroringOff {
            get {
                return ResourceManager.GetString("MirroringOff", resourceCulture);
            }
        }
        
        internal static string ControlHomeButton {
            get {
                return ResourceManager.GetString("ControlHomeButton", resourceCulture);
            }
        }
        
        internal static string ControlWhiteboardButton {
            get {
                return ResourceManager.GetString("ControlWhiteboardButton", resourceCulture);
            }
        }
        
        internal static string DownloadComplete {
            get {
                return ResourceManager.GetString("DownloadComplete", resourceCulture);
            }
        }
        
        internal static string VersionLabel {
            get {
                return ResourceManager.GetString("VersionLabel", resourceCulture);
            }
        }
        
        internal static string WindowTitleVersionError {
            get {
                return ResourceManager.GetString("WindowTitleVersionError", resourceCulture);
            }
        }
        
        internal static string ProtocolVersionMismatch {
            get {
                return ResourceManager.GetString("ProtocolVersionMismatch", resourceCulture);
            }
        }
        
        internal static string WindowTitleMirroringStartError {
            get {
                return ResourceManager.GetString("WindowTitleMirroringStartError", resourceCulture);
            }
        }
        
        internal static string MirroringStartFailed {
            get {
                return ResourceManager.GetString("MirroringStartFailed", resourceCulture);
            }
        }
    }
}
