/*
 * Builds three parts of MainPage's server-management UI: a role-group manager panel placed in
 * ScrollPanel, sidebar section headers and sidebar channel rows. The group manager keeps its
 * working state (selected group, its member ids, the delete-confirmation flag, the color picked
 * for a new group) in locals that its nested functions and event handlers share. Each edit calls
 * AppState, then either re-reads the member list or reloads the server structure, and redraws.
 * Headers and rows pass drag data as text of the form "category|id" or "channel|id". Their drop
 * handlers read the prefix, work out new positions, call AppState and reload the structure,
 * writing caught exceptions to AppLog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jalderia.Core;
using Windows.ApplicationModel.DataTransfer;

namespace Jalderia.App.Pages;

public sealed partial class MainPage
{
    /// <summary>
    /// Shows the server's group list with an add-member picker and per-group delete.
    /// Selecting a group populates an "assign member" picker from the current member list;
    /// "Add" writes the membership row and re-reads it so the list reflects reality.
    /// </summary>
    private async Task ShowGroupManagerAsync()
    {
        var state = AppState.Current;
        var server = state.CurrentServerSummary;
        // With no current server the panel is never built, so ScrollPanel keeps whatever content
        // it had.
        if (server is null) return;
        var serverId = server.Id;
        // Every nested handler reads this at click time, not when its button was drawn, and
        // dereferences it with `!` because the details area is only filled while it is non-null.
        Group? selected = null;
        // Holds the user ids of the selected group's members and is replaced whole after each
        // selection, add or remove; RenderSelectedGroup draws its rows from it.
        var memberIds = new List<string>();
        var confirmDelete = false;
        // Stays null until a swatch in the creation row is clicked, and is passed unchanged to
        // CreateGroupAsync.
        string? newColor = null;
        // Kept so a click on one creation swatch can reset the borders of all the others.
        var swatchButtons = new List<Button>();

        var panel = new StackPanel { Spacing = MinIndentPx };
        panel.Children.Add(new TextBlock
        {
            Text = "ROLE GROUPS",
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Opacity = 0.55
        });

        // With no loaded server this falls back to an empty list, so the ListView starts empty
        // instead of failing.
        var groups = state.CurrentServer?.Groups ?? new List<Group>();
        var list = new ListView { ItemsSource = groups, DisplayMemberPath = "Name", Height = 180 };
        panel.Children.Add(list);

        var details = new StackPanel { Spacing = MinIndentPx };
        panel.Children.Add(details);

        // Reloads the server structure, rebinds the list and reselects by Id, since the list it
        // just bound is a different one. A null or unknown selectId leaves nothing selected.
        // Setting SelectedItem raises SelectionChanged, and the guard there keeps the members from
        // being fetched twice.
        async Task RefreshGroupsAsync(string? selectId)
        {
            await ReloadServerStructureAsync();
            groups = state.CurrentServer?.Groups ?? new List<Group>();
            list.ItemsSource = groups;
            list.SelectedItem = groups.Find(g => g.Id == selectId);
        }

        // Rebuilds the whole details area from `selected` and `memberIds`: the color row, one row
        // per member, the assign picker, Add and Delete. When nothing is selected it stays empty.
        void RenderSelectedGroup()
        {
            details.Children.Clear();
            // A redrawn Delete button starts unarmed, whatever was clicked before the redraw.
            confirmDelete = false;
            if (selected is null) return;

            var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Each entry is read as "#RRGGBB" with alpha fixed at 0xFF; for example "#3A7BD5"
            // gives R=0x3A, G=0x7B, B=0xD5. An entry shorter than seven characters or holding
            // non-hex digits throws while the details are drawn.
            foreach (var color in GroupColors)
            {
                var swatch = new Button
                {
                    Width = 32,
                    Height = 24,
                    MinWidth = 0,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF,
                        byte.Parse(color[1..3], NumberStyles.HexNumber),
                        byte.Parse(color[3..5], NumberStyles.HexNumber),
                        byte.Parse(color[5..7], NumberStyles.HexNumber))),
                    BorderBrush = (Brush)Application.Current.Resources["SurfaceBorderDarkBrush"],
                    BorderThickness = new Thickness(1)
                };
                // Passes null for the third argument and only the color for the fourth. The
                // returned group is stored before the refresh, so the SelectionChanged the refresh
                // raises sees the same Id and returns early, keeping memberIds as they are.
                swatch.Click += async (_, _) =>
                {
                    try
                    {
                        var updated = await state.UpdateGroupAsync(serverId, selected!.Id, null, color);
                        selected = updated;
                        await RefreshGroupsAsync(updated.Id);
                        RenderSelectedGroup();
                    }
                    catch (Exception ex) { AppLog.Write($"UpdateGroup failed: {ex}"); }
                };
                colorRow.Children.Add(swatch);
            }
            details.Children.Add(colorRow);

            // Member rows show the raw user id, while the picker below shows DisplayNameFor names.
            foreach (var id in memberIds)
            {
                var memberRow = new Grid();
                memberRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                memberRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var memberName = new TextBlock { Text = id, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(memberName, 0);
                memberRow.Children.Add(memberName);

                var remove = new Button { Content = "Remove", Style = (Style)Application.Current.Resources["SubtleButtonStyle"] };
                // Each handler captures its own `id`, because a foreach variable is fresh on each
                // pass.
                remove.Click += async (_, _) =>
                {
                    try
                    {
                        await state.RemoveGroupMemberAsync(serverId, selected!.Id, id);
                        // Membership is read back from the server rather than edited locally, so
                        // the rows match what was stored.
                        memberIds = await state.GetGroupMembersAsync(serverId, selected!.Id);
                        RenderSelectedGroup();
                    }
                    catch (Exception ex) { AppLog.Write($"RemoveGroupMember failed: {ex}"); }
                };
                Grid.SetColumn(remove, 1);
                memberRow.Children.Add(remove);
                details.Children.Add(memberRow);
            }

            var picker = new ComboBox { Header = "Assign member", MinWidth = 200 };
            // Every server member is offered, including those already in the group; the Tag
            // carries the user id that Add reads back.
            if (state.CurrentServer?.Members is { } members)
            {
                foreach (var member in members)
                    picker.Items.Add(new ComboBoxItem { Content = DisplayNameFor(member.UserId), Tag = member.UserId });
            }
            details.Children.Add(picker);

            var addMember = new Button { Content = "Add", Style = (Style)Application.Current.Resources["SecondaryButtonStyle"] };
            addMember.Click += async (_, _) =>
            {
                try
                {
                    // Clicking Add with nothing picked, or with an item whose Tag is not a string,
                    // does nothing.
                    if (picker.SelectedItem is not ComboBoxItem item || item.Tag is not string userId) return;
                    await state.AddGroupMemberAsync(serverId, selected!.Id, userId);
                    memberIds = await state.GetGroupMembersAsync(serverId, selected!.Id);
                    RenderSelectedGroup();
                }
                catch (Exception ex) { AppLog.Write($"AddGroupMember failed: {ex}"); }
            };
            details.Children.Add(addMember);

            var delete = new Button { Content = "Delete group", Style = (Style)Application.Current.Resources["SubtleButtonStyle"] };
            delete.Click += async (_, _) =>
            {
                try
                {
                    // Deleting takes two clicks: the first only arms the button and relabels it,
                    // and the second deletes. Any redraw or new selection disarms it.
                    if (!confirmDelete)
                    {
                        confirmDelete = true;
                        delete.Content = "Click again to confirm";
                        return;
                    }
                    await state.DeleteGroupAsync(serverId, selected!.Id);
                    selected = null;
                    confirmDelete = false;
                    // Refreshing with null clears the list selection, and since `selected` is now
                    // null the redraw empties the details area.
                    await RefreshGroupsAsync(null);
                    RenderSelectedGroup();
                }
                catch (Exception ex) { AppLog.Write($"DeleteGroup failed: {ex}"); }
            };
            details.Children.Add(delete);
        }

        list.SelectionChanged += async (_, _) =>
        {
            try
            {
                // Ignores a cleared selection and a reselection of the current group's Id, which
                // is what RefreshGroupsAsync produces when it sets SelectedItem itself.
                if (list.SelectedItem is not Group group || group.Id == selected?.Id) return;
                selected = group;
                confirmDelete = false;
                memberIds = await state.GetGroupMembersAsync(serverId, group.Id);
                RenderSelectedGroup();
            }
            catch (Exception ex) { AppLog.Write($"GetGroupMembers failed: {ex}"); }
        };

        // The creation form is added to the panel below the list, in this order: color label,
        // swatches, name, priority and the two toggles.
        var nameBox = new TextBox { Header = "Name" };

        panel.Children.Add(new TextBlock { Text = "Color", Opacity = 0.7, FontSize = 13 });
        var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var color in GroupColors)
        {
            var b = new Button
            {
                Width = 40,
                Height = 32,
                MinWidth = 0,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF,
                    byte.Parse(color[1..3], NumberStyles.HexNumber),
                    byte.Parse(color[3..5], NumberStyles.HexNumber),
                    byte.Parse(color[5..7], NumberStyles.HexNumber))),
                BorderBrush = (Brush)Application.Current.Resources["SurfaceBorderDarkBrush"],
                BorderThickness = new Thickness(1)
            };
            swatchButtons.Add(b);
            // The picked swatch is marked by a 2-pixel border; every other swatch is set back to
            // 1.
            b.Click += (_, _) =>
            {
                newColor = color;
                foreach (var other in swatchButtons)
                    other.BorderThickness = new Thickness(1);
                b.BorderThickness = new Thickness(2);
            };
            swatchRow.Children.Add(b);
        }
        panel.Children.Add(swatchRow);

        var priorityBox = new NumberBox { Header = "Priority", Value = 0, Minimum = 0, Maximum = 999, SmallChange = 1 };
        var hoistedBox = new ToggleSwitch { Header = "Hoisted" };
        var mentionableBox = new ToggleSwitch { Header = "Mentionable" };
        panel.Children.Add(nameBox);
        panel.Children.Add(priorityBox);
        panel.Children.Add(hoistedBox);
        panel.Children.Add(mentionableBox);

        var createButton = new Button { Content = "Create group", Style = (Style)Application.Current.Resources["SecondaryButtonStyle"] };
        createButton.Click += async (_, _) =>
        {
            // Reads the current server at click time instead of using the captured serverId, so a
            // server change since drawing is respected; blank or whitespace-only names are
            // ignored.
            var summary = AppState.Current.CurrentServerSummary;
            if (summary is null) return;
            if (string.IsNullOrWhiteSpace(nameBox.Text)) return;
            try
            {
                await AppState.Current.CreateGroupAsync(
                    summary.Id,
                    nameBox.Text!,
                    newColor);
                // On success the whole panel is rebuilt by calling this method again, which gives
                // fresh locals: no selection and no picked color.
                await ShowGroupManagerAsync();
            }
            catch (Exception ex)
            {
                AppLog.Write($"CreateGroup failed: {ex}");
            }
        };
        panel.Children.Add(createButton);

        ScrollPanel.Content = panel;
    }

    /// <summary>
    /// Sidebar header for a section. `key` is the category id for a real category, or the
    /// server id for the bare-channels group. Clicking the header collapses or expands it;
    /// dropping a category reorders categories, dropping a channel moves it into the section.
    /// </summary>
    private void AddSectionHeader(StackPanel list, string title, string key, bool realCategory)
    {
        // `_collapsedSections` holds the keys of collapsed sections and decides the arrow drawn
        // here.
        var collapsed = _collapsedSections.Contains(key);
        var header = new Grid
        {
            Margin = new Thickness(0, 12, 0, 2),
            AllowDrop = true,
            CanDrag = realCategory
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var toggle = new Button
        {
            Content = $"{(collapsed ? "›" : "⌄")} {title.ToUpperInvariant()}",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.Resources["SubtleButtonStyle"]
        };
        toggle.Click += (_, _) =>
        {
            // Remove returns false when the key was absent, so one call flips the state: an
            // expanded section becomes collapsed and the reverse. The sidebar rebuild then redraws
            // this header with the new arrow.
            if (!_collapsedSections.Remove(key))
                _collapsedSections.Add(key);
            RebuildSidebar();
        };
        Grid.SetColumn(toggle, 0);
        header.Children.Add(toggle);

        header.DragStarting += (_, args) => args.Data.SetText($"category|{key}");
        header.DragOver += (_, args) =>
        {
            // Any text is accepted as a move here; payloads are only told apart by their prefix on
            // drop.
            if (args.DataView.Contains(StandardDataFormats.Text)) args.AcceptedOperation = DataPackageOperation.Move;
        };
        header.Drop += async (_, args) =>
        {
            var payload = await args.DataView.GetTextAsync();
            var state = AppState.Current;
            var server = state.CurrentServerSummary;
            if (server is null) return;

            try
            {
                // A category dropped on the bare-channels header matches neither branch and is
                // ignored.
                if (payload.StartsWith("category|", StringComparison.Ordinal) && realCategory)
                {
                    var draggedId = payload["category|".Length..];
                    if (draggedId == key) return;

                    // Drop the dragged category just before the target, shifting the rest.
                    var ordered = (state.CurrentServer?.Categories ?? new List<ChannelCategory>())
                        .OrderBy(c => c.Position)
                        .ToList();
                    // Example with positions A0 B1 C2 D3, dragging D onto B: dragged=3 and
                    // target=1; removing D gives A B C, and inserting at 1 gives A D B C.
                    var dragged = ordered.FindIndex(c => c.Id == draggedId);
                    var target = ordered.FindIndex(c => c.Id == key);
                    if (dragged < 0 || target < 0) return;

                    var item = ordered[dragged];
                    ordered.RemoveAt(dragged);
                    ordered.Insert(target, item);

                    // Only categories whose stored Position differs from their new index are
                    // written, so in the example D, B and C are updated and A is skipped. Gaps in
                    // stored positions become 0..n-1. Updates run one at a time; a failure stops
                    // the loop, skips the reload and is logged.
                    for (var i = 0; i < ordered.Count; i++)
                    {
                        if (ordered[i].Position == i) continue;
                        await state.UpdateCategoryPositionAsync(server.Id, ordered[i].Id, i);
                    }
                    await ReloadServerStructureAsync();
                }
                else if (payload.StartsWith("channel|", StringComparison.Ordinal))
                {
                    var channelId = payload["channel|".Length..];
                    // A channel dropped on a header goes to index 0 of that section; for the
                    // bare-channels header the category is null.
                    var targetCategoryId = realCategory ? key : null;
                    await state.MoveChannelAsync(server.Id, channelId, targetCategoryId, 0);
                    await ReloadServerStructureAsync();
                }
            }
            catch (Exception ex)
            {
                AppLog.Write($"drag/drop failed: {ex}");
            }
        };

        var add = new Button
        {
            Content = "+",
            Width = 26,
            Height = 24,
            Padding = new Thickness(0),
            FontSize = 12,
            Style = (Style)Application.Current.Resources["SubtleButtonStyle"]
        };
        // The "+" button and the first menu item both create a text channel in this section.
        add.Click += async (_, _) => await ShowCreateChannelDialogAsync(realCategory ? key : null, "text");
        Grid.SetColumn(add, 1);
        header.Children.Add(add);

        var more = new Button
        {
            Content = "…",
            Width = 26,
            Height = 24,
            Padding = new Thickness(0),
            FontSize = 12,
            Style = (Style)Application.Current.Resources["SubtleButtonStyle"]
        };

        var menu = new MenuFlyout();
        var createItem = new MenuFlyoutItem { Text = "Create channel" };
        createItem.Click += async (_, _) => await ShowCreateChannelDialogAsync(realCategory ? key : null, "text");
        var createVoiceItem = new MenuFlyoutItem { Text = "Create voice channel" };
        createVoiceItem.Click += async (_, _) => await ShowCreateChannelDialogAsync(realCategory ? key : null, "voice");
        var renameItem = new MenuFlyoutItem { Text = "Rename category" };
        // Rename and delete are disabled for the bare-channels section, whose key is the server
        // id, not a category id.
        renameItem.IsEnabled = realCategory;
        renameItem.Click += async (_, _) => await ShowRenameCategoryDialogAsync(key);
        var deleteItem = new MenuFlyoutItem { Text = "Delete category" };
        deleteItem.IsEnabled = realCategory;
        deleteItem.Click += async (_, _) => await DeleteCategoryWithConfirmAsync(key);
        menu.Items.Add(createItem);
        menu.Items.Add(createVoiceItem);
        menu.Items.Add(renameItem);
        menu.Items.Add(deleteItem);

        more.Click += (_, _) => menu.ShowAt(more);
        Grid.SetColumn(more, 2);
        header.Children.Add(more);

        list.Children.Add(header);
    }

    private void AddChannelRow(StackPanel list, Channel channel, double indent, string sectionKey, bool sectionRealCategory,
        bool isVoice, bool embeddedUnder, bool selected)
    {
        // Unread and mention emphasis is not applied to the selected row; bold and full opacity
        // then come from `selected` alone.
        var unreadOrMention = !selected && (UnreadChannelIds.Contains(channel.Id) || MentionChannelIds.Contains(channel.Id));
        var row = new Grid
        {
            Margin = new Thickness(isVoice ? MinIndentPx * 3 : indent, 1, 0, 1),
            Padding = new Thickness(MinIndentPx, 6, MinIndentPx, 6),
            CornerRadius = new CornerRadius(QuickBarCornerRadius),
            Background = selected
                ? (Brush)Application.Current.Resources["SelectedItemFadeBrushLowest"]
                : (embeddedUnder
                    ? (Brush)Application.Current.Resources["CategoryFadeBrushLowest"]
                    : (Brush)Application.Current.Resources["ListItemFadeBrushLowest"]),
            AllowDrop = true
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = $"{(isVoice ? "🔊" : "#")} {channel.Name}",
            FontSize = 13,
            Opacity = unreadOrMention || selected ? 1 : 0.72,
            FontWeight = unreadOrMention || selected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 0);
        row.Children.Add(name);

        row.PointerPressed += async (_, _) =>
        {
            try { await SelectChannelAsync(channel); }
            catch (Exception ex) { AppLog.Write($"SelectChannel failed: {ex}"); }
        };

        row.CanDrag = true;
        row.DragStarting += (_, args) => args.Data.SetText($"channel|{channel.Id}");
        row.DragOver += (_, args) =>
        {
            if (args.DataView.Contains(StandardDataFormats.Text)) args.AcceptedOperation = DataPackageOperation.Move;
        };
        row.Drop += async (_, args) =>
        {
            try
            {
                var draggedId = await args.DataView.GetTextAsync();
                // Only channel payloads are handled; a category dropped on a channel row is
                // ignored.
                if (!draggedId.StartsWith("channel|", StringComparison.Ordinal)) return;
                draggedId = draggedId[("channel|".Length)..];

                var state = AppState.Current;
                var server = state.CurrentServerSummary;
                if (server is null) return;

                // Insert before this row, within its own section. Dragging a channel out of
                // one section's slot into another changes that channel's category_id.
                var sectionChannels = (state.CurrentServer?.Channels ?? new List<Channel>())
                    .Where(c => c.CategoryId == channel.CategoryId)
                    .OrderBy(c => c.Position)
                    .ToList();
                var draggedIndex = sectionChannels.FindIndex(c => c.Id == draggedId);
                var targetIndex = sectionChannels.FindIndex(c => c.Id == channel.Id);
                // If the target is missing from the reloaded structure, nothing is moved.
                if (targetIndex < 0) return;

                // When the dragged channel comes earlier in the same section, the index is lowered
                // by one to count positions without it. Example with a0 b1 c2 d3, dragging a onto
                // c: draggedIndex=0 and targetIndex=2 give 1. A channel from another section
                // (draggedIndex -1), or one dropped on itself, keeps targetIndex.
                var adjustedIndex = draggedIndex >= 0 && draggedIndex < targetIndex ? targetIndex - 1 : targetIndex;
                await state.MoveChannelAsync(server.Id, draggedId, channel.CategoryId, adjustedIndex);
                await ReloadServerStructureAsync();
            }
            catch (Exception ex)
            {
                AppLog.Write($"drag/drop failed: {ex}");
            }
        };

        var channelMenu = new MenuFlyout();

        var renameItem = new MenuFlyoutItem { Text = "Rename channel" };
        renameItem.Click += async (_, _) => await ShowRenameChannelDialogAsync(channel.Id);
        channelMenu.Items.Add(renameItem);

        var accessItem = new MenuFlyoutItem { Text = "Channel access…" };
        accessItem.Click += async (_, _) => await ShowChannelAccessAsync(channel);
        channelMenu.Items.Add(accessItem);

        // Only Stage channels get the topic item.
        if (channel.Type == ChannelType.Stage)
        {
            var topicItem = new MenuFlyoutItem { Text = "Edit stage topic…" };
            topicItem.Click += async (_, _) => await ShowStageTopicDialogAsync(channel);
            channelMenu.Items.Add(topicItem);
        }

        var deleteItem = new MenuFlyoutItem { Text = "Delete channel" };
        deleteItem.Click += async (_, _) =>
        {
            var server = AppState.Current.CurrentServerSummary;
            if (server is null) return;
            // Deletes at once, with no confirmation step, then reloads the sidebar's structure.
            try { await AppState.Current.DeleteChannelAsync(server.Id, channel.Id); await ReloadServerStructureAsync(); }
            catch (Exception ex) { AppLog.Write($"DeleteChannel failed: {ex}"); }
        };
        channelMenu.Items.Add(deleteItem);

        row.ContextFlyout = channelMenu;
        list.Children.Add(row);
    }
}
