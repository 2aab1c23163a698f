/*
 * Shared test helpers: locating the checkout root, a temporary folder deleted on dispose, and a
 * loopback HTTP server that passes each request to a handler the test supplies.
 */
using System.Net;
using System.Net.Sockets;

namespace AILauncher.Tests;

public static class Repository
{
    /// <summary>The checkout's root folder, found upwards from the test's output folder.</summary>
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up one parent folder at a time until it finds a folder holding the stubs/ollama
        // file.
        while (!File.Exists(System.IO.Path.Combine(folder.FullName, "stubs", "ollama")))
            folder = folder.Parent!;
        return folder.FullName;
    }

    public static string App => System.IO.Path.Combine(Root, "src", "LauncherApp");
}

/// <summary>A folder of the test's own, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ailauncher-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which could block the
        // recursive delete below.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Path, recursive: true);
    }
}

/// <summary>An HTTP server on a free loopback port that answers with the test's handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, this call throws and the accept loop ends.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request runs on its own task, so a slow handler does not hold up accepting
                // the next request.
                _ = Task.Run(async () =>
                {
                    // The response is closed after the handler succeeds; if the handler throws,
                    // the response is aborted so the client sees a dropped connection.
                    try { await handler(context); context.Response.Close(); }
                    catch (Exception) { context.Response.Abort(); }
                });
            }
        });
    }

    public int Port { get; }

    public Uri Url(string path) => new($"http://127.0.0.1:{Port}{path}");

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system pick a free port, and the probe is stopped
        // so the listener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
