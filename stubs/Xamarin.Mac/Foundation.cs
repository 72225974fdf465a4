// Stand-in for Xamarin.Mac's Foundation namespace: objects, strings, numbers, dictionaries, notifications, URLs, bundle and files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using AppKit;
using Security;

namespace Foundation
{
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name, bool isWrapper = false) { Name = name; IsWrapper = isWrapper; }
		public string Name { get; }
		public bool IsWrapper { get; }
	}

	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) => Selector = selector;
		public string Selector { get; }
	}

	public class ActionAttribute : Attribute
	{
		public ActionAttribute(string selector) => Selector = selector;
		public string Selector { get; }
	}

	public class OutletAttribute : Attribute { }

	public class NSObject : IDisposable
	{
		static long next;
		readonly IntPtr handle = (IntPtr)Interlocked.Increment(ref next);
		public NSObject() { }
		public NSObject(IntPtr handle) { }
		public virtual IntPtr Handle => handle;
		public NSObject Self => this;
		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
		public void InvokeOnMainThread(Action action) => ConsoleHost.Invoke(action, true);
		public void BeginInvokeOnMainThread(Action action) => ConsoleHost.Invoke(action, false);
		public virtual void WillChangeValue(string forKey) { }
		public virtual void DidChangeValue(string forKey) => changed?.Invoke(forKey);
		internal Action<string> changed;
		public bool IsKindOfClass(ObjCRuntime.Class aClass) => aClass?.Type?.IsInstanceOfType(this) == true;
	}

	public class NSString : NSObject
	{
		readonly string value;
		public NSString(string str) => value = str;
		public static implicit operator string(NSString str) => str?.value;
		public override string ToString() => value;
	}

	public class NSNumber : NSObject
	{
		readonly IConvertible value;
		public NSNumber(bool value) => this.value = value;
		public NSNumber(int value) => this.value = value;
		public NSNumber(double value) => this.value = value;
		public bool BoolValue => Convert.ToBoolean(value);
		public int Int32Value => Convert.ToInt32(value);
		public double DoubleValue => Convert.ToDouble(value);
		public override string ToString() => value is bool b ? (b ? "1" : "0") : value.ToString(CultureInfo.InvariantCulture);
	}

	public class NSDictionary : NSObject
	{
		readonly Dictionary<string, NSObject> items = new Dictionary<string, NSObject>();
		public NSDictionary() { }
		public NSDictionary(object key, object value) => Set(key.ToString(), value);
		internal void Set(string key, object value) => items[key] = value switch
		{
			null => null,
			NSObject o => o,
			string s => new NSString(s),
			bool b => new NSNumber(b),
			int i => new NSNumber(i),
			IConvertible c => new NSNumber(c.ToDouble(CultureInfo.InvariantCulture)),
			_ => throw new ArgumentException("Cannot store a " + value.GetType().Name + " in an NSDictionary")
		};
		public NSObject this[string key] => items.TryGetValue(key, out var v) ? v : null;
		public NSObject this[NSObject key] => this[key.ToString()];
		public nuint Count => (nuint)items.Count;
	}

	public class NSNotification : NSObject
	{
		internal NSNotification(string name, NSObject obj, NSDictionary userInfo) { Name = name; Object = obj; UserInfo = userInfo; }
		public string Name { get; }
		public NSObject Object { get; }
		public NSDictionary UserInfo { get; }
	}

	public class NSNotificationCenter : NSObject
	{
		sealed class Observer : NSObject { internal string Name; internal NSObject From; internal Action<NSNotification> Handler; }
		readonly List<Observer> observers = new List<Observer>();
		public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

		public NSObject AddObserver(NSString aName, Action<NSNotification> notify, NSObject fromObject = null)
		{
			var o = new Observer { Name = aName, From = fromObject, Handler = notify };
			lock (observers) observers.Add(o);
			return o;
		}

		public void RemoveObserver(NSObject observer) { lock (observers) observers.Remove(observer as Observer); }

		public void PostNotificationName(string aName, NSObject anObject) => PostNotificationName(aName, anObject, null);

		public void PostNotificationName(string aName, NSObject anObject, NSDictionary aUserInfo)
		{
			var n = new NSNotification(aName, anObject, aUserInfo);
			Observer[] matching;
			lock (observers) matching = observers.Where(o => (o.Name == null || o.Name == aName) && (o.From == null || o.From == anObject)).ToArray();
			foreach (var o in matching) o.Handler(n);
		}
	}

	public class NSUrl : NSObject
	{
		readonly Uri uri;
		public NSUrl(string urlString) => uri = new Uri(urlString, UriKind.RelativeOrAbsolute);
		public static NSUrl FromFilename(string path) => new NSUrl(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
		public string AbsoluteString => uri.OriginalString;
		public bool IsFileUrl => uri.IsAbsoluteUri && uri.IsFile;
		public string Path => !uri.IsAbsoluteUri ? uri.OriginalString : IsFileUrl ? uri.LocalPath : uri.AbsolutePath;
		public override string ToString() => AbsoluteString;
	}

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest(NSUrl url) => Url = url;
		public NSUrl Url { get; }
	}

	public class NSBundle : NSObject
	{
		NSDictionary info;
		public static NSBundle MainBundle { get; } = new NSBundle();
		public string ResourcePath => Path.Combine(AppContext.BaseDirectory, "Resources");
		public NSDictionary InfoDictionary => info ??= ReadPlist(Path.Combine(ResourcePath, "Info.plist"));

		public NSUrl GetUrlForResource(string name, string fileExtension)
		{
			var path = Path.Combine(ResourcePath, name + "." + fileExtension);
			return File.Exists(path) ? NSUrl.FromFilename(path) : null;
		}

		static NSDictionary ReadPlist(string path)
		{
			var d = new NSDictionary();
			foreach (var k in XDocument.Load(path).Root.Element("dict").Elements("key"))
			{
				var v = (XElement)k.NextNode;
				d.Set(k.Value, v.Name.LocalName switch { "true" => true, "false" => false, "integer" => (object)int.Parse(v.Value), "real" => double.Parse(v.Value, CultureInfo.InvariantCulture), _ => v.Value });
			}
			return d;
		}
	}

	public enum NSSearchPathDirectory : ulong { LibraryDirectory = 5 }

	public enum NSSearchPathDomain : ulong { User = 1 }

	public class NSFileManager : NSObject
	{
		public static NSFileManager DefaultManager { get; } = new NSFileManager();

		public NSUrl GetUrl(NSSearchPathDirectory directory, NSSearchPathDomain domain, NSUrl appropriateForUrl, bool shouldCreate, out NSError error)
		{
			error = null;
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), directory.ToString().Replace("Directory", ""));
			if (shouldCreate) Directory.CreateDirectory(path);
			return NSUrl.FromFilename(path);
		}
	}

	public class NSError : NSObject { }

	[Flags]
	public enum NSActivityOptions : ulong { SuddenTerminationDisabled = 1 << 14, IdleSystemSleepDisabled = 1 << 20 }

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
		public NSObject BeginActivity(NSActivityOptions options, string reason) => new NSObject();
	}

	public class NSAttributedString : NSObject
	{
		public NSAttributedString(string str, NSStringAttributes attributes = null) { Value = str; Attributes = attributes; }
		public string Value { get; }
		public NSStringAttributes Attributes { get; }
	}

	public class NSFormatter : NSObject
	{
		public virtual bool IsPartialStringValid(string partialString, out string newString, out NSString error)
		{
			newString = null;
			error = null;
			return true;
		}
		public virtual string StringFor(NSObject value) => throw new InvalidOperationException($"{GetType().Name} must implement stringForObjectValue:");
		public virtual bool GetObjectValue(out NSObject obj, string str, out NSString error) => throw new InvalidOperationException($"{GetType().Name} must implement getObjectValue:forString:errorDescription:");
	}

	public enum NSUrlSessionAuthChallengeDisposition : long { UseCredential, PerformDefaultHandling, CancelAuthenticationChallenge, RejectProtectionSpace }

	public interface INSUrlAuthenticationChallengeSender { void CancelAuthenticationChallenge(NSUrlAuthenticationChallenge challenge); }

	public class NSUrlProtectionSpace : NSObject { public SecTrust ServerSecTrust { get; } }

	public class NSUrlAuthenticationChallenge : NSObject
	{
		public NSUrlProtectionSpace ProtectionSpace { get; }
		public INSUrlAuthenticationChallengeSender Sender { get; }
	}

	public class NSUrlCredential : NSObject
	{
		public SecTrust Trust { get; private set; }
		public static NSUrlCredential FromTrust(SecTrust trust) => new NSUrlCredential { Trust = trust };
	}
}
