using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using HomeStream.Config;
using HomeStream.Security;

namespace HomeStream.Media;

/// <summary>
/// The media library: scans the configured folders into a <see cref="LibrarySnapshot"/> that every
/// request reads. A scan builds a new snapshot and swaps it in whole, so a reader never sees half
/// a scan.
/// </summary>
public sealed class Library
{
    private readonly ILog _log;
    /// <summary>Probes by file id, reused while a file keeps its size and time, so a rescan reads only changed files.</summary>
    private Dictionary<string, (long Size, DateTime Modified, ProbeResult? Probe)> _probes = [];

    public Library(ConfigStore store, ILog log) => _log = log;

    /// <summary>The last finished scan; an empty one before the first.</summary>
    public LibrarySnapshot Snapshot { get; private set; } = new();

    public Task<LibrarySnapshot> ScanAsync(IEnumerable<LibraryFolder> libraries, CancellationToken ct)
    {
        var list = libraries.ToList();
        return Task.Run(() =>
        {
            var snap = new LibrarySnapshot();
            var probes = new Dictionary<string, (long, DateTime, ProbeResult?)>();
            foreach (var lib in list.Where(l => l.Enabled))
            {
                if (!Directory.Exists(lib.Path))
                {
                    snap.Problems[lib.Path] = $"The folder of '{lib.Name}' was not found: {lib.Path}";
                    continue;
                }
                var root = new MediaFolder { Id = Id("d", lib.Id, ""), LibraryId = lib.Id, Name = lib.Name, FullPath = lib.Path };
                snap.Folders[root.Id] = root;
                snap.Roots[lib.Id] = root.Id;
                ScanFolder(root, snap, probes, 0, ct);
            }
            _probes = probes;
            Snapshot = snap;
            return snap;
        }, ct);
    }

