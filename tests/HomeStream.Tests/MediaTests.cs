/*
 * Checks how media files are probed and classified. Each case writes bytes built by MediaFiles
 * into a temporary folder and probes the written file with MediaProbe. It then hands the name, the
 * byte count and the probe result to MediaTypes.Classify, so the probe fields and the verdict can
 * be asserted together. Damaged, mismatched, truncated, empty and missing files must come back as
 * values with a reason rather than as exceptions. A last case checks the natural sort order of
 * names that contain numbers.
 */
using HomeStream.Media;

namespace HomeStream.Tests;

public class MediaTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into its own folder and
    /// files from one test never meet another's.
    /// </summary>
    private readonly string _dir = MediaFiles.TempFolder();

    /// <summary>
    /// Returns the probe as well as the verdict, so a test can also check the container, title,
    /// duration and width the verdict was based on.
    /// </summary>
    private (MediaKind Kind, Playability P, string? Reason, ProbeResult Probe) Classify(string name, byte[] data)
    {
        var path = MediaFiles.Write(_dir, name, data);
        var probe = MediaProbe.Probe(path);
        // The array length stands in for the file size, so a zero-length array is what leads to
        // the empty-file verdict.
        var (kind, p, reason) = MediaTypes.Classify(name, data.Length, probe);
        return (kind, p, reason, probe);
    }

    [Fact]
    public void ProbedFilesAreClassifiedByTheirContent()
    {
        var mp4 = Classify("film.mp4", MediaFiles.Mp4());
        Assert.Equal((MediaKind.Video, Playability.Browser), (mp4.Kind, mp4.P));
        Assert.Equal(("mp4", "Film Title", 5.0, 1280), (mp4.Probe.Container, mp4.Probe.Title, mp4.Probe.Duration, mp4.Probe.Width));

        // HEVC video in an ordinary MP4 is expected to play only in some browsers, and the reason
        // has to name HEVC.
        var hevc = Classify("hevc.mp4", MediaFiles.Mp4(video: "hvc1", audio: "ac-3"));
        Assert.Equal(Playability.SomeBrowsers, hevc.P);
        Assert.Contains("HEVC", hevc.Reason);

        var mkv = Classify("show.mkv", MediaFiles.Matroska());
        Assert.Equal((Playability.SomeBrowsers, 90.0, 1920), (mkv.P, mkv.Probe.Duration, mkv.Probe.Width));
        Assert.Equal(Playability.Browser, Classify("clip.webm", MediaFiles.Matroska("webm")).P);
        // The container is the same as show.mkv, but HEVC video drops the verdict from some
        // browsers to apps only.
        Assert.Equal(Playability.AppsOnly, Classify("hevc.mkv", MediaFiles.Matroska(video: "V_MPEGH/ISO/HEVC")).P);

        var flac = Classify("song.flac", MediaFiles.Flac());
        Assert.Equal((MediaKind.Audio, Playability.Browser, "Song", 3, 10.0), (flac.Kind, flac.P, flac.Probe.Title, flac.Probe.Track, flac.Probe.Duration));

        var mp3 = Classify("track.mp3", MediaFiles.Mp3());
        Assert.Equal((Playability.Browser, "mp3", "Track"), (mp3.P, mp3.Probe.Container, mp3.Probe.Title));
    }

    [Fact]
    public void DamagedMismatchedAndIncompleteFilesAreReportedNotThrown()
    {
        var damaged = Classify("broken.mp4", "this is not a video at all"u8.ToArray());
        Assert.Equal(Playability.NotSupported, damaged.P);
        Assert.StartsWith("Damaged, or not really a MP4 file", damaged.Reason);

        // An MP4 named .mp3 still plays in apps, and says why not in the browser.
        var mismatched = Classify("song.mp3", MediaFiles.Mp4());
        Assert.Equal(Playability.AppsOnly, mismatched.P);
        Assert.Contains("it contains mp4", mismatched.Reason);

        // The first 16 bytes of a valid MP4 keep the file's start but lose its index, which gives
        // the incomplete reason rather than the damaged one.
        var incomplete = Classify("cut.mp4", MediaFiles.Mp4()[..16]);
        Assert.Equal((Playability.NotSupported, "The file looks incomplete (no index found)"), (incomplete.P, incomplete.Reason));

        // A Matroska file cut inside its header: damaged content, an error and no exception.
        var cut = Classify("cut.mkv", MediaFiles.Matroska()[..30]);
        Assert.NotNull(cut.Probe.Error);
        Assert.Equal(Playability.AppsOnly, cut.P);

        // Classify runs twice here, rewriting the same empty file each time: once to get the
        // verdict and once to get the reason.
        Assert.Equal((Playability.NotSupported, "Empty file (0 bytes)"), (Classify("empty.mp4", []).P, Classify("empty.mp4", []).Reason));
    }

    [Fact]
    public void UnreadableFileIsReportedAsTheFilesFault()
    {
        var missing = MediaProbe.Probe(Path.Combine(_dir, "gone.mp4"));
        Assert.StartsWith("the file could", missing.Error);
        Assert.StartsWith("The file could", MediaTypes.Classify("gone.mp4", 10, missing).Reason);
    }

    [Fact]
    public void NaturalOrderCountsNumbers()
    {
        var names = new[] { "Episode 10", "episode 2", "Episode 1", "Extra" };
        // Digits compare as whole numbers and letters compare without case, so 2 comes before 10
        // and "episode 2" falls between the capitalised names. "Extra" comes last because "Ep"
        // sorts before "Ex".
        Assert.Equal(["Episode 1", "episode 2", "Episode 10", "Extra"], names.Order(NaturalComparer.Instance));
    }
}
