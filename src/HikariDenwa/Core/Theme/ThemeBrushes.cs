/*
 * Looks up status and text brushes by resource key in the running application's resources, so
 * every property read does a fresh lookup.
 */
using System.Windows;
using System.Windows.Media;

namespace HikariDenwa.Core.Theme;

public static class ThemeBrushes
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws if the resource is not a
    /// SolidColorBrush.
    /// </summary>
    public static SolidColorBrush Get(string key)
    {
        return (SolidColorBrush)Application.Current.FindResource(key);
    }

    public static SolidColorBrush Idle => Get("Brush.Status.Idle");
    public static SolidColorBrush Ringing => Get("Brush.Status.Ringing");
    public static SolidColorBrush Talking => Get("Brush.Status.Ok");

    public static SolidColorBrush Ok => Get("Brush.Status.Ok.Text");
    public static SolidColorBrush Warn => Get("Brush.Status.Warn.Text");
    public static SolidColorBrush Error => Get("Brush.Status.Error.Text");

    public static SolidColorBrush TextPrimary => Get("Brush.Text.Primary");
    public static SolidColorBrush TextSecondary => Get("Brush.Text.Secondary");
    public static SolidColorBrush TextMuted => Get("Brush.Text.Muted");
}
