/*
 * Hosts the device's web control page in a WKWebView and keeps the native toolbar and callout in
 * step with the page the web app shows. The web view, the Initialized flag and the last access
 * token are static, so a later instance of this controller reuses the loaded page when the token
 * is unchanged and reloads it otherwise. After the first navigation finishes, a script hook makes
 * the page post each page transition to the "ControlPage" message handler, which turns it into
 * PageState. PageState then drives toolbar button visibility, where callout commands are routed
 * and how a new callout is set up. Callout commands arrive as notifications and are forwarded into
 * the page as JavaScript calls.
 */
using System;
using WebKit;
using Foundation;
using AppKit;
using CoreGraphics;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;
using System.Reactive.Linq;
using Reactive.Bindings.Extensions;
using Serilog;
using System.Diagnostics;
using Security;
using Reactive.Bindings;
using System.Globalization;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Views.Mac;

namespace VisionExchangeApp.ViewControllers
{
	[Register("ControlPageController")]
    public class ControlPageController : PageController, IWKScriptMessageHandler, IWKNavigationDelegate, IWKUIDelegate
    {
        [ImportFromContainer]
        public ILogger Logger { get; set; }

        [ImportFromContainer]
        public ISettingService SettingService { get; set; }

        /// <summary>
        /// Shared by every instance so the loaded page survives leaving and returning to this
        /// controller; it is created in ViewDidLoad when absent and disposed only in OnSignOut.
        /// </summary>
        private static WKWebView WebView { get; set; }

        /// <summary>
        /// True once the page has loaded and the transition hook is injected for the current token;
        /// cleared on sign-out or when the constructor sees a different token.
        /// </summary>
        private static bool Initialized;

        private readonly SystemType _systemType;

        private string Url { get; set; }

        /// <summary>
        /// Token seen by the previous instance; the constructor compares it with the current one to
        /// decide whether the shared page can be reused.
        /// </summary>
        static private string _lastToken;
        
        /// <summary>
        /// Current web page as reported by the page itself; DistinctUntilChanged means a repeated
        /// report of the same page does not re-run subscribers.
        /// </summary>
        public ReactiveProperty<ControllerPageState> PageState { get; } = new ReactiveProperty<ControllerPageState>(ControllerPageState.Loading,mode: ReactivePropertyMode.DistinctUntilChanged);

        /// <summary>
        /// Observer tokens are kept so ViewWillDisappear can remove exactly these registrations.
        /// </summary>
        private NSObject calloutDidLoadToken;
        private NSObject calloutActionToken;

        public ControlPageController(IntPtr handle) : base(handle)
        {
			PageTitle = ResourceService.GetString("ControlPageTitle");
            // Example: returning to this page with the same token sets Initialized to true, so
            // ViewDidLoad skips the reload and jumps to Meeting; after a new sign-in the tokens
            // differ and the page is fetched again. On the first instance _lastToken is null, so
            // any non-null token forces a load.
            Initialized = VisionExchangeService.AccessToken == _lastToken;
            _lastToken = VisionExchangeService.AccessToken;
            _systemType = VisionExchangeService.SystemInfo.SystemType;
            // The token and the two-letter UI language go in the query string, and the page is
            // asked to hide its own title bar.
            Url = $"https://{VisionExchangeService.IPAddress}/?token={VisionExchangeService.AccessToken}&LCID={CultureInfo.CurrentCulture.TwoLetterISOLanguageName}&isTitlebarVisible=false";
            
            calloutActionToken = NSNotificationCenter.DefaultCenter.AddObserver(new NSString("CalloutActionNotification"), OnCalloutAction);
            calloutDidLoadToken = NSNotificationCenter.DefaultCenter.AddObserver(new NSString("CalloutDidLoad"), OnCalloutDidLoad);

            PageState
                .Subscribe(state => {
                    // Notifications, Participants and Loading hide both the callout and the other
                    // toolbar buttons, Neutral shows only the callout, and every other page shows
                    // both.
                    switch (state)
                    {
                        case ControllerPageState.Notifications:
                        case ControllerPageState.Participants:
                        case ControllerPageState.Loading:
                            ShowOtherToolbarButtons = false;
                            ShowCalloutButton = false;
                            break;
                        case ControllerPageState.Neutral:
                            ShowOtherToolbarButtons = false;
                            ShowCalloutButton = true;
                            break;
                        default:
                            ShowOtherToolbarButtons = true;
                            ShowCalloutButton = true;
                            break;
                    }
                });
            if(!Initialized)
            {
                PageState.Value = ControllerPageState.Loading;
            }
            
        }

