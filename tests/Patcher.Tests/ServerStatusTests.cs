/*
 * Checks the server status service against local endpoints: a loopback TCP listener answers the
 * reachability check, TestHttpServer serves status JSON, and a MariaDB database supplies player
 * rows. Each test builds a service through Service, whose profile list decides the address, port,
 * API URL or connection string, then awaits QueryAsync and inspects Online, PlayerCount or
 * Endpoint. xUnit makes a fresh instance per test, so each test gets its own listener.
 */
using System.Net;
using System.Net.Sockets;
using MySqlConnector;
using Patcher.Models;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class ServerStatusTests : IDisposable
{
    // The test's own database and user on the MariaDB server that the README's test command starts;
    // the admin login is root over the local socket.
    private const string Database = "patcher_status_test";
    private const string User = "patcher_test";
    private const string Password = "patcher-test-password";
    private const string AdminConnection = "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root;";

    /// <summary>
    /// Port 0 lets the operating system pick a free port; the listener never accepts, but
    /// connections still complete in its backlog, so connecting to GameServerPort succeeds.
    /// </summary>
    private readonly TcpListener _gameServer = new(IPAddress.Loopback, 0);

    public ServerStatusTests() => _gameServer.Start();

    public void Dispose() => _gameServer.Stop();

    private int GameServerPort => ((IPEndPoint)_gameServer.LocalEndpoint).Port;

    /// <summary>
    /// The active name is "main" while the wanted profile is "Main", so these tests pass only if
    /// profiles match without regard to case; picking "other" would reach port 1 instead. An
    /// omitted port means the listener's port.
    /// </summary>
    private ServerStatusService Service(string apiUrl = "", string db = "", string address = "127.0.0.1", int? port = null, string clientInfo = "") =>
        new(new SkinConfig
        {
            ClientInfoPath = clientInfo,
            ActiveServerProfile = "main",
            StatusServerProfiles =
            {
                new ServerStatusProfile { Name = "other", Address = "127.0.0.1", Port = 1 },
                new ServerStatusProfile { Name = "Main", Address = address, Port = port ?? GameServerPort, ApiUrl = apiUrl, DbConnectionString = db },
            },
        });

    /// <summary>
    /// Runs one SQL text as root; several semicolon-separated statements go in one command, with
    /// values bound as parameters.
    /// </summary>
    private static async Task Admin(string sql, params (string Name, object Value)[] values)
    {
        await using var connection = new MySqlConnection(AdminConnection);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task PlayerCount_FromTheApi_ReadsEitherFieldName()
    {
        using var api = new TestHttpServer();

        var first = await Service(api.Serve("status.json", """{ "playersOnline": 1234 }""")).QueryAsync(CancellationToken.None);
        var second = await Service(api.Serve("status2.json", """{ "online": 4 }""")).QueryAsync(CancellationToken.None);

        Assert.True(first.Online);
        Assert.Equal(1234, first.PlayerCount);
        Assert.Equal(4, second.PlayerCount);
    }

    [Fact]
    public async Task PlayerCount_FromTheDatabase_AddsTheAdventurersOnlyWhileTheirHeartbeatIsFresh()
    {
        await Admin($"DROP DATABASE IF EXISTS {Database}; CREATE DATABASE {Database};" +
                    $"CREATE OR REPLACE USER '{User}'@'127.0.0.1' IDENTIFIED BY @password;" +
                    $"GRANT ALL PRIVILEGES ON {Database}.* TO '{User}'@'127.0.0.1';" +
                    $"CREATE TABLE {Database}.`char` (`char_id` INT AUTO_INCREMENT PRIMARY KEY, `name` VARCHAR(30), `online` TINYINT NOT NULL);" +
                    $"INSERT INTO {Database}.`char` (`name`, `online`) VALUES (@a, 1), (@b, 1), (@c, 0);",
            ("@password", Password), ("@a", "Alice"), ("@b", "Bram"), ("@c", "Cleo"));
        var service = Service(db: $"Server=127.0.0.1;Database={Database};User ID={User};Password={Password};");

        // Two of the three char rows have online = 1, so the count is 2 while no adventurer table
        // exists.
        Assert.Equal(2, (await service.QueryAsync(CancellationToken.None)).PlayerCount);

        await Admin($"CREATE TABLE {Database}.`cp_ai_adventurers` (`id` INT PRIMARY KEY, `online` INT NOT NULL, `heartbeat` DATETIME NOT NULL);" +
                    $"INSERT INTO {Database}.`cp_ai_adventurers` VALUES (1, @online, NOW());", ("@online", 5));
        // A fresh heartbeat adds the row's online value: 2 + 5 = 7.
        Assert.Equal(7, (await service.QueryAsync(CancellationToken.None)).PlayerCount);

        await Admin($"UPDATE {Database}.`cp_ai_adventurers` SET `heartbeat` = NOW() - INTERVAL 5 MINUTE WHERE `id` = @id;", ("@id", 1));
        // A heartbeat five minutes old no longer counts, leaving 2.
        Assert.Equal(2, (await service.QueryAsync(CancellationToken.None)).PlayerCount);
    }

    [Fact]
    public async Task OfflineServer_CountsZero_WithoutAskingForACount()
    {
        using var api = new TestHttpServer();
        // FreePort stops its probe before returning, so nothing listens on this port and the game
        // server looks offline.
        var service = Service(api.Serve("status.json", """{ "online": 9 }"""), port: TestHttpServer.FreePort());

        var status = await service.QueryAsync(CancellationToken.None);

        Assert.False(status.Online);
        Assert.Equal(0, status.PlayerCount);
        // Zero requests shows the count is never fetched once the endpoint check fails.
        Assert.Equal(0, api.Requests);
    }

    [Fact]
    public async Task ProfileWithoutAddressOrPort_UsesClientInfo()
    {
        using var dir = new TempDir();
        var clientInfo = dir.Write("clientinfo.xml",
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><clientinfo><connection><address>127.0.0.1</address><port>{GameServerPort}</port></connection></clientinfo>");
        // An empty address and port 0 should make the service take both from the connection block
        // of clientinfo.xml.
        var service = Service(address: "", port: 0, clientInfo: clientInfo);

        var status = await service.QueryAsync(CancellationToken.None);

        Assert.True(status.Online);
        Assert.Equal($"127.0.0.1:{GameServerPort}", service.Endpoint);
    }
}
