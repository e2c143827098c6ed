using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Patcher.Models;

namespace Patcher.Services;

/// <summary>
/// One file the manifest vouched for.
/// </summary>
public sealed class IntegrityEntry
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>
/// The integrity.dat file as it sits on disk.
/// </summary>
public sealed class IntegrityBaselineDocument
{
    public string Version { get; set; } = "";
    public string WrittenUtc { get; set; } = "";
    public List<IntegrityEntry> Files { get; set; } = new();
    public string Signature { get; set; } = "";
}

/// <summary>
/// A checksum of every protected file, written when this copy of the game was
/// known good: at the end of a completed patch. Later launches compare against it.
///
/// The file is signed so that a truncated or edited copy is rejected instead of
/// vouching for altered game files.
/// </summary>
internal static class IntegrityBaseline
{
    public const string FileName = "integrity.dat";

    // Fixed and shared by every installation: the signature catches truncated or
    // edited files, not a determined reimplementation of this program.
    private const string Secret = "REPLACE_WITH_INTEGRITY_SECRET";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Records the checksums of everything the manifest protects.
    /// </summary>
    public static void Save(PatchManifest manifest, string gameRoot)
    {
        // Paths are normalised before sorting, so the order matches CanonicalForm's ordinal sort.
        // Hashes are lower-cased so later comparisons do not depend on the manifest's casing.
        var files = manifest.Files
            .Where(f => IntegrityCheck.IsProtected(f.Path))
            .Select(f => new IntegrityEntry
            {
                Path = Normalise(f.Path),
                Sha256 = f.Sha256.ToLowerInvariant(),
                Size = f.Size,
            })
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ToList();

        // Load rejects an empty file list anyway. Any existing baseline is left untouched.
        if (files.Count == 0)
        {
            // Retrying cannot help: this manifest will say the same thing next time.
            ErrorLogger.Log(
                $"Not writing {FileName}: manifest '{manifest.Version}' lists no protected files.",
                new InvalidDataException("No protected files in manifest."));
            return;
        }

        var document = new IntegrityBaselineDocument
        {
            Version = manifest.Version,
            WrittenUtc = DateTime.UtcNow.ToString("O"),
            Files = files,
        };
        // Signature is not part of the canonical form, so it can be set last over the final
        // contents.
        document.Signature = Sign(document);

        // Written to a .part file first, then moved over the old one.
        var path = Path.Combine(gameRoot, FileName);
        // Readers see either the old file or the complete new one. Exceptions here propagate to
        // the caller.
        var temp = path + ".part";
        File.WriteAllText(temp, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    public static IntegrityBaselineDocument? Load(string gameRoot)
    {
        var path = Path.Combine(gameRoot, FileName);
        // A missing file returns null without logging.
        if (!File.Exists(path))
            return null;

        try
        {
            var document = JsonSerializer.Deserialize<IntegrityBaselineDocument>(File.ReadAllText(path));
            if (document is null || document.Files.Count == 0)
                return null;

            // Sign returns upper-case hex, so the stored value is compared case-insensitively.
            if (!string.Equals(Sign(document), document.Signature, StringComparison.OrdinalIgnoreCase))
            {
                ErrorLogger.Log(
                    "integrity.dat failed its signature check and was ignored.",
                    new InvalidDataException("Integrity baseline signature mismatch."));
                return null;
            }

            return document;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read " + FileName + ".", ex);
            return null;
        }
    }

    /// <summary>
    /// What actually gets signed: sorted by path and joined with a fixed separator, so
    /// the signature cannot drift with serializer settings, culture, or the order
    /// files happen to appear in. The version and timestamp are included as well.
    /// </summary>
    public static string CanonicalForm(IntegrityBaselineDocument document)
    {
        var builder = new StringBuilder();
        // Version "5", one file "data.grf" with hash "ab" and size 10 gives
        // "5|<WrittenUtc>|data.grf:ab:10".
        builder.Append(document.Version).Append('|').Append(document.WrittenUtc);
        foreach (var f in document.Files.OrderBy(f => f.Path, StringComparer.Ordinal))
            builder.Append('|').Append(f.Path).Append(':').Append(f.Sha256).Append(':').Append(f.Size.ToString(CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>
    /// HMAC-SHA256 over the UTF-8 canonical form, returned as 64 upper-case hex characters.
    /// </summary>
    private static string Sign(IntegrityBaselineDocument document)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(CanonicalForm(document))));
    }

    // Normalise, whatever slash the manifest or the caller used, and never rooted.
    public static string Normalise(string path) => path.Replace('/', '\\').TrimStart('\\');
}
