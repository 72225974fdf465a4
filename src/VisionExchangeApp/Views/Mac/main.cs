/*
 * Entry point: loads the update framework bundled in the app's Frameworks folder, initializes
 * AppKit, starts a process activity that disables idle system sleep and sudden termination, then
 * runs the main loop.
 */
using System;
using System.IO;
using AppKit;
using Foundation;

namespace VisionExchangeApp.Views.Mac
{
	static class MainClass
	{
		static void Main(string[] args)
		{
            ObjCRuntime.Dlfcn.dlopen(Directory.GetParent(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).ToString()) + "/Frameworks/Sparkle.framework/Sparkle", 0);
            NSApplication.Init();
			NSProcessInfo.ProcessInfo.BeginActivity(NSActivityOptions.IdleSystemSleepDisabled | NSActivityOptions.SuddenTerminationDisabled, "receiving OSC messages");
            NSApplication.Main(args);
		}
	}
}
