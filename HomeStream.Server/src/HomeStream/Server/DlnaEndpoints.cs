/*
 * Serves the library to TVs over DLNA: device and service descriptions, SOAP control for
 * ConnectionManager and ContentDirectory, a GENA subscription stub, and media files and cover art
 * addressed by snapshot id. A group filter answers 404 on every /dlna route while DLNA is off in
 * config. Approval comes from server.Auth.DlnaAllowed, given the remote IP and the client agent
 * header. An unapproved TV that browses sees only a placeholder container with approval
 * instructions. Browse reads one library snapshot per request and builds DIDL-Lite from it, with
 * paging and child counts.
 */
using System.Net;
using System.Text;
using HomeStream.Config;
using HomeStream.Dlna;
using HomeStream.Media;
using HomeStream.Net;
using Microsoft.AspNetCore.Routing;

namespace HomeStream.Server;

//
// DLNA for TVs, so the library also shows on the TV's own media menu.
// Approved devices only, and only the files inside enabled libraries.
//
//  * this class                    -> description, services, media, art
//  * Dlna/DlnaXml                  -> the actual XML
//

/// <summary>The HTTP routes for DLNA.</summary>
public static class DlnaEndpoints
{
    // Unapproved TVs get one item that says how to approve them.
    private const string WaitingId = "waiting";
    private const string WaitingText = "Approve this TV in HomeStream Settings → Devices";

