/*
 * Rewrites an encoded H.264 sample buffer from length-prefixed NAL units into an Annex B stream
 * with 4-byte start codes, and returns a pointer, length and timestamp for the result.
 * ConvertAvccToAnnexB drives the conversion. For keyframes it first writes the format's parameter
 * sets, then copies the sample bytes out and re-frames each NAL unit into a fresh NSMutableData
 * held in Output. The file helpers append byte arrays to one fixed file under Documents and delete
 * that file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CoreMedia;
using Foundation;

namespace VisionExchangeApp.Infrastructures.Codec
{
    public static class BitstreamConverter
    {
        private static string OutputName { get; set; } = "screenRecord.h264";

        // The returned pointer points into this data: it stays alive until the next conversion.
        private static NSMutableData Output { get; set; }

        public static void DeleteOutput()
        {
            var basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            var filePath = $"{basePath}/Documents/{OutputName}";
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        private static void EchoType(int type)
        {
        }

        private static void EmitStream(NSMutableData mutableData)
        {
            var srcBytes = new byte[(int) mutableData.Length];
            Marshal.Copy(mutableData.Bytes, srcBytes, 0, (int) mutableData.Length);
            CreateHexDump(srcBytes, OutputName);
        }

        private static bool IsIFrame(CMSampleBuffer sampleBuffer)
        {
            bool isKeyframe = false;
            var attachmentSettings = sampleBuffer.GetSampleAttachments(false);
            if (attachmentSettings.Length > 0)
            {
                var notSync = attachmentSettings[0].NotSync;
                // A sample counts as a keyframe when its first attachment lacks NotSync or has it
                // false; with no attachments it is treated as a non-keyframe.
                isKeyframe = notSync == null || !notSync.Value;
            }
            return isKeyframe;
        }

        private static void InsertAUDelimiter(NSMutableData mutableData, bool isIFrame)
        {
            if (isIFrame)
            {
                mutableData.AppendBytes(new byte[] {0x00, 0x00, 0x00, 0x01, 0x9, 0x10});
            }
            else
            {
                mutableData.AppendBytes(new byte[] {0x00, 0x00, 0x00, 0x01, 0x9, 0x30});
            }
        }

        private static void InsertParamSet(NSMutableData mutableData, CMSampleBuffer sampleBuffer)
        {
            var format = sampleBuffer.GetVideoFormatDescription();
            // This first call at index 0 is made for its count: parameterSetCount tells the loop
            // how many sets to fetch.
            format.GetH264ParameterSet(0, out var parameterSetCount, out var nalUnitHeaderLength, out var error);
            for (int i = 0; i < parameterSetCount; i++)
            {
                var parameterSet = format.GetH264ParameterSet((nuint) i, out _, out _, out _);

                // AppendBytes()method makes a copy of the data
                mutableData.AppendBytes(new byte[] {0x00, 0x00, 0x00, 0x01});
                // Each parameter set gets its own start code ahead of the keyframe's NAL units.
                mutableData.AppendBytes(parameterSet);
            }
        }

        private static byte[] GetDataArray(CMSampleBuffer sampleBuffer)
        {
            var blockBuffer = sampleBuffer.GetDataBuffer();
            var dataPointer = IntPtr.Zero;
            nuint length = 0, totalLength = 0;
            // Offset 0 yields a pointer to the start of the block, and totalLength, not the
            // contiguous length, sizes the copy.
            blockBuffer.GetDataPointer(0, out length, out totalLength, ref dataPointer);
            var srcBytes = new byte[totalLength];

            Marshal.Copy(dataPointer, srcBytes, 0, srcBytes.Length);
            return srcBytes;
        }

        private static void ConvertNALToBSF(NSMutableData mutableData, byte[] src, uint length)
        {
            int currentOffset = 0;

            // Each NAL unit is a 4-byte big-endian length followed by that many bytes. Example:
            // bytes 00 00 00 05 65 … give length 5 and type 0x65 & 0x1f = 5, so 00 00 00 01 plus
            // those 5 bytes are written and currentOffset moves by 9.
            while (currentOffset < length - 4)
            {
                var nalUnitType = src[currentOffset + 4] & (0x1f);
                EchoType(nalUnitType);

                //Read the NAL Unit Length for 4 bytes 
                var nalUnitLength = (src[currentOffset] << 24) + (src[currentOffset + 1] << 16) +
                                    (src[currentOffset + 2] << 8) + src[currentOffset + 3];

                // Units of type 6 (SEI in H.264) are dropped: neither start code nor payload is
                // written, though the offset still skips past them.
                if (nalUnitType != 6)
                {
                    mutableData.AppendBytes(new byte[] {0x00, 0x00, 0x00, 0x01});

                    var offset = currentOffset + 4;
                    mutableData.AppendBytes(src, offset, nalUnitLength);
                }

                currentOffset += 4 + nalUnitLength;
            }
        }

        private static void CreateHexDump(byte[] data, string filename)
        {
            var basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            // FileMode.Append creates the file if absent and adds to its end, so repeated calls
            // build one growing file.
            var writer = new BinaryWriter(new FileStream($"{basePath}/Documents/{filename}", FileMode.Append));
            writer.Write(data);
            writer.Close();
        }
        
        private static void LogSampleBuffer(CMSampleBuffer buffer)
        {
        }
        
        // Converter
        public static (IntPtr, int, ulong) ConvertAvccToAnnexB(CMSampleBuffer sampleBuffer)
        {
            var newData = Output = new NSMutableData();

            if (IsIFrame(sampleBuffer))
            {
                InsertParamSet(newData, sampleBuffer);
            }

            var sampleBytes = GetDataArray(sampleBuffer);

            ConvertNALToBSF(newData, sampleBytes, (uint) sampleBytes.Length);

            // The timestamp is milliseconds since system start times 90, a 90 kHz clock: 1000 ms
            // gives 90000.
            return (newData.Bytes, (int)newData.Length, (UInt64)System.Environment.TickCount*90);
        }
    }
}
