/*
 * Registers the server's JSON HTTP endpoints on an ASP.NET Core WebApplication: sign-in and
 * sign-out, browsing and searching the scanned library, byte-range streaming, per-user progress,
 * favourites and playlists, cover pictures, subtitles, and .m3u8 link lists for outside player
 * apps. Each handler reads server.Library.Snapshot once and resolves every id against that one
 * snapshot, so a rescan partway through a request cannot mix two library states. User data is read
 * with LoadUserData and changed only inside UpdateUserData callbacks. The stream and links
 * handlers cast ctx.Items["device"] without a check, so a Device must already be stored there
 * before they run.
 */
using System.Text;
using HomeStream.Config;
using HomeStream.Media;
using HomeStream.Security;

namespace HomeStream.Server;

/// <summary>
/// Static holder for the endpoint mappings and the helpers that shape their JSON and cookies.
/// </summary>
public static class WebApi
{
    /// <summary>
    /// Call once at startup; the handlers capture server and one CoverCache shared by both cover
    /// endpoints.
    /// </summary>
    public static void Map(WebApplication app, MediaServer server)
    {
        //
        // Sign-in
        //
        var covers = new CoverCache();

        // Reports whether the session cookie is valid, and why web use is blocked when it is.
        // needsSetup takes the first problem that applies, in order: viewer-only, web player off,
        // no user, two-step not ready. A server that is viewer-only and has no password shows only
        // the viewer-only message.
        app.MapGet("/api/me", (HttpContext ctx) =>
        {
            var cfg = server.Config;
            // The cookie is null when absent; a null device means signedIn is false.
            var device = server.Auth.ValidateSession(ctx.Request.Cookies[WebHost.SessionCookie], WebHost.RemoteIp(ctx));
            string? needsSetup =
                cfg.ViewerOnly ? "This server only accepts the HomeStream Player app. Pair the app with the QR code in HomeStream Settings." :
                !cfg.WebPlayer ? "The web player is turned off in HomeStream Settings." :
                !cfg.HasUser ? "HomeStream is not set up yet: on the server computer, open HomeStream Settings and choose a password." :
                cfg.RequireTwoFactor && !cfg.TwoFactorReady ? "Two-step sign-in is not set up yet: on the server computer, open HomeStream Settings → Security." : null;
            return Results.Json(new
            {
                signedIn = device != null,
                serverName = cfg.ServerName,
                device = device?.Name,
                twoFactor = cfg.TwoFactorReady,
                setupProblem = needsSetup,
                appLinks = MediaServer.AppLinksOn(cfg),
                dlna = MediaServer.DlnaOn(cfg),
                showUnsupported = cfg.ShowUnsupportedFiles
            });
        });

        // Input is cut to 300 and 20 characters before it reaches the auth layer, and a missing
        // password or code becomes "". The device cookie lets a known device be recognised.
        app.MapPost("/api/login", async (HttpContext ctx, LoginBody body) =>
        {
            var r = await server.Auth.LoginAsync(Limit(body.Password, 300), Limit(body.Code, 20),
                ctx.Request.Cookies[WebHost.DeviceCookie], WebHost.RemoteIp(ctx), ctx.Request.Headers.UserAgent.ToString());
            return LoginResponse(ctx, r, server.Config);
        });

        // Finishes a login that returned Pending, using its ticket; LoginResponse sets the cookies
        // once it succeeds.
        app.MapPost("/api/login/poll", (HttpContext ctx, PollBody body) =>
            LoginResponse(ctx,
                server.Auth.Poll(Limit(body.Ticket, 100), ctx.Request.Cookies[WebHost.DeviceCookie]),
                server.Config));

        // Only the session ends here; the long-lived device cookie stays.
        app.MapPost("/api/logout", (HttpContext ctx) =>
        {
            server.Auth.Logout(ctx.Request.Cookies[WebHost.SessionCookie]);
            // Path "/" matches the path the cookie was set with in LoginResponse, so the browser
            // drops that same cookie.
            ctx.Response.Cookies.Delete(WebHost.SessionCookie, new CookieOptions { Secure = true, SameSite = SameSiteMode.Strict, Path = "/" });
            return Results.Ok(new { ok = true });
        });

        //
        // Library
        //

        app.MapGet("/api/libraries", () =>
        {
            var snap = server.Library.Snapshot;
            // A library is listed only if it is enabled in config and its root appears in
            // snap.Roots. One that is disabled or not yet scanned is left out.
            return Results.Json(
                server.Config.Libraries.Where(l => l.Enabled && snap.Roots.ContainsKey(l.Id)).Select(l =>
                {
                    // Roots maps a library id to the id of its root folder.
                    var root = snap.Folders[snap.Roots[l.Id]];
                    return new
                    {
                        id = l.Id,
                        name = l.Name,
                        kind = l.Kind.ToString().ToLowerInvariant(),
                        folderId = root.Id,
                        count = root.PlayableCount,
                        cover = HasFolderCover(root, snap)
                    };
                }));
        });

        // Returns one folder with its breadcrumb trail, visible subfolders, playable items and,
        // optionally, the files that cannot be played.
        app.MapGet("/api/folder/{id}", (string id) =>
        {
            var snap = server.Library.Snapshot;
            if (!snap.Folders.TryGetValue(id, out var folder))
                return Results.NotFound(new { error = "This folder no longer exists." });
            var data = server.Store.LoadUserData();

            // The trail back to the top: library first, then each folder in between.
            var crumbs = new List<object>();
            // Walks up through ParentId, inserting each folder at the front, and stops at a null
            // parent or one missing from the snapshot. For folder C inside B inside root A, crumbs
            // becomes [A, B, C], and it includes the folder itself.
            for (var f = folder; f != null; f = f.ParentId != null && snap.Folders.TryGetValue(f.ParentId, out var p) ? p : null)
                crumbs.Insert(0, new { id = f.Id, name = f.Name });

            // The library may be gone from config while its folders are still in the snapshot, so
            // kind falls back to "mixed".
            var lib = server.Config.Libraries.FirstOrDefault(l => l.Id == folder.LibraryId);
            // Materialised once because the list is filtered twice below, for items and for
            // notPlayable.
            var items = folder.Items.Select(i => snap.Items[i]).ToList();
            // Subfolders with no playable files are hidden unless ShowUnsupportedFiles is set.
            // NotSupported items never appear in items, and show up in notPlayable only as file
            // name and reason.
            return Results.Json(new
            {
                id = folder.Id,
                name = folder.Name,
                libraryKind = lib?.Kind.ToString().ToLowerInvariant() ?? "mixed",
                crumbs,
                cover = HasFolderCover(folder, snap),
                favourite = data.Favourites.Contains(folder.Id),
                folders = folder.Folders.Select(f => snap.Folders[f])
                    .Where(f => f.PlayableCount > 0 || server.Config.ShowUnsupportedFiles)
                    .Select(f => FolderDto(f, snap, data)),
                items = items.Where(i => i.Play != Playability.NotSupported).Select(i => ItemDto(i, snap, data)),
                notPlayable = server.Config.ShowUnsupportedFiles
                    ? items.Where(i => i.Play == Playability.NotSupported).Select(i => new { file = i.FileName, reason = i.Note ?? "Not supported" })
                    : Enumerable.Empty<object>()
            });
        });

        app.MapGet("/api/item/{id}", (string id) =>
        {
            var snap = server.Library.Snapshot;
            if (!snap.Items.TryGetValue(id, out var item))
                return Results.NotFound(new { error = "This file no longer exists." });
            return Results.Json(ItemDto(item, snap, server.Store.LoadUserData()));
        });

        // Plain substring search over folder names and item tags; every term must match.
        app.MapGet("/api/search", (string? q) =>
        {
            var snap = server.Library.Snapshot;
            var data = server.Store.LoadUserData();
            // The query is lowercased, split on spaces and capped at 8 terms. For example, "  Blue
            // Train live " gives ["blue", "train", "live"].
            var terms = (q ?? "").Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(8).ToArray();
            // An empty or blank query returns empty lists without scanning the snapshot.
            if (terms.Length == 0) return Results.Json(new { folders = Array.Empty<object>(), items = Array.Empty<object>() });
            // Joins the non-null fields with spaces, so terms can match in different fields.
            // "miles kind" matches artist Miles and album Kind of Blue.
            bool Match(params string?[] fields)
            {
                var text = string.Join(' ', fields.Where(f => f != null)).ToLowerInvariant();
                return terms.All(t => text.Contains(t));
            }
            // Root folders and folders with no playable files are skipped. Results are sorted by
            // natural name order and capped at 60.
            var folders = snap.Folders.Values.Where(f => f.ParentId != null && f.PlayableCount > 0 && Match(f.Name))
                .OrderBy(f => f.Name, NaturalComparer.Instance).Take(60).Select(f => FolderDto(f, snap, data));
            // Items are capped at 200 and sorted naturally by title.
            var items = snap.Items.Values.Where(i => i.Play != Playability.NotSupported && Match(i.Title, i.Artist, i.Album, i.FileName))
                .OrderBy(i => i.Title, NaturalComparer.Instance).Take(200).Select(i => ItemDto(i, snap, data));
            return Results.Json(new { folders, items });
        });

        // Builds the start page's rows from user data and the snapshot. Ids no longer in the
        // snapshot are skipped in each row.
        app.MapGet("/api/home", () =>
        {
            var snap = server.Library.Snapshot;
            var data = server.Store.LoadUserData();

            // Keep watching, newest first: started, not finished, not at the very beginning.
            var watching = data.Progress
                .Where(p => !p.Value.Finished && p.Value.Position > 15 && snap.Items.ContainsKey(p.Key))
                .OrderByDescending(p => p.Value.Updated).Take(20)
                .Select(p => ItemDto(snap.Items[p.Key], snap, data));

            // The progress handler inserts Recent newest first, so Take(24) gives the 24 latest
            // plays still in the library.
            var recent = data.Recent.Where(r => snap.Items.ContainsKey(r.Id)).Take(24)
                .Select(r => ItemDto(snap.Items[r.Id], snap, data));

            // Favourites holds both item and folder ids; each row keeps only the ids found in its
            // own dictionary, in list order, newest first.
            var favourites = data.Favourites.Where(snap.Items.ContainsKey).Select(id => ItemDto(snap.Items[id], snap, data));

            var favouriteFolders = data.Favourites.Where(snap.Folders.ContainsKey).Select(id => FolderDto(snap.Folders[id], snap, data));

            // Only videos count here, ordered by the file's Modified time, latest 18.
            var added = snap.Items.Values
                .Where(i => i.Play != Playability.NotSupported && i.Kind == MediaKind.Video)
                .OrderByDescending(i => i.Modified).Take(18)
                .Select(i => ItemDto(i, snap, data));

            // An album is a non-root folder with direct items whose main kind is audio. Albums are
            // ordered by the newest Modified time among their items, and DefaultIfEmpty keeps Max
            // from throwing on an empty sequence.
            var addedAlbums = snap.Folders.Values
                .Where(f => f.Items.Count > 0 && f.MainKind == MediaKind.Audio && f.ParentId != null)
                .OrderByDescending(f => f.Items.Select(i => snap.Items[i].Modified).DefaultIfEmpty().Max())
                .Take(18).Select(f => FolderDto(f, snap, data));

            return Results.Json(new
            {
                continueWatching = watching,
                recent,
                favouriteItems = favourites,
                favouriteFolders,
                recentlyAdded = added,
                newAlbums = addedAlbums
            });
        });

        //
        // Streaming, with range requests.
        //

        app.MapMethods("/api/stream/{id}", new[] { "GET", "HEAD" }, (HttpContext ctx, string id) =>
        {
            // Serves the file bytes for GET and the headers alone for HEAD.
            if (!server.Library.Snapshot.Items.TryGetValue(id, out var item))
                return Results.NotFound();
            // The cast throws if no Device was stored for this request.
            var device = (Device)ctx.Items["device"]!;
            // A Viewer device is the player app; every other kind is treated as a browser.
            var isApp = device.Kind == DeviceKind.Viewer;
            // Files marked AppsOnly are refused to browsers with 415, but still served to the app.
            if (item.Play == Playability.NotSupported || (!isApp && item.Play == Playability.AppsOnly))
                return Results.Json(new { error = "This file cannot be played in a browser." }, statusCode: 415);
            // The file may have been moved or deleted since the scan.
            if (!File.Exists(item.FullPath)) return Results.NotFound();

            // Anyone watching from a browser sees it; one from the app counts too, just with the app as the client.
            var activity = server.Activity.Begin(
                device.Name, item.Title, isApp ? "HomeStream Player" : "web player", WebHost.RemoteIp(ctx));
            // Whatever Begin returns is disposed when the request finishes, so the activity entry
            // lasts as long as the stream.
            ctx.Response.RegisterForDispose(activity);

            // private keeps shared caches from storing the media; no-transform asks proxies not to
            // alter the bytes.
            ctx.Response.Headers["Cache-Control"] = "private, no-transform";
            // The app gets the item's own MIME type, and browsers get MediaTypes.BrowserMime for
            // the extension and kind. enableRangeProcessing answers Range headers with partial
            // content, which is what lets a player seek.
            return Results.Stream(OpenShared(item.FullPath), isApp ? item.Mime : MediaTypes.BrowserMime(item.Extension, item.Kind),
                lastModified: item.Modified, enableRangeProcessing: true);
        });

        //
        // Where you are, for every device
        //

        app.MapPost("/api/progress", (ProgressBody b) =>
        {
            // Records a play position and/or moves the item to the front of Recent; both parts of
            // the body are optional.
            if (b.Id == null || !server.Library.Snapshot.Items.TryGetValue(b.Id, out var item))
                return Results.NotFound();
            server.Store.UpdateUserData(d =>
            {
                // Missing, NaN or infinite positions are ignored.
                if (b.Position is double pos && double.IsFinite(pos))
                {
                    // A finite duration sent by the client wins over the scanned one, and 0 is
                    // used when neither exists. With no client duration, a 300-second song stores
                    // nothing, while a 3600-second audiobook does.
                    var dur = b.Duration is double d2 && double.IsFinite(d2) ? d2 : item.Duration ?? 0;
                    // Only movies and files of ten minutes or more get a resume position.
                    if (dur >= 600 || item.Kind == MediaKind.Video)
                        d.Progress[item.Id] = new PlayState { Position = Math.Max(0, pos), Duration = Math.Max(0, dur) };
                    // When the map passes 5000 entries, the 500 with the oldest Updated are
                    // dropped, so 5001 becomes 4501. This check runs on every update that carries
                    // a position, even one that stored nothing.
                    if (d.Progress.Count > 5000)
                        foreach (var k in d.Progress.OrderBy(p => p.Value.Updated).Take(500).Select(p => p.Key).ToList())
                            d.Progress.Remove(k);
                }
                // Removing before inserting keeps each id in Recent at most once. The list is
                // trimmed to its 100 newest.
                if (b.Started == true)
                {
                    d.Recent.RemoveAll(r => r.Id == item.Id);
                    d.Recent.Insert(0, new RecentItem { Id = item.Id });
                    if (d.Recent.Count > 100) d.Recent.RemoveRange(100, d.Recent.Count - 100);
                }
            });
            return Results.Ok(new { ok = true });
        });

        // The id "*recent" empties the whole Recent list; any other id removes only that item's
        // progress, and a null or unknown id changes nothing.
        app.MapPost("/api/progress/clear", (IdBody b) =>
        {
            server.Store.UpdateUserData(d =>
            {
                if (b.Id == "*recent") d.Recent.Clear();
                else if (b.Id != null) d.Progress.Remove(b.Id);
            });
            return Results.Ok(new { ok = true });
        });

        //
        // Favourites
        //

        app.MapPost("/api/favourite", (FavouriteBody b) =>
        {
            // The id must exist in the current snapshot, as either an item or a folder.
            var snap = server.Library.Snapshot;
            if (b.Id == null || (!snap.Items.ContainsKey(b.Id) && !snap.Folders.ContainsKey(b.Id)))
                return Results.NotFound();
            server.Store.UpdateUserData(d =>
            {
                // Removing first means setting On twice adds no duplicate, and turning it on again
                // moves the id to the top. On false only removes it.
                d.Favourites.Remove(b.Id);
                if (b.On) d.Favourites.Insert(0, b.Id);
            });
            return Results.Ok(new { ok = true });
        });

        //
        // Playlists
        //

        app.MapGet("/api/playlists", () =>
        {
            // count leaves out entries missing from the library, and coverItem is the first
            // existing entry with a picture, or null.
            var snap = server.Library.Snapshot;
            return Results.Json(server.Store.LoadUserData().Playlists.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                count = p.Items.Count(snap.Items.ContainsKey),
                updated = p.Updated,
                // For the picture on the card
                coverItem = p.Items.FirstOrDefault(i => snap.Items.TryGetValue(i, out var it) && HasItemCover(it, snap))
            }));
        });

        app.MapGet("/api/playlists/{id}", (string id) =>
        {
            var snap = server.Library.Snapshot;
            var data = server.Store.LoadUserData();
            var pl = data.Playlists.FirstOrDefault(p => p.Id == id);
            if (pl == null) return Results.NotFound(new { error = "This playlist no longer exists." });
            // Keep the playlist's own order, including its gaps.
            var items = pl.Items.Select((itemId, index) => (itemId, index)).Where(x => snap.Items.ContainsKey(x.itemId))
                .Select(x => new { index = x.index, item = ItemDto(snap.Items[x.itemId], snap, data) });
            // index is the entry's position in the stored list, so missing entries leave gaps. For
            // [a, gone, c], items carries indices 0 and 2, and missing is 1.
            return Results.Json(new
            {
                id = pl.Id,
                name = pl.Name,
                items,
                missing = pl.Items.Count(i => !snap.Items.ContainsKey(i))
            });
        });

        // CleanName runs before the store is touched, so an empty name throws before anything is
        // saved.
        app.MapPost("/api/playlists", (PlaylistBody b) =>
        {
            var name = CleanName(b.Name);
            var snap = server.Library.Snapshot;
            // The id is made outside the callback so it can be returned to the client.
            var id = Hashing.NewToken(9);
            server.Store.UpdateUserData(d =>
            {
                // The 500 limit is checked inside the update, against the very data being changed.
                // New playlists go to the front.
                if (d.Playlists.Count >= 500) throw new InvalidOperationException("You have the maximum of 500 playlists.");
                d.Playlists.Insert(0, new Playlist
                {
                    Id = id,
                    Name = name,
                    // Just the ones that still exist, and not a list so long it cannot be saved.
                    Items = (b.Items ?? new()).Where(snap.Items.ContainsKey).Take(5000).ToList()
                });
            });
            return Results.Ok(new { id });
        });

        // One body can rename, replace, append or delete; delete returns before any other field is
        // applied.
        app.MapPost("/api/playlists/{id}", (string id, PlaylistBody b) =>
        {
            var snap = server.Library.Snapshot;
            // The callback cannot return a value, so it reports through this captured flag.
            var found = false;
            server.Store.UpdateUserData(d =>
            {
                var pl = d.Playlists.FirstOrDefault(p => p.Id == id);
                if (pl == null) return;
                found = true;
                if (b.Delete == true) { d.Playlists.Remove(pl); return; }
                if (b.Name != null) pl.Name = CleanName(b.Name);
                // Items replaces the whole list, and Add then appends only up to a total of 5000.
                // With 4990 entries, adding 20 keeps the first 10.
                if (b.Items != null) pl.Items = b.Items.Where(snap.Items.ContainsKey).Take(5000).ToList();
                if (b.Add != null) pl.Items.AddRange(b.Add.Where(snap.Items.ContainsKey).Take(5000 - pl.Items.Count));
                // Updated changes on any edit, a rename included.
                pl.Updated = DateTimeOffset.UtcNow;
            });
            return found ? Results.Ok(new { ok = true }) : Results.NotFound(new { error = "This playlist no longer exists." });
        });

        //
        // Pictures, cached.
        //

        app.MapGet("/api/cover/{id}", (HttpContext ctx, string id) =>
        {
            var snap = server.Library.Snapshot;
            if (!snap.Items.TryGetValue(id, out var item)) return Results.NotFound();
            // The key includes the file's Modified ticks, so a changed file gets a new key instead
            // of its old picture. The "i" and "f" prefixes keep item and folder keys apart.
            var img = covers.Get("i" + id + item.Modified.Ticks, () => server.Library.Cover(item, snap));
            return Image(ctx, img);
        });

        app.MapGet("/api/foldercover/{id}", (HttpContext ctx, string id) =>
        {
            var snap = server.Library.Snapshot;
            if (!snap.Folders.TryGetValue(id, out var folder)) return Results.NotFound();
            // Folder keys include the snapshot's scan time, so each rescan starts new keys for
            // folder covers.
            var img = covers.Get("f" + id + snap.Scanned.Ticks, () => server.Library.FolderCover(folder, snap));
            return Image(ctx, img);
        });

        app.MapGet("/api/subtitle/{id}/{index:int}", (string id, int index) =>
        {
            // The route only accepts an integer, and the index is also checked against the item's
            // subtitle list.
            if (!server.Library.Snapshot.Items.TryGetValue(id, out var item) || index < 0 || index >= item.Subtitles.Count)
                return Results.NotFound();
            var vtt = Library.SubtitleAsVtt(item.Subtitles[index]);
            // A null result from conversion is answered as 404.
            return vtt == null ? Results.NotFound() : Results.Text(vtt, "text/vtt; charset=utf-8", Encoding.UTF8);
        });

        //
        // Open in another app
        //

        app.MapGet("/api/links", (HttpContext ctx, string? item, string? folder, string? playlist) =>
        {
            // Builds an .m3u8 of expiring per-device links for an item, folder or playlist.
            var cfg = server.Config;
            if (!MediaServer.AppLinksOn(cfg))
                return Results.Json(new { error = "Links for media player apps are turned off in HomeStream Settings." }, statusCode: 403);
            var device = (Device)ctx.Items["device"]!;
            var snap = server.Library.Snapshot;
            var data = server.Store.LoadUserData();
            List<MediaItem> items;
            string name;
            // Only the first parameter that names something existing is used, tried in order item,
            // folder, playlist. An unknown item id falls through to folder.
            if (item != null && snap.Items.TryGetValue(item, out var one))
            {
                items = new() { one };
                name = one.Title;
            }
            else if (folder != null && snap.Folders.TryGetValue(folder, out var f))
            {
                // A folder is an album or a show: the whole of it, in the order it lays out.
                items = f.Items.Select(i => snap.Items[i]).ToList();
                name = f.Name;
            }
            else if (playlist != null && data.Playlists.FirstOrDefault(p => p.Id == playlist) is { } pl)
            {
                items = pl.Items.Where(snap.Items.ContainsKey).Select(i => snap.Items[i]).ToList();
                name = pl.Name;
            }
            else return Results.NotFound(new { error = "Nothing to link to." });

            // Unplayable files are dropped after the source is chosen; if nothing is left the
            // answer is 404.
            items = items.Where(i => i.Play != Playability.NotSupported).ToList();
            if (items.Count == 0) return Results.NotFound(new { error = "There is nothing playable here." });

            // Links stop working after the configured number of hours.
            var expires = DateTimeOffset.UtcNow.AddHours(Math.Clamp(cfg.AppLinkHours, 1, 720));

            // An .m3u8 opens in whichever playlist app this device has, or offers to.
            var baseUrl = cfg.AppLinksOverHttp ? $"http://{ctx.Request.Host.Host}:{cfg.HttpPort}" : $"https://{ctx.Request.Host}";
            // Each call makes a fresh link through server.Links, tied to this device and to an
            // expiry clamped to 1–720 hours, so a setting of 0 gives 1 hour. A single item is
            // linked twice, once in the list and once as url. Over HTTP, the host name is paired
            // with HttpPort; otherwise the request's own host and port are used.
            string Url(MediaItem i) => $"{baseUrl}/m/{server.Links.Create(i.Id, device.Id, expires)}/{Uri.EscapeDataString(i.FileName)}";
            var sb = new StringBuilder("#EXTM3U\n");
            sb.Append($"#PLAYLIST:{Clean(name)}\n");
            // Duration is truncated to whole seconds, with -1 when unknown, so 245.7 becomes 245.
            // The name is "Artist - Title" when an artist is known.
            foreach (var i in items)
                sb.Append($"#EXTINF:{(int)(i.Duration ?? -1)},{Clean(i.Artist != null ? i.Artist + " - " + i.Title : i.Title)}\n{Url(i)}\n");

            // A single item can open directly.
            return Results.Json(new
            {
                url = items.Count == 1 ? Url(items[0]) : null,
                m3u = sb.ToString(),
                fileName = SafeFileName(name) + ".m3u8",
                expires,
                https = !cfg.AppLinksOverHttp
            });
        });
    }

    //
    // Helpers
    //

    public sealed record LoginBody(string? Password, string? Code);
    public sealed record PollBody(string? Ticket);
    /// <summary>
    /// Each field is nullable so a client can send a position without Started, or the reverse.
    /// </summary>
    public sealed record ProgressBody(string? Id, double? Position, double? Duration, bool? Started);
    public sealed record IdBody(string? Id);
    public sealed record FavouriteBody(string? Id, bool On);
    /// <summary>
    /// Shared by create and update; Delete and Add matter only for update.
    /// </summary>
    public sealed record PlaylistBody(string? Name, List<string>? Items, List<string>? Add, bool? Delete);

    /// <summary>
    /// Sets any cookies the login produced and turns the outcome into an HTTP status and JSON body.
    /// The device cookie lasts 400 days, and the session cookie lasts SessionDays. HttpOnly keeps
    /// page scripts from reading either one.
    /// </summary>
    static IResult LoginResponse(HttpContext ctx, LoginResult r, ServerConfig c)
    {
        if (r.DeviceToken != null)
            ctx.Response.Cookies.Append(WebHost.DeviceCookie, r.DeviceToken, new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                MaxAge = TimeSpan.FromDays(400),
                IsEssential = true
            });
        if (r.SessionToken != null)
            ctx.Response.Cookies.Append(WebHost.SessionCookie, r.SessionToken, new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                MaxAge = TimeSpan.FromDays(c.SessionDays),
                IsEssential = true
            });
        // Pending is 200 so the client keeps polling with the ticket. NotSetUp is 503, and any other
        // outcome is 403.
        var status = r.Outcome switch
        {
            LoginOutcome.Ok or LoginOutcome.Pending => 200,
            LoginOutcome.LockedOut => 429,
            LoginOutcome.NotSetUp => 503,
            _ => 403
        };
        // Given in whole seconds, and only when the auth layer asks the client to wait.
        if (r.RetryAfterSeconds > 0) ctx.Response.Headers["Retry-After"] = r.RetryAfterSeconds.ToString();
        return Results.Json(new
        {
            status = r.Outcome.ToString().ToLowerInvariant(),
            message = r.Message,
            ticket = r.Ticket,
            approvalCode = r.ApprovalCode,
            deviceName = r.DeviceName
        }, statusCode: status);
    }

    /// <summary>
    /// A dictionary keeps the JSON keys exactly as written. play maps each Playability to a short
    /// word, and any other value becomes "none".
    /// </summary>
    public static object ItemDto(MediaItem i, LibrarySnapshot snap, UserData data)
    {
        // p stays null without progress, giving a null position and finished false.
        data.Progress.TryGetValue(i.Id, out var p);
        return new Dictionary<string, object?>
        {
            ["id"] = i.Id,
            ["title"] = i.Title,
            ["file"] = i.FileName,
            ["kind"] = i.Kind.ToString().ToLowerInvariant(),
            ["play"] = i.Play switch { Playability.Browser => "browser", Playability.SomeBrowsers => "some", Playability.AppsOnly => "apps", _ => "none" },
            ["note"] = i.Note,
            ["artist"] = i.Artist,
            ["album"] = i.Album,
            ["track"] = i.Track,
            ["year"] = i.Year,
            ["duration"] = i.Duration,
            ["size"] = i.Size,
            ["width"] = i.Width,
            ["height"] = i.Height,
            ["codecs"] = i.Codecs,
            ["folderId"] = i.FolderId,
            ["cover"] = HasItemCover(i, snap),
            ["position"] = p?.Position,
            ["finished"] = p?.Finished ?? false,
            ["favourite"] = data.Favourites.Contains(i.Id),
            ["subtitles"] = i.Subtitles.Select((s, n) => new { index = n, label = s.Label, language = s.Language }),
            ["mime"] = i.Mime,
        };
    }

    /// <summary>
    /// parent is null for roots and for folders whose parent is missing from the snapshot.
    /// </summary>
    static object FolderDto(MediaFolder f, LibrarySnapshot snap, UserData data) => new Dictionary<string, object?>
    {
        ["id"] = f.Id,
        ["name"] = f.Name,
        ["count"] = f.PlayableCount,
        ["kind"] = f.MainKind.ToString().ToLowerInvariant(),
        ["cover"] = HasFolderCover(f, snap),
        ["favourite"] = data.Favourites.Contains(f.Id),
        ["parent"] = f.ParentId != null && snap.Folders.TryGetValue(f.ParentId, out var p) ? p.Name : null
    };

    /// <summary>
    /// Answers from scan data alone, without loading an image: a poster file, an embedded cover, or
    /// the folder's cover when Library.UsesFolderCover allows it.
    /// </summary>
    static bool HasItemCover(MediaItem i, LibrarySnapshot snap) =>
        i.PosterFile != null || i.EmbeddedCover ||
        (snap.Folders.TryGetValue(i.FolderId, out var folder) && folder.CoverFile != null && Library.UsesFolderCover(i, folder, snap));

    /// <summary>
    /// A quick guess: the folder's own cover file, an embedded cover in one of its first three
    /// items, or the same test on its first subfolder, at most two levels down. For root, then
    /// artist, then album with a cover file, the album is reached at depth 2; a cover one level
    /// deeper is not seen.
    /// </summary>
    static bool HasFolderCover(MediaFolder f, LibrarySnapshot snap, int depth = 0) =>
        f.CoverFile != null
        || f.Items.Take(3).Any(i => snap.Items[i].EmbeddedCover)
        || (depth < 2 && f.Folders.Take(1).Any(s => HasFolderCover(snap.Folders[s], snap, depth + 1)));

    /// <summary>
    /// A null picture gives 404; a found one may be cached privately for a day.
    /// </summary>
    static IResult Image(HttpContext ctx, (byte[] Data, string Mime)? img)
    {
        if (img is not { } v) return Results.NotFound();
        ctx.Response.Headers["Cache-Control"] = "private, max-age=86400";
        return Results.Bytes(v.Data, v.Mime);
    }

    /// Reading a file while another program is writing to it
    /// must not fail on file sharing.
    public static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Null becomes "", and longer text is cut to max characters.
    /// </summary>
    static string Limit(string? s, int max) => s is null ? "" : s.Length > max ? s[..max] : s;

    /// Playlist names: trimmed, required, at most 100 characters.
    static string CleanName(string? name)
    {
        var n = (name ?? "").Trim();
        // The exception ends the request before any playlist is created or renamed.
        if (n.Length == 0) throw new InvalidOperationException("Enter a name.");
        return n.Length > 100 ? n[..100] : n;
    }

    /// VLC's #PLAYLIST line and #EXTINF names are single lines.
    static string Clean(string s) => s.Replace('\n', ' ').Replace('\r', ' ');

    /// The playlist's file name: anything a phone or VLC's "save" dialog would choke on, out.
    static string SafeFileName(string s)
    {
        // OS-invalid characters plus quotes, slashes and colon, which some platforms allow but
        // some apps reject.
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '"', '\'', '/', '\\', ':' }).ToHashSet();
        // Control characters are also replaced by '_', and the result is trimmed. "Live:
        // 1999/2000" becomes "Live_ 1999_2000".
        var cleaned = new string(s.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        // Falls back to "playlist" when nothing is left, and is capped at 80 characters.
        return cleaned.Length == 0 ? "playlist" : cleaned.Length > 80 ? cleaned[..80] : cleaned;
    }

}
