using System.Windows;

namespace v2rayN.Common;

/// <summary>
/// Switches the application between Themes/FdDark.xaml and Themes/FdLight.xaml, which hold the
/// same Fd* brush keys; everything bound with DynamicResource follows at once.
/// </summary>
public static class FdTheme
{
    private const string Dark = "Themes/FdDark.xaml";
    private const string Light = "Themes/FdLight.xaml";

    /// <summary>Swaps the merged colour dictionary; true when the theme is now light.</summary>
    public static bool Toggle()
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        var current = merged.FirstOrDefault(d => Is(d, Dark) || Is(d, Light));
        var toLight = current == null || Is(current, Dark);
        var next = new ResourceDictionary { Source = new Uri("pack://application:,,,/" + (toLight ? Light : Dark)) };
        if (current == null) merged.Add(next);
        else merged[merged.IndexOf(current)] = next;
        return toLight;
    }

    private static bool Is(ResourceDictionary d, string file)
        => d.Source?.OriginalString.EndsWith(file, StringComparison.OrdinalIgnoreCase) == true;
}
