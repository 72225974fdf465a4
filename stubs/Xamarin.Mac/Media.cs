// Stands in for CoreGraphics images, CoreVideo, CoreMedia, VideoToolbox's H.264 encoder, AVFoundation and NSMutableData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreFoundation;
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using Foundation;

namespace CoreGraphics
{
	public enum CGImageAlphaInfo { PremultipliedFirst = 2 }

	public class CGColorSpace { }

	public class CGImage : IDisposable
	{
		internal IntPtr Handle;

		public CGImage(IntPtr handle) => Handle = CFObject.CFRetain(handle);

		public nint Width => Marshal.ReadIntPtr(Handle, 8);
		public nint Height => Marshal.ReadIntPtr(Handle, 16);
		/// <summary>
		/// Fixed at 8 in this stub, whereas CoreGraphics reports each image's own bits per
		/// component.
		/// </summary>
		public nint BitsPerComponent => 8;
		public CGColorSpace ColorSpace { get; } = new CGColorSpace();
		/// <summary>
		/// Always premultiplied-first here, whereas a real CGImage reports its own alpha layout.
		/// </summary>
		public CGImageAlphaInfo AlphaInfo => CGImageAlphaInfo.PremultipliedFirst;
		internal IntPtr Pixels => Handle + 24;

		public void Dispose()
		{
			CFObject.CFRelease(Handle);
			Handle = IntPtr.Zero;
		}
	}

	public class CGBitmapContext : IDisposable
	{
		readonly IntPtr data;
		readonly nint height, bytesPerRow;

		public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGImageAlphaInfo bitmapInfo)
		{
			this.data = data;
			this.height = height;
			this.bytesPerRow = bytesPerRow;
		}

		/// <summary>
		/// Copies raw, unscaled rows to the rect's origin, counting rows from the top of the
		/// buffer, and ignores the rect's size; Core Graphics instead scales the image into the
		/// rect and places it from a bottom-left origin.
		/// </summary>
		public unsafe void DrawImage(CGRect rect, CGImage image)
		{
			nint x = (nint)rect.Origin.X, y = (nint)rect.Origin.Y, row = Math.Min(image.Width * 4, bytesPerRow - x * 4);
			for (nint r = 0; r < image.Height && y + r < height; r++)
				Buffer.MemoryCopy((void*)(image.Pixels + r * image.Width * 4), (void*)(data + (y + r) * bytesPerRow + x * 4), row, row);
		}

		public void Dispose() { }
	}
}

namespace CoreFoundation
{
	static class CFObject
	{
		[DllImport("libMacOS")] public static extern IntPtr CFRetain(IntPtr o);
		[DllImport("libMacOS")] public static extern void CFRelease(IntPtr o);
	}
}

namespace CoreVideo
{
	public enum CVPixelFormatType { CV32ARGB = 0x20 }

	public class CVPixelBufferAttributes
	{
		public CVPixelFormatType? PixelFormatType { get; set; }
		public bool? CGImageCompatibility { get; set; }
		public bool? CGBitmapContextCompatibility { get; set; }
	}

	public class CVPixelBuffer : IDisposable
	{
		internal readonly nint Width, Height;
		internal IntPtr Data;

		public CVPixelBuffer(nint width, nint height, CVPixelFormatType pixelFormatType, CVPixelBufferAttributes attributes)
		{
			Width = width;
			Height = height;
			Data = Marshal.AllocHGlobal(width * height * 4);
		}

		/// <summary>
		/// Lock and Unlock do nothing in this stub, whereas CoreVideo expects the base address to
		/// be locked before the CPU touches the pixels.
		/// </summary>
		public void Lock(ulong flags) { }
		public void Unlock(ulong flags) { }
		public IntPtr GetBaseAddress(nint planeIndex) => Data;

		public void Dispose()
		{
			Marshal.FreeHGlobal(Data);
			Data = IntPtr.Zero;
		}
	}
}

namespace CoreMedia
{
	public enum CMVideoCodecType { H264 = 0x61766331 }

	public record struct CMTime(long Value, int TimeScale);

	public class CMSampleBufferAttachmentSettings
	{
		public bool? NotSync { get; internal set; }
	}

