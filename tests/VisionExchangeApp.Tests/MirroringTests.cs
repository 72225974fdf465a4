/*
 * Tests screen mirroring against a local Device on 127.0.0.31. The tests cover a full run checked
 * through the device's RTP counts, the AVCC to Annex B conversion of a software H.264 encoder, the
 * service's state sequence through failed starts and a dropped connection, and the rates, codec
 * choice and key frame requests that reach the encoder. xUnit runs a class's tests one at a time
 * by default, which lets them share one address and port; each test must stop its device before
 * the next can listen there.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CoreMedia;
using CoreVideo;
using Foundation;
using VideoToolbox;
using VisionExchangeApp.Infrastructures.Codec;
using VisionExchangeApp.Infrastructures.Rtp;
using VisionExchangeApp.Infrastructures.Websocket;
using VisionExchangeApp.Models.Infrastructures.Codec;
using VisionExchangeApp.Models.ScreenMirroringService;
using VisionExchangeApp.Models.Services.Mirroring;
using VisionExchangeApp.Models.System;
using VisionExchangeApp.Services.VisionExchangeAPI;
using VisionExchangeDevice;
using Xunit;

namespace VisionExchangeApp.Tests
{
    public class MirroringTests
    {
        private const string Address = "127.0.0.31";

        /// <summary>
        /// xUnit builds a new instance per test, so AppKit is initialized before each one.
        /// </summary>
        public MirroringTests() => AppKit.NSApplication.Init();

        /// <summary>
        /// ForceSwCodec is true in every test, so the last test expects ForceUseSWCodec to reach
        /// the encoder as true.
        /// </summary>
        private static MirroringServiceSetting Setting(string token, string address = Address) =>
            new MirroringServiceSetting { IPAddress = address, AccessToken = token, DeviceName = "Mac", DeviceType = "Mac", ForceSwCodec = true };

        /// <summary>
        /// Signs in with the device's default passcode and no user token. The device then holds the
        /// session whose access token authorizes the mirroring start.
        /// </summary>
        private static async Task<(Device, IVisionExchangeService)> SignInAsync()
        {
            var device = await Device.StartAsync(new DeviceOptions { Address = Address });
            var ve = DIContainer.Resolve<IVisionExchangeService>();
            await ve.SignInTaskAsync(Address, device.Options.Passcode, null);
            return (device, ve);
        }

        [Fact]
        public async Task MirrorsTheScreenToTheDeviceOverRtp()
        {
            var (device, ve) = await SignInAsync();
            var mirroring = DIContainer.Resolve<IScreenMirroringService>();
            Assert.Equal(ScreenMirroringResult.Succeeded, await mirroring.StartTaskAsync(Setting(ve.AccessToken)));
            // the first key frame reaches the device before the show asks for another
            for (var i = 0; i < 50 && !device.Lines.Any(l => l.StartsWith($"mirroring session {mirroring.GetSessionId()}:")); i++) await Task.Delay(100);
            // Panel "2" is valid for the default two panels. fullScreen true makes the device log
            // "full screen", and the show also makes it send requestKeyFrame.
            await ve.ShowContentOnPanel(mirroring.GetServiceId(), mirroring.GetSessionId(), "2", true);
            await Task.Delay(2000);
            await mirroring.StopTaskAsync();
            await ve.Close();
            await device.StopAsync();

            Assert.Contains(device.Lines, l => l.StartsWith($"panel 2: session {mirroring.GetSessionId()} ") && l.EndsWith("full screen"));
            // The last " stopped: " line is the final report printed when the receiver is
            // disposed; groups 1, 2 and 3 are packets, frames and key frames.
            var counts = Regex.Match(device.Lines.Last(l => l.Contains(" stopped: ")), @"(\d+) RTP packets, (\d+) frames, (\d+) key frames");
            // Thirty frames is one second's worth at the 30 fps the device asks for; the run lasts
            // over two seconds.
            Assert.True(int.Parse(counts.Groups[2].Value) >= 30);
            // The device counts one frame per marker-bit packet, so more packets than frames means
            // at least one frame spanned several packets.
            Assert.True(int.Parse(counts.Groups[1].Value) > int.Parse(counts.Groups[2].Value));
            // The two key frames are the first one at start and the one the panel show requested.
            Assert.Equal("2", counts.Groups[3].Value);
        }

        [Fact]
        public void ConvertsAvccToAnnexBWithParameterSetsBeforeKeyFramesAndNoSei()
        {
            var frames = new List<byte[]>();
            // A 64×36 software H.264 session whose callback converts each encoded sample and
            // copies its bytes.
            var encoder = VTCompressionSession.Create(64, 36, CMVideoCodecType.H264, (f, s, i, sample) =>
            {
                var (data, length, _) = BitstreamConverter.ConvertAvccToAnnexB(sample);
                GC.Collect(); // as a subscriber's own allocations may: the returned data must outlive it
                GC.WaitForPendingFinalizers();
                // Fresh pinned arrays filled with 0xFF make it more likely that freed data would
                // be overwritten before the copy below reads it.
                var others = Enumerable.Range(0, 8).Select(_ => GC.AllocateArray<byte>(256, true)).ToList();
                others.ForEach(o => Array.Fill(o, (byte)0xFF));
                var bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, length);
                frames.Add(bytes);
            }, new VTVideoEncoderSpecification { EnableHardwareAcceleratedVideoEncoder = false }, null);
            using var pixels = new CVPixelBuffer(64, 36, CVPixelFormatType.CV32ARGB, null);
            // Two plain frames, then a forced key frame. The encoder's first output is itself a
            // key frame.
            foreach (var options in new[] { null, null, new NSDictionary(VTEncodeFrameOptionKey.ForceKeyFrame, true) })
                encoder.EncodeFrame(pixels, default, default, options, IntPtr.Zero, out _);

            // Splits the hex at 00000001 start codes that fall on byte boundaries; the lookbehind
            // demands an even count of hex digits before each. The part before the first code is
            // skipped. Each NAL's first byte & 0x1F is its type, so 0x67 gives 7.
            string Types(byte[] f) => string.Join(",", Regex.Split(Convert.ToHexString(f), "(?<=^(?:..)*)00000001").Skip(1)
                .Select(n => Convert.ToInt32(n[..2], 16) & 0x1F));
            // 7, 8 and 5 are SPS, PPS and IDR slice, and 1 is a non-IDR slice. No 6 (SEI) may
            // appear, and parameter sets must lead every key frame.
            Assert.Equal(new[] { "7,8,5", "1", "7,8,5" }, frames.Select(Types));
        }

        [Fact]
        public async Task ReportsFailedStartsAndLostConnectionsThroughItsState()
        {
            var client = new WebsocketClient();
            var failures = 0;
            client.Failed += (s, e) => failures++;
            var service = new ScreenMirroringService(client, new ScreenEncoder(), new SpeakerEncoder(), new RtpTransmitter());
            var states = new List<ScreenMirroringServiceState>();
            service.StateChanged += (s, e) => states.Add(service.State);
            // A stop before any start must not throw, and as the final assertion shows, it raises
            // no StateChanged.
            await service.StopTaskAsync();
            Assert.Equal(ScreenMirroringResult.Failed, await service.StartTaskAsync(Setting("none", "127.0.0.33")));
            Assert.Equal(1, failures);
            await service.StopTaskAsync();

            var (device, ve) = await SignInAsync();
            try
            {
                // The device answers a wrong token with InvalidAccessToken and logs "mirroring
                // start: refused".
                Assert.Equal(ScreenMirroringResult.Failed, await service.StartTaskAsync(Setting("wrong")));
                Assert.Equal(ScreenMirroringResult.Succeeded, await service.StartTaskAsync(Setting(ve.AccessToken)));
                await Task.Delay(300);
                // Drop aborts every tracked socket, including the mirroring one; the loop then
                // waits up to 5 s for Error.
                device.Drop();
                for (var i = 0; i < 50 && service.State != ScreenMirroringServiceState.Error; i++) await Task.Delay(100);
                Assert.Equal(ScreenMirroringServiceState.Error, service.State);
                await service.StopTaskAsync();
            }
            finally
            {
                await device.StopAsync();
            }
            // Traced from the calls: unreachable start Error, stop Ready, wrong token Error, good
            // token InProgress, drop Error, stop Ready.
            Assert.Equal("Error,Ready,Error,InProgress,Error,Ready", string.Join(",", states));
            Assert.Contains("mirroring start: refused", device.Lines);
        }

        [Fact]
        public async Task HandsTheDeviceRatesTheCodecChoiceAndKeyFrameRequestsToTheEncoder()
        {
            var (device, ve) = await SignInAsync();
            var encoder = new EncoderSpy();
            var service = new ScreenMirroringService(new WebsocketClient(), encoder, new SpeakerEncoder(), new RtpTransmitter());
            try
            {
                Assert.Equal(ScreenMirroringResult.Succeeded, await service.StartTaskAsync(Setting(ve.AccessToken)));
                // Asks directly, without a panel show. The count must still reach two, so the
                // service publishes one key frame itself besides this request.
                await Mirroring.RequestKeyFrameAsync(device);
                for (var i = 0; i < 50 && encoder.KeyFrames < 2; i++) await Task.Delay(100);
                // 4000000 and 30 are the bit rate and frame rate the device returns from start;
                // true comes from ForceSwCodec.
                Assert.Equal((4000000, 30, true, 2), (encoder.Setting.BitRate, encoder.Setting.FrameRate, encoder.Setting.ForceUseSWCodec, encoder.KeyFrames));
                await service.StopTaskAsync();
            }
            finally
            {
                await ve.Close();
                await device.StopAsync();
            }
        }

        /// <summary>
        /// Records the setting the service hands to StartTaskAsync and counts PublishIFrame calls.
        /// Its events are never raised. The count is incremented with Interlocked because the
        /// test's polling loop reads it while the service calls in.
        /// </summary>
        private class EncoderSpy : IScreenEncoder
        {
            public VideoEncoderSetting Setting;
            public int KeyFrames;
            public event EventHandler<ScreenStateChangedEventArgs> ScreenStateChanged;
            public event EventHandler<VideoDataEncodedEventArgs> Encoded;
            public void PublishIFrame() => Interlocked.Increment(ref KeyFrames);
            public void PushVideoData(IntPtr data, int dataLength, ulong timestamp) { }
            public void SetScreen(string screenId) { }
            public Task<bool> CheckPermissionTaskAsync() => Task.FromResult(true);
            public Task StartTaskAsync(VideoEncoderSetting setting) { Setting = setting; return Task.CompletedTask; }
            public Task StopTaskAsync() => Task.CompletedTask;
            public void Update(VideoEncoderSetting setting) { }
        }
    }
}
