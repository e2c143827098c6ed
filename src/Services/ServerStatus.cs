using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using MySqlConnector;
using Patcher.Models;

namespace Patcher.Services;

/// <summary>
/// ServerTime is the local machine's clock when the query finishes, not a value read from the
/// server.
/// </summary>
public sealed record ServerStatus(bool Online, int PlayerCount, DateTime ServerTime);

public sealed class ServerStatusService : IDisposable
{
    /// <summary>
    /// This client is used only for the status API call, and its 5-second timeout bounds each
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly SkinConfig _skin;
    private bool _clientInfoLoaded;
    private string _clientInfoAddress = "127.0.0.1";
    private int _clientInfoPort = 6900;

    public ServerStatusService(SkinConfig skin)
    {
        _skin = skin;
    }

    public string ProfileName => ActiveProfile?.Name ?? "Local";

    public string Endpoint => $"{ProbeAddress}:{ProbePort}";

    /// <summary>
    /// The profile whose name matches ActiveServerProfile, ignoring case, is chosen; failing that,
    /// the first profile; with no profiles at all, null.
    /// </summary>
    private ServerStatusProfile? ActiveProfile =>
        _skin.StatusServerProfiles.FirstOrDefault(p =>
            string.Equals(p.Name, _skin.ActiveServerProfile, StringComparison.OrdinalIgnoreCase)) ??
        _skin.StatusServerProfiles.FirstOrDefault();

    private string ProbeAddress => !string.IsNullOrWhiteSpace(ActiveProfile?.Address)
        ? ActiveProfile.Address
        : _clientInfoAddress;

    /// <summary>
    /// A profile port of 0 or less defers to clientinfo.xml, e.g. Port 0 with a clientinfo port of
    /// 6121 probes 6121.
    /// </summary>
    private int ProbePort => ActiveProfile is { Port: > 0 } profile ? profile.Port : _clientInfoPort;

    public async Task<ServerStatus> QueryAsync(CancellationToken token)
    {
        EnsureClientInfoLoaded();
        var reachable = await IsReachableAsync(token);
        // An unreachable server skips the count and reports 0 players.
        var players = reachable ? await GetOnlinePlayerCountAsync(token) : 0;
        return new ServerStatus(reachable, players, DateTime.Now);
    }

    private void EnsureClientInfoLoaded()
    {
        if (_clientInfoLoaded)
        {
            return;
        }

        // The flag is set before reading, so a missing or broken file is tried once per instance
        // rather than on every query.
        _clientInfoLoaded = true;

        var resolvedPath = ResolveClientInfoPath(_skin.ClientInfoPath);
        if (resolvedPath is null)
        {
            return;
        }

        try
        {
            // clientinfo.xml is EUC-KR (default codepage 949); .NET ships without that
            // encoding registered, which would otherwise garble a Korean <desc>.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            var xml = XDocument.Load(resolvedPath);
            var connection = xml.Root?.Element("connection");
            var address = connection?.Element("address")?.Value.Trim();
            var port = connection?.Element("port")?.Value.Trim();

            if (!string.IsNullOrWhiteSpace(address))
            {
                _clientInfoAddress = address;
            }

            // A missing or non-numeric port keeps 6900.
            if (int.TryParse(port, out var parsedPort))
            {
                _clientInfoPort = parsedPort;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read clientinfo.xml.", ex);
        }
    }

    // An absolute path is used verbatim. A relative one is searched for starting at
    // AppContext.BaseDirectory and walking up through its parent directories.
    private static string? ResolveClientInfoPath(string configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            return null;
        }

        if (Path.IsPathRooted(configured))
        {
            if (File.Exists(configured))
            {
                return configured;
            }

            ErrorLogger.Log($"clientinfo.xml not found at '{configured}'.");
            return null;
        }

        // Example: with base C:\Game\Patcher\ and "clientinfo.xml", this checks
        // C:\Game\Patcher\clientinfo.xml, then C:\Game\clientinfo.xml, then C:\clientinfo.xml, and
        // returns the first that exists.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.GetFullPath(Path.Combine(dir.FullName, configured));
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        ErrorLogger.Log($"clientinfo.xml not found: '{configured}' relative to '{AppContext.BaseDirectory}' or any parent directory.");
        return null;
    }

    private async Task<bool> IsReachableAsync(CancellationToken token)
    {
        try
        {
            using var client = new TcpClient();
            // The linked source ends the connect after three seconds or when the caller cancels,
            // whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await client.ConnectAsync(ProbeAddress, ProbePort, timeout.Token);
            return client.Connected;
        }
        catch
        {
            // Timeout, caller cancellation, a refused connection and name-resolution errors are
            // all reported as unreachable.
            return false;
        }
    }

    private async Task<int> GetOnlinePlayerCountAsync(CancellationToken token)
    {
        // With no profile configured the count is 0, even when the clientinfo.xml endpoint
        // answered.
        var profile = ActiveProfile;
        if (profile is null)
        {
            return 0;
        }

        // A configured API URL takes precedence; the database is used only without one.
        if (!string.IsNullOrWhiteSpace(profile.ApiUrl))
        {
            return await GetOnlinePlayerCountFromApiAsync(profile.ApiUrl, token);
        }

        return await GetOnlinePlayerCountFromDbAsync(profile.DbConnectionString, token);
    }

    // Reads the online count from a JSON status endpoint; any failure counts as 0.
    private async Task<int> GetOnlinePlayerCountFromApiAsync(string apiUrl, CancellationToken token)
    {
        try
        {
            using var response = await Http.GetAsync(apiUrl, token);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);

            // Accept either field name, in this order.
            foreach (var field in new[] { "playersOnline", "online" })
            {
                // Example: {"playersOnline": 12, "online": 3} gives 12; a body with only "online":
                // 3 gives 3; neither field gives 0.
                if (document.RootElement.TryGetProperty(field, out var count) && count.TryGetInt32(out var value))
                {
                    return value;
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log($"Couldn't read online player count from '{apiUrl}'.", ex);
            return 0;
        }
    }

    private async Task<int> GetOnlinePlayerCountFromDbAsync(string connectionString, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return 0;
        }

        try
        {
            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync(token);

            int total;
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM `char` WHERE `online` = 1;";
                var result = await command.ExecuteScalarAsync(token);
                // The COUNT(*) result is converted with Convert.ToInt32.
                total = result is null or DBNull ? 0 : Convert.ToInt32(result);
            }

            // Add the AI adventurer count when its heartbeat is recent. The table is optional,
            // so a server without it keeps the plain character count.
            try
            {
                await using var command = connection.CreateCommand();
                // A row comes back only when the heartbeat is at most 60 seconds old. Example: 40
                // online characters plus online 5 with a 30-second-old heartbeat gives 45; at 90
                // seconds no row is returned and the total stays 40.
                command.CommandText =
                    "SELECT `online` FROM `cp_ai_adventurers` WHERE `id` = 1 AND TIMESTAMPDIFF(SECOND, `heartbeat`, NOW()) <= 60;";
                // A MySqlException here, such as a missing table, is swallowed below; any other
                // exception reaches the outer catch and the whole count becomes 0.
                var result = await command.ExecuteScalarAsync(token);
                if (result is not null and not DBNull)
                {
                    total += Convert.ToInt32(result);
                }
            }
            catch (MySqlException)
            {
            }

            return total;
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't read the online player count from the database.", ex);
            return 0;
        }
    }

    public void Dispose()
    {
        // HttpClient is static and shared; nothing to release per-instance.
    }
}
