using System.Xml.Linq;

namespace AILauncher.Infrastructure.Diagnostics;

/// <summary>Checks that every language's Resources.resw beside the program has each en-US key with a value.</summary>
public static class LocalizationSmokeCheck
{
    private const string Reference = "en-US";

    public static void Run(string? baseDirectory = null)
    {
        var strings = Path.Combine(baseDirectory ?? AppContext.BaseDirectory, "Strings");
        // The en-US file must exist, or Load throws before any language is checked.
        var reference = Read(Path.Combine(strings, Reference, "Resources.resw"));
        List<string> problems = [];
        // Folders without Resources.resw are skipped. en-US is checked against itself, so its
        // blank values are reported too.
        foreach (var folder in Directory.GetDirectories(strings).Order(StringComparer.OrdinalIgnoreCase))
        {
            var file = Path.Combine(folder, "Resources.resw");
            if (!File.Exists(file))
                continue;
            var language = Path.GetFileName(folder);
            var values = Read(file);
            // A key counts as missing when it is absent or its value is blank. Extra keys are
            // ignored.
            var missing = reference.Keys.Where(key => string.IsNullOrWhiteSpace(values.GetValueOrDefault(key))).Order().ToArray();
            Console.WriteLine(missing.Length == 0
                ? $"{language}: {values.Count} strings, complete"
                : $"{language}: missing {string.Join(", ", missing)}");
            if (missing.Length > 0)
                problems.Add($"{language} lacks {string.Join(", ", missing)}");
        }
        // Every language is listed first, then a single exception names all the gaps.
        if (problems.Count > 0)
            throw new InvalidOperationException($"Localization is incomplete: {string.Join("; ", problems)}.");
    }

    private static Dictionary<string, string> Read(string path) =>
        XDocument.Load(path).Root!.Elements("data")
            .ToDictionary(data => (string)data.Attribute("name")!, data => (string?)data.Element("value") ?? string.Empty);
}
