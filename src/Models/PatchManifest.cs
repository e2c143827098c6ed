namespace Patcher.Models;

/// <summary>
/// The patch server's manifest.json: the game version it describes and every file of it.
/// </summary>
public sealed class PatchManifest
{
    public string Version { get; set; } = "";
    public List<PatchFileEntry> Files { get; set; } = new();
}

/// <summary>
/// One game file: its path under the game folder, where to download it, and what it must be.
/// </summary>
public sealed class PatchFileEntry
{
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>
/// Reported by PatchService after each block of a download and after each finished file.
/// </summary>
public sealed record PatchProgress(string CurrentFile, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal)
{
    // By bytes when the manifest lists sizes; a patch of zero-byte entries moves by files instead.
    public double Percent => BytesTotal > 0
        ? BytesDone * 100d / BytesTotal
        : FilesTotal > 0 ? FilesDone * 100d / FilesTotal : 0d;
}
