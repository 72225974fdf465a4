/*
 * Builds a popup column of command buttons and routes clicks back to the page that opened it. On
 * load it subscribes to CalloutState, so every change shows or hides the buttons for that mode,
 * and posts "CalloutDidLoad". It then gives every button and a version row one common width and
 * moves them into a vertical stack. A click wired to CalloutAction posts
 * "CalloutActionNotification" with the button's AlternateTitle as the command and dismisses the
 * controller. Designer outlets are released in ReleaseDesignerOutlets.
 */
using System;
using System.Linq;
using System.Text;
using AppKit;
using Foundation;
using Reactive.Bindings;
using CoreGraphics;

namespace VisionExchangeApp.ViewControllers
{
	[Register("ControlPageCalloutController")]
	public class ControlPageCalloutController : PageController
	{
        #region Public Types
        /// <summary>
        /// Modes of the callout, each mapped to a visible button set by the subscription in
        /// ViewDidLoad. Input and VCSetting hide every button that subscription controls, which
        /// leaves only VideoConfBtn and the version row.
        /// </summary>
        public enum ECalloutState
        {
            Neutral,
            Contacts,
            History,
            Input,
            VCSetting,
            NotStarted
        }
        #endregion

        /// <summary>
        /// Backing field for ShowVideoConferencing, set to false by the constructor through the
        /// property.
        /// </summary>
        private bool _showVideoConferencing;

        /// <summary>
        /// Exported under this key for Objective-C key-value observing. The setter brackets the
        /// assignment with WillChangeValue and DidChangeValue; without them, observers and bindings
        /// of the key would not see the new value.
        /// </summary>
        [Export("ShowVideoConferencing")]
        public bool ShowVideoConferencing
        {
            get
            {
                return _showVideoConferencing;
            }

            set
            {
                WillChangeValue("ShowVideoConferencing");
                _showVideoConferencing = value;
                DidChangeValue("ShowVideoConferencing");
            }
        }

        /// <summary>
        /// Current mode of the callout, starting at Neutral; ViewDidLoad's subscription turns each
        /// value into button visibility.
        /// </summary>
        public ReactiveProperty<ECalloutState> CalloutState { get; } = new ReactiveProperty<ECalloutState>(ECalloutState.Neutral);
        // Called when created from unmanaged code
        public ControlPageCalloutController(IntPtr handle) : base(handle)
        {
            // Assigned through the property rather than the field, so key-value notifications fire
            // even for the initial value.
            ShowVideoConferencing = false;
        }

        private void ApplyFont(NSTextField ctrl)
        {
            nfloat fontSize = -1;
            if (ctrl.Font != null)
            {
                fontSize = ctrl.Font.PointSize;
            }

            if (NSFont.FromFontName(FontName, fontSize) != null)
            {
                ctrl.Font = NSFont.FromFontName(FontName, fontSize);
            }
        }

