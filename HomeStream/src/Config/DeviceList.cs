namespace HomeStream.Config;

/// <summary>Devices, their sessions and the open Player-app pairing, as saved in devices.json.</summary>
public sealed class DeviceList
{
    public List<Device> Devices { get; set; } = [];
    public List<Session> Sessions { get; set; } = [];
    public List<ViewerPairing> Pairings { get; set; } = [];

    public Device? Find(string id) => Devices.FirstOrDefault(d => d.Id == id);
}

public sealed class Device
{
    public string Id { get; set; } = "";
    public DeviceKind Kind { get; set; }
    public DeviceStatus Status { get; set; }
    public string Name { get; set; } = "";
    public string? Ip { get; set; }
    public string? UserAgent { get; set; }
    /// <summary>Browsers: the hash of the device cookie.</summary>
    public string? TokenHash { get; set; }
    /// <summary>Player app: its P-256 public key (SubjectPublicKeyInfo, base64).</summary>
    public string? PublicKey { get; set; }
    public string? ApprovalCode { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? Approved { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
}

/// <summary>Viewer is the HomeStream Player app.</summary>
public enum DeviceKind { Browser, Dlna, Viewer }

/// <summary>The order is the order of 'device list'.</summary>
public enum DeviceStatus { Pending, Approved, Blocked }

public sealed class Session
{
    public string TokenHash { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public DateTimeOffset Expires { get; set; }
}

/// <summary>The one-time secret of a Player-app QR code.</summary>
public sealed class ViewerPairing
{
    public string Id { get; set; } = "";
    public string Secret { get; set; } = "";
    public DateTimeOffset Expires { get; set; }
}
