/*
 * Wraps Windows app notifications. Initialize registers with the default notification manager
 * once, and Show builds a notification with two text lines. Show does nothing until registration
 * has succeeded. Failures in either method are written to AppLog instead of thrown.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Jalderia.App;

/// <summary>
/// Windows notifications via Microsoft.Windows.AppNotifications (the supported,
/// unpackaged-friendly WinUI 3 API).
/// </summary>
public static class Notifications
{
    private static bool _registered;

    public static void Initialize()
    {
        if (_registered) return;
        try
        {
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch (Exception ex)
        {
            AppLog.Write($"notification register failed: {ex.Message}");
        }
    }

    public static void Show(string title, string body)
    {
        if (!_registered) return;
        try
        {
            // Only the first 180 characters of a longer body are shown; shorter bodies pass
            // through whole.
            var notification = new AppNotificationBuilder()
                .AddText(title)
                .AddText(body.Length > 180 ? body[..180] : body)
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
        }
        catch (Exception ex)
        {
            AppLog.Write($"notification show failed: {ex.Message}");
        }
    }
}
