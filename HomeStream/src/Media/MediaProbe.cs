/*
 * Reads a media file's container type, duration, codecs, picture size, encryption flag and tags,
 * choosing a reader from the first 12 bytes: an MP4 box walker, a Matroska/WebM EBML walker, FLAC
 * metadata blocks, ID3v2 plus ID3v1 for MP3, or a bare container name for WAV. Every reader fills
 * one shared ProbeResult, and tags are set with ??=, so the first value found wins and later
 * sources only fill gaps. Cover extraction runs the same read with wantCover set and keeps the
 * first picture met. Damaged-content, permission and I/O exceptions are turned into the result's
 * Error text.
 */
using System.Buffers.Binary;
using System.Text;

namespace HomeStream.Media;

public static class MediaProbe
{
    /// <summary>
    /// 64 &lt;&lt; 20 is 67,108,864 bytes (64 MiB); it caps the in-memory moov box and the ID3v2
    /// tag so the (int) casts on their sizes cannot overflow.
    /// </summary>
    private const int MaxBoxBytes = 64 << 20;

    /// <summary>
    /// Reads a file's container, tracks and tags, picking the reader from its first bytes. Never
    /// throws for a file: a failed read or damaged content becomes <see cref="ProbeResult.Error"/>.
    /// </summary>
    public static ProbeResult Probe(string path) => Read(path, wantCover: false, out _);

    /// <summary>The embedded picture (data, MIME type), or null.</summary>
    public static (byte[] Data, string Type)? Cover(string path)
    {
        // The ProbeResult is discarded; only the picture captured during the full read is
        // returned.
        Read(path, wantCover: true, out var cover);
        return cover;
    }

