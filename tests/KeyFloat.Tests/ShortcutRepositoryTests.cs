using KeyFloat.Core.Models;
using KeyFloat.Core.Services;
using KeyFloat.Win.ViewModels;

namespace KeyFloat.Tests;

public sealed class ShortcutRepositoryTests
{
    /// <summary>
    /// WriteLibrary turns single quotes into double quotes, so pack literals here need no escaping.
    /// </summary>
    private const string ValidPack =
        "{'id':'good','name':'Good','categories':[{'id':'c','zh':'类','en':'C','items':[{'id':'i','keys':['Ctrl','S'],'zh':'保存','en':'Save'}]}]}";

    private static readonly ShortcutRepository Shipped =
        ShortcutRepository.Load(Path.Combine(AppContext.BaseDirectory, "Data", "shortcuts.json"));

    private static readonly HashSet<string> NoFavorites = [];

    [Fact]
    public void ShippedLibraryLoadsCleanlyInGroupOrder()
    {
        Assert.Empty(Shipped.Warnings);
        Assert.NotNull(Shipped.FindSoftware("figma"));
        Assert.Equal(["office", "design", "development", "browser"], Shipped.GroupedSoftware.Select(section => section.Group));
    }

    /// <summary>
    /// Each case is loaded after ValidPack. A duplicate id, a blank id, no categories, a Mac-only
    /// key or an empty English label each drop the pack with one warning. A pack marked unavailable
    /// on Windows is dropped silently.
    /// </summary>
    [Theory]
    [InlineData("{'id':'good','name':'Again','categories':[{'id':'c','items':[{'id':'j','keys':['A'],'zh':'甲','en':'A'}]}]}", true)]
    [InlineData("{'id':' ','name':'Blank','categories':[{'id':'c','items':[{'id':'j','keys':['A'],'zh':'甲','en':'A'}]}]}", true)]
    [InlineData("{'id':'mac','name':'Mac','windowsAvailability':'unavailable','categories':[]}", false)]
    [InlineData("{'id':'empty','name':'Empty','categories':[]}", true)]
    [InlineData("{'id':'mackey','name':'Mac key','categories':[{'id':'c','items':[{'id':'j','keys':['⌘','S'],'zh':'存','en':'Save'}]}]}", true)]
    [InlineData("{'id':'untitled','name':'Untitled','categories':[{'id':'c','items':[{'id':'j','keys':['A'],'zh':'甲','en':''}]}]}", true)]
    public void LoadLeavesOutInvalidPacks(string pack, bool warns)
    {
        var repository = ShortcutRepository.Load(WriteLibrary(ValidPack, pack));

        // The first pack with a given id wins, so the duplicate "good" pack never replaces this
        // one.
        Assert.Equal(["good"], repository.Software.Select(software => software.Id));
        Assert.Equal(warns ? 1 : 0, repository.Warnings.Count);
    }

    [Fact]
    public void LoadRefusesALibraryWithNoValidPack()
    {
        // If every pack is dropped, loading throws instead of returning an empty repository.
        Assert.Throws<InvalidDataException>(() =>
            ShortcutRepository.Load(WriteLibrary("{'id':'empty','name':'Empty','categories':[]}")));
    }

    [Fact]
    public void FilterKeepsTheSelectedCategory()
    {
        var sections = Shipped.Filter(Shipped.FindSoftware("vscode")!, "editing", "", false, NoFavorites);

        Assert.Equal("editing", Assert.Single(sections).Category.Id);
    }

    [Theory]
    [InlineData("vscode", "control s", "save")]
    [InlineData("figma", "撤销", "undo")]
    public void FilterRanksTheBestMatchFirst(string softwareId, string query, string expectedFirst)
    {
        var sections = Shipped.Filter(Shipped.FindSoftware(softwareId)!, "all", query, false, NoFavorites);

        // Ranking is checked across the whole result, so the best match must be the first item of
        // the first section.
        Assert.Equal(expectedFirst, sections[0].Items[0].Id);
    }

    [Fact]
    public void FilterShowsOnlyFavorites()
    {
        var favorites = new HashSet<string> { ShortcutRepository.FavoriteKey("vscode", "find") };

        var sections = Shipped.Filter(Shipped.FindSoftware("vscode")!, "all", "", true, favorites);

        var item = Assert.Single(Assert.Single(sections).Items);
        Assert.Equal("find", item.Id);
        // The glyph depends only on the favorite flag, so the other arguments are left empty.
        Assert.Equal("\uE735", new ShortcutRowViewModel(item, "", [], true).FavoriteGlyph);
        Assert.Equal("\uE734", new ShortcutRowViewModel(item, "", [], false).FavoriteGlyph);
    }

    [Fact]
    public void FilterWithoutMatchGivesNoSection()
    {
        Assert.Empty(Shipped.Filter(Shipped.FindSoftware("figma")!, "all", "no such command", false, NoFavorites));
    }

    private static string WriteLibrary(params string[] packs)
    {
        // This creates an empty file, which the next line overwrites.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, ("{'software':[" + string.Join(',', packs) + "]}").Replace('\'', '"'));
        return path;
    }
}
