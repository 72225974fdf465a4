/*
 * Lists the device's snapshots as rows with checkboxes, downloads the checked ones and shows
 * per-row and overall progress. RefreshFileList fetches the list and CreateListView builds the
 * rows by hand inside the scroll view; the same builder redraws the selection as a status list
 * once a download starts. Row checkboxes feed EnabledCount, which drives the Download button and
 * the tri-state Select All box. The Download button toggles: the first press starts the download
 * and relabels the button, the second resets the counters and list and opens the Pictures folder
 * in Finder. Download state events from each snapshot update the row icons and the progress
 * percentage on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Serilog;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;

namespace VisionExchangeApp.ViewControllers
{
    [Register("DownloadPageController")]
    public class DownloadPageController : PageController
    {
        [ImportFromContainer]
        public ILogger Logger { get; set; }

        /// <summary>
        /// Key-value observed, like the two properties below, so bindings on these keys update when
        /// the setter runs.
        /// </summary>
        [Export("ShowActivityIndicator")]
        public bool ShowActivityIndicator
        {
            get => showActivityIndicator;
            set
            {
                WillChangeValue("ShowActivityIndicator");
                showActivityIndicator = value;
                DidChangeValue("ShowActivityIndicator");
            }
        }

        [Export("ShowDownloadProgressIndicator")]
        public bool ShowDownloadProgressIndicator
        {
            get => showDownloadProgressIndicator;
            set
            {
                WillChangeValue("ShowDownloadProgressIndicator");
                showDownloadProgressIndicator = value;
                DidChangeValue("ShowDownloadProgressIndicator");
            }
        }

        [Export("DownloadProgressPercentage")]
        public double DownloadProgressPercentage
        {
            get => downloadProgressPercentage;
            set
            {
                WillChangeValue("DownloadProgressPercentage");
                downloadProgressPercentage = value;
                DidChangeValue("DownloadProgressPercentage");
            }
        }

        /// <summary>
        /// Snapshots in the order their rows appear; DownloadButtonAction pairs row i with item i.
        /// </summary>
        List<Snapshot> SnapshotList { get; set; } = new List<Snapshot>();

        /// <summary>
        /// EnabledCount counts checked row boxes; DownloadedCount counts finished or failed
        /// downloads and also picks the row whose icon is updated next; FailedCount feeds the error
        /// message.
        /// </summary>
        private int EnabledCount = 0;
        private int DownloadedCount = 0;
        private int FailedCount = 0;

        /// <summary>
        /// Height in points of each list row.
        /// </summary>
        const int CELL_HEIGHT = 100;

        private bool showActivityIndicator = false;
        /// <summary>
        /// False while choosing snapshots and true after a download was started; decides what the
        /// Download button does.
        /// </summary>
        private bool snapshotsDownloaded;
        private bool showDownloadProgressIndicator = false;
        private string downloadButtonTitle;
        private double downloadProgressPercentage;
        private int toDownloadCount;

        public DownloadPageController(IntPtr handle) : base(handle)
        {
            PageTitle = ResourceService.GetString("DownloadPageTitle");
            snapshotsDownloaded = false;
            EnabledCount = 0;
            DownloadedCount = 0;
            FailedCount = 0;
            
        }

        private void CreateListView(List<Snapshot> Snapshots, bool downloaded)
        {
            // The content is at least as tall as the scroll view. Example: 3 rows need 300 points,
            // so a 500-point scroll view gives a 500-point content view; 8 rows make it 800.
            nfloat viewHeight = Snapshots.Count * CELL_HEIGHT > ScrollView.Frame.Height ? Snapshots.Count * CELL_HEIGHT : ScrollView.Frame.Height;
            NSView contentView = new NSView(new CGRect(0, 0, ScrollView.Frame.Width - 10, viewHeight));
            for (int i = 0; i < Snapshots.Count; i++)
            {
                Snapshot snapshot = Snapshots[i];
                // AppKit's origin is bottom-left, so row i sits CELL_HEIGHT*(i+1) below the top:
                // with 500 points, row 0 starts at 400 and row 1 at 300, putting the first
                // snapshot at the top.
                NSView cellView = new NSView(new CGRect(0, contentView.Bounds.GetMaxY() - CELL_HEIGHT * (i + 1), contentView.Frame.Width, CELL_HEIGHT));
                // In selection mode the checkbox is added first, so it is subview 0 of the row,
                // the index DownloadButtonAction and SelectAllButtonAction read. Its frame copies
                // the Select All box's x and size and is centred vertically in the row.
                if (!downloaded)
                {
                    NSButton button = new NSButton(new CGRect(SelectAllButton.Frame.X, 0.5 * (CELL_HEIGHT - SelectAllButton.Frame.Height), SelectAllButton.Frame.Width, SelectAllButton.Frame.Height));
                    button.Title = "";
                    button.SetButtonType(NSButtonType.Switch);
                    button.Activated += onSnapshotButtonActivated;
                    cellView.AddSubview(button);
                }
                NSImageView snapshotImage = new NSImageView(new CGRect(30, 14, 128, 72));
                snapshotImage.Image = new NSImage(new NSUrl(VisionExchangeService.GetSnapshotImageURL(snapshot.Id)));
                cellView.AddSubview(snapshotImage);
                NSTextField snapshotName = new NSTextField(new CGRect(snapshotImage.Frame.GetMaxX() + 5, 40, 160, 20));
                ApplyFontToControl(snapshotName);
                snapshotName.StringValue = snapshot.Name;
                snapshotName.Bordered = false;
                snapshotName.BackgroundColor = NSColor.Clear;
                snapshotName.Editable = false;
                snapshotName.Selectable = false;
                cellView.AddSubview(snapshotName);
                NSBox separator = new NSBox(new CGRect(0, 0, contentView.Frame.Width, 1));
                separator.BoxType = NSBoxType.NSBoxSeparator;
                cellView.AddSubview(separator);
                // In status mode there is no checkbox, so image, name, separator and this icon are
                // subviews 0 to 3; StatePropertyChanged reads index 3.
                if (downloaded)
                {
                    NSImageView iconImage = new NSImageView(new CGRect(snapshotName.Frame.GetMaxX() + 5, 30, 40, 40));
                    iconImage.Image = new NSImage("icon_download_wait.png");
                    cellView.AddSubview(iconImage);
                    // Each snapshot's state changes drive StatePropertyChanged for the icons and
                    // the progress bar.
                    snapshot.State.PropertyChanged += StatePropertyChanged;
                    snapshot.State.Value = SnapshotDownloadState.Waiting;
                }

                contentView.AddSubview(cellView);
            }

            ScrollView.DocumentView = contentView;
            var documentsView = ScrollView.DocumentView as NSView;
            // Scrolls so the top of the content, where the first row is, is visible.
            documentsView.ScrollPoint(new CGPoint(0, documentsView.Frame.GetMaxY() - ScrollView.ContentView.Bounds.Height));
        }

        private async void RefreshFileList()
        {
            try
            {
                ShowActivityIndicator = true;
                ErrorLabel.Hidden = true;
                // On failure SnapshotList keeps its previous contents, and the list view below is
                // still rebuilt from it.
                SnapshotList = await VisionExchangeService.GetSnapshotList();
                if (SnapshotList.Count == 0)
                {
                    ErrorLabel.Hidden = false;
                    ErrorLabel.StringValue = ResourceService.GetString("NoSnapshot");

                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                ErrorLabel.Hidden = false;
                ErrorLabel.StringValue = ResourceService.GetString("FailedToGetSnapshotList");
            }
            CreateListView(SnapshotList, false);
            ShowActivityIndicator = false;
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            // Stays disabled until at least one checkbox is on; see onSnapshotButtonActivated.
            DownloadButton.Enabled = false;
            RefreshFileList();
        }

        void StatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Marshals to the main thread because the handler changes views.
            InvokeOnMainThread(() =>
            {
                var state = sender as Reactive.Bindings.ReactiveProperty<SnapshotDownloadState>;
                // The row updated is the one at index DownloadedCount, so icons follow the rows in
                // order: the counter advances only on Finished or Failed, moving the next event on
                // to the next row.
                NSImageView iconImage = ((NSView)ScrollView.DocumentView).Subviews[DownloadedCount].Subviews[3] as NSImageView;
                if (state.Value == SnapshotDownloadState.Finished)
                {
                    iconImage.Image = new NSImage("icon_download_check.png");
                    DownloadedCount++;
                }
                else if (state.Value == SnapshotDownloadState.Failed)
                {
                    iconImage.Image = new NSImage("icon_download_error.png");
                    DownloadedCount++;
                    FailedCount++;
                    ErrorLabel.Hidden = false;
                    ErrorLabel.StringValue = ResourceService.GetString("DownloadFailed").Replace("%d", FailedCount.ToString());
                }
                else if (state.Value == SnapshotDownloadState.Waiting)
                {
                    iconImage.Image = new NSImage("icon_download_wait.png");
                }
                else
                {
                    iconImage.Image = new NSImage("icon_download_progress.png");
                }
                // Example: 2 of 5 done gives 40 percent; failed downloads count as done.
                DownloadProgressPercentage = (double)DownloadedCount / toDownloadCount * 100.0;
            });
        }




        void onSnapshotButtonActivated(object sender, EventArgs e)
        {
            NSButton button = sender as NSButton;
            // Counts checked boxes by adding or removing one per click according to the button's
            // new state.
            EnabledCount = button.State == NSCellStateValue.On ? EnabledCount + 1 : EnabledCount - 1;
            if (EnabledCount == 0)
            {
                DownloadButton.Enabled = false;
                SelectAllButton.State = NSCellStateValue.Off;
            }
            else
            {
                DownloadButton.Enabled = true;
                // Select All shows mixed while only some rows are checked, for example 2 of 5, and
                // on when all of them are.
                if (EnabledCount < SnapshotList.Count())
                    SelectAllButton.State = NSCellStateValue.Mixed;
                else
                    SelectAllButton.State = NSCellStateValue.On;
            }
        }

        [Outlet]
        NSClipView ClipView { get; set; }

        [Outlet]
        NSButton DownloadButton { get; set; }

        [Outlet]
        NSTextField ErrorLabel { get; set; }

        [Outlet]
        NSScrollView ScrollView { get; set; }

        [Outlet]
        NSButton SelectAllButton { get; set; }

        [Action("DownloadButtonAction:")]
        void DownloadButtonAction(NSObject sender)
        {
            // First press: collect the checked rows, switch the list to status mode and start the
            // download.
            if (!snapshotsDownloaded)
            {
                List<Snapshot> selectedSnapshots = new List<Snapshot>();
                for (int i = 0; i < SnapshotList.Count; i++)
                {
                    // Row i's first subview is its checkbox, and rows were built in SnapshotList
                    // order.
                    NSButton snapshotButton = ((NSView)ScrollView.DocumentView).Subviews[i].Subviews[0] as NSButton;
                    if (snapshotButton.State == NSCellStateValue.On)
                    {
                        selectedSnapshots.Add(SnapshotList[i]);
                    }
                }
                // Kept as the divisor for the progress percentage.
                toDownloadCount = selectedSnapshots.Count();
                SelectAllButton.Enabled = false;
                CreateListView(selectedSnapshots, true);
                ShowDownloadProgressIndicator = true;
                VisionExchangeService.DownloadSnapshotList(selectedSnapshots);
                snapshotsDownloaded = true;
                // The current title is kept so the second press can restore it.
                downloadButtonTitle = DownloadButton.Title;
                DownloadButton.Title = ResourceService.GetString("DownloadComplete");
            }
            else
            {
                // Second press: restore the selection screen with zeroed counters and open the
                // Pictures folder in Finder.
                snapshotsDownloaded = false;
                DownloadButton.Title = downloadButtonTitle;
                DownloadButton.Enabled = false;
                // RefreshFileList is async and rebuilds the list after its await, while the lines
                // below run right away.
                RefreshFileList();
                SelectAllButton.Enabled = true;
                SelectAllButton.State = NSCellStateValue.Off;
                EnabledCount = 0;
                DownloadedCount = 0;
                FailedCount = 0;
                Process.Start("/System/Library/CoreServices/Finder.app", "/Users/" + Environment.UserName + "/Pictures");
                ShowDownloadProgressIndicator = false;
                DownloadProgressPercentage = 0;
            }
        }

        [Action("DownloadsAction:")]
        void DownloadsAction(NSObject sender)
        {
            Process.Start("/System/Library/CoreServices/Finder.app", "/Users/" + Environment.UserName + "/Pictures");
        }

        [Action("MenuAction:")]
        void MenuAction(NSObject sender)
        {
            PerformSegue("MenuPage", this);
        }

        [Action("SelectAllButtonAction:")]
        void SelectAllButtonAction(NSObject sender)
        {
            var button = sender as NSButton;
            // The box has already toggled when the action fires, so this is the state every row
            // should take.
            var state = button.State;

            foreach (NSView view in ((NSView)ScrollView.DocumentView).Subviews)
            {
                var snapshotButton = view.Subviews[0] as NSButton;
                if (snapshotButton.State != state)
                    snapshotButton.PerformClick(view);
            }
        }

        [Action("SignOutAction:")]
        void SignOutAction(NSObject sender)
        {
            SignOut();
        }

        void ReleaseDesignerOutlets()
        {
            if (ClipView != null)
            {
                ClipView.Dispose();
                ClipView = null;
            }

            if (DownloadButton != null)
            {
                DownloadButton.Dispose();
                DownloadButton = null;
            }

            if (ScrollView != null)
            {
                ScrollView.Dispose();
                ScrollView = null;
            }

            if (SelectAllButton != null)
            {
                SelectAllButton.Dispose();
                SelectAllButton = null;
            }
            if (ErrorLabel != null)
            {
                ErrorLabel.Dispose();
                ErrorLabel = null;
            }
        }
    }
}
