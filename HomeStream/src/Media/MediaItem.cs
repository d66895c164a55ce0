namespace HomeStream.Media;

/// <summary>
/// A subtitle track belonging to a media item.
/// </summary>
public sealed record SubtitleFile(string Path, string Label, string Language);

/// <summary>
/// One file in a library.
/// </summary>
public sealed class MediaItem
{
    /// <summary>
    /// Text properties start as "" rather than null; only the optional tags and the poster file can
    /// be null.
    /// </summary>
    public string Id { get; init; } = "";
    public string LibraryId { get; init; } = "";
    public string FolderId { get; init; } = "";
    /// <summary>path from the library root</summary>
    public string RelativePath { get; init; } = "";
    public string FullPath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Extension { get; init; } = "";
    public MediaKind Kind { get; init; }
    public string Title { get; init; } = "";
    public Playability Play { get; init; }
    public string Note { get; init; } = "";
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    // audio tags (all optional)
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public int? Track { get; init; }
    public int? Disc { get; init; }
    public int? Year { get; init; }
    // video facts
    public double? Duration { get; init; }
    /// <summary>
    /// Not nullable, so an item with no known picture size keeps 0 here.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
    public string Codecs { get; init; } = "";
    /// <summary>
    /// Get-only, so subtitles are added to this list after the item is created rather than
    /// assigned.
    /// </summary>
    public List<SubtitleFile> Subtitles { get; } = [];
    public bool EmbeddedCover { get; init; }
    /// <summary>sibling poster image; null when none.</summary>
    public string? PosterFile { get; init; }

    /// <summary>
    /// Computed from Extension on every read, so it always follows the extension.
    /// </summary>
    public string Mime => MediaTypes.Mime(Extension);
}

/// <summary>
/// A folder as a display unit (grid cells). Items are stored separately by id;
/// <see cref="LibrarySnapshot"/> ties them together.
/// </summary>
public sealed class MediaFolder
{
    public string Id { get; init; } = "";
    public string LibraryId { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public string Name { get; init; } = "";
    public string? ParentId { get; init; }
    public string FullPath { get; init; } = "";
    /// <summary>subfolder ids</summary>
    public List<string> Folders { get; } = [];
    /// <summary>child item ids</summary>
    public List<string> Items { get; } = [];
    /// <summary>Kind carrying the most files here — Other when there are none</summary>
    public MediaKind MainKind { get; set; } = MediaKind.Other;
    /// <summary>poster image; null = none</summary>
    public string? CoverFile { get; set; }
    /// <summary>number of playable files in this folder</summary>
    public int PlayableCount { get; set; }
}

public enum MediaKind { Video, Audio, Image, Document, Archive, Code, Other }

/// <summary>How a file can be played, best first: MediaTypes ranks verdicts by this order.</summary>
public enum Playability { Browser, SomeBrowsers, AppsOnly, NotSupported }

/// <summary>
/// Snapshot of one scan pass across all libraries.
/// </summary>
public sealed class LibrarySnapshot
{
    public Dictionary<string, MediaItem> Items { get; } = new();
    public Dictionary<string, MediaFolder> Folders { get; } = new();
    /// <summary>library id → root folder id (grid top level)</summary>
    public Dictionary<string, string> Roots { get; } = new();
    /// <summary>library path → reason when the folder was missing or unreadable</summary>
    public Dictionary<string, string> Problems { get; } = new();
    /// <summary>
    /// Defaults to the UTC time the snapshot object is created, unless the creator sets it.
    /// </summary>
    public DateTimeOffset Scanned { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>counts from a scan, by playability.</summary>
public sealed record ScanSummary(
    int Videos, int Tracks, int Browser, int SomeBrowsers, int AppsOnly, int NotSupported);
