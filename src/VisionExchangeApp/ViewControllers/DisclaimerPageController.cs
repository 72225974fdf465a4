/*
 * Disclaimer page with a localized title. Agreeing records DisclaimerAccepted in saved settings
 * and moves to the license page; cancelling quits the app.
 */
using System;
using System.Linq;
using System.Text;
using AppKit;
using Foundation;
using VisionExchangeApp.Services.Configuration;

namespace VisionExchangeApp.ViewControllers
{
	[Register("DisclaimerPageController")]
	public class DisclaimerPageController : PageController
	{
        [ImportFromContainer]
		public ISettingService SettingService { get; set; }

		// Called when created from unmanaged code
		public DisclaimerPageController(IntPtr handle) : base(handle)
		{
			PageTitle = ResourceService.GetString("DisclaimerPageTitle");
		}

        [Action("AgreeButtonAction:")]
        void AgreeButtonAction(NSObject sender)
        {
            // The flag is saved before the segue, so acceptance is stored on disk before any
            // navigation happens.
            SettingService.Settings.DisclaimerAccepted = true;
            SettingService.Save();
            PerformSegue("LicensePage", this);
        }

        [Action("CancelButtonAction:")]
        void CancelButtonAction(NSObject sender)
        {
            // Terminate the app.
            NSApplication.SharedApplication.Terminate(this);
        }

		void ReleaseDesignerOutlets()
		{
		}
	}
}
