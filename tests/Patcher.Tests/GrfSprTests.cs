/*
 * Builds GRF archives and SPR sprites byte by byte in memory and checks how GrfArchive and
 * SprReader read them. GrfArchive must find an entry by its path whatever the slash direction and
 * letter case. SprReader must decode raw and run-length frames through the palette. Grf compresses
 * each file with Zlib into a body and adds a zlib-packed entry table. Spr wraps frames that Frame
 * encodes. Malformed input of either kind must give null rather than throw.
 */
using System.IO.Compression;
using System.Text;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class GrfSprTests
{
    /// <summary>
    /// Opaque colours matching palette entries 1 and 2 of every Spr built below.
    /// </summary>
    private static readonly Color Red = Color.FromArgb(255, 255, 0, 0);
    private static readonly Color Blue = Color.FromArgb(255, 0, 0, 255);

    /// <summary>zlib framing: a 2-byte header, the deflate body, then Adler-32 big-endian.</summary>
    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        using (var deflate = new DeflateStream(output, CompressionMode.Compress, leaveOpen: true))
            deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        // Adler-32 over the uncompressed bytes, modulo 65521. For the single byte 1, a ends at 2
        // and b at 2, so the trailer is 00 02 00 02.
        foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
        var adler = (b << 16) | a;
        output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
        return output.ToArray();
    }

    /// <summary>A GRF 0x200 holding each file at its archive path (backslash-separated, as the client writes them).</summary>
    private static byte[] Grf(params (string Path, byte[] Data)[] files)
    {
        var body = new MemoryStream();
        var table = new MemoryStream();
        var writer = new BinaryWriter(table);
        // Each table entry holds the zero-terminated name, the packed length twice, the unpacked
        // length, a flag byte of 1 and an offset. The offset locates the packed bytes within the
        // body and is the body's length before they are appended.
        foreach (var (path, data) in files)
        {
            var packed = Zlib(data);
            writer.Write(Encoding.ASCII.GetBytes(path));
            writer.Write((byte)0);
            writer.Write(packed.Length);
            writer.Write(packed.Length);
            writer.Write(data.Length);
            writer.Write((byte)1);
            writer.Write((uint)body.Length);
            body.Write(packed, 0, packed.Length);
        }
        var packedTable = Zlib(table.ToArray());
        const uint seed = 3;

        var grf = new MemoryStream();
        var w = new BinaryWriter(grf);
        // The 15-character signature plus 15 zero bytes fills 30 bytes. Then come the table
        // offset, the seed, the count field and the version. The table offset equals the body's
        // length because the table comes right after the body.
        w.Write(Encoding.ASCII.GetBytes("Master of Magic"));
        w.Write(new byte[15]);
        w.Write((uint)body.Length);
        w.Write(seed);
        // For two files the count field holds 2 + 3 + 7 = 12.
        w.Write((uint)files.Length + seed + 7);
        w.Write(0x200u);
        w.Write(body.ToArray());
        // The table block starts with its packed length and its unpacked length, followed by the
        // packed table itself.
        w.Write(packedTable.Length);
        w.Write((int)table.Length);
        w.Write(packedTable);
        return grf.ToArray();
    }

    /// <summary>An SPR with the given indexed frames (already encoded) and a palette where 1 is red and 2 is blue.</summary>
    private static byte[] Spr(byte major, byte minor, params byte[][] frames)
    {
        var spr = new MemoryStream();
        var w = new BinaryWriter(spr);
        w.Write(Encoding.ASCII.GetBytes("SP"));
        // The minor version byte is written before the major one. In these tests minor 0 goes with
        // raw frames and minor 1 with run-length frames.
        w.Write(minor);
        w.Write(major);
        w.Write((ushort)frames.Length);
        // From minor 1 on, the header carries a second ushort count, written as zero here.
        if (minor >= 1)
            w.Write((ushort)0);
        foreach (var frame in frames)
            w.Write(frame);
        // The palette has 256 entries of four bytes. Entry 1's first byte and entry 2's third byte
        // are set to 255, giving red and blue. The fourth byte stays zero, yet the assertions
        // expect both colours to be fully opaque.
        var palette = new byte[1024];
        palette[4] = 255;
        palette[10] = 255;
        w.Write(palette);
        return spr.ToArray();
    }

    private static byte[] Frame(ushort width, ushort height, byte[] pixels, bool runLength)
    {
        var frame = new MemoryStream();
        var w = new BinaryWriter(frame);
        w.Write(width);
        w.Write(height);
        // A run-length frame carries its encoded byte count after its width and height, which is
        // what lets a reader step past it.
        if (runLength)
            w.Write((ushort)pixels.Length);
        w.Write(pixels);
        return frame.ToArray();
    }

    [Fact]
    public void Grf_ReadsAnEntryByEitherSlashAndAnyCase()
    {
        using var dir = new TempDir();
        var cursor = Spr(2, 0, Frame(2, 2, new byte[] { 0, 1, 2, 0 }, runLength: false));
        var path = dir.Write("data.grf", Grf(("data\\sprite\\cursors.spr", cursor), ("data\\other.txt", new byte[] { 7 })));

        using var archive = GrfArchive.Open(path);

        Assert.NotNull(archive);
        Assert.Equal(cursor, archive!.Read("data/sprite/cursors.spr"));
        // Upper case and backslashes still find the entry stored as data\sprite\cursors.spr.
        Assert.Equal(cursor, archive.Read("DATA\\Sprite\\CURSORS.SPR"));
        Assert.Equal(new byte[] { 7 }, archive.Read("data/other.txt"));
        Assert.Null(archive.Read("data/sprite/missing.spr"));
    }

    [Fact]
    public void Grf_NotAnArchive_GivesNull()
    {
        using var dir = new TempDir();
        var bad = Grf(("a.txt", new byte[] { 1 }));
        // Changing the first signature byte means the file is no longer recognised as a GRF.
        bad[0] = (byte)'X';

        Assert.Null(GrfArchive.Open(dir.Write("bad.grf", bad)));
        // Ten zero bytes are too short to hold the header.
        Assert.Null(GrfArchive.Open(dir.Write("short.grf", new byte[10])));
    }

    [Fact]
    public void Spr_RawFrame_UsesThePaletteWithIndexZeroTransparent()
    {
        using var frame = SprReader.DecodeFrame(Spr(2, 0, Frame(2, 2, new byte[] { 0, 1, 2, 0 }, runLength: false)), 0);

        Assert.NotNull(frame);
        Assert.Equal(0, frame!.GetPixel(0, 0).A);
        // Raw pixels go row by row, so index 1 lands at (1,0) and index 2 at (0,1).
        Assert.Equal(Red, frame.GetPixel(1, 0));
        Assert.Equal(Blue, frame.GetPixel(0, 1));
    }

    [Fact]
    public void Spr_RunLengthFrame_IsFoundAfterTheFramesBeforeIt()
    {
        // 3x2 pixels 0 0 1 / 2 0 0: two zeros, a 1, a 2, then two zeros.
        var first = Frame(1, 1, new byte[] { 2 }, runLength: true);
        var second = Frame(3, 2, new byte[] { 0, 2, 1, 2, 0, 2 }, runLength: true);

        // Frame 1 can only be reached by skipping all of frame 0. That is 4 bytes of size, the
        // 2-byte count and 1 data byte.
        using var frame = SprReader.DecodeFrame(Spr(2, 1, first, second), 1);

        Assert.NotNull(frame);
        Assert.Equal(new Size(3, 2), frame!.Size);
        Assert.Equal(0, frame.GetPixel(1, 0).A);
        Assert.Equal(Red, frame.GetPixel(2, 0));
        Assert.Equal(Blue, frame.GetPixel(0, 1));
        Assert.Equal(0, frame.GetPixel(2, 1).A);
    }

    [Fact]
    public void Spr_BadSignatureOrFrameIndex_GivesNull()
    {
        var spr = Spr(2, 0, Frame(1, 1, new byte[] { 1 }, runLength: false));

        // The sprite holds one frame, so index 1 is out of range.
        Assert.Null(SprReader.DecodeFrame(spr, 1));
        spr[0] = (byte)'X';
        Assert.Null(SprReader.DecodeFrame(spr, 0));
    }
}