    private static ProbeResult Read(string path, bool wantCover, out (byte[] Data, string Type)? cover)
    {
        var r = new ProbeResult();
        cover = null;
        try
        {
            // Sharing read, write and delete lets the file be opened while another process still
            // has it open for writing or deleting.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[12];
            // With throwOnEndOfStream false this returns how many bytes arrived, which can be
            // under 12 for a short file; Ascii then yields "" for any range past n, so a tiny file
            // matches no branch and leaves Container unset.
            var n = fs.ReadAtLeast(head, head.Length, false);
            // The Matroska and ID3 readers start reading from the current position, so the stream
            // must be back at offset 0 here.
            fs.Position = 0;
            string Ascii(int at, int length) => n >= at + length ? Encoding.ASCII.GetString(head, at, length) : "";

            // An MP4 file begins with a box whose 4-byte type sits at offset 4, after the 32-bit
            // size.
            if (Ascii(4, 4) is "ftyp" or "moov" or "mdat" or "free" or "wide" or "skip")
            {
                ProbeMp4(fs, r, wantCover, out cover);
                // Only a file whose index was found counts as MP4, so an incomplete one is
                // reported by its error.
                if (r.Error is null) r.Container = "mp4";
            }
            else if (n >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
            {
                ProbeMatroska(fs, r);
            }
            else if (Ascii(0, 4) == "fLaC")
            {
                r.Container = "flac";
                ProbeFlac(fs, r, wantCover, out cover);
            }
            else if (Ascii(0, 3) == "ID3" || (n >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
            {
                r.Container = "mp3";
                // Files starting with a bare frame sync have no ID3v2 tag, so only the ID3v1
                // trailer is checked; when both exist, the ID3v2 values already set win because
                // the trailer uses ??=.
                if (head[0] == (byte)'I') ProbeId3(fs, r, wantCover, out cover);
                ProbeId3v1(fs, r);
            }
            else if (Ascii(0, 4) == "RIFF" && Ascii(8, 4) == "WAVE")
            {
                // WAV is recognised by name only; no tracks, duration or tags are read.
                r.Container = "wav";
            }
        }
        catch (UnauthorizedAccessException)
        {
            r.Error = "no permission to read the file";
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            r.Error = "the content is damaged: " + ex.Message;
        }
        catch (IOException ex)
        {
            r.Error = "the file could not be read: " + ex.Message;
        }
        return r;
    }

    #region  MP4 / M4A / M4V / MOV / M4B

    /// <summary>
    /// Top-level boxes are walked by seeking from header to header without reading their bodies,
    /// until moov is found; only moov is loaded into memory, then its children are parsed from that
    /// buffer.
    /// </summary>
    private static void ProbeMp4(FileStream fs, ProbeResult r, bool wantCover, out (byte[] Data, string Type)? cover)
    {
        cover = null;
        long fileLen = fs.Length;
        long pos = 0;
        byte[]? moov = null;
        Span<byte> head = stackalloc byte[16];
        while (pos + 8 <= fileLen)
        {
            fs.Position = pos;
            if (fs.ReadAtLeast(head[..8], 8, false) < 8) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            string type = Encoding.ASCII.GetString(head.Slice(4, 4));
            int hdr = 8;
            // A size of 1 means a 64-bit size follows the type, and 0 means the box runs to the
            // end of the file.
            if (size == 1)
            {
                if (fs.ReadAtLeast(head.Slice(8, 8), 8, false) < 8) break;
                // A 64-bit size above long.MaxValue wraps negative in this unchecked cast and is
                // then rejected by the size < hdr test.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.Slice(8, 8));
                hdr = 16;
            }
            else if (size == 0)
            {
                size = fileLen - pos;
            }
            // A size smaller than its own header would never move pos forward, so the walk stops
            // instead.
            if (size < hdr) break;
            if (type == "moov")
            {
                if (size > MaxBoxBytes) throw new InvalidDataException("moov too large");
                // The buffer holds only the box payload, so every offset passed to the readers
                // below is relative to the start of moov's contents.
                moov = new byte[(int)(size - hdr)];
                fs.Position = pos + hdr;
                fs.ReadExactly(moov);
                break;
            }
            pos += size;
        }

        if (moov == null)
        {
            r.Error = "the file looks incomplete (no index found)";
            return;
        }

        var boxes = new Mp4Reader(moov);
        foreach (var (type, (s, l)) in boxes.Children(0, moov.Length))
        {
            switch (type)
            {
                case "mvhd":
                    ReadMvhd(moov.AsSpan(s, l), r);
                    break;
                case "trak":
                    ReadTrak(moov, (s, l), r);
                    break;
                case "udta":
                    ReadUdta(moov, (s, l), r, wantCover, ref cover);
                    break;
                case "meta":
                    ReadMeta(moov, (s, l), r, wantCover, ref cover);
                    break;
            }
        }
    }

    /// <summary>
    /// b starts at the version byte. In version 1, 8-byte creation and modification times put the
    /// timescale at 20 and a 64-bit duration at 24; in version 0 the 4-byte times put them at 12
    /// and 16. A timescale of 1000 with duration 95000 gives 95 seconds; 0xFFFFFFFF marks an
    /// unknown version-0 duration and is skipped.
    /// </summary>
    private static void ReadMvhd(ReadOnlySpan<byte> b, ProbeResult r)
    {
        if (b.Length < 20) return;
        if (b[0] == 1 && b.Length >= 32)
        {
            uint timescale = BinaryPrimitives.ReadUInt32BigEndian(b[20..]);
            ulong dur = BinaryPrimitives.ReadUInt64BigEndian(b[24..]);
            if (timescale > 0) r.Duration = (double)dur / timescale;
        }
        else
        {
            uint timescale = BinaryPrimitives.ReadUInt32BigEndian(b[12..]);
            uint dur = BinaryPrimitives.ReadUInt32BigEndian(b[16..]);
            if (timescale > 0 && dur != 0xFFFFFFFF) r.Duration = (double)dur / timescale;
        }
    }

    /// <summary>
    /// Width and height are the last two fields of tkhd, 16.16 fixed point at 76 in version 0 or 88
    /// in version 1, whose 64-bit times and duration add 12 bytes. The handler type sits 8 bytes
    /// into hdlr, after version/flags and a reserved word. The codec is the type of the first stsd
    /// entry, at 12: version/flags, entry count, then that entry's size.
    /// </summary>
    private static void ReadTrak(byte[] d, (int s, int l) trak, ProbeResult r)
    {
        var boxes = new Mp4Reader(d);
        string? handler = null, sample = null;
        int w = 0, h = 0;
        foreach (var (type, (s, l)) in boxes.Children(trak.s, trak.l))
        {
            if (type == "tkhd" && l >= 84)
            {
                int v = d[s] == 1 ? 88 : 76;
                if (l >= v + 8)
                {
                    // Casting to int and then using the unsigned shift keeps a set high bit from
                    // making the result negative; 0x07800000 >>> 16 gives 1920.
                    w = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(s + v)) >>> 16;
                    h = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(s + v + 4)) >>> 16;
                }
            }
            else if (type == "mdia")
            {
                foreach (var (mt, (ms, ml)) in boxes.Children(s, l))
                {
                    if (mt == "hdlr" && ml >= 12) handler = Encoding.ASCII.GetString(d, ms + 8, 4);
                    else if (mt == "minf")
                        foreach (var (it, (is2, il)) in boxes.Children(ms, ml))
                            if (it == "stbl")
                                foreach (var (st, (ss, sl)) in boxes.Children(is2, il))
                                    if (st == "stsd" && sl >= 16) sample = Encoding.ASCII.GetString(d, ss + 12, 4);
                }
            }
        }

        // A track without a sample entry is ignored, and a track whose handler is neither vide nor
        // soun only affects the encryption flag.
        if (sample == null) return;
        if (sample is "encv" or "enca" or "drms" or "drmi" or "drmp") r.Encrypted = true;
        if (handler == "vide")
        {
            r.VideoCodecs.Add(sample);
            // Only the first video track with a non-zero width sets the picture size.
            if (w > 0 && r.Width == 0) { r.Width = w; r.Height = h; }
        }
        else if (handler == "soun")
        {
            r.AudioCodecs.Add(sample);
        }
    }

    private static void ReadUdta(byte[] d, (int s, int l) udta, ProbeResult r, bool wantCover, ref (byte[], string)? cover)
    {
        var boxes = new Mp4Reader(d);
        foreach (var (type, (s, l)) in boxes.Children(udta.s, udta.l))
        {
            // Tags can sit either in a meta box inside udta or in one directly under moov; both
            // reach the same parser.
            if (type == "meta") ReadMeta(d, (s, l), r, wantCover, ref cover);
        }
    }

    private static void ReadMeta(byte[] d, (int s, int l) meta, ProbeResult r, bool wantCover, ref (byte[], string)? cover)
    {
        int s = meta.s, l = meta.l;
        // MP4 'meta' is a FullBox: skip the 4-byte version/flags prefix if the inner box type isn't 'hdlr'.
        if (l >= 8 && Encoding.ASCII.GetString(d, s + 4, 4) != "hdlr")
        {
            s += 4;
            l -= 4;
        }

        var boxes = new Mp4Reader(d);
        // Inside ilst each child is one tag whose type is the key, and each tag holds data boxes:
        // a version byte plus 24-bit type indicator, a 4-byte locale, then the value.
        foreach (var (type, (ls, ll)) in boxes.Children(s, l))
        {
            if (type != "ilst") continue;
            foreach (var (tag, (ts, tl)) in boxes.Children(ls, ll))
            {
                foreach (var (dt, (ds, dl)) in boxes.Children(ts, tl))
                {
                    if (dt != "data" || dl < 8) continue;
                    // Only the low 24 bits are the type indicator; 14 selects image/png below, and
                    // any other value is labelled JPEG.
                    uint wellKnown = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(ds)) & 0x00FFFFFF;
                    var val = d.AsSpan(ds + 8, dl - 8);
                    // Every value is decoded as text, even binary ones; the text is only used by
                    // the text tags.
                    string text = Encoding.UTF8.GetString(val).Trim('\0', ' ');
                    switch (tag)
                    {
                        // Keys starting with © match only because Mp4Reader decodes box types as
                        // Latin-1, which maps byte 0xA9 to ©.
                        case "©nam": r.Title ??= text; break;
                        case "©ART": r.Artist ??= text; break;
                        case "aART": r.AlbumArtist ??= text; break;
                        case "©alb": r.Album ??= text; break;
                        case "©day": r.Year ??= ParseYear(text); break;
                        // The value is two reserved bytes, the number, then the total, so bytes 00
                        // 00 00 05 00 0C give track 5; a zero number becomes null.
                        case "trkn" when val.Length >= 4:
                            r.Track ??= BinaryPrimitives.ReadUInt16BigEndian(val.Slice(2)) is var n and > 0 ? (int)n : null;
                            break;
                        case "disk" when val.Length >= 4:
                            r.Disc ??= BinaryPrimitives.ReadUInt16BigEndian(val.Slice(2)) is var k and > 0 ? (int)k : null;
                            break;
                        case "covr":
                            r.HasCover = true;
                            if (wantCover && cover == null)
                                cover = (val.ToArray(), wellKnown == 14 ? "image/png" : "image/jpeg");
                            break;
                    }
                }
            }
        }
    }

