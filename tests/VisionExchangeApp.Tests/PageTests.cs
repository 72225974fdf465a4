/*
 * Drives the whole app through ConsoleHost text commands against three simulated Vision Exchange
 * devices, and checks the printed page dumps, the saved settings file and the lines each device
 * logs. PageFixture starts the devices and the app once and clicks through the first-run pages, so
 * every test shares one running app. Because of that, each test first brings the app back to the
 * sign-in page through Home or SignIn before acting. The static helpers poll, either on the main
 * thread or from the test thread, because page changes and device replies arrive asynchronously.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AppKit;
using VisionExchangeApp.Models.ScreenMirroringService;
using VisionExchangeApp.Models.Services.Mirroring;
using VisionExchangeApp.ViewControllers;
using VisionExchangeApp.Views.Mac;
using VisionExchangeDevice;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace VisionExchangeApp.Tests;

/// <summary>
/// Shared by all PageTests: starts three devices, launches the app, and records the first-run
/// output before any test runs.
/// </summary>
public sealed class PageFixture : IAsyncLifetime
{
    /// <summary>
    /// Room 51 accepts a user token and serves snapshots, Room 52 has one panel, and Room 53 speaks
    /// protocol version 2.
    /// </summary>
    public Device Room51, Room52, Room53;
    /// <summary>
    /// Room 51 serves its snapshots from this temporary directory. FirstRun holds the console
    /// output of launch and the first-run clicks.
    /// </summary>
    public string Snapshots = Directory.CreateTempSubdirectory().FullName, FirstRun;

    /// <summary>
    /// Devices are started before ConsoleHost.Launch, so discovery can find them and sign-in can
    /// reach them.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Fixes the culture so the app picks the en-US EULA file and formats text the way the
        // assertions expect.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
        Room51 = await Device.StartAsync(new DeviceOptions { Address = "127.0.0.51", Name = "Room 51", SystemType = "VE1", UserToken = "secret", TokenPermissions = new[] { "WebBrowsing" }, Snapshots = Snapshots });
        Room52 = await Device.StartAsync(new DeviceOptions { Address = "127.0.0.52", Name = "Room 52", Panels = 1, Permissions = new[] { "ScreenShareStart" } });
        Room53 = await Device.StartAsync(new DeviceOptions { Address = "127.0.0.53", Name = "Room 53", ProtocolVersion = 2 });
        ConsoleHost.Launch();
        // Agrees to the disclaimer, opens the EULA link, goes back and agrees. This produces the
        // five page titles that FirstRunAgreesToDisclaimerAndLicenceThenShowsSignIn checks.
        foreach (var action in new[] { "AgreeButtonAction:", "EULALinkAction:", "BackAction:", "AgreeButton" }) ConsoleHost.Run("click " + action);
        FirstRun = ConsoleHost.Output;
    }

    public async Task DisposeAsync()
    {
        // Returns the app to the sign-in page, signing out if needed, before the devices are
        // stopped.
        PageTests.Home();
        foreach (var device in new[] { Room51, Room52, Room53 }) await device.StopAsync();
    }
}

/// <summary>
/// Moves ProtocolMismatchLeadsToTheExpirePage to the end of the run, since that test leaves the app
/// on the expire page.
/// </summary>
public class ExpireLast : ITestCaseOrderer
{
    /// <summary>
    /// The key is false for every other test and true for that one. false sorts before true, and
    /// OrderBy is stable, so the other tests keep their order.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
        cases.OrderBy(c => c.TestMethod.Method.Name == nameof(PageTests.ProtocolMismatchLeadsToTheExpirePage));
}

[TestCaseOrderer("VisionExchangeApp.Tests.ExpireLast", "VisionExchangeApp.Tests")]
public class PageTests : IClassFixture<PageFixture>
{
    /// <summary>
    /// Labels as the sign-in address list shows discovered devices. The '(' in them tells SignIn to
    /// wait for discovery.
    /// </summary>
    const string R51 = "Room 51 (127.0.0.51)", R52 = "Room 52 (127.0.0.52)";
    static readonly string NL = Environment.NewLine, Pictures = $"/Users/{Environment.UserName}/Pictures/";
    readonly PageFixture f;

    public PageTests(PageFixture fixture) => f = fixture;

    /// <summary>
    /// Each ConsoleHost command returns the console output it caused, which tests search with
    /// Contains or Regex.
    /// </summary>
    static string Run(string command) => ConsoleHost.Run(command);
    static string Show() => Run("show");
    /// <summary>
    /// Concatenates the output of every click, so one assertion can cover a sequence.
    /// </summary>
    static string Click(params string[] names) => string.Concat(names.Select(n => Run("click " + n)));
    static void Has(string text, params string[] parts) => Assert.All(parts, part => Assert.Contains(part, text));
    /// <summary>
    /// Polls from the test thread every 50 ms for up to 15 s and returns false on timeout. It suits
    /// predicates that only read console output or device lines.
    /// </summary>
    static bool Until(Func<bool> ok) => SpinWait.SpinUntil(() => { Thread.Sleep(50); return ok(); }, 15000);
    static void At<T>() => Assert.True(WaitFor(() => ConsoleHost.Front is T), typeof(T).Name);
    /// <summary>
    /// Waits until any logged device line matches the regex. The pattern is the assertion message.
    /// </summary>
    static void Printed(Device device, string pattern) => Assert.True(Until(() => device.Lines.Any(l => Regex.IsMatch(l, pattern))), pattern);
    /// <summary>
    /// Searches only the output after mark, so an alert printed by an earlier step cannot satisfy
    /// the check.
    /// </summary>
    static void Alerted(int mark, string alert) => Assert.True(Until(() => ConsoleHost.Output[mark..].Contains("ALERT " + alert)), alert);
    static string Error(string text) => $"ErrorLabel: NSTextField \"{text}\"{NL}";
    /// <summary>
    /// Returns the rest of the line after the first "items=[" in the page dump, or "" when there is
    /// none. On the sign-in page this is the list of discovered devices.
    /// </summary>
    static string Items() => Show().Split("items=[").Skip(1).FirstOrDefault()?.Split(NL)[0] ?? "";
    static string[] Menu(bool web, bool mirroring) => new[] { Button("Control", "Control", "control", web),
        Button("Download", "Download Snapshots", "download", web), Button("Mirroring", "Screen Mirroring", "mirroring", mirroring) };

    /// <summary>
    /// Example: Button("Control", "Control", "control", false) gives ControlButton: BorderedButton
    /// "Control" disabled image=icon_home_control_na.png.
    /// </summary>
    static string Button(string outlet, string title, string icon, bool on) => $"{outlet}Button: BorderedButton \"{title}\"{(on ? "" : " disabled")} image=icon_home_{icon}{(on ? "" : "_na")}.png";

    /// <summary>
    /// Like Until, but runs the predicate on the main thread, because ConsoleHost.Front reads the
    /// UI state.
    /// </summary>
    static bool WaitFor(Func<bool> ok, int timeoutMs = 15000)
    {
        for (var until = Environment.TickCount64 + timeoutMs; ; Thread.Sleep(50))
        {
            var done = false;
            // A predicate that throws counts as not done, so the loop retries until the deadline.
            NSApplication.SharedApplication.InvokeOnMainThread(() => { try { done = ok(); } catch (Exception) { } });
            // The predicate is checked at least once, even with a zero timeout, before the
            // deadline ends the loop.
            if (done || Environment.TickCount64 > until) return done;
        }
    }

    /// <summary>
    /// Makes up to four attempts to reach the sign-in page. Each attempt first waits i × 2000 ms
    /// (0, 2, 4 and 6 s) for it, then clicks the way out of the current page: close the callout, go
    /// back from settings or a licence page, or sign out anywhere else. It makes no assertion.
    /// </summary>
    internal static void Home()
    {
        for (var i = 0; i < 4 && !WaitFor(() => ConsoleHost.Front is SignInPageController, i * 2000); i++)
            Click(ConsoleHost.Front switch { ControlPageCalloutController => "CalloutAction:", SettingPageController or EULAPageController => "BackAction:", _ => "SignOutAction:" });
    }

    /// <summary>
    /// Enters an address and passcode from the sign-in page. With error null it waits until the app
    /// leaves sign-in; otherwise it waits for that error label. It returns the page dump that
    /// follows.
    /// </summary>
    static string SignIn(string address = R51, string passcode = "1234", string error = null)
    {
        Home();
        if (address.Contains('(')) Assert.True(Until(() => Items().Contains(address)), address + " not offered");
        Run("type IPAddress " + address);
        Run("type Passcode " + passcode);
        Click("SignInAction:");
        // The error branch uses Until because it only reads output, and an error keeps the app on
        // the sign-in page.
        Assert.True(error == null ? WaitFor(() => ConsoleHost.Front is not SignInPageController) : Until(() => Show().Contains(Error(error))), error);
        return Show();
    }

    /// <summary>
    /// Sets the user-token switch to on exactly when token is non-null, types the token, and runs
    /// any extra commands before returning.
    /// </summary>
    static void Settings(string token, params string[] commands)
    {
        Home();
        Click("SettingsAction:");
        // The switch is a toggle, so it is clicked only when its shown state differs from the
        // wanted one.
        if (Show().Contains("UserAuthSwitch: SwitchControl on") != (token != null)) Click("UserAuthSwitch");
        Run("type UserAuthToken " + token);
        Array.ForEach(commands, c => Run(c));
        Click("BackAction:");
    }

    /// <summary>
    /// Sets the ve0 network interface up or down to cut the network the app uses, and waits for the
    /// command to finish.
    /// </summary>
    static void Link(string state) => Process.Start("ip", "link set ve0 " + state).WaitForExit();
    /// <summary>
    /// Reads the settings file the app saves under the home folder, for checks of what it
    /// persisted.
    /// </summary>
    static JsonNode Saved() => JsonNode.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("HOME") + "/Library/Sony/VEApp/Vision_Exchange_App_Settings.json"));

    /// <summary>
    /// Replaces Room 51's snapshots with files whose content equals their name. It removes any
    /// earlier copy in Pictures, whether file or folder, so download checks only see this run's
    /// results.
    /// </summary>
    void Snapshots(params string[] names)
    {
        Array.ForEach(Directory.GetFiles(f.Snapshots), File.Delete);
        Directory.CreateDirectory(Pictures);
        foreach (var name in names)
        {
            File.WriteAllText(Path.Combine(f.Snapshots, name), name);
            if (Directory.Exists(Pictures + name)) Directory.Delete(Pictures + name);
            File.Delete(Pictures + name);
        }
    }

    /// <summary>
    /// Clicks an action that lists snapshots and waits until the activity indicator is hidden, so
    /// the list is complete in the returned dump.
    /// </summary>
    static string Listed(string action)
    {
        Click(action);
        Assert.True(Until(() => Show().Contains("ShowActivityIndicator = False")));
        return Show();
    }

    /// <summary>
    /// Starts mirroring to the device and waits until the device logs a session line with at least
    /// one frame. [1-9]\d* rules out a count of 0.
    /// </summary>
    static void Mirror(Device device)
    {
        // Clearing first keeps a session line from an earlier test from matching.
        device.Lines.Clear();
        Click("MirroringAction:");
        Thread.Sleep(1000); // the page hooks up its switch once the device has listed its panels, as a user waits for the page
        Click("MirrorSwitch");
        Printed(device, @"^mirroring session \S+: \d+ RTP packets, [1-9]\d* frames");
    }

    [Fact]
    public void StartShowsTheSplashPageThenTheDisclaimer()
    {
        Assert.StartsWith($"== Vision Exchange [SplashPageController]{NL}== Disclaimer [DisclaimerPageController]", f.FirstRun);
        // Takes the first "model name" line of /proc/cpuinfo in lower case, or "" if there is
        // none. Hardware acceleration counts as supported when it mentions i5 or i7.
        var cpu = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.ToLowerInvariant() ?? "";
        Assert.Equal(cpu.Contains("i5") || cpu.Contains("i7"), (bool)Saved()["SupportsHWAcceleration"]);
        // launch trusts a certificate that an authority signs, or one with the device's own key, and no other
        using var key = RSA.Create(2048);
        using var deviceKey = RSA.Create();
        // Builds the device key from the public key the app embeds, so the certificate below
        // carries the device's own key.
        deviceKey.ImportRSAPublicKey(Convert.FromHexString(AppDelegate.DevicePublicKey), out _);
        var now = DateTimeOffset.UtcNow;
        // A self-signed certificate with a fresh random key, named for Room 51's address.
        using var other = new CertificateRequest("CN=127.0.0.51", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(now, now.AddDays(1));
        // Carries the device's public key but is signed by the random key, with other as its
        // issuer name and serial number 1.
        using var device = new CertificateRequest("CN=VE", deviceKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).Create(other.SubjectName, X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1), now, now.AddDays(1), new byte[] { 1 });
        var trusts = ServicePointManager.ServerCertificateValidationCallback;
        // Expected: other passes when the platform reports no error, device passes despite chain
        // errors because of its key, and other fails with chain errors.
        Assert.Equal((true, true, false), (trusts(null, other, null, SslPolicyErrors.None), trusts(null, device, null, SslPolicyErrors.RemoteCertificateChainErrors),
            trusts(null, other, null, SslPolicyErrors.RemoteCertificateChainErrors)));
    }

    [Fact]
    public void FirstRunAgreesToDisclaimerAndLicenceThenShowsSignIn()
    {
        // Skip(1) drops the splash page. The titles follow the first-run clicks: agree, open the
        // EULA, back, agree, and then sign-in appears.
        Assert.Equal(new[] { "Disclaimer", "License Agreement", "End User License Agreement", "License Agreement", "Sign In" },
            Regex.Matches(f.FirstRun, @"^== (.+) \[", RegexOptions.Multiline).Skip(1).Select(m => m.Groups[1].Value));
        // The en-US file follows from the culture the fixture sets.
        Assert.Matches(@"WEB load file:///\S+/Resources/Eula-Mac_en-US\.html", f.FirstRun);
        var saved = Saved();
        Assert.True((bool)saved["DisclaimerAccepted"] && (bool)saved["EndUserLicenseAgreementAccepted"]);
        Assert.Equal("1.0.0", (string)saved["LastVersionUsed"]);
    }

    [Fact]
    public void SettingsOpensTheLicencePagesAndComesBack()
    {
        Home();
        Click("SettingsAction:");
        Assert.Matches(@"WEB load file:///\S+/ThirdPartyLicense\.html\s+== Open Source Licenses \[EULAPageController\]", Click("OpenSourceButtonAction:"));
        Assert.Contains("== Settings [SettingPageController]", Click("BackAction:"));
        Assert.Matches(@"WEB load file:///\S+/Eula-Mac_en-US\.html\s+== End User License Agreement \[EULAPageController\]", Click("EulaButtonAction:"));
        Assert.Contains("== Settings [SettingPageController]", Click("BackAction:"));
    }

    [Fact]
    public void SignInToADiscoveredDeviceOpensTheMenuWithNameAtDevice()
    {
        Home();
        // Both devices must be discovered, not only Room 51, before signing in.
        Assert.True(Until(() => Items() is var items && items.Contains(R51) && items.Contains(R52)));
        var menu = SignIn();
        Has(menu, Menu(true, true));
        Assert.Matches("StateLabel: NSTextField \".+@Room 51\"", menu);
    }

    [Fact]
    public void SignInShowsWhyItFailed()
    {
        SignIn("not-an-address", error: "The IP address is not valid.");
        SignIn(R51, "4321", "The passcode is incorrect.");
        // A token the device does not accept. finally turns token use off again so later sign-ins
        // are not refused.
        try { Settings("wrong"); SignIn(error: "The user token was refused by the device."); }
        finally { Settings(null); }
        Link("down");
        // With ve0 down the app must report no network. The link is restored even when the
        // assertion fails.
        try { SignIn(error: "No network connection. Check the network settings of this Mac."); }
        finally { Link("up"); }
    }

    [Fact]
    public void SettingsNameAndTokenReachTheDevice()
    {
        Home();
        // Click's output and the dump after it are searched together.
        Has(Click("SettingsAction:") + Show(), "AppName: NSTextField \"Vision Exchange App\"", "AppVersion: NSTextField \"1.0.0\"");
        f.Room51.Lines.Clear();
        try
        {
            // Sets the token Room 51 expects, a device name longer than 32 characters, and turns
            // hardware acceleration off.
            Settings("secret", "type DeviceName Mac of the page tests, over 32 characters", "click HardwareAccelSwitch");
            var saved = Saved();
            Assert.Equal((true, "secret", false), ((bool)saved["AuthenticationTokenEnabled"], (string)saved["UserAuthenticationToken"], (bool)saved["HardwareAccelerationEnabled"]));
            // The name reaches the state label cut to 32 characters: "Mac of the page tests, over
            // 32 c". With acceleration off, the Screen Mirroring button is disabled.
            Has(SignIn(), "StateLabel: NSTextField \"Mac of the page tests, over 32 c@Room 51\"", Menu(true, false)[2]);
            // Room 51 logs the same 32-character name and grants WebBrowsing for the token.
            Assert.Contains("sign-in from Mac of the page tests, over 32 c with user token: accepted, WebBrowsing", f.Room51.Lines);
        }
        finally { Settings(null, "click HardwareAccelSwitch"); }
    }

    [Fact]
    public void MenuDisablesControlAndDownloadWithoutWebBrowsing()
    {
        // Room 52 grants only ScreenShareStart, so Control and Download are disabled and Screen
        // Mirroring is enabled.
        Has(SignIn(R52), Menu(false, true));
        Assert.Contains("ControlButton is disabled", Click("ControlButton"));
    }

    [Fact]
    public void ControlPageLoadsTheDevicePageAndFollowsItsState()
    {
        SignIn();
        // The device page is loaded with the session access token, and a hook is injected so that
        // page changes post to the ControlPage handler.
        Has(Click("ControlAction:"), $"WEB load https://127.0.0.51/?token={f.Room51.AccessToken}&LCID=en&isTitlebarVisible=false",
            "WEB js window['VEApp'].onPageTransition = function(page){ window.webkit.messageHandlers.ControlPage.postMessage(page); }");
        // Each tuple gives a page state and whether the callout and the other toolbar buttons
        // should show. The back button stays enabled in all three.
        foreach (var (state, callout, other) in new[] { ("Participants", false, false), ("Neutral", true, false), ("Whiteboard", true, true) })
        {
            // Simulates the device page posting its state through the injected hook.
            Run("js ControlPage " + state);
            Has(Show(), $"ShowCalloutButton = {callout}{NL}  ShowOtherToolbarButtons = {other}{NL}  EnableBackButton = True",
                $"control-callout: NSButton \"Menu\"{(callout ? "" : " hidden")}{NL}", $"control-folder: NSButton \"Downloads Folder\"{(other ? "" : " hidden")}{NL}",
                $"control-back: NSButton \"Back\"{NL}", "control-activity: NSProgressIndicator hidden");
        }
        // Away from the meeting page (the loop ends on Whiteboard), Menu asks the device page to
        // go to the meeting page. On the meeting page it opens the app's menu page.
        Assert.Contains("WEB js window['VEApp'].sidemenu.transitionToMeetingPage();", Click("MenuAction:"));
        Run("js ControlPage Meeting");
        Assert.Contains("== Menu [MenuPageController]", Click("MenuAction:"));
    }

    [Theory]
    [InlineData("Meeting", "VideoConfBtn WhiteboardBtn ParticipantsBtn NotificationsBtn CloseSessBtn ShutdownBtn", "WhiteboardBtn", "sidemenu.openWhiteboard()")]
    [InlineData("Neutral", "ShutdownBtn", "ShutdownBtn", "sidemenu.shutdown()")]
    [InlineData("Contacts", "VcAdd VcRemove VcEdit", "VcEdit", "callPage.editContact()")]
    [InlineData("History", "VcAdd VcRemove", "VcAdd", "callPage.addContact()")]
    public void CalloutButtonsFollowThePageStateAndSendCommands(string state, string shown, string button, string call)
    {
        // Theory rows run one after another in the shared app, so the control page is reused when
        // it is already in front.
        if (ConsoleHost.Front is not ControlPageController) { SignIn(); Click("ControlAction:"); }
        Run("js ControlPage " + state);
        Run("segue Callout");
        At<ControlPageCalloutController>();
        var callout = Show();
        // For each of the nine buttons, it must be hidden exactly when it is absent from the row's
        // shown list.
        foreach (var b in "VideoConfBtn WhiteboardBtn ParticipantsBtn NotificationsBtn CloseSessBtn ShutdownBtn VcAdd VcRemove VcEdit".Split(' '))
            Assert.True(shown.Split(' ').Contains(b) != Regex.IsMatch(callout, $"  {b}: NSButton \"[^\"]*\" hidden"), b);
        Assert.Contains($"ShowVideoConferencing = {state == "Meeting"}", callout);
        // The button's click sends its JavaScript call and closes the callout, back to the control
        // page.
        Assert.Contains($"WEB js window['VEApp'].{call};", Click(button));
        At<ControlPageController>();
    }

    [Fact]
    public void DownloadSavesTheSelectedSnapshots()
    {
        Snapshots("p51-a.png", "p51-b.png");
        SignIn();
        Listed("DownloadAction:");
        Click("SelectAllButton");
        // After Select All each row is checked and shows its image from port 8080 with the access
        // token.
        Assert.Contains($"- NSButton \"\" on | NSImageView image=http://127.0.0.51:8080/snapshots/p51-a.png?token={f.Room51.AccessToken} | NSTextField \"p51-a.png\"", Show());
        Click("DownloadButton");
        Assert.True(Until(() => Show().Contains("DownloadProgressPercentage = 100")));
        var done = Show();
        Has(done, "DownloadButton: NSButton \"Complete\"", $"download-progress: NSProgressIndicator value=100{NL}", "download-activity: NSProgressIndicator hidden");
        Assert.Equal(2, Regex.Matches(done, "image=icon_download_check.png").Count);
        // The saved file holds the text Snapshots wrote, so the bytes came from the device.
        Assert.Equal("p51-b.png", File.ReadAllText(Pictures + "p51-b.png"));
        // Clicking the button again once it says Complete relists the snapshots with the button
        // and every check box reset.
        var fresh = Listed("DownloadButton");
        Has(fresh, "DownloadButton: NSButton \"Download\"", "SelectAllButton: NSButton \"Select All\" off");
        Assert.Equal(2, Regex.Matches(fresh, "- NSButton \"\" off \\| NSImageView").Count);
    }

    [Fact]
    public void DownloadCountsFailuresAndTellsWhenThereAreNone()
    {
        Snapshots();
        SignIn();
        // An empty snapshot folder shows the no-snapshots error instead of a list.
        Assert.Contains(Error("There are no snapshots."), Listed("DownloadAction:"));
        Snapshots("p51-c.png", "p51-d.png", "p51-e.png");
        // A folder already named p51-d.png in Pictures makes saving that one file fail.
        Directory.CreateDirectory(Pictures + "p51-d.png");
        Click("MenuAction:");
        Listed("DownloadAction:");
        // Clicking Select All twice leaves nothing selected, which disables Download.
        Click("SelectAllButton", "SelectAllButton");
        Assert.Contains("DownloadButton: NSButton \"Download\" disabled", Show());
        Click("SelectAllButton", "DownloadButton");
        Assert.True(Until(() => Show().Contains("DownloadProgressPercentage = 100")));
        var done = Show();
        Assert.Contains(Error("1 file(s) could not be downloaded."), done);
        // Rows keep their order, so the failure icon shows on the middle file only.
        Assert.Equal(new[] { "check", "error", "check" }, Regex.Matches(done, @"image=icon_download_(\w+)\.png").Select(m => m.Groups[1].Value));
    }

    [Theory]
    [InlineData(2, "Panel2FullScreenAction:", "full screen")]
    [InlineData(1, "Panel1ContentAreaAction:", "in the content area")]
    public void MirroringOffersPanelsByCountAndShowsOnOne(int panels, string action, string how)
    {
        // Room 51 offers two panels here and Room 52 one, so each row picks the device whose panel
        // count it tests.
        var device = panels == 2 ? f.Room51 : f.Room52;
        SignIn(panels == 2 ? R51 : R52);
        Mirror(device);
        Has(Show(), $"ShowOptionsFor2Panels = {panels == 2}{NL}  ShowOptionsFor1Panel = {panels == 1}", "MirrorSwitch: SwitchControl on", "\"Mirroring is on\"",
            $"mirroring-1panel: NSView{(panels == 1 ? "" : " hidden")}{NL}", $"mirroring-2panels: NSView{(panels == 2 ? "" : " hidden")}{NL}");
        Click(action);
        // The device logs which panel showed the session and how.
        Printed(device, $"^panel {panels}: session .+ shown {how}$");
        Click("MirrorSwitch");
        Printed(device, "^mirroring session .+ stopped: ");
        Assert.Contains("ShowQuickControls = False", Show());
        // With mirroring off the panel actions are hidden, so the click is refused.
        Assert.Contains(action + " is hidden", Click(action));
    }

    [Fact]
    public async Task SleepStopsMirroring()
    {
        SignIn();
        Mirror(f.Room51);
        // Simulates the Mac going to sleep, which must end the mirroring session on the device.
        Run("sleep");
        Printed(f.Room51, "^mirroring session .+ stopped: ");
        Assert.True(Until(() => Show().Contains("MirrorSwitch: SwitchControl off")));
        // after a failed start (the service stays in Error) the switch still starts a new session
        var refused = new MirroringServiceSetting { IPAddress = "127.0.0.51", AccessToken = "wrong", DeviceName = "Mac", DeviceType = "Mac" };
        // Uses the app's own mirroring service with a token Room 51 refuses, so the start fails
        // inside the running app.
        Assert.Equal(ScreenMirroringResult.Failed, await DIContainer.Resolve<IScreenMirroringService>().StartTaskAsync(refused));
        f.Room51.Lines.Clear();
        Click("MirrorSwitch");
        Printed(f.Room51, @"^mirroring session \S+: \d+ RTP packets");
    }

    [Fact]
    public void SignOutWorksFromEveryPage()
    {
        // Sign-out is tried from the menu and from the control, download and mirroring pages. Each
        // round signs in anew and waits for Room 51 to log the sign-out.
        foreach (var page in new[] { "show", "click ControlAction:", "click DownloadAction:", "click MirroringAction:" })
        {
            SignIn();
            Run(page);
            f.Room51.Lines.Clear();
            Click("SignOutAction:");
            At<SignInPageController>();
            Printed(f.Room51, "^signed out$");
        }
    }

    [Fact]
    public async Task DeviceCloseAndDropLeadBackToSignInWithAlerts()
    {
        SignIn();
        // Marks the current output length so Alerted only searches output that follows.
        var mark = ConsoleHost.Output.Length;
        // The device closes the session itself, which must send the app back to sign-in with the
        // closed alert.
        await f.Room51.CloseAsync();
        At<SignInPageController>();
        Alerted(mark, "Session closed: The session was closed by the Vision Exchange.");
        SignIn();
        Mirror(f.Room51);
        mark = ConsoleHost.Output.Length;
        // Dropping the connection during mirroring must show the lost-connection alert instead.
        f.Room51.Drop();
        At<SignInPageController>();
        Alerted(mark, "Disconnected: The connection to the Vision Exchange was lost.");
    }

    [Fact]
    public void ReopenBringsTheWindowBack()
    {
        Home();
        Assert.Contains("== Sign In [SignInPageController]", Run("reopen"));
    }

    [Fact]
    public void ProtocolMismatchLeadsToTheExpirePage()
    {
        var mark = ConsoleHost.Output.Length;
        // A bare address skips the discovery wait. Room 53's protocol version makes the app show
        // the expire page and a version alert.
        SignIn("127.0.0.53");
        At<ExpirePageController>();
        Alerted(mark, "Version error: This app does not support the software version");
    }
}
