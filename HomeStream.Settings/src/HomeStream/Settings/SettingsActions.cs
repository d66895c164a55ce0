/*
 * Carries out the settings program's changes to the shared settings folder. Most edits load
 * config.json through ConfigStore, change it in a callback and write it back whole, while device
 * edits go through ConfigStore.UpdateDevices. Password and two-step changes then clear every
 * session, so sign-ins made with the old credentials end. Library checks run the server's own
 * scanner on a copy of one folder. The pairing QR bundles the server name, addresses, port, a
 * one-time pairing secret and two fingerprints as JSON. The checks shown raise
 * InvalidOperationException before the file is written.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using HomeStream.Config;
using HomeStream.Media;
using HomeStream.Net;
using HomeStream.Qr;
using HomeStream.Runtime;
using HomeStream.Security;
using HomeStream.Service;

namespace HomeStream.Settings;

/// <summary>A library check: how each file plays, as the scanner judges it.</summary>
public sealed record LibraryReport(string? Problem, ScanSummary Summary, int Total, double Seconds, List<FileReport> Files);

public sealed record FileReport(string Path, string Status, string? Reason);

/// <summary>A Player-app pairing with what its QR code holds.</summary>
public sealed record ViewerQr(ViewerPairing Pairing, List<string> Hosts, string Json, QrCode Qr);

/// <summary>
/// Every change the settings program makes, for the command line and the settings page alike. A
/// mistake is an InvalidOperationException whose message is shown as it is.
/// </summary>
public sealed class SettingsActions(ConfigStore store)
{
    public ConfigStore Store { get; } = store;

    private ILog Log => new FileLog(Store.LogFile, terminal: false);

    public ServiceState ServiceStatus() => ServiceManager.Status(Store);

    /// <summary>
    /// Uses the port from the saved settings, so a port changed with Set shows here at once.
    /// </summary>
    public List<string> PlayerUrls() => MediaUrls(Store.LoadConfig());

    /// <summary>The web player's address on each of this computer's network addresses.</summary>
    public static List<string> MediaUrls(ServerConfig config) =>
        LocalNetworks.Addresses().Select(ip => ip.AddressFamily == AddressFamily.InterNetworkV6
            ? $"https://[{ip}]:{config.Port}/"
            : $"https://{ip}:{config.Port}/").ToList();

    /// <summary>
    /// A read-change-write of config.json that returns the changed copy. An exception thrown by
    /// change skips the write, so the file stays as it was.
    /// </summary>
    private ServerConfig UpdateConfig(Action<ServerConfig> change)
    {
        var config = Store.LoadConfig();
        change(config);
        ConfigStore.Write(Store.ConfigFile, config);
        return config;
    }

    /// <summary>Signs every device out: a new password or two-step secret applies to all.</summary>
    public void SignOutEverywhere() => Store.UpdateDevices(d => d.Sessions.Clear());

    public void SetPassword(string password)
    {
        // 11 characters throw and 12 pass. Only the hash and the change time are stored.
        if (password.Length < 12) throw new InvalidOperationException("The password must have at least 12 characters.");
        UpdateConfig(c =>
        {
            c.User.PasswordHash = PasswordHasher.Hash(password);
            c.User.PasswordChanged = DateTimeOffset.UtcNow;
        });
        // Runs after the config write, so sessions are cleared only once the new hash is saved.
        // Devices stay; only their sessions go.
        SignOutEverywhere();
    }

    public void EnableTotp(string secret, string code)
    {
        // A null result means the code did not match. The secret is saved only once a code made
        // from it matches.
        if (Totp.Verify(secret, code) is null)
            throw new InvalidOperationException("That code is not right. Check the time on this computer and your phone, and try the next code.");
        UpdateConfig(c => c.User.TotpSecret = secret);
        SignOutEverywhere();
    }

    /// <summary>
    /// An empty secret turns two-step sign-in off, since TwoFactorReady tests for an empty string.
    /// Sessions are kept.
    /// </summary>
    public void DisableTotp() => UpdateConfig(c => c.User.TotpSecret = "");

    /// <summary>The otpauth:// address that authenticator apps read from the QR code.</summary>
    public static string TotpUri(string secret) =>
        $"otpauth://totp/HomeStream:{Uri.EscapeDataString(Environment.MachineName)}?secret={secret}&issuer=HomeStream&digits=6&period=30";

    public LibraryFolder AddLibrary(string path, string? name, LibraryKind kind)
    {
        // A blank or missing folder throws before the path is made absolute.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) throw new InvalidOperationException($"The folder '{path}' does not exist.");
        var full = Path.GetFullPath(path);
        // With no name given, the last folder segment is used: '/media/Films/' trims to
        // '/media/Films' and gives 'Films'. A drive root such as 'C:\' has no segment, so the full
        // path becomes the name.
        var library = new LibraryFolder
        {
            Id = Hashing.NewToken(6),
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(Path.TrimEndingDirectorySeparator(full)) is { Length: > 0 } n ? n : full : name.Trim(),
            Path = full,
            Kind = kind,
        };
        // No existing entry with the same path is looked for here, so adding a folder twice gives
        // two entries with different ids.
        UpdateConfig(c => c.Libraries.Add(library));
        return library;
    }

    /// <summary>By id, else by name (case-insensitive).</summary>
    public LibraryFolder FindLibrary(string nameOrId)
    {
        var libraries = Store.LoadConfig().Libraries;
        // Ids are tried first, so if one folder's name equals another's id, the folder with that
        // id is returned.
        return libraries.FirstOrDefault(l => l.Id == nameOrId)
               ?? libraries.FirstOrDefault(l => l.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"No shared folder is called '{nameOrId}'. See: homestream-settings library list");
    }

    /// <summary>
    /// A null or blank argument leaves that field as it was. The lookup runs on the freshly loaded
    /// config inside the change, so a folder removed meanwhile throws and nothing is written.
    /// </summary>
    public void UpdateLibrary(string id, string? name, LibraryKind? kind, bool? enabled) => UpdateConfig(c =>
    {
        var library = c.Libraries.FirstOrDefault(l => l.Id == id) ?? throw new InvalidOperationException("This shared folder no longer exists.");
        if (!string.IsNullOrWhiteSpace(name)) library.Name = name.Trim();
        if (kind is { } k) library.Kind = k;
        if (enabled is { } e) library.Enabled = e;
    });

    public void RemoveLibrary(string id) => UpdateConfig(c =>
    {
        // RemoveAll returns how many entries it removed. Zero means the id is unknown, and
        // throwing inside the change skips the write.
        if (c.Libraries.RemoveAll(l => l.Id == id) == 0) throw new InvalidOperationException("This shared folder no longer exists.");
    });

    /// <summary>Scans one library as the server does and reports every file's verdict, at most <paramref name="maxFiles"/> of them.</summary>
    public LibraryReport Check(LibraryFolder library, int maxFiles)
    {
        var started = DateTime.UtcNow;
        // Scans a copy whose Enabled keeps its default of true, so a disabled folder is checked
        // too. A fresh Library has no earlier probes, so every media file is probed again. The
        // call blocks until the scan finishes.
        var snap = new Library(Store, Log).ScanAsync([new LibraryFolder { Id = library.Id, Name = library.Name, Path = library.Path, Kind = library.Kind }], CancellationToken.None).Result;
        // Files are sorted by relative path in natural order before the cut, so maxFiles 50 keeps
        // the first 50 as a person would list them. Total still counts every scanned item, and an
        // empty note becomes null.
        var files = snap.Items.Values.OrderBy(i => i.RelativePath, NaturalComparer.Instance).Take(maxFiles)
            .Select(i => new FileReport(i.RelativePath, MediaTypes.Describe(i.Play), i.Note.Length > 0 ? i.Note : null)).ToList();
        // Only the first recorded problem is reported, and Seconds covers the whole scan.
        return new LibraryReport(snap.Problems.Values.FirstOrDefault(), Library.Summarize(snap), snap.Items.Count,
            (DateTime.UtcNow - started).TotalSeconds, files);
    }

    /// <summary>
    /// Matches a device id first, then only a pending device's approval code. The lookup and change
    /// run inside UpdateDevices, so a throw comes before devices.json is written.
    /// </summary>
    private Device ChangeDevice(string codeOrId, Action<DeviceList, Device> change)
    {
        Device? found = null;
        Store.UpdateDevices(list =>
        {
            found = list.Devices.FirstOrDefault(d => d.Id == codeOrId)
                    ?? list.Devices.FirstOrDefault(d => d.Status == DeviceStatus.Pending && d.ApprovalCode == codeOrId)
                    ?? throw new InvalidOperationException($"No device has the id or code '{codeOrId}'. See: homestream-settings device list");
            change(list, found);
        });
        // found is non-null here because the callback either assigned it or threw.
        return found!;
    }

    public Device ApproveDevice(string codeOrId) => ChangeDevice(codeOrId, (_, d) =>
    {
        d.Status = DeviceStatus.Approved;
        d.Approved = DateTimeOffset.UtcNow;
        // Clearing the code means it can no longer match a device in ChangeDevice.
        d.ApprovalCode = null;
    });

    /// <summary>
    /// The lookup goes through ChangeDevice, so a pending device's approval code works here too.
    /// The device's sessions stay in the list.
    /// </summary>
    public Device BlockDevice(string id) => ChangeDevice(id, (_, d) => d.Status = DeviceStatus.Blocked);

    public Device RemoveDevice(string id) => ChangeDevice(id, (list, d) =>
    {
        list.Devices.Remove(d);
        // Its sessions are removed with it, matched by device id.
        list.Sessions.RemoveAll(s => s.DeviceId == d.Id);
    });

    public Device RenameDevice(string id, string name)
    {
        // A blank name throws before devices.json is touched. The stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Enter a name.");
        return ChangeDevice(id, (_, d) => d.Name = name.Trim());
    }

    /// <summary>A one-time pairing for the Player app, with the JSON its QR code carries.</summary>
    public ViewerQr CreateViewerQr(string? host)
    {
        var config = Store.LoadConfig();
        // One given host replaces the list of local addresses. IPv6 addresses appear here without
        // the brackets that MediaUrls adds.
        var hosts = host is not null ? [host] : LocalNetworks.Addresses().Select(a => a.ToString()).ToList();
        // The pairing is created before the JSON is built, using config.ViewerPairingMinutes.
        var pairing = ViewerAuth.CreatePairing(Store, config.ViewerPairingMinutes);
        // Serialized with default options rather than ConfigStore.Json, so the anonymous type's
        // member names such as pairingId appear exactly as written.
        var json = JsonSerializer.Serialize(new
        {
            type = "homestream-pairing",
            version = 1,
            serverName = config.ServerName,
            hosts,
            port = config.Port,
            pairingId = pairing.Id,
            secret = pairing.Secret,
            serverId = ServerIdentity.LoadOrCreate(Store).Fingerprint,
            certificate = CertificateFingerprint(),
        });
        return new ViewerQr(pairing, hosts, json, QrCode.EncodeText(json, QrEcc.Medium));
    }

    public void CancelViewerPairing(string id) => ViewerAuth.CancelPairing(Store, id);

    /// <summary>A pairing that the app used is removed by the server; a cancelled one is gone too.</summary>
    public bool ViewerPairingUsed(string id) => Store.LoadDevices().Pairings.All(p => p.Id != id);

    public string CertificateFingerprint() => TlsCertificate.Fingerprint(TlsCertificate.LoadOrCreate(Store, Log));

    public string RegenerateCertificate() => TlsCertificate.Fingerprint(TlsCertificate.Regenerate(Store, Log));

    public string CaPem() => TlsCertificate.CaPem(Store);

    /// <summary>The settings that 'config set' and the settings page change, by their camelCase names.</summary>
    public static readonly string[] SettingKeys =
    [
        "serverName", "port", "httpPort", "webPlayer", "appLinks", "appLinkHours", "appLinksOverHttp", "dlna",
        "localNetworkOnly", "extraNetworks", "extraHostNames", "requireDeviceApproval", "requireTwoFactor",
        "sessionDays", "lockoutThreshold", "lockoutMinutes", "showUnsupportedFiles", "rescanMinutes",
        "viewerOnly", "viewerPairingMinutes",
    ];

    /// <summary>Parses the value for the setting's type: a number, true/false, text, or a comma-separated list.</summary>
    public void Set(string key, string value)
    {
        // SettingKeys is the allowed list. A property such as libraries or user exists on
        // ServerConfig but is refused here.
        if (!SettingKeys.Contains(key)) throw new InvalidOperationException($"Unknown setting '{key}'. Settings: {string.Join(", ", SettingKeys)}");
        // Turns the camelCase key into the property name: 'httpPort' becomes 'HttpPort'. The '!'
        // relies on each SettingKeys entry having a matching ServerConfig property.
        var property = typeof(ServerConfig).GetProperty(char.ToUpperInvariant(key[0]) + key[1..])!;
        value = value.Trim();
        object parsed;
        // Numbers must be non-negative whole numbers in invariant form: '30' passes, while '-5'
        // and '3.5' throw. Lists split on commas with blanks dropped, so ' a, ,b ' gives [a, b]
        // and an empty value clears the list. Text must not be empty.
        if (property.PropertyType == typeof(int))
            parsed = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= 0
                ? number : throw new InvalidOperationException($"{key} takes a whole number, not '{value}'.");
        else if (property.PropertyType == typeof(bool))
            parsed = bool.TryParse(value, out var flag) ? flag : throw new InvalidOperationException($"{key} takes true or false, not '{value}'.");
        else if (property.PropertyType == typeof(List<string>))
            parsed = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        else
            parsed = value.Length > 0 ? value : throw new InvalidOperationException($"{key} cannot be empty.");
        // Ports must also be from 1 to 65535: 0 passes the number check but fails here.
        if (key is "port" or "httpPort" && parsed is int port && port is < 1 or > 65535)
            throw new InvalidOperationException($"{key} must be a port from 1 to 65535.");
        // Every list entry must parse as a network, and the first that does not is named in the
        // message.
        if (key == "extraNetworks" && ((List<string>)parsed).FirstOrDefault(n => !IpNetwork.TryParse(n, out _)) is { } bad)
            throw new InvalidOperationException($"'{bad}' is not a network such as 192.168.2.0/24.");
        // parsed already has the property's exact type, so SetValue gets a value it can assign.
        UpdateConfig(c => property.SetValue(c, parsed));
    }

    public string LogTail(int lines)
    {
        if (!File.Exists(Store.LogFile)) return "(The server has not written a log yet.)";
        // Shares read, write and delete, so the server can keep appending to or replacing the log
        // while it is read.
        using var stream = new FileStream(Store.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Empty lines are dropped before counting, and a '\r' before each '\n' stays on its line.
        var all = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Counts below 1 still return the last line: LogTail(0) gives one line, and LogTail(20) on
        // a 5-line log gives all 5.
        return string.Join('\n', all.TakeLast(Math.Max(1, lines)));
    }

    /// <summary>A folder's subfolders and its parent, for the settings page's folder picker; the starting places when no path is given.</summary>
    public static object ListFolders(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // Special folders that this system lacks come back as empty strings and are dropped
            // along with missing paths. Distinct drops a place that is listed twice.
            var places = new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) }
                .Concat(DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName))
                .Where(p => p.Length > 0 && Directory.Exists(p)).Distinct();
            // A null path and parent mark this top level, where each place is listed by its full
            // path.
            return new { path = (string?)null, parent = (string?)null, folders = places.Select(p => new { name = p, path = p }) };
        }
        if (!Directory.Exists(path)) throw new InvalidOperationException($"The folder '{path}' does not exist.");
        // Folders whose names start with a dot or that carry the Hidden attribute are left out.
        // The rest follow natural order.
        var folders = new DirectoryInfo(path).EnumerateDirectories()
            .Where(d => !d.Name.StartsWith('.') && !d.Attributes.HasFlag(FileAttributes.Hidden))
            .OrderBy(d => d.Name, NaturalComparer.Instance)
            .Select(d => new { name = d.Name, path = d.FullName });
        // parent is null when path is a root, which has no parent.
        return new { path = Path.GetFullPath(path), parent = Directory.GetParent(Path.GetFullPath(path))?.FullName, folders };
    }

    public static RuntimeReport CheckDependencies() => RuntimeCheck.Check(AppContext.BaseDirectory);
}
