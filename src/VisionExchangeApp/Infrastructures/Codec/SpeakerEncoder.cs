/*
 * Satisfies ISpeakerEncoder without encoding anything: start and stop return completed tasks,
 * pushed audio and speaker ids are ignored, and nothing here raises Encoded.
 */
using System;
using System.Threading.Tasks;

namespace VisionExchangeApp.Infrastructures.Codec
{
	using VisionExchangeApp.Models.Infrastructures.Codec;

    public class SpeakerEncoder : ISpeakerEncoder
	{
        public event EventHandler<AudioDataEncodedEventArgs> Encoded;
		
		public void SetSpeaker(string speakerId)
		{
		}

		public Task StartTaskAsync()
		{
            return Task.FromResult(0);
		}

		public Task StopTaskAsync()
		{
            return Task.FromResult(0);
		}

		public void PushAudioData(IntPtr data, ulong dataLength, ulong timestamp)
		{
		}
    }
}
