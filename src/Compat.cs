using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Patcher;

// What net48 lacks and the Polyfill package does not supply: the few framework members the
// launcher calls, written over what net48 already has.

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class FrameworkExtensions
{
    extension(Environment)
    {
        // Milliseconds from a monotonic clock; only differences between two readings are used.
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(HashAlgorithm algorithm)
    {
        // net48 hashes synchronously; the token is honoured between reads.
        public async Task<byte[]> ComputeHashAsync(Stream stream, CancellationToken ct)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                algorithm.TransformBlock(buffer, 0, read, null, 0);
            algorithm.TransformFinalBlock(buffer, 0, 0);
            return algorithm.Hash!;
        }
    }
}

/// <summary>
/// zlib framing (RFC 1950) for reading: skips the 2-byte header and inflates the deflate body;
/// the Adler-32 trailer is left unread. GrfArchive finds it through its parent namespace.
/// </summary>
internal sealed class ZLibStream : DeflateStream
{
    public ZLibStream(Stream stream, CompressionMode mode) : base(SkipHeader(stream), mode)
    {
    }

    private static Stream SkipHeader(Stream stream)
    {
        if (stream.ReadByte() < 0 || stream.ReadByte() < 0)
            throw new InvalidDataException("The zlib header is missing.");
        return stream;
    }
}
