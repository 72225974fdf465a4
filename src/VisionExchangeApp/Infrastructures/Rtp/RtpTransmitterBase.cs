/*
 * Wraps a native RTP transmitter behind IRtpTransmitter. Subclasses supply the native calls
 * through the protected abstract hooks, and each public method forwards to one of them with the
 * stored transmitter handle. A static count shared by all instances initializes the native module
 * when the first transmitter is set up and shuts it down when the last one is disposed. Key-frame
 * requests from the native side arrive through a callback and are raised as KeyFrameRequested. A
 * subclass must call InitializeRtpTransmitterBase before any other member is used.
 */
using System;
using System.Runtime.InteropServices;

namespace VisionExchangeApp.Infrastructures.Rtp
{
	public enum EncodedVideoDataFormat
	{
		AnnexB
	}

	/// <summary>
	/// Marshalled to a cdecl function pointer that the native side calls with no arguments.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void RequestKeyFrameCallback();

	[StructLayout(LayoutKind.Sequential)]
	public struct RtpTransmitterCallbacks
	{
		public RequestKeyFrameCallback RequestKeyFrame;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct RtpTransmitterSetting
	{
		/// <summary>
		/// Marshalled as a pointer to a null-terminated ANSI string, laid out before Port in field
		/// order.
		/// </summary>
		[MarshalAs(UnmanagedType.LPStr)]
		public string IPAddress;
		public int Port;
	}

	public interface IRtpTransmitter : IDisposable
	{
		event EventHandler KeyFrameRequested;

		void Start(RtpTransmitterSetting setting);
		void Stop();
		void Update(RtpTransmitterSetting setting);
		void PushEncodedVideoData(IntPtr dataAddress, int dataLength, ulong timestamp);
		void PushEncodedVideoData(IntPtr dataAddress, int dataLength, ulong timestamp, EncodedVideoDataFormat format);
		void PushEncodedAudioData(IntPtr dataAddress, int dataLength, ulong timestamp);
	}

	public abstract class RtpTransmitterBase : IRtpTransmitter
	{
		private static readonly object _moduleLock = new object();
		/// <summary>
		/// Count of initialized transmitters across all subclasses, read and changed only under
		/// _moduleLock.
		/// </summary>
		private static int _moduleUsers;

		private IntPtr _transmitter;
		/// <summary>
		/// Kept in a field so the delegate handed to native code stays reachable for as long as
		/// this object is.
		/// </summary>
		private RtpTransmitterCallbacks _callbacks;

		public event EventHandler KeyFrameRequested;

		protected void InitializeRtpTransmitterBase()
		{
			lock (_moduleLock)
			{
				// Post-increment: only the call that moves the count from 0 to 1 initializes the
				// module.
				if (_moduleUsers++ == 0)
				{
					OnInitializeRtpModule();
				}
			}
			_callbacks = new RtpTransmitterCallbacks { RequestKeyFrame = () => KeyFrameRequested?.Invoke(this, EventArgs.Empty) };
			// The hook writes the native handle into _transmitter, and Dispose treats a zero
			// handle as nothing to release.
			OnCreateRtpTransmitter(ref _transmitter, ref _callbacks);
		}

		#region IRtpTransmitter

		public void Start(RtpTransmitterSetting setting) => OnStartRtpTransmitter(_transmitter, ref setting);

		public void Stop() => OnStopRtpTransmitter(_transmitter);

		public void Update(RtpTransmitterSetting setting) => OnUpdateRtpTransmitter(_transmitter, ref setting);

		public void PushEncodedVideoData(IntPtr dataAddress, int dataLength, ulong timestamp) =>
			OnPushEncodedVideoData(_transmitter, dataAddress, dataLength, timestamp);

		public void PushEncodedVideoData(IntPtr dataAddress, int dataLength, ulong timestamp, EncodedVideoDataFormat format) =>
			OnPushEncodedVideoDataWithFormat(_transmitter, dataAddress, dataLength, timestamp, format);

		public void PushEncodedAudioData(IntPtr dataAddress, int dataLength, ulong timestamp) =>
			OnPushEncodedAudioData(_transmitter, dataAddress, dataLength, timestamp);

		public void Dispose()
		{
			// A second Dispose finds the zero handle and returns, so the module count drops only
			// once per transmitter.
			if (_transmitter == IntPtr.Zero)
			{
				return;
			}
			OnDestroyRtpTransmitter(_transmitter);
			_transmitter = IntPtr.Zero;
			lock (_moduleLock)
			{
				// Pre-decrement: only the call that brings the count back to 0 shuts the module
				// down. For example, two transmitters set up and one disposed leaves the count at
				// 1.
				if (--_moduleUsers == 0)
				{
					OnShutdownRtpModule();
				}
			}
		}

		#endregion

		protected abstract void OnInitializeRtpModule();
		protected abstract void OnShutdownRtpModule();
		protected abstract void OnCreateRtpTransmitter(ref IntPtr transmitter, ref RtpTransmitterCallbacks callbacks);
		protected abstract void OnDestroyRtpTransmitter(IntPtr transmitter);
		protected abstract void OnStartRtpTransmitter(IntPtr transmitter, ref RtpTransmitterSetting setting);
		protected abstract void OnStopRtpTransmitter(IntPtr transmitter);
		protected abstract void OnUpdateRtpTransmitter(IntPtr transmitter, ref RtpTransmitterSetting setting);
		protected abstract void OnPushEncodedVideoData(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp);
		protected abstract void OnPushEncodedVideoDataWithFormat(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp, EncodedVideoDataFormat format);
		protected abstract void OnPushEncodedAudioData(IntPtr transmitter, IntPtr dataAddress, int dataLength, ulong timestamp);
	}
}