        /// <summary>
        /// Builds a horizontal row 40 points high: a 6-point blank padding field, the localized
        /// version label and the software version string. The label and number fields are sized to
        /// their text and pinned to that width. ViewDidLoad uses the row's fitting width as the
        /// minimum callout width.
        /// </summary>
        private NSStackView CreateVersionView()
        {
            // Automatic constraints are off, so only the anchor constraints set here and in
            // ViewDidLoad size the row.
            NSStackView stackView = new NSStackView { Orientation = NSUserInterfaceLayoutOrientation.Horizontal, Alignment = NSLayoutAttribute.CenterY, Distribution = NSStackViewDistribution.FillEqually, Spacing = 0, AutoresizesSubviews = false, TranslatesAutoresizingMaskIntoConstraints = false };
            stackView.HeightAnchor.ConstraintEqualToConstant(40).Active = true;

            // padding for version label
            NSTextField paddingText = new NSTextField(new CGRect(0, 0, 6, 12));
            // Borderless, transparent and read-only, this field shows nothing and serves only as a
            // 6-point leading gap.
            paddingText.Bordered = false;
            paddingText.FocusRingType = NSFocusRingType.None;
            paddingText.DrawsBackground = false;
            paddingText.WidthAnchor.ConstraintEqualToConstant(6).Active = true;
            paddingText.Editable = false;
            ApplyFontToControl(paddingText);

            // text field for version label
            NSTextField versionLabelText = new NSTextField();
            versionLabelText.FocusRingType = NSFocusRingType.None;
            versionLabelText.Editable = false;
            versionLabelText.StringValue = ResourceService.GetString("VersionLabel");
            // SizeToFit runs before Bounds.Width is read, so the width constraint matches the
            // localized text.
            versionLabelText.SizeToFit();
            versionLabelText.Bordered = false;
            versionLabelText.DrawsBackground = false;
            versionLabelText.WidthAnchor.ConstraintEqualToConstant(versionLabelText.Bounds.Width).Active = true;
            ApplyFontToControl(versionLabelText);

            // text field for version number
            NSTextField versionNumberText = new NSTextField();
            versionNumberText.FocusRingType = NSFocusRingType.None;
            versionNumberText.Editable = false;
            versionNumberText.StringValue = VisionExchangeService.SystemInfo.SoftwareVersion;
            versionNumberText.SizeToFit();
            versionNumberText.Bordered = false;
            versionNumberText.DrawsBackground = false;
            versionNumberText.WidthAnchor.ConstraintEqualToConstant(versionNumberText.Bounds.Width).Active = true;
            ApplyFontToControl(versionNumberText);

            stackView.AddArrangedSubview(paddingText);
            stackView.AddArrangedSubview(versionLabelText);
            stackView.AddArrangedSubview(versionNumberText);

            return stackView;
        }

        /// <summary>
        /// Returns the widest visible direct subview of View, and never less than min. Hidden views
        /// are skipped, so the result depends on visibility when it is called. Example: with min
        /// 120 and visible widths 100 and 180, it returns 180; if every subview is hidden, it
        /// returns 120.
        /// </summary>
        private nfloat GetCalloutWidth(nfloat min)
        {
            var width = min;
            foreach (var view in View.Subviews)
            {
                if (!view.Hidden)
                {
                    width = (nfloat)Math.Max(width, view.Bounds.Width);
                }
            }
            return width;
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Set the initial button state
            CalloutState.Subscribe(state =>
            {
                // Button.Hidden のとき(true)はボタン見えない。
                WhiteboardBtn.Hidden = state != ECalloutState.Neutral;
                ParticipantsBtn.Hidden = state != ECalloutState.Neutral;
                NotificationsBtn.Hidden = state != ECalloutState.Neutral;
                CloseSessBtn.Hidden = state != ECalloutState.Neutral;
                // Shutdown stays visible in two modes, Neutral and NotStarted.
                ShutdownBtn.Hidden = state != ECalloutState.Neutral && state != ECalloutState.NotStarted;
                // Add and Remove show in Contacts and History; Edit (below) shows only in
                // Contacts.
                VcAdd.Hidden = (state != ECalloutState.Contacts) && (state != ECalloutState.History);
                VcRemove.Hidden = (state != ECalloutState.Contacts) && (state != ECalloutState.History);
                VcEdit.Hidden = (state != ECalloutState.Contacts);
            });
            // Neutral is set before measuring, so the widths taken below reflect the neutral
            // button set and the Contacts-only buttons are not counted.
            CalloutState.Value = ECalloutState.Neutral;

            // Indicate MainPage that this controller has been loaded.
            Foundation.NSNotificationCenter.DefaultCenter.PostNotificationName("CalloutDidLoad", this);

            // create version view
            var versionView = CreateVersionView();

            // The common width is the widest visible designer view, but at least the version row's
            // fitting width.
            var calloutWidth = GetCalloutWidth(versionView.FittingSize.Width);

            // Every button and the version row get the same fixed width, so the leading-aligned
            // stack forms an even column whatever each title's length.
            VideoConfBtn.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            WhiteboardBtn.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            ParticipantsBtn.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            NotificationsBtn.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            CloseSessBtn.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            ShutdownBtn.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            VcAdd.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            VcRemove.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            VcEdit.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;
            versionView.WidthAnchor.ConstraintEqualToConstant(calloutWidth).Active = true;

            // A vertical stack with no spacing whose arranged order below is the top-to-bottom
            // display order.
            NSStackView stackView = new NSStackView();
            stackView.Orientation = NSUserInterfaceLayoutOrientation.Vertical;
            stackView.Alignment = NSLayoutAttribute.Leading;
            stackView.Distribution = NSStackViewDistribution.EqualSpacing;
            stackView.Spacing = 0;
            stackView.AutoresizesSubviews = false;
            stackView.TranslatesAutoresizingMaskIntoConstraints = false;

            stackView.AddArrangedSubview(VideoConfBtn);
            stackView.AddArrangedSubview(WhiteboardBtn);
            stackView.AddArrangedSubview(ParticipantsBtn);
            stackView.AddArrangedSubview(NotificationsBtn);
            stackView.AddArrangedSubview(CloseSessBtn);
            stackView.AddArrangedSubview(ShutdownBtn);
            stackView.AddArrangedSubview(VcAdd);
            stackView.AddArrangedSubview(VcRemove);
            stackView.AddArrangedSubview(VcEdit);
            stackView.AddArrangedSubview(versionView);

            // View is given the stack's fitting size, so the popup content matches the column.
            View.SetFrameSize(stackView.FittingSize);
            View.AddSubview(stackView);
        }


