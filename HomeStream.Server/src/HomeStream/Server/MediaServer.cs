/*
 * Runs the media server: the constructor loads settings, keys and identities from the ConfigStore,
 * and RunAsync loads the HTTPS certificate, starts the web and DLNA hosts, scans the library, then
 * polls every two seconds until stopped. Each poll reloads settings when the config file's
 * timestamp moves, rescans when a folder watcher or settings change has set _rescanRequested or
 * the interval has passed, and periodically checks the certificate and writes a status file.
 * Watcher events and the debounce timer run on other threads and communicate with the loop only
 * through the volatile _rescanRequested flag. ActivityTracker counts playbacks per device, title
 * and route for the status file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using HomeStream.Config;
using HomeStream.Dlna;
using HomeStream.Media;
using HomeStream.Net;
using HomeStream.Security;
using Microsoft.AspNetCore.Builder;

namespace HomeStream.Server;

/// <summary>Owns the running server: library, web/DLNA hosts and the background loop.</summary>
public sealed class MediaServer
{
    public ConfigStore Store { get; }
    public ILog Log { get; }
    public string Mode { get; }
    /// <summary>
    /// Replaced as a whole object on reload; methods copy it to a local first so one pass works
    /// with a single version of the settings.
    /// </summary>
    public volatile ServerConfig Config;
    public Library Library { get; }
    public AuthService Auth { get; }
    public LinkSigner Links { get; }
    public ViewerAuth Viewer { get; }
    public string DlnaUuid { get; }
    public NetworkGuard Guard { get; } = new();
    public ActivityTracker Activity { get; } = new();
    public X509Certificate2? Certificate { get; private set; }
    public int ConfigVersion { get; private set; }   // bumped on every settings change
    private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    private readonly ConcurrentQueue<string> _refusals = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Set from watcher and timer threads and cleared at the start of RescanAsync, so an event
    /// arriving during a scan requests another scan.
    /// </summary>
    private volatile bool _rescanRequested;
    /// <summary>
    /// MinValue means no scan has finished yet; the status file then reports LastScan as null.
    /// </summary>
    private DateTimeOffset _lastScan = DateTimeOffset.MinValue;
    private WebApplication? _web;
    private Ssdp? _ssdp;
    private string? _problem;
    private DateTime _configStamp;
    private string _hostKey = "";
    private string _libraryKey = "";
    private CancellationTokenSource? _debounce;

    public MediaServer(ConfigStore store, ILog log, string mode)
    {
        Store = store;
        Log = log;
        Mode = mode;
        Config = store.LoadConfig();
        _configStamp = store.LastWrite(store.ConfigFile);
        Library = new Library(store, log);
        // Auth gets a delegate rather than the current value, so it sees each later reload of
        // Config.
        Auth = new AuthService(store, log) { Config = () => Config };
        Links = new LinkSigner(store.LoadOrCreateKey(store.LinkKeyFile));
        Viewer = new ViewerAuth(Auth, ServerIdentity.LoadOrCreate(store), log);
        DlnaUuid = LoadOrCreateUuid();
        Guard.Update(Config);
    }

    public async Task RunAsync(CancellationToken stop)
    {
        Log.Info($"HomeStream {typeof(MediaServer).Assembly.GetName().Version?.ToString(3)} starting ({Mode}). Settings: {Store.Directory}");
        try
        {
            Certificate = TlsCertificate.LoadOrCreate(Store, Log);
        }
        catch (Exception ex)
        {
            Log.Error("Could not create the HTTPS certificate", ex);
            // Rethrown, so the server does not run at all without a certificate.
            throw;
        }
        await StartHostsAsync(stop);
        await RescanAsync(stop);

        var tick = 0;
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(2000, stop); }
            catch (OperationCanceledException) { break; }
            tick++;
            try
            {
                await ReloadConfigIfChanged(stop);
                // The interval is at least five minutes: RescanMinutes of 0 or 2 gives 5, 30 gives
                // 30.
                var due = DateTimeOffset.UtcNow - _lastScan > TimeSpan.FromMinutes(Math.Max(5, Config.RescanMinutes));
                if (_rescanRequested || due) await RescanAsync(stop);
                // Ticks count two-second delays, so 900 ticks is about 30 minutes and 2 ticks
                // about 4 seconds, plus the time the work itself takes.
                if (tick % 900 == 0 && !CertificateStillValid()) await RestartHostsAsync(stop, newCertificate: true);
                if (tick % 2 == 0) WriteStatus();       // every 4 s
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { Log.Error("Background task failed", ex); }
        }

        Log.Info("Stopping.");
        await StopHostsAsync();
        DisposeWatchers();
        try { File.Delete(Store.StatusFile); } catch (IOException) { }
    }

    // ---- config & hosts ------------------------------------------------------

    private async Task ReloadConfigIfChanged(CancellationToken ct)
    {
        // The file timestamp is the only change signal; the stamp is recorded before loading so
        // the same write is not applied twice.
        var stamp = Store.LastWrite(Store.ConfigFile);
        if (stamp == _configStamp) return;
        _configStamp = stamp;
        var old = Config;
        var fresh = Store.LoadConfig();
        Config = fresh;
        ConfigVersion++;
        Guard.Update(fresh);
        Log.Info("Settings changed; applied.");

        // Only settings in HostKey need the web host rebuilt; other settings take effect through
        // the new Config alone.
        if (HostKey(fresh) != _hostKey) await RestartHostsAsync(ct, newCertificate: false);
        if (LibraryKey(fresh) != _libraryKey) _rescanRequested = true;
        // A new password hash clears every stored device session.
        if (old.User.PasswordHash != fresh.User.PasswordHash)
        {
            Store.UpdateDevices(d => d.Sessions.Clear());
            Log.Info("Password changed: all devices were signed out.");
        }
    }

    /// <summary>
    /// Joins the host-relevant settings into one string, for example "8443|8080|True|..." so any
    /// single change gives a different key.
    /// </summary>
    private static string HostKey(ServerConfig c) =>
        $"{c.Port}|{c.HttpPort}|{c.Dlna}|{c.AppLinksOverHttp}|{c.AppLinks}|{c.WebPlayer}|{c.ServerName}|{c.ViewerOnly}";

    /// <summary>
    /// Library order is part of the key, so reordering libraries also triggers a rescan.
    /// </summary>
    private static string LibraryKey(ServerConfig c) =>
        string.Join('|', c.Libraries.Select(l => $"{l.Id}:{l.Path}:{l.Enabled}:{l.Name}:{l.Kind}"));

    private bool CertificateStillValid()
    {
        // While the stored certificate is still valid the thumbprint matches; a different one is
        // stored here and false makes the caller restart the hosts.
        var cert = TlsCertificate.LoadOrCreate(Store, Log); // returns a fresh one if the old expired
        if (cert.Thumbprint == Certificate!.Thumbprint) return true;
        Certificate = cert;
        return false;
    }

    private async Task StartHostsAsync(CancellationToken ct)
    {
        var config = Config;
        _hostKey = HostKey(config);
        _problem = null;
        try
        {
            _web = WebHost.Build(this, config);
            await _web.StartAsync(ct);
            Log.Info("Web player: " + string.Join("  ", Urls(config)));
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            // With Port 8443, HTTP needed and HttpPort 8080 this reads "Cannot listen on port 8443
            // / 8080: ..."; without HTTP the second port is left out.
            _problem = $"Cannot listen on port {config.Port}{(NeedsHttp(config) ? $" / {config.HttpPort}" : "")}: {ex.Message}. " +
                       "Another program may use the port; choose another one in Settings.";
            Log.Error(_problem);
            // The host that was built but did not start is released; a null _web makes the status
            // list no URLs and keeps DLNA off.
            if (_web is not null) await _web.DisposeAsync();
            _web = null;
        }

        // Discovery starts only when the web host is running.
        if (DlnaOn(config) && _web is not null)
        {
            try
            {
                _ssdp = new Ssdp(DlnaUuid, config.HttpPort, Guard, Log);
                _ssdp.Start();
                Log.Info($"DLNA is on (port {config.HttpPort}, discovery UDP 1900).");
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                _problem = "DLNA discovery could not start (UDP port 1900 may be used by another media server): " + ex.Message;
                Log.Error(_problem);
                _ssdp = null;
            }
        }
    }

    private async Task StopHostsAsync()
    {
        // SSDP is stopped before the web host, and each field is nulled so a later StartHostsAsync
        // begins from nothing.
        if (_ssdp is not null) { await _ssdp.DisposeAsync(); _ssdp = null; }
        if (_web is not null)
        {
            // Stopping is capped at five seconds and its failures are ignored, so disposal still
            // happens.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await _web.StopAsync(timeout.Token); } catch { /* keep going */ }
            await _web.DisposeAsync();
            _web = null;
        }
    }

    private async Task RestartHostsAsync(CancellationToken ct, bool newCertificate)
    {
        Log.Info(newCertificate ? "New HTTPS certificate; restarting the web server." : "Restarting the web server for the new settings.");
        await StopHostsAsync();
        await StartHostsAsync(ct);
    }

    /// <summary>DLNA and app links stay off while viewer-only mode is on.</summary>
    public static bool DlnaOn(ServerConfig c) => c.Dlna && !c.ViewerOnly;
    /// <summary>
    /// With ViewerOnly on, both DlnaOn and AppLinksOn are false, so NeedsHttp is false whatever the
    /// other flags say.
    /// </summary>
    public static bool AppLinksOn(ServerConfig c) => c.AppLinks && !c.ViewerOnly;

    public static bool NeedsHttp(ServerConfig c) => DlnaOn(c) || (AppLinksOn(c) && c.AppLinksOverHttp);

    /// <summary>The URLs the server advertises: <c>https://&lt;lan-ip&gt;:port/</c> per LAN address.</summary>
    public static List<string> Urls(ServerConfig c) =>
        LocalNetworks.Addresses()
            .Take(4)
            .Select(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? $"https://[{ip}]:{c.Port}/"
                : $"https://{ip}:{c.Port}/")
            .ToList();

    public void NoteRefusal(IPAddress ip, string why)
    {
        // Entries use local time; after each enqueue the oldest are dropped down to 20.
        _refusals.Enqueue($"{DateTimeOffset.Now:HH:mm:ss} {ip}: {why}");
        while (_refusals.Count > 20) _refusals.TryDequeue(out _);
    }

    // ---- library -------------------------------------------------------------

    private async Task RescanAsync(CancellationToken ct)
    {
        // Cleared before the scan, so requests made while it runs are kept for the next poll.
        _rescanRequested = false;
        var config = Config;
        // The key records the settings this scan used, for comparison on the next reload.
        _libraryKey = LibraryKey(config);
        var started = DateTime.UtcNow;
        var snapshot = await Library.ScanAsync(config.Libraries, ct);
        _lastScan = DateTimeOffset.UtcNow;
        var summary = Library.Summarize(snapshot);
        Log.Info($"Library scanned in {(DateTime.UtcNow - started).TotalSeconds:0.0} s: " +
                 $"{summary.Videos} video(s), {summary.Tracks} audio file(s), {summary.NotSupported} not playable.");
        // At most ten problems are logged per scan; the status file shows at most five.
        foreach (var problem in snapshot.Problems.Values.Take(10)) Log.Warn(problem);
        WatchFolders(config);
        WriteStatus();
    }

    private void WatchFolders(ServerConfig config)
    {
        // Watchers are rebuilt after every scan so they follow the current library list.
        DisposeWatchers();
        // Disabled or missing folders get no watcher and are picked up only by the periodic
        // rescan.
        foreach (var folder in config.Libraries.Where(l => l.Enabled && Directory.Exists(l.Path)))
        {
            try
            {
                var watcher = new FileSystemWatcher(folder.Path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size,
                };
                watcher.Created += Changed; watcher.Deleted += Changed; watcher.Renamed += Changed; watcher.Changed += Changed;
                // A watcher error requests a rescan at once, bypassing the 15-second debounce.
                watcher.Error += (_, _) => _rescanRequested = true;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or PlatformNotSupportedException or UnauthorizedAccessException)
            {
                Log.Warn($"Cannot watch {folder.Path} for changes ({ex.Message}); it is rescanned every {config.RescanMinutes} minutes.");
            }
        }
    }

    /// <summary>Coalesce bursts of file events (a copy of thousands of files) into one scan.</summary>
    private void Changed(object sender, FileSystemEventArgs e)
    {
        // Each event cancels the previous timer, so only 15 seconds without events sets the flag:
        // events at 0, 10 and 20 s set it at 35 s, and the loop acts within one poll.
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        _ = Task.Delay(TimeSpan.FromSeconds(15), cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) _rescanRequested = true;
        }, TaskScheduler.Default);
    }

    private void DisposeWatchers()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }

    // ---- status ----------------------------------------------------------------

    private void WriteStatus()
    {
        // Reads the last finished scan, so figures can lag behind a scan still in progress.
        var snapshot = Library.Snapshot;
        var summary = Library.Summarize(snapshot);
        var config = Config;
        var status = new ServerStatus
        {
            ProcessId = Environment.ProcessId,
            Started = _started,
            Updated = DateTimeOffset.UtcNow,
            Mode = Mode,
            Urls = _web is null ? [] : Urls(config),
            Problem = _problem ?? (snapshot.Problems.Count > 0
                ? string.Join("\n", snapshot.Problems.Values.Take(5))
                : null),
            CertificateFingerprint = Certificate is null ? "" : TlsCertificate.Fingerprint(Certificate),
            DlnaRunning = _ssdp is not null,
            LastScan = _lastScan == DateTimeOffset.MinValue ? null : _lastScan,
            Videos = summary.Videos,
            Tracks = summary.Tracks,
            NotPlayable = summary.NotSupported,
            Playing = Activity.Current(),
            RecentRefusals = [.. _refusals],
        };
        // Failures to write the status are ignored; the next write is four seconds later.
        try { ConfigStore.Write(Store.StatusFile, status); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private string LoadOrCreateUuid()
    {
        var file = Store.DlnaUuidFile;
        // An existing, parsable UUID is reused across restarts; a missing or unparsable file gets
        // a new one written.
        if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var existing)) return existing.ToString();
        var uuid = Guid.NewGuid().ToString();
        ConfigStore.WriteText(file, uuid);
        return uuid;
    }
}

