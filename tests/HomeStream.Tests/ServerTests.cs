/*
 * Runs one real MediaServer for the whole test class, with a temporary settings folder, two free
 * loopback ports and a small generated library. The tests then talk to it over HTTPS, plain HTTP
 * and UDP the way a browser, the player app, a DLNA TV and an SSDP client would. ServerFixture
 * builds the library and config before starting, takes the status file's appearance as the sign
 * the server is ready, and cancels the run on disposal. Because the server is shared, each test
 * signs in afresh with SignedIn and looks items up by file name, since the library assigns the
 * ids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using HomeStream.Config;
using HomeStream.Security;
using HomeStream.Server;
using HomeStream.Settings;

namespace HomeStream.Tests;

/// <summary>One real server on a temporary settings folder and free loopback ports, with a small library.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Password = "a long test password";
    /// <summary>
    /// Cancelled in DisposeAsync, which is what ends RunAsync.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _run;
    public ConfigStore Store { get; } = new(MediaFiles.TempFolder());
    public MediaServer Server { get; private set; } = null!;
    /// <summary>
    /// Port is the HTTPS port for the API and the web player. HttpPort is the plain HTTP port,
    /// which serves only DLNA.
    /// </summary>
    public int Port { get; } = FreePort();
    public int HttpPort { get; } = FreePort();
    public string Films { get; } = MediaFiles.TempFolder();

    /// <summary>
    /// Binding to port 0 makes the system choose an unused port. The listener reads the number and
    /// then releases the port so the server can bind to it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        // The files are written and the config saved before the server starts, so its first scan
        // already sees them. The 5000 zero bytes of clip.avi make a file only apps can play.
        MediaFiles.Write(Films, "Film.mp4", MediaFiles.Mp4());
        MediaFiles.Write(Films, "Film.jpg", MediaFiles.Picture);
        File.WriteAllText(Path.Combine(Films, "Film.srt"), "1\n00:00:01,000 --> 00:00:02,000\nHi\n");
        MediaFiles.Write(Films, "clip.avi", new byte[5000]);
        MediaFiles.Write(Films, "Album/cover.jpg", MediaFiles.Picture);
        MediaFiles.Write(Films, "Album/01 One.mp3", MediaFiles.Mp3("One"));
        var config = Store.LoadConfig();
        config.Port = Port;
        config.HttpPort = HttpPort;
        config.Dlna = true;
        config.Libraries.Add(new LibraryFolder { Id = "films", Name = "Films", Path = Films });
        ConfigStore.Write(Store.ConfigFile, config);
        // Setting the password through SettingsActions stores it the way the settings program
        // would.
        new SettingsActions(Store).SetPassword(Password);

        // The announcements go to loopback, never to the multicast group.
        Environment.SetEnvironmentVariable("HOMESTREAM_SSDP_GROUP", "127.0.0.1");
        Server = new MediaServer(Store, new FileLog(Store.LogFile, false), "test");
        _run = Server.RunAsync(_stop.Token);
        // Waits up to 200 × 100 ms, or 20 s, for the status file. If the file never appears, setup
        // returns anyway and the requests in the tests fail instead.
        for (var i = 0; i < 200 && !File.Exists(Store.StatusFile); i++) await Task.Delay(100);
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // Awaiting the run task makes sure the server has stopped, and raises any exception it
        // ended with.
        await _run!;
    }

    public HttpClient Client(string? bearer = null)
    {
        // Each client has its own cookie container, so a session cookie set at login stays with
        // that client only. The certificate callback accepts whatever certificate the server
        // presents.
        var client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            CookieContainer = new CookieContainer(),
        }) { BaseAddress = new Uri($"https://127.0.0.1:{Port}") };
        // The server expects this header. A POST without it is refused with 403, as
        // RequestsWithoutSessionHeaderOrRightHostAreRefused shows.
        client.DefaultRequestHeaders.Add("X-HomeStream", "1");
        // The player app sends its token as a bearer header instead of a cookie.
        if (bearer is not null) client.DefaultRequestHeaders.Authorization = new("Bearer", bearer);
        return client;
    }

    /// <summary>A browser's sign-in: the password, approval in the settings program, then the poll.</summary>
    public async Task<HttpClient> SignedIn()
    {
        var client = Client();
        // The login response leaves the device cookie in this client's container and the poll
        // sends it back, so the poll must go through the same client.
        var pending = await Json(await client.PostAsJsonAsync("/api/login", new { password = Password }));
        Assert.Equal("pending", pending.GetProperty("status").GetString());
        new SettingsActions(Store).ApproveDevice(pending.GetProperty("approvalCode").GetString()!);
        var ok = await Json(await client.PostAsJsonAsync("/api/login/poll", new { ticket = pending.GetProperty("ticket").GetString() }));
        Assert.Equal("ok", ok.GetProperty("status").GetString());
        return client;
    }

    public static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Single throws unless exactly one item has the given file name, so file names in the fixture
    /// library must stay unique.
    /// </summary>
    public string ItemId(string fileName) => Server.Library.Snapshot.Items.Values.Single(i => i.FileName == fileName).Id;
}

public class ServerTests(ServerFixture fx) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task BrowserSignsInBrowsesAndStreamsARange()
    {
        var client = await fx.SignedIn();
        var library = (await ServerFixture.Json(await client.GetAsync("/api/libraries")))[0];
        // A count of 3 covers the two videos in the root and the track in Album. The pictures and
        // the subtitle file are not counted as items.
        Assert.Equal(("Films", 3), (library.GetProperty("name").GetString(), library.GetProperty("count").GetInt32()));

        var folder = await ServerFixture.Json(await client.GetAsync("/api/folder/" + library.GetProperty("folderId").GetString()));
        Assert.Equal("Album", folder.GetProperty("folders")[0].GetProperty("name").GetString());
        var film = folder.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("file").GetString() == "Film.mp4");
        // The "browser" verdict comes from the probe, and the cover flag comes from Film.jpg lying
        // beside the film.
        Assert.Equal(("browser", true), (film.GetProperty("play").GetString(), film.GetProperty("cover").GetBoolean()));

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/stream/" + film.GetProperty("id").GetString());
        // The range 0–9 is inclusive, so it asks for ten bytes and is answered with 206 and
        // exactly the first ten bytes of the file.
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 9);
        var ranged = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, ranged.StatusCode);
        Assert.Equal(MediaFiles.Mp4()[..10], await ranged.Content.ReadAsByteArrayAsync());

        Assert.Equal(MediaFiles.Picture, await client.GetByteArrayAsync("/api/cover/" + film.GetProperty("id").GetString()));
        // Film.srt becomes subtitle 0 of the film and is served converted to WebVTT.
        Assert.StartsWith("WEBVTT", await client.GetStringAsync($"/api/subtitle/{film.GetProperty("id").GetString()}/0"));
        var search = await ServerFixture.Json(await client.GetAsync("/api/search?q=film"));
        // The search finds the film by "film" and reports the title read from the file, not its
        // file name.
        Assert.Equal("Film Title", search.GetProperty("items")[0].GetProperty("title").GetString());
        // A file only apps can play is refused to a browser.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await client.GetAsync("/api/stream/" + fx.ItemId("clip.avi"))).StatusCode);
    }

    [Fact]
    public async Task ProgressFavouritesAndPlaylistsAreKept()
    {
        var client = await fx.SignedIn();
        var film = fx.ItemId("Film.mp4");
        // A position of 100 out of 5000 with started set is what puts the film into continue
        // watching.
        Assert.True((await client.PostAsJsonAsync("/api/progress", new { id = film, position = 100.0, duration = 5000.0, started = true })).IsSuccessStatusCode);
        Assert.True((await client.PostAsJsonAsync("/api/favourite", new { id = film, on = true })).IsSuccessStatusCode);
        var home = await ServerFixture.Json(await client.GetAsync("/api/home"));
        Assert.Equal(film, home.GetProperty("continueWatching")[0].GetProperty("id").GetString());
        Assert.Equal(film, home.GetProperty("recent")[0].GetProperty("id").GetString());
        Assert.Equal(film, home.GetProperty("favouriteItems")[0].GetProperty("id").GetString());

        var created = await ServerFixture.Json(await client.PostAsJsonAsync("/api/playlists", new { name = "Evening", items = new[] { film } }));
        var id = created.GetProperty("id").GetString();
        // One POST both renames the playlist and appends the track, which leaves it with two
        // items.
        await client.PostAsJsonAsync("/api/playlists/" + id, new { name = "Night", add = new[] { fx.ItemId("01 One.mp3") } });
        var playlist = await ServerFixture.Json(await client.GetAsync("/api/playlists/" + id));
        Assert.Equal(("Night", 2), (playlist.GetProperty("name").GetString(), playlist.GetProperty("items").GetArrayLength()));
        await client.PostAsJsonAsync("/api/playlists/" + id, new { delete = true });
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/playlists/" + id)).StatusCode);
        // A name made only of spaces is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/playlists", new { name = " " })).StatusCode);
    }

    [Fact]
    public async Task AppLinkStreamsAndAForgedOneIsRefused()
    {
        var client = await fx.SignedIn();
        var links = await ServerFixture.Json(await client.GetAsync("/api/links?item=" + fx.ItemId("Film.mp4")));
        var url = links.GetProperty("url").GetString()!;
        Assert.Contains("/m/", url);
        Assert.StartsWith("#EXTM3U", links.GetProperty("m3u").GetString());

        var player = fx.Client();
        // This client has neither a session nor a cookie, yet it fetches the whole file. The /m/
        // link alone is enough.
        Assert.Equal(MediaFiles.Mp4(), await player.GetByteArrayAsync(url));
        // Inserting a character after /m/ changes the token, and the answer is 403 rather than
        // 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await player.GetAsync(url.Replace("/m/", "/m/x"))).StatusCode);
        var folderLinks = await ServerFixture.Json(await client.GetAsync("/api/links?folder=" + fx.Server.Library.Snapshot.Roots["films"]));
        // The folder's M3U has one /m/ line for each media file directly in the root, which gives
        // two.
        Assert.Equal(2, folderLinks.GetProperty("m3u").GetString()!.Split('\n').Count(l => l.Contains("/m/")));
    }

    [Fact]
    public async Task PlayerAppPairsAndUsesItsBearerToken()
    {
        var app = new PlayerApp();
        var client = fx.Client();
        // Each call first gets a fresh server nonce through hello on the same client, then posts
        // the signed login request.
        async Task<JsonElement> Login(ViewerPairing? pairing)
        {
            var hello = await ServerFixture.Json(await client.PostAsJsonAsync("/api/viewer/hello", new { clientNonce = app.ClientNonce }));
            return await ServerFixture.Json(await client.PostAsJsonAsync("/api/viewer/login", app.Login(hello.GetProperty("serverNonce").GetString()!, ServerFixture.Password, pairing)));
        }

        // The first login carries a new pairing, which registers the app's key. The second login
        // has no pairing and only its token is used.
        var first = await Login(ViewerAuth.CreatePairing(fx.Store, 5));
        Assert.Equal("ok", first.GetProperty("status").GetString());
        var token = (await Login(null)).GetProperty("token").GetString();
        var viewer = fx.Client(token);
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/libraries")).StatusCode);
        // Apps play what browsers cannot.
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/stream/" + fx.ItemId("clip.avi"))).StatusCode);
        // The app's token is not a browser cookie, and ends at logout.
        await viewer.PostAsync("/api/viewer/logout", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await viewer.GetAsync("/api/libraries")).StatusCode);
    }

    /// <summary>
    /// Posts a ContentDirectory Browse for the direct children of objectId to the plain HTTP port
    /// and returns the raw SOAP response. A RequestedCount of 0 asks for all children.
    /// </summary>
    private async Task<string> Browse(HttpClient http, string objectId) =>
        await (await http.PostAsync($"http://127.0.0.1:{fx.HttpPort}/dlna/control/cd", new StringContent(
            $"""<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><u:Browse xmlns:u="urn:schemas-upnp-org:service:ContentDirectory:1"><ObjectID>{objectId}</ObjectID><BrowseFlag>BrowseDirectChildren</BrowseFlag><StartingIndex>0</StartingIndex><RequestedCount>0</RequestedCount></u:Browse></s:Body></s:Envelope>""",
            Encoding.UTF8, "text/xml"))).Content.ReadAsStringAsync();

    [Fact]
    public async Task TvWaitsForApprovalThenBrowsesAndStreams()
    {
        var tv = new HttpClient();
        // Together with the requesting address, the user agent decides the name the new DLNA
        // device receives, as asserted below.
        tv.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SEC_HHP_[TV] Samsung/1.0 DLNADOC/1.50");
        // Before approval, browsing the root returns an entry asking for approval, and that first
        // request is what registers the TV as a device.
        Assert.Contains("Approve this TV", await Browse(tv, "0"));
        Assert.Contains("MediaServer:1", await tv.GetStringAsync($"http://127.0.0.1:{fx.HttpPort}/dlna/description.xml"));

        var device = fx.Store.LoadDevices().Devices.Single(d => d.Kind == DeviceKind.Dlna);
        Assert.Equal("Samsung TV (127.0.0.1)", device.Name);
        new SettingsActions(fx.Store).ApproveDevice(device.Id);
        var root = fx.Server.Library.Snapshot.Roots["films"];
        // The DIDL-Lite listing travels as escaped text inside the SOAP result, so its tags appear
        // as &lt; and &gt; entities.
        Assert.Contains("&lt;dc:title&gt;Films&lt;/dc:title&gt;", await Browse(tv, "0"));
        var films = await Browse(tv, root);
        Assert.Contains("object.item.videoItem.movie", films);
        Assert.Contains("&gt;Album&lt;", films);
        // The root's three children are the Album folder, Film.mp4 and clip.avi.
        Assert.Contains("<TotalMatches>3</TotalMatches>", films);
        // Folder 0 under the root is Album, and its track is announced as a music track.
        Assert.Contains("object.item.audioItem.musicTrack", await Browse(tv, fx.Server.Library.Snapshot.Folders[root].Folders[0]));
        // An unknown object id is answered with UPnP error 701 instead of an empty list.
        Assert.Contains("<errorCode>701</errorCode>", await Browse(tv, "nothing"));

        var media = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{fx.HttpPort}/dlna/media/{fx.ItemId("Film.mp4")}.mp4");
        // Bytes 4–7 of an MP4 hold the type of its first box, which comes right after the box's
        // 4-byte size. Here that type is ftyp.
        media.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(4, 7);
        Assert.Equal("ftyp", await (await tv.SendAsync(media)).Content.ReadAsStringAsync());
        Assert.Equal(MediaFiles.Picture, await tv.GetByteArrayAsync($"http://127.0.0.1:{fx.HttpPort}/dlna/art/{fx.ItemId("Film.mp4")}.jpg"));
    }

    [Fact]
    public async Task SsdpAnswersAnMSearchOnLoopback()
    {
        // Eight searches at once, each with MX 5: every answer comes within its own delay of at
        // most 2 s, none waits for the delays of the others.
        var search = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 5\r\nST: urn:schemas-upnp-org:device:MediaServer:1\r\n\r\n"u8.ToArray();
        // One deadline of 3 s covers all eight receives together, so the replies cannot wait on
        // one another's delays.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var replies = await Task.WhenAll(Enumerable.Range(0, 8).Select(async _ =>
        {
            // Each search has its own socket on a random loopback port, so every reply goes back
            // to the socket that asked.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            await udp.SendAsync(search, new IPEndPoint(IPAddress.Loopback, 1900));
            return Encoding.ASCII.GetString((await udp.ReceiveAsync(timeout.Token)).Buffer);
        }));
        // Only the reply to the last search started is checked for the DLNA description URL and
        // the server's USN.
        Assert.Contains($"LOCATION: http://127.0.0.1:{fx.HttpPort}/dlna/description.xml", replies[7]);
        Assert.Contains($"USN: uuid:{fx.Server.DlnaUuid}::urn:schemas-upnp-org:device:MediaServer:1", replies[7]);
    }

    [Fact]
    public async Task RequestsWithoutSessionHeaderOrRightHostAreRefused()
    {
        var anonymous = fx.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/libraries")).StatusCode);
        var noHeader = new HttpRequestMessage(HttpMethod.Post, "/api/logout");
        var bare = fx.Client();
        bare.DefaultRequestHeaders.Remove("X-HomeStream");
        // Without the header the POST gets 403, not the 401 a missing session would give, so the
        // header is checked before the session.
        Assert.Equal(HttpStatusCode.Forbidden, (await bare.SendAsync(noHeader)).StatusCode);
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/me");
        foreign.Headers.Host = "evil.example";
        // A Host header that does not name this server is answered with 421 before any sign-in is
        // needed.
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await anonymous.SendAsync(foreign)).StatusCode);

        var client = await fx.SignedIn();
        // Once signed in, unknown folder and stream ids give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/folder/unknown")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/stream/unknown")).StatusCode);
        // The plain port serves DLNA and nothing else.
        Assert.Equal(HttpStatusCode.NotFound, (await new HttpClient().GetAsync($"http://127.0.0.1:{fx.HttpPort}/api/me")).StatusCode);
    }

    [Fact]
    public async Task WebPlayerFilesAreServedWithTheirTypes()
    {
        var client = fx.Client();
        // Each web player file has to come with its content type. The root path serves the HTML
        // page.
        foreach (var (path, type) in new[] { ("/", "text/html"), ("/app.js", "text/javascript"), ("/app.css", "text/css"), ("/icon.svg", "image/svg+xml"), ("/manifest.webmanifest", "application/manifest+json") })
            Assert.Equal(type, (await client.GetAsync(path)).Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task SettingsChangedWhileRunningArePickedUp()
    {
        var actions = new SettingsActions(fx.Store);
        var music = MediaFiles.TempFolder();
        MediaFiles.Write(music, "song.flac", MediaFiles.Flac());
        // Neither setting restarts the web server: they apply through the live settings and a rescan.
        actions.Set("showUnsupportedFiles", "false");
        actions.AddLibrary(music, "Music", LibraryKind.Music);
        var client = await fx.SignedIn();
        // The new library appears only after a rescan, so this polls for up to 100 × 100 ms.
        for (var i = 0; i < 100 && (await ServerFixture.Json(await client.GetAsync("/api/libraries"))).GetArrayLength() < 2; i++) await Task.Delay(100);
        Assert.Equal(2, (await ServerFixture.Json(await client.GetAsync("/api/libraries"))).GetArrayLength());
        Assert.False((await ServerFixture.Json(await client.GetAsync("/api/me"))).GetProperty("showUnsupported").GetBoolean());
        // Puts the setting back to true, because other tests share this running server.
        actions.Set("showUnsupportedFiles", "true");
        // "test" is the mode given to the MediaServer constructor in the fixture, and the status
        // file reports it.
        Assert.Equal("test", ConfigStore.Read<ServerStatus>(fx.Store.StatusFile)?.Mode);
    }
}
