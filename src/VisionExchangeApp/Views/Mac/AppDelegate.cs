/*
 * Ties the Mac application's lifetime to services resolved from DIContainer. System sleep and a
 * closed or lost session both stop screen mirroring, and a closed session also returns the main
 * window to sign-in and shows an alert. At launch it adds a server-certificate check, starts a
 * background update check through Sparkle, and subscribes to the connection's Closed event. It
 * also stores the key window for later reopening and seeds a DeviceName setting from the user name
 * when none exists. ApplicationShouldHandleReopen reuses the window saved in DidFinishLaunching,
 * so reopening depends on launch having run first.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using AppKit;
using Autofac;
using Foundation;
using ObjCRuntime;
using Sparkle;
using VisionExchangeApp.Models.Infrastructures.Environment;
using VisionExchangeApp.Models.Services;
using VisionExchangeApp.Models.Services.Mirroring;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.VisionExchangeAPI;
using VisionExchangeApp.ViewControllers;

namespace VisionExchangeApp.Views.Mac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// The window that was key when launch finished, brought back to the front when the app is
        /// reopened.
        /// </summary>
        NSWindow keyWindow;

        // The key of the Vision Exchange's own certificate, trusted although no authority signs it
        public const string DevicePublicKey = "3082010A0282010100DCE5CFE647778DDB2B77BEE0BFDE86626225443FBED896014B4672C28F8457B05A160CC09E5A8B36311C0189A63E8EDA25491AF83B4377A341B4727F9362B2E422645BF13B992ABF3E52A33A294594E698EE8A67B02EEAE49E97F8F6BB480F2EDBD39A8471FF5592C8B4C3531EDC4BE23AA2D6199F35E81C503D42B46289E1AD08A91495C73EBFEC9C3D6AB6AA120F9FF3789261C26A6BF930E1A9376CE7728DE3E58A33E1CE82660FEACCA91D2DD1A23B2D7B6F7EE6E1DB16A9AB68EA58C6B49DB02523C16DC121A3E5C06969EA524E920D693E301AFE2FBF4FE06581147E4BC2FC3D120EC850C40AD68FE39B8C87ADA8EF5AB50430DF04BCB2F36698D3C6030203010001";

        public AppDelegate()
        {
            // Registered in the constructor, so mirroring is stopped whenever the system is about
            // to sleep, independent of DidFinishLaunching.
            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(NSWorkspace.WillSleepNotification, async notify =>
            {
                await DIContainer.Resolve<IScreenMirroringService>().StopTaskAsync();
            });
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Added to the process-wide callback. A certificate passes if its public key string
            // equals DevicePublicKey, or if the platform reported no policy errors.
            ServicePointManager.ServerCertificateValidationCallback += (o, certificate, chain, errors) =>
                certificate.GetPublicKeyString() == DevicePublicKey || errors == SslPolicyErrors.None;

            SUUpdater.SharedUpdater.CheckForUpdatesInBackground();

            // Handle closed event of connection
            DIContainer.Resolve<IVisionExchangeService>().Closed += (s, e) =>
            {
                // The window and alert work below is run on the main thread, as AppKit requires.
                NSApplication.SharedApplication.InvokeOnMainThread(async () =>
                {
                    await DIContainer.Resolve<IScreenMirroringService>().StopTaskAsync();

                    // Show MainWindow
                    foreach (NSWindow window in NSApplication.SharedApplication.Windows)
                    {
                        // Only the first window that can become main is handled, and break stops
                        // the loop after it.
                        if (window.CanBecomeMainWindow)
                        {
                            // A PageController signs out by itself, and any other content
                            // controller is sent to the sign-in page by segue.
                            if (window.ContentViewController is PageController pageController)
                            {
                                pageController.SignOut();
                            }
                            else
                            {
                                window.ContentViewController.PerformSegue("SignInPage", this);
                            }

                            break;
                        }
                    }

                    // Connectivity checking stops once the session has ended.
                    InternetConnectionChecker.StopCheck();

                    // Show error alert
                    if (e.Message == ConnectionClosedMessageType.Closed)
                    {
                        var alert = new NSAlert()
                        {
                            AlertStyle = NSAlertStyle.Informational,
                            MessageText = DIContainer.Resolve<IResourceService>().GetString("WindowTitleSessionClosed"),
                            InformativeText = DIContainer.Resolve<IResourceService>().GetString("TextBlockSessionClosed")
                        };
                        alert.RunModal();
                    }
                    else if (e.Message == ConnectionClosedMessageType.Lost)
                    {
                        var alert = new NSAlert()
                        {
                            AlertStyle = NSAlertStyle.Critical,
                            MessageText = DIContainer.Resolve<IResourceService>().GetString("WindowTitleDisconnected"),
                            InformativeText = DIContainer.Resolve<IResourceService>().GetString("TextBlockDisconnected")
                        };
                        alert.RunModal();
                    }
                });
            };

            keyWindow = NSApplication.SharedApplication.KeyWindow;

            // environment setting
            if (DIContainer.Resolve<IConfigurationService>().Get<string>("DeviceName") == null)
            {
                DIContainer.Resolve<IConfigurationService>().Set("DeviceName", DIContainer.Resolve<IEnvironment>().UserName);
            }
        }

        public override void WillTerminate(NSNotification notification)
        {
        }

        public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
        {
            // Uses the window saved at launch. Returning true tells AppKit that the reopen was
            // handled.
            keyWindow.MakeKeyAndOrderFront(this);

            return true;
        }
    }
}
