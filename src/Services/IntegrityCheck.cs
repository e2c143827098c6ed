using Patcher.Models;

namespace Patcher.Services;

/// <summary>
/// The outcome of the pre-launch check. An empty Problem is clean; (null, "") means nothing was
/// checked.
/// </summary>
public sealed record IntegrityVerdict(IntegrityBaselineDocument? Baseline, string Problem)
{
    public bool IsClean => string.IsNullOrEmpty(Problem);
}

/// <summary>
/// Compares the game files against the signed baseline before the game starts.
/// </summary>
internal static class IntegrityCheck
{
    // The archives and programs the client loads; anything else (screenshots, settings) may change.
    private static readonly string[] ProtectedExtensions = { ".grf", ".exe", ".dll" };

    public static bool IsProtected(string path)
    {
        // Backslashes are not separators on every platform, so both slashes are made one first.
        var extension = Path.GetExtension(path.Replace('\\', '/'));
        return ProtectedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hashes every baseline file in full. HashCache is never consulted: a file swapped with its
    /// size and timestamp kept would pass it.
    /// </summary>
    public static async Task<IntegrityVerdict> VerifyAsync(IntegrityBaselineDocument baseline, string gameRoot, CancellationToken ct)
    {
        foreach (var entry in baseline.Files)
        {
            var info = new FileInfo(Path.Combine(gameRoot, entry.Path.Replace('\\', Path.DirectorySeparatorChar)));
            if (!info.Exists)
                return new IntegrityVerdict(baseline, entry.Path + " is missing.");

            // A size of 0 came from a manifest that skips the length check; the hash still decides.
            if ((entry.Size > 0 && info.Length != entry.Size) ||
                !string.Equals(await PatchService.ComputeSha256Async(info.FullName, ct), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                return new IntegrityVerdict(baseline, entry.Path + " was modified.");
        }

        return new IntegrityVerdict(baseline, "");
    }
}
