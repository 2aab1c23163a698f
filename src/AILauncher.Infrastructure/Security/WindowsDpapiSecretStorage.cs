using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using AILauncher.Core.Security;

namespace AILauncher.Infrastructure.Security;

/// <summary>Keeps each secret in its own file, encrypted with DPAPI for the current Windows user.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiSecretStorage(string directory) : ISecretStorageService
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("oblerel.secrets");

    public async Task SetAsync(string key, string secret, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(PathOf(key), encrypted, cancellationToken);
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken)
    {
        var path = PathOf(key);
        if (!File.Exists(path))
            return null;
        var encrypted = await File.ReadAllBytesAsync(path, cancellationToken);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
    }

    public Task RemoveAsync(string key, CancellationToken cancellationToken)
    {
        File.Delete(PathOf(key));
        return Task.CompletedTask;
    }

    private string PathOf(string key) =>
        Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".bin");
}
