/*
 * Holds the app-wide choice between a dark and a light palette and hands out the matching colours.
 * Load reads the choice from AppSettings, and Set writes it back at once. Every colour is computed
 * from IsDark each time it is read. After a change, callers must therefore read the colours again
 * and call Apply again on each root element or dialog.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace Jalderia.App;

/// <summary>Jalderia is uniformly dark or uniformly light — never a blend.</summary>
public static class Theme
{
    public static bool IsDark { get; private set; } = true;
    public static ElementTheme Element => IsDark ? ElementTheme.Dark : ElementTheme.Light;

    public static void Load()
    {
        AppSettings.Load();
        // Only "light", in any letter case, selects light. An empty, unknown or default value
        // stays dark.
        IsDark = !string.Equals(AppSettings.Theme, "light", StringComparison.OrdinalIgnoreCase);
    }

    public static void Set(bool dark)
    {
        IsDark = dark;
        AppSettings.Theme = dark ? "dark" : "light";
        AppSettings.Save();
    }

    public static void Apply(FrameworkElement root) => root.RequestedTheme = Element;
    public static void Apply(ContentDialog dialog) => dialog.RequestedTheme = Element;

    /// <summary>
    /// Each colour is parsed from its hex string on every access. The first argument is the dark
    /// variant and the second the light one.
    /// </summary>
    public static Color AppBackground => C("#1A1D21", "#FFFFFF");
    public static Color SidebarBackground => C("#19171D", "#F2F3F5");
    public static Color SidebarBottom => C("#141318", "#E8EAED");
    public static Color PanelBackground => C("#16181B", "#F7F8FA");
    public static Color PanelAlt => C("#2B2D31", "#E8EAED");
    public static Color VoiceControls => C("#222529", "#E8EAED");
    public static Color InputBackground => C("#1E2124", "#FFFFFF");
    public static Color VideoTile => C("#1E1F22", "#E0E3E7");

    public static Color TextPrimary => C("#FFFFFF", "#1A1D21");
    public static Color TextSecondary => C("#D1D2D3", "#4E5058");
    public static Color TextMuted => C("#9B9B9B", "#6B6F76");
    public static Color Border => C("#12FFFFFF", "#1A000000");
    public static Color BorderStrong => C("#1AFFFFFF", "#33000000");

    public static Color Accent => C("#1264A3", "#0B5C99");
    public static Color AccentText => C("#7EB8F7", "#1264A3");
    public static Color Success => C("#2BAC76", "#1F8F60");
    public static Color Danger => C("#E01D5A", "#C41749");
    public static Color Warning => C("#F0B232", "#B7791F");

    public static Color ActiveRow => C("#22FFFFFF", "#1A1264A3");
    public static Color HoverRow => C("#12FFFFFF", "#0D000000");
    public static Color Bubble => C("#1E2124", "#E8EAED");

    private static Color C(string dark, string light) => Parse(IsDark ? dark : light);

    /// <summary>
    /// A leading '#' is optional. Eight digits are read as AARRGGBB, so "#1A000000" is black at
    /// alpha 0x1A. Any other length takes the first six digits as RRGGBB at full alpha. Fewer than
    /// six digits throws.
    /// </summary>
    public static Color Parse(string hex)
    {
        hex = hex.TrimStart('#');
        if (hex.Length == 8)
        {
            return Color.FromArgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16),
                Convert.ToByte(hex.Substring(6, 2), 16));
        }
        return Color.FromArgb(255,
            Convert.ToByte(hex.Substring(0, 2), 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }
}
