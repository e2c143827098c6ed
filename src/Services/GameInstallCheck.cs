namespace Patcher.Services;

/// <summary>
/// Confirms the folder is a game install the client can open.
/// </summary>
internal static class GameInstallCheck
{
    /// <summary>
    /// Tried in this order; the first one that exists is used.
    /// </summary>
    private static readonly string[] IniNames = { "DATA.ini", "data.ini" };

    private static readonly string[] RequiredArchives = { "data.grf", "rdata.grf" };
    private const string BgmFolderName = "BGM";

    /// <summary>
    /// Why the game cannot be started, or null if the install is complete.
    /// </summary>
    public static string? Describe(string gameDir)
    {
        // An empty or whitespace-only path also lands here.
        if (string.IsNullOrWhiteSpace(gameDir) || !Directory.Exists(gameDir))
            return "The game folder is missing:\r\n" + gameDir;

        var ini = IniNames.Select(name => Path.Combine(gameDir, name)).FirstOrDefault(File.Exists);
        if (ini is null)
            return "DATA.ini is missing from:\r\n" + gameDir;

        // Entries are ordered by their numeric DATA.ini key, not by line order.
        var archives = ParseDataIni(ini);
        if (archives.Count == 0)
            return "DATA.ini lists no game archives, so there is nothing to load:\r\n" + ini;

        // Entries may name a folder (e.g. "data/bootorg.gat") rather than a bare
        // archive, so check each folder DATA.ini points at — not just the game root.
        var missingFolders = archives
            .Select(entry => Path.GetDirectoryName(entry.Replace('\\', '/')) ?? "")
            .Where(folder => folder.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(folder => !Directory.Exists(Path.Combine(gameDir, folder)))
            .ToList();

        // Folders are compared case-insensitively and resolved under gameDir. A bare entry such as
        // "data.grf" has no folder, so it is not checked here.
        if (missingFolders.Count > 0)
            return $"DATA.ini points at '{string.Join("', '", missingFolders)}', " +
                   $"but that folder is not in:\r\n{gameDir}";

        // Each required archive is looked up first through the DATA.ini entries with that name,
        // then in the root and each listed folder.
        var missingArchives = RequiredArchives
            .Where(required => Locate(gameDir, archives, required) is null)
            .ToList();

        // One missing archive gives "The game archive rdata.grf is missing"; two give "archives
        // data.grf and rdata.grf are missing".
        if (missingArchives.Count > 0)
            return $"The game archive{(missingArchives.Count > 1 ? "s" : "")} {string.Join(" and ", missingArchives)} " +
                   $"{(missingArchives.Count > 1 ? "are" : "is")} missing from:\r\n{gameDir}";

        return null;
    }

    /// <summary>
    /// Problems that won't stop the game from starting, so the launcher still runs but the
    /// player is told something needs attention. Null when there's nothing to say.
    /// </summary>
    public static string? DescribeWarnings(string gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir) || !Directory.Exists(gameDir))
            return null;

        // Describe never checks this, so a missing BGM folder does not block launching.
        var bgm = Path.Combine(gameDir, BgmFolderName);
        if (!Directory.Exists(bgm))
            return "The BGM folder is missing from the game folder:\r\n" + bgm;

        return null;
    }

    // The archive can sit anywhere DATA.ini points, but defaults to the game root.
    private static string? Locate(string gameDir, List<string> archives, string fileName)
    {
        // First pass: an entry with a matching file name, for example "sub\data.grf" resolving to
        // gameDir/sub/data.grf. Backslashes become '/' so GetFileName splits on either slash
        // style.
        var byName = archives
            .Select(entry => entry.Replace('\\', '/'))
            .Where(entry => string.Equals(Path.GetFileName(entry), fileName, StringComparison.OrdinalIgnoreCase))
            .Select(entry => Path.Combine(gameDir, entry.Replace('/', Path.DirectorySeparatorChar)))
            .FirstOrDefault(File.Exists);
        if (byName is not null)
            return byName;

        // Fallback: the game root first (that is what the prepended ""), then every folder
        // DATA.ini mentions. For example, an entry "data/bootorg.gat" lets "data/rdata.grf" be
        // found.
        return archives
            .Select(entry => Path.GetDirectoryName(entry.Replace('\\', '/')) ?? "")
            .Where(folder => folder.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Prepend("")
            .Select(folder => Path.Combine(gameDir, folder, fileName))
            .FirstOrDefault(File.Exists);

    }

    /// <summary>
    /// Collects every non-comment entry listed in the [Data] section, in
    /// the order DATA.ini numbers them. Returns an empty list if there are none.
    /// </summary>
    private static List<string> ParseDataIni(string path)
    {
        // Keys are sorted numerically; a repeated key keeps the last value read.
        var entries = new SortedDictionary<int, string>();
        var inDataSection = false;

        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('['))
            {
                // Any other section header ends the [Data] section.
                inDataSection = line.Equals("[Data]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inDataSection)
                continue;

            var separator = line.IndexOf('=');
            if (separator < 0)
                continue;

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            // Non-numeric keys and empty values are skipped.
            if (int.TryParse(key, out var order) && value.Length > 0)
                entries[order] = value;
        }

        return entries.Values.ToList();
    }

}
