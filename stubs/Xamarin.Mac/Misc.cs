// Stand-in for Xamarin.Mac's ObjCRuntime, Security, CoreGraphics geometry and CoreAnimation namespaces.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using AppKit;
using CoreGraphics;
using Foundation;

namespace ObjCRuntime
{
	public class Class
	{
		public Class(string name) => Type = ConsoleHost.FindType(name);
		internal Type Type { get; }
	}

	public static class Dlfcn
	{
		/// <summary>
		/// The mode argument is ignored here, and loading goes through NativeLibrary; the native
		/// dlopen applies those flags.
		/// </summary>
		public static IntPtr dlopen(string path, int mode) => NativeLibrary.TryLoad(path, out var handle) ? handle : IntPtr.Zero;
	}
}

namespace Security
{
	public enum SecTrustResult { Proceed = 1, Unspecified = 4, RecoverableTrustFailure = 5 }

	public class SecTrust : NSObject
	{
		readonly X509Certificate2Collection certificates;
		public SecTrust(X509Certificate2Collection certificates) => this.certificates = certificates;
		public nint Count => certificates.Count;
		public SecCertificate this[nint index] => new SecCertificate(certificates[(int)index]);

		/// <summary>
		/// This stub builds a .NET X509Chain from the first certificate, with the rest as extra
		/// store, and returns only Unspecified or RecoverableTrustFailure, never Proceed or a fatal
		/// result as macOS trust evaluation can.
		/// </summary>
		public SecTrustResult Evaluate()
		{
			using var chain = new X509Chain();
			chain.ChainPolicy.ExtraStore.AddRange(certificates);
			return certificates.Count > 0 && chain.Build(certificates[0]) ? SecTrustResult.Unspecified : SecTrustResult.RecoverableTrustFailure;
		}
	}

	public class SecCertificate : NSObject
	{
		readonly X509Certificate2 certificate;
		public SecCertificate(X509Certificate2 certificate) => this.certificate = certificate;
		public X509Certificate2 ToX509Certificate2() => certificate;
	}
}

namespace CoreGraphics
{
	[StructLayout(LayoutKind.Sequential)]
	public struct CGPoint
	{
		public nfloat X, Y;
		public CGPoint(double x, double y) { X = (nfloat)x; Y = (nfloat)y; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CGSize
	{
		public nfloat Width, Height;
		public CGSize(double width, double height) { Width = (nfloat)width; Height = (nfloat)height; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CGRect
	{
		public CGPoint Origin;
		public CGSize Size;
		public CGRect(double x, double y, double width, double height) { Origin = new CGPoint(x, y); Size = new CGSize(width, height); }
		public nfloat X => Origin.X;
		public nfloat Y => Origin.Y;
		public nfloat Width => Size.Width;
		public nfloat Height => Size.Height;
		public nfloat GetMaxX() => X + Width;
		public nfloat GetMaxY() => Y + Height;
	}

	public class CGColor { }
}

namespace CoreAnimation
{
	public class CALayer : NSObject
	{
		public CGColor BackgroundColor { get; set; }
	}
}
