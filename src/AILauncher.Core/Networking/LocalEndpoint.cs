/*
 * Describes local service endpoints and their status, builds HTTP URIs for them, and rejects an
 * endpoint whose address is not loopback or whose port falls outside 1–65535. The defaults put
 * each known service on the IPv4 loopback address with its own port.
 */
using System.Net;

namespace AILauncher.Core.Networking;

public sealed record LocalServerStatus(bool Running, bool OwnedByLauncher, Uri Endpoint, string Message);

public sealed record ServiceEndpoint(string Name, IPAddress Address, int Port)
{
    public Uri HttpUri(string path = "/") => new($"http://{Address}:{Port}{path}");

    public void EnsureSafeLocalBinding()
    {
        if (!IPAddress.IsLoopback(Address))
        {
            throw new InvalidOperationException($"{Name} must bind to loopback by default.");
        }

        if (Port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(Port));
        }
    }
}

public static class DefaultEndpoints
{
    public static ServiceEndpoint Ollama { get; } = new("Ollama", IPAddress.Loopback, 11434);
    public static ServiceEndpoint OpenWebUi { get; } = new("Open WebUI", IPAddress.Loopback, 3000);
    public static ServiceEndpoint ComfyUi { get; } = new("ComfyUI", IPAddress.Loopback, 8188);
    public static ServiceEndpoint LauncherApi { get; } = new("oblerel API", IPAddress.Loopback, 19434);
}