    #endregion

    #region  MKV / WebM

    /// <summary>
    /// The EBML header's DocType picks webm or matroska. Then the Segment's top-level children are
    /// walked: Info and Tracks are read into memory and decoded, any other element is skipped by
    /// seeking, and the walk ends at the first Cluster, on an unusable header, after 4096 elements,
    /// or once both Tracks and a duration have been read.
    /// </summary>
    private static void ProbeMatroska(FileStream fs, ProbeResult r)
    {
        long fileLen = fs.Length;
        var (id, size, hdrLen) = ReadElementHeader(fs);
        if (id != 0x1A45DFA3 || size > 4096) throw new InvalidDataException("bad EBML header");
        var header = new byte[size];
        fs.ReadExactly(header);
        string docType = "matroska";
        foreach (var (eid, (s, l)) in EbmlChildren(header, 0, header.Length))
            if (eid == 0x4282u) docType = Encoding.ASCII.GetString(header, s, l).Trim('\0');
        r.Container = docType == "webm" ? "webm" : "matroska";

        (id, size, hdrLen) = ReadElementHeader(fs);
        if (id != 0x18538067) throw new InvalidDataException("no Segment");
        // An unknown Segment size (-1) means it runs to the end of the file; a known size is
        // clamped to the file length.
        long segEnd = size < 0 ? fileLen : Math.Min(fileLen, fs.Position + size);

        // Walk top-level children of Segment; read Info and Tracks.
        long timescale = 1_000_000;
        double? duration = null;
        bool gotTracks = false;
        int hops = 0;
        while (fs.Position < segEnd && hops++ < 4096)
        {
            long hdrStart = fs.Position;
            (id, size, hdrLen) = ReadElementHeader(fs);
            // An element of unknown size cannot be skipped, since its end is not known.
            if (id == 0 || id == 0x1F43B675 || size < 0) break; // Cluster or bad header ends useful location
            // Only Info and Tracks are loaded, each capped at 16 MiB.
            bool small = id is 0x1549A966 or 0x1654AE6B;
            if (small)
            {
                if (size > 16 << 20) throw new InvalidDataException("element too large");
                var body = new byte[size];
                fs.ReadExactly(body);
                if (id == 0x1549A966) // Info
                {
                    foreach (var (cid, (s, l)) in EbmlChildren(body, 0, body.Length))
                    {
                        // The child ids are TimestampScale, Duration and Title.
                        if (cid == 0x2AD7B1) timescale = (long)ReadUInt(body, (s, l));
                        else if (cid == 0x4489) duration = ReadFloat(body, (s, l));
                        else if (cid == 0x7BA9 && r.Title == null)
                            r.Title = Encoding.UTF8.GetString(body, s, l).Trim('\0');
                    }
                }
                else // Tracks
                {
                    foreach (var (cid, (s, l)) in EbmlChildren(body, 0, body.Length))
                        if (cid == 0xAE) ReadTrackEntry(body, (s, l), r);
                    gotTracks = true;
                }

                if (gotTracks && duration != null)
                    break; // stop after the interesting top-level elements
            }
            else
            {
                // Skips the element body by seeking from its header start past header and payload.
                fs.Position = hdrStart + hdrLen + size;
            }
        }

        // Duration is in ticks; 90000.0 ticks at 1,000,000 ns each gives 90000 × 1,000,000 / 1e9 =
        // 90 seconds.
        if (duration is double d2) r.Duration = d2 * timescale / 1_000_000_000d;
        // The container name stays set, so a file without Tracks reports both its kind and this
        // error.
        if (!gotTracks) r.Error = "the track list could not be found";
    }

