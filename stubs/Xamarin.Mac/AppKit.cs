// Stand-in for Xamarin.Mac's AppKit namespace: application, windows, view controllers, views and controls holding plain state.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder() { }
		public NSResponder(IntPtr handle) : base(handle) { }
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
		public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) => true;
	}

	public class NSApplication : NSResponder
	{
		internal readonly List<NSWindow> windows = new List<NSWindow>();
		public static NSApplication SharedApplication { get; } = new NSApplication();
		public NSApplicationDelegate Delegate { get; set; }
		public NSWindow[] Windows => windows.ToArray();
		public NSWindow KeyWindow { get; internal set; }
		public NSWindow MainWindow => windows.FirstOrDefault(w => w.CanBecomeMainWindow);
		public static void Init() => ConsoleHost.Init();
		public static void Main(string[] args) => ConsoleHost.Main();

		public void Terminate(NSObject sender)
		{
			Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification", this, null));
			ConsoleHost.Terminated = true;
			if (ConsoleHost.Interactive) Environment.Exit(0);
		}
	}

	public class NSWindow : NSResponder
	{
		string title = "";
		NSViewController content, appearing;
		internal bool popover;
		public string Title { get => title; set { title = value; Announce(); } }
		public bool CanBecomeMainWindow => !popover;
		public bool IsVisible { get; private set; } = true;
		public NSResponder FirstResponder { get; private set; }
		public NSView ContentView => content?.View;

		public NSViewController ContentViewController
		{
			get => content;
			set
			{
				if (content != null) content.View.window = null;
				content = value;
				if (value != null) value.View.window = this;
			}
		}

		public bool MakeFirstResponder(NSResponder aResponder) { FirstResponder = aResponder; return true; }

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			IsVisible = true;
			NSApplication.SharedApplication.KeyWindow = this;
			ConsoleHost.Print($"== {title} [{content?.GetType().Name}]");
		}

		internal void Appear(NSViewController c)
		{
			c.ViewWillAppear();
			appearing = c;
			c.ViewDidAppear();
			Announce();
		}

		void Announce()
		{
			if (appearing == null || appearing != content) return;
			appearing = null;
			ConsoleHost.Print($"== {title} [{content.GetType().Name}]");
		}
	}

	public class NSStoryboardSegue : NSObject
	{
		public NSStoryboardSegue(string identifier, NSObject sourceController, NSObject destinationController)
		{
			Identifier = identifier;
			SourceController = sourceController;
			DestinationController = destinationController;
		}
		public string Identifier { get; }
		public NSObject SourceController { get; }
		public NSObject DestinationController { get; }
	}

	public class NSViewController : NSResponder
	{
		NSView view;
		internal XElement scene;
		internal readonly Dictionary<string, NSView> bound = new Dictionary<string, NSView>();
		public NSViewController() { }
		public NSViewController(IntPtr handle) : base(handle) { }

		public NSView View
		{
			get
			{
				if (view == null)
				{
					view = scene == null ? new NSView() : Storyboard.Main.BuildView(this);
					ViewDidLoad();
				}
				return view;
			}
			set => view = value;
		}

		public virtual NSObject RepresentedObject { get; set; }
		public virtual void ViewDidLoad() { }
		public virtual void ViewWillAppear() { }
		public virtual void ViewDidAppear() { }
		public virtual void ViewWillDisappear() { }
		public virtual void ViewDidDisappear() { }
		public virtual void PrepareForSegue(NSStoryboardSegue segue, NSObject sender) { }
		public virtual void PerformSegue(string identifier, NSObject sender) => Storyboard.Main.PerformSegue(this, identifier, sender);

		public virtual void DismissController(NSObject viewController)
		{
			if (ConsoleHost.Popover?.ContentViewController == ((viewController as NSViewController) ?? this)) ConsoleHost.ClosePopover();
		}
	}

	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView>();
		internal NSWindow window;
		internal CGPoint origin;
		public NSView() { }
		public NSView(IntPtr handle) : base(handle) { }
		public NSView(CGRect frameRect) => Frame = frameRect;
		public virtual CGRect Frame { get; set; }
		public CGRect Bounds => new CGRect(origin.X, origin.Y, Frame.Width, Frame.Height);
		public NSView Superview { get; private set; }
		public NSView[] Subviews => subviews.ToArray();
		public NSWindow Window => window ?? Superview?.Window;
		public bool Hidden { get; set; }
		public CALayer Layer { get; set; }
		public bool WantsLayer { get => Layer != null; set => Layer = value ? Layer ?? new CALayer() : null; }
		public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
		public bool AutoresizesSubviews { get; set; } = true;
		public virtual CGSize FittingSize => Frame.Size;
		public NSLayoutDimension WidthAnchor => new NSLayoutDimension(this, true);
		public NSLayoutDimension HeightAnchor => new NSLayoutDimension(this, false);

		public virtual void AddSubview(NSView aView)
		{
			aView.RemoveFromSuperview();
			subviews.Add(aView);
			aView.Superview = this;
		}

		public void RemoveFromSuperview()
		{
			Superview?.subviews.Remove(this);
			Superview = null;
		}

		public void SetFrameSize(CGSize newSize) => Frame = new CGRect(Frame.X, Frame.Y, newSize.Width, newSize.Height);
		public void ScrollPoint(CGPoint aPoint) { if (Superview is NSClipView clip) clip.origin = aPoint; }
		public virtual void MouseDown(NSEvent theEvent) { }
		public virtual void MouseUp(NSEvent theEvent) { }
		public virtual void RightMouseDown(NSEvent theEvent) { }
		public virtual bool PerformDragOperation(NSDraggingInfo sender) => false;
	}

	public class NSLayoutDimension : NSObject
	{
		readonly NSView view;
		readonly bool width;
		internal NSLayoutDimension(NSView view, bool width) { this.view = view; this.width = width; }
		public NSLayoutConstraint ConstraintEqualToConstant(nfloat constant) => new NSLayoutConstraint(view, width, constant);
	}

	public class NSLayoutConstraint : NSObject
	{
		readonly NSView view;
		readonly bool width;
		readonly nfloat constant;
		bool active;
		internal NSLayoutConstraint(NSView view, bool width, nfloat constant) { this.view = view; this.width = width; this.constant = constant; }

		public bool Active
		{
			get => active;
			set
			{
				active = value;
				if (value) view.SetFrameSize(width ? new CGSize(constant, view.Frame.Height) : new CGSize(view.Frame.Width, constant));
			}
		}
	}

	public class NSControl : NSView
	{
		string stringValue = "";
		internal NSObject target;
		internal string action;
		public NSControl() { }
		public NSControl(IntPtr handle) : base(handle) { }
		public NSControl(CGRect frameRect) : base(frameRect) { }
		public bool Enabled { get; set; } = true;
		public NSFont Font { get; set; } = NSFont.FromFontName(".AppleSystemUIFont", 13);
		public NSFormatter Formatter { get; set; }
		public event EventHandler Activated;
		public virtual string StringValue
		{
			get => stringValue;
			set => stringValue = value == null ? throw new ArgumentNullException(nameof(value))
				: Formatter == null ? value : Formatter.GetObjectValue(out var obj, value, out _) ? Formatter.StringFor(obj) : stringValue;
		}

		internal void SendAction()
		{
			Activated?.Invoke(this, EventArgs.Empty);
			if (action != null && !ConsoleHost.Send(target, action, this)) ConsoleHost.Print($"{target?.GetType().Name} does not respond to {action}");
		}
	}

	public enum NSFocusRingType : ulong { Default, None, Exterior }

	public class NSTextField : NSControl
	{
		public NSTextField() { }
		public NSTextField(IntPtr handle) : base(handle) { }
		public NSTextField(CGRect frameRect) : base(frameRect) { }
		public bool Bordered { get; set; } = true;
		public bool DrawsBackground { get; set; } = true;
		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public NSColor BackgroundColor { get; set; }
		public NSFocusRingType FocusRingType { get; set; }
		public event EventHandler Changed;
		public void SizeToFit() => SetFrameSize(new CGSize(StringValue.Length * Font.PointSize * 0.6 + 4, Font.PointSize + 4));

		internal void Type(string text)
		{
			var s = "";
			foreach (var ch in text)
			{
				string replaced = null;
				if (Formatter == null || Formatter.IsPartialStringValid(s + ch, out replaced, out _)) s += ch;
				else if (replaced != null) s = replaced;
				else continue;
				StringValue = s;
				Changed?.Invoke(this, EventArgs.Empty);
			}
			StringValue = s;
		}
	}

	public class NSSecureTextField : NSTextField
	{
		public NSSecureTextField() { }
		public NSSecureTextField(IntPtr handle) : base(handle) { }
	}

	public class NSComboBoxDataSource : NSObject
	{
		public virtual nint ItemCount(NSComboBox comboBox) => 0;
		public virtual NSObject ObjectValueForItem(NSComboBox comboBox, nint index) => null;
	}

	public class NSComboBox : NSTextField
	{
		public NSComboBox() { }
		public NSComboBox(IntPtr handle) : base(handle) { }
		public bool UsesDataSource { get; set; }
		public NSComboBoxDataSource DataSource { get; set; }
		public void ReloadData() { }
		internal IEnumerable<string> Items => UsesDataSource && DataSource != null ? Enumerable.Range(0, (int)DataSource.ItemCount(this)).Select(i => DataSource.ObjectValueForItem(this, i)?.ToString()) : Enumerable.Empty<string>();
	}

	public enum NSButtonType : ulong { MomentaryLightButton, PushOnPushOff, Toggle, Switch, Radio }

	public enum NSCellStateValue : long { Mixed = -1, Off, On }

	public class NSButton : NSControl
	{
		NSButtonType type;
		internal XElement segue;
		internal NSViewController owner;
		public NSButton() { }
		public NSButton(IntPtr handle) : base(handle) { }
		public NSButton(CGRect frameRect) : base(frameRect) { }
		public string Title { get; set; } = "";
		public string AlternateTitle { get; set; } = "";
		public NSCellStateValue State { get; set; }
		public NSImage Image { get; set; }
		public bool Bordered { get; set; } = true;
		public NSAttributedString AttributedTitle { get => new NSAttributedString(Title); set => Title = value.Value; }
		public void SetButtonType(NSButtonType aType) => type = aType;
		internal bool IsSwitch => type == NSButtonType.Switch || type == NSButtonType.Radio;

		public void PerformClick(NSObject sender)
		{
			if (!Enabled) return;
			if (IsSwitch) State = State == NSCellStateValue.On && type == NSButtonType.Switch ? NSCellStateValue.Off : NSCellStateValue.On;
			SendAction();
			if (segue != null) Storyboard.Main.Perform(owner, segue, this);
		}
	}

	public enum NSBoxType : ulong { NSBoxPrimary, NSBoxSecondary, NSBoxSeparator, NSBoxOldStyle, NSBoxCustom }

	public class NSBox : NSView
	{
		NSView contentView;
		public NSBox() { }
		public NSBox(CGRect frameRect) : base(frameRect) { }
		public NSBoxType BoxType { get; set; }
		public string Title { get; set; } = "";

		public NSView ContentView
		{
			get => contentView;
			set
			{
				contentView?.RemoveFromSuperview();
				contentView = value;
				if (value != null) AddSubview(value);
			}
		}
	}

	public class NSClipView : NSView
	{
		public NSView DocumentView
		{
			get => Subviews.FirstOrDefault();
			set
			{
				foreach (var v in Subviews) v.RemoveFromSuperview();
				if (value != null) AddSubview(value);
			}
		}
	}

	public class NSScrollView : NSView
	{
		NSClipView contentView;
		public NSScrollView() => ContentView = new NSClipView();

		public override CGRect Frame
		{
			get => base.Frame;
			set
			{
				base.Frame = value;
				contentView?.SetFrameSize(value.Size);
			}
		}

		public NSClipView ContentView
		{
			get => contentView;
			set
			{
				contentView?.RemoveFromSuperview();
				AddSubview(contentView = value);
				value.SetFrameSize(Frame.Size);
			}
		}

		public NSView DocumentView { get => ContentView.DocumentView; set => ContentView.DocumentView = value; }
	}

	public class NSImageView : NSView
	{
		public NSImageView() { }
		public NSImageView(CGRect frameRect) : base(frameRect) { }
		public NSImage Image { get; set; }
	}

	public class NSProgressIndicator : NSView
	{
		public double DoubleValue { get; set; }
		public void IncrementBy(double delta) => DoubleValue += delta;
	}

	public class NSTabView : NSView { }

	public enum NSUserInterfaceLayoutOrientation : long { Horizontal, Vertical }

	public enum NSLayoutAttribute : long { Leading = 5, CenterY = 10 }

	public enum NSStackViewDistribution : long { GravityAreas = -1, Fill, FillEqually, FillProportionally, EqualSpacing, EqualCentering }

	public class NSStackView : NSView
	{
		readonly List<NSView> arranged = new List<NSView>();
		public NSUserInterfaceLayoutOrientation Orientation { get; set; }
		public NSLayoutAttribute Alignment { get; set; }
		public NSStackViewDistribution Distribution { get; set; }
		public nfloat Spacing { get; set; } = 8;
		public NSView[] ArrangedSubviews => arranged.ToArray();

		public void AddArrangedSubview(NSView view)
		{
			arranged.Add(view);
			AddSubview(view);
		}

		public override CGSize FittingSize
		{
			get
			{
				var sizes = arranged.Where(v => !v.Hidden && v.Superview == this).Select(v => v.FittingSize).ToList();
				double gaps = (double)Spacing * Math.Max(0, sizes.Count - 1);
				double along(CGSize s) => Orientation == NSUserInterfaceLayoutOrientation.Horizontal ? s.Width : s.Height;
				double across(CGSize s) => Orientation == NSUserInterfaceLayoutOrientation.Horizontal ? s.Height : s.Width;
				double length = sizes.Sum(along) + gaps, thickness = sizes.Select(across).DefaultIfEmpty(0).Max();
				return Orientation == NSUserInterfaceLayoutOrientation.Horizontal ? new CGSize(length, thickness) : new CGSize(thickness, length);
			}
		}
	}

	public class NSFont : NSObject
	{
		public string FontName { get; private set; }
		public nfloat PointSize { get; private set; }
		public static NSFont FromFontName(string fontName, nfloat fontSize) => new NSFont { FontName = fontName, PointSize = fontSize > 0 ? fontSize : 13 };
	}

	public class NSColor : NSObject
	{
		readonly double red, green, blue, alpha;
		NSColor(double r, double g, double b, double a) { red = r; green = g; blue = b; alpha = a; }
		public static NSColor White => new NSColor(1, 1, 1, 1);
		public static NSColor Blue => new NSColor(0, 0, 1, 1);
		public static NSColor Clear => new NSColor(0, 0, 0, 0);
		public static NSColor Control => new NSColor(0.93, 0.93, 0.93, 1);
		public CGColor CGColor => new CGColor(red, green, blue, alpha);
	}

	public class NSStringAttributes : NSObject
	{
		public NSColor ForegroundColor { get; set; }
	}

	public class NSImage : NSObject
	{
		static readonly HttpClient http = new HttpClient();

		public NSImage(string fileName) : this(File.Exists(fileName) ? File.ReadAllBytes(fileName) : null, Path.GetFileName(fileName)) { }
		public NSImage(NSUrl url) : this(Load(url), url.AbsoluteString) { }

		NSImage(byte[] data, string name)
		{
			if (data == null || data.Length == 0) throw new Exception($"Could not initialize an instance of the type 'AppKit.NSImage': no image at '{name}'.");
			Name = name;
			if (data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
				Size = new CGSize(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
		}

		public string Name { get; }
		public CGSize Size { get; set; }

		public static NSImage ImageNamed(string name) =>
			name == null ? null : File.Exists(name) ? new NSImage(name) : File.Exists(name + ".png") ? new NSImage(name + ".png") : null;

		static byte[] Load(NSUrl url)
		{
			try { return url.IsFileUrl ? File.ReadAllBytes(url.Path) : Task.Run(() => http.GetByteArrayAsync(url.AbsoluteString)).Result; }
			catch (Exception) { return null; }
		}
	}

	public enum NSAlertStyle : ulong { Warning, Informational, Critical }

	public class NSAlert : NSObject
	{
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";

		public nint RunModal()
		{
			ConsoleHost.Print($"ALERT {MessageText}: {InformativeText}");
			return 1000;
		}
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
		public static NSString WillSleepNotification { get; } = new NSString("NSWorkspaceWillSleepNotification");
		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

		public bool OpenUrl(NSUrl url)
		{
			ConsoleHost.Print("OPEN " + url);
			return true;
		}
	}

	public class NSEvent : NSObject { }

	public class NSPasteboard : NSObject
	{
		readonly Dictionary<string, NSObject> items = new Dictionary<string, NSObject>();
		public static NSString NSFilenamesType { get; } = new NSString("NSFilenamesPboardType");
		public NSObject GetPropertyListForType(string dataType) => items.TryGetValue(dataType, out var v) ? v : null;
	}

	public class NSDraggingInfo : NSObject
	{
		public NSPasteboard DraggingPasteboard { get; } = new NSPasteboard();
	}

	public class NSOpenPanel : NSObject
	{
		public static NSOpenPanel OpenPanel => new NSOpenPanel();
		public bool CanChooseFiles { get; set; }
		public bool AllowsMultipleSelection { get; set; }
		public NSUrl[] Urls { get; private set; } = new NSUrl[0];
		public void BeginSheet(NSWindow window, Action<nint> onEnded) => onEnded(0);
	}
}
