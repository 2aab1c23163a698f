using System.Text.RegularExpressions;

namespace AILauncher.Core;

/// <summary>Precompiled regular expressions for input validation without ReDoS risk.</summary>
public static partial class AilRegex
{
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.CultureInvariant)]
    public static partial Regex InstanceName();

    [GeneratedRegex(@"^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant)]
    public static partial Regex Sha256Hex();
}