    /// <summary>
    /// TrackType (1 video, 2 audio), CodecID, and PixelWidth/PixelHeight under Video are read; any
    /// ContentEncryption element under ContentEncodings marks the whole result encrypted.
    /// </summary>
    private static void ReadTrackEntry(byte[] b, (int s, int l) entry, ProbeResult r)
    {
        ulong type = 0;
        string codec = "";
        int w = 0, h = 0;
        foreach (var (id, (s, l)) in EbmlChildren(b, entry.s, entry.l))
        {
            switch (id)
            {
                case 0x83: type = ReadUInt(b, (s, l)); break;
                case 0x86: codec = Encoding.ASCII.GetString(b, s, l).Trim('\0'); break;
                case 0xE0: // Video
                    foreach (var (vid, (vs, vl)) in EbmlChildren(b, s, l))
                    {
                        if (vid == 0xB0) w = (int)ReadUInt(b, (vs, vl));
                        else if (vid == 0xBA) h = (int)ReadUInt(b, (vs, vl));
                    }

                    break;
                case 0x6D80: // ContentEncodings
                    foreach (var (ce, (cs2, cl)) in EbmlChildren(b, s, l))
                        foreach (var (ce2, (ces, cel)) in EbmlChildren(b, cs2, cl))
                            if (ce2 == 0x5035) r.Encrypted = true;
                    break;
            }
        }

        if (type == 1)
        {
            r.VideoCodecs.Add(codec);
            // The first video track sets the size even when it has no pixel dimensions, leaving 0
            // for later tracks to fill.
            if (r.Width == 0) { r.Width = w; r.Height = h; }
        }
        else if (type == 2)
        {
            r.AudioCodecs.Add(codec);
        }
    }

    /// <summary>
    /// Decodes one EBML element header from the stream. The count of leading zero bits in the first
    /// byte gives each field's length: a first byte of 0x1A has its marker at 0x10, so the id is 4
    /// bytes; the id keeps its marker bits while the size drops them, so a size byte of 0x82 means
    /// 2. An all-ones size is unknown and returns -1. End of file on the first byte, a zero byte or
    /// an over-long marker returns id 0.
    /// </summary>
    private static (long id, long size, int headerLen) ReadElementHeader(Stream s)
    {
        int b = s.ReadByte();
        if (b <= 0) return (0, 0, 0);
        int idLen = 1;
        while (idLen <= 4 && (b & (0x80 >> (idLen - 1))) == 0) idLen++;
        if (idLen > 4) return (0, 0, 0);
        long id = b;
        for (int i = 1; i < idLen; i++) id = (id << 8) | ReadByteOrThrow(s);
        b = ReadByteOrThrow(s);
        int sizeLen = 1;
        while (sizeLen <= 8 && (b & (0x80 >> (sizeLen - 1))) == 0) sizeLen++;
        if (sizeLen > 8) return (0, 0, 0);
        // 0xFF >> sizeLen clears the marker bit; for an 8-byte size the first byte contributes
        // nothing.
        long size = b & (0xFF >> sizeLen);
        bool unknown = size == (0xFF >> sizeLen);
        for (int i = 1; i < sizeLen; i++)
        {
            int v = ReadByteOrThrow(s);
            if (v != 0xFF) unknown = false;
            size = (size << 8) | v;
        }

        return (id, unknown ? -1 : size, idLen + sizeLen);
    }

