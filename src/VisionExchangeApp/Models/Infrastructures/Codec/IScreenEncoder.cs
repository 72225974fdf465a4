/*
 * Declares the screen and speaker encoder contracts and the data they exchange, with the setting
 * and event-argument types in one namespace and the two interfaces in another. An encoder is
 * started with a VideoEncoderSetting and reports each encoded frame through Encoded. It can be
 * asked for a key frame with PublishIFrame.
 */
using System;
using System.Threading.Tasks;
using VisionExchangeApp.Models.Infrastructures.Codec;

namespace VisionExchangeApp.Models.Infrastructures.Codec
{
    public class VideoEncoderSetting
    {
        public int BitRate { get; set; }
        public int FrameRate { get; set; }
        public bool ForceUseSWCodec { get; set; }
    }

    public enum VideoBitstreamFormat
    {
        AnnexB
    }

    public class VideoDataEncodedEventArgs : EventArgs
    {
        /// <summary>
        /// An address, not a copy: ScreenMirroringService hands it and BufferLength to the RTP
        /// transmitter inside its event handler.
        /// </summary>
        public IntPtr Buffer { get; set; }
        public int BufferLength { get; set; }
        public VideoBitstreamFormat Format { get; set; }
        public ulong Timestamp { get; set; }
    }

    public class AudioDataEncodedEventArgs : EventArgs
    {
    }

    public class ScreenStateChangedEventArgs : EventArgs
    {
    }
}

namespace VisionExchangeApp.Infrastructures.Codec
{
    public interface IScreenEncoder
    {
        event EventHandler<ScreenStateChangedEventArgs> ScreenStateChanged;
        event EventHandler<VideoDataEncodedEventArgs> Encoded;

        void PublishIFrame();
        void PushVideoData(IntPtr data, int dataLength, UInt64 timestamp);
        void SetScreen(string screenId);
        Task<bool> CheckPermissionTaskAsync();
        Task StartTaskAsync(VideoEncoderSetting setting);
        Task StopTaskAsync();
        void Update(VideoEncoderSetting setting);
    }

    public interface ISpeakerEncoder
    {
        event EventHandler<AudioDataEncodedEventArgs> Encoded;

        void SetSpeaker(string speakerId);
        Task StartTaskAsync();
        Task StopTaskAsync();
        /// <summary>
        /// Unlike PushVideoData, this method takes the length as an unsigned 64-bit value.
        /// </summary>
        void PushAudioData(IntPtr data, ulong dataLength, ulong timestamp);
    }
}
