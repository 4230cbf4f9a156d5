/*
 * Describes the JSON shape of a shortcut catalogue: categories hold items, and each carries paired
 * Chinese and English text chosen by AppLanguage, while provenance records optional source
 * metadata. The two records pair a category or group name with an already chosen list of items or
 * packs for display.
 */
using System.Text.Json.Serialization;

namespace KeyFloat.Core.Models;

public sealed class ShortcutProvenance
{
    [JsonPropertyName("sourceURL")]
    public string? SourceUrl { get; init; }

    [JsonPropertyName("sourceTitle")]
    public string? SourceTitle { get; init; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("verifiedAt")]
    public string? VerifiedAt { get; init; }

    [JsonPropertyName("coverage")]
    public string? Coverage { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }
}

public sealed class ShortcutCategory
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("zh")]
    public string ChineseTitle { get; init; } = "";

    [JsonPropertyName("en")]
    public string EnglishTitle { get; init; } = "";

    [JsonPropertyName("items")]
    public List<ShortcutItem> Items { get; init; } = [];

    /// <summary>
    /// Any language other than Chinese gets the English title.
    /// </summary>
    public string Title(AppLanguage language) => language == AppLanguage.Chinese ? ChineseTitle : EnglishTitle;
}

public sealed class ShortcutItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("keys")]
    public List<string> KeysDefault { get; init; } = [];

    [JsonPropertyName("keysZh")]
    public List<string>? KeysChinese { get; init; }

    [JsonPropertyName("keysEn")]
    public List<string>? KeysEnglish { get; init; }

    [JsonPropertyName("zh")]
    public string ChineseTitle { get; init; } = "";

    [JsonPropertyName("en")]
    public string EnglishTitle { get; init; } = "";

    [JsonPropertyName("tags")]
    public List<string> Tags { get; init; } = [];

    /// <summary>
    /// Trims whitespace, strips every trailing '。', then trims again so spaces left before the stop
    /// go too; " 复制 。 " becomes "复制".
    /// </summary>
    public string Title(AppLanguage language) =>
        (language == AppLanguage.Chinese ? ChineseTitle : EnglishTitle).Trim().TrimEnd('。').Trim();

    /// <summary>
    /// The language-specific list wins whenever it is non-null, even if empty; only a missing
    /// keysZh or keysEn falls back to the shared keys list.
    /// </summary>
    public IReadOnlyList<string> Keys(AppLanguage language) =>
        language == AppLanguage.Chinese ? KeysChinese ?? KeysDefault : KeysEnglish ?? KeysDefault;
}

public enum AppLanguage
{
    English,
    Chinese
}

public enum AppTheme
{
    Dark,
    Light
}

public sealed record ShortcutSection(ShortcutCategory Category, IReadOnlyList<ShortcutItem> Items);

public sealed record SoftwareGroupSection(string Group, IReadOnlyList<SoftwarePack> Software);
