// Stand-in for the macOS host: the main loop, Main.storyboard, pages shown as text and the user's input from the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using WebKit;

namespace AppKit
{
	public static class ConsoleHost
	{
		internal const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		static readonly StringBuilder output = new StringBuilder();
		static readonly object gate = new object();
		static Loop loop;
		static Dictionary<string, Type> types;
		internal static bool Interactive;
		internal static NSWindow Popover;

		public static string Output { get { lock (output) return output.ToString(); } }
		public static NSViewController Front => (Popover ?? NSApplication.SharedApplication.MainWindow)?.ContentViewController;

		internal static void Print(string line)
		{
			lock (output)
			{
				output.AppendLine(line);
				Console.WriteLine(line);
			}
		}

		internal static void Init()
		{
			lock (gate)
			{
				if (types != null) return;
				var me = typeof(NSObject).Assembly;
				var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
				foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
					try
					{
						var name = AssemblyName.GetAssemblyName(file);
						if (!assemblies.Any(a => a.GetName().Name == name.Name)) assemblies.Add(Assembly.Load(name));
					}
					catch (Exception) { }
				types = new Dictionary<string, Type>();
				foreach (var a in assemblies.Where(a => a == me || a.GetReferencedAssemblies().Any(r => r.Name == me.GetName().Name)))
				{
					Type[] found;
					try { found = a.GetTypes(); } catch (ReflectionTypeLoadException e) { found = e.Types.Where(t => t != null).ToArray(); }
					foreach (var t in found)
					{
						types.TryAdd(t.Name, t);
						if (t.GetCustomAttribute<RegisterAttribute>(false) is RegisterAttribute r) types[r.Name] = t;
					}
				}
				var app = FindType("AppDelegate")?.Assembly ?? Assembly.GetEntryAssembly();
				Directory.SetCurrentDirectory(NSBundle.MainBundle.ResourcePath);
				ObjCRuntime.NativeStandIns.Install(app);
			}
		}

		internal static Type FindType(string name) => name != null && types != null && types.TryGetValue(name, out var t) ? t : null;

		public static void Launch()
		{
			lock (gate)
			{
				if (loop != null) return;
				loop = new Loop();
			}
			Init();
			loop.Post(_ => Start(), null);
			Settle();
		}

		static void Start()
		{
			var board = Storyboard.Main = new Storyboard("Main.storyboard");
			var app = NSApplication.SharedApplication;
			app.Delegate = (NSApplicationDelegate)Storyboard.Create(board.Doc.Descendants("customObject")
				.Select(e => FindType(Storyboard.A(e, "customClass"))).First(t => t != null && t.IsSubclassOf(typeof(NSApplicationDelegate))));
			var window = new NSWindow();
			app.windows.Add(window);
			app.KeyWindow = window;
			window.ContentViewController = board.Instantiate(Storyboard.A(board.Doc.Root, "initialViewController"));
			app.Delegate.DidFinishLaunching(new NSNotification(app, null));
			window.Appear(window.ContentViewController);
		}

		internal static void Main()
		{
			Interactive = true;
			Launch();
			string line;
			while ((line = Console.ReadLine()) != null)
				if (line.Trim().Length > 0) Run(line);
			loop.Send(_ => NSApplication.SharedApplication.Terminate(null), null);
		}

		public static string Run(string commandLine)
		{
			Launch();
			int start;
			lock (output) start = output.Length;
			loop.Post(_ => Execute(commandLine.Trim()), null);
			Settle();
			lock (output) return start <= output.Length ? output.ToString(start, output.Length - start) : output.ToString();
		}

		static void Settle()
		{
			do Thread.Sleep(50); while (!loop.Idle(300));
		}

		internal static void Invoke(Action action, bool wait)
		{
			// Before Launch there is no loop, so InvokeOnMainThread runs the action on the calling
			// thread instead of a main thread.
			if (loop == null) action();
			else if (wait) loop.Send(_ => action(), null);
			else loop.Post(_ => action(), null);
		}

		internal static bool Send(NSObject target, string selector, params object[] args)
		{
			for (var t = target?.GetType(); t != null; t = t.BaseType)
				foreach (var m in t.GetMethods(All | BindingFlags.DeclaredOnly))
					if (m.GetCustomAttribute<ActionAttribute>()?.Selector == selector || m.GetCustomAttribute<ExportAttribute>()?.Selector == selector)
					{
						Unwrap(() => m.Invoke(target, args));
						return true;
					}
			return false;
		}