	public class CMVideoFormatDescription
	{
		internal byte[][] ParameterSets;

		public byte[] GetH264ParameterSet(nuint index, out nint parameterSetCount, out int nalUnitHeaderLength, out int error)
		{
			parameterSetCount = ParameterSets.Length;
			nalUnitHeaderLength = 4;
			error = 0;
			return ParameterSets[index];
		}
	}

	public class CMBlockBuffer
	{
		internal IntPtr Data;
		internal nuint Length;

		public void GetDataPointer(nuint offset, out nuint lengthAtOffset, out nuint totalLength, ref IntPtr dataPointer)
		{
			lengthAtOffset = Length - offset;
			totalLength = Length;
			dataPointer = Data + (nint)offset;
		}
	}

	public class CMSampleBuffer : IDisposable
	{
		readonly CMSampleBufferAttachmentSettings attachments;
		readonly CMVideoFormatDescription format;
		readonly CMBlockBuffer block = new CMBlockBuffer();

		internal CMSampleBuffer(List<byte> avcc, byte[][] parameterSets, bool keyFrame)
		{
			Handle = Marshal.AllocHGlobal(8);
			Marshal.WriteInt64(Handle, 1);
			block.Length = (nuint)avcc.Count;
			block.Data = Marshal.AllocHGlobal(avcc.Count);
			Marshal.Copy(avcc.ToArray(), 0, block.Data, avcc.Count);
			format = new CMVideoFormatDescription { ParameterSets = parameterSets };
			attachments = new CMSampleBufferAttachmentSettings { NotSync = keyFrame ? null : true };
		}

		public IntPtr Handle { get; }
		public CMSampleBufferAttachmentSettings[] GetSampleAttachments(bool createIfNecessary) => new[] { attachments };
		public CMVideoFormatDescription GetVideoFormatDescription() => format;
		public CMBlockBuffer GetDataBuffer() => block;

		public void Dispose()
		{
			Marshal.FreeHGlobal(block.Data);
			block.Data = IntPtr.Zero;
			CFObject.CFRelease(Handle);
		}
	}
}

namespace VideoToolbox
{
	public enum VTStatus { Ok = 0 }

	[Flags]
	public enum VTEncodeInfoFlags { }

	public enum VTProfileLevel { H264MainAutoLevel }

	public enum VTH264EntropyMode { CAVLC, CABAC }

	public static class VTEncodeFrameOptionKey
	{
		public static readonly string ForceKeyFrame = "ForceKeyFrame";
	}

	public class VTVideoEncoderSpecification
	{
		public bool? EnableHardwareAcceleratedVideoEncoder { get; set; }
	}

	public class VTCompressionProperties
	{
		public int AverageBitRate { get; set; }
		public double ExpectedFrameRate { get; set; }
		public bool AllowFrameReordering { get; set; }
		public int MaxKeyFrameInterval { get; set; }
		public VTProfileLevel ProfileLevel { get; set; }
		public VTH264EntropyMode H264EntropyMode { get; set; }
		public int MaxH264SliceBytes { get; set; }
	}

	public class VTCompressionSession : IDisposable
	{
		public delegate void VTCompressionOutputCallback(IntPtr sourceFrame, VTStatus status, VTEncodeInfoFlags flags, CMSampleBuffer buffer);

		VTCompressionOutputCallback callback;
		VTCompressionProperties properties = new VTCompressionProperties();
		bool software;
		int width, height;
		byte[] reference;

		public static VTCompressionSession Create(int width, int height, CMVideoCodecType codecType, VTCompressionOutputCallback compressionOutputCallback,
			VTVideoEncoderSpecification encoderSpecification, CVPixelBufferAttributes sourceImageBufferAttributes) =>
			new VTCompressionSession
			{
				width = width, height = height, callback = compressionOutputCallback,
				software = encoderSpecification?.EnableHardwareAcceleratedVideoEncoder == false
			};

		public VTStatus SetCompressionProperties(VTCompressionProperties options)
		{
			properties = options;
			return VTStatus.Ok;
		}

