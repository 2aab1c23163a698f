/*
 * Holds a snapshot of Tailscale remote access: online, enabled, tailnet URL and details.
 */
namespace AILauncher.Core.Networking;

public sealed record RemoteAccessStatus(bool TailscaleOnline, bool Enabled, string TailnetUrl, string Details);
