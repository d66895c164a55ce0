/*
 * Decides, from a file's name, size and an optional content probe, what kind of media it is, which
 * MIME type to send and how it can be played. A case-insensitive extension table backs the MIME
 * and probe lookups. Classify first rejects downloads in progress, disc images, DRM music, unknown
 * extensions, empty files, failed reads and content that contradicts the name, and only then
 * branches on the extension. MP4-family and Matroska files go to helpers that walk the probed
 * codec lists and keep the worst playability seen; other formats get a fixed verdict. Describe
 * turns a playability value into user-facing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HomeStream.Media;

/// <summary>
/// Media recognition: map file extensions to media kind and MIME type, and determine
/// - according to browser codec support - how a file can be played.
/// </summary>
public static class MediaTypes
{
    /// <summary>
    /// Keys compare case-insensitively, so NeedsProbe and Mime accept ".MP4" as well as ".mp4".
    /// Every key includes the leading dot, matching what Path.GetExtension returns. Classify
    /// reaches its per-extension switch only for extensions found here, so a new entry also needs a
    /// case there or it falls to the generic AppsOnly default.
    /// </summary>
    private static readonly Dictionary<string, (MediaKind Kind, string Mime)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        // video
        [".mp4"]  = (MediaKind.Video, "video/mp4"),
        [".m4v"]  = (MediaKind.Video, "video/mp4"),
        [".mov"]  = (MediaKind.Video, "video/quicktime"),
        [".mkv"]  = (MediaKind.Video, "video/x-matroska"),
        [".webm"] = (MediaKind.Video, "video/webm"),
        [".avi"]  = (MediaKind.Video, "video/x-msvideo"),
        [".divx"] = (MediaKind.Video, "video/x-msvideo"),
        [".wmv"]  = (MediaKind.Video, "video/x-ms-wmv"),
        [".asf"]  = (MediaKind.Video, "video/x-ms-asf"),
        [".flv"]  = (MediaKind.Video, "video/x-flv"),
        [".mpg"]  = (MediaKind.Video, "video/mpeg"),
        [".mpeg"] = (MediaKind.Video, "video/mpeg"),
        [".vob"]  = (MediaKind.Video, "video/mpeg"),
        [".ts"]   = (MediaKind.Video, "video/mp2t"),
        [".m2ts"] = (MediaKind.Video, "video/mp2t"),
        [".mts"]  = (MediaKind.Video, "video/mp2t"),
        [".3gp"]  = (MediaKind.Video, "video/3gpp"),
        [".ogv"]  = (MediaKind.Video, "video/ogg"),
        [".rm"]   = (MediaKind.Video, "application/vnd.rn-realmedia"),
        [".rmvb"] = (MediaKind.Video, "application/vnd.rn-realmedia"),
        // audio
        [".mp3"]  = (MediaKind.Audio, "audio/mpeg"),
        [".m4a"]  = (MediaKind.Audio, "audio/mp4"),
        [".m4b"]  = (MediaKind.Audio, "audio/mp4"),
        [".aac"]  = (MediaKind.Audio, "audio/aac"),
        [".flac"] = (MediaKind.Audio, "audio/flac"),
        [".wav"]  = (MediaKind.Audio, "audio/wav"),
        [".ogg"]  = (MediaKind.Audio, "audio/ogg"),
        [".oga"]  = (MediaKind.Audio, "audio/ogg"),
        [".opus"] = (MediaKind.Audio, "audio/ogg"),
        [".wma"]  = (MediaKind.Audio, "audio/x-ms-wma"),
        [".aif"]  = (MediaKind.Audio, "audio/aiff"),
        [".aiff"] = (MediaKind.Audio, "audio/aiff"),
        [".ape"]  = (MediaKind.Audio, "audio/x-ape"),
        [".wv"]   = (MediaKind.Audio, "audio/x-wavpack"),
        [".dsf"]  = (MediaKind.Audio, "audio/x-dsf"),
        [".dff"]  = (MediaKind.Audio, "audio/x-dff"),
        [".mka"]  = (MediaKind.Audio, "audio/x-matroska"),
    };

    /// <summary>Files that are never offered (hidden and OS system files, Office lock files, cover art).</summary>
    public static bool IsIgnored(string fileName)
    {
        // Checked on the raw name before lowercasing: a leading dot hides any dotfile, and "~$"
        // catches Office lock files whatever follows.
        if (fileName.StartsWith('.') || fileName.StartsWith("~$")) return true; // .DS_Store, ~$document
        // Lowercased with the invariant culture so "Folder.JPG" matches "folder.jpg" in the fixed
        // list below.
        var n = fileName.ToLowerInvariant();
        // Exact names are tried first; the prefix tests then catch any name beginning with
        // "albumart" in any case, whatever its extension.
        return n is "thumbs.db" or ".ds_store" or "cover.jpg" or "cover.png" or "front.jpg" or "front.png"
            or "album.jpg" or "album.png" or "desktop.ini" or "folder.jpg" or "folder.png" or "poster.jpg"
            or "poster.png" or "albumartsmall.jpg"
            || n.StartsWith("albumart_{") || n.StartsWith("albumart");
    }

    /// <summary>Still image formats.</summary>
    public static bool IsImage(string ext) =>
        ext.ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".webp";

    /// <summary>Known media container: the file content will be checked.</summary>
    public static bool NeedsProbe(string ext) => Known.ContainsKey(ext);

    /// <summary>
    /// An unknown or empty extension gets the generic binary type application/octet-stream instead
    /// of failing.
    /// </summary>
    public static string Mime(string ext) =>
        Known.TryGetValue(ext, out var v) ? v.Mime : "application/octet-stream";

    /// <summary>
    /// MIME type to hand to a browser: containers it can play are labelled with a type it accepts.
    /// </summary>
    public static string BrowserMime(string ext, MediaKind kind) => ext.ToLowerInvariant() switch
    {
        ".mov" or ".m4v" => "video/mp4",
        ".m4a" or ".m4b" => "audio/mp4",
        ".mkv" => "video/webm",
        ".mka" => "audio/webm",
        _ => Mime(ext)
    };

    /// <param name="probe"><c>null</c> if there was no content probe.</param>
    public static (MediaKind Kind, Playability P, string? Reason) Classify(string fileName, long size, ProbeResult? probe)
    {
        // GetExtension keeps only the suffix after the last dot, so "film.mp4.part" yields ".part"
        // and is caught as an incomplete download before the table lookup. A name with no dot
        // yields an empty string, which gets its own label below.
        var ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();

        // an incomplete download (browser/torrent client)
        if (ext is ".part" or ".crdownload" or ".download" or ".partial" or ".tmp" or ".!qb" or ".!ut")
            return (MediaKind.Other, Playability.NotSupported, "Incomplete download");

        // a disc image / DVD or Blu-ray structure: the player does not mount it
        if (ext is ".iso" or ".img" or ".bdmv" or ".ifo" or ".bup")
            return (MediaKind.Other, Playability.NotSupported,
                "Disc image / DVD or Blu-ray structure: not supported (convert it to MP4 or MKV)");

        // .m4p: iTunes Store music protected by DRM - it cannot be played
        if (ext == ".m4p")
            return (MediaKind.Audio, Playability.NotSupported, "Copy-protected (DRM) iTunes music cannot be played");

        // Anything not in the table is Other and NotSupported; the computed label only changes the
        // message.
        if (!Known.TryGetValue(ext, out var info))
        {
            // Example: "notes.xyz" matches no arm and becomes "XYZ file", giving "XYZ file: not a
            // video or audio file".
            var named = ext switch
            {
                ".srt" or ".ass" or ".ssa" or ".sub" or ".vtt" or ".idx" => "Subtitle file",
                ".txt" or ".nfo" or ".doc" or ".docx" or ".pdf" or ".md" => "Document",
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".webp" or ".heic" => "Picture",
                ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "Archive",
                "" => "File without an extension",
                _ => ext.TrimStart('.').ToUpperInvariant() + " file",
            };
            // These overrides run after the switch, so ".exe", first labelled "EXE file" by the
            // default arm, is relabelled here; the same holds for shortcuts and playlists below.
            if (ext is ".exe" or ".msi" or ".bat" or ".sh" or ".dmg" or ".app") named = "Program";
            if (ext is ".lnk" or ".url") named = "Shortcut";
            if (ext is ".m3u" or ".m3u8" or ".pls" or ".wpl" or ".xspf" or ".cue") named = "Playlist or cue sheet";
            return (MediaKind.Other, Playability.NotSupported, $"{named}: not a video or audio file");
        }

        // From here on the kind comes from the table, and every later return keeps it unless a
        // helper upgrades audio to video.
        var kind = info.Kind;
        // Size is checked before the probe, so a zero-byte file reports as empty even if the probe
        // also recorded an error.
        if (size == 0) return (kind, Playability.NotSupported, "Empty file (0 bytes)");

        // the read itself failed: say so, and say it is the file, not the player
        if (probe?.Error is { } readError && (probe.Container is null || readError.StartsWith("no permission") || readError.StartsWith("the file could")))
            return (kind, Playability.NotSupported, char.ToUpperInvariant(readError[0]) + readError[1..]);

        // Reached when no read error qualified above. An error that comes with a detected
        // container does not stop classification unless it begins with "no permission" or "the
        // file could", so DRM is checked next.
        if (probe?.Encrypted == true)
            return (kind, Playability.NotSupported, "Copy-protected (DRM): cannot be played");

        // the file claims to be media, but its content says otherwise
        if (probe is not null && probe.Container is null
            && ext is ".mp4" or ".m4v" or ".m4a" or ".m4b" or ".mov" or ".mkv" or ".mka" or ".webm" or ".flac")
            return (kind, Playability.NotSupported,
                "Damaged, or not really a " + ext.TrimStart('.').ToUpperInvariant() + " file (the content does not match the name)");

        // Each branch returns directly. When a probe ran but found no container, the check above
        // has already returned for the MP4, Matroska and FLAC extensions, so for those the helpers
        // see either no probe or a probe with a container.
        switch (ext)
        {
            // All five go through the same codec check, which requires the probe to report the
            // container as "mp4".
            case ".mp4": case ".m4v": case ".m4a": case ".m4b": case ".mov":
                return ClassifyMp4(kind, ext, probe);

            // The webm flag lets the helper start from Browser even if the probe labels the
            // content "matroska".
            case ".webm":
                return ClassifyMatroska(kind, probe, webm: true);

            // .mkv and .mka start from SomeBrowsers unless the probe reports "webm" content.
            case ".mkv": case ".mka":
                return ClassifyMatroska(kind, probe, webm: false);

            // browsers decode these regardless of codec: only the container rules
            case ".mp3": case ".flac": case ".wav":
                // With no probe, or a probe that found no container, the extension is trusted. Any
                // of these three probed containers passes, so an .mp3 that actually holds FLAC is
                // still Browser, while one holding "mp4" becomes AppsOnly with that container
                // named. The null-forgiving access runs only when probe is non-null, because a
                // null probe matches the first pattern.
                return probe?.Container is null or "mp3" or "flac" or "wav"
                    ? (kind, Playability.Browser, null)
                    : (kind, Playability.AppsOnly, $"The file is not really {ext.TrimStart('.').ToUpperInvariant()} (it contains {probe!.Container})");

            // No container check is made for AAC; any non-empty .aac that got this far is Browser.
            case ".aac":
                return (kind, Playability.Browser, null);

            // From here down each format gets a fixed verdict and reason; the probe has only been
            // used for the empty, read-error and DRM checks above.
            case ".ogg": case ".oga": case ".opus":
                return (kind, Playability.SomeBrowsers, "Ogg Vorbis/Opus: all current browsers; older Safari (before 17) cannot");

            case ".aif": case ".aiff":
                return (kind, Playability.SomeBrowsers, "AIFF: Safari only; use VLC elsewhere");

            case ".ogv":
                return (kind, Playability.SomeBrowsers, "Ogg Theora video: Firefox only; use VLC elsewhere");

            case ".wma":
                return (kind, Playability.AppsOnly, "Windows Media Audio: browsers cannot play it");

            case ".ape": case ".wv":
                return (kind, Playability.AppsOnly, "Monkey's Audio / WavPack: browsers cannot play it");

            case ".dsf": case ".dff":
                return (kind, Playability.AppsOnly, "DSD audio: browsers cannot play it");

            case ".avi": case ".divx":
                return (kind, Playability.AppsOnly, "AVI: browsers cannot play this container");

            case ".wmv": case ".asf":
                return (kind, Playability.AppsOnly, "Windows Media Video: browsers cannot play it");

            case ".flv":
                return (kind, Playability.AppsOnly, "Flash video: browsers cannot play it");

            case ".mpg": case ".mpeg": case ".vob":
                return (kind, Playability.AppsOnly, "MPEG-1/2 video: browsers cannot play it");

            case ".ts": case ".m2ts": case ".mts":
                return (kind, Playability.AppsOnly, "MPEG transport stream (TV / camcorder recording): browsers cannot play it");

            case ".3gp":
                return (kind, Playability.SomeBrowsers, "3GP: plays in some browsers");

            case ".rm": case ".rmvb":
                return (kind, Playability.AppsOnly, "RealMedia: browsers cannot play it");

            // Only a table entry with no case above lands here; it gets AppsOnly with no reason
            // text.
            default:
                return (kind, Playability.AppsOnly, null);
        }
    }

    /// <summary>
    /// Playability starts at Browser and each track can only raise it through Max, so the result is
    /// the worst codec found. Example: one "hvc1" video track and one "ac-3" audio track give
    /// SomeBrowsers, with both notes joined by "; ".
    /// </summary>
    private static (MediaKind Kind, Playability P, string? Reason) ClassifyMp4(MediaKind kind, string ext, ProbeResult? p)
    {
        if (p is null || p.Container != "mp4")
            return (kind, Playability.AppsOnly, "The file could not be checked");

        // an audio file with a real video track (not just embedded JPEG/PNG cover art) counts as video
        if (kind == MediaKind.Audio && p.VideoCodecs.Count > 0
            && p.VideoCodecs.Any(c => c is not ("jpeg" or "png ")))
            kind = MediaKind.Video;

        var worst = Playability.Browser;
        var notes = new List<string>();

        // Codec names are four-character codes compared case-sensitively, so "png " keeps its
        // trailing space; the default arm trims it only for the message.
        foreach (var c in p.VideoCodecs)
            switch (c)
            {
                case "hvc1": case "hev1":
                    worst = Max(worst, Playability.SomeBrowsers);
                    notes.Add("H.265/HEVC video: Safari, and Chrome/Edge only with hardware support");
                    break;
                case "av01":
                    worst = Max(worst, Playability.SomeBrowsers);
                    notes.Add("AV1 video: current Chrome, Edge and Firefox; Safari only on newer Apple devices");
                    break;
                case "mp4v":
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("MPEG-4 Part 2 (DivX/Xvid) video: browsers cannot play it");
                    break;
                case "apcn": case "apch": case "ap4h": case "apcs": case "apco": case "ap4x":
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Apple ProRes video: browsers cannot play it");
                    break;
                case "dvh1": case "dvhe":
                    worst = Max(worst, Playability.SomeBrowsers);
                    notes.Add("Dolby Vision video: Safari on Apple devices only");
                    break;
                // Cover-art entries are accepted here, so a JPEG or PNG track never worsens the
                // verdict.
                case "avc1": case "avc3": case "vp09": case "jpeg": case "png ":
                    break; // H.264, VP9 and cover art: played by every browser
                default:
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Video codec '" + c.Trim() + "': browsers cannot play it");
                    break;
            }

        // Audio codes are case-sensitive as well: "Opus" and "fLaC" must match exactly, and any
        // unlisted code forces AppsOnly.
        foreach (var c in p.AudioCodecs)
            switch (c)
            {
                case "alac":
                    worst = Max(worst, Playability.SomeBrowsers);
                    notes.Add("Apple Lossless (ALAC) audio: Safari only");
                    break;
                case "ac-3": case "ec-3":
                    worst = Max(worst, Playability.SomeBrowsers);
                    notes.Add("Dolby Digital (AC-3/E-AC-3) audio: Safari and Edge; other browsers play no sound or nothing");
                    break;
                case "dtsc": case "dtsh": case "dtsl": case "dtse":
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("DTS audio: browsers cannot play it");
                    break;
                case "mp4a": case ".mp3": case "Opus": case "fLaC":
                    break; // AAC, MP3, Opus, FLAC: played by every browser
                default:
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Audio codec '" + c.Trim() + "': browsers cannot play it");
                    break;
            }

        // Checked after the loops, which do nothing on empty lists. An MP4 with no tracks is
        // NotSupported, whereas the Matroska helper returns AppsOnly for the same case.
        if (p.VideoCodecs.Count == 0 && p.AudioCodecs.Count == 0)
            return (kind, Playability.NotSupported, "No video or audio tracks found");

        // Distinct drops repeated notes, so two HEVC tracks yield one sentence. A file whose
        // codecs are all accepted returns Browser with a null reason.
        return (kind, worst, notes.Count == 0 ? null : string.Join("; ", notes.Distinct()));
    }

    /// <summary>MKV/WebM: judged by their codecs; the MKV container itself does not play in Safari.</summary>
    private static (MediaKind Kind, Playability P, string? Reason) ClassifyMatroska(MediaKind kind, ProbeResult? p, bool webm)
    {
        // Either Matroska label is accepted regardless of extension, so an .mkv holding WebM
        // content is handled here as well.
        if (p is null || p.Container is not ("matroska" or "webm"))
            return (kind, Playability.AppsOnly, "The file could not be checked");
        // With no tracks the result is AppsOnly; a probe error selects the "could not be read"
        // wording over "no tracks".
        if (p.VideoCodecs.Count == 0 && p.AudioCodecs.Count == 0)
            return (kind, Playability.AppsOnly, p.Error is not null ? "The track list could not be read" : "No video or audio tracks found");

        // Unlike the MP4 helper there is no cover-art exemption: any video track turns an .mka
        // into video.
        if (kind == MediaKind.Audio && p.VideoCodecs.Count > 0) kind = MediaKind.Video;

        // The webm flag or a "webm" container starts at Browser, and plain Matroska starts at
        // SomeBrowsers with the container note. Example: an .mkv with V_MPEG4/ISO/AVC and A_AAC
        // ends at SomeBrowsers with only that note.
        var worst = webm || p.Container == "webm" ? Playability.Browser : Playability.SomeBrowsers;
        var notes = new List<string>();
        if (worst == Playability.SomeBrowsers)
            notes.Add("MKV file: Chrome, Edge and recent Firefox play it; Safari cannot");

        // Codec IDs are Matroska CodecID strings matched exactly; anything unlisted forces
        // AppsOnly.
        foreach (var c in p.VideoCodecs)
            switch (c)
            {
                case "V_VP8": case "V_VP9": case "V_AV1": case "V_MPEG4/ISO/AVC":
                    break; // VP8, VP9, AV1, H.264: browsers play these
                case "V_MPEGH/ISO/HEVC":
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("H.265/HEVC in MKV: browsers cannot play it");
                    break;
                default:
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Video codec " + c + ": browsers cannot play it");
                    break;
            }

        foreach (var c in p.AudioCodecs)
            switch (c)
            {
                case "A_OPUS": case "A_VORBIS": case "A_AAC": case "A_MPEG/L3": case "A_FLAC":
                    break;
                // The exact IDs above are tested first; this prefix then accepts AAC profile
                // variants such as "A_AAC/MPEG4/LC".
                case var ac when ac.StartsWith("A_AAC"):
                    break;
                case var ac when ac is "A_AC3" or "A_EAC3":
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Dolby Digital (AC-3) audio in MKV: browsers cannot play it");
                    break;
                // Any ID starting with "A_DTS", whatever its suffix, forces AppsOnly.
                case var ac when ac.StartsWith("A_DTS"):
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("DTS audio: browsers cannot play it");
                    break;
                case "A_TRUEHD":
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Dolby TrueHD audio: browsers cannot play it");
                    break;
                default:
                    worst = Max(worst, Playability.AppsOnly);
                    notes.Add("Audio codec " + c + ": browsers cannot play it");
                    break;
            }

        // once only apps can play it, the note about the MKV container in browsers adds nothing
        if (worst == Playability.AppsOnly) notes.Remove("MKV file: Chrome, Edge and recent Firefox play it; Safari cannot");
        // The removal just above finds the container note by its exact text, so the two strings
        // must be changed together. After it, an AppsOnly result lists only codec problems.
        return (kind, worst, notes.Count == 0 ? null : string.Join("; ", notes.Distinct()));
    }

    /// <summary>
    /// Ranks values by their underlying integers, so the worst-verdict logic in both helpers
    /// depends on the declared order of Playability.
    /// </summary>
    private static Playability Max(Playability a, Playability b) => (Playability)Math.Max((int)a, (int)b);

    /// <summary>
    /// The discard arm covers NotSupported and any other value not named above.
    /// </summary>
    public static string Describe(Playability p) => p switch
    {
        Playability.Browser => "Plays in the web player",
        Playability.SomeBrowsers => "Plays in some browsers",
        Playability.AppsOnly => "VLC / DLNA only",
        _ => "Not supported",
    };
}
