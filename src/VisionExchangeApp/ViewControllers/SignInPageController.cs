/*
 * Runs the sign-in page. In ViewDidLoad the address combo box gets a data source that reads
 * DiscoveryService.DeviceList each time the box asks, so it shows newly discovered devices without
 * a reload. SignIn turns the box's text into an address, checks network access and the address
 * syntax, and calls VisionExchangeService.SignInTaskAsync with the passcode and, if enabled, the
 * stored user token. The returned state goes to the error label. On success the page starts
 * InternetConnectionChecker and segues to MenuPage; a protocol version mismatch shows a critical
 * alert and segues to ExpirePage.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using VisionExchangeApp.Models.Services.Discover;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.Network;
using VisionExchangeApp.Services.VisionExchangeAPI;

namespace VisionExchangeApp.ViewControllers
{
	[Register("SignInPageController")]
	public class SignInPageController : PageController
	{
		[ImportFromContainer]
		public ISettingService SettingService { get; set; }

		[ImportFromContainer]
		public IDiscoverService DiscoveryService { get; set; }

		[ImportFromContainer]
		public INetworkService NetworkService { get; set; }

		public SignInPageController (IntPtr handle) : base (handle)
		{
			PageTitle = ResourceService.GetString ("SignInPageTitle");
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			// AppKit asks DataSource for the combo box items only while UsesDataSource is true, so
			// both lines are needed.
			IPAddress.UsesDataSource = true;
			IPAddress.DataSource = new DeviceListDataSource (DiscoveryService);
		}

		private void ShowError (SignInErrorState state)
		{
			// The resource key is the enum member's name; a missing string leaves the label empty
			// instead of null.
			ErrorLabel.StringValue = ResourceService.GetString (state.ToString ()) ?? "";
			// Only NoError hides the label, so a successful sign-in also clears an earlier
			// message.
			ErrorLabel.Hidden = state == SignInErrorState.NoError;
		}

		private async void SignIn ()
		{
			var device = DiscoveryService.DeviceList.ToArray ().FirstOrDefault (d => DeviceListDataSource.Title (d) == IPAddress.StringValue);
			var address = device?.IPAddress ?? IPAddress.StringValue.Trim ();
			if (!NetworkService.GetIsNetworkAvailable ()) {
				ShowError (SignInErrorState.NoInterNetAccess);
				return;
			}
			// Only an IP literal passes, so a host name is rejected before any connection is
			// tried.
			if (!System.Net.IPAddress.TryParse (address, out _)) {
				ShowError (SignInErrorState.InvalidIPAddress);
				return;
			}

			try {
				// The user token is sent only while the setting enables it; otherwise null.
				var userToken = SettingService.Settings.AuthenticationTokenEnabled ? SettingService.Settings.UserAuthenticationToken : null;
				var state = await VisionExchangeService.SignInTaskAsync (address, Passcode.StringValue, userToken);
				ShowError (state);
				if (state == SignInErrorState.NoError) {
					InternetConnectionChecker.StartCheck ();
					PerformSegue ("MenuPage", this);
				}
			} catch (ProtocolVersionMismatchException) {
				var alert = new NSAlert () {
					AlertStyle = NSAlertStyle.Critical,
					MessageText = ResourceService.GetString ("WindowTitleVersionError"),
					InformativeText = ResourceService.GetString ("ProtocolVersionMismatch")
				};
				alert.RunModal ();
				PerformSegue ("ExpirePage", this);
			} catch (Exception) {
				ShowError (SignInErrorState.InvalidIPAddress);
			}
		}

		[Outlet]
		NSComboBox IPAddress { get; set; }

		[Outlet]
		NSSecureTextField Passcode { get; set; }

		[Outlet]
		NSTextField ErrorLabel { get; set; }

		[Action ("SignInAction:")]
		void SignInAction (NSObject sender)
		{
			SignIn ();
		}

		[Action ("SettingsAction:")]
		void SettingsAction (NSObject sender)
		{
			PerformSegue ("SettingsPage", this);
		}

		/// <summary>
		/// Nothing is cached: ItemCount and ObjectValueForItem both read the shared list on every
		/// call.
		/// </summary>
		class DeviceListDataSource : NSComboBoxDataSource
		{
			private readonly IDiscoverService _discoverService;

			public DeviceListDataSource (IDiscoverService discoverService)
			{
				_discoverService = discoverService;
			}

			public static string Title (DiscoveredDevice device) => $"{device.DeviceName} ({device.IPAddress})";

			public override nint ItemCount (NSComboBox comboBox) => _discoverService.DeviceList.Count;

			public override NSObject ObjectValueForItem (NSComboBox comboBox, nint index)
			{
				var devices = _discoverService.DeviceList.ToArray ();
				// The list can change between AppKit's count and item calls, so an index past the
				// fresh snapshot gives an empty entry instead of throwing.
				return new NSString (index < devices.Length ? Title (devices[index]) : "");
			}
		}
	}
}
