/*
 * Switches the application between the light and dark resource dictionaries and keeps the choice
 * in the store under the "theme" key. At startup the stored text is parsed. Both paths set Current
 * and swap the theme dictionary among the application's merged dictionaries.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TorviRo.UI;

public static class ThemeManager
{
    private static readonly Uri LightThemeUri = new("pack://application:,,,/Themes/Theme.Light.xaml", UriKind.Absolute);
    private static readonly Uri DarkThemeUri = new("pack://application:,,,/Themes/Theme.Dark.xaml", UriKind.Absolute);
    private const string SettingKey = "theme";

    public static AppTheme Current { get; private set; } = AppTheme.Light;

    public static void ApplyStartupTheme(Application app, ActivityStore store)
    {
        var stored = store.LoadSetting(SettingKey, AppTheme.Light.ToString());
        // A stored "Dark" gives AppTheme.Dark, while a name that is not an AppTheme member, such
        // as "Blue", falls back to Light.
        var theme = Enum.TryParse<AppTheme>(stored, out var parsed) ? parsed : AppTheme.Light;
        Apply(app, theme);
    }

    public static void SaveAndApply(Application app, ActivityStore store, AppTheme theme)
    {
        store.SaveSetting(SettingKey, theme.ToString());
        Apply(app, theme);
    }

    private static void Apply(Application app, AppTheme theme)
    {
        Current = theme;
        var targetUri = theme == AppTheme.Dark ? DarkThemeUri : LightThemeUri;

        // Replace the current theme dictionary, if any, with the target one.
        var existing = app.Resources.MergedDictionaries
            .FirstOrDefault(d => d.Source == LightThemeUri || d.Source == DarkThemeUri);
        // On the first call no theme dictionary is merged yet, so nothing is removed.
        if (existing is not null)
        {
            app.Resources.MergedDictionaries.Remove(existing);
        }

        // Added last, so its keys win over same-named keys in earlier merged dictionaries.
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = targetUri });
    }

    /// <summary>Resolves a Brush resource on demand (e.g. for converters that need a concrete brush).</summary>
    public static Brush Brush(string resourceKey) => (Brush)Application.Current.Resources[resourceKey];
}
