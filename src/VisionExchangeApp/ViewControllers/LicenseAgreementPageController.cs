/*
 * License agreement page shown before sign-in. It colors the EULA and privacy-policy buttons blue
 * like links and focuses Agree once the view is in a window. Agreeing stores acceptance with the
 * current app version; SplashPageController clears acceptance when that stored version differs
 * from the running one, so each new version brings this page back. Cancel quits, the EULA link
 * opens the EULA page, and the privacy link opens a web page chosen by culture.
 */
using System;
using System.Linq;
using System.Text;
using AppKit;
using Foundation;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Models.Services.Platform;
using System.Diagnostics;
using System.Globalization;

namespace VisionExchangeApp.ViewControllers
{
	[Register("LicenseAgreementPageController")]
	public class LicenseAgreementPageController : PageController
	{

        [ImportFromContainer]
		public ISettingService SettingService { get; set; }

        // Called when created from unmanaged code
        public LicenseAgreementPageController(IntPtr handle) : base(handle)
		{
			PageTitle = ResourceService.GetString("LicenseAgreementPageTitle");
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
            
            // Runs after base.ViewDidLoad, which has already applied the culture font to these
            // buttons.
            ButtonLabelToLink(EULAButton);
            ButtonLabelToLink(PPButton);
        }

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

            // Window can be null, so the first responder is set only while the view is hosted in a
            // window.
            if (View.Window != null)
            {
                View.Window.MakeFirstResponder(AgreeButton);
            }
			
		}
		/// <summary>
		/// Replaces the title with an attributed copy of the same text carrying only a blue
		/// foreground color.
		/// </summary>
		private void ButtonLabelToLink(NSButton button)
	    {
			button.AttributedTitle = new NSAttributedString(button.Title, new NSStringAttributes { ForegroundColor = NSColor.Blue });
		}

        [Outlet]
        NSButton AgreeButton { get; set; }

        [Outlet]
        NSButton EULAButton { get; set; }

        [Outlet]
        NSButton PPButton { get; set; }

		
		[Action("AgreeButtonAction:")]
        void AgreeButtonAction(NSObject sender)
        {
            SettingService.Settings.EndUserLicenseAgreementAccepted = true;
            // Stores the version the user agreed to; the splash page compares it at startup to
            // decide whether agreement is needed again.
            SettingService.Settings.LastVersionUsed = PlatformService.AppVersion;
            SettingService.Save();
            PerformSegue("SignInPage", this);
        }

        [Action("CancelButtonAction:")]
        void CancelButtonAction(NSObject sender)
        {
            // Terminate the app.
            NSApplication.SharedApplication.Terminate(this);
        }

        [Action("EULALinkAction:")]
        void EULALinkAction(NSObject sender)
        {
            PerformSegue("EULAPage", this);
        }

        [Action("PPLinkAction:")]
        void PPLinkAction(NSObject sender)
        {
            var currentCulture = CultureInfo.CurrentCulture;
            // Only the exact ja-JP culture gets the Japanese page; every other culture gets the
            // English page.
            if (currentCulture.Name == "ja-JP")
            {
                Process.Start("https://support.vendor.example/pp/ja/index.html");
            }
            else
            {
                Process.Start("https://support.vendor.example/pp/en/index.html");
            }
        }

        void ReleaseDesignerOutlets()
        {
            if (EULAButton != null)
            {
                EULAButton.Dispose();
                EULAButton = null;
            }

            if (PPButton != null)
            {
                PPButton.Dispose();
                PPButton = null;
            }

            if (AgreeButton != null)
            {
                AgreeButton.Dispose();
                AgreeButton = null;
            }
        }
    }
}