        public override void OnSignOut()
        {
            base.OnSignOut();
            Initialized = false;
            // The shared web view belongs to the session, so it is released here and ViewDidLoad
            // creates a fresh one for the next sign-in.
            WebView.Dispose();
            WebView = null;
        }

        /// <summary>
        /// Key-value observed like the other exported flags below: the
        /// WillChangeValue/DidChangeValue pair lets Cocoa bindings on these keys update when the
        /// setter runs.
        /// </summary>
        bool _showCalloutButton = true;
        [Export("ShowCalloutButton")]
        public bool ShowCalloutButton
        {
            get => _showCalloutButton;
            set
            {
                WillChangeValue("ShowCalloutButton");
                _showCalloutButton = value;
                DidChangeValue("ShowCalloutButton");
            }
        }

        bool _showOtherToolbarButtons = true;
        [Export("ShowOtherToolbarButtons")]
        public bool ShowOtherToolbarButtons
        {
            get => _showOtherToolbarButtons;
            set
            {
                WillChangeValue("ShowOtherToolbarButtons");
                _showOtherToolbarButtons = value;
                DidChangeValue("ShowOtherToolbarButtons");
            }
        }

        bool _enableBackButton;
        [Export("EnableBackButton")]
        public bool EnableBackButton
        {
            get => _enableBackButton;
            set
            {
                WillChangeValue("EnableBackButton");
                _enableBackButton = value;
                DidChangeValue("EnableBackButton");
            }
        }

        [Export("OnCalloutAction:")]
        public void OnCalloutAction(NSNotification n)
        {
            // The command is inserted verbatim into a JavaScript call, so it must be an expression
            // such as a method call; History and Contacts take commands on their call page object,
            // every other page on the side menu.
            string action = n.UserInfo["command"] as NSString;
            if (PageState.Value == ControllerPageState.History || PageState.Value == ControllerPageState.Contacts)
            {
                CallControllerPageFunction(action);
            }
            else
            {
                CallSideMenuFunction(action);
            }
        }

        [Export("OnCalloutDidLoad:")]
        public void OnCalloutDidLoad(NSNotification n)
        {
            // Sets the newly loaded callout's mode from the current page; Neutral maps to
            // NotStarted, and pages without their own mode, such as Meeting, map to the callout's
            // Neutral.
            ControlPageCalloutController controller = n.Object as ControlPageCalloutController;
            if(PageState.Value == ControllerPageState.Input)
            {
                controller.CalloutState.Value = ControlPageCalloutController.ECalloutState.Input;
            }
            else if (PageState.Value == ControllerPageState.History)
            {
                controller.CalloutState.Value = ControlPageCalloutController.ECalloutState.History;
            }
            else if (PageState.Value == ControllerPageState.Contacts)
            {
                controller.CalloutState.Value = ControlPageCalloutController.ECalloutState.Contacts;
            }
            else if (PageState.Value == ControllerPageState.VCSetting)
            {
                controller.CalloutState.Value = ControlPageCalloutController.ECalloutState.VCSetting;
            }
            else if (PageState.Value == ControllerPageState.Neutral)
            {
                controller.CalloutState.Value = ControlPageCalloutController.ECalloutState.NotStarted;
            }
            else
            {
                controller.CalloutState.Value = ControlPageCalloutController.ECalloutState.Neutral;
            }
            // Video conferencing is offered only on VE1 systems and only while a meeting,
            // annotation, snapshot or whiteboard page is shown.
            controller.ShowVideoConferencing = _systemType == SystemType.VE1 && (PageState.Value == ControllerPageState.Meeting || PageState.Value == ControllerPageState.Annotation || PageState.Value == ControllerPageState.Snapshot || PageState.Value == ControllerPageState.Whiteboard);

        }