    public static void Map(WebApplication app, MediaServer server)
    {
        var group = app.MapGroup("/dlna");

        // Off: not there at all.
        group.AddEndpointFilter(async (ctx, next) =>
            MediaServer.DlnaOn(server.Config) ? await next(ctx) : Results.NotFound());

        group.MapGet("/description.xml", (HttpContext ctx) =>
        {
            // The result of DlnaAllowed is not used here, so the description document goes to
            // approved and unapproved callers alike.
            server.Auth.DlnaAllowed(WebHost.RemoteIp(ctx), Agent(ctx));
            return Xml(DlnaXml.DeviceDescription(server.DlnaUuid, $"HomeStream ({server.Config.ServerName})"));
        });
        group.MapGet("/cd.xml", () => Xml(DlnaXml.ContentDirectoryScpd));
        group.MapGet("/cm.xml", () => Xml(DlnaXml.ConnectionManagerScpd));

        // GENA. TVs subscribe; we acknowledge and send no notifications.
        group.MapMethods("/event/{service}", ["SUBSCRIBE", "UNSUBSCRIBE"],
            (HttpContext ctx) =>
            {
                // A renewal that carries a SID gets the same SID back; a first subscription gets a
                // new uuid. The 1800-second timeout is only reported, since nothing here stores or
                // expires subscriptions. UNSUBSCRIBE just gets 200.
                if (HttpMethods.Equals(ctx.Request.Method, "SUBSCRIBE"))
                {
                    ctx.Response.Headers["SID"] = ctx.Request.Headers["SID"].FirstOrDefault()
                                                  ?? "uuid:" + Guid.NewGuid();
                    ctx.Response.Headers["TIMEOUT"] = "Second-1800";
                }
                return Results.Ok();
            });

        group.MapPost("/control/cm", async (HttpContext ctx) =>
        {
            // When ParseSoap returns null, soap?.Action is null and falls to the default arm. That
            // arm sends UPnP fault 401 with HTTP status 500.
            var soap = DlnaXml.ParseSoap(await ReadBody(ctx));
            return soap?.Action switch
            {
                "GetProtocolInfo" => Xml(DlnaXml.SoapResponse("ConnectionManager", "GetProtocolInfo",
                    ("Source", DlnaXml.SourceProtocols), ("Sink", ""))),
                "GetCurrentConnectionIDs" => Xml(DlnaXml.SoapResponse(
                    "ConnectionManager", "GetCurrentConnectionIDs", ("ConnectionIDs", "0"))),
                "GetCurrentConnectionInfo" => Xml(DlnaXml.SoapResponse("ConnectionManager", "GetCurrentConnectionInfo",
                    ("RcsID", "-1"), ("AVTransportID", "-1"), ("ProtocolInfo", ""),
                    ("PeerConnectionManager", ""), ("PeerConnectionID", "-1"),
                    ("Direction", "Output"), ("Status", "OK"))),
                _ => Xml(DlnaXml.SoapFault(401, "Invalid Action"), 500)
            };
        });

        group.MapPost("/control/cd", async (HttpContext ctx) =>
        {
            var soap = DlnaXml.ParseSoap(await ReadBody(ctx));
            if (soap is null) return Xml(DlnaXml.SoapFault(401, "Invalid Action"), 500);

            // Approval is checked once and passed to Browse. The capability and update-id actions
            // answer whether or not the TV is approved.
            bool approved = server.Auth.DlnaAllowed(WebHost.RemoteIp(ctx), Agent(ctx));

            return soap.Action switch
            {
                "GetSearchCapabilities" => Xml(DlnaXml.SoapResponse("ContentDirectory",
                    "GetSearchCapabilities", ("SearchCaps", ""))),
                "GetSortCapabilities" => Xml(DlnaXml.SoapResponse("ContentDirectory",
                    "GetSortCapabilities", ("SortCaps", ""))),
                "GetSystemUpdateID" => Xml(DlnaXml.SoapResponse("ContentDirectory",
                    "GetSystemUpdateID", ("Id", UpdateId(server).ToString()))),
                "Browse" => Browse(ctx, server, soap.Args, approved),
                _ => Xml(DlnaXml.SoapFault(401, "Invalid Action"), 500)
            };
        });

        // The files. One URL per item; the extension is just convention.
        group.MapMethods("/media/{file}", ["GET", "HEAD"], (HttpContext ctx, string file) =>
        {
            string ip = WebHost.RemoteIp(ctx);
            if (!server.Auth.DlnaAllowed(ip, Agent(ctx)))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Only the name without its extension is used as the item id, so "abc.mp4" and
            // "abc.mkv" both resolve to item "abc".
            string id = Path.GetFileNameWithoutExtension(file);
            if (!server.Library.Snapshot.Items.TryGetValue(id, out var item)
                || item.Play == Playability.NotSupported || !File.Exists(item.FullPath))
                return Results.NotFound();

            // DLNA transfer headers that TVs read before they play; the content flags come from
            // DlnaXml.
            ctx.Response.Headers["transferMode.dlna.org"] = "Streaming";
            ctx.Response.Headers["contentFeatures.dlna.org"] = DlnaXml.ContentFlags;

            // Activity shows the TV's name, or its address when it has none.
            string deviceName = server.Auth.Devices.Devices
                .FirstOrDefault(d => d.Kind == DeviceKind.Dlna && d.Ip == ip)?.Name ?? ip;
            // HEAD probes from the TV are not counted as activity; a GET registers an activity
            // entry that is disposed with the response.
            if (HttpMethods.IsGet(ctx.Request.Method))
                ctx.Response.RegisterForDispose(server.Activity.Begin(deviceName, item.Title, "DLNA", ip));

            return Results.Stream(WebApi.OpenShared(item.FullPath), item.Mime,
                lastModified: item.Modified, enableRangeProcessing: true);
        });

        group.MapGet("/art/{file}", (HttpContext ctx, string file) =>
        {
            if (!server.Auth.DlnaAllowed(WebHost.RemoteIp(ctx), Agent(ctx)))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            string id = Path.GetFileNameWithoutExtension(file);
            var snap = server.Library.Snapshot;

            // The id is looked up as an item first, then as a folder. An id found in neither, or
            // one with no cover, gives 404.
            var art = snap.Items.TryGetValue(id, out var item)
                ? server.Library.Cover(item, snap)
                : snap.Folders.TryGetValue(id, out var folder)
                    ? server.Library.FolderCover(folder, snap)
                    : null;

            return art is { } cover
                ? Results.Bytes(cover.Data, cover.Mime)
                : Results.NotFound();
        });
    }

