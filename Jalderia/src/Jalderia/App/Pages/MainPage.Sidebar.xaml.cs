/*
 * Builds the workspace column and the channel sidebar of the main page in code, recreating every
 * control from AppState.Current each time. RebuildServers and RebuildSidebar clear their stacks
 * first, so they must be called again after state changes to show them. The create, rename and
 * delete flows ask the user through Prompt, call AppState, and then reload the server structure.
 * Deleting a channel instead removes it from the local channel list and rebuilds the sidebar
 * directly. Collapsed sections are kept in _collapsedSections, and header drags record their
 * source in _draggedCategoryId and _draggedChannelId.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Jalderia.App.Services;
using Jalderia.Core;
using Jalderia.Media;
using Windows.UI;
using Windows.UI.Core;

namespace Jalderia.App.Pages;

/// <summary>
/// The main shell once authenticated: serverbar · channel sidebar · chat.
/// </summary>
public sealed partial class MainPage : Page
{
    /// <summary>
    /// Recreates every workspace button so the column matches state.Servers and the current
    /// selection. The selected workspace gets the accent color and a 12 px corner radius instead of
    /// 8. The "+" button is always added after all workspace buttons.
    /// </summary>
    private void RebuildServers()
    {
        ServerStack.Children.Clear();
        var state = AppState.Current;

        foreach (var server in state.Servers)
        {
            // When CurrentServerSummary is null, no button is marked active.
            bool active = state.CurrentServerSummary?.Id == server.Id;
            var btn = new Button
            {
                Width = 38, Height = 38, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(active ? 12 : 8),
                Background = new SolidColorBrush(active ? AccentColor : Color.FromArgb(0xFF, 0x4A, 0x4A, 0x52)),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = Initials(server.Name), Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 13 },
            };
            ToolTipService.SetToolTip(btn, server.Name);
            // Each foreach iteration has its own server variable, so each button's handler selects
            // its own workspace.
            btn.Click += async (_, _) => await SelectServerAsync(server);
            ServerStack.Children.Add(btn);
        }

        // "Create a workspace" +
        var add = new Button
        {
            Width = 38, Height = 38, Padding = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x4A, 0x4A, 0x52)),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "+", Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x9B, 0x9B, 0x9B)),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18 },
        };
        ToolTipService.SetToolTip(add, "Create a workspace");
        add.Click += async (_, _) => await CreateServerDialogAsync();
        ServerStack.Children.Add(add);
    }

    private async Task CreateServerDialogAsync()
    {
        string? name = await Prompt.AskAsync(this, "Create a workspace", placeholder: "Workspace name");
        // A null answer means the prompt was cancelled and nothing is created.
        if (name == null) return;
        // After the workspace is created, the list is reloaded from the server rather than patched
        // locally. A failure is logged and shown in the topic line.
        try { await AppState.Current.CreateServerAsync(name); await RefreshServersAsync(); }
        catch (Exception ex)
        {
            AppLog.Write($"create workspace failed: {ex}");
            ChannelTopicText.Text = "Create workspace failed: " + ex.Message;
        }
    }

    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or whitespace-only name gives "?".
        if (parts.Length == 0) return "?";
        // A single word gives its first two characters, or the whole word if shorter. For example,
        // " chat " gives "CH" and "x" gives "X".
        if (parts.Length == 1) return parts[0].Length < 2 ? parts[0].ToUpperInvariant() : parts[0][..2].ToUpperInvariant();
        // With two or more words, the first letters of the first two words are used, so "Team
        // Alpha Bravo" gives "TA".
        return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }

    /// <summary>
    /// Lists real categories by Position, with each category's channels ordered by
    /// PositionInCategory and then by name. Channels with no matching category come next, followed
    /// by the manager-only "New category" row, direct messages and members.
    /// </summary>
    private void RebuildSidebar()
    {
        SidebarStack.Children.Clear();
        var state = AppState.Current;
        // With no server loaded, the sidebar stays empty and shows no direct messages or members.
        if (state.CurrentServer == null) return;

        var categories = state.CurrentServer.Categories.OrderBy(c => c.Position).ToList();
        foreach (var category in categories)
        {
            AddSectionHeader(category.Id, category.Name.ToUpperInvariant());
            // A collapsed category keeps its header so it can be expanded again, but its channel
            // rows are skipped.
            if (_collapsedSections.Contains(category.Id)) continue;
            foreach (var ch in state.Channels.Where(c => c.CategoryId == category.Id)
                                            .OrderBy(c => c.PositionInCategory).ThenBy(c => c.Name))
                AddChannelRow(SidebarStack, ch, MinIndentPx, category.Id, true, IsVoice(ch), false, state.CurrentChannel?.Id == ch.Id);
        }

        // Uncategorized (or categories that no longer exist).
        var loose = state.Channels
            .Where(c => c.CategoryId == null || categories.All(x => x.Id != c.CategoryId))
            .OrderBy(c => c.Position).ThenBy(c => c.Name).ToList();
        // The ungrouped section appears only when some channel has no category or points to a
        // category that is not listed. It uses the fixed key "__channels".
        if (loose.Count > 0)
        {
            AddSectionHeader("__channels", "CHANNELS");
            if (!_collapsedSections.Contains("__channels"))
                foreach (var ch in loose) AddChannelRow(SidebarStack, ch, MinIndentPx, "__channels", false, IsVoice(ch), false, state.CurrentChannel?.Id == ch.Id);
        }

        if (CanManageChannels()) AddNewCategoryRow();

        AddDirectMessages();
        AddMembers();
    }

    private void AddSectionHeader(string key, string label)
    {
        // The arrow shows the state: "▸" means collapsed and "▾" means expanded.
        bool collapsed = _collapsedSections.Contains(key);
        var btn = new Button
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 6, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new TextBlock
            {
                Text = (collapsed ? "▸ " : "▾ ") + label,
                FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(0xA0, 0x9B, 0x9B, 0x9B)),
            },
        };
        btn.Click += (_, _) => ToggleSection(key);

        // Any key starting with "__" is treated as a synthetic section, not a category id. This is
        // what separates "__channels" from real categories.
        bool realCategory = !key.StartsWith("__", StringComparison.Ordinal);

        // Categories and the ungrouped "Channels" bucket both accept dropped channels; real
        // categories can additionally be dragged to reorder. Enabled only for managers.
        bool reorderable = CanManageChannels() && (realCategory || key == "__channels");
        if (reorderable)
        {
            if (realCategory)
            {
                btn.CanDrag = true;
                btn.DragStarting += (_, args) =>
                {
                    // A category drag clears _draggedChannelId, so only one kind of dragged item
                    // is recorded at a time.
                    _draggedCategoryId = key;
                    _draggedChannelId = null;
                    args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                    // The text payload is CategoryDragTag followed by the category id.
                    args.Data.SetText(CategoryDragTag + key);
                };
            }
            btn.AllowDrop = true;
            // DragOver offers Move for any drag. What the drop does is left to OnSectionDropAsync.
            btn.DragOver += (_, args) => { args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move; };
            btn.Drop += async (_, args) => await OnSectionDropAsync(key, args);
        }

        // Without reorder rights, the header is just the toggle button, with no "+" or "⋯"
        // actions.
        if (!reorderable) { SidebarStack.Children.Add(btn); return; }

        // Reorderable sections bundle the header button with a "+"
        // (create a channel here) and "⋯" (category options) in a single row.
        var grid = new Grid();
        // The header button takes the remaining width (star column), and the action buttons take
        // only the width they need (auto column).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(btn);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        var addBtn = new Button { Content = "+", FontSize = 13, Padding = new Thickness(4, 0, 4, 2), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromArgb(0xB4, 0x9B, 0x9B, 0x9B)) };
        AutomationProperties.SetName(addBtn, "Add channel");
        // In the "__channels" section the category id passed on is null, so the new channel is
        // created ungrouped.
        addBtn.Click += (_, _) => _ = ShowCreateChannelDialogAsync(realCategory ? key : null, "text");
        actions.Children.Add(addBtn);
        var more = new Button { Content = "⋯", FontSize = 13, Padding = new Thickness(4, 0, 4, 2), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromArgb(0xB4, 0x9B, 0x9B, 0x9B)) };
        AutomationProperties.SetName(more, "Section options");
        var menu = new MenuFlyout();
        var newTxt = new MenuFlyoutItem { Text = "New text channel" }; newTxt.Click += (_, _) => _ = ShowCreateChannelDialogAsync(realCategory ? key : null, "text");
        var newVoice = new MenuFlyoutItem { Text = "New voice channel" }; newVoice.Click += (_, _) => _ = ShowCreateChannelDialogAsync(realCategory ? key : null, "voice");
        menu.Items.Add(newTxt); menu.Items.Add(newVoice);
        // Only real categories can be renamed or deleted. The ungrouped section offers only
        // channel creation.
        if (realCategory)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var rename = new MenuFlyoutItem { Text = "Rename category" }; rename.Click += (_, _) => _ = ShowRenameCategoryDialogAsync(key);
            var delete = new MenuFlyoutItem { Text = "Delete category" }; delete.Click += (_, _) => _ = DeleteCategoryWithConfirmAsync(key);
            menu.Items.Add(rename); menu.Items.Add(delete);
        }
        // The menu is opened from the click handler at the "⋯" button rather than attached as the
        // button's flyout.
        more.Click += (_, _) => menu.ShowAt(more);
        actions.Children.Add(more);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        SidebarStack.Children.Add(grid);
    }

    /// <summary>
    /// Only "voice" changes the prompt wording and placeholder. Any other type value gets the text
    /// wording, but the type string is passed to CreateChannelAsync unchanged.
    /// </summary>
    private async Task ShowCreateChannelDialogAsync(string? categoryId, string type)
    {
        string? name = await Prompt.AskAsync(this, type == "voice" ? "Create voice channel" : "Create text channel", placeholder: type == "voice" ? "general" : "new-channel");
        // A cancelled or blank answer creates nothing. Otherwise the name is trimmed before it is
        // sent.
        if (name == null || string.IsNullOrWhiteSpace(name)) return;
        // The null-forgiving operator assumes a workspace is selected. Only ApiException is caught
        // and stored in LastError, so any other exception escapes into the discarded task.
        try { await AppState.Current.CreateChannelAsync(AppState.Current.CurrentServerSummary!.Id, name.Trim(), type, categoryId); await ReloadServerStructureAsync(); }
        catch (ApiException ex) { AppState.Current.LastError = ex.Message; }
    }

    private async Task ShowCreateCategoryDialogAsync()
    {
        string? name = await Prompt.AskAsync(this, "Create category", placeholder: "category name");
        if (name == null || string.IsNullOrWhiteSpace(name)) return;
        // Like channel creation, a successful call reloads the whole server structure instead of
        // inserting the category locally.
        try { await AppState.Current.CreateCategoryAsync(AppState.Current.CurrentServerSummary!.Id, name.Trim()); await ReloadServerStructureAsync(); }
        catch (ApiException ex) { AppState.Current.LastError = ex.Message; }
    }

    private async Task ShowRenameCategoryDialogAsync(string categoryId)
    {
        string? name = await Prompt.AskAsync(this, "Rename category", placeholder: "category name");
        // Blank or cancelled input leaves the category's name as it was.
        if (name == null || string.IsNullOrWhiteSpace(name)) return;
        try { await AppState.Current.RenameCategoryAsync(AppState.Current.CurrentServerSummary!.Id, categoryId, name.Trim()); await ReloadServerStructureAsync(); }
        catch (ApiException ex) { AppState.Current.LastError = ex.Message; }
    }

    private async Task DeleteCategoryWithConfirmAsync(string categoryId)
    {
        var ok = await Prompt.ConfirmAsync(this, "Delete category", "Delete this category? Its channels will become ungrouped.", danger: true);
        // Only an explicit true continues. A false or null result (dismissed dialog) cancels the
        // delete.
        if (ok != true) return;
        try { await AppState.Current.DeleteCategoryAsync(AppState.Current.CurrentServerSummary!.Id, categoryId); await ReloadServerStructureAsync(); }
        catch (ApiException ex) { AppState.Current.LastError = ex.Message; }
    }

    /// <summary>
    /// After a successful server delete, the local state is patched instead of reloading the
    /// structure: matching channels are removed, the open channel is cleared if it was the deleted
    /// one, and the sidebar is rebuilt.
    /// </summary>
    private async Task DeleteChannelWithConfirmAsync(Channel channel)
    {
        var ok = await Prompt.ConfirmAsync(this, "Delete channel", $"Delete #{channel.Name}? Its messages will be lost.", danger: true);
        if (ok != true) return;
        try
        {
            await AppState.Current.DeleteChannelAsync(AppState.Current.CurrentServerSummary!.Id, channel.Id);
            var state = AppState.Current;
            // ToList copies the matches first, because removing items from state.Channels while
            // enumerating it would throw.
            foreach (var gone in state.Channels.Where(c => c.Id == channel.Id).ToList()) state.Channels.Remove(gone);
            // If the deleted channel was open, its messages are cleared so they no longer show for
            // a channel that is gone.
            if (state.CurrentChannel?.Id == channel.Id)
            {
                state.CurrentChannel = null;
                MessagesStack.Children.Clear();
            }
            RebuildSidebar();
        }
        catch (ApiException ex) { AppState.Current.LastError = ex.Message; }
    }

    /// <summary>
    /// Shown only when CanManageChannels is true. It sits after all channel sections and before
    /// direct messages.
    /// </summary>
    private void AddNewCategoryRow()
    {
        var btn = new Button
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new TextBlock { Text = "+  New category", FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(0xA0, 0x9B, 0x9B, 0x9B)) },
        };
        AutomationProperties.SetName(btn, "New category");
        btn.Click += async (_, _) => await ShowCreateCategoryDialogAsync();
        SidebarStack.Children.Add(btn);
    }
}