        bool _showActivityIndicator;
        [Export("ShowActivityIndicator")]
        public bool ShowActivityIndicator
        {
            get => _showActivityIndicator;
            set
            {
                WillChangeValue("ShowActivityIndicator");
                _showActivityIndicator = value;
                DidChangeValue("ShowActivityIndicator");
            }
        }

        private void CallControllerPageFunction(string function)
        {
            // Evaluated without a completion handler, so the result of the call is not reported
            // back.
            WebView.EvaluateJavaScript($"window['VEApp'].callPage.{function};", null);
        }

        private void CallSideMenuFunction(string function)
        {
            WebView.EvaluateJavaScript($"window['VEApp'].sidemenu.{function};", null);
        }

        private void AddScriptHandlers()
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Advances the activity indicator by one sixth of its range.
            ActivityIndicator.IncrementBy(1.0 / 6.0);
            ShowActivityIndicator = true;
            EnableBackButton = false;
            // Only the first visit of a session creates the web view; later visits reattach the
            // existing one with its loaded page.
            if (WebView == null)
            {
                WKWebViewConfiguration config = new WKWebViewConfiguration
                {
                    UserContentController = new WKUserContentController()
                };
                WebView = new CustomWebView(View.Frame, config);
            }

            // Registered on every appearance and removed in ViewWillDisappear, because a content
            // controller refuses a second handler under the same name.
            WebView.Configuration.UserContentController.AddScriptMessageHandler(this, "ControlPage");

            // The weak delegates point the shared web view at this instance, so navigation,
            // authentication and file panel callbacks reach the current controller.
            WebView.WeakNavigationDelegate = this;
            WebView.WeakUIDelegate = this;
            WebControl.ContentView = WebView;
            
            if (!Initialized)
            {
                WebView.LoadRequest(new NSUrlRequest(new NSUrl(Url)));
            }
            else
            {
                // The page is already loaded, so no navigation will finish; the state and buttons
                // DidFinishNavigation would set are applied here directly.
                PageState.Value = ControllerPageState.Meeting;
                ShowActivityIndicator = false;
                EnableBackButton = true;
            }
            Logger.Information("CtrlPage: LoadRequest");
        }

        public override void ViewWillDisappear()
        {
            // Stored so the next instance created with the same token treats the page as
            // initialized.
            _lastToken = VisionExchangeService.AccessToken;
            if (WebView != null)
            {
                WebView.Configuration.UserContentController.RemoveScriptMessageHandler("ControlPage");
            }
            NSNotificationCenter.DefaultCenter.RemoveObserver(calloutDidLoadToken);
            NSNotificationCenter.DefaultCenter.RemoveObserver(calloutActionToken);
            base.ViewWillDisappear();
        }

        [Outlet]
        NSProgressIndicator ActivityIndicator { get; set; }

        [Outlet]
        NSButton BackButton { get; set; }

        [Outlet]
        NSBox WebControl { get; set; }

        [Action("DownloadsFolderAction:")]
        void DownloadsFolderAction(NSObject sender)
        {
            // Opens the current user's Pictures folder in Finder, with the path built from the
            // user name.
            Process.Start("/System/Library/CoreServices/Finder.app", "/Users/" + Environment.UserName + "/Pictures");
        }

        [Action("MenuAction:")]
        void MenuAction(NSObject sender)
        {
            // On the meeting, loading or neutral page the menu segue is shown; on any other page
            // the button asks the web app to go back to the meeting page instead.
            if (PageState.Value == ControllerPageState.Meeting || PageState.Value == ControllerPageState.Loading || PageState.Value == ControllerPageState.Neutral)
            {
                PerformSegue("MenuPage", this);
            }
            else
            {
                CallSideMenuFunction("transitionToMeetingPage()");
            }
        }

        public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
        {
            // Body is the page name posted by the hook injected in DidFinishNavigation.
            if(message != null && !string.IsNullOrEmpty(message.Body.ToString()))
            {
                // A name with no matching ControllerPageState leaves state at the enum's default
                // value, which is then assigned.
                Enum.TryParse(message.Body.ToString(), out ControllerPageState state);
                PageState.Value = state;
            }
        }

        [Action("SignOutAction:")]
        void SignOutAction(NSObject sender)
        {
            SignOut();
        }