		/// <summary>
		/// Runs synchronously and calls the output callback before returning, whereas VideoToolbox
		/// may deliver output later on another thread; the emitted bytes are a per-4x4-block
		/// brightness record in AVCC framing, not H.264 video.
		/// </summary>
		public unsafe VTStatus EncodeFrame(CVPixelBuffer imageBuffer, CMTime presentationTimestamp, CMTime duration, NSDictionary frameProperties,
			IntPtr sourceFrame, out VTEncodeInfoFlags infoFlags)
		{
			infoFlags = 0;
			nint bw = (imageBuffer.Width + 3) / 4, bh = (imageBuffer.Height + 3) / 4;
			var luma = new byte[bw * bh];
			var px = (byte*)imageBuffer.Data;
			for (nint y = 0; y < imageBuffer.Height; y++)
				for (nint x = 0; x < imageBuffer.Width; x++, px += 4)
					luma[y / 4 * bw + x / 4] = (byte)(luma[y / 4 * bw + x / 4] + ((px[1] * 77 + px[2] * 150 + px[3] * 29) >> 12));
			var coded = luma.Select(v => (byte)(0x80 | v >> 1)).ToArray();
			var key = reference == null || reference.Length != coded.Length ||
				(frameProperties?[VTEncodeFrameOptionKey.ForceKeyFrame] as NSNumber)?.BoolValue == true;
			var slice = key ? coded.ToList() : new List<byte>();
			for (var i = 0; !key && i < coded.Length; i++)
				if (coded[i] != reference[i]) slice.AddRange(new[] { (byte)(0x80 | i >> 7), (byte)(0x80 | i & 0x7F), coded[i] });
			reference = coded;
			var nals = new List<byte[]>();
			if (key && software) nals.Add(new byte[] { 6, 5, 1, 0xFF, 0x80 });
			var max = properties.MaxH264SliceBytes > 1 ? properties.MaxH264SliceBytes - 1 : int.MaxValue;
			for (var o = 0; o == 0 || o < slice.Count; o += max)
				nals.Add(slice.Skip(o).Take(max).Prepend((byte)(key ? 0x65 : 0x41)).ToArray());
			var avcc = new List<byte>();
			foreach (var n in nals)
				avcc.AddRange(BitConverter.GetBytes(n.Length).Reverse().Concat(n));
			var sps = new byte[] { 0x67, 0x4D, 0x40, 0x1F,
				(byte)(0x80 | width >> 7), (byte)(0x80 | width & 0x7F), (byte)(0x80 | height >> 7), (byte)(0x80 | height & 0x7F) };
			var pps = new byte[] { 0x68, 0xEE, 0x3C, 0x80 };
			using (var sample = new CMSampleBuffer(avcc, new[] { sps, pps }, key))
				callback(sourceFrame, VTStatus.Ok, infoFlags, sample);
			return VTStatus.Ok;
		}

		/// <summary>
		/// Does nothing here, because each frame has already been delivered inside EncodeFrame.
		/// </summary>
		public VTStatus CompleteFrames(CMTime completeUntilPresentationTimeStamp) => VTStatus.Ok;

		public void Dispose() => reference = null;
	}
}

namespace AVFoundation
{
	public class AVCaptureVideoDataOutputSampleBufferDelegate : NSObject { }
}

namespace Foundation
{
	public class NSMutableData : NSObject
	{
		byte[] bytes = GC.AllocateUninitializedArray<byte>(256, true);
		int length;

		public IntPtr Bytes => Marshal.UnsafeAddrOfPinnedArrayElement(bytes, 0);
		public nuint Length => (nuint)length;

		public void AppendBytes(byte[] data) => AppendBytes(data, 0, data.Length);

		public void AppendBytes(byte[] data, nint start, nint len)
		{
			if (length + len > bytes.Length)
			{
				var grown = GC.AllocateUninitializedArray<byte>((int)Math.Max(length + len, bytes.Length * 2), true);
				Buffer.BlockCopy(bytes, 0, grown, 0, length);
				bytes = grown;
			}
			Buffer.BlockCopy(data, (int)start, bytes, length, (int)len);
			length += (int)len;
		}
	}
}
