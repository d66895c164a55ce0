/*
 * Holds the snapshot that the running server writes to status.json for the settings program to
 * read. It records the server's process, start time and last update, its addresses and certificate
 * fingerprint, scan counts and recent refusals. Each current stream is listed as a NowPlaying
 * entry.
 */
namespace HomeStream.Config;

/// <summary>What the running server writes every few seconds to status.json, for the settings program.</summary>
public sealed class ServerStatus
{
    public int ProcessId { get; set; }
    public DateTimeOffset Started { get; set; }
    public DateTimeOffset Updated { get; set; }
    public string Mode { get; set; } = "";
    public List<string> Urls { get; set; } = [];
    public string? Problem { get; set; }
    public string CertificateFingerprint { get; set; } = "";
    public bool DlnaRunning { get; set; }
    public DateTimeOffset? LastScan { get; set; }
    public int Videos { get; set; }
    public int Tracks { get; set; }
    public int NotPlayable { get; set; }
    public List<NowPlaying> Playing { get; set; } = [];
    public List<string> RecentRefusals { get; set; } = [];
}

public sealed class NowPlaying
{
    public string Device { get; set; } = "";
    public string Title { get; set; } = "";
    public string Via { get; set; } = "";
    public string Remote { get; set; } = "";
    public DateTimeOffset Since { get; set; }
}
