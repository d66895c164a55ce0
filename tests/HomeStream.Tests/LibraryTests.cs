using HomeStream.Config;
using HomeStream.Dlna;
using HomeStream.Media;

namespace HomeStream.Tests;

public class LibraryTests
{
    private readonly string _dir = MediaFiles.TempFolder();

    /// <summary>A film with poster and subtitle, an album with a cover, an artist folder holding an album, and files to leave out.</summary>
    private List<LibraryFolder> MakeLibrary()
    {
        var films = Path.Combine(_dir, "films");
        MediaFiles.Write(films, "Film.mp4", MediaFiles.Mp4());
        MediaFiles.Write(films, "Film.jpg", MediaFiles.Picture);
        File.WriteAllText(Path.Combine(films, "Film.en.srt"), "1\n00:00:01,500 --> 00:00:03,000\nHello\n");
        MediaFiles.Write(films, "Album/cover.jpg", MediaFiles.Picture);
        MediaFiles.Write(films, "Album/02 Two.mp3", MediaFiles.Mp3("Two"));
        MediaFiles.Write(films, "Album/01 One.mp3", MediaFiles.Mp3("One"));
        MediaFiles.Write(films, "Artist/Record/1.flac", MediaFiles.Flac());
        MediaFiles.Write(films, "Thumbs.db", [1]);
        MediaFiles.Write(films, "disc.iso", [1, 2, 3]);
        return
        [
            new LibraryFolder { Id = "lib1", Name = "Films", Path = films },
            new LibraryFolder { Id = "lib2", Name = "Gone", Path = Path.Combine(_dir, "missing") },
            new LibraryFolder { Id = "lib3", Name = "Off", Path = films, Enabled = false },
        ];
    }

    [Fact]
    public async Task ScanBuildsTheFolderTreeWithPostersSubtitlesAndCovers()
    {
        var libraries = MakeLibrary();
        var library = new Library(new ConfigStore(_dir), new FileLog(Path.Combine(_dir, "log"), false));
        var snap = await library.ScanAsync(libraries, CancellationToken.None);
        Assert.Same(snap, library.Snapshot);

        Assert.Equal(["lib1"], snap.Roots.Keys);
        Assert.Contains("missing", snap.Problems.Keys.Single());
        var root = snap.Folders[snap.Roots["lib1"]];
        Assert.Equal(("Films", null), (root.Name, root.ParentId));
        Assert.Equal(["Album", "Artist"], root.Folders.Select(f => snap.Folders[f].Name));
        Assert.Equal(["disc.iso", "Film.mp4"], root.Items.Select(i => snap.Items[i].FileName));
        Assert.Equal(4, root.PlayableCount);

        var film = snap.Items[root.Items[1]];
        Assert.Equal(("Film Title", MediaKind.Video, Playability.Browser), (film.Title, film.Kind, film.Play));
        Assert.EndsWith("Film.jpg", film.PosterFile);
        Assert.Equal(("en", "en"), (film.Subtitles.Single().Label, film.Subtitles.Single().Language));
        Assert.Equal("WEBVTT\n\n1\n00:00:01.500 --> 00:00:03.000\nHello\n", Library.SubtitleAsVtt(film.Subtitles.Single()));
        Assert.Equal(MediaFiles.Picture, library.Cover(film, snap)?.Data);

        var album = snap.Folders[root.Folders[0]];
        Assert.Equal((MediaKind.Audio, 2), (album.MainKind, album.PlayableCount));
        Assert.Equal(["One", "Two"], album.Items.Select(i => snap.Items[i].Title));
        Assert.Equal(MediaFiles.Picture, library.Cover(snap.Items[album.Items[0]], snap)?.Data);
        // The library's own picture is found in its first subfolder.
        Assert.Equal(MediaFiles.Picture, library.FolderCover(root, snap)?.Data);

        var artist = snap.Folders[root.Folders[1]];
        Assert.Equal((MediaKind.Other, 1), (artist.MainKind, artist.PlayableCount));
        Assert.Null(library.FolderCover(artist, snap));

        Assert.Equal(new ScanSummary(1, 3, 4, 0, 0, 1), Library.Summarize(snap));
        Assert.DoesNotContain(snap.Items.Keys.Concat(snap.Folders.Keys), id => id.Contains('.'));

        var again = await library.ScanAsync(libraries, CancellationToken.None);
        Assert.Equal(snap.Items.Keys.Order(), again.Items.Keys.Order());
        Assert.Equal(snap.Folders.Keys.Order(), again.Folders.Keys.Order());
    }

    [Fact]
    public void DlnaXmlReadsBrowseAndWritesItemsAndFaults()
    {
        var soap = DlnaXml.ParseSoap("""
            <?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>
            <u:Browse xmlns:u="urn:schemas-upnp-org:service:ContentDirectory:1"><ObjectID>0</ObjectID><BrowseFlag>BrowseDirectChildren</BrowseFlag><StartingIndex>5</StartingIndex></u:Browse>
            </s:Body></s:Envelope>
            """);
        Assert.Equal("Browse", soap?.Action);
        Assert.Equal(("0", "5"), (soap!.Args["ObjectID"], soap.Args["StartingIndex"]));
        Assert.Null(DlnaXml.ParseSoap("<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///etc/passwd'>]><x>&e;</x>"));

        var item = new MediaItem { Id = "abc", Title = "Tom & Jerry", Extension = ".mp3", Kind = MediaKind.Audio, Artist = "Band", Size = 9, Duration = 3661.5 };
        var didl = DlnaXml.Item(item, "parent", "http://10.0.0.1:8080", hasArt: true);
        Assert.Contains("<dc:title>Tom &amp; Jerry</dc:title>", didl);
        Assert.Contains("object.item.audioItem.musicTrack", didl);
        Assert.Contains("protocolInfo=\"http-get:*:audio/mpeg:DLNA.ORG_OP=01", didl);
        Assert.Contains("duration=\"1:01:01.500\"", didl);
        Assert.Contains(">http://10.0.0.1:8080/dlna/media/abc.mp3</res>", didl);
        Assert.Contains("<errorCode>701</errorCode><errorDescription>No such object</errorDescription>", DlnaXml.SoapFault(701, "No such object"));
    }
}
