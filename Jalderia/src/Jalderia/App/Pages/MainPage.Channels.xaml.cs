/*
 * Handles the voice view's fullscreen toggle and the dialogs that edit channel access and create
 * categories or child channels. Each dialog is built in code, shown on the page's XamlRoot, and on
 * confirm calls AppState.Current with the current server's id. The create paths then reload the
 * server structure, so the sidebar reflects the change before anything else uses it. Failures in
 * the fullscreen and create paths are written to AppLog, and the create paths also show a short
 * message in ChannelTopicText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Jalderia.App.Pages;

public sealed partial class MainPage
{
    /// <summary>
    /// Toggles fullscreen for the voice view. Collapsing the rail and sidebar columns and the
    /// header row to zero hides the page chrome; turning it off restores the fixed sizes of 62, 240
    /// and 48.
    /// </summary>
    private async Task SetVoiceFullscreenAsync(bool on)
    {
        // Calling it again with the current state returns before the teardown below, so existing
        // video is kept.
        if (_voiceFullscreen == on)
        {
            return;
        }

        // The flag is set before the try, so it stays at the requested value even if the layout or
        // presenter change throws.
        _voiceFullscreen = on;
        try
        {
            RailColumn.Width = new GridLength(on ? 0 : 62);
            SidebarColumn.Width = new GridLength(on ? 0 : 240);
            WorkspaceRailPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            ChannelSidebarPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            HeaderRow.Height = new GridLength(on ? 0 : 48);
            ApplyVoiceChatVisibility();
            // The AppWindow is looked up from the native handle only once, and only when a handle
            // exists. If it stays null, the layout still changes but the window presenter does
            // not.
            if (_appWindow is null && MainWindow.Handle != 0)
            {
                var windowId = Win32Interop.GetWindowIdFromWindow(MainWindow.Handle);
                _appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
            }
            _appWindow?.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);
        }
        catch (Exception ex)
        {
            // Layout and presenter errors are logged and swallowed, so the video reset below still
            // runs.
            AppLog.Write($"voice fullscreen failed: {ex.Message}");
        }

        // Both directions tear down the video state: cached tiles and host children are cleared,
        // the web view is hidden and the layout is recomputed. The script then empties the page's
        // remote and self containers, and any script failure is ignored.
        _videoTiles.Clear();
        _videoHost.Children.Clear();
        VoiceWeb.Visibility = Visibility.Collapsed;
        ApplyVideoLayout();
        try { await VoiceWeb.ExecuteScriptAsync("document.getElementById('remotes').innerHTML='';document.getElementById('self').innerHTML='';"); }
        catch { }
    }

    /// <summary>
    /// Without a current server summary this returns at once. There is no exception handling here,
    /// so failures from the load or save calls reach the caller.
    /// </summary>
    private async Task EditChannelAccessAsync(Jalderia.Core.Channel channel)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server)
        {
            return;
        }

        var groups = await state.GetGroupsAsync(server.Id).ConfigureAwait(true);
        // Access rows are split by PrincipalType; rows the dialog shows no checkbox for are saved
        // back as they were.
        var access = await state.GetChannelAccessAsync(server.Id, channel.Id).ConfigureAwait(true);

        // Group and user ids go into separate sets because a group and a user may share an id
        // string.
        var allowed = access.Where(p => p.PrincipalType == "group").Select(p => p.PrincipalId).ToHashSet();
        var allowedUsers = access.Where(p => p.PrincipalType == "user").Select(p => p.PrincipalId).ToHashSet();

        var panel = new StackPanel { Spacing = 6, Width = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Who can access #{channel.Name}? Leave all unchecked for everyone.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(TextDim),
        });

        var groupChecks = new Dictionary<string, CheckBox>();
        panel.Children.Add(new TextBlock
        {
            Text = "Groups",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(TextDim),
            Margin = new Thickness(0, 6, 0, 0),
        });
        foreach (var g in groups)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(ColorDot(g.Color, 10));
            row.Children.Add(new TextBlock { Text = g.Name, FontSize = 12 });
            // Each checkbox starts checked when its group already has access, and the dictionary
            // maps the group id back to its box for the save step.
            var cb = new CheckBox { Content = row, IsChecked = allowed.Contains(g.Id) };
            groupChecks[g.Id] = cb;
            panel.Children.Add(cb);
        }

        var userChecks = new Dictionary<string, CheckBox>();
        panel.Children.Add(new TextBlock
        {
            Text = "Members",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(TextDim),
            Margin = new Thickness(0, 6, 0, 0),
        });
        // If the current server is not loaded, the member list is empty and only the group section
        // gets checkboxes.
        foreach (var member in state.CurrentServer?.Members ?? new List<Jalderia.Core.Member>())
        {
            var cb = new CheckBox { Content = DisplayNameFor(member.UserId), IsChecked = allowedUsers.Contains(member.UserId) };
            userChecks[member.UserId] = cb;
            panel.Children.Add(cb);
        }

        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = $"Channel access — #{channel.Name}",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };
        // Cancel leaves access untouched. Save replaces the whole list: checked groups, checked
        // users, then every existing row that had no checkbox. For example, with stored rows group
        // A, user U and a row of another type, unchecking A saves U plus that other row.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            var principals = new List<Jalderia.Core.AccessPrincipal>();
            // IsChecked is a nullable bool, so only an explicit true counts as checked.
            principals.AddRange(groupChecks.Where(kv => kv.Value.IsChecked == true)
                .Select(kv => new Jalderia.Core.AccessPrincipal { PrincipalType = "group", PrincipalId = kv.Key }));
            principals.AddRange(userChecks.Where(kv => kv.Value.IsChecked == true)
                .Select(kv => new Jalderia.Core.AccessPrincipal { PrincipalType = "user", PrincipalId = kv.Key }));
            // A user missing from the member list (or details not loaded), a group not listed, or
            // another type has no checkbox: its access stays.
            var shown = groupChecks.Keys.Select(id => ("group", id)).Concat(userChecks.Keys.Select(id => ("user", id))).ToHashSet();
            principals.AddRange(access.Where(p => !shown.Contains((p.PrincipalType, p.PrincipalId))));
            await state.SetChannelAccessAsync(server.Id, channel.Id, principals).ConfigureAwait(true);
            ChannelTopicText.Text = "Channel access updated";
        }
    }

    /// <summary>
    /// Cancelling or entering a name that is empty after trimming creates nothing. On success the
    /// structure is reloaded so the new category appears.
    /// </summary>
    private async Task CreateCategoryAsync()
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server)
        {
            return;
        }

        var nameBox = new TextBox { PlaceholderText = "Category name" };
        AutomationProperties.SetName(nameBox, "Category name");
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Create category",
            Content = nameBox,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var name = nameBox.Text.Trim();
        if (name.Length == 0)
        {
            return;
        }

        try
        {
            await state.CreateCategoryAsync(server.Id, name).ConfigureAwait(true);
            await ReloadServerStructureAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Write($"create category failed: {ex}");
            ChannelTopicText.Text = "Create category failed";
        }
    }

    /// <summary>
    /// A type of "category" only changes the title to sub-category; the type and category id are
    /// passed unchanged to CreateChannelAsync.
    /// </summary>
    private async Task CreateChildChannelAsync(string type, string? categoryId)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server)
        {
            return;
        }

        var nameBox = new TextBox { PlaceholderText = "Channel name" };
        AutomationProperties.SetName(nameBox, "Channel name");
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = type == "category" ? "Create sub-category" : $"Create {type} channel",
            Content = nameBox,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var name = nameBox.Text.Trim();
        if (name.Length == 0)
        {
            return;
        }

        try
        {
            var created = await state.CreateChannelAsync(server.Id, name, type, categoryId).ConfigureAwait(true);
            // The reload runs before selection so the newly created channel is already in the
            // loaded structure when it is selected.
            await ReloadServerStructureAsync().ConfigureAwait(true);
            await SelectChannelAsync(created).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failure in the create, reload or select step is logged in full and shown only as a
            // short status in the topic text.
            AppLog.Write($"create child failed: {ex}");
            ChannelTopicText.Text = "Create failed";
        }
    }
}
