using System.Text.Json.Serialization;

namespace HomeStream.Config;

/// <summary>Everything the person can set, as saved in config.json.</summary>
public sealed class ServerConfig
{
    public string ServerName { get; set; } = Environment.MachineName;
    public int Port { get; set; } = 8443;
    public int HttpPort { get; set; } = 8080;
    public bool WebPlayer { get; set; } = true;
    public bool AppLinks { get; set; } = true;
    public int AppLinkHours { get; set; } = 24;
    public bool AppLinksOverHttp { get; set; }
    /// <summary>Off until turned on, so a first start announces nothing on the network.</summary>
    public bool Dlna { get; set; }
    public bool LocalNetworkOnly { get; set; } = true;
    public List<string> ExtraNetworks { get; set; } = [];
    public List<string> ExtraHostNames { get; set; } = [];
    public bool RequireDeviceApproval { get; set; } = true;
    public bool RequireTwoFactor { get; set; }
    public int SessionDays { get; set; } = 30;
    public int LockoutThreshold { get; set; } = 10;
    public int LockoutMinutes { get; set; } = 15;
    public bool ShowUnsupportedFiles { get; set; } = true;
    public int RescanMinutes { get; set; } = 60;
    public List<LibraryFolder> Libraries { get; set; } = [];
    public bool ViewerOnly { get; set; }
    public int ViewerPairingMinutes { get; set; } = 10;
    public UserAccount User { get; set; } = new();

    [JsonIgnore] public bool HasUser => !string.IsNullOrEmpty(User.PasswordHash);
    [JsonIgnore] public bool TwoFactorReady => !string.IsNullOrEmpty(User.TotpSecret);
}

/// <summary>The one account: its password hash and, when two-step sign-in is on, its secret.</summary>
public sealed class UserAccount
{
    public string PasswordHash { get; set; } = "";
    public DateTimeOffset? PasswordChanged { get; set; }
    public string TotpSecret { get; set; } = "";
}

/// <summary>A shared folder as configured (the scanner's class is HomeStream.Media.Library).</summary>
public sealed class LibraryFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public LibraryKind Kind { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>Mixed stays first: it is the default.</summary>
public enum LibraryKind { Mixed, Movies, Music }
