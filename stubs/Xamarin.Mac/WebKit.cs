// Stand-in for Xamarin.Mac's WebKit namespace: a web view that reports its loads and scripts on the console host.
using System.Collections.Generic;
using System.IO;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
	public interface IWKScriptMessageHandler
	{
		void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
	}

	public interface IWKNavigationDelegate { }

	public interface IWKUIDelegate { }

	public class WKNavigation : NSObject { }

	public class WKFrameInfo : NSObject { }

	public class WKOpenPanelParameters : NSObject
	{
		public bool AllowsMultipleSelection { get; }
	}

	public class WKScriptMessage : NSObject
	{
		internal WKScriptMessage(NSObject body) => Body = body;
		public NSObject Body { get; }
	}

	public delegate void WKJavascriptEvaluationResult(NSObject result, NSError error);

	public class WKUserContentController : NSObject
	{
		static readonly Dictionary<string, (WKUserContentController owner, IWKScriptMessageHandler handler)> handlers = new Dictionary<string, (WKUserContentController, IWKScriptMessageHandler)>();

		public void AddScriptMessageHandler(IWKScriptMessageHandler scriptMessageHandler, string name) => handlers[name] = (this, scriptMessageHandler);

		public void RemoveScriptMessageHandler(string name)
		{
			if (handlers.TryGetValue(name, out var h) && h.owner == this) handlers.Remove(name);
		}

		internal static bool Post(string name, string body)
		{
			if (!handlers.TryGetValue(name, out var h)) return false;
			h.handler.DidReceiveScriptMessage(h.owner, new WKScriptMessage(new NSString(body)));
			return true;
		}
	}

	public class WKWebViewConfiguration : NSObject
	{
		public WKUserContentController UserContentController { get; set; } = new WKUserContentController();
	}

	public class WKWebView : NSView
	{
		public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame) => Configuration = configuration;
		public WKWebViewConfiguration Configuration { get; }
		public NSObject WeakNavigationDelegate { get; set; }
		public NSObject WeakUIDelegate { get; set; }
		public WKNavigation LoadRequest(NSUrlRequest request) => Load(request.Url);
		public WKNavigation LoadFileUrl(NSUrl url, NSUrl readAccessUrl) => Load(url);

		WKNavigation Load(NSUrl url)
		{
			ConsoleHost.Print("WEB load " + url);
			var navigation = new WKNavigation();
			// Only reports didFinishNavigation, for non-file URLs or existing files; it fetches
			// and renders nothing and never reports a failed load.
			if (!url.IsFileUrl || File.Exists(url.Path))
				ConsoleHost.Invoke(() => ConsoleHost.Send(WeakNavigationDelegate, "webView:didFinishNavigation:", this, navigation), false);
			return navigation;
		}

		/// <summary>
		/// Only prints the script; unlike WKWebView, it never runs it or calls completionHandler.
		/// </summary>
		public void EvaluateJavaScript(string javascript, WKJavascriptEvaluationResult completionHandler)
		{
			ConsoleHost.Print("WEB js " + javascript);
		}
	}
}
