/*
 * Shows license text in a web view placed inside a designer box. Callers may set htmlSource and
 * title before the view loads; otherwise the title comes from resources and the HTML from a
 * bundled file chosen by culture. Back goes to settings if the license was already accepted, and
 * to the license agreement page if not.
 */
using System;
using System.Linq;
using System.Text;
using AppKit;
using CoreGraphics;
using Foundation;
using VisionExchangeApp.Services.Configuration;
using WebKit;

namespace VisionExchangeApp.ViewControllers
{
    [Register("EULAPageController")]
    public class EULAPageController : PageController
    {
        [ImportFromContainer]
        public ISettingService SettingService { get; set; }

        /// <summary>
        /// A file URL string that NSUrl can parse; when null or empty, the bundled localized file
        /// is used instead.
        /// </summary>
        public string htmlSource { get; set; }
        public string title { get; set; }

        // Called when created from unmanaged code
        public EULAPageController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

			if (string.IsNullOrEmpty(title))
			{
				PageTitle = ResourceService.GetString("EULAPageTitle");
			}else
			{
				PageTitle = title;
			}

            // The web view is created with the view's frame and becomes the box's content.
            WKWebView webViewLocal = new WKWebView(View.Frame, new WKWebViewConfiguration());
			
			EULAWebView.ContentView = webViewLocal;
            NSUrl url;
            if (!string.IsNullOrEmpty(htmlSource))
            {
                url = new NSUrl(htmlSource);
            }
            else
            {
                url = RetrieveLocalizedURL();
            }
            // The second argument grants read access to that same URL, the file itself.
            webViewLocal.LoadFileUrl(url, url);
        }

        NSUrl RetrieveLocalizedURL()
        {
            // Only exact culture names match: ja-JP and en-US get their own files, and any other
            // culture, such as en-GB, gets the default file.
            switch (System.Globalization.CultureInfo.CurrentCulture.Name)
            {
                case "ja-JP":
                    return NSBundle.MainBundle.GetUrlForResource("Eula-Mac_jp", "html");
                case "en-US":
                    return NSBundle.MainBundle.GetUrlForResource("Eula-Mac_en-US", "html");
                default:
                    return NSBundle.MainBundle.GetUrlForResource("Eula-Mac", "html");
            }
        }

        [Outlet]
        NSBox EULAWebView { get; set; }

        [Action("BackAction:")]
        void BackAction(NSObject sender)
        {
            if (SettingService.Settings.EndUserLicenseAgreementAccepted)
            {
                PerformSegue("SettingsPage", this);
            }
            else
            {
                PerformSegue("LicenseAgreementPage", this);
            }
        }

        void ReleaseDesignerOutlets()
        {
            if (EULAWebView != null)
            {
                EULAWebView.Dispose();
                EULAWebView = null;
            }
        }
    }
}
