namespace Patcher.Models;

/// <summary>
/// The launcher-update manifest: the launcher's own files, laid out as they sit beside the exe.
/// </summary>
public sealed class UiManifest
{
    public string Version { get; set; } = "";
    public string Note { get; set; } = "";
    public List<UiFileEntry> Files { get; set; } = new();
}

public sealed class UiFileEntry
{
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
