/*
 * A storyboard-registered view controller that adds no behaviour. Its load and represented-object
 * overrides only forward to NSViewController.
 */
using System;

using AppKit;
using Foundation;

namespace VisionExchangeApp.Views.Mac
{
    [Register("ViewController")]
    public class ViewController : NSViewController
    {
        /// <summary>
        /// Constructor used when the native object already exists; it passes that handle to the
        /// base class.
        /// </summary>
        public ViewController(IntPtr handle) : base(handle) {}

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
