namespace Patcher.Models;

/// <summary>
/// A server the top bar can watch: the address probed for "online" and where the player count
/// comes from (a JSON API, else the game database).
/// </summary>
public sealed class ServerStatusProfile
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string ApiUrl { get; set; } = "";
    public string DbConnectionString { get; set; } = "";
}