/// <summary>What is playing right now on each device, for the dashboard.</summary>
public sealed class ActivityTracker
{
    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    private sealed class Entry { public int Active; public DateTimeOffset Last; public NowPlaying Info = new(); }

    /// <summary>Counts a playback. The returned handle ends it when disposed.</summary>
    public IDisposable Begin(string device, string title, string via, string remote)
    {
        // Repeated Begin calls with the same key share one entry, so Remote and Since come from
        // the first call only.
        var key = device + "|" + title + "|" + via;
        var entry = _entries.GetOrAdd(key, _ => new Entry { Info = new NowPlaying { Device = device, Title = title, Via = via, Remote = remote, Since = DateTimeOffset.UtcNow } });
        Interlocked.Increment(ref entry.Active);
        entry.Last = DateTimeOffset.UtcNow;
        // The handle decrements only its own entry and records the end time that Current uses for
        // the 90-second grace.
        return new Ender(() => { Interlocked.Decrement(ref entry.Active); entry.Last = DateTimeOffset.UtcNow; });
    }

    /// <summary>Active and recently-finished playbacks (kept for 90 s).</summary>
    public List<NowPlaying> Current()
    {
        // Entries with no active playback and no activity for 90 s are removed;
        // ConcurrentDictionary allows removal while enumerating.
        foreach (var (key, e) in _entries)
            if (e.Active <= 0 && DateTimeOffset.UtcNow - e.Last > TimeSpan.FromSeconds(90))
                _entries.TryRemove(key, out _);
        // The list is ordered oldest playback first.
        return _entries.Values.Select(e => e.Info).OrderBy(i => i.Since).ToList();
    }

    private sealed class Ender(Action end) : IDisposable
    {
        private int _done;
        /// <summary>
        /// Exchange makes the end action run once even if Dispose is called twice or from two
        /// threads.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) end(); }
    }
}
