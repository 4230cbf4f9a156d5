/*
 * Maps one application's JSON entry, with its branding, Windows process names and nested shortcut
 * categories, and derives display values from it. Availability, count, group and icon path are
 * computed on each read and marked JsonIgnore so they are not serialized.
 */
using System.Text.Json.Serialization;

namespace KeyFloat.Core.Models;

public sealed class SoftwarePack
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("vendor")]
    public string Vendor { get; init; } = "";

    [JsonPropertyName("accent")]
    public string Accent { get; init; } = "#808080";

    [JsonPropertyName("glyph")]
    public string Glyph { get; init; } = "K";

    [JsonPropertyName("group")]
    public string? DeclaredGroup { get; init; }

    [JsonPropertyName("windowsAvailability")]
    public string WindowsAvailability { get; init; } = "available";

    [JsonPropertyName("windowsExecutableNames")]
    public List<string> WindowsExecutableNames { get; init; } = [];

    [JsonPropertyName("dataStatus")]
    public string? DataStatus { get; init; }

    [JsonPropertyName("provenance")]
    public ShortcutProvenance? Provenance { get; init; }

    [JsonPropertyName("categories")]
    public List<ShortcutCategory> Categories { get; init; } = [];

    /// <summary>
    /// Exact, case-sensitive match, so "Available" or any other value counts as unavailable.
    /// </summary>
    [JsonIgnore]
    public bool IsAvailableOnWindows => WindowsAvailability == "available";

    /// <summary>
    /// Totals items over all categories; categories holding 3 and 5 items give 8.
    /// </summary>
    [JsonIgnore]
    public int ShortcutCount => Categories.Sum(category => category.Items.Count);

    [JsonIgnore]
    public string Group => DeclaredGroup ?? Id switch
    {
        "safari" => "browser",
        "affinitydesigner" or "affinityphoto" or "affinitypublisher" => "design",
        "terminal" => "development",
        "finder" => "windowsUtility",
        _ => "other"
    };

    [JsonIgnore]
    public string IconPath => $"Assets/SoftwareIcons/{Id}.png";
}
