using System.Text.Json;
using KeyFloat.Core.Models;
using KeyFloat.Win.Services;

namespace KeyFloat.Tests;

/// <summary>
/// Parallel runs are disabled because these tests change a process-wide environment variable, and
/// tests running at the same time would read and write each other's folders.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LocalApplicationDataCollection
{
    public const string Name = "LocalApplicationData";
}

/// <summary>Points LocalApplicationData at a temporary folder for one test.</summary>
public sealed class LocalApplicationData : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value before it is
    /// replaced. Restoring a null value removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("keyfloat-").FullName;

    // On Linux LocalApplicationData follows XDG_DATA_HOME; the folder must exist.
    public LocalApplicationData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

    /// <summary>
    /// This is recomputed on every call, so it reflects the temporary root only while the fixture
    /// is alive.
    /// </summary>
    public string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KeyFloat");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // The delete is recursive so that whatever the services wrote under the root goes too.
        Directory.Delete(_root, recursive: true);
    }
}

[Collection(LocalApplicationDataCollection.Name)]
public sealed class LocalDataTests
{
    [Fact]
    public void SettingsAreReadBackByANewService()
    {
        using var data = new LocalApplicationData();
        var settings = new SettingsService();
        settings.Current.Language = AppLanguage.Chinese;
        settings.Current.Theme = AppTheme.Light;
        settings.Current.Favorites.Add("figma:undo");
        settings.Current.Placement.Right = 1200;
        settings.Save();

        // A second service reads from disk, so these assertions check what Save wrote rather than
        // the object already in memory.
        var reread = new SettingsService().Current;

        Assert.Equal(AppLanguage.Chinese, reread.Language);
        Assert.Equal(AppTheme.Light, reread.Theme);
        Assert.Contains("figma:undo", reread.Favorites);
        Assert.Equal(1200, reread.Placement.Right);
    }

    [Fact]
    public void CorruptSettingsGiveTheDefaults()
    {
        using var data = new LocalApplicationData();
        Directory.CreateDirectory(data.Folder);
        // Malformed JSON must fall back to the defaults rather than throw from the constructor.
        File.WriteAllText(Path.Combine(data.Folder, "settings.json"), "{ not json");

        var settings = new SettingsService().Current;

        Assert.Equal("figma", settings.SelectedSoftwareId);
        Assert.Equal(AppLanguage.English, settings.Language);
    }

    [Fact]
    public void SoftwareRequestIsKeptWithItsFields()
    {
        using var data = new LocalApplicationData();

        new SubmissionService().Save("software-request", "Blender", "me@example.com", "modeling", "en");

        var line = Assert.Single(File.ReadAllLines(Path.Combine(data.Folder, "submissions.jsonl")));
        var saved = JsonSerializer.Deserialize<Submission>(line)!;
        Assert.Equal(("software-request", "Blender", "me@example.com", "modeling", "en"),
            (saved.Kind, saved.Text, saved.Contact, saved.Context, saved.Language));
    }

    [Fact]
    public void LicenseStoreRefusesBlankAndMadeUpCodes()
    {
        using var data = new LocalApplicationData();
        var store = new LicenseStore();

        // Whitespace-only input is reported as empty, which is a separate result from a code that
        // fails validation.
        Assert.Equal(LicenseActivationResult.EmptyCode, store.Activate("   "));
        Assert.Equal(LicenseActivationResult.InvalidCode, store.Activate("KF1-MADE-UP-CODE"));
        Assert.False(store.IsActivated);
    }
}