        [Export("webView:didFinishNavigation:")]
        public void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            if(!Initialized)
            {
                // Injected once per load: the page calls onPageTransition on each page change, and
                // this function forwards the page name to the ControlPage message handler.
                WebView.EvaluateJavaScript("window['VEApp'].onPageTransition = function(page){ window.webkit.messageHandlers.ControlPage.postMessage(page); };", null);
                Initialized = true;
            }
            ShowActivityIndicator = false;
            EnableBackButton = true;

        }

        [Export("webView:didReceiveAuthenticationChallenge:completionHandler:")]
        public void DidReceiveAuthenticationChallenge(WKWebView webView, NSUrlAuthenticationChallenge challenge, Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
        {
            SecTrust serverTrust = challenge.ProtectionSpace.ServerSecTrust;
            SecTrustResult result = serverTrust.Evaluate();
            Logger.Information("CtrlPage: DidReceiveAuthenticationChallenge");
            // Proceed and Unspecified are the results that mean the system accepted the
            // certificate chain.
            bool established = result == SecTrustResult.Proceed || result == SecTrustResult.Unspecified;
            // Otherwise the server is accepted when its first certificate's public key string
            // equals the device key held by AppDelegate.
            if (!established && serverTrust.Count > 0 && serverTrust[0].ToX509Certificate2().GetPublicKeyString() == AppDelegate.DevicePublicKey)
            {
				established = true;
            }

            if (established)
            {
                Logger.Information("CtrlPage: Established trust certificate");
                // Answering with a credential built from the trust object lets the load continue
                // against this server.
                NSUrlCredential credential = NSUrlCredential.FromTrust(serverTrust);
                completionHandler(NSUrlSessionAuthChallengeDisposition.UseCredential, credential);
            }
            else
            {
                Logger.Information("CtrlPage: Failed to establish trust certificate");
                challenge.Sender.CancelAuthenticationChallenge(challenge);
            }

        }

        [Export("webView:runOpenPanelWithParameters:initiatedByFrame:completionHandler:")]
        public void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]> completionHandler)
        {
            // prepare our Open Panel instance
            NSOpenPanel panel = NSOpenPanel.OpenPanel;
            panel.CanChooseFiles = true;
            // Multiple selection follows what the page's file input asked for.
            panel.AllowsMultipleSelection = parameters.AllowsMultipleSelection;

            panel.BeginSheet(NSApplication.SharedApplication.MainWindow, result =>
            {
                // 1 is the panel's OK response; on cancel the page gets null, meaning no files
                // were chosen.
                if (1 == (long)result)
                {
                    var urls = panel.Urls;
                    completionHandler(urls);
                }
                else
                {
                    completionHandler(null);
                }
            });
        }

        void ReleaseDesignerOutlets()
        {
            if (BackButton != null)
            {
                BackButton.Dispose();
                BackButton = null;
            }

            if (WebControl != null)
            {
                WebControl.Dispose();
                WebControl = null;
            }

            if (ActivityIndicator != null)
            {
                ActivityIndicator.Dispose();
                ActivityIndicator = null;
            }
        }
    }

    /// <summary>
    /// Web view that takes no AppKit action on right-clicks and refuses dropped files.
    /// </summary>
    internal class CustomWebView : WKWebView
    {
        public CustomWebView (CGRect frame, WKWebViewConfiguration config) : base(frame,config) {}
        public override void RightMouseDown(NSEvent theEvent)
        {
            //We are letting JS handle right click.
        }

        public override bool PerformDragOperation(NSDraggingInfo sender)
        {
            // A pasteboard with file names means files are being dropped; every other drag keeps
            // the default handling.
            if(sender.DraggingPasteboard.GetPropertyListForType(NSPasteboard.NSFilenamesType) != null)
            {
                //no drag/drop on webview right now
                return false;
            }
            else
            {
                return base.PerformDragOperation(sender);
            }
        }
    }

	/// <summary>
	/// Registers an empty NSObject subclass under the Objective-C name NSProxy; the true flag marks
	/// it as a wrapper for an existing native class.
	/// </summary>
	[Register("NSProxy", true)]
	public class NSProxy : NSObject
	{
		public NSProxy()
		{}
	}
}
