/*
 * Shared helpers: TempDir gives each test a throwaway folder, TestHttpServer serves fixed bodies
 * over loopback HTTP and counts hits, Sha produces the lowercase SHA-256 hex that manifests carry,
 * and SyncProgress delivers progress reports synchronously.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Patcher.Tests;

/// <summary>
/// A folder under the system temp folder, removed with everything in it at the end of a test.
/// </summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "patcher-tests-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    public string Write(string relative, string content) => Write(relative, Encoding.UTF8.GetBytes(content));

    public string Write(string relative, byte[] content)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Creating the parent first lets a nested path such as a/b.txt be written in one call; the
        // full path is returned for the test to use.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        return full;
    }

    public void Dispose()
    {
        // An IOException, for example from a file still open, is swallowed so cleanup never fails
        // a test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// An HTTP server on 127.0.0.1 that answers each path from a table and counts the requests.
/// </summary>
internal sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _routes = new();
    private int _requests;

    public string BaseUrl { get; }
    public int Requests => Volatile.Read(ref _requests);

    public TestHttpServer()
    {
        // HttpListener needs an explicit port in its prefix, so FreePort picks one before the
        // listener starts.
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Serve(string path, string body) => Serve(path, Encoding.UTF8.GetBytes(body));

    public string Serve(string path, byte[] body)
    {
        // Locked because Serve runs on the test thread while ServeAsync reads routes on a pool
        // thread.
        lock (_routes)
            _routes[path] = body;
        return BaseUrl + path;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener this throws, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            // Counted before the lookup, so requests answered 404 count too.
            Interlocked.Increment(ref _requests);
            byte[]? body;
            lock (_routes)
                _routes.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out body);
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal static class Sha
{
    public static string Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // 32 hash bytes become 64 lowercase hex digits once the dashes are removed.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    public static string Hex(string text) => Hex(Encoding.UTF8.GetBytes(text));
}

/// <summary>
/// Reports on the calling thread, so every value is in by the time the awaited call returns.
/// </summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
