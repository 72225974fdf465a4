/*
 * Binds the RTP transmitter hooks to the native libRtpModule library, with each override passing
 * its arguments straight to one cdecl export. The native transmitter is identified by the IntPtr
 * handle that RtpTransmitter_Create fills in. Module initialize and shutdown take no handle, while
 * create, start, update, push, stop and delete each act on one. The constructor hands control to
 * InitializeRtpTransmitterBase in the base class.
 */
using System;
using System.Runtime.InteropServices;

namespace VisionExchangeApp.Infrastructures.Rtp
{
    public class RtpTransmitter : RtpTransmitterBase
    {
        public RtpTransmitter()
        {
            InitializeRtpTransmitterBase();
        }

		protected override void OnCreateRtpTransmitter(ref IntPtr transmitter, ref RtpTransmitterCallbacks callbacks)
		{
			// Create writes the new handle into transmitter through the ref, so SetLogFolder must
			// come after it to receive a valid handle.
			NativeMethods.RtpTransmitter_Create(ref transmitter, ref callbacks);
			// The folder is named after the local date at creation in yyyy-MM-dd form, so a
			// transmitter keeps the same folder however long it runs.
			NativeMethods.RtpTransmitter_SetLogFolder(transmitter, $"{System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)}/Library/VisionExchangeApp/Logs/{DateTime.Now:yyyy-MM-dd}");
		}

		protected override void OnDestroyRtpTransmitter(IntPtr transmitter)
		{
			NativeMethods.RtpTransmitter_Delete(transmitter);
		}

		protected override void OnInitializeRtpModule()
		{
			NativeMethods.RtpModule_Initialize();
		}

		protected override void OnPushEncodedAudioData(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp)
		{
			NativeMethods.RtpTransmitter_PushEncodedAudioFrame(transmitter, dataAddress, dataLength, timestamp);
		}

		protected override void OnPushEncodedVideoData(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp)
		{
			// Takes the same pointer, length and timestamp shape that ConvertAvccToAnnexB returns.
			NativeMethods.RtpTransmitter_PushEncodedVideoFrame(transmitter, dataAddress, dataLength, timestamp);
		}

		protected override void OnPushEncodedVideoDataWithFormat(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp, EncodedVideoDataFormat format)
		{
			// Same as the plain video push, plus an EncodedVideoDataFormat value passed through
			// unchanged.
			NativeMethods.RtpTransmitter_PushEncodedVideoFrameWithFormat(transmitter, dataAddress, dataLength, timestamp, format);
		}

		protected override void OnShutdownRtpModule()
		{
			NativeMethods.RtpModule_Shutdown();
		}

		protected override void OnStartRtpTransmitter(IntPtr transmitter, ref RtpTransmitterSetting setting)
		{
			// The setting goes by ref, so it is marshalled to the native function as a pointer to
			// the struct.
			NativeMethods.RtpTransmitter_Start(transmitter, ref setting);
		}

		protected override void OnStopRtpTransmitter(IntPtr transmitter)
		{
			NativeMethods.RtpTransmitter_Stop(transmitter);
		}

		protected override void OnUpdateRtpTransmitter(IntPtr transmitter, ref RtpTransmitterSetting setting)
		{
			NativeMethods.RtpTransmitter_Update(transmitter, ref setting);
		}

		/// <summary>
		/// Every entry uses the Cdecl convention and the library name libRtpModule, which the
		/// runtime resolves to the native library file at load time.
		/// </summary>
		private static class NativeMethods
		{
			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern int RtpModule_Initialize();

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpModule_Shutdown();

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_Create(ref IntPtr transmitter, ref RtpTransmitterCallbacks callbacks);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_Delete(IntPtr transmitter);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_Start(IntPtr transmitter, ref RtpTransmitterSetting setting);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_Stop(IntPtr transmitter);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_PushEncodedVideoFrame(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_PushEncodedVideoFrameWithFormat(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp, EncodedVideoDataFormat format);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_PushEncodedAudioFrame(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp);

			[DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
			public static extern void RtpTransmitter_Update(IntPtr transmitter, ref RtpTransmitterSetting setting);

            [DllImport("libRtpModule", CallingConvention = CallingConvention.Cdecl)]
            public static extern void RtpTransmitter_SetLogFolder(IntPtr transmitter, string logFolder);
        }
	}
}
