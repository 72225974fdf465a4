/*
 * Page with one action that passes a fixed store web address to Process.Start; it has no outlets.
 */
using System;
using System.Diagnostics;
using System.Linq;
using AppKit;
using Foundation;

namespace VisionExchangeApp.ViewControllers
{
    [Register("ExpirePageController")]
    public class ExpirePageController : PageController
    {
        // Called when created from unmanaged code
        public ExpirePageController(IntPtr handle) : base(handle)
        {
        }

        [Action("OpenStoreAction:")]
        void OpenStoreAction(NSObject sender)
        {
            Process.Start("https://www.vendor.example/VEapp");

        }
        void ReleaseDesignerOutlets()
        {
        }
    }
}
