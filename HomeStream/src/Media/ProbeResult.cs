namespace HomeStream.Media;

/// <summary>What MediaProbe read from a file's bytes; null or empty where nothing was found.</summary>
public sealed class ProbeResult
{
    /// <summary>mp4, matroska, webm, flac, mp3 or wav once the content is recognised; null otherwise.</summary>
    public string? Container { get; set; }
    /// <summary>Why the file could not be read, or what was missing in it.</summary>
    public string? Error { get; set; }
    public bool Encrypted { get; set; }
    public List<string> VideoCodecs { get; } = [];
    public List<string> AudioCodecs { get; } = [];
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Seconds.</summary>
    public double? Duration { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? AlbumArtist { get; set; }
    public string? Album { get; set; }
    public int? Year { get; set; }
    public int? Track { get; set; }
    public int? Disc { get; set; }
    public bool HasCover { get; set; }
}
