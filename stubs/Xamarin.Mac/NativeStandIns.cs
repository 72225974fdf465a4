// Stands in for macOS's own libraries: maps the app's DllImport paths of libSystem and the frameworks to libMacOS.so.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObjCRuntime
{
	public static class NativeStandIns
	{
		public static void Install(Assembly app) =>
			NativeLibrary.SetDllImportResolver(app, (name, asm, path) =>
				name == "/usr/lib/libSystem.dylib" || name.StartsWith("/System/Library/Frameworks/")
					? NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(NativeStandIns).Assembly.Location), "libMacOS.so"))
					: IntPtr.Zero);
	}
}