    private void ScanFolder(MediaFolder folder, LibrarySnapshot snap, Dictionary<string, (long, DateTime, ProbeResult?)> probes, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string[] files, dirs;
        try
        {
            files = Directory.GetFiles(folder.FullPath);
            dirs = Directory.GetDirectories(folder.FullPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable library is a problem to show; an unreadable subfolder only a warning.
            if (folder.ParentId is null) snap.Problems[folder.FullPath] = $"The folder of '{folder.Name}' cannot be read: {ex.Message}";
            else _log.Warn($"Cannot read {folder.FullPath}: {ex.Message}");
            return;
        }
        Array.Sort(files, (a, b) => NaturalComparer.Instance.Compare(Path.GetFileName(a), Path.GetFileName(b)));
        Array.Sort(dirs, (a, b) => NaturalComparer.Instance.Compare(Path.GetFileName(a), Path.GetFileName(b)));

        // Media files by base name, to attach posters and subtitles to.
        var bases = files.Where(f => MediaTypes.NeedsProbe(Path.GetExtension(f)))
            .GroupBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var posters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var subtitles = new List<(string Video, SubtitleFile Subtitle)>();
        var mediaFiles = new List<string>();
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var ext = Path.GetExtension(name);
            var stem = Path.GetFileNameWithoutExtension(name);
            if (MediaTypes.IsIgnored(name))
            {
                if (MediaTypes.IsImage(ext) && !name.StartsWith('.')) folder.CoverFile ??= file;
                continue;
            }
            if (MediaTypes.IsImage(ext) && bases.TryGetValue(stem, out var owner))
            {
                posters.TryAdd(owner, file);
                continue;
            }
            if (ext.ToLowerInvariant() is ".srt" or ".vtt"
                && bases.Where(b => MediaTypes.Mime(Path.GetExtension(b.Value)).StartsWith("video/")
                                    && (stem.Equals(b.Key, StringComparison.OrdinalIgnoreCase) || stem.StartsWith(b.Key + ".", StringComparison.OrdinalIgnoreCase)))
                        .MaxBy(b => b.Key.Length) is { Value: { } video } match)
            {
                // "Film.en.srt": the part between the video's name and the extension names the language.
                var language = stem.Length > match.Key.Length ? stem[(match.Key.Length + 1)..] : "";
                subtitles.Add((video, new SubtitleFile(file, language.Length > 0 ? language : "Subtitles", language)));
                continue;
            }
            mediaFiles.Add(file);
        }

        foreach (var file in mediaFiles)
        {
            var item = Examine(file, folder, posters.GetValueOrDefault(file), probes);
            if (item is null) continue;
            item.Subtitles.AddRange(subtitles.Where(s => s.Video == file).Select(s => s.Subtitle));
            snap.Items[item.Id] = item;
            folder.Items.Add(item.Id);
        }

        // A folder nested deeper than this is most likely a link that points back up the tree.
        if (depth < 40)
            foreach (var dir in dirs.Where(d => !Path.GetFileName(d).StartsWith('.')))
            {
                var relative = Path.Combine(folder.RelativePath, Path.GetFileName(dir));
                var sub = new MediaFolder
                {
                    Id = Id("d", folder.LibraryId, relative), LibraryId = folder.LibraryId, RelativePath = relative,
                    Name = Path.GetFileName(dir), ParentId = folder.Id, FullPath = dir,
                };
                snap.Folders[sub.Id] = sub;
                folder.Folders.Add(sub.Id);
                ScanFolder(sub, snap, probes, depth + 1, ct);
            }

        var items = folder.Items.Select(i => snap.Items[i]).ToList();
        folder.MainKind = items.GroupBy(i => i.Kind).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key)
            .DefaultIfEmpty(MediaKind.Other).First();
        folder.PlayableCount = items.Count(i => i.Play != Playability.NotSupported)
                               + folder.Folders.Sum(f => snap.Folders[f].PlayableCount);
    }

    /// <summary>One file as an item, classified as MediaTypes rules; null when it vanished or cannot be read.</summary>
    private MediaItem? Examine(string file, MediaFolder folder, string? poster, Dictionary<string, (long, DateTime, ProbeResult?)> probes)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(file);
            if (!info.Exists) return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Cannot read {file}: {ex.Message}");
            return null;
        }
        var name = info.Name;
        var ext = info.Extension;
        var relative = Path.Combine(folder.RelativePath, name);
        var id = Id("f", folder.LibraryId, relative);
        var modified = info.LastWriteTimeUtc;
        ProbeResult? probe = null;
        if (MediaTypes.NeedsProbe(ext))
        {
            probe = _probes.TryGetValue(id, out var known) && known.Size == info.Length && known.Modified == modified
                ? known.Probe
                : MediaProbe.Probe(file);
            probes[id] = (info.Length, modified, probe);
        }
        var (kind, play, reason) = MediaTypes.Classify(name, info.Length, probe);
        return new MediaItem
        {
            Id = id, LibraryId = folder.LibraryId, FolderId = folder.Id, RelativePath = relative, FullPath = file,
            FileName = name, Extension = ext, Kind = kind, Play = play, Note = reason ?? "",
            Title = probe?.Title ?? Path.GetFileNameWithoutExtension(name),
            Size = info.Length, Modified = modified,
            Artist = probe?.Artist ?? probe?.AlbumArtist, Album = probe?.Album, Track = probe?.Track, Disc = probe?.Disc, Year = probe?.Year,
            Duration = probe?.Duration, Width = probe?.Width ?? 0, Height = probe?.Height ?? 0,
            Codecs = probe is null ? "" : string.Join(", ", probe.VideoCodecs.Concat(probe.AudioCodecs).Select(c => c.Trim())),
            EmbeddedCover = probe?.HasCover ?? false,
            PosterFile = poster,
        };
    }

    /// <summary>The same file or folder gets the same id in every scan; base64url holds no dot.</summary>
    private static string Id(string prefix, string libraryId, string relativePath) =>
        Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes($"{prefix}|{libraryId}|{relativePath}")).AsSpan(0, 12));

    public static ScanSummary Summarize(LibrarySnapshot snap)
    {
        var items = snap.Items.Values.ToList();
        return new ScanSummary(
            items.Count(i => i.Kind == MediaKind.Video && i.Play != Playability.NotSupported),
            items.Count(i => i.Kind == MediaKind.Audio && i.Play != Playability.NotSupported),
            items.Count(i => i.Play == Playability.Browser),
            items.Count(i => i.Play == Playability.SomeBrowsers),
            items.Count(i => i.Play == Playability.AppsOnly),
            items.Count(i => i.Play == Playability.NotSupported));
    }

    /// <summary>Audio shows its album's cover; a video shows its folder's cover when it is the folder's only video.</summary>
    public static bool UsesFolderCover(MediaItem item, MediaFolder folder, LibrarySnapshot snap) =>
        item.Kind == MediaKind.Audio
        || (item.Kind == MediaKind.Video && folder.Items.Count(i => snap.Items.TryGetValue(i, out var x) && x.Kind == MediaKind.Video) == 1);

    /// <summary>The item's poster, else its embedded picture, else its folder's cover where it uses it.</summary>
    public (byte[] Data, string Mime)? Cover(MediaItem item, LibrarySnapshot snap)
    {
        if (item.PosterFile is { } poster) return Picture(poster);
        if (item.EmbeddedCover && MediaProbe.Cover(item.FullPath) is { } embedded) return embedded;
        return snap.Folders.TryGetValue(item.FolderId, out var folder) && folder.CoverFile is { } cover && UsesFolderCover(item, folder, snap)
            ? Picture(cover)
            : null;
    }

    /// <summary>The folder's cover file, else the first picture among its first items or in its first subfolder (as WebApi.HasFolderCover looks).</summary>
    public (byte[] Data, string Mime)? FolderCover(MediaFolder folder, LibrarySnapshot snap) => FolderCover(folder, snap, 0);

    private (byte[] Data, string Mime)? FolderCover(MediaFolder folder, LibrarySnapshot snap, int depth)
    {
        if (folder.CoverFile is { } cover) return Picture(cover);
        foreach (var id in folder.Items.Take(3))
            if (snap.Items[id].EmbeddedCover && MediaProbe.Cover(snap.Items[id].FullPath) is { } embedded) return embedded;
        return depth < 2 && folder.Folders.Count > 0 ? FolderCover(snap.Folders[folder.Folders[0]], snap, depth + 1) : null;
    }

    private static (byte[] Data, string Mime)? Picture(string file)
    {
        try
        {
            var mime = Path.GetExtension(file).ToLowerInvariant() switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            return (File.ReadAllBytes(file), mime);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>WebVTT for a .vtt or .srt subtitle (SRT gets the header and '.' before milliseconds); null when missing or of another kind.</summary>
    public static string? SubtitleAsVtt(SubtitleFile subtitle)
    {
        var ext = Path.GetExtension(subtitle.Path).ToLowerInvariant();
        if (ext is not (".vtt" or ".srt") || !File.Exists(subtitle.Path)) return null;
        var text = File.ReadAllText(subtitle.Path).TrimStart('\uFEFF');
        return ext == ".vtt" ? text : "WEBVTT\n\n" + Regex.Replace(text, @"(\d{2}:\d{2}:\d{2}),(\d{3})", "$1.$2");
    }
}

/// <summary>Orders names as people count: "Episode 2" before "Episode 10", case-insensitively.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        x ??= "";
        y ??= "";
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                // Leading zeros aside, the longer run of digits is the larger number.
                var a = x[si..i].TrimStart('0');
                var b = y[sj..j].TrimStart('0');
                var byNumber = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                if (byNumber != 0) return byNumber;
                continue;
            }
            var byChar = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
            if (byChar != 0) return byChar;
            i++;
            j++;
        }
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
