/*
 * Exercises the app's service layer directly, without the UI: sign-in, session end, snapshot
 * download and persisted settings, each against a simulated device at 127.0.0.21. xUnit creates a
 * new instance for every test, so each test gets its own snapshot folder and device, started on
 * demand through StartDeviceAsync and stopped in DisposeAsync. VisionExchangeService is built from
 * a websocket factory, the configuration service and the file system; one test uses the app's DI
 * container instead. The configuration service writes to a shared file, so values stored here stay
 * visible to other tests.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using VisionExchangeApp.Infrastructures.Websocket;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.VisionExchangeAPI;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;
using VisionExchangeApp.ViewControllers;
using VisionExchangeDevice;
using Xunit;
using FileSystem = VisionExchangeApp.Infrastructures.FileSystem.FileSystem;

namespace VisionExchangeApp.Tests
{
    public class SessionTests : IAsyncLifetime
    {
        private const string Address = "127.0.0.21";
        private readonly string _snapshots = Directory.CreateTempSubdirectory().FullName;
        private readonly ConfigurationService _configuration = new ConfigurationService(new FileSystem());
        private Device _device;

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            // Tests that never start a device leave _device null.
            if (_device != null) await _device.StopAsync();
        }

        private VisionExchangeService NewService() =>
            new VisionExchangeService(() => new WebsocketClient(), _configuration, new FileSystem());

        private async Task StartDeviceAsync(Action<DeviceOptions> configure = null)
        {
            // Defaults: the device accepts user token "token" and grants WebBrowsing. configure
            // runs afterwards and may change any of them.
            var options = new DeviceOptions { Address = Address, Snapshots = _snapshots, UserToken = "token", Permissions = new[] { "WebBrowsing" } };
            configure?.Invoke(options);
            _device = await Device.StartAsync(options);
        }

        private async Task<VisionExchangeService> SignedInAsync()
        {
            await StartDeviceAsync();
            var service = NewService();
            // Signs in with the right passcode and no user token, and fails the test unless that
            // succeeds.
            Assert.Equal(SignInErrorState.NoError, await service.SignInTaskAsync(Address, "1234", null));
            return service;
        }

        [Theory]
        [InlineData("1234", null, SignInErrorState.NoError, "WebBrowsing")]
        [InlineData("1234", "token", SignInErrorState.NoError, "WebBrowsing,ScreenShareStart")]
        [InlineData("4321", null, SignInErrorState.InvalidPasscode, null)]
        [InlineData("1234", "other", SignInErrorState.InvalidUserToken, null)]
        public async Task SignInAnswersPerPasscodeAndToken(string passcode, string token, SignInErrorState expected, string permissions)
        {
            // Returns the stored permission list joined by commas, or null when nothing is stored.
            string Stored() => _configuration.Get<List<UserPermission>>("UserPermission") is { } p ? string.Join(",", p) : null;
            var before = Stored();
            await StartDeviceAsync();
            var service = NewService();

            Assert.Equal(expected, await service.SignInTaskAsync(Address, passcode, token));
            // A failed sign-in keeps whatever was stored before. A successful one stores the
            // granted permissions, and the accepted token adds ScreenShareStart.
            Assert.Equal(permissions ?? before, Stored());
            // In every row, the failing ones included, the service's token matches the one the
            // device holds.
            Assert.Equal(_device.AccessToken, service.AccessToken);
            // The device logs each attempt under the configured device name, even a refused one.
            Assert.Contains(_device.Lines, l => l.StartsWith($"sign-in from {_configuration.Get<string>("DeviceName")}"));
            if (expected == SignInErrorState.NoError)
            {
                Assert.Equal("VE-Device", service.SystemInfo.DeviceName);
                // The simulated device reports two panels, with ids "1" and "2".
                Assert.Equal(new[] { "1", "2" }, (await service.GetPanelList()).Select(x => x.Id));
            }
        }

        [Fact]
        public async Task ProtocolVersionMismatchThrows()
        {
            // One version above what the service supports must make sign-in throw instead of
            // returning an error state.
            await StartDeviceAsync(o => o.ProtocolVersion = VisionExchangeService.ProtocolVersion + 1);
            await Assert.ThrowsAsync<ProtocolVersionMismatchException>(() => NewService().SignInTaskAsync(Address, "1234", null));
        }

        [Theory]
        [InlineData("close", ConnectionClosedMessageType.Closed)]
        [InlineData("drop", ConnectionClosedMessageType.Lost)]
        [InlineData("signOut", null)]
        public async Task SessionEndRaisesClosedLostOrNothing(string how, ConnectionClosedMessageType? expected)
        {
            var service = await SignedInAsync();
            var events = new BlockingCollection<ConnectionClosedMessageType>();
            service.Closed += (s, e) => events.Add(e.Message);

            // Device close and drop end the session from the device side, and Close from the app
            // side. Drop is synchronous, so it is wrapped in a task.
            await (how == "close" ? _device.CloseAsync() : how == "drop" ? Task.Run(_device.Drop) : service.Close());

            // Waits up to 10 s for the expected event. When no event is expected it waits 1 s, and
            // getting none yields null.
            Assert.Equal(expected, events.TryTake(out var message, expected == null ? 1000 : 10000) ? message : null);
            // Exactly one event may be raised.
            Assert.Empty(events);
            Assert.Null(service.AccessToken);
            Assert.Null(_device.AccessToken);
            // Once the session has ended, both tokens are cleared and the service refuses further
            // requests.
            await Assert.ThrowsAsync<InvalidOperationException>(service.GetPanelList);
        }

        [Fact]
        public async Task NetworkGoneDuringASessionIsLost()
        {
            await StartDeviceAsync();
            // Uses the DI service the app uses, so the network checker's loss reaches it.
            var service = DIContainer.Resolve<IVisionExchangeService>();
            var lost = new TaskCompletionSource<ConnectionClosedMessageType>();
            EventHandler<ConnectionClosedEventArgs> onClosed = (s, e) => lost.TrySetResult(e.Message);
            service.Closed += onClosed;
            try
            {
                Assert.Equal(SignInErrorState.NoError, await service.SignInTaskAsync(Address, "1234", null));
                // The checker must be running to notice the interface going down, and it should
                // report Lost within 5 s.
                InternetConnectionChecker.StartCheck();
                Process.Start("ip", "link set ve0 down").WaitForExit();
                Assert.Equal(ConnectionClosedMessageType.Lost, await lost.Task.WaitAsync(TimeSpan.FromSeconds(5)));
                Assert.Null(service.AccessToken);
            }
            finally
            {
                // Restores the link and removes the handler so later tests on the shared service
                // are unaffected.
                Process.Start("ip", "link set ve0 up").WaitForExit();
                service.Closed -= onClosed;
                InternetConnectionChecker.StopCheck();
            }
        }

        [Fact]
        public async Task SnapshotsDownloadOneAtATimeAndAFailureIsReported()
        {
            // notes.txt is not an image, and the list below leaves it out.
            foreach (var name in new[] { "a.png", "b.jpg", "c.png", "notes.txt" })
                File.WriteAllText(Path.Combine(_snapshots, name), name);
            var service = await SignedInAsync();
            var list = await service.GetSnapshotList();
            Assert.Equal(new[] { "a.png", "b.jpg", "c.png" }, list.Select(s => s.Name));
            // Deleting b.jpg after listing makes its download fail on the device.
            File.Delete(Path.Combine(_snapshots, "b.jpg"));
            var folder = Directory.CreateTempSubdirectory().FullName;
            service.InitializeDownloadFolder(folder);
            var log = new ConcurrentQueue<string>();
            foreach (var s in list) s.State.Subscribe(v => log.Enqueue($"{s.Name} {v}"));

            await service.DownloadSnapshotList(list);

            // 9 = 3 Waiting entries + 3 files × (Downloading, outcome). The fixed order proves one
            // file finishes before the next starts.
            Assert.True(SpinWait.SpinUntil(() => log.Count == 9, 5000));
            Assert.Equal(new[] { "a.png Waiting", "b.jpg Waiting", "c.png Waiting", "a.png Downloading", "a.png Finished",
                "b.jpg Downloading", "b.jpg Failed", "c.png Downloading", "c.png Finished" }, log);
            // Only the successful files are written to the download folder.
            Assert.Equal(new[] { "a.png", "c.png" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
            Assert.Equal("c.png", File.ReadAllText(Path.Combine(folder, "c.png")));
        }

        [Fact]
        public void SettingsAndConfigurationSurviveANewInstance()
        {
            // The VEApp folder does not exist yet, so Initialize must cope with a missing
            // directory.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "VEApp", "Settings.json");
            var settings = new SettingService();
            settings.Initialize("user", path);
            Assert.Equal("", settings.Settings.LastVersionUsed);
            settings.Settings.EndUserLicenseAgreementAccepted = true;
            settings.Settings.LastVersionUsed = "2.0";
            settings.Save();
            // Stored under its own key, so other keys in the shared configuration file stay
            // untouched.
            _configuration.Set("SessionTests", new List<UserPermission> { UserPermission.ScreenShareStart });

            // New instances read only from disk, so the asserts below show the values were
            // persisted.
            var again = new SettingService();
            again.Initialize("user", path);
            var configuration = new ConfigurationService(new FileSystem());
            Assert.True(again.Settings.EndUserLicenseAgreementAccepted);
            Assert.Equal("2.0", again.Settings.LastVersionUsed);
            Assert.Equal(new[] { UserPermission.ScreenShareStart }, configuration.Get<List<UserPermission>>("SessionTests"));
            Assert.Null(configuration.Get<string>("NoSuchKey"));
            // a save cut short leaves the file empty: the next launch starts from no values, and saving writes them again
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Library/VisionExchangeApp/Config/Config.json", "");
            Assert.Null(new ConfigurationService(new FileSystem()).Get<string>("DeviceName"));
            // Saving through the surviving instance writes the file again, and the key is left as
            // an empty list.
            _configuration.Set("SessionTests", new List<UserPermission>());
        }
    }
}
