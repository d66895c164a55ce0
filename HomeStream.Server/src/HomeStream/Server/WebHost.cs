/*
 * Builds the HTTPS web server and a bounded in-memory cache for cover art. WebHost.Build sets up
 * Kestrel listeners and adds a connection guard that aborts refused clients before any bytes are
 * parsed. A request middleware then splits traffic by local port: the plain HTTP port only reaches
 * DLNA and app-link routes, while the HTTPS port gets host checks, browser security headers and
 * API authentication. The middleware stores the authenticated device in HttpContext.Items for the
 * endpoints that WebApi, ViewerApi, DlnaEndpoints and AppLinkEndpoints map afterwards. Embedded UI
 * files are read into memory once, during Build.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using HomeStream.Config;
using HomeStream.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HomeStream.Server;

/// <summary>
/// Bounded, evicting cover cache.
/// </summary>
public sealed class CoverCache
{
    /// <summary>
    /// Total budget of 64 MiB (67,108,864 bytes), counted over cached image bytes only.
    /// </summary>
    private const long MaxBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Values are nullable, so a failed load that returns null is cached too and counts as zero
    /// bytes.
    /// </summary>
    private readonly ConcurrentDictionary<string, (byte[] Bytes, string ContentType)?> _items = new();
    /// <summary>
    /// Keys in insertion order; eviction follows this queue, so reads never refresh an entry's
    /// place.
    /// </summary>
    private readonly ConcurrentQueue<string> _order = new();
    private long _bytes;

    public (byte[] Bytes, string ContentType)? Get(string key,
        Func<(byte[] Bytes, string ContentType)?> load)
    {
        // Two callers missing the same key at once may both run load; only the first TryAdd stores
        // its result and counts its bytes.
        if (_items.TryGetValue(key, out var hit)) return hit;
        var v = load();
        // An image over 8 MiB is returned but never stored or counted.
        if (v is { Bytes.Length: > 8 * 1024 * 1024 }) return v; // don't cache huge art
        if (_items.TryAdd(key, v))
        {
            _order.Enqueue(key);
            Interlocked.Add(ref _bytes, v?.Bytes.Length ?? 0);
            // Evicts oldest keys until the total is back under budget, e.g. at 62 MiB a 5 MiB add
            // reaches 67 MiB and drops the oldest entries until it is 64 MiB or less.
            while (Interlocked.Read(ref _bytes) > MaxBytes && _order.TryDequeue(out var gone))
                if (_items.TryRemove(gone, out var removed))
                    Interlocked.Add(ref _bytes, -(removed?.Bytes.Length ?? 0));
        }
        // The loaded value is returned even if eviction just removed it.
        return v;
    }
}

/// <summary>
/// The whole web server: transport (TLS + raw-connection guard),
/// security headers, the embedded UI and the JSON API.
/// </summary>
public static class WebHost
{
    public const string SessionCookie = "hs_session";
    public const string DeviceCookie = "hs_device";

    /// <summary>
    /// Everything here runs once at startup: listeners, the middleware, embedded assets and then
    /// all route mapping, in that order.
    /// </summary>
    public static WebApplication Build(MediaServer server, ServerConfig config)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Removes all logging providers, so framework logs are not written anywhere.
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy =
                System.Text.Json.JsonNamingPolicy.CamelCase);

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // Caps request bodies at 256 KiB for every endpoint unless an endpoint overrides it.
            k.Limits.MaxRequestBodySize = 256 * 1024;
            k.Limits.MaxConcurrentConnections = 256;
            k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(20);
            k.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(120);

            k.ListenAnyIP(config.Port, lo =>
            {
                // Raw-connection guard first, so a banned or over-rate
                // client is aborted before the TLS handshake.
                lo.Use(next => async conn =>
                {
                    // ip is null when the endpoint is not an IPEndPoint and is passed on as is.
                    var ip = (conn.RemoteEndPoint as IPEndPoint)?.Address;
                    if (server.Guard.Check(ip) is { } denial)
                    {
                        server.NoteRefusal(ip, denial);
                        conn.Abort();
                        return;
                    }
                    await next(conn);
                });
                // Only TLS 1.2 and 1.3 are offered on the main port.
                lo.UseHttps(server.Certificate, h =>
                    h.SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                   | System.Security.Authentication.SslProtocols.Tls13);
                lo.Protocols = HttpProtocols.Http1AndHttp2;
            });
            // Optional plain HTTP port for clients that can't pin a
            // private cert at all (e.g. Android TV system browsers,
            // which fail with ERR_CERT_AUTHORITY_INVALID with no
            // override). Passwords travel in the clear, so it's a
            // user toggle; everything (sessions, devices) is shared.
            if (MediaServer.NeedsHttp(config))
            {
                k.ListenAnyIP(config.HttpPort, lo =>
                {
                    // Same guard as the HTTPS listener, so bans and rate limits also cover the
                    // plain port.
                    lo.Use(next => async conn =>
                    {
                        var ip = (conn.RemoteEndPoint as IPEndPoint)?.Address;
                        if (server.Guard.Check(ip) is { } denial)
                        {
                            server.NoteRefusal(ip, denial);
                            conn.Abort();
                            return;
                        }
                        await next(conn);
                    });
                    lo.Protocols = HttpProtocols.Http1;
                });
            }
        });

        var app = builder.Build();

        // Captured at build time, so the port check below keeps using the startup port even if the
        // live config changes.
        var httpsPort = config.Port;
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "/";
            var secure = ctx.Connection.LocalPort == httpsPort;

            // Set before any branch, so 404, 421 and 403 replies also carry these two headers.
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";

            // Insecure plain-HTTP port: only the two endpoint families
            // meant for devices that can't pin a cert (probe + stream
            // link endpoints), nothing else.
            if (!secure)
            {
                var cfg = server.Config; // live: reflects Server page edits
                // For example "/dlna/x" passes whenever DLNA is on, while "/m/x" also needs
                // AppLinksOverHttp; "/" or "/api/me" gets 404.
                var allowed = (MediaServer.DlnaOn(cfg) && path.StartsWith("/dlna/"))
                              || (MediaServer.AppLinksOn(cfg) && cfg.AppLinksOverHttp && path.StartsWith("/m/"));
                if (!allowed)
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                // Plain-port requests return here, so the 400 mapping in the try block below never
                // applies to them.
                await next();
                return;
            }

            if (!HostAllowed(ctx.Request.Host.Host, server.Config))
            {
                // 421 Misdirected Request, sent before the CSP and other browser headers are
                // added.
                ctx.Response.StatusCode = 421;
                await ctx.Response.WriteAsync(
                    "Open HomeStream with this computer's IP address or name.");
                return;
            }

            ctx.Response.Headers["Content-Security-Policy"] =
                "default-src 'none'; script-src 'self'; style-src 'self'; " +
                "img-src 'self' data: blob:; media-src 'self' blob:; " +
                "connect-src 'self'; manifest-src 'self'; frame-ancestors 'none'; " +
                "base-uri 'none'; form-action 'none'";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            ctx.Response.Headers["Cross-Origin-Opener-Policy"] = "same-origin";
            ctx.Response.Headers["Permissions-Policy"] =
                "camera=(), microphone=(), geolocation=(), payment=()";

            if (path.StartsWith("/api/"))
            {
                ctx.Response.Headers["Cache-Control"] = "no-store";

                // Native clients use a bearer token; the web UI uses
                // an HttpOnly session cookie plus a request header that
                // a cross-site form can't set.
                var authz = ctx.Request.Headers.Authorization.ToString();
                // Case-sensitive match; "bearer x" falls through to the cookie branch.
                if (authz.StartsWith("Bearer ", StringComparison.Ordinal))
                {
                    // authz[7..] drops the seven characters of "Bearer ". Bearer tokens are
                    // accepted only for Viewer devices, while cookies below accept every kind
                    // except Viewer, so the two routes never share a device.
                    var device = server.Auth.ValidateSession(authz[7..].Trim(), RemoteIp(ctx));
                    if (device is null || device.Kind != DeviceKind.Viewer)
                    {
                        ctx.Response.StatusCode = 401;
                        await ctx.Response.WriteAsJsonAsync(new { error = "Please sign in again." });
                        return;
                    }
                    // Endpoints read the authenticated device from this key.
                    ctx.Items["device"] = device;
                }
                else if (!path.StartsWith("/api/viewer/")) // those use the access key instead
                {
                    // Cookie sessions are only accepted on state-changing
                    // requests carrying the custom header a cross-site form
                    // cannot set. Media and cover reads stay cookie-based so
                    // streams, downloads, subtitles, artwork and TV casting
                    // work without custom headers.
                    if (!HttpMethods.IsGet(ctx.Request.Method)
                        && !HttpMethods.IsHead(ctx.Request.Method)
                        && ctx.Request.Headers["X-HomeStream"] != "1")
                    {
                        // Checked before the pause and web-player switches, so a POST without the
                        // header gets a bare 403 even when the server is paused.
                        ctx.Response.StatusCode = 403;
                        return;
                    }
                    var cfg = server.Config; // live: honors 'Pause server'
                    if (cfg.ViewerOnly || !cfg.WebPlayer)
                    {
                        // ConnectCheck reads /api/me anonymously – let it
                        // through so it can tell the user WHY (→ native route)
                        if (path != "/api/me")
                        {
                            ctx.Response.StatusCode = 403;
                            await ctx.Response.WriteAsJsonAsync(new
                            {
                                error = cfg.ViewerOnly
                                    ? "This server only accepts the HomeStream Player app."
                                    : "The web player is turned off in HomeStream Settings."
                            });
                            return;
                        }
                    }
                    // Public paths are exact matches; "/api/me" therefore reaches its endpoint
                    // without a session.
                    if (!IsPublicApi(path))
                    {
                        var device = server.Auth.ValidateSession(ctx.Request.Cookies[SessionCookie], RemoteIp(ctx));
                        if (device is null || device.Kind == DeviceKind.Viewer)
                        {
                            ctx.Response.StatusCode = 401;
                            await ctx.Response.WriteAsJsonAsync(new { error = "Please sign in." });
                            return;
                        }
                        ctx.Items["device"] = device;
                    }
                }
            }

            // Covers only HTTPS requests, including the static assets and all mapped APIs.
            try
            {
                await next();
            }
            catch (Microsoft.AspNetCore.Http.BadHttpRequestException bad)
            {
                // A malformed request (e.g. a non-multipart File.Upload)
                // is the caller's problem → a clean 400, not a 500.
                if (!ctx.Response.HasStarted)
                {
                    // If the response has already started, the exception is swallowed and the
                    // partial response ends as it is.
                    ctx.Response.StatusCode = 400;
                    await ctx.Response.WriteAsJsonAsync(new { error = bad.Message });
                }
            }
            catch (InvalidOperationException bad) when (!ctx.Response.HasStarted)
            {
                // The filter lets an InvalidOperationException thrown after the response started
                // propagate to the server.
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = bad.Message });
            }
        });

        // Embedded UI assets.
        var assets = new Dictionary<string, (byte[] Bytes, string Type)>(StringComparer.Ordinal)
        {
            ["/"] = (Resource("index.html"), "text/html; charset=utf-8"),
            ["/app.js"] = (Resource("app.js"), "text/javascript; charset=utf-8"),
            ["/app.css"] = (Resource("app.css"), "text/css; charset=utf-8"),
            ["/icon.svg"] = (Resource("icon.svg"), "image/svg+xml"),
            ["/manifest.webmanifest"] = (Encoding.UTF8.GetBytes(Manifest(config.ServerName)),
                "application/manifest+json")
        };
        foreach (var (route, asset) in assets)
        {
            // Each foreach iteration captures its own route and asset for its handler.
            app.MapGet(route, (HttpContext ctx) =>
            {
                ctx.Response.Headers["Cache-Control"] =
                    route == "/" ? "no-cache" : "private, max-age=300";
                return Results.Bytes(asset.Bytes, asset.Type);
            });
        }

        // Mapped after the middleware, so every one of these routes passes through the checks
        // above.
        WebApi.Map(app, server);
        ViewerApi.Map(app, server);
        DlnaEndpoints.Map(app, server);
        AppLinkEndpoints.Map(app, server);
        return app;
    }

    private static bool IsPublicApi(string path) =>
        path is "/api/login" or "/api/login/poll" or "/api/me" or "/api/logout";

    /// <summary>
    /// A missing remote address becomes IPAddress.None before normalizing, so callers always
    /// receive a string.
    /// </summary>
    public static string RemoteIp(HttpContext ctx) =>
        IpNetwork.Normalize(ctx.Connection.RemoteIpAddress ?? IPAddress.None).ToString();

    /// <summary>What the client may legitimately address this server
    /// by, so binding a DNS name at your own IP is refused.</summary>
    private static bool HostAllowed(string host, ServerConfig config)
    {
        // Receives the Host header without its port; an empty host is refused.
        if (string.IsNullOrEmpty(host)) return false;
        // Brackets are trimmed so an IPv6 literal such as "[::1]" parses.
        if (IPAddress.TryParse(host.Trim('[', ']'), out _)) return true; // by IP: always fine
        var machine = Environment.MachineName;
        // With a machine name of "den", "DEN", "den.local" and any "den.<suffix>" pass, while
        // other names pass only if listed in ExtraHostNames.
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host.Equals(machine, StringComparison.OrdinalIgnoreCase)
               || host.Equals(machine + ".local", StringComparison.OrdinalIgnoreCase)
               || host.StartsWith(machine + ".", StringComparison.OrdinalIgnoreCase)
               || config.ExtraHostNames.Any(h => h.Equals(host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Serialized with default options, not the camelCase HTTP JSON options, so the snake_case keys
    /// the manifest format expects are kept.
    /// </summary>
    private static string Manifest(string name) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            name = "HomeStream – " + name,
            short_name = "HomeStream",
            start_url = "/",
            display = "standalone",
            background_color = "#0f1115",
            theme_color = "#0f1115",
            icons = new[] { new { src = "/icon.svg", sizes = "any", type = "image/svg+xml" } }
        });

    /// <summary>
    /// The lookup needs the exact manifest resource name.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException("Missing " + name);
        // Copied into a byte array so each request serves from memory without reopening the
        // stream.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
