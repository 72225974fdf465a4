/*
 * Runs a screen-mirroring session with a device over its own WebSocket at /mirror. Starting opens
 * the socket and sends a start request. The reply's ids, RTP port, bit rate and frame rate then
 * start the RTP transmitter, followed by the screen and speaker encoders. Encoded Annex B video
 * then flows from the encoder to the transmitter. Key-frame requests, from the device as a
 * requestKeyFrame event or from the transmitter, make the encoder publish an I-frame. Start, stop
 * and connection-loss handling take _gate in turn, and requests are matched to replies by id
 * through _requests.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VisionExchangeApp.Infrastructures.Rtp;
using VisionExchangeApp.Infrastructures.Codec;
using VisionExchangeApp.Infrastructures.Websocket;
using VisionExchangeApp.Models.Infrastructures.Codec;
using VisionExchangeApp.Models.ScreenMirroringService;
using VisionExchangeApp.Models.System;
using VisionExchangeApp.Services.VisionExchangeAPI;

namespace VisionExchangeApp.Models.Services.Mirroring
{
	public class ScreenMirroringService : IScreenMirroringService
	{
		private readonly IWebsocketClient _websocket;
		private readonly IScreenEncoder _screenEncoder;
		private readonly ISpeakerEncoder _speakerEncoder;
		private readonly IRtpTransmitter _rtpTransmitter;
		/// <summary>
		/// One permit, so start, stop and connection-loss handling never overlap and teardown
		/// cannot run while startup is halfway through.
		/// </summary>
		private readonly SemaphoreSlim _gate = new SemaphoreSlim(1);
		/// <summary>
		/// Pending requests by id: OnMessageReceived completes them and OnConnectionLost fails
		/// them.
		/// </summary>
		private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _requests = new ConcurrentDictionary<int, TaskCompletionSource<JsonNode>>();
		private int _requestId;
		/// <summary>
		/// True once the encoders may have been started, so teardown stops them only then.
		/// </summary>
		private bool _encoding;
		private string _serviceId;
		private string _sessionId;
		private ScreenMirroringServiceState _state;

		public ScreenMirroringService(IWebsocketClient websocket, IScreenEncoder screenEncoder, ISpeakerEncoder speakerEncoder, IRtpTransmitter rtpTransmitter)
		{
			_websocket = websocket;
			_screenEncoder = screenEncoder;
			_speakerEncoder = speakerEncoder;
			_rtpTransmitter = rtpTransmitter;
			_websocket.MessageReceived += OnMessageReceived;
			_websocket.Closed += OnConnectionLost;
			_websocket.Failed += OnConnectionLost;
			_screenEncoder.Encoded += OnEncoded;
			// Key-frame requests from the transmitter's native callback go to the encoder, the
			// same way as those the device sends as an event.
			_rtpTransmitter.KeyFrameRequested += (s, e) => _screenEncoder.PublishIFrame();
		}

		#region IScreenMirroringService

		public ScreenMirroringServiceState State
		{
			get => _state;
			// StateChanged fires only on a real change; for example, stopping while already Ready
			// raises nothing.
			private set
			{
				if (_state != value)
				{
					_state = value;
					StateChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler StateChanged;

		public async Task<ScreenMirroringResult> StartTaskAsync(MirroringServiceSetting setting)
		{
			await _gate.WaitAsync();
			try
			{
				// The port is VisionExchangeService.Port, the same 8080 that the API socket uses.
				await _websocket.OpenTaskAsync($"ws://{setting.IPAddress}:{VisionExchangeService.Port}/mirror");
				var session = await RequestAsync("start", new JsonObject
				{
					["deviceName"] = setting.DeviceName,
					["deviceType"] = setting.DeviceType,
					["accessToken"] = setting.AccessToken
				});
				// These values are read from the reply. A missing or non-numeric rtpPort, bitRate
				// or frameRate makes a cast throw, which lands in the catch below and returns
				// Failed.
				_serviceId = (string)session["serviceId"];
				_sessionId = (string)session["sessionId"];
				// RTP is sent to the device's own address, on the port the device chose.
				_rtpTransmitter.Start(new RtpTransmitterSetting { IPAddress = setting.IPAddress, Port = (int)session["rtpPort"] });
				// Set before the screen encoder starts, so if that start throws, teardown still
				// stops both encoders.
				_encoding = true;
				await _screenEncoder.StartTaskAsync(new VideoEncoderSetting
				{
					BitRate = (int)session["bitRate"],
					FrameRate = (int)session["frameRate"],
					ForceUseSWCodec = setting.ForceSwCodec
				});
				await _speakerEncoder.StartTaskAsync();
				// InProgress is entered only after every step has succeeded.
				State = ScreenMirroringServiceState.InProgress;
				return ScreenMirroringResult.Succeeded;
			}
			catch (Exception)
			{
				// The device is not asked to stop, since the start request may itself be what
				// failed. The exception is swallowed and only Failed is returned.
				await TearDownAsync(false);
				State = ScreenMirroringServiceState.Error;
				return ScreenMirroringResult.Failed;
			}
			finally
			{
				_gate.Release();
			}
		}

		public async Task StopTaskAsync()
		{
			await _gate.WaitAsync();
			try
			{
				// Only an active session is torn down. From Ready or Error this just sets Ready,
				// which clears an Error state.
				if (State == ScreenMirroringServiceState.InProgress)
				{
					await TearDownAsync(true);
				}
				State = ScreenMirroringServiceState.Ready;
			}
			finally
			{
				_gate.Release();
			}
		}

		public string GetServiceId() => _serviceId;

		public string GetSessionId() => _sessionId;

		#endregion

		/// <summary>
		/// Encoders stop before the RTP transmitter, and the transmitter is stopped even if they
		/// never started. Errors from the stop request or the socket close are ignored.
		/// </summary>
		private async Task TearDownAsync(bool tellDevice)
		{
			if (_encoding)
			{
				_encoding = false;
				await _screenEncoder.StopTaskAsync();
				await _speakerEncoder.StopTaskAsync();
			}
			_rtpTransmitter.Stop();
			try
			{
				if (tellDevice)
				{
					await RequestAsync("stop", null);
				}
				await _websocket.CloseTaskAsync();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Ids rise from 1 over the service's life. The message is a JSON object with id, method
		/// and params, and an unanswered request fails with a TimeoutException after 10 seconds.
		/// </summary>
		private async Task<JsonNode> RequestAsync(string method, JsonObject parameters)
		{
			var id = Interlocked.Increment(ref _requestId);
			// Continuations run asynchronously, so awaiting code does not run inside the WebSocket
			// event that completes it.
			var answer = _requests[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
			try
			{
				await _websocket.SendTaskAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToJsonString());
				return await answer.Task.WaitAsync(TimeSpan.FromSeconds(10));
			}
			finally
			{
				// Removed on every outcome, timeout included.
				_requests.TryRemove(id, out _);
			}
		}

		/// <summary>
		/// A requestKeyFrame event goes to the encoder. A message with a pending id completes that
		/// request with its result, or fails it with its error text. Anything else is dropped.
		/// </summary>
		private void OnMessageReceived(object sender, WebsocketClientMessageReceivedEventArgs e)
		{
			var message = JsonNode.Parse(e.Message);
			if ((string)message["event"] == "requestKeyFrame")
			{
				_screenEncoder.PublishIFrame();
			}
			else if (message["id"] != null && _requests.TryGetValue((int)message["id"], out var answer))
			{
				if (message["error"] != null)
				{
					answer.TrySetException(new Exception((string)message["error"]));
				}
				else
				{
					answer.TrySetResult(message["result"]);
				}
			}
		}

		private async void OnConnectionLost(object sender, EventArgs e)
		{
			// Pending requests fail before this handler waits for the gate. A StartTaskAsync that
			// holds the gate while awaiting a reply is therefore released now, not at its
			// 10-second timeout.
			foreach (var answer in _requests.Values)
			{
				answer.TrySetException(new Exception("Connection lost."));
			}
			await _gate.WaitAsync();
			try
			{
				// Only an active session moves to Error; a loss during start is handled by
				// StartTaskAsync's own catch.
				if (State == ScreenMirroringServiceState.InProgress)
				{
					await TearDownAsync(false);
					State = ScreenMirroringServiceState.Error;
				}
			}
			finally
			{
				_gate.Release();
			}
		}

		private void OnEncoded(object sender, VideoDataEncodedEventArgs e)
		{
			// Only Annex B data is forwarded, passing the encoder's pointer, length and timestamp
			// to the transmitter.
			if (e.Format == VideoBitstreamFormat.AnnexB)
			{
				_rtpTransmitter.PushEncodedVideoData(e.Buffer, e.BufferLength, e.Timestamp, EncodedVideoDataFormat.AnnexB);
			}
		}
	}
}
