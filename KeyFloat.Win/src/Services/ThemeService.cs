namespace KeyFloat.Win.Services;

using System.Windows;
using System.Windows.Media;
using KeyFloat.Core.Models;

/// <summary>Puts the brushes of a theme into the application's resources; the windows use them as DynamicResource.</summary>
public static class ThemeService
{
    public static void Apply(AppTheme theme)
    {
        var dark = theme == AppTheme.Dark;
        var resources = Application.Current.Resources;
        resources["WindowBrush"] = Brush(dark ? "#1F2023" : "#F6F6F8");
        resources["SurfaceBrush"] = Brush(dark ? "#2A2B2F" : "#FFFFFF");
        resources["HoverBrush"] = Brush(dark ? "#36373C" : "#E9E9EE");
        resources["LineBrush"] = Brush(dark ? "#3C3D42" : "#DADAE0");
        resources["TextBrush"] = Brush(dark ? "#F2F2F5" : "#1C1C1E");
        resources["SubtleTextBrush"] = Brush(dark ? "#9A9BA3" : "#6B6B73");
        resources["ActiveBrush"] = Brush(dark ? "#3D5AFE" : "#2F54EB");
        resources["KeyCapBrush"] = Brush(dark ? "#3A3B40" : "#EEEEF2");
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
