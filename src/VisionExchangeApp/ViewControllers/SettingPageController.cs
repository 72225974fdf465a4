/*
 * Shows app information and the editable settings, and writes the edits back only when the user
 * leaves through the back action. The device name comes from the configuration service; the
 * authentication and hardware acceleration values come from the setting service. BackAction stores
 * all of them, saves, then navigates to sign-in. The open-source button records the location of a
 * bundled license page in htmlSource, which PrepareForSegue passes to the EULA page along with a
 * license title.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using AppKit;
using VisionExchangeApp.Controls;
using VisionExchangeApp.Services;
using VisionExchangeApp.Services.Configuration;
using Foundation;

namespace VisionExchangeApp.ViewControllers
{
    [Register("SettingPageController")]
    public class SettingPageController : PageController
    {
        [ImportFromContainer]
        public ISettingService SettingService { get; set; }

        [ImportFromContainer]
        public IConfigurationService ConfigurationService { get; set; }

		private string htmlSource { get; set; }

		public SettingPageController (IntPtr handle): base(handle) {
			PageTitle = ResourceService.GetString ("SettingsPageTitle");
		}

		public override void PrepareForSegue (NSStoryboardSegue segue, NSObject sender) {
			// Only EULA destinations are changed, and only when htmlSource holds a value. Until
			// OpenSourceButtonAction sets it, the EULA page keeps its own defaults; once set, it
			// stays set for later EULA segues from this controller.
			if (segue.DestinationController is EULAPageController destination) {
				if (!String.IsNullOrEmpty(htmlSource)) {
					destination.title = ResourceService.GetString ("LabelOSSLicense");
					destination.htmlSource = htmlSource;
				}
			}
			base.PrepareForSegue (segue, sender);
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

            AppVersion.StringValue = PlatformService.AppVersion;
            AppName.StringValue = PlatformService.AppName;
            DeviceName.StringValue = ConfigurationService.Get<string>("DeviceName");
            // The formatter is attached after the initial value has been loaded.
            DeviceName.Formatter = new DeviceNameFormatter();

			UserAuthSwitch.IsOn = SettingService.Settings.AuthenticationTokenEnabled;
            UserAuthToken.StringValue = SettingService.Settings.UserAuthenticationToken;
			HardwareAccelSwitch.IsOn = SettingService.Settings.HardwareAccelerationEnabled;

			// These calls must run after the titles exist, since each one copies the button's
			// current title.
			ButtonLabelToLink (HelpButton);
			ButtonLabelToLink (EULAButton);
			ButtonLabelToLink (OpenSourceButton);
			ButtonLabelToLink (PrivacyButton);
		}

		private void ButtonLabelToLink(NSButton button) {
			// Builds a blue attributed copy of the plain title; a later change to Title would lose
			// the color.
			var style = new NSStringAttributes { ForegroundColor = NSColor.Blue};
			button.AttributedTitle = new NSAttributedString (button.Title, style);
		}

		[Outlet]
		NSTextField AppName { get; set; }

		[Outlet]
		NSTextField AppVersion { get; set; }

		[Outlet]
		NSTextField DeviceName { get; set; }

		[Outlet]
		NSButton EULAButton { get; set; }

		[Outlet]
		NSButton HardwareAccelEnabled { get; set; }

		[Outlet]
		SwitchControl HardwareAccelSwitch { get; set; }

		[Outlet]
		NSButton HelpButton { get; set; }

		[Outlet]
		NSButton OpenSourceButton { get; set; }

		[Outlet]
		NSButton PrivacyButton { get; set; }

		[Outlet]
		SwitchControl UserAuthSwitch { get; set; }

		[Outlet]
		NSTextField UserAuthToken { get; set; }

		[Action ("BackAction:")]
		void BackAction (NSObject sender)
		{
			// Edits on this page are persisted only here. Save runs before the segue, so the write
			// completes before navigation.
			ConfigurationService.Set<string>("DeviceName", DeviceName.StringValue);
			SettingService.Settings.AuthenticationTokenEnabled = UserAuthSwitch.IsOn;
			SettingService.Settings.HardwareAccelerationEnabled = HardwareAccelSwitch.IsOn;
			SettingService.Settings.UserAuthenticationToken = UserAuthToken.StringValue;
			SettingService.Save ();
			PerformSegue ("SignInPage", this);
		}

		[Action ("EulaButtonAction:")]
		void EulaButtonAction (NSObject sender)
		{
			PerformSegue ("EULAPage", this);
		}

		[Action ("HelpButtonAction:")]
		void HelpButtonAction (NSObject sender)
		{
			// ja-JP and zh-CN open their localized help pages. Any other culture name, such as
			// fr-FR or a bare ja, opens the English one because the match is exact.
			switch (CultureInfo.CurrentCulture.Name) {
			case "ja-JP":
				Process.Start ("http://help.vendor.example/guide/v1/ja/index.html");
				break;
			case "zh-CN":
				Process.Start ("http://help.vendor.example/guide/v1/zh-cn/index.html");
				break;
			default:
				Process.Start ("http://help.vendor.example/guide/v1/en/index.html");
				break;
			}
		}

		[Action ("OpenSourceButtonAction:")]
		void OpenSourceButtonAction (NSObject sender)
		{
			// Stores the absolute URL string of ThirdPartyLicense.html from the main bundle for
			// PrepareForSegue to pass on.
			htmlSource = NSBundle.MainBundle.GetUrlForResource ("ThirdPartyLicense", "html").AbsoluteString;
			PerformSegue ("EULAPage", this);
		}

		[Action ("PrivacyButtonAction:")]
		void PrivacyButtonAction (NSObject sender)
		{
			var culture = CultureInfo.CurrentCulture.Name;
			// Only ja-JP gets a localized privacy page; every other culture, zh-CN included, gets
			// the English one.
			if (culture == "ja-JP") {
				Process.Start ("https://support.vendor.example/privacy/ja/index.html");
				return;
			}
			Process.Start ("https://support.vendor.example/privacy/en/index.html");
		}

		void ReleaseDesignerOutlets ()
		{
			// Each outlet is disposed and nulled behind a null check, so a repeated call does
			// nothing further.
			if (AppName != null) {
				AppName.Dispose ();
				AppName = null;
			}

			if (AppVersion != null) {
				AppVersion.Dispose ();
				AppVersion = null;
			}

			if (EULAButton != null) {
				EULAButton.Dispose ();
				EULAButton = null;
			}

			if (HardwareAccelEnabled != null) {
				HardwareAccelEnabled.Dispose ();
				HardwareAccelEnabled = null;
			}

			if (HardwareAccelSwitch != null) {
				HardwareAccelSwitch.Dispose ();
				HardwareAccelSwitch = null;
			}

			if (HelpButton != null) {
				HelpButton.Dispose ();
				HelpButton = null;
			}

			if (OpenSourceButton != null) {
				OpenSourceButton.Dispose ();
				OpenSourceButton = null;
			}

			if (PrivacyButton != null) {
				PrivacyButton.Dispose ();
				PrivacyButton = null;
			}

			if (UserAuthSwitch != null) {
				UserAuthSwitch.Dispose ();
				UserAuthSwitch = null;
			}

			if (UserAuthToken != null) {
				UserAuthToken.Dispose ();
				UserAuthToken = null;
			}

			if (DeviceName != null) {
				DeviceName.Dispose ();
				DeviceName = null;
			}
		}
    }
}
