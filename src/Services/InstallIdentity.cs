using System.Security.Cryptography;
using System.Text;

namespace Patcher.Services;

/// <summary>
/// A stable identifier for this exact installation.
///
/// Derived from the launcher's folder rather than stored in a file that could be
/// deleted to reset it. The path is hashed so the value does not reveal the Windows
/// account or the machine it lives on.
/// </summary>
internal static class InstallIdentity
{
    public static string Hash { get; } = Compute();

    private static string Compute()
    {
        // Lower-casing and dropping the trailing separator make "C:\Game\" and "c:\game" give the
        // same value.
        var normalised = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory).ToLowerInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalised));
        // The 16 hex characters are the first 8 bytes of the digest. Moving the folder changes the
        // value.
        return Convert.ToHexString(digest)[..16];
    }
}
