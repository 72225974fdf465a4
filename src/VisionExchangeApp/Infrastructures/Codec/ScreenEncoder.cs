/*
 * Captures the main display as images and encodes them to H.264 through a VideoToolbox compression
 * session, raising Encoded with Annex B data for each compressed frame. StartTaskAsync measures
 * the display, fits the encode size within 1920x1080, builds the session and starts
 * CaptureScreenLoop on its own task. That loop captures, converts to a pixel buffer, encodes and
 * sleeps until StopTaskAsync clears _isActive. PublishIFrame and Update only set flags, and the
 * loop acts on them before its next encode, so session changes happen on the capture thread.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VisionExchangeApp.Models.Infrastructures.Codec;
using AVFoundation;
using CoreFoundation;
using Foundation;
using VideoToolbox;
using CoreGraphics;
using CoreVideo;
using CoreMedia;
using System.Threading.Tasks;

namespace VisionExchangeApp.Infrastructures.Codec
{
	[Register("ScreenEncoder")]
	public class ScreenEncoder : AVCaptureVideoDataOutputSampleBufferDelegate, IScreenEncoder
	{
		private VideoEncoderSetting _setting;

		private VTCompressionSession _encoder;
		private bool _isActive;
		private Task _encoderTask;

		private uint _displayId;
		private int _width;
		private int _height;
		private CGRect _displayRect;
		private bool _keyFrameRequest;
		private bool _updateRequest;

		public event EventHandler<ScreenStateChangedEventArgs>			ScreenStateChanged;
		public event EventHandler<VideoDataEncodedEventArgs>			Encoded;

		public ScreenEncoder()
		{
		}
		public void PublishIFrame()
		{
			_keyFrameRequest = true;
		}

		public void PushVideoData(IntPtr data, int dataLength, UInt64 timestamp)
		{
		}

		public void SetScreen(string screenId)
		{
		}

		private void ApplySettingsToEncoder()
		{
			// ExpectedFrameRate never goes below 30, which is the lowest rate the loop encodes at.
			// MaxKeyFrameInterval is max(15, 450 / FrameRate): 10 fps gives 45 and 30 fps gives
			// 15.
			_encoder.SetCompressionProperties(new VTCompressionProperties()
			{
				AverageBitRate = _setting.BitRate,
				ExpectedFrameRate = Math.Max(30, _setting.FrameRate),
				AllowFrameReordering = false,
				MaxKeyFrameInterval = Math.Max(15, 450 / _setting.FrameRate),
				ProfileLevel = VTProfileLevel.H264MainAutoLevel,
				H264EntropyMode = VTH264EntropyMode.CABAC,
				MaxH264SliceBytes = 2048
			});
		}
		public void CreateEncoder()
		{
			// Disposing the previous session first keeps only one session alive. This runs both at
			// start and on every key-frame request.
			if (_encoder is not null)
			{
				_encoder.Dispose();
			}
			// The session size comes from _width and _height, so those must be set before this
			// call. Compressed output arrives in OnEncodedVideoData.
			_encoder = VTCompressionSession.Create(
				_width,
				_height,
				CMVideoCodecType.H264,
				OnEncodedVideoData,
				new VTVideoEncoderSpecification()
				{
					EnableHardwareAcceleratedVideoEncoder = !_setting.ForceUseSWCodec,
				},
				new CVPixelBufferAttributes()
				{
					PixelFormatType = CVPixelFormatType.CV32ARGB
				});
			ApplySettingsToEncoder();
		}
		public Task<bool> CheckPermissionTaskAsync()
		{
			return Task.FromResult(true);
		}
		public Task StartTaskAsync(VideoEncoderSetting setting)
		{
			_setting = setting;
			return Task.Factory.StartNew(() =>
			{
				IntPtr displayId = NativeMethods.CGMainDisplayID();
				_displayId = (uint)displayId;
				_displayRect = NativeMethods.CGDisplayBounds(displayId);
				// A 2560x1440 display is wider than tall, so it becomes 1920x1080. A 1440x2560
				// display takes the else branch: height 1080 and width (int)(1080 / 2560 * 1440) =
				// 607. A display of exactly equal width and height also takes the else branch.
				// Displays within 1920x1080 keep their native size.
				if (_displayRect.Size.Width > 1920 || _displayRect.Size.Height > 1080)
				{
					if (_displayRect.Size.Width / _displayRect.Size.Height > 1)
					{
						_width = 1920;
						_height = (int)(1920 / _displayRect.Size.Width * _displayRect.Size.Height);
					}
					else
					{
						_width = (int)(1080 / _displayRect.Size.Height * _displayRect.Size.Width);
						_height = 1080;
					}
				}
				else
				{
					_width = (int)(_displayRect.Size.Width);
					_height = (int)(_displayRect.Size.Height);
				}
				CreateEncoder();
				_isActive = true;
				// The returned task finishes once setup is done, not when capture ends.
				// StopTaskAsync awaits _encoderTask for that, so it expects this start to have
				// completed.
				_encoderTask = Task.Factory.StartNew(CaptureScreenLoop);
			});
		}

		private void OnEncodedVideoData(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer sampleBuffer)
		{
			// A frame that fails to encode is dropped, and Encoded is not raised for it.
			if (status != VTStatus.Ok)
			{
				return;
			}
			var (data, size, ts) = BitstreamConverter.ConvertAvccToAnnexB(sampleBuffer);
			Encoded?.Invoke(this, new VideoDataEncodedEventArgs
			{
				Buffer = data,
				BufferLength = size,
				Format = VideoBitstreamFormat.AnnexB,
				Timestamp = ts
			});
			NativeMethods.CFRetain(sampleBuffer.Handle);
		}

		public async Task StopTaskAsync()
		{
			// Clearing the flag ends the loop after its current iteration. Awaiting the loop
			// before disposing keeps the session alive while a frame may still be encoding.
			_isActive = false;
			await _encoderTask;
			_encoder.Dispose();
		}

		public void Update(VideoEncoderSetting setting)
		{
			// BitRate is always copied, but FrameRate is copied only when it is positive, so 0
			// keeps the current rate. The flag makes the loop reapply the properties on its own
			// thread.
			_setting.BitRate = setting.BitRate;
			if(setting.FrameRate > 0)
			{
				_setting.FrameRate = setting.FrameRate;
			}
			_updateRequest = true;
		}

		private void CaptureScreenLoop()
		{
			long frameNumber = 0;
			double frameRateCounter = 0;
			while (_isActive)
			{
				// frameRateFrame is the number of encodes each capture feeds, so output stays at
				// 30 fps or more. For FrameRate 20 it is 30/20 = 1.5. From a counter of 0 a
				// capture encodes twice (at 0 and 1), and the counter drops to 0.5. The next
				// capture encodes once and the counter returns to 0, so captures alternate between
				// 2 and 1 frames.
				var frameRate = Math.Max(30, _setting.FrameRate);
				double frameRateFrame = (double)frameRate / _setting.FrameRate;
				// An exception in one iteration is discarded, and the loop continues with the next
				// capture.
				try
				{
					var cgImage = CreateScreenImage();
					if(_updateRequest)
					{
						ApplySettingsToEncoder();
						_updateRequest = false;
					}
					if (_keyFrameRequest)
					{
						// On a key-frame request, pending frames are flushed and the session is
						// rebuilt before the forced key frame is encoded.
						_encoder.CompleteFrames(new CMTime());
						CreateEncoder();
					}

					NSDictionary? options = null;
					if (_keyFrameRequest)
					{
						options = new NSDictionary(VTEncodeFrameOptionKey.ForceKeyFrame, true);
						_keyFrameRequest = false;
					}

					var buffer = ConvertToCVPixelBuffer(cgImage);
					cgImage.Dispose();
					while(frameRateCounter < frameRateFrame)
					{
						_encoder.EncodeFrame(buffer, new CMTime(frameNumber, 1000), new CMTime(1, frameRate), options,
											 IntPtr.Zero, out var flags);
						// Timestamps use a timescale of 1000 (milliseconds) and advance by
						// (long)(1000 / frameRate) each frame, which is 33 at 30 fps.
						frameNumber += (long)((1.0 / frameRate) * 1000.0);
						frameRateCounter++;
					}
					frameRateCounter -= frameRateFrame;
					buffer.Dispose();
					// The sleep paces captures at the configured FrameRate, not at the encode
					// rate.
					Thread.Sleep(1000 / _setting.FrameRate);
				}
				catch (Exception)
				{
				}
			}
		}

		private CGImage CreateScreenImage()
		{
			IntPtr handle = IntPtr.Zero;
			try
			{
				// The reference returned by the create call is released in finally, whether or not
				// wrapping it succeeds.
				handle = NativeMethods.CGDisplayCreateImage(_displayId);
				return new CGImage(handle);
			}
			finally
			{
				if (handle != IntPtr.Zero)
				{
					NativeMethods.CFRelease(handle);
				}
			}
		}
		private CVPixelBuffer ConvertToCVPixelBuffer(CGImage cgImage)
		{
			CVPixelBuffer pixelBuffer = new CVPixelBuffer(cgImage.Width, cgImage.Height, CVPixelFormatType.CV32ARGB,
				new CVPixelBufferAttributes()
				{
					CGImageCompatibility = true,
					CGBitmapContextCompatibility = true
				});
			// The base address stays locked while the bitmap context draws into it. The row stride
			// of width * 4 bytes matches 32-bit ARGB.
			pixelBuffer.Lock(0);
			using (var bitmapContext = new CGBitmapContext(pixelBuffer.GetBaseAddress(0), cgImage.Width, cgImage.Height,
				cgImage.BitsPerComponent, cgImage.Width * 4, cgImage.ColorSpace, cgImage.AlphaInfo))
			{
				var rect = new CGRect(0, 0, cgImage.Width, cgImage.Height);
				bitmapContext.DrawImage(rect, cgImage);
			}
			pixelBuffer.Unlock(0);
			return pixelBuffer;
		}

		private static class NativeMethods
		{
			[DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "CGMainDisplayID")]
			public static extern IntPtr CGMainDisplayID();

			[DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "CGDisplayBounds")]
			public static extern CGRect CGDisplayBounds(IntPtr display);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
			public static extern IntPtr CFRetain(IntPtr obj);

			[DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGDisplayCreateImage")]
			public static extern IntPtr CGDisplayCreateImage(uint displayId);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
			public static extern void CFRelease(IntPtr obj);
		}
	}
}
