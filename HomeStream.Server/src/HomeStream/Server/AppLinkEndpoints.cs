/*
 * Streams one library file to whoever holds a valid link token, for GET and HEAD. The request must
 * pass four checks in order before anything is opened: app links are switched on in config, the
 * token validates, the device that created it is still approved, and the item exists, is playable
 * and is still on disk.
 */
using HomeStream.Config;
using HomeStream.Media;

namespace HomeStream.Server;

/// <summary>/m/{token}/{filename}: a file, for the app's video player.</summary>
public static class AppLinkEndpoints
{
    public static void Map(WebApplication app, MediaServer server)
    {
        app.MapMethods("/m/{token}/{name}", ["GET", "HEAD"], (HttpContext ctx, string token) =>
        {
            if (!MediaServer.AppLinksOn(server.Config))
                return Results.NotFound();

            var v = server.Links.Validate(token);
            if (v is null)
                return Results.Text("This link has expired or is not valid. Create a new one in the web player.",
                    statusCode: 403);

            // The token records the creating device, so revoking that device turns its earlier
            // links into 403s even while the token itself still validates.
            var dev = server.Auth.Devices.Find(v.Value.DeviceId);
            if (dev is null || dev.Status != DeviceStatus.Approved)
                return Results.Text("The device that created this link is no longer approved.", statusCode: 403);

            var snap = server.Library.Snapshot;
            if (!snap.Items.TryGetValue(v.Value.ItemId, out var item) || item.Play == Playability.NotSupported
                || !File.Exists(item.FullPath))
                return Results.NotFound();

            // HEAD requests are not recorded as activity; for GET, the activity handle is disposed
            // together with the response, which ends the entry when streaming stops.
            if (HttpMethods.IsGet(ctx.Request.Method))
                ctx.Response.RegisterForDispose(server.Activity.Begin(dev.Name, item.Title, "app link",
                    WebHost.RemoteIp(ctx)));

            return Results.Stream(WebApi.OpenShared(item.FullPath), item.Mime,
                lastModified: item.Modified, enableRangeProcessing: true);
        });
    }
}
