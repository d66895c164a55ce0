using System.Buffers.Binary;
using System.Text;

namespace HomeStream.Tests;

/// <summary>Builds small media files byte by byte, so the probe reads real structures.</summary>
public static class MediaFiles
{
    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "homestream-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    private static byte[] Ascii(string s) => Encoding.Latin1.GetBytes(s);
    private static byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }

    private static byte[] Box(string type, params byte[][] body)
    {
        var content = Cat(body);
        return Cat(U32((uint)content.Length + 8), Ascii(type), content);
    }

    private static byte[] Track(string handler, string codec, uint width)
    {
        var tkhd = new byte[84];
        BinaryPrimitives.WriteUInt32BigEndian(tkhd.AsSpan(76), width << 16);
        BinaryPrimitives.WriteUInt32BigEndian(tkhd.AsSpan(80), (width * 9 / 16) << 16);
        return Box("trak", Box("tkhd", tkhd),
            Box("mdia", Box("hdlr", new byte[8], Ascii(handler)),
                Box("minf", Box("stbl", Box("stsd", new byte[8], U32(16), Ascii(codec))))));
    }

    /// <summary>An MP4 with the given video and audio codecs, a title tag and 5 s.</summary>
    public static byte[] Mp4(string video = "avc1", string audio = "mp4a", string title = "Film Title")
    {
        var mvhd = new byte[100];
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(12), 1000);
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(16), 5000);
        var tag = Box("©nam", Box("data", U32(1), new byte[4], Encoding.UTF8.GetBytes(title)));
        return Cat(Box("ftyp", Ascii("isom"), U32(0x200)),
            Box("moov", Box("mvhd", mvhd), Track("vide", video, 1280), Track("soun", audio, 0),
                Box("udta", Box("meta", new byte[4], Box("ilst", tag)))));
    }

    private static byte[] Ebml(uint id, params byte[][] body)
    {
        var content = Cat(body);
        var idBytes = U32(id).SkipWhile(b => b == 0).ToArray();
        return Cat(idBytes, [(byte)(0x80 | content.Length)], content);
    }

    /// <summary>A Matroska file of the given document type with a VP9 and an Opus track, 90 s.</summary>
    public static byte[] Matroska(string docType = "matroska", string video = "V_VP9")
    {
        var duration = new byte[8];
        BinaryPrimitives.WriteDoubleBigEndian(duration, 90_000);
        return Cat(Ebml(0x1A45DFA3, Ebml(0x4282, Ascii(docType))),
            Ebml(0x18538067,
                Ebml(0x1549A966, Ebml(0x2AD7B1, [0x0F, 0x42, 0x40]), Ebml(0x4489, duration)),
                Ebml(0x1654AE6B,
                    Ebml(0xAE, Ebml(0x83, [1]), Ebml(0x86, Ascii(video)), Ebml(0xE0, Ebml(0xB0, [0x07, 0x80]), Ebml(0xBA, [0x04, 0x38]))),
                    Ebml(0xAE, Ebml(0x83, [2]), Ebml(0x86, Ascii("A_OPUS"))))));
    }

    /// <summary>A FLAC file: 10 s at 44.1 kHz with TITLE and TRACKNUMBER comments.</summary>
    public static byte[] Flac(string title = "Song")
    {
        var info = new byte[34];
        info[10] = 0x0A; info[11] = 0xC4; info[12] = 0x40;          // 44100 Hz
        info[15] = 0x06; info[16] = 0xBA; info[17] = 0xA8;          // 441000 samples
        var comments = new[] { "TITLE=" + title, "TRACKNUMBER=3/12" }.Select(Encoding.UTF8.GetBytes).ToArray();
        var vorbis = Cat(BitConverter.GetBytes(0), BitConverter.GetBytes(comments.Length),
            Cat(comments.Select(c => Cat(BitConverter.GetBytes(c.Length), c)).ToArray()));
        return Cat(Ascii("fLaC"), [0x00, 0, 0, 34], info, [0x84, 0, 0, (byte)vorbis.Length], vorbis);
    }

    /// <summary>An MP3: an ID3v2.3 tag with a title, then one MPEG frame header and padding.</summary>
    public static byte[] Mp3(string title = "Track")
    {
        var text = Cat([0], Ascii(title));
        var frame = Cat(Ascii("TIT2"), U32((uint)text.Length), [0, 0], text);
        return Cat(Ascii("ID3"), [3, 0, 0, 0, 0, 0, (byte)frame.Length], frame, [0xFF, 0xFB, 0x90, 0x00], new byte[400]);
    }

    /// <summary>A one-pixel PNG's worth of bytes; the library never decodes pictures.</summary>
    public static readonly byte[] Picture = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4];

    public static string Write(string folder, string name, byte[] data)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }
}
