/*
 * Lists the accepted language codes and maps any input onto one of them.
 */
namespace AILauncher.Core.Localization;

public static class SupportedLanguages
{
    public const string English = "en";
    public const string Ukrainian = "uk";
    public const string Russian = "ru";

    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        English,
        Ukrainian,
        Russian
    };

    public static string Normalize(string language)
    {
        // Lookup ignores case; null or unknown input falls back to English.
        if (language is null || !All.Contains(language))
        {
            return English;
        }

        // Canonicalizes case, so "UK" becomes "uk".
        return language.ToLowerInvariant();
    }
}
