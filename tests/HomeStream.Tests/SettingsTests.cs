/*
 * Exercises the settings program by calling its Main through reflection with the console
 * redirected, then checks the exit code and everything it printed. A separate HOMESTREAM_DATA
 * folder for each test makes ConfigStore(null) and the program work on the same settings. The
 * console and environment variables belong to the whole process, so the collection turns off
 * parallel runs. The tests cover help, passwords and two-step setup, libraries, devices, QR
 * pairing, certificates, config and log, service start and stop through programs in a stubs
 * folder, the local settings page and the .NET dependency check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using HomeStream.Config;
using HomeStream.Runtime;
using HomeStream.Security;
using HomeStream.Settings;

namespace HomeStream.Tests;

/// <summary>The console and HOMESTREAM_DATA belong to the whole process, so these tests run alone.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public class SettingsCollection;

[Collection(nameof(SettingsTests))]
public class SettingsTests
{
    private readonly string _dir = MediaFiles.TempFolder();
    private readonly ConfigStore _store;

    public SettingsTests()
    {
        // The variable must be set before the store is created. Both ConfigStore(null) here and
        // the program's Main find the settings folder through it.
        Environment.SetEnvironmentVariable("HOMESTREAM_DATA", _dir);
        _store = new ConfigStore(null);
    }

    /// <summary>Runs homestream-settings' own entry with the given input; the exit code and all it printed.</summary>
    private static (int Code, string Output) Run(string input, params string[] args) => Run(new StringReader(input), args);

    /// <summary>
    /// Output and error go to one writer, so messages can be checked in the order they were
    /// printed. The finally block restores the real streams even if Main throws.
    /// </summary>
    private static (int Code, string Output) Run(TextReader input, params string[] args)
    {
        var output = new StringWriter();
        var (oldOut, oldError, oldIn) = (Console.Out, Console.Error, Console.In);
        Console.SetOut(output);
        Console.SetError(output);
        // A TotpReader is handed the writer so it can read the key printed before the code prompt.
        Console.SetIn(input is TotpReader totp ? totp.Watch(output) : input);
        try
        {
            // Main is looked up as a non-public static method of the type named Program, in the
            // assembly that holds SettingsActions. The arguments are passed as its single string
            // array parameter.
            var main = typeof(SettingsActions).Assembly.GetType("Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            // .Result blocks until the asynchronous Main has finished and returns its exit code.
            return (((Task<int>)main.Invoke(null, [args])!).Result, output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Console.SetIn(oldIn);
        }
    }

    /// <summary>Answers the two-step prompt with the code for the key the program just printed.</summary>
    private sealed class TotpReader : TextReader
    {
        private StringWriter? _output;
        public TextReader Watch(StringWriter output) { _output = output; return this; }
        public override string ReadLine()
        {
            // Takes the first key printed so far, written in Base32 letters and digits with
            // spaces. It answers every prompt with the code for the current 30-second step.
            var key = Regex.Match(_output!.ToString(), "type this key: ([A-Z2-7 ]+)").Groups[1].Value;
            return Totp.Code(Base32.Decode(key), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        }
    }

    [Fact]
    public void HelpStatusUrlsAndDependencies()
    {
        Assert.Contains("library check <name or id>", Run("", "help").Output);
        // An unknown command or subcommand exits with 2, which keeps it apart from 1, the code for
        // an action that failed.
        Assert.Equal(2, Run("", "frobnicate").Code);
        Assert.Equal(2, Run("", "library", "frobnicate").Code);
        var status = Run("", "status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Server:    stopped", status.Output);
        Assert.Contains("password NOT SET", status.Output);
        Assert.Equal(0, Run("", "urls").Code);
        var deps = Run("", "check-dependencies");
        Assert.Equal((0, true), (deps.Code, deps.Output.StartsWith("All program files and .NET runtimes")));
    }

    [Fact]
    public void PasswordAndTwoStepSignIn()
    {
        // "short" has fewer than 12 characters, so the program exits with 1. The input runs twice,
        // once for the code and once for the message.
        Assert.Equal((1, true), (Run("short\nshort\n", "password").Code, Run("short\nshort\n", "password").Output.Contains("at least 12 characters")));
        Assert.Contains("do not match", Run("long enough password\nanother long password\n", "password").Output);
        Assert.Equal(0, Run("long enough password\nlong enough password\n", "password").Code);
        Assert.True(PasswordHasher.Verify("long enough password", _store.LoadConfig().User.PasswordHash));
        // --generate makes up the password itself and reads no input.
        Assert.Contains("Generated password: ", Run("", "password", "--generate").Output);

        // The codes 1, 2 and 3 are all wrong, so setup fails with 1 and two-step sign-in stays
        // unready.
        Assert.Equal(1, Run("1\n2\n3\n", "2fa", "setup").Code);
        Assert.False(_store.LoadConfig().TwoFactorReady);
        Assert.Equal(0, Run(new TotpReader(), "2fa", "setup").Code);
        Assert.True(_store.LoadConfig().TwoFactorReady);
        Assert.Equal(0, Run("", "2fa", "disable").Code);
        Assert.False(_store.LoadConfig().TwoFactorReady);
    }

    [Fact]
    public void LibraryCommandsShareCheckAndRemoveAFolder()
    {
        var folder = MediaFiles.TempFolder();
        MediaFiles.Write(folder, "Film.mp4", MediaFiles.Mp4());
        // A one-byte .iso counts as a file and is reported as a disc image the server does not
        // support.
        MediaFiles.Write(folder, "disc.iso", [1]);
        Assert.Equal(0, Run("", "library", "add", folder, "--name", "Films", "--kind", "movies").Code);
        Assert.Equal(LibraryKind.Movies, _store.LoadConfig().Libraries.Single().Kind);
        Assert.Contains("Films", Run("", "library", "list").Output);

        var check = Run("", "library", "check", "films");
        // Without --all only files with a problem are listed, so the playable Film.mp4 is left
        // out. --all lists it too.
        Assert.Contains("2 file(s)", check.Output);
        Assert.Contains("[Not supported] disc.iso — Disc image", check.Output);
        Assert.DoesNotContain("Film.mp4", check.Output);
        Assert.Contains("[Plays in the web player] Film.mp4", Run("", "library", "check", "--all", "Films").Output);

        // A library name that does not exist, and a folder that does not exist, each exit with 1.
        Assert.Equal(1, Run("", "library", "check", "Music").Code);
        Assert.Equal(1, Run("", "library", "add", Path.Combine(folder, "missing")).Code);
        Assert.Equal(0, Run("", "library", "remove", "Films").Code);
        Assert.Empty(_store.LoadConfig().Libraries);
    }

    [Fact]
    public void DeviceCommandsApproveByCodeBlockAndRemove()
    {
        // Adds a pending DLNA device with an approval code and a session straight into the store.
        _store.UpdateDevices(d =>
        {
            d.Devices.Add(new Device { Id = "tv1", Name = "Kitchen TV", Kind = DeviceKind.Dlna, ApprovalCode = "123456" });
            d.Sessions.Add(new Session { DeviceId = "tv1", TokenHash = "x", Expires = DateTimeOffset.UtcNow.AddDays(1) });
        });
        Assert.Contains("code 123456", Run("", "device", "list").Output);
        Assert.Equal((0, "Approved 'Kitchen TV'.\n"), Run("", "device", "approve", "123456"));
        Assert.Equal(DeviceStatus.Approved, _store.LoadDevices().Find("tv1")?.Status);
        // The code served once; now only the id names the device.
        Assert.Equal(1, Run("", "device", "approve", "123456").Code);
        // Blocking, signing out every session and removing the device each exit with 0, and each
        // change can be seen in the store.
        Assert.Equal(0, Run("", "device", "block", "tv1").Code);
        Assert.Equal(DeviceStatus.Blocked, _store.LoadDevices().Find("tv1")?.Status);
        Assert.Equal(0, Run("", "device", "signout-all").Code);
        Assert.Empty(_store.LoadDevices().Sessions);
        Assert.Equal(0, Run("", "device", "remove", "tv1").Code);
        Assert.Empty(_store.LoadDevices().Devices);
    }

    [Fact]
    public void ViewerQrCertificateConfigAndLog()
    {
        var qr = Run("", "viewer", "qr", "--host", "192.0.2.1", "--show-json");
        Assert.Equal(0, qr.Code);
        // --show-json prints the pairing data as one JSON line, found here as the line that starts
        // with '{'.
        var json = JsonDocument.Parse(qr.Output.Split('\n').Single(l => l.StartsWith('{'))).RootElement;
        // The QR command also creates the one pairing record in the store, and its id is the one
        // printed.
        Assert.Equal(_store.LoadDevices().Pairings.Single().Id, json.GetProperty("pairingId").GetString());
        Assert.Equal(ServerIdentity.LoadOrCreate(_store).Fingerprint, json.GetProperty("serverId").GetString());

        // The second line of "certificate show" is the fingerprint, and it must equal the
        // certificate field in the QR data.
        var fingerprint = Run("", "certificate", "show").Output.Split('\n')[1];
        Assert.Equal(json.GetProperty("certificate").GetString(), fingerprint);
        // After regenerate, the old fingerprint no longer appears in the output.
        Assert.DoesNotContain(fingerprint, Run("", "certificate", "regenerate").Output);
        var ca = Path.Combine(_dir, "ca.crt");
        Assert.Equal(0, Run("", "certificate", "export-ca", ca).Code);
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(ca));

        // The value is a comma-separated list, and spaces after the commas are accepted.
        Assert.Equal(0, Run("", "config", "set", "extraNetworks", "10.1.0.0/16, 10.2.0.0/16").Code);
        Assert.Equal(0, Run("", "config", "set", "dlna", "true").Code);
        Assert.Contains("extraNetworks            10.1.0.0/16, 10.2.0.0/16", Run("", "config", "show").Output);
        Assert.True(_store.LoadConfig().Dlna);
        // An invalid number gets this exact message and exit code 1. An unknown key and a network
        // that is not a CIDR range also exit with 1.
        Assert.Equal((1, "port takes a whole number, not 'abc'.\n"), Run("", "config", "set", "port", "abc"));
        Assert.Equal(1, Run("", "config", "set", "colour", "blue").Code);
        Assert.Equal(1, Run("", "config", "set", "extraNetworks", "nearby").Code);
        Assert.Equal(0, Run("", "log", "--lines", "5").Code);
    }

    /// <summary>
    /// Walks up from the test output folder, one parent at a time, until it reaches a folder that
    /// contains "stubs".
    /// </summary>
    private static string Stubs()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs");
    }

    /// <summary>
    /// Asks for the service status up to 300 times, 100 ms apart, or 30 s in all. Returns false if
    /// the wanted state never appears.
    /// </summary>
    private bool WaitFor(bool running)
    {
        for (var i = 0; i < 300; i++)
        {
            if (new SettingsActions(_store).ServiceStatus().Running == running) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    [Fact]
    public void ServiceCommandsStartAndStopTheServer()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With the stubs folder first on PATH, programs found there run before any of the same
        // name elsewhere. The finally block puts PATH back.
        Environment.SetEnvironmentVariable("PATH", Stubs() + Path.PathSeparator + path);
        try
        {
            // Without a service the server runs as a background program.
            Assert.Contains("background program", Run("", "start").Output);
            Assert.True(WaitFor(running: true));
            Assert.Contains("Server:    running — background program", Run("", "status").Output);
            Assert.Equal("The server was stopped.\n", Run("", "stop").Output);
            Assert.True(WaitFor(running: false));

            // After install the server runs again and restart leaves it running. A second
            // uninstall only reports that nothing is installed.
            Assert.Equal(0, Run("", "install").Code);
            Assert.True(WaitFor(running: true));
            Assert.Equal(0, Run("", "restart").Code);
            Assert.True(WaitFor(running: true));
            Assert.Equal(0, Run("", "uninstall").Code);
            Assert.True(WaitFor(running: false));
            Assert.Equal("The service is not installed.\n", Run("", "uninstall").Output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task SettingsPageOpensOnceAndSavesASetting()
    {
        var output = new StringWriter();
        var oldOut = Console.Out;
        Console.SetOut(output);
        // The page runs without being awaited. The program prints its one-time link, and this test
        // reads the link from the console output.
        var page = WebUi.RunAsync(new SettingsActions(_store), openBrowser: false);
        try
        {
            string? link = null;
            // Regex.Match gives an empty Value until the link has been printed, so this polls for
            // it for up to 10 s.
            for (var i = 0; i < 100 && (link = Regex.Match(output.ToString(), @"http://127\.0\.0\.1:\d+/open\?t=\S+").Value) == ""; i++) await Task.Delay(100);
            var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            var html = await http.GetStringAsync(link);
            // Opening the same link again is refused, so it works only once. The cookie set by the
            // first visit authorises the requests that follow.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(link)).StatusCode);
            var csrf = Regex.Match(html, "name=\"csrf\" content=\"([^\"]+)\"").Groups[1].Value;
            var root = new Uri(link!).GetLeftPart(UriPartial.Authority);

            var state = JsonDocument.Parse(await http.GetStringAsync(root + "/api/state")).RootElement;
            Assert.Equal(_dir, state.GetProperty("settingsFolder").GetString());
            // Even with the cookie, a POST without the X-Csrf token from the page's meta tag is
            // refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync(root + "/api/config", new { sessionDays = 7 })).StatusCode);
            http.DefaultRequestHeaders.Add("X-Csrf", csrf);
            Assert.True((await http.PostAsJsonAsync(root + "/api/config", new { sessionDays = 7 })).IsSuccessStatusCode);
            Assert.Equal(7, _store.LoadConfig().SessionDays);
            // /api/quit ends RunAsync. WaitAsync throws a TimeoutException if that takes longer
            // than 10 s.
            await http.PostAsync(root + "/api/quit", null);
            await page.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            Console.SetOut(oldOut);
        }
    }

    [Fact]
    public void DependencyCheckNamesAMissingProgramFileAndAMissingFramework()
    {
        var folder = MediaFiles.TempFolder();
        // Copies the program's files into an empty folder, so the first check sees a complete
        // install and reports Ok.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f).StartsWith("homestream-", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f) == "HomeStream.dll"))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        Assert.True(RuntimeCheck.Check(folder).Ok, RuntimeCheck.Check(folder).Describe());

        File.Delete(Path.Combine(folder, "homestream-server.deps.json"));
        // One file is deleted and one runtimeconfig now asks for framework 99.0.0, which gives one
        // missing file and one missing framework.
        File.WriteAllText(Path.Combine(folder, "homestream-settings.runtimeconfig.json"),
            """{"runtimeOptions":{"framework":{"name":"Microsoft.NETCore.App","version":"99.0.0"}}}""");
        var report = RuntimeCheck.Check(folder);
        Assert.Equal(["homestream-server.deps.json"], report.MissingFiles);
        var missing = report.MissingFrameworks.Single();
        // The friendly name keeps only the major and minor version, for example 99.0.0 becomes
        // 99.0.
        Assert.Equal((".NET Runtime 99.0", "homestream-settings"), (missing.FriendlyName, missing.NeededBy.Single()));
        Assert.NotEmpty(missing.InstalledVersions);
        Assert.EndsWith("/99.0", report.DownloadUrl);

        // A DOTNET_ROOT without .NET in it: the host is missing, and the runtimes found elsewhere are named.
        var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        // An empty folder used as DOTNET_ROOT holds no host. The report names the variable as its
        // source and says where the runtime was found. The finally block restores the old value.
        Environment.SetEnvironmentVariable("DOTNET_ROOT", MediaFiles.TempFolder());
        try
        {
            var elsewhere = RuntimeCheck.Check(folder);
            Assert.False(elsewhere.HostFound);
            Assert.Equal("DOTNET_ROOT", elsewhere.DotnetRootSource);
            Assert.NotNull(elsewhere.MissingFrameworks.First(m => m.Name == "Microsoft.NETCore.App").FoundElsewhere);
        }
        finally { Environment.SetEnvironmentVariable("DOTNET_ROOT", root); }
    }
}