		internal static object Unwrap(Func<object> call)
		{
			try { return call(); }
			catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); throw; }
		}

		static void Execute(string line)
		{
			var p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			var name = p.Length > 1 ? p[1] : "";
			var front = Front;
			switch (p[0])
			{
				case "show": Show(front); break;
				case "click": Click(front, name); break;
				case "type":
					if (Outlet(front, name) is NSTextField field && field.Editable && field.Enabled) field.Type(p.Length > 2 ? p[2] : "");
					else Print($"{name} is not an editable text field");
					break;
				case "segue": front.PerformSegue(name, front); break;
				case "js":
					if (!WKUserContentController.Post(name, p.Length > 2 ? p[2] : "")) Print("no script message handler " + name);
					break;
				case "sleep": NSWorkspace.SharedWorkspace.NotificationCenter.PostNotificationName(NSWorkspace.WillSleepNotification, null); break;
				case "reopen":
					var app = NSApplication.SharedApplication;
					app.Delegate.ApplicationShouldHandleReopen(app, app.windows.Any());
					break;
				case "quit": NSApplication.SharedApplication.Terminate(null); break;
				default: Print("commands: show, click NAME, type NAME TEXT, segue ID, js HANDLER BODY, sleep, reopen, quit"); break;
			}
		}

		static IEnumerable<PropertyInfo> Outlets(NSViewController c) => c.GetType().GetProperties(All).Where(p => p.IsDefined(typeof(OutletAttribute)));

		static object Outlet(NSViewController c, string name) => Outlets(c).FirstOrDefault(p => p.Name == name)?.GetValue(c);

		static void Show(NSViewController c)
		{
			Print($"== {c.View.Window?.Title} [{c.GetType().Name}]");
			foreach (var p in c.GetType().GetProperties().Where(p => p.IsDefined(typeof(ExportAttribute))))
				Print($"  {p.Name} = {p.GetValue(c)}");
			foreach (var (id, view) in c.bound)
				Print($"  {id}: {Describe(view)}");
			foreach (var p in Outlets(c))
			{
				var o = p.GetValue(c);
				Print($"  {p.Name}: {Describe(o)}");
				foreach (var row in (o as NSScrollView)?.DocumentView?.Subviews ?? new NSView[0])
					Print("    - " + string.Join(" | ", row.Subviews.Select(Describe)));
			}
		}

		static string Describe(object o)
		{
			if (o == null) return "null";
			var s = new StringBuilder(o.GetType().Name);
			if (o is NSSecureTextField secure) s.Append($" \"{new string('*', secure.StringValue.Length)}\"");
			else if (o is NSTextField text) s.Append($" \"{text.StringValue}\"");
			else if (o is NSButton button) s.Append($" \"{button.Title}\"");
			if (o is NSView view && Hidden(view)) s.Append(" hidden");
			if (o is NSControl control && !control.Enabled) s.Append(" disabled");
			if (o.GetType().GetProperty("IsOn") is PropertyInfo on && on.PropertyType == typeof(bool)) s.Append((bool)on.GetValue(o) ? " on" : " off");
			else if (o is NSButton check && check.IsSwitch) s.Append(" " + check.State.ToString().ToLowerInvariant());
			if (((o as NSButton)?.Image ?? (o as NSImageView)?.Image) is NSImage image) s.Append(" image=" + image.Name);
			if (o is NSProgressIndicator progress) s.Append(" value=" + progress.DoubleValue.ToString(CultureInfo.InvariantCulture));
			if (o is NSComboBox combo) s.Append(" items=[" + string.Join(", ", combo.Items) + "]");
			return s.ToString();
		}

		static void Click(NSViewController c, string name)
		{
			var target = Outlet(c, name) ?? Storyboard.Main.ControlFor(c, name);
			if (target == null) Print($"{c.GetType().Name} has no outlet or action {name}");
			else if (target is NSView view && Hidden(view)) Print(name + " is hidden");
			else if (target is NSControl control && !control.Enabled) Print(name + " is disabled");
			else if (target is NSButton button) button.PerformClick(button);
			else if (target is NSView custom) custom.MouseUp(new NSEvent());
		}

		internal static bool Hidden(NSView view) => view != null && (view.Hidden || Hidden(view.Superview));

		internal static void ShowPage(NSViewController c)
		{
			ClosePopover();
			var window = NSApplication.SharedApplication.MainWindow;
			var old = window.ContentViewController;
			old?.ViewWillDisappear();
			window.ContentViewController = c;
			old?.ViewDidDisappear();
			window.Appear(c);
		}

		internal static void ShowPopover(NSViewController c)
		{
			ClosePopover();
			var window = Popover = new NSWindow { popover = true };
			NSApplication.SharedApplication.windows.Add(window);
			window.ContentViewController = c;
			window.Appear(c);
		}

		internal static void ClosePopover()
		{
			var window = Popover;
			if (window == null) return;
			Popover = null;
			var c = window.ContentViewController;
			c.ViewWillDisappear();
			window.ContentViewController = null;
			NSApplication.SharedApplication.windows.Remove(window);
			c.ViewDidDisappear();
		}

		sealed class Loop : SynchronizationContext
		{
			readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
			readonly Thread thread;
			int pending;
			long last;

			internal Loop()
			{
				thread = new Thread(Run) { IsBackground = true, Name = "Main loop" };
				thread.Start();
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				Interlocked.Increment(ref pending);
				queue.Add((d, state));
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				if (Thread.CurrentThread == thread)
				{
					d(state);
					return;
				}
				ExceptionDispatchInfo error = null;
				using var done = new ManualResetEventSlim();
				Post(_ =>
				{
					try { d(state); }
					catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
					finally { done.Set(); }
				}, null);
				done.Wait();
				error?.Throw();
			}

			public override SynchronizationContext CreateCopy() => this;

			internal bool Idle(int ms) => Volatile.Read(ref pending) == 0 && Environment.TickCount64 - Interlocked.Read(ref last) >= ms;

			void Run()
			{
				SetSynchronizationContext(this);
				foreach (var (d, state) in queue.GetConsumingEnumerable())
				{
					try { d(state); }
					catch (Exception e) { Print("UNHANDLED " + e); }
					Interlocked.Exchange(ref last, Environment.TickCount64);
					Interlocked.Decrement(ref pending);
				}
			}
		}
	}

	sealed class Storyboard
	{
		internal static Storyboard Main;
		internal readonly XDocument Doc;
		readonly Dictionary<string, XElement> byId = new Dictionary<string, XElement>();
		static readonly Dictionary<string, Type> kinds = new Dictionary<string, Type>
		{
			["view"] = typeof(NSView), ["customView"] = typeof(NSView), ["textField"] = typeof(NSTextField),
			["secureTextField"] = typeof(NSSecureTextField), ["comboBox"] = typeof(NSComboBox), ["button"] = typeof(NSButton),
			["box"] = typeof(NSBox), ["scrollView"] = typeof(NSScrollView), ["clipView"] = typeof(NSClipView),
			["progressIndicator"] = typeof(NSProgressIndicator), ["tabView"] = typeof(NSTabView), ["stackView"] = typeof(NSStackView)
		};

		internal Storyboard(string path)
		{
			Doc = XDocument.Load(path);
			foreach (var e in Doc.Descendants())
				if (A(e, "id") is string id) byId.TryAdd(id, e);
		}

		internal static string A(XElement e, string name) => e.Attribute(name)?.Value;

		static double D(XElement e, string name) => double.Parse(A(e, name) ?? "0", CultureInfo.InvariantCulture);

		/// <summary>
		/// Calls the IntPtr constructor with IntPtr.Zero, where a real storyboard passes the handle
		/// of a newly created native object; types lacking that constructor are built through their
		/// parameterless one, public or not.
		/// </summary>
		internal static object Create(Type t) => ConsoleHost.Unwrap(() =>
			t.GetConstructor(ConsoleHost.All, new[] { typeof(IntPtr) }) is ConstructorInfo k ? k.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t, true));

		internal NSViewController Instantiate(string id)
		{
			var e = byId[id];
			var c = (NSViewController)Create(ConsoleHost.FindType(A(e, "customClass")) ?? typeof(NSViewController));
			c.scene = e;
			return c;
		}

		internal NSView BuildView(NSViewController c)
		{
			var ids = new Dictionary<string, NSObject> { [A(c.scene, "id")] = c };
			var wires = new List<(NSObject, XElement)> { (c, c.scene) };
			var root = c.scene.Elements().FirstOrDefault(x => A(x, "key") == "view") is XElement v ? Build(v, ids, wires) : new NSView();
			foreach (var (o, e) in wires)
				foreach (var k in e.Elements("connections").Elements())
				{
					ids.TryGetValue(A(k, "destination") ?? A(k, "target") ?? "", out var d);
					if (k.Name == "outlet")
					{
						var p = o.GetType().GetProperty(A(k, "property"), ConsoleHost.All) ?? throw new InvalidOperationException($"{o.GetType().Name} has no outlet {A(k, "property")}");
						p.SetValue(o, d);
					}
					else if (k.Name == "action" && o is NSControl control)
					{
						// An action with no known target goes to the scene's controller here,
						// whereas AppKit sends an untargeted action up the responder chain.
						control.target = d ?? c;
						control.action = A(k, "selector");
					}
					else if (k.Name == "segue" && o is NSButton button)
					{
						button.segue = k;
						button.owner = c;
					}
					else if (k.Name == "binding" && o is NSView view && d != null)
						Bind(c, view, d, k);
				}
			return root;
		}

		/// <summary>
		/// Handles only the value, hidden and enabled bindings; any other name is applied as
		/// enabled, and changes flow only from the source to the view, whereas Cocoa bindings
		/// support many more names and push control edits back to the source.
		/// </summary>
		static void Bind(NSViewController c, NSView view, NSObject source, XElement binding)
		{
			var key = A(binding, "keyPath").Replace("self.", "");
			var name = A(binding, "name");
			var negate = binding.Descendants("string").Any(s => s.Value == "NSNegateBoolean");
			void Apply()
			{
				var value = source.GetType().GetProperty(key).GetValue(source);
				if (name == "value") ((NSProgressIndicator)view).DoubleValue = Convert.ToDouble(value);
				else if (name == "hidden") view.Hidden = (bool)value != negate;
				else ((NSControl)view).Enabled = (bool)value != negate;
			}
			Apply();
			source.changed += changed => { if (changed == key) Apply(); };
			c.bound[A(binding.Parent.Parent, "id")] = view;
		}

		NSView Build(XElement e, Dictionary<string, NSObject> ids, List<(NSObject, XElement)> wires)
		{
			var v = (NSView)Create(ConsoleHost.FindType(A(e, "customClass")) ?? kinds[e.Name.LocalName]);
			if (e.Elements("rect").FirstOrDefault(r => A(r, "key") == "frame") is XElement f) v.Frame = new CGRect(D(f, "x"), D(f, "y"), D(f, "width"), D(f, "height"));
			v.Hidden = A(e, "hidden") == "YES";
			if (v is NSTextField text) text.StringValue = A(e, "stringValue") ?? "";
			if (v is NSButton b)
			{
				b.Title = A(e, "title") ?? "";
				b.AlternateTitle = A(e, "alternateTitle") ?? "";
				b.Image = NSImage.ImageNamed(A(e, "image"));
				if (A(e, "buttonType") == "check") b.SetButtonType(NSButtonType.Switch);
			}
			if (A(e, "id") is string id) ids[id] = v;
			wires.Add((v, e));
			AddChildren(v, e, ids, wires);
			return v;
		}

		void AddChildren(NSView parent, XElement e, Dictionary<string, NSObject> ids, List<(NSObject, XElement)> wires)
		{
			foreach (var x in e.Elements())
				if (kinds.ContainsKey(x.Name.LocalName))
				{
					var v = Build(x, ids, wires);
					var key = A(x, "key");
					if (key == "contentView" && parent is NSScrollView scroll) scroll.ContentView = (NSClipView)v;
					else parent.AddSubview(v);
				}
				else if (x.Name != "connections") AddChildren(parent, x, ids, wires);
		}

		internal NSControl ControlFor(NSViewController c, string selector) =>
			All(c.View).OfType<NSControl>().Where(x => x.action == selector).OrderBy(ConsoleHost.Hidden).FirstOrDefault();

		static IEnumerable<NSView> All(NSView v) => new[] { v }.Concat(v.Subviews.SelectMany(All));

		internal void PerformSegue(NSViewController source, string identifier, NSObject sender) =>
			Perform(source, source.scene?.Descendants("segue").FirstOrDefault(x => A(x, "identifier") == identifier)
				?? throw new InvalidOperationException($"Receiver ({source.GetType().Name}) has no segue with identifier '{identifier}'"), sender);

		internal void Perform(NSViewController source, XElement segue, NSObject sender)
		{
			var destination = Instantiate(A(segue, "destination"));
			source.PrepareForSegue(new NSStoryboardSegue(destination), sender);
			// Only popover segues are told apart; every other kind, sheet and modal included,
			// replaces the main window's content, whereas AppKit presents sheet and modal segues
			// over the source.
			if (A(segue, "kind") == "popover") ConsoleHost.ShowPopover(destination);
			else ConsoleHost.ShowPage(destination);
		}
	}
}
