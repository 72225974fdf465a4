// Stand-in for Xamarin.Mac's Foundation namespace: objects, strings, numbers, dictionaries, notifications, URLs, bundle and files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AppKit;
using Security;

namespace Foundation
{
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name, bool isWrapper = false) => Name = name;
		public string Name { get; }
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
		public NSObject() { }
		public NSObject(IntPtr handle) { }
		public NSObject Self => this;
		/// <summary>
		/// Does nothing here, whereas Xamarin.Mac releases the native object.
		/// </summary>
		public void Dispose() { }
		public void InvokeOnMainThread(Action action) => ConsoleHost.Invoke(action, true);
		public virtual void WillChangeValue(string forKey) { }
		/// <summary>
		/// Notifies only the internal changed hook that storyboard bindings use; Foundation's
		/// key-value observing reaches every registered observer.
		/// </summary>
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
		public bool BoolValue => Convert.ToBoolean(value);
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
			_ => throw new ArgumentException("Cannot store a " + value.GetType().Name + " in an NSDictionary")
		};
		public NSObject this[string key] => items.TryGetValue(key, out var v) ? v : null;
	}

	public class NSNotification : NSObject
	{
		internal NSNotification(NSObject obj, NSDictionary userInfo) { Object = obj; UserInfo = userInfo; }
		public NSObject Object { get; }
		public NSDictionary UserInfo { get; }
	}

	public class NSNotificationCenter : NSObject
	{
		sealed class Observer : NSObject { internal string Name; internal Action<NSNotification> Handler; }
		readonly List<Observer> observers = new List<Observer>();
		public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

		public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
		{
			var o = new Observer { Name = aName, Handler = notify };
			lock (observers) observers.Add(o);
			return o;
		}

		public void RemoveObserver(NSObject observer) { lock (observers) observers.Remove(observer as Observer); }

		public void PostNotificationName(string aName, NSObject anObject) => PostNotificationName(aName, anObject, null);

		public void PostNotificationName(string aName, NSObject anObject, NSDictionary aUserInfo)
		{
			var n = new NSNotification(anObject, aUserInfo);
			Observer[] matching;
			lock (observers) matching = observers.Where(o => o.Name == aName).ToArray();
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
		public string Path => IsFileUrl ? uri.LocalPath : uri.AbsolutePath;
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

		/// <summary>
		/// Stores every value as its element text, so a true or false element becomes an empty
		/// string and arrays lose their structure, unlike Foundation, which yields typed numbers,
		/// arrays and dictionaries.
		/// </summary>
		static NSDictionary ReadPlist(string path)
		{
			var d = new NSDictionary();
			foreach (var k in XDocument.Load(path).Root.Element("dict").Elements("key"))
			{
				var v = (XElement)k.NextNode;
				d.Set(k.Value, v.Value);
			}
			return d;
		}
	}

	public enum NSSearchPathDirectory : ulong { LibraryDirectory = 5 }

	public enum NSSearchPathDomain : ulong { User = 1 }

	public class NSFileManager : NSObject
	{
		public static NSFileManager DefaultManager { get; } = new NSFileManager();

		/// <summary>
		/// Ignores the domain, base URL and shouldCreate and never creates the folder, whereas
		/// Foundation can create it when asked.
		/// </summary>
		public NSUrl GetUrl(NSSearchPathDirectory directory, NSSearchPathDomain domain, NSUrl appropriateForUrl, bool shouldCreate, out NSError error)
		{
			error = null;
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), directory.ToString().Replace("Directory", ""));
			return NSUrl.FromFilename(path);
		}
	}

	public class NSError : NSObject { }

	[Flags]
	public enum NSActivityOptions : ulong { SuddenTerminationDisabled = 1 << 14, IdleSystemSleepDisabled = 1 << 20 }

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
		/// <summary>
		/// Returns a plain object that keeps nothing awake, unlike Foundation's activity token,
		/// which holds off idle sleep or sudden termination until the activity ends.
		/// </summary>
		public NSObject BeginActivity(NSActivityOptions options, string reason) => new NSObject();
	}

	public class NSAttributedString : NSObject
	{
		public NSAttributedString(string str, NSStringAttributes attributes = null) => Value = str;
		public string Value { get; }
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

	public enum NSUrlSessionAuthChallengeDisposition : long { UseCredential }

	public interface INSUrlAuthenticationChallengeSender { void CancelAuthenticationChallenge(NSUrlAuthenticationChallenge challenge); }

	public class NSUrlProtectionSpace : NSObject { public SecTrust ServerSecTrust { get; } }

	public class NSUrlAuthenticationChallenge : NSObject
	{
		public NSUrlProtectionSpace ProtectionSpace { get; }
		public INSUrlAuthenticationChallengeSender Sender { get; }
	}

	public class NSUrlCredential : NSObject
	{
		/// <summary>
		/// Ignores the trust, whereas Foundation builds the credential from it.
		/// </summary>
		public static NSUrlCredential FromTrust(SecTrust trust) => new NSUrlCredential();
	}
}