    /// <summary>
    /// End of file in the middle of a header becomes InvalidDataException, which the caller reports
    /// as damage.
    /// </summary>
    private static int ReadByteOrThrow(Stream s)
    {
        int v = s.ReadByte();
        if (v < 0) throw new InvalidDataException("unexpected end of file");
        return v;
    }

    /// <summary>
    /// Walks EBML children within an in-memory range using the same variable-length coding,
    /// yielding each id with its payload start and length. Any malformed or overrunning element
    /// ends the walk silently; an all-ones size is not treated as unknown and fails the bounds
    /// check.
    /// </summary>
    private static IEnumerable<(long Id, (int Start, int Len))> EbmlChildren(byte[] b, int start, int len)
    {
        int p = start, end = start + len;
        while (p < end)
        {
            byte first = b[p];
            int idLen = 1;
            while (idLen <= 4 && (first & (0x80 >> (idLen - 1))) == 0) idLen++;
            // At least one byte must remain after the id for the size to be read.
            if (idLen > 4 || p + idLen >= end) yield break;
            long id = 0;
            for (int i = 0; i < idLen; i++) id = (id << 8) | b[p + i];
            p += idLen;
            byte s0 = b[p];
            int sizeLen = 1;
            while (sizeLen <= 8 && (s0 & (0x80 >> (sizeLen - 1))) == 0) sizeLen++;
            if (sizeLen > 8 || p + sizeLen > end) yield break;
            long size = s0 & (0xFF >> sizeLen);
            for (int i = 1; i < sizeLen; i++) size = (size << 8) | b[p + i];
            p += sizeLen;
            if (size < 0 || p + size > end) yield break;
            yield return (id, (p, (int)size));
            p += (int)size;
        }
    }

    /// <summary>
    /// Big-endian unsigned value of up to 8 bytes; an empty element reads as 0, and bytes 0F 42 40
    /// give 1,000,000.
    /// </summary>
    private static ulong ReadUInt(byte[] b, (int s, int l) e)
    {
        ulong v = 0;
        for (int i = 0; i < Math.Min(e.l, 8); i++) v = (v << 8) | b[e.s + i];
        return v;
    }

