/*
 * Startup page. On load it starts device discovery without waiting for it. On appear it
 * initializes settings from a per-user Library file and sets the download folder under the user's
 * Pictures. It records hardware acceleration support from the CPU brand and clears license
 * acceptance when the stored last-used version differs from the running one. It then segues to the
 * license page or to sign-in.
 */
using VisionExchangeApp.Models.Services.Discover;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using System.Runtime.InteropServices;

namespace VisionExchangeApp.ViewControllers
{	
	[Register("SplashPageController")]
	public class SplashPageController : PageController
	{
		#region Private Variables
     	#endregion

        #region Computed Properties
        [ImportFromContainer]
        public Serilog.ILogger Logger { get; set; }

        [ImportFromContainer]
        public VisionExchangeApp.Models.Infrastructures.Environment.IEnvironment Environment { get; set; }

        [ImportFromContainer]
        public VisionExchangeApp.Services.Configuration.ISettingService SettingService { get; set; }

        [ImportFromContainer]
        public VisionExchangeApp.Models.Services.Discover.IDiscoverService DiscoveryService { get; set; }

        [ImportFromContainer]
        public VisionExchangeApp.Models.Services.Platform.IPlatformService PlatformService { get; set; }
        #endregion

        #region Constructors
        // Called when created from unmanaged code
        public SplashPageController(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// Binding for sysctlbyname. It is called twice: first with a null buffer so the length
        /// argument returns the needed size, then with a buffer of that size.
        /// </summary>
        [DllImport("/usr/lib/libSystem.dylib",EntryPoint="sysctlbyname", CharSet = CharSet.Ansi)]
        static extern int sysctlbyname(
            [MarshalAs (UnmanagedType.LPStr)] 
            string systemProperty, 
            byte [] output, 
            ref IntPtr length, 
            IntPtr newP, 
            IntPtr newLen);
        #endregion

        #region Public Methods
        private void EnumerateDomains()
        {
            var domains = Zeroconf.ZeroconfResolver.BrowseDomainsAsync().Result;
            foreach(var domain in domains)
            {
                System.Console.WriteLine(domain.Key);
                foreach(var host in domain)
                {
                    System.Console.WriteLine(host);
                }
            }
        }

        private async Task StartDiscovery()
        {
            await Task.Run(() => {
                

                var results = Zeroconf.ZeroconfResolver.ResolveAsync("_vpmirror._tcp.local.").Result;
                foreach (var result in results)
                {
                    DiscoveryService.DeviceList.Add(new DiscoveredDevice { IPAddress = result.IPAddress, DeviceName = result.DisplayName });
                }
            });
            
        }

        /// <summary>
        /// async void lets ViewDidLoad return at once while discovery runs.
        /// </summary>
        private async void OnViewDidLoad()
        {            
            await DiscoveryService.StartDiscoverTaskAsync();
        }

        public override void ViewDidAppear()
        {
			base.ViewDidAppear();

			// Get the Directory Of library Settings File.
			String pathToLibSettings = RetrieveLibraryPath();

			// Set the username and environment.
			SettingService.Initialize(Environment.UserName, pathToLibSettings);

			VisionExchangeService.InitializeDownloadFolder("/Users/" + Environment.UserName + "/Pictures/");

			SettingService.Settings.SupportsHWAcceleration = CanSupportHWAcceleration();
            // A version change resets acceptance only in memory; it is saved again when the user
            // agrees on the license page.
            if (!SettingService.Settings.LastVersionUsed.Equals(PlatformService.AppVersion))
            {
                SettingService.Settings.EndUserLicenseAgreementAccepted = false;
            }

            // Check for EULA acceptance.
            if (!SettingService.Settings.EndUserLicenseAgreementAccepted)
            {
                PerformSegue("LicensePage", this);
            }
            else
            {
                PerformSegue("SignInPage", this);
            }
        }

        #endregion

        /// <summary>
        /// Joins the user's Library folder with a fixed relative path to the JSON settings file.
        /// </summary>
        private string RetrieveLibraryPath()
		{
            var url = NSFileManager.DefaultManager.GetUrl(NSSearchPathDirectory.LibraryDirectory, NSSearchPathDomain.User, null, false, out NSError error);
            return url.Path + "/Sony/VEApp/Vision_Exchange_App_Settings.json";
		}

		#region Override Methods
		public override void ViewDidLoad()

		{
			base.ViewDidLoad();
			OnViewDidLoad();
		}
        #endregion
        /// <summary>
        /// Returns true only if the lowercased CPU brand string contains "i5" or "i7"; a failed
        /// sysctl call gives false. Example: a brand string holding "i7-" gives true, and one
        /// holding only "i3" gives false.
        /// </summary>
        bool CanSupportHWAcceleration()
        {
            string systemProperty = "machdep.cpu.brand_string";
            var size = IntPtr.Zero;
            if (sysctlbyname(systemProperty, null, ref size, IntPtr.Zero, IntPtr.Zero) == 0)
            {
                // Allocated to the size reported by the first call, so the second call fills the
                // whole string.
                byte[] byteArray = new byte[size.ToInt32()];
                if (sysctlbyname(systemProperty, byteArray, ref size, IntPtr.Zero, IntPtr.Zero) == 0)
                {
                    var cpuModelName = Encoding.UTF8.GetString(byteArray).ToLower();
                    if (cpuModelName.Contains("i5") || cpuModelName.Contains("i7"))
                        return true;
                }
            }
            return false;
        }
	}

}