        // VideoConfBtn, WhiteboardBtn, ParticipantBtn, NotificationsBtn, CloseSessBtn, ShutdownSessBtnのクリックアクションを受ける
        // CallOutActionNotificationを投げる => MainPageControllerへ
        // dismiss => この画面を閉じる
        [Action("CalloutAction:")]
        void CalloutAction(NSObject sender)
        {
            // The command sent is AlternateTitle, not Title, so the visible text can be localized
            // without changing the value the receiver matches on.
            var button = sender as NSButton;

            // The notification's user info holds the single key "command".
            var dict = new NSDictionary(new NSString("command"), button.AlternateTitle);

            // Tell the Main Page that a button in the callout has been called.
            Foundation.NSNotificationCenter.DefaultCenter.PostNotificationName("CalloutActionNotification", sender, dict);

            // Close the callout view.
            DismissController(Self);
        }

        #region Designer outlets

        [Outlet]
        NSTextField AppVersion { get; set; }

        [Outlet]
        NSButton CloseSessBtn { get; set; }

        [Outlet]
        NSButton NotificationsBtn { get; set; }

        [Outlet]
        NSButton ParticipantsBtn { get; set; }

        [Outlet]
        NSButton ShutdownBtn { get; set; }

        [Outlet]
        NSStackView VersionView { get; set; }

        [Outlet]
        NSButton VideoConfBtn { get; set; }

        [Outlet]
        NSButton WhiteboardBtn { get; set; }

        [Outlet]
        NSButton VcAdd { get; set; }

        [Outlet]
        NSButton VcRemove { get; set; }

        [Outlet]
        NSButton VcEdit { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and nulls it, so a repeat call finds every outlet null
        /// and does nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (AppVersion != null)
            {
                AppVersion.Dispose();
                AppVersion = null;
            }

            if (CloseSessBtn != null)
            {
                CloseSessBtn.Dispose();
                CloseSessBtn = null;
            }

            if (NotificationsBtn != null)
            {
                NotificationsBtn.Dispose();
                NotificationsBtn = null;
            }

            if (ParticipantsBtn != null)
            {
                ParticipantsBtn.Dispose();
                ParticipantsBtn = null;
            }

            if (ShutdownBtn != null)
            {
                ShutdownBtn.Dispose();
                ShutdownBtn = null;
            }

            if (VersionView != null)
            {
                VersionView.Dispose();
                VersionView = null;
            }

            if (VideoConfBtn != null)
            {
                VideoConfBtn.Dispose();
                VideoConfBtn = null;
            }

            if (WhiteboardBtn != null)
            {
                WhiteboardBtn.Dispose();
                WhiteboardBtn = null;
            }

            if (VcAdd != null)
            {
                VcAdd.Dispose();
                VcAdd = null;
            }

            if (VcRemove != null)
            {
                VcRemove.Dispose();
                VcRemove = null;
            }

            if (VcEdit != null)
            {
                VcEdit.Dispose();
                VcEdit = null;
            }
        }
        #endregion
    }
}