    // ---------------------------------------------------------------
    // Browse
    // ---------------------------------------------------------------

    private static IResult Browse(HttpContext ctx, MediaServer server,
                                  Dictionary<string, string> args, bool approved)
    {
        // Missing arguments fall back to browsing the children of the root "0". A negative
        // StartingIndex is clamped to 0. A missing, zero or negative RequestedCount becomes
        // MaxPerBrowse, and larger requests are capped there, so 0 gives 500 and 2000 also gives
        // 500.
        string objectId = args.GetValueOrDefault("ObjectID") ?? "0";
        string flag = args.GetValueOrDefault("BrowseFlag") ?? "BrowseDirectChildren";
        int start = int.TryParse(args.GetValueOrDefault("StartingIndex"), out var s) ? Math.Max(0, s) : 0;
        int count = int.TryParse(args.GetValueOrDefault("RequestedCount"), out var c) && c > 0
            ? Math.Min(c, MaxPerBrowse) : MaxPerBrowse;

        var snap = server.Library.Snapshot;
        // Media URLs use the local address and port this request arrived on, so the TV is sent
        // back to the interface it reached. IPv6 addresses are bracketed, as URLs require.
        var local = IpNetwork.Normalize(ctx.Connection.LocalIpAddress ?? IPAddress.Loopback);
        string baseUrl = $"http://{(local.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{local}]" : local.ToString())}" +
            $":{ctx.Connection.LocalPort}";
        var list = new List<string>();
        int total;

        // For an unapproved TV, BrowseMetadata on "0" describes the root with one child, and any
        // other id returns the waiting container. BrowseDirectChildren on "0" lists only the
        // waiting container; on any other id it returns an empty result with total 0. Didl is a
        // local function declared further down, which C# allows to be called here.
        if (!approved)
        {
            if (flag == "BrowseMetadata")
            {
                list.Add(objectId == "0"
                    ? DlnaXml.Container("0", "-1", "HomeStream", 1)
                    : DlnaXml.Container(WaitingId, "0", WaitingText, 0));
                total = 1;
            }
            else
            {
                if (objectId == "0") list.Add(DlnaXml.Container(WaitingId, "0", WaitingText, 0));
                total = list.Count;
            }
            return Didl(list, total);
        }
        var cfg = server.Config;
        // Roots are the enabled libraries that have a root folder in the current snapshot, in
        // config order. This list is not filtered by PlayableCount.
        var roots = cfg.Libraries
            .Where(l => l.Enabled && snap.Roots.ContainsKey(l.Id))
            .Select(l => snap.Folders[snap.Roots[l.Id]])
            .ToList();

        // Folders come first, then items. Empty folders and unavailable items are left out.
        // Child counts use the same filter, so a container's count matches what browsing it lists.
        IEnumerable<(MediaFolder? Folder, MediaItem? Item)> Children(MediaFolder f) =>
            f.Folders.Select(id => snap.Folders[id]).Where(x => x.PlayableCount > 0)
                .Select(x => ((MediaFolder?)x, (MediaItem?)null))
                .Concat(f.Items.Select(id => snap.Items[id]).Where(i => i.Play != Playability.NotSupported)
                    .Select(i => ((MediaFolder?)null, (MediaItem?)i)));

        // NumberReturned is the size of this page, while TotalMatches is the count before paging.
        // With both, the TV can ask for further pages by StartingIndex.
        IResult Didl(List<string> items, int totalMatches)
        {
            string result = string.Concat(DlnaXml.DidlStart, string.Concat(items), DlnaXml.DidlEnd);
            return Xml(DlnaXml.SoapResponse("ContentDirectory", "Browse",
                ("Result", result), ("NumberReturned", items.Count.ToString()),
                ("TotalMatches", totalMatches.ToString()), ("UpdateID", UpdateId(server).ToString())));
        }

        // BrowseMetadata returns only the object itself. A folder whose ParentId is null reports
        // "0" as its parent. Unknown ids, and items marked NotSupported, get fault 701.
        if (flag == "BrowseMetadata")
        {
            if (objectId == "0")
                list.Add(DlnaXml.Container("0", "-1", "HomeStream (" + cfg.ServerName + ")", roots.Count));
            else if (snap.Folders.TryGetValue(objectId, out var f))
                list.Add(DlnaXml.Container(f.Id, f.ParentId ?? "0", f.Name, Children(f).Count()));
            else if (snap.Items.TryGetValue(objectId, out var i) && i.Play != Playability.NotSupported)
                list.Add(DlnaXml.Item(i, i.FolderId, baseUrl, HasArt(i, snap)));
            else return Xml(DlnaXml.SoapFault(701, "No such object"), 500);

            return Didl(list, 1);
        }

        // BrowseDirectChildren
        IEnumerable<string> all;
        // At the root, only library roots with at least one playable file are listed. Under a
        // folder, Children supplies subfolders and then items. Every container listed enumerates
        // its own children once to fill in its child count.
        if (objectId == "0")
            all = roots.Where(r => r.PlayableCount > 0).Select(r => DlnaXml.Container(r.Id, "0", r.Name, Children(r).Count()));
        else if (snap.Folders.TryGetValue(objectId, out var folder))
            all = Children(folder).Select(x => x.Folder is { } sub
                ? DlnaXml.Container(sub.Id, folder.Id, sub.Name, Children(sub).Count())
                : DlnaXml.Item(x.Item!, folder.Id, baseUrl, HasArt(x.Item!, snap)));
        else return Xml(DlnaXml.SoapFault(701, "No such object"), 500);

        // The whole child list is built first so that TotalMatches is exact, and only then paged.
        // Example: 1200 children with StartingIndex 1000 and RequestedCount 0 give count 500 and
        // return the last 200, with TotalMatches 1200.
        var page = all.ToList();
        total = page.Count;
        list = page.Skip(start).Take(count).ToList();
        return Didl(list, total);
    }

    // Largest page sent for one Browse request.
    private const int MaxPerBrowse = 500;

    // Folder art counts only where the item uses the folder's cover.
    private static bool HasArt(MediaItem i, LibrarySnapshot snap) =>
        i.PosterFile is not null || i.EmbeddedCover ||
        (snap.Folders.TryGetValue(i.FolderId, out var f) && f.CoverFile is not null
         && Library.UsesFolderCover(i, f, snap));

    /// <summary>
    /// Masking the Unix seconds of the snapshot's Scanned time to 31 bits keeps the value positive.
    /// It changes whenever Scanned changes.
    /// </summary>
    private static uint UpdateId(MediaServer server) =>
        (uint)(server.Library.Snapshot.Scanned.ToUnixTimeSeconds() & 0x7FFFFFFF);

    /// <summary>
    /// X-AV-Client-Info is preferred over User-Agent. If neither header is present, the result is
    /// null.
    /// </summary>
    private static string? Agent(HttpContext ctx) =>
        ctx.Request.Headers["X-AV-Client-Info"].FirstOrDefault()
        ?? ctx.Request.Headers.UserAgent.FirstOrDefault();

    /// <summary>
    /// At most 65,536 UTF-8 characters are read. ReadBlockAsync fills the buffer unless the body
    /// ends first, and anything past the buffer is left unread.
    /// </summary>
    private static async Task<string> ReadBody(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var buf = new char[64 * 1024];
        int n = await reader.ReadBlockAsync(buf, 0, buf.Length);
        return new string(buf, 0, n);
    }

    /// <summary>
    /// Every SOAP reply and description goes out as text/xml with a quoted UTF-8 charset. Faults
    /// pass status 500.
    /// </summary>
    private static IResult Xml(string xml, int status = 200) =>
        Results.Text(xml, "text/xml; charset=\"utf-8\"", Encoding.UTF8, status);
}