    /// <summary>
    /// Matroska floats are 4 or 8 bytes; any other length yields null so the duration stays unset.
    /// </summary>
    private static double? ReadFloat(byte[] b, (int s, int l) e) => e.l switch
    {
        4 => BinaryPrimitives.ReadSingleBigEndian(b.AsSpan(e.s, 4)),
        8 => BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan(e.s, 8)),
        _ => null,
    };

    #endregion

    #region  FLAC

    /// <summary>
    /// After the 4-byte marker each metadata block has a 1-byte header (last-block flag in the top
    /// bit, type in the low 7 bits) and a 24-bit length. STREAMINFO (0) gives the duration,
    /// VORBIS_COMMENT (4, under 1 MiB) the tags, PICTURE (6) the cover; at most 128 blocks are
    /// visited.
    /// </summary>
    private static void ProbeFlac(FileStream fs, ProbeResult r, bool wantCover, out (byte[] Data, string Type)? cover)
    {
        cover = null;
        fs.Position = 4; // "fLaC"
        Span<byte> h = stackalloc byte[4];
        for (int guard = 0; guard < 128; guard++)
        {
            if (fs.ReadAtLeast(h, 4, false) < 4) return;
            bool last = (h[0] & 0x80) != 0;
            int type = h[0] & 0x7F;
            int len = (h[1] << 16) | (h[2] << 8) | h[3];
            // The next block offset is taken before any body is read, so seeking to it works
            // whether the body was read fully, partly or not at all.
            long next = fs.Position + len;
            if (type == 0 && len >= 18)
            {
                var si = new byte[18];
                fs.ReadExactly(si);
                // The sample rate is 20 bits starting at byte 10, and the total sample count is 36
                // bits starting in the low nibble of byte 13; 4,410,000 samples at 44100 Hz gives
                // 100 seconds.
                int rate = (si[10] << 12) | (si[11] << 4) | (si[12] >> 4);
                long samples = ((long)(si[13] & 0x0F) << 32) | ((long)si[14] << 24) | ((long)si[15] << 16) | ((long)si[16] << 8) | si[17];
                if (rate > 0 && samples > 0) r.Duration = (double)samples / rate;
            }
            else if (type == 4 && len < (1 << 20))
            {
                var body = new byte[len];
                fs.ReadExactly(body);
                ReadVorbisComments(body, r);
            }
            else if (type == 6)
            {
                r.HasCover = true;
                if (wantCover && cover == null && len < (32 << 20))
                {
                    var body = new byte[len];
                    fs.ReadExactly(body);
                    cover = FlacPicture(body);
                }
            }

            if (last) return;
            fs.Position = next;
        }
    }

    /// <summary>
    /// The PICTURE body is a 4-byte picture type, a length-prefixed MIME type, a length-prefixed
    /// description, 16 bytes of width, height, depth and colour count, then the length-prefixed
    /// image data; each length is checked against what remains, in long arithmetic, before use.
    /// </summary>
    private static (byte[] Data, string Type)? FlacPicture(byte[] body)
    {
        int p = 4;
        if ((long)p + 4 > body.Length) return null;
        uint mimeLen = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(p));
        p += 4;
        if (mimeLen > (uint)(body.Length - p)) return null;
        string mime = Encoding.ASCII.GetString(body, p, (int)mimeLen);
        p += (int)mimeLen;
        if ((long)p + 4 > body.Length) return null;
        uint descLen = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(p));
        if ((long)p + 4 + descLen + 16 + 4 > body.Length) return null;
        p += 4 + (int)descLen + 16;
        uint dataLen = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(p));
        p += 4;
        if (dataLen > (uint)(body.Length - p)) return null;
        return (body.AsSpan(p, (int)dataLen).ToArray(), mime.Length > 0 ? mime : "image/jpeg");
    }

    /// <summary>
    /// Unlike the rest of FLAC these lengths are little-endian. The vendor string is skipped, then
    /// count entries of the form KEY=value are read; keys are matched case-insensitively, and empty
    /// values or entries without a key are ignored.
    /// </summary>
    private static void ReadVorbisComments(byte[] b, ProbeResult r)
    {
        int p = 0;
        if (b.Length < 4) return;
        uint vendorLen = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
        if ((long)p + 4 + vendorLen + 4 > b.Length) return;
        p += 4 + (int)vendorLen;
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
        p += 4;
        for (int i = 0; i < count && p + 4 <= b.Length; i++)
        {
            int l = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
            p += 4;
            // A length of 2^31 or more turns negative in the int cast and is caught here along
            // with overruns.
            if (l < 0 || p + l > b.Length) return;
            string kv = Encoding.UTF8.GetString(b, p, l);
            p += l;
            int eq = kv.IndexOf('=');
            if (eq <= 0) continue;
            string key = kv[..eq].ToUpperInvariant();
            string val = kv[(eq + 1)..].Trim();
            if (val.Length == 0) continue;
            switch (key)
            {
                case "TITLE": r.Title ??= val; break;
                case "ARTIST": r.Artist ??= val; break;
                case "ALBUMARTIST" or "ALBUM ARTIST": r.AlbumArtist ??= val; break;
                case "ALBUM": r.Album ??= val; break;
                case "TRACKNUMBER": r.Track ??= ParseNumber(val); break;
                case "DISCNUMBER": r.Disc ??= ParseNumber(val); break;
                case "DATE" or "YEAR": r.Year ??= ParseYear(val); break;
            }
        }
    }

    #endregion

    #region  ID3 (MP3)

    /// <summary>
    /// The 10-byte header holds the major version at 3, flags at 5 and a syncsafe size of 7 bits
    /// per byte at 6–9, so 00 00 02 01 is 2 × 128 + 1 = 257 bytes, not counting the header. The
    /// whole tag is read into memory and walked frame by frame.
    /// </summary>
    private static void ProbeId3(FileStream fs, ProbeResult r, bool wantCover, out (byte[] Data, string Type)? cover)
    {
        cover = null;
        var hdr = new byte[10];
        fs.ReadExactly(hdr);
        int ver = hdr[3];
        byte flags = hdr[5];
        int tagLen = (hdr[6] << 21) | (hdr[7] << 14) | (hdr[8] << 7) | hdr[9];
        if (ver is < 2 or > 4 || tagLen <= 0 || tagLen > MaxBoxBytes) return;

        var data = new byte[tagLen];
        if (fs.ReadAtLeast(data, tagLen, false) < tagLen) return;

        // Before version 4 unsynchronisation applies to the whole tag and is undone here; version
        // 4 marks it per frame instead.
        if ((flags & 0x80) != 0 && ver < 4) data = RemoveUnsync(data);
        int p = 0;
        if ((flags & 0x40) != 0 && ver >= 3 && data.Length >= 4)
        {
            // A version 4 extended header gives a syncsafe size that includes itself, while
            // version 3 gives a plain size that excludes its own 4 bytes, hence the + 4.
            int extLen = ver == 4
                ? (data[0] << 21) | (data[1] << 14) | (data[2] << 7) | data[3]
                : (int)BinaryPrimitives.ReadUInt32BigEndian(data) + 4;
            p = Math.Max(0, extLen);
        }

        // Version 2.2 frames have a 3-byte id and 3-byte size; later versions use a 4-byte id,
        // 4-byte size and 2 flag bytes, the size being syncsafe only in version 4.
        int idSize = ver == 2 ? 3 : 4;
        int headerSize = ver == 2 ? 6 : 10;
        while (p + headerSize <= data.Length)
        {
            var idSpan = data.AsSpan(p, idSize);
            if (idSpan[0] == 0) break; // padding
            string id = Encoding.ASCII.GetString(idSpan);
            int size;
            ushort fl = 0;
            if (ver == 2)
            {
                size = (data[p + 3] << 16) | (data[p + 4] << 8) | data[p + 5];
            }
            else if (ver == 4)
            {
                size = (data[p + 4] << 21) | (data[p + 5] << 14) | (data[p + 6] << 7) | data[p + 7];
            }
            else
            {
                size = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 4));
            }

            if (ver >= 3) fl = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p + 8));
            p += headerSize;
            if (size <= 0 || p + size > data.Length) break;
            var body = data.AsSpan(p, size);
            p += size;

            if (ver == 4)
            {
                // Version 4 frame flags: 0x01 prefixes a 4-byte data length, 0x02 means the frame
                // is unsynchronised, and 0x08 or 0x04 mean compressed or encrypted frames, which
                // are skipped.
                if ((fl & 0x01) != 0 && body.Length >= 4) body = body[4..]; // data length indicator
                if ((fl & 0x02) != 0) body = RemoveUnsync(body.ToArray());
                if ((fl & (0x08 | 0x04)) != 0) continue; // compressed / encrypted
            }
            else if (ver == 3 && (fl & 0xC0) != 0)
            {
                // In version 3, 0x80 and 0x40 mark compressed or encrypted frames, which are
                // skipped.
                continue;
            }

            switch (id)
            {
                case "TIT2" or "TT2": r.Title ??= Id3Text(body); break;
                case "TPE1" or "TP1": r.Artist ??= Id3Text(body); break;
                case "TPE2" or "TP2": r.AlbumArtist ??= Id3Text(body); break;
                case "TALB" or "TAL": r.Album ??= Id3Text(body); break;
                case "TRCK" or "TRK": r.Track ??= ParseNumber(Id3Text(body)); break;
                case "TPOS" or "TPA": r.Disc ??= ParseNumber(Id3Text(body)); break;
                case "TYER" or "TDRC" or "TYE": r.Year ??= ParseYear(Id3Text(body)); break;
                case "TLEN" or "TLE":
                    string? txt = Id3Text(body);
                    // The length frame holds milliseconds, so 215000 becomes 215 seconds.
                    if (double.TryParse(txt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ms) && ms > 0)
                        r.Duration ??= ms / 1000;
                    break;
                case "APIC" or "PIC":
                    r.HasCover = true;
                    if (wantCover && cover == null) cover = Id3Picture(body, id == "PIC");
                    break;
            }
        }
    }

    /// <summary>
    /// An ID3v1 tag is the last 128 bytes starting with TAG, with fixed Latin-1 fields padded with
    /// zeros or spaces; a zero at 125 followed by a non-zero byte at 126 holds the track number.
    /// </summary>
    private static void ProbeId3v1(FileStream fs, ProbeResult r)
    {
        if (fs.Length < 128) return;
        fs.Position = fs.Length - 128;
        var b = new byte[128];
        fs.ReadExactly(b);
        if (b[0] != (byte)'T' || b[1] != (byte)'A' || b[2] != (byte)'G') return;
        string S(int o, int l) => Encoding.Latin1.GetString(b, o, l).Trim('\0', ' ');
        r.Title ??= NullIfEmpty(S(3, 30));
        r.Artist ??= NullIfEmpty(S(33, 30));
        r.Album ??= NullIfEmpty(S(63, 30));
        r.Year ??= ParseYear(S(93, 4));
        if (b[125] == 0 && b[126] != 0) r.Track ??= b[126];
    }

    /// <summary>
    /// Undoes unsynchronisation by dropping each 0x00 that follows a 0xFF, so FF 00 E0 becomes FF
    /// E0.
    /// </summary>
    private static byte[] RemoveUnsync(byte[] data)
    {
        var o = new List<byte>(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            o.Add(data[i]);
            if (data[i] == 0xFF && i + 1 < data.Length && data[i + 1] == 0x00) i++;
        }

        return o.ToArray();
    }

    /// <summary>
    /// The first byte selects the text encoding; the text is cut at the first NUL, so only the
    /// first of several values is kept, and a blank result becomes null.
    /// </summary>
    private static string? Id3Text(ReadOnlySpan<byte> body)
    {
        if (body.Length < 2) return null;
        string s = DecodeText(body[0], body.Slice(1));
        int nul = s.IndexOf('\0');
        if (nul >= 0) s = s[..nul];
        return NullIfEmpty(s.Trim());
    }

    /// <summary>
    /// Encoding 0 and any unknown value decode as Latin-1, 1 as UTF-16 with an optional byte-order
    /// mark, 2 as UTF-16 big-endian and 3 as UTF-8.
    /// </summary>
    private static string DecodeText(byte encoding, ReadOnlySpan<byte> b) => encoding switch
    {
        1 => b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF
            ? Encoding.BigEndianUnicode.GetString(b[2..])
            : b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE
                ? Encoding.Unicode.GetString(b[2..])
                : Encoding.Unicode.GetString(b), // UTF-16 without BOM: assume LE
        2 => Encoding.BigEndianUnicode.GetString(b),
        3 => Encoding.UTF8.GetString(b),
        _ => Encoding.Latin1.GetString(b),
    };

    /// <summary>
    /// APIC holds an encoding byte, a NUL-terminated MIME type, a picture type byte, a description
    /// ended by a NUL of the encoding's width, then the image; version 2.2 PIC has a 3-letter
    /// format instead of the MIME type.
    /// </summary>
    private static (byte[] Data, string Type)? Id3Picture(ReadOnlySpan<byte> body, bool v22)
    {
        if (body.Length < 6) return null;
        byte enc = body[0];
        int p = 1;
        string mime;
        if (v22)
        {
            string fmt = Encoding.ASCII.GetString(body.Slice(1, 3)).ToUpperInvariant();
            mime = fmt == "PNG" ? "image/png" : "image/jpeg";
            p = 4;
        }
        else
        {
            int nul = body[p..].IndexOf((byte)0);
            if (nul < 0) return null;
            mime = Encoding.ASCII.GetString(body.Slice(p, nul)).ToLowerInvariant();
            p += nul + 1;
        }

        p += 1; // picture type
        // In the UTF-16 encodings the description ends at a pair of zero bytes on a 2-byte
        // boundary, so it is scanned two bytes at a time.
        if (enc is 1 or 2)
        {
            while (p + 1 < body.Length && (body[p] != 0 || body[p + 1] != 0)) p += 2;
            p += 2;
        }
        else
        {
            while (p < body.Length && body[p] != 0) p++;
            p += 1;
        }

        if (p >= body.Length) return null;
        // MIME values that are not image/ types, such as a bare png, are mapped to PNG or JPEG,
        // and image/jpg is normalised to image/jpeg.
        if (!mime.StartsWith("image/"))
            mime = mime.Contains("png") ? "image/png" : "image/jpeg";
        if (mime == "image/jpg") mime = "image/jpeg";
        return (body[p..].ToArray(), mime);
    }

    #endregion

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Only the leading digits are parsed, so "5/12" gives 5; zero, a leading non-digit or too many
    /// digits give null.
    /// </summary>
    private static int? ParseNumber(string? s)
        => s != null && int.TryParse(new string(s.TakeWhile(char.IsDigit).ToArray()), out int n) && n > 0 ? n : null;

    /// <summary>
    /// Uses the first four characters, so "2019-05-01" gives 2019; only years from 1001 to 2999 are
    /// accepted.
    /// </summary>
    private static int? ParseYear(string? s)
        => s != null && s.Length >= 4 && int.TryParse(s[..4], out int y) && y is > 1000 and < 3000 ? y : null;

    /// <summary>
    /// Walks MP4 boxes within a range of the shared buffer, yielding each box's type and payload
    /// range after its header. A 64-bit size is read only when 16 bytes remain, otherwise size 1
    /// fails the header test; size 0 runs to the end of the range; a box smaller than its header or
    /// past the range ends the walk.
    /// </summary>
    private readonly struct Mp4Reader
    {
        private readonly byte[] _d;
        public Mp4Reader(byte[] data) => _d = data;

        public IEnumerable<(string Type, (int Start, int Len))> Children(int start, int len)
        {
            var b = _d;
            int p = start, end = start + len;
            while (p + 8 <= end)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
                string type = Encoding.Latin1.GetString(b, p + 4, 4);
                int hdr = 8;
                if (size == 1 && p + 16 <= end)
                {
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(p + 8));
                    hdr = 16;
                }
                else if (size == 0)
                {
                    size = end - p;
                }

                if (size < hdr || p + size > end) yield break;
                yield return (type, (p + hdr, (int)size - hdr));
                p += (int)size;
            }
        }
    }
}
