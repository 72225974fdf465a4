/*
 * Drives the main menu page: after loading it fills in a device label, greys out the feature
 * buttons whose permission the configured user lacks, and styles all three buttons. Clicks then go
 * to segues, a Finder window or sign-out. The permission checks must finish before SetupButton
 * runs, because the styling reads each button's final Enabled state and resizes whichever image is
 * set at that point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AppKit;
using CoreGraphics;
using Serilog;
using VisionExchangeApp.Controls;
using VisionExchangeApp.Services;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;

namespace VisionExchangeApp.ViewControllers
{
    [Foundation.Register("MenuPageController")]
    public class MenuPageController : PageController
    {
		[ImportFromContainer]
		public ILogger Logger { get; set; }

        [ImportFromContainer]
        public IConfigurationService ConfigurationService { get; set; }

		private static int BUTTON_IMAGE_WIDTH = 100;
		private static int BUTTON_IMAGE_HEIGHT = 100;

		public MenuPageController (IntPtr handle) : base (handle) {
            PageTitle = ResourceService.GetString("MenuPageTitle");
		}

		/// <summary>
		/// The label reads the configured device name, "@", then the system device name; a
		/// configured name Office and a system name PanelHost give Office@PanelHost. The label is
		/// only changed when SystemInfo exists; otherwise it keeps its storyboard state.
		/// </summary>
		private void UpdateStateLabel()
		{
			SystemInfo info = VisionExchangeService.SystemInfo;
			if (info != null)
			{
				StateLabel.StringValue = ConfigurationService.Get<string>("DeviceName") + "@" + info.DeviceName;
				StateLabel.Hidden = false;
			}
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			UpdateStateLabel();

			// The list must be non-null, since Contains is called on it directly. Missing
			// WebBrowsing disables both the control and download buttons and shows their
			// unavailable images. Missing ScreenShareStart disables only mirroring.
			List<UserPermission> userPermissions = ConfigurationService.Get<List<UserPermission>>("UserPermission");

			if (!userPermissions.Contains(UserPermission.WebBrowsing))
			{
				ControlButton.Enabled = false;
				ControlButton.Image = new NSImage("icon_home_control_na.png");

				DownloadButton.Enabled = false;
				DownloadButton.Image = new NSImage("icon_home_download_na.png");
			}

			if (!userPermissions.Contains(UserPermission.ScreenShareStart))
			{
				MirroringButton.Enabled = false;
				MirroringButton.Image = new NSImage("icon_home_mirroring_na.png");
			}

			// These calls come after the permission checks so that the background color and image
			// size apply to each button's final state.
			SetupButton(MirroringButton);
			SetupButton(ControlButton);
			SetupButton(DownloadButton);

		}

		private void SetupButton(NSButton button)
		{
			SetImageSizeForButton(button);
			button.Bordered = false;

			// A layer must be requested before its background can be set. Enabled buttons get
			// white and disabled ones get the system control color.
			button.WantsLayer = true;
			if (button.Enabled)
				button.Layer.BackgroundColor = NSColor.White.CGColor;
			else
				button.Layer.BackgroundColor = NSColor.Control.CGColor;
		}

		private void SetImageSizeForButton(NSButton button)
		{
			// Every button image is forced to 100 by 100 points, including the replacement
			// unavailable images.
			button.Image.Size = new CGSize(BUTTON_IMAGE_WIDTH, BUTTON_IMAGE_HEIGHT);
		}

		[Foundation.Outlet]
		BorderedButton ControlButton { get; set; }

		[Foundation.Outlet]
		BorderedButton DownloadButton { get; set; }

		[Foundation.Outlet]
		BorderedButton MirroringButton { get; set; }

		[Foundation.Outlet]
		NSTextField StateLabel { get; set; }

		[Foundation.Action("ControlAction:")]
		void ControlAction(Foundation.NSObject sender)
		{
			PerformSegue("ControlPage", this);
		}

		[Foundation.Action("DownloadAction:")]
		void DownloadAction(Foundation.NSObject sender)
		{
			PerformSegue("DownloadPage", this);
		}

		[Foundation.Action("DownloadsFolderAction:")]
		void DownloadsFolderAction(Foundation.NSObject sender)
		{
			// Opens Finder on the Pictures folder under /Users plus the current user name. The
			// path is built from the user name, not looked up from the home directory.
			Process.Start("/System/Library/CoreServices/Finder.app", "/Users/" + Environment.UserName + "/Pictures");
		}

		[Foundation.Action("MirroringAction:")]
		void MirroringAction(Foundation.NSObject sender)
		{
			PerformSegue("MirroringPage", this);
		}

		[Foundation.Action("SignOutAction:")]
		void SignOutAction(Foundation.NSObject sender)
		{
			SignOut();
		}

		void ReleaseDesignerOutlets()
		{
			// Each outlet is disposed and nulled behind a null check, so a repeated call does
			// nothing further.
			if (ControlButton != null)
			{
				ControlButton.Dispose();
				ControlButton = null;
			}

			if (DownloadButton != null)
			{
				DownloadButton.Dispose();
				DownloadButton = null;
			}

			if (MirroringButton != null)
			{
				MirroringButton.Dispose();
				MirroringButton = null;
			}

			if (StateLabel != null)
			{
				StateLabel.Dispose();
				StateLabel = null;
			}
		}
    }
}
