/*
 * View models for the shortcut list and the software picker, plus small MVVM helpers. The records
 * carry display data with value equality. Each PickerSectionViewModel holds a list of
 * PickerEntryViewModel rows, where every row is either a software row or the Add row for a group,
 * created only through the two factories. ObservableObject raises PropertyChanged only when a
 * value actually changes. RelayCommand wraps delegates and leaves it to callers to signal when its
 * predicate's inputs change.
 */
namespace KeyFloat.Win.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using KeyFloat.Core;
using KeyFloat.Core.Models;

public sealed record CategoryViewModel(string Id, string Title, bool IsActive);

/// <summary>
/// Record equality compares Items by reference, so two sections with equal content in separate
/// lists are unequal.
/// </summary>
public sealed record ShortcutSectionViewModel(string Title, IReadOnlyList<ShortcutRowViewModel> Items);

public sealed record ShortcutSectionHeaderViewModel(string Title);

public sealed record ShortcutRowViewModel(
    ShortcutItem Item,
    string Title,
    IReadOnlyList<string> Keys,
    bool IsFavorite)
{
    /// <summary>
    /// Computed from IsFavorite, so toggling a favorite means creating a new row record.
    /// </summary>
    public string FavoriteGlyph => IsFavorite ? "\uE735" : "\uE734";
}

/// <summary>
/// Every member is read-only, so a change in collapse or pin state means building a new section.
/// Count is stored as given rather than counted from Entries.
/// </summary>
public sealed class PickerSectionViewModel
{
    public PickerSectionViewModel(
        string group,
        string title,
        int count,
        IReadOnlyList<PickerEntryViewModel> entries,
        bool isCollapsed,
        bool canCollapse,
        bool isPinnedSection,
        string toggleToolTip)
    {
        Group = group;
        Title = title;
        Count = count;
        Entries = entries;
        IsCollapsed = isCollapsed;
        CanCollapse = canCollapse;
        IsPinnedSection = isPinnedSection;
        ToggleToolTip = toggleToolTip;
    }

    public string Group { get; }

    public string Title { get; }

    public int Count { get; }

    public IReadOnlyList<PickerEntryViewModel> Entries { get; }

    public bool IsCollapsed { get; }

    public bool CanCollapse { get; }

    public bool IsPinnedSection { get; }

    public string ToggleToolTip { get; }

    public string CollapseGlyph => IsCollapsed ? "\uE70D" : "\uE70E";

    /// <summary>
    /// The automation id is derived from Group, so it is unique per group.
    /// </summary>
    public string AutomationId => "PickerSection_" + Group;
}

/// <summary>Represents a catalog row and the terminal Add action for its software group.</summary>
public sealed class PickerEntryViewModel
{
    /// <summary>
    /// Private so that only the factories build rows. They keep the pairing consistent: Add rows
    /// have null Software and an empty subtitle, and software rows always have a pack.
    /// </summary>
    private PickerEntryViewModel(bool isAdd, string group, SoftwarePack? software, string subtitle, bool isPinned, string pinToolTip)
    {
        IsAdd = isAdd;
        Group = group;
        Software = software;
        Subtitle = subtitle;
        IsPinned = isPinned;
        PinToolTip = pinToolTip;
    }

    public bool IsAdd { get; }

    public bool IsSoftware => !IsAdd;

    public string Group { get; }

    public SoftwarePack? Software { get; }

    public string Subtitle { get; }

    /// <summary>
    /// The Add row is always enabled, while software rows are enabled only when the pack is
    /// available on Windows.
    /// </summary>
    public bool IsEnabled => IsAdd || (Software?.IsAvailableOnWindows ?? false);

    public bool IsPinned { get; }

    public string PinGlyph => IsPinned ? "\uE77A" : "\uE718"; /* UnPin / Pin */

    public string PinToolTip { get; }

    /// <summary>
    /// For example, the Add row for group "design" gives "AddSoftware_design", and a pack with Id
    /// "figma" gives "PickerSoftware_figma".
    /// </summary>
    public string AutomationId => IsAdd ? "AddSoftware_" + Group : "PickerSoftware_" + Software?.Id;

    /// <summary>
    /// On an Add row Software is null, so this yields just "PinSoftware_".
    /// </summary>
    public string PinAutomationId => "PinSoftware_" + Software?.Id;

    public static PickerEntryViewModel ForSoftware(SoftwarePack software, string subtitle, bool isPinned, string pinToolTip)
    {
        // The row's group is taken from the pack, so it always matches the pack's own group.
        return new PickerEntryViewModel(false, software.Group, software, subtitle, isPinned, pinToolTip);
    }

    public static PickerEntryViewModel ForAdd(string group)
    {
        return new PickerEntryViewModel(true, group, null, "", false, "");
    }
}

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed, so a setter can chain follow-up work. CallerMemberName
    /// supplies the calling property's name. The default comparer uses reference identity for types
    /// that do not override Equals.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // With no predicate the command can always execute.
        return _canExecute?.Invoke(parameter) ?? true;
    }

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>
    /// CanExecuteChanged is raised only here, so bound controls re-query CanExecute only when a
    /// caller invokes this.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
