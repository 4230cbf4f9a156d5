/*
 * Keeps user preferences in settings.json under local application data. The constructor loads the
 * file once into Current, and callers change that same instance and then call Save to write it
 * back. Save writes to a temporary file and moves it over the target, so an interrupted write
 * leaves the previous settings.json untouched.
 */
namespace KeyFloat.Win.Services;

using System.Text.Json;
using KeyFloat.Core;
using KeyFloat.Core.Models;

public sealed class AppSettings
{
    public string SelectedSoftwareId { get; set; } = "figma";

    public bool IsPinned { get; set; } = true;

    public AppLanguage Language { get; set; }

    public AppTheme Theme { get; set; }

    public HashSet<string> Favorites { get; set; } = new(StringComparer.Ordinal);

    public List<string> PinnedSoftwareIds { get; set; } = [];

    public HashSet<string> CollapsedSoftwareGroups { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// These defaults also apply to any field absent from an older or partial settings file.
    /// </summary>
    public WindowPlacement Placement { get; set; } = new();
}

public sealed class WindowPlacement
{
    /// <summary>
    /// Nullable, so an absent position can be told apart from a stored zero.
    /// </summary>
    public double? Top { get; set; }

    public double? Right { get; set; }

    public double ExpandedWidth { get; set; } = 432;

    public double ExpandedHeight { get; set; } = 716;
}

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _directory;
    private readonly string _path;

    public SettingsService()
    {
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KeyFloat"
        );
        _path = Path.Combine(_directory, "settings.json");
        Current = Load();
    }

    public AppSettings Current { get; }

    public void Save()
    {
        Directory.CreateDirectory(_directory);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Current, JsonOptions));
        // overwrite: true replaces the existing file in one move.
        File.Move(tmp, _path, overwrite: true);
    }

    private AppSettings Load()
    {
        try
        {
            // A missing file, literal JSON null, malformed JSON or an IO error all yield defaults.
            // Other exceptions, such as UnauthorizedAccessException, propagate out of the
            // constructor.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings()
                : new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
        catch (IOException)
        {
            return new AppSettings();
        }
    }
}
