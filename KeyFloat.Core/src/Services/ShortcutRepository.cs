/*
 * Loads a JSON shortcut library and keeps only the packs available on Windows that pass
 * validation, collecting a warning for each problem found. The private constructor builds, once, a
 * lookup by pack id, a search index keyed by "packId:itemId" and a list of pack sections in a
 * fixed group order, so Load is the only way to obtain an instance. Filter then walks a pack's
 * categories, applies the category and favourites filters, and matches normalized query tokens
 * against the indexed text. For a non-empty query it ranks items and sections with Score.
 * Normalize is applied to both the index text and the query, so the two compare on the same
 * lowercase, accent-free, alias-mapped form.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using KeyFloat.Core.Models;

namespace KeyFloat.Core.Services;

public sealed class ShortcutRepository
{
    /// <summary>
    /// All fields are already normalized; Haystack joins them so that each query token can be
    /// tested with a single substring search.
    /// </summary>
    private sealed record SearchDocument(string Title, string Keys, string Tags, string Category, string Haystack);

    /// <summary>
    /// Sections follow this order; a pack whose Group is not listed is left out of GroupedSoftware
    /// but still appears in Software and can be found by FindSoftware.
    /// </summary>
    private static readonly string[] GroupOrder =
    [
        "office", "study", "design", "media", "architecture", "engineering", "modeling", "simulation",
        "development", "versionControl", "databaseAPI", "dataAI", "electronics", "biology", "chemistry",
        "medical", "gameDevelopment", "collaboration", "browser", "windowsUtility", "other"
    ];

    private readonly Dictionary<string, SoftwarePack> _softwareById;
    private readonly Dictionary<string, SearchDocument> _documents;

    private ShortcutRepository(IReadOnlyList<SoftwarePack> software, IReadOnlyList<string> warnings)
    {
        Software = software;
        Warnings = warnings;
        // Ids are compared ignoring case, matching the duplicate check in Load, so this dictionary
        // never meets two equal keys.
        _softwareById = software.ToDictionary(pack => pack.Id, StringComparer.OrdinalIgnoreCase);
        _documents = BuildSearchIndex(software);
        // Packs keep their file order inside each group, and groups with no packs are dropped.
        GroupedSoftware = GroupOrder.Select(group => new SoftwareGroupSection(
                group,
                software.Where(pack => pack.Group == group).ToArray()))
            .Where(section => section.Software.Count > 0)
            .ToArray();
    }

    public IReadOnlyList<SoftwarePack> Software { get; }
    public IReadOnlyList<SoftwareGroupSection> GroupedSoftware { get; }
    public IReadOnlyList<string> Warnings { get; }

    public static ShortcutRepository Load(string path)
    {
        var json = File.ReadAllText(path, Encoding.UTF8);
        // Property names match regardless of case; JSON that is the literal null yields null and
        // triggers the exception.
        var root = JsonSerializer.Deserialize<ShortcutLibrary>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidDataException("The Windows shortcut library is empty.");
        var warnings = new List<string>();
        var acceptedSoftware = new List<SoftwarePack>();
        var usedSoftwareIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pack in root.Software)
        {
            // The duplicate check runs before the availability check, so a pack that is not
            // available on Windows still claims its id and blocks later packs with the same id.
            if (string.IsNullOrWhiteSpace(pack.Id) || string.IsNullOrWhiteSpace(pack.Name) ||
                !usedSoftwareIds.Add(pack.Id))
            {
                warnings.Add($"Skipped software with an empty or duplicate id: '{pack.Id}'.");
                continue;
            }

            // Packs not available on Windows are skipped silently, without a warning.
            if (!pack.IsAvailableOnWindows)
            {
                continue;
            }

            if (pack.Categories.Count == 0)
            {
                warnings.Add($"Skipped {pack.Id}: it is marked available but has no Windows shortcuts.");
                continue;
            }

            // Shortcut ids must be unique within the whole pack, across all its categories, and
            // are compared with case.
            var seenShortcutIds = new HashSet<string>(StringComparer.Ordinal);
            var packIsValid = true;
            // The loops keep going after the first fault, so every faulty item in a rejected pack
            // gets its own warning.
            foreach (var category in pack.Categories)
            {
                foreach (var item in category.Items)
                {
                    if (string.IsNullOrWhiteSpace(item.Id) || !seenShortcutIds.Add(item.Id) ||
                        item.KeysDefault.Count == 0 || string.IsNullOrWhiteSpace(item.ChineseTitle) ||
                        string.IsNullOrWhiteSpace(item.EnglishTitle))
                    {
                        warnings.Add($"Invalid shortcut in {pack.Id}/{category.Id}/{item.Id}.");
                        packIsValid = false;
                    }

                    if (item.KeysDefault.Any(IsMacOnlyKey))
                    {
                        warnings.Add($"macOS key remained in {pack.Id}/{item.Id}.");
                        packIsValid = false;
                    }
                }
            }

            // A single bad item rejects the whole pack; a pack whose categories contain no items
            // still passes.
            if (packIsValid)
            {
                acceptedSoftware.Add(pack);
            }
        }

        if (acceptedSoftware.Count == 0)
        {
            throw new InvalidDataException("No valid Windows shortcut packs were found.");
        }

        return new ShortcutRepository(acceptedSoftware, warnings);
    }

    /// <summary>
    /// The lookup ignores case and returns null for an unknown id.
    /// </summary>
    public SoftwarePack? FindSoftware(string id) => _softwareById.GetValueOrDefault(id);

    public IReadOnlyList<ShortcutSection> Filter(
        SoftwarePack software,
        string categoryId,
        string query,
        bool favoriteOnly,
        IReadOnlySet<string> favorites)
    {
        // A query that normalizes to nothing gives zero tokens, so every item that passes the
        // other filters is kept in file order with score 0.
        var normalizedQuery = Normalize(query);
        var tokens = normalizedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sections = new List<(int Index, int Score, ShortcutSection Section)>();

        for (var categoryIndex = 0; categoryIndex < software.Categories.Count; categoryIndex++)
        {
            var category = software.Categories[categoryIndex];
            // The literal "all" selects every category; any other value must equal a category id
            // exactly.
            if (categoryId != "all" && category.Id != categoryId)
            {
                continue;
            }

            var matches = new List<(int ItemIndex, int Score, ShortcutItem Item)>();
            for (var itemIndex = 0; itemIndex < category.Items.Count; itemIndex++)
            {
                var item = category.Items[itemIndex];
                if (favoriteOnly &&
                    !favorites.Contains(FavoriteKey(software.Id, item.Id)))
                {
                    continue;
                }

                if (tokens.Length == 0)
                {
                    matches.Add((itemIndex, 0, item));
                    continue;
                }

                // Without a query the index is never read; with a query, an item with no index
                // entry is skipped.
                if (!_documents.TryGetValue(FavoriteKey(software.Id, item.Id), out var document))
                {
                    continue;
                }

                // Every token must occur somewhere in the item's text; tokens need not be whole
                // words, so "s" matches any text containing that letter.
                if (tokens.All(token => document.Haystack.Contains(token, StringComparison.Ordinal)))
                {
                    matches.Add((itemIndex, Score(document, normalizedQuery, tokens), item));
                }
            }

            if (matches.Count == 0)
            {
                continue;
            }

            // Ties on score keep the original item order.
            var orderedMatches = tokens.Length == 0
                ? matches
                : matches.OrderByDescending(item => item.Score).ThenBy(item => item.ItemIndex).ToList();
            // A section is ranked by its best item, and with a query the sections are sorted by
            // that score and then by category position.
            sections.Add((categoryIndex,
                matches.Max(item => item.Score),
                new ShortcutSection(category, orderedMatches.Select(item => item.Item).ToArray())));
        }

        if (tokens.Length > 0)
        {
            return sections
                .OrderByDescending(section => section.Score)
                .ThenBy(section => section.Index)
                .Select(section => section.Section)
                .ToArray();
        }

        return sections.Select(section => section.Section).ToArray();
    }

    /// <summary>
    /// The same key format names both favourites and index entries, e.g. ("word", "save") gives
    /// "word:save".
    /// </summary>
    public static string FavoriteKey(string softwareId, string itemId) => softwareId + ":" + itemId;

    public static string Normalize(string value)
    {
        // Decomposing and then dropping nonspacing marks removes accents, so "Café" becomes "cafe"
        // before recomposition.
        var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        var normalized = builder.ToString().Normalize(NormalizationForm.FormC);
        // Replacements apply in list order and also inside longer words, so "returns" becomes
        // "enters"; because "backspace" maps to "delete", searches for Backspace and Delete find
        // the same keys.
        foreach (var (alias, canonical) in new[]
        {
            ("control", "ctrl"), ("ctl", "ctrl"), ("控制", "ctrl"),
            ("option", "alt"), ("选项", "alt"), ("换档", "shift"),
            ("return", "enter"), ("回车", "enter"), ("escape", "esc"),
            ("backspace", "delete"), ("删除", "delete"),
            ("←", " left "), ("→", " right "), ("↑", " up "), ("↓", " down "),
            ("+", " "), ("-", " "), ("/", " slash "), ("\\", " backslash ")
        })
        {
            normalized = normalized.Replace(alias, canonical, StringComparison.Ordinal);
        }

        // Any run of characters that is not a letter or digit becomes one space; for example "Ctrl
        // + ←" goes to "ctrl" followed by "left" with extra spaces, and ends as "ctrl left".
        normalized = Regex.Replace(normalized, @"[^\p{L}\p{N}]+", " ");
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    /// <summary>
    /// A key counts as macOS-only if it holds a Mac modifier symbol or the word "Command" or
    /// "macOS" in any case.
    /// </summary>
    private static bool IsMacOnlyKey(string key) =>
        key.Contains('⌘') || key.Contains('⌥') || key.Contains('⌃') || key.Contains('⇧') ||
        key.Contains("Command", StringComparison.OrdinalIgnoreCase) ||
        key.Contains("macOS", StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, SearchDocument> BuildSearchIndex(IEnumerable<SoftwarePack> software)
    {
        var documents = new Dictionary<string, SearchDocument>(StringComparer.Ordinal);
        foreach (var pack in software)
        {
            foreach (var category in pack.Categories)
            {
                // The category title is normalized once and reused for each of its items.
                var categoryHaystack = Normalize(category.ChineseTitle + " " + category.EnglishTitle);
                foreach (var item in category.Items)
                {
                    var title = Normalize(item.ChineseTitle + " " + item.EnglishTitle);
                    // Default, Chinese and English key spellings are all searchable; null language
                    // variants are treated as empty.
                    var keys = Normalize(string.Join(' ', item.KeysDefault
                        .Concat(item.KeysChinese ?? [])
                        .Concat(item.KeysEnglish ?? [])));
                    var tags = Normalize(string.Join(' ', item.Tags));
                    // Keys are unique because pack ids are unique (ignoring case) and item ids are
                    // unique within a pack.
                    documents[FavoriteKey(pack.Id, item.Id)] = new SearchDocument(
                        title,
                        keys,
                        tags,
                        categoryHaystack,
                        $"{title} {keys} {tags} {categoryHaystack}");
                }
            }
        }

        return documents;
    }

    /// <summary>
    /// Whole-query hits on keys, title, tags and category add fixed bonuses, and each token adds
    /// small amounts per field. For query "ctrl s" on keys "ctrl s" and title "save", keys give
    /// 1200, token "ctrl" adds 35, and "s" adds 40 + 35, for a total of 1310.
    /// </summary>
    private static int Score(SearchDocument document, string query, IReadOnlyList<string> tokens)
    {
        var score = 0;
        if (document.Keys == query)
        {
            // Exact hotkey spelling beats prefix or substring matches.
            score += 1200;
        }
        else if (document.Keys.StartsWith(query, StringComparison.Ordinal))
        {
            score += 900;
        }
        else if (document.Keys.Contains(query, StringComparison.Ordinal))
        {
            score += 700;
        }

        // A title equal to the query (1000) ranks below an exact key match (1200) but above a key
        // prefix (900).
        if (document.Title == query) score += 1000;
        else if (document.Title.StartsWith(query, StringComparison.Ordinal)) score += 800;
        else if (document.Title.Contains(query, StringComparison.Ordinal)) score += 600;
        if (document.Tags.Contains(query, StringComparison.Ordinal)) score += 300;
        if (document.Category.Contains(query, StringComparison.Ordinal)) score += 150;
        // Token bonuses add up, so a query with more tokens can lift an item that has no
        // whole-query match.
        score += tokens.Sum(token =>
            (document.Title.Contains(token, StringComparison.Ordinal) ? 40 : 0) +
            (document.Keys.Contains(token, StringComparison.Ordinal) ? 35 : 0) +
            (document.Tags.Contains(token, StringComparison.Ordinal) ? 15 : 0));
        return score;
    }
}
