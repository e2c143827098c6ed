using System.IO.Compression;
using System.Text;

namespace Patcher.Services;

/// <summary>
/// Minimal read-only GRF 0x200 reader, just enough to look files up by their exact path —
/// encrypted entries (0x2/0x4) are not handled.
/// </summary>
internal sealed class GrfArchive : IDisposable
{
    // Magic text at the start of every GRF file.
    private static readonly byte[] Signature = Encoding.ASCII.GetBytes("Master of Magic");

    // Magic (15) + key (15) + index offset u32 + seed u32 + file count u32 + version u32.
    private const int HeaderLength = 46;

    private readonly record struct Entry(
        uint CompressedAligned,   // byte count of the zlib data as stored on disk
        uint RealSize,            // byte count after decompressing
        byte Flags,               // 1 = file, 2 = encrypted, 4 = encrypted header
        uint Offset);             // position of the data, counted from the end of the header

    private readonly FileStream _stream;
    /// <summary>
    /// Keys are '/'-separated and compared case-insensitively; a later duplicate path overwrites an
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    private GrfArchive(FileStream stream) => _stream = stream;

    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// Returns null if the file is not a readable archive rather than throwing — the
    /// caller decides what to do when the GRF on disk is stale or corrupt.
    /// </summary>
    public static GrfArchive? Open(string path)
    {
        FileStream? stream = null;
        try
        {
            // Read-only; the archive is never written.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

            var header = new byte[HeaderLength];
            // Anything shorter than the 46-byte header is rejected.
            if (stream.Read(header, 0, HeaderLength) != HeaderLength)
            {
                stream.Dispose();
                return null;
            }

            // Only the 15 magic bytes are compared; the key bytes at 15..29 are never read.
            for (int i = 0; i < Signature.Length; i++)
            {
                if (header[i] != Signature[i])
                {
                    stream.Dispose();
                    return null;
                }
            }

            // Field positions follow the header layout: 15 + 15 = 30 for the index offset, then
            // 34, 38 and 42.
            var indexOffset = BitConverter.ToUInt32(header, 30);
            var seed        = BitConverter.ToUInt32(header, 34);
            var rawCount    = BitConverter.ToUInt32(header, 38);
            var version     = BitConverter.ToUInt32(header, 42);

            // Only GRF version 0x200 is understood.
            if (version != 0x200)
            {
                stream.Dispose();
                return null;
            }

            // Like entry offsets, the index offset counts from the end of the 46-byte header.
            stream.Seek(HeaderLength + indexOffset, SeekOrigin.Begin);

            var prefix = new byte[8];
            // The table starts with two u32 values. Only the first, the packed size, is used; the
            // packed bytes follow.
            stream.ReadExactly(prefix, 0, 8);
            var packedSize = BitConverter.ToInt32(prefix, 0);
            var packed = new byte[packedSize];
            stream.ReadExactly(packed, 0, packedSize);
            var table = Inflate(packed);

            // The stored count is offset by seed plus 7; seed 0 and rawCount 107 give 100 entries.
            // If the subtraction wraps, the cast can go negative and no entries are parsed.
            var expectedEntries = (int)(rawCount - seed) - 7;
            // From here the archive owns the stream. If ParseTable throws, the catch below still
            // disposes it.
            var archive = new GrfArchive(stream);
            archive.ParseTable(table, expectedEntries);
            return archive;
        }
        catch
        {
            stream?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// This stops at the expected count, at the end of the table, or at a truncated record. The
    /// entries read up to that point are kept.
    /// </summary>
    private void ParseTable(byte[] table, int expected)
    {
        int p = 0, n = 0;
        while (p < table.Length && n < expected)
        {
            // Each path is null-terminated; if no terminator remains, the table has ended.
            int sep = Array.IndexOf(table, (byte)0, p);
            if (sep < 0)
                break;

            // Latin1 maps every byte to exactly one char, so any byte sequence decodes.
            var path = Encoding.Latin1.GetString(table, p, sep - p).Replace('\\', '/');
            p = sep + 1;

            // Each record: compressedSize (u32) + compressedAligned (u32) + realSize (u32) + flags (u8) + offset (u32).
            if (p + 4 + 4 + 4 + 1 + 4 > table.Length)
                break;

            // Offset p holds the compressed size, which is skipped.
            var compressedAligned = BitConverter.ToUInt32(table, p + 4);
            var realSize = BitConverter.ToUInt32(table, p + 8);
            var flags = table[p + 12];
            var offset = BitConverter.ToUInt32(table, p + 13);
            p += 4 + 4 + 4 + 1 + 4;
            // Counted before the flag check, so non-file entries still use up the expected count.
            n++;

            // Flag 1 is "file"; other entries are counted but not kept.
            if ((flags & 1) != 0)
                _entries[path] = new Entry(compressedAligned, realSize, flags, offset);
        }
    }

    /// <summary>
    /// Extracts one file by its exact archive path (case-insensitive, '/' or '\\').
    /// Returns null rather than throwing for a missing path or a file type this
    /// reader does not handle (encrypted entries), so a caller can
    /// decide what "missing" means for that member rather than failing the whole
    /// archive over one entry.
    /// </summary>
    public byte[]? Read(string path)
    {
        var key = path.Replace('\\', '/');
        if (!_entries.TryGetValue(key, out var entry))
            return null;
        if ((entry.Flags & (2 | 4)) != 0)                       // encrypted — not supported
            return null;

        try
        {
            // Every Read moves the one shared stream position, so calls on one instance must not
            // overlap.
            _stream.Seek(HeaderLength + entry.Offset, SeekOrigin.Begin);
            var block = new byte[entry.CompressedAligned];
            _stream.ReadExactly(block, 0, block.Length);
            return Inflate(block);
        }
        catch
        {
            // A failure on one entry returns null and leaves the other entries readable.
            return null;
        }
    }

    /// <summary>
    /// Raw zlib (2-byte header + deflate + 4-byte Adler-32), which is how GRF stores each
    /// entry — .NET's ZLibStream expects exactly that framing.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }
}
