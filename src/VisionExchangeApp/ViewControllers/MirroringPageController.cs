/*
 * Lets the user turn screen mirroring on and off and send the mirrored session to one of up to two
 * panels. The switch handler starts or stops the mirroring service, updates its label and calls
 * SetPanelOptions. SetPanelOptions stores the switch state in settings and flips the KVO
 * properties the view binds to. Service state changes reach the page only while its view is
 * visible; they are moved onto the main thread and feed the same method. Panel buttons pass a
 * zero-based index to MirrorToPanel, which re-reads the panel list before asking the service to
 * show the session.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using Serilog;
using VisionExchangeApp.Controls;
using VisionExchangeApp.Services;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;
using Foundation;
using VisionExchangeApp.Models.ScreenMirroringService;
using VisionExchangeApp.Models.System;


using VisionExchangeApp.Models.Services.Mirroring;
using Panel = VisionExchangeApp.Services.VisionExchangeAPI.Data.Panel;


namespace VisionExchangeApp.ViewControllers
{
	[Foundation.Register("MirroringPageController")]
    public class MirroringPageController : PageController
    {
        private bool showOptionsFor1Panel;
        private bool showOptionsFor2Panels;

		private bool supportsHWAcceleration;

        private bool _showQuickControls = false;

        [ImportFromContainer]
        public ILogger Logger { get; set; }

        [ImportFromContainer]
        public ISettingService SettingService { get; set; }

        [ImportFromContainer]
        public IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// Each exported property wraps its field in WillChangeValue and DidChangeValue, using the
        /// same key as its Export name, so Cocoa bindings see the change. If a key string differed
        /// from the exported name, bound views would not update.
        /// </summary>
        [Export("SupportsHWAcceleration")]
        public bool SupportsHWAcceleration {
			get => supportsHWAcceleration;
			set {
				WillChangeValue("SupportsHWAcceleration");
				supportsHWAcceleration = value;
				DidChangeValue("SupportsHWAcceleration");
			}
        }

        [Export("ShowQuickControls")]
        public bool ShowQuickControls
        {
            get => _showQuickControls;
            set
            {
                WillChangeValue("ShowQuickControls");
                _showQuickControls = value;
                DidChangeValue("ShowQuickControls");
            }
        }

        [Export("ShowOptionsFor2Panels")]
        public bool ShowOptionsFor2Panels
        {
            get => showOptionsFor2Panels;
            set
            {
                WillChangeValue("ShowOptionsFor2Panels");
                showOptionsFor2Panels = value;
                DidChangeValue("ShowOptionsFor2Panels");
            }
        }

        [Export("ShowOptionsFor1Panel")]
        public bool ShowOptionsFor1Panel
        {
            get => showOptionsFor1Panel;
            set
            {
                WillChangeValue("ShowOptionsFor1Panel");
                showOptionsFor1Panel = value;
                DidChangeValue("ShowOptionsFor1Panel");
            }
        }

		public MirroringPageController (IntPtr handle) : base (handle) {
            PageTitle = ResourceService.GetString("MirroringPageTitle");
		}

        private void OnStateChanged(object sender, EventArgs args)
        {
			// UI work is posted to the main thread because the event may arrive on another one.
			// Ready or Error turns the switch off and resets the options, InProgress only
			// refreshes them, and any other state is ignored.
			NSApplication.SharedApplication.InvokeOnMainThread(() =>
			{
				if ( ScreenMirroringService.State == ScreenMirroringServiceState.Ready ||
					 ScreenMirroringService.State == ScreenMirroringServiceState.Error )
				{
					MirrorSwitch.IsOn = false;
					SetPanelOptions();
				}
				else if ( ScreenMirroringService.State == ScreenMirroringServiceState.InProgress )
				{
					SetPanelOptions();
				}
			});
        }

        private async void StartMirroring()
        {
			// Starting is skipped while a session is already in progress.
			if (ScreenMirroringService.State != ScreenMirroringServiceState.InProgress)
			{
				var deviceName = ConfigurationService.Get<string>("DeviceName");
				// ForceSwCodec is the inverse of the hardware acceleration setting, so with
				// acceleration off the software codec is forced.
				var setting = new MirroringServiceSetting
				{
					IPAddress = VisionExchangeService.IPAddress,
					DeviceType = PlatformService.PlatformName,
					AccessToken = VisionExchangeService.AccessToken,
                    DeviceName = deviceName,
					ForceSwCodec = !SettingService.Settings.HardwareAccelerationEnabled
				};
                var startResult = await ScreenMirroringService.StartTaskAsync(setting);
                // Only a Failed result shows the critical modal alert; any other result returns
                // silently.
                if (startResult == ScreenMirroringResult.Failed)
                {
                    var alert = new NSAlert()
                    {
                        AlertStyle = NSAlertStyle.Critical,
                        InformativeText = ResourceService.GetString("MirroringStartFailed"),
                        MessageText = ResourceService.GetString("WindowTitleMirroringStartError")
                    };

                    alert.RunModal();
                }
			}
		}

        private async void StopMirroring()
        {
			if ( ScreenMirroringService.State == ScreenMirroringServiceState.InProgress )
			{
				await ScreenMirroringService.StopTaskAsync();
			}
		}

        /// <summary>
        /// Reads the switch, not the service state. When on, it saves MirroringEnabled and then
        /// awaits the panel list. One panel raises the 1-panel flag, two raise the 2-panel flag,
        /// and zero or three or more panels set neither. When off, it clears every flag.
        /// </summary>
        private async void SetPanelOptions() {
			if (MirrorSwitch.IsOn) {
				ShowQuickControls = true;
				SettingService.Settings.MirroringEnabled = true;
				var panels = await VisionExchangeService.GetPanelList();
				if (panels.Count > 0) {
					if (panels.Count == 1) {
						ShowOptionsFor1Panel = true;
					} else if (panels.Count == 2) {
						ShowOptionsFor2Panels = true;
					}
				}
			} else {
				ShowQuickControls = false;
				SettingService.Settings.MirroringEnabled = false;
				ShowOptionsFor1Panel = false;
				ShowOptionsFor2Panels = false;
			}
		}


		/// <summary>
		/// StartMirroring and StopMirroring are async void and not awaited. The label and
		/// SetPanelOptions therefore update at once, before the service has finished starting or
		/// stopping.
		/// </summary>
		private void OnMirrorSwitchChanged(object sender, EventArgs e)
		{
			if (MirrorSwitch.IsOn)
			{
				StartMirroring();
				SwitchLabel.StringValue = ResourceService.GetString("MirroringOn");
			}
			else
			{
				StopMirroring();
				SwitchLabel.StringValue = ResourceService.GetString("MirroringOff");
			}
			SetPanelOptions();
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();
			// Subscribed here and removed in ViewDidDisappear, so state events reach this page
			// only while it is on screen.
			ScreenMirroringService.StateChanged += OnStateChanged;
		}

		public override void ViewDidDisappear ()
		{
			ScreenMirroringService.StateChanged -= OnStateChanged;
			base.ViewDidDisappear ();
		}

		public override async void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			SupportsHWAcceleration = true;

            // Fetch panel info
            await VisionExchangeService.GetPanelList();

            // Load from settings
			MirrorSwitch.IsOn = SettingService.Settings.MirroringEnabled;
			// The handler is attached after IsOn is restored from settings, so restoring the saved
			// value does not reach OnMirrorSwitchChanged and start or stop mirroring.
			MirrorSwitch.OnSwitchChanged += OnMirrorSwitchChanged;


			// Show panel info
			SetPanelOptions ();

		}

		/// <summary>
		/// panelNumber is zero-based, and Count &gt;= panelNumber+1 means index 1 needs at least
		/// two panels; with fewer, nothing is sent. StartNew with an async lambda yields a Task of
		/// Task, and Unwrap makes the returned task finish only when the inner work does.
		/// </summary>
		Task MirrorToPanel(int panelNumber, bool fullScreen) {
			return Task.Factory.StartNew(async () => {
				var panels = await VisionExchangeService.GetPanelList();
				if (panels.Count >= panelNumber+1) {
					await VisionExchangeService.ShowContentOnPanel(
						ScreenMirroringService.GetServiceId(),
						ScreenMirroringService.GetSessionId(),
						panels[panelNumber].Id,
						fullScreen);
				}
			}).Unwrap();
		}

		[Outlet]
		NSTabView MirroringOptions { get; set; }

		[Outlet]
		SwitchControl MirrorSwitch { get; set; }

		[Outlet]
		NSBox SwitchBox { get; set; }

		[Outlet]
		NSTextField SwitchLabel { get; set; }

		[Action ("DownloadsFolderAction:")]
		void DownloadsFolderAction (NSObject sender)
		{
			// Opens Finder on the Pictures folder under /Users plus the current user name.
			Process.Start("/System/Library/CoreServices/Finder.app", "/Users/" + Environment.UserName + "/Pictures");
		}

		[Action ("MenuAction:")]
		void MenuAction (NSObject sender)
		{
			PerformSegue("MenuPage", this);
		}

		[Action ("Panel1ContentAreaAction:")]
		async void Panel1ContentAreaAction (NSObject sender)
		{
			// Panel 1 is index 0; fullScreen false selects content-area mode, and the FullScreen
			// actions pass true.
			await MirrorToPanel(0, false);
		}

		[Action ("Panel1FullScreenAction:")]
		async void Panel1FullScreenAction (NSObject sender)
		{
			await MirrorToPanel(0, true);
		}

		[Action ("Panel2ContentAreaAction:")]
		async void Panel2ContentAreaAction (NSObject sender)
		{
			await MirrorToPanel(1, false);
		}

		[Action ("Panel2FullScreenAction:")]
		async void Panel2FullScreenAction (NSObject sender)
		{
			await MirrorToPanel(1, true);
		}

		[Action ("SignOutAction:")]
		void SignOutAction (NSObject sender)
		{
			SignOut();
		}

		void ReleaseDesignerOutlets ()
		{
			if (MirroringOptions != null) {
				MirroringOptions.Dispose ();
				MirroringOptions = null;
			}

			if (SwitchBox != null) {
				SwitchBox.Dispose ();
				SwitchBox = null;
			}

			if (SwitchLabel != null) {
				SwitchLabel.Dispose ();
				SwitchLabel = null;
			}

			if (MirrorSwitch != null) {
				MirrorSwitch.Dispose ();
				MirrorSwitch = null;
			}
		}
    }
}
