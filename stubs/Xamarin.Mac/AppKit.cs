// Stand-in for Xamarin.Mac's AppKit namespace: application, windows, view controllers, views and controls holding plain state.
using System;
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

		/// <summary>
		/// AppKit first asks the delegate whether to terminate and then ends the process; this stub
		/// skips that question and exits only in interactive console runs.
		/// </summary>
		public void Terminate(NSObject sender)
		{
			Delegate?.WillTerminate(new NSNotification(this, null));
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

		/// <summary>
		/// Always true with no effect here, whereas AppKit returns false when the change is refused
		/// and otherwise moves first responder status.
		/// </summary>
		public bool MakeFirstResponder(NSResponder aResponder) => true;

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			NSApplication.SharedApplication.KeyWindow = this;
			ConsoleHost.Print($"== {title} [{content?.GetType().Name}]");
		}

		internal void Appear(NSViewController c)
		{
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
		public NSStoryboardSegue(NSObject destinationController) => DestinationController = destinationController;
		public NSObject DestinationController { get; }
	}

	public class NSViewController : NSResponder
	{
		NSView view;
		internal XElement scene;
		internal readonly Dictionary<string, NSView> bound = new Dictionary<string, NSView>();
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
		}

		public virtual NSObject RepresentedObject { get; set; }
		public virtual void ViewDidLoad() { }
		public virtual void ViewDidAppear() { }
		public virtual void ViewWillDisappear() { }
		public virtual void ViewDidDisappear() { }
		public virtual void PrepareForSegue(NSStoryboardSegue segue, NSObject sender) { }
		public virtual void PerformSegue(string identifier, NSObject sender) => Storyboard.Main.PerformSegue(this, identifier, sender);

		/// <summary>
		/// Only a controller shown as the console popover is dismissed here, whereas AppKit
		/// dismisses any presented controller, such as a sheet.
		/// </summary>
		public virtual void DismissController(NSObject viewController)
		{
			if (ConsoleHost.Popover?.ContentViewController == ((viewController as NSViewController) ?? this)) ConsoleHost.ClosePopover();
		}
	}

	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView>();
		internal NSWindow window;
		public NSView() { }
		public NSView(CGRect frameRect) => Frame = frameRect;
		public CGRect Frame { get; set; }
		public CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);
		public NSView Superview { get; private set; }
		public NSView[] Subviews => subviews.ToArray();
		public NSWindow Window => window ?? Superview?.Window;
		public bool Hidden { get; set; }
		public CALayer Layer { get; set; }
		public bool WantsLayer { get => Layer != null; set => Layer = value ? Layer ?? new CALayer() : null; }
		public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
		public bool AutoresizesSubviews { get; set; } = true;
		/// <summary>
		/// Echoes the frame size, where AppKit computes the fitting size from the view's
		/// constraints.
		/// </summary>
		public CGSize FittingSize => Frame.Size;
		public NSLayoutDimension WidthAnchor => new NSLayoutDimension();
		public NSLayoutDimension HeightAnchor => new NSLayoutDimension();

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
		public void ScrollPoint(CGPoint aPoint) { }
		public virtual void MouseUp(NSEvent theEvent) { }
		public virtual void RightMouseDown(NSEvent theEvent) { }
		public virtual bool PerformDragOperation(NSDraggingInfo sender) => false;
	}

	public class NSLayoutDimension : NSObject
	{
		/// <summary>
		/// Each call gives a fresh constraint that never affects layout, so setting Active does
		/// nothing, unlike AppKit.
		/// </summary>
		public NSLayoutConstraint ConstraintEqualToConstant(nfloat constant) => new NSLayoutConstraint();
	}

	public class NSLayoutConstraint : NSObject
	{
		public bool Active { get; set; }
	}

	public class NSControl : NSView
	{
		string stringValue = "";
		internal NSObject target;
		internal string action;
		public NSControl() { }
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

	public enum NSFocusRingType : ulong { None = 1 }

	public class NSTextField : NSControl
	{
		public NSTextField() { }
		public NSTextField(CGRect frameRect) : base(frameRect) { }
		public bool Bordered { get; set; } = true;
		public bool DrawsBackground { get; set; } = true;
		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public NSColor BackgroundColor { get; set; }
		public NSFocusRingType FocusRingType { get; set; }
		public void SizeToFit() { }

		internal void Type(string text)
		{
			var s = "";
			foreach (var ch in text)
			{
				string replaced = null;
				if (Formatter == null || Formatter.IsPartialStringValid(s + ch, out replaced, out _)) s += ch;
				else if (replaced != null) s = replaced;
			}
			StringValue = s;
		}
	}

	public class NSSecureTextField : NSTextField { }

	public class NSComboBoxDataSource : NSObject
	{
		public virtual nint ItemCount(NSComboBox comboBox) => 0;
		public virtual NSObject ObjectValueForItem(NSComboBox comboBox, nint index) => null;
	}

	public class NSComboBox : NSTextField
	{
		public bool UsesDataSource { get; set; }
		public NSComboBoxDataSource DataSource { get; set; }
		internal IEnumerable<string> Items => UsesDataSource && DataSource != null ? Enumerable.Range(0, (int)DataSource.ItemCount(this)).Select(i => DataSource.ObjectValueForItem(this, i)?.ToString()) : Enumerable.Empty<string>();
	}

	public enum NSButtonType : ulong { Switch = 3 }

	public enum NSCellStateValue : long { Mixed = -1, Off, On }

	public class NSButton : NSControl
	{
		NSButtonType type;
		internal XElement segue;
		internal NSViewController owner;
		public NSButton() { }
		public NSButton(CGRect frameRect) : base(frameRect) { }
		public string Title { get; set; } = "";
		public string AlternateTitle { get; set; } = "";
		public NSCellStateValue State { get; set; }
		public NSImage Image { get; set; }
		public bool Bordered { get; set; } = true;
		public NSAttributedString AttributedTitle { get => new NSAttributedString(Title); set => Title = value.Value; }
		public void SetButtonType(NSButtonType aType) => type = aType;
		internal bool IsSwitch => type == NSButtonType.Switch;

		public void PerformClick(NSObject sender)
		{
			if (!Enabled) return;
			if (IsSwitch) State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			SendAction();
			if (segue != null) Storyboard.Main.Perform(owner, segue, this);
		}
	}

	public enum NSBoxType : ulong { NSBoxSeparator = 2 }

	public class NSBox : NSView
	{
		NSView contentView;
		public NSBox() { }
		public NSBox(CGRect frameRect) : base(frameRect) { }
		public NSBoxType BoxType { get; set; }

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

		public NSClipView ContentView
		{
			get => contentView;
			set
			{
				contentView?.RemoveFromSuperview();
				AddSubview(contentView = value);
			}
		}

		public NSView DocumentView { get => ContentView.DocumentView; set => ContentView.DocumentView = value; }
	}

	public class NSImageView : NSView
	{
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

	public enum NSStackViewDistribution : long { FillEqually = 1, EqualSpacing = 3 }

	public class NSStackView : NSView
	{
		public NSUserInterfaceLayoutOrientation Orientation { get; set; }
		public NSLayoutAttribute Alignment { get; set; }
		public NSStackViewDistribution Distribution { get; set; }
		public nfloat Spacing { get; set; } = 8;
		public void AddArrangedSubview(NSView view) => AddSubview(view);
	}

	public class NSFont : NSObject
	{
		public nfloat PointSize { get; private set; }
		/// <summary>
		/// Any name gives a font here and only the size is kept, whereas AppKit returns null for a
		/// font it cannot find.
		/// </summary>
		public static NSFont FromFontName(string fontName, nfloat fontSize) => new NSFont { PointSize = fontSize > 0 ? fontSize : 13 };
	}

	public class NSColor : NSObject
	{
		/// <summary>
		/// Every color is a new, identical object, unlike AppKit's distinct colors.
		/// </summary>
		public static NSColor White => new NSColor();
		public static NSColor Blue => new NSColor();
		public static NSColor Clear => new NSColor();
		public static NSColor Control => new NSColor();
		public CGColor CGColor => new CGColor();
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
		}

		public string Name { get; }
		public CGSize Size { get; set; }

		/// <summary>
		/// Only finds a file of that exact name in the current directory, whereas AppKit also
		/// searches bundle resources for a name without an extension and system images.
		/// </summary>
		public static NSImage ImageNamed(string name) =>
			name == null ? null : File.Exists(name) ? new NSImage(name) : null;

		static byte[] Load(NSUrl url)
		{
			try { return Task.Run(() => http.GetByteArrayAsync(url.AbsoluteString)).Result; }
			catch (Exception) { return null; }
		}
	}

	public enum NSAlertStyle : ulong { Informational = 1, Critical = 2 }

	public class NSAlert : NSObject
	{
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";

		/// <summary>
		/// Prints instead of showing a dialog and returns 1000, AppKit's first-button code, without
		/// waiting for the user.
		/// </summary>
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

		/// <summary>
		/// Only prints and reports success, whereas AppKit opens the URL in the default
		/// application.
		/// </summary>
		public bool OpenUrl(NSUrl url)
		{
			ConsoleHost.Print("OPEN " + url);
			return true;
		}
	}

	public class NSEvent : NSObject { }

	public class NSPasteboard : NSObject
	{
		public static NSString NSFilenamesType { get; } = new NSString("NSFilenamesPboardType");
		/// <summary>
		/// Always null, so drops carry no file names, whereas AppKit returns the pasteboard's data
		/// for that type.
		/// </summary>
		public NSObject GetPropertyListForType(string dataType) => null;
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
		/// <summary>
		/// Calls back at once with 0, the cancel response, and leaves Urls empty, whereas AppKit
		/// shows a sheet and calls back once the user chooses.
		/// </summary>
		public void BeginSheet(NSWindow window, Action<nint> onEnded) => onEnded(0);
	}
}
