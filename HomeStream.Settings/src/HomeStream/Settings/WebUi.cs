using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HomeStream.Config;
using HomeStream.Net;
using HomeStream.Qr;
using HomeStream.Security;
using HomeStream.Service;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HomeStream.Settings;

/// <summary>Serves the settings as a small web page that only this computer can open.</summary>
public static class WebUi
{
    /// <summary>
    /// Name of the cookie that carries the session token; only the /open handler sets it.
    /// </summary>
    private const string Cookie = "homestream_settings";
    /// <summary>
    /// Starts from ConfigStore.Json's settings with indentation turned off; used where results must
    /// follow the store's own JSON shape instead of the camelCase options below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(ConfigStore.Json) { WriteIndented = false };

    public static async Task RunAsync(SettingsActions actions, bool openBrowser)
    {
        // Each token is 32 random bytes in base64url, 43 characters long. The link token works
        // once, the session token lives in the cookie, and the CSRF token is written into the
        // page.
        var linkToken = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var sessionToken = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var csrfToken = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        // Once set, /open refuses every later request, even one with the right token.
        var linkUsed = false;
        // Refreshed by each request that passes the checks; the wait loop near the end closes the
        // app when this is 30 minutes old.
        var lastUse = DateTime.UtcNow;
        // Holds the secret between /api/totp/begin and /api/totp/confirm.
        string? pendingTotpSecret = null;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system choose a free port. The real port is read back after StartAsync.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        });
        var app = builder.Build();

        // Stays 0 until StartAsync returns and the real port is stored. Until then every request
        // fails the Host check below.
        var port = 0;
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Host.Host != "127.0.0.1" || ctx.Request.Host.Port != port)
            {
                ctx.Response.StatusCode = 421;
                return;
            }
            ctx.Response.Headers["Content-Security-Policy"] = "default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'; form-action 'none'; base-uri 'none'";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            ctx.Response.Headers["Cache-Control"] = "no-store";

            var path = ctx.Request.Path.Value ?? "/";
            if (path == "/open")
            {
                // FixedTimeEquals returns false when lengths differ, so a missing t query (empty
                // string) never matches.
                if (!linkUsed && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(ctx.Request.Query["t"].ToString()), Encoding.ASCII.GetBytes(linkToken)))
                {
                    linkUsed = true;
                    // No expiry is set, so the cookie is a browser-session cookie. SameSite Strict
                    // keeps it off requests started from other sites.
                    ctx.Response.Cookies.Append(Cookie, sessionToken, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
                    ctx.Response.Redirect("/");
                }
                else
                {
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsync("This link was already used. Start HomeStream Settings again.");
                }
                return;
            }
            // A missing cookie compares as an empty string and is rejected like a wrong one.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(ctx.Request.Cookies[Cookie] ?? ""), Encoding.ASCII.GetBytes(sessionToken)))
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsync("Not signed in. Start HomeStream Settings again.");
                return;
            }
            // Only POSTs need the CSRF header. GET endpoints rely on the cookie and Host checks
            // alone.
            if (HttpMethods.IsPost(ctx.Request.Method) && !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(ctx.Request.Headers["X-Csrf"].ToString()), Encoding.ASCII.GetBytes(csrfToken)))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            lastUse = DateTime.UtcNow;
            // These exception types become a 400 with the message as JSON, which is how handlers
            // report bad input such as an unknown action. Other exceptions pass on up.
            try { await next(); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });

        // The page is read and given its CSRF token once at startup. app.js is read again on each
        // request.
        var html = ReadResource("index.html").Replace("__CSRF__", csrfToken);
        app.MapGet("/", () => Results.Content(html, "text/html; charset=utf-8"));
        app.MapGet("/app.js", () => Results.Content(ReadResource("app.js"), "text/javascript; charset=utf-8"));

        var store = actions.Store;
        app.MapGet("/api/state", () =>
        {
            var cfg = store.LoadConfig();
            var svc = ServiceManager.Status(store);
            // The status file is read only while the service reports running; otherwise status is
            // null.
            var status = svc.Running ? ConfigStore.Read<ServerStatus>(store.StatusFile) : null;
            var devices = store.LoadDevices();
            return Results.Json(new
            {
                version = typeof(SettingsActions).Assembly.GetName().Version?.ToString(3), platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux", settingsFolder = store.Directory,
                config = new { cfg.ServerName, cfg.Port, cfg.HttpPort, cfg.WebPlayer, cfg.AppLinks, cfg.AppLinkHours, cfg.AppLinksOverHttp, cfg.Dlna, cfg.LocalNetworkOnly, cfg.ExtraNetworks, cfg.ExtraHostNames, cfg.RequireDeviceApproval, cfg.RequireTwoFactor, cfg.SessionDays, cfg.LockoutThreshold, cfg.LockoutMinutes, cfg.ShowUnsupportedFiles, cfg.RescanMinutes, cfg.Libraries, cfg.ViewerOnly, cfg.ViewerPairingMinutes },
                hasPassword = cfg.HasUser, passwordChanged = cfg.User.PasswordChanged, twoFactor = cfg.TwoFactorReady,
                devices = devices.Devices.Select(d => new { d.Id, d.Name, kind = d.Kind.ToString().ToLowerInvariant(), status = d.Status.ToString().ToLowerInvariant(), d.ApprovalCode, d.Ip, d.UserAgent, d.Created, d.Approved, d.LastSeen, sessions = devices.Sessions.Count(s => s.DeviceId == d.Id && s.Expires > DateTimeOffset.UtcNow) }),
                service = svc, status, dependencies = Dependencies(), urls = SettingsActions.MediaUrls(cfg), networks = LocalNetworks.Current().Where(n => !n.Address.IsIPv6LinkLocal).Select(n => n.ToString()).Distinct(),
            }, JsonOpts);
        });
        app.MapGet("/api/log", () => Results.Json(new { text = actions.LogTail(300) }));
        app.MapPost("/api/config", async (HttpRequest req) =>
        {
            // A null body becomes an empty dictionary, so nothing changes.
            var d = await req.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? [];
            foreach (var (key, v) in d)
            {
                // Arrays are joined with commas (["a","b"] gives "a,b"), strings are used as they
                // are, and other kinds use their JSON text (8080 gives "8080").
                var value = v.ValueKind == JsonValueKind.Array ? string.Join(',', v.EnumerateArray().Select(x => x.ToString())) : v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ToString();
                // Keys are applied one by one. If Set throws, the keys already applied stay
                // applied and the request answers 400.
                actions.Set(key, value);
            }
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/api/service/{action}", (string action) =>
        {
            var message = action switch
            {
                "install" => ServiceManager.Install(store),
                "uninstall" => ServiceManager.Uninstall(store),
                "start" => ServiceManager.Start(store),
                "stop" => ServiceManager.Stop(store),
                "restart" => ServiceManager.Restart(store),
                _ => throw new InvalidOperationException("Unknown action."),
            };
            return Results.Ok(new { message });
        });
        app.MapPost("/api/password", (TextBody b) => { actions.SetPassword(b.Value ?? ""); return Results.Ok(new { ok = true }); });
        // Only generates and returns a password; nothing is stored until /api/password is posted.
        app.MapGet("/api/generate-password", () => Results.Ok(new { password = PasswordHasher.Generate(20) }));
        // A new begin replaces any earlier pending secret, so only the latest QR code can be
        // confirmed.
        app.MapPost("/api/totp/begin", () => { pendingTotpSecret = Totp.NewSecret(); var uri = SettingsActions.TotpUri(pendingTotpSecret); return Results.Ok(new { svg = QrCode.EncodeText(uri, QrEcc.Medium).ToSvg(4), secret = Base32.Grouped(pendingTotpSecret), uri }); });
        // The pending secret is cleared only after EnableTotp returns. If it throws, the same
        // secret can be confirmed again with another code.
        app.MapPost("/api/totp/confirm", (TextBody b) => { if (pendingTotpSecret is null) throw new InvalidOperationException("Start the set-up again."); actions.EnableTotp(pendingTotpSecret, b.Value ?? ""); pendingTotpSecret = null; return Results.Ok(new { ok = true }); });
        app.MapPost("/api/totp/disable", () => { actions.DisableTotp(); return Results.Ok(new { ok = true }); });
        app.MapGet("/api/certificate", () => Results.Ok(new { fingerprint = actions.CertificateFingerprint() }));
        app.MapPost("/api/certificate/regenerate", () => Results.Ok(new { fingerprint = actions.RegenerateCertificate() }));
        app.MapGet("/api/certificate/ca", () => Results.File(Encoding.ASCII.GetBytes(actions.CaPem()), "application/x-x509-ca-cert", "homestream-ca.crt"));
        app.MapGet("/api/qr", (string text) =>
        {
            if (text.Length > 300 || !text.StartsWith("https://")) throw new InvalidOperationException("Only web player addresses.");
            return Results.Ok(new { svg = QrCode.EncodeText(text, QrEcc.Medium).ToSvg(4) });
        });
        // Tracks the one viewer pairing this page has open, so it can be cancelled when replaced
        // or when the app closes.
        string? pendingViewerPairing = null;
        app.MapPost("/api/viewer/qr", (TextBody b) => {
            // Asking for a new viewer QR cancels the previous pairing first.
            if (pendingViewerPairing is not null) actions.CancelViewerPairing(pendingViewerPairing);
            var x = actions.CreateViewerQr(string.IsNullOrWhiteSpace(b.Value) ? null : b.Value);
            pendingViewerPairing = x.Pairing.Id;
            return Results.Ok(new { svg = x.Qr.ToSvg(4), expires = x.Pairing.Expires, pairingId = x.Pairing.Id, hosts = x.Hosts, json = x.Json });
        });
        app.MapGet("/api/viewer/qr/status/{id}", (string id) => Results.Ok(new { used = actions.ViewerPairingUsed(id) }));
        // The tracked pairing is forgotten only when the cancelled id is that pairing.
        app.MapPost("/api/viewer/qr/cancel", (DeviceBody b) => { actions.CancelViewerPairing(b.Id ?? ""); if (pendingViewerPairing == b.Id) pendingViewerPairing = null; return Results.Ok(new { ok = true }); });
        app.MapPost("/api/device/{action}", (string action, DeviceBody b) =>
        {
            var id = b.Id ?? "";
            // A missing id becomes "". signout-all ignores the id.
            switch (action) { case "approve": actions.ApproveDevice(id); break; case "block": actions.BlockDevice(id); break; case "remove": actions.RemoveDevice(id); break; case "rename": actions.RenameDevice(id, b.Name ?? ""); break; case "signout-all": actions.SignOutEverywhere(); break; default: throw new InvalidOperationException("Unknown action."); }
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/folders", (string? path) => Results.Json(SettingsActions.ListFolders(path)));
        // A missing or unknown kind parses to null, and GetValueOrDefault then passes the enum's
        // zero value.
        app.MapPost("/api/library/add", (LibraryBody b) => { var lib = actions.AddLibrary(b.Path ?? "", b.Name, ParseKind(b.Kind).GetValueOrDefault()); return Results.Ok(new { id = lib.Id }); });
        // Here a null kind is passed on as null rather than defaulted.
        app.MapPost("/api/library/update", (LibraryBody b) => { actions.UpdateLibrary(b.Id ?? "", b.Name, ParseKind(b.Kind), b.Enabled); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/library/remove", (LibraryBody b) => { actions.RemoveLibrary(b.Id ?? ""); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/library/check", async (LibraryBody b) =>
        {
            var lib = actions.FindLibrary(b.Id ?? "");
            // Runs the check on a pool thread with 3000 as its second argument.
            var report = await Task.Run(() => actions.Check(lib, 3000));
            return Results.Json(report, JsonOpts);
        });

        var quit = new CancellationTokenSource();
        // Cancels after 300 ms so this response can reach the browser before the loop ends and the
        // host stops.
        app.MapPost("/api/quit", () => { quit.CancelAfter(300); return Results.Ok(new { ok = true }); });

        await app.StartAsync();
        port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        var url = $"http://127.0.0.1:{port}/open?t={linkToken}";
        Console.WriteLine(openBrowser ? "HomeStream Settings is opening in your browser. Keep this window open while you use it." : "HomeStream Settings is ready. Keep this window open while you use it.");
        Console.WriteLine("Open this link once, on this computer: " + url);
        Console.WriteLine("Press Ctrl+C to quit.");
        if (openBrowser) OpenBrowser(url);
        // Setting e.Cancel keeps the process alive so the cleanup after the loop still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Cancel(); };
        try
        {
            // Wakes each second to check the idle time. Task.Delay throws
            // OperationCanceledException on cancel, which the empty catch absorbs.
            while (!quit.IsCancellationRequested)
            {
                await Task.Delay(1000, quit.Token);
                if (DateTime.UtcNow - lastUse > TimeSpan.FromMinutes(30)) { Console.WriteLine("Closed after 30 minutes without use."); break; }
            }
        }
        catch (OperationCanceledException) { }
        // Cancels a viewer pairing left open so its QR code cannot be used after the app closes.
        if (pendingViewerPairing is not null) actions.CancelViewerPairing(pendingViewerPairing);
        await app.StopAsync();
    }
    /// <summary>
    /// Case-insensitive. Enum.TryParse also accepts numeric strings, and null or unparsable input
    /// gives null.
    /// </summary>
    private static LibraryKind? ParseKind(string? s) => Enum.TryParse<LibraryKind>(s, true, out var k) ? k : null;
    /// <summary>
    /// Static, so a cached result outlives a single RunAsync call.
    /// </summary>
    private static (DateTime At, object Value)? dependencyCache;
    private static object Dependencies()
    {
        // Reuses the last report for 30 seconds, so frequent /api/state polls do not rerun
        // CheckDependencies.
        if (dependencyCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(30)) return c.Value;
        var report = SettingsActions.CheckDependencies();
        var value = new { ok = report.Ok, detail = report.Ok ? "" : report.Describe(), downloadUrl = report.RuntimeMissing ? report.DownloadUrl : null };
        dependencyCache = (DateTime.UtcNow, value);
        return value;
    }
    /// <summary>
    /// Throws InvalidOperationException when the embedded resource is missing.
    /// </summary>
    private static string ReadResource(string name) { using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing " + name); using var r = new StreamReader(s); return r.ReadToEnd(); }
    /// <summary>
    /// Any failure to start a browser is ignored; the link is still printed to the console.
    /// </summary>
    private static void OpenBrowser(string url) { try { if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); else if (OperatingSystem.IsMacOS()) Process.Start("open", url); else Process.Start("xdg-open", url); } catch { } }
    /// <summary>
    /// JSON request bodies bound by the minimal API handlers above. Every field may be null, and
    /// handlers replace missing ids with "".
    /// </summary>
    public sealed record TextBody(string? Value);
    public sealed record DeviceBody(string? Id, string? Name);
    public sealed record LibraryBody(string? Id, string? Path, string? Name, string? Kind, bool? Enabled);
}
