using HomeStream.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace HomeStream.Server;

/// <summary>
/// Endpoints for viewer apps.
/// Hello issues a challenge; Login answers with a device session; Logout ends it.
/// </summary>
public static class ViewerApi
{
    public sealed record HelloBody(string? ClientNonce);

    public static void Map(WebApplication app, MediaServer server)
    {
        app.MapPost("/api/viewer/hello", (HelloBody body) =>
        {
            // ClientNonce may be null when the body omits it.
            var hello = server.Viewer.Hello(body.ClientNonce);
            // Settings are read on each request, so name and viewer-only changes show without a
            // restart.
            var cfg = server.Config;
            return Results.Json(new
            {
                protocol = "homestream-viewer",
                version = 1,
                serverNonce = hello.ServerNonce,
                identityKey = hello.IdentityKey,
                proof = hello.Proof,
                serverId = hello.ServerId,
                serverName = cfg.ServerName,
                viewerOnly = cfg.ViewerOnly,
            });
        });

        app.MapPost("/api/viewer/login", async (HttpContext ctx, ViewerAuth.LoginRequest body) =>
        {
            var result = await server.Viewer.LoginAsync(body, WebHost.RemoteIp(ctx), ctx.Request.Headers.UserAgent.ToString());
            // Answer 403/429/503 so the app can tell a refusal apart from too many
            // attempts or a server in transition, instead of reading “OK”.
            var status = result.Outcome switch
            {
                LoginOutcome.Ok => 200,
                LoginOutcome.LockedOut => 429,
                LoginOutcome.NotSetUp => 503,
                _ => 403,
            };
            // Retry-After is sent only for a positive delay.
            if (result.RetryAfterSeconds > 0) ctx.Response.Headers["Retry-After"] = result.RetryAfterSeconds.ToString();
            // The status field is the lowercased outcome name, e.g. "lockedout".
            // expiresInSeconds is the app session's lifetime only when a token was issued, otherwise 0.
            return Results.Json(
                new
                {
                    status = result.Outcome.ToString().ToLowerInvariant(),
                    message = result.Message,
                    token = result.SessionToken,
                    deviceName = result.DeviceName,
                    expiresInSeconds = result.SessionToken is null ? 0 : (int)ViewerAuth.TokenLifetime.TotalSeconds,
                    serverName = server.Config.ServerName,
                },
                statusCode: status);
        });

        app.MapPost("/api/viewer/logout", (HttpContext ctx) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            // Only an exact "Bearer " prefix is honoured, and [7..] skips it. Any request gets the
            // same ok reply, whether or not a token was given.
            if (header.StartsWith("Bearer ", StringComparison.Ordinal)) server.Auth.Logout(header[7..].Trim());
            return Results.Ok(new { ok = true });
        });
    }
}
