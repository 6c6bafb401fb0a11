using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalderia.App.Services;
using Jalderia.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Jalderia.App.Pages;

public sealed partial class MainPage
{
    /// <summary>Prefix of a dragged category's text payload; a channel's is "channel|".</summary>
    private const string CategoryDragTag = "category|";
    private const double MinIndentPx = 8;
    private const double QuickBarCornerRadius = 6;

    private string? _draggedCategoryId;
    private string? _draggedChannelId;
    private Task? _voiceWebInit;

    private HashSet<string> UnreadChannelIds => AppState.Current.Unread.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToHashSet();
    private HashSet<string> MentionChannelIds => AppState.Current.MentionUnread.Where(kv => kv.Value).Select(kv => kv.Key).ToHashSet();

    /// <summary>The closure of the changelog's Line: the panel the releases go into.</summary>
    private struct ChangelogBuilder
    {
        public StackPanel panel;
    }

    private sealed partial class ChannelActions
    {
        public Channel channel = null!;
        public MainPage page = null!;
        public MenuFlyout channelMenu = new();
    }

    private void ToggleSection(string key)
    {
        if (!_collapsedSections.Remove(key)) _collapsedSections.Add(key);
        RebuildSidebar();
    }

    private async Task RefreshServersAsync()
    {
        await AppState.Current.LoadServersAsync();
        RebuildServers();
    }

    /// <summary>After a rename in the workspace settings, the rail and the title show the new name.</summary>
    private async void ApplyServerRename()
    {
        await RefreshServersAsync();
        var state = AppState.Current;
        if (state.Servers.FirstOrDefault(s => s.Id == state.CurrentServerSummary?.Id) is { } server)
            WorkspaceNameText.Text = server.Name;
    }

    /// <summary>Lays the video tiles out again, wider in full screen.</summary>
    private void ApplyVideoLayout()
    {
        _videoHost.MaxWidth = _voiceFullscreen ? double.PositiveInfinity : 940;
        RelayoutVideoHost();
        EnsureVideoHost();
    }

    /// <summary>A drop on a section header: a category takes that category's place, a channel goes to the end of the section.</summary>
    private async Task OnSectionDropAsync(string key, DragEventArgs args)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server || state.CurrentServer is null || !args.DataView.Contains(StandardDataFormats.Text)) return;
        var payload = await args.DataView.GetTextAsync();
        var category = key.StartsWith("__", StringComparison.Ordinal) ? null : key;
        try
        {
            if (payload.StartsWith(CategoryDragTag, StringComparison.Ordinal) && category != null)
            {
                var ordered = state.CurrentServer.Categories.OrderBy(c => c.Position).ToList();
                var dragged = ordered.FindIndex(c => c.Id == payload[CategoryDragTag.Length..]);
                var target = ordered.FindIndex(c => c.Id == category);
                if (dragged < 0 || target < 0 || dragged == target) return;
                var item = ordered[dragged];
                ordered.RemoveAt(dragged);
                ordered.Insert(target, item);
                for (var i = 0; i < ordered.Count; i++)
                    if (ordered[i].Position != i) await state.UpdateCategoryPositionAsync(server.Id, ordered[i].Id, i);
            }
            else if (payload.StartsWith("channel|", StringComparison.Ordinal))
                await state.MoveChannelAsync(server.Id, payload["channel|".Length..], category, state.Channels.Count(c => c.CategoryId == category));
            else return;
            await ReloadServerStructureAsync();
        }
        catch (Exception ex) { AppLog.Write($"section drop failed: {ex}"); }
    }

    private void AddDirectMessages()
    {
        var state = AppState.Current;
        AddSectionHeader("__dms", "DIRECT MESSAGES");
        if (_collapsedSections.Contains("__dms")) return;
        foreach (var conv in state.Conversations)
        {
            var name = string.IsNullOrWhiteSpace(conv.User.DisplayName) ? conv.User.Username : conv.User.DisplayName;
            var unread = state.DmUnread.GetValueOrDefault(conv.Id);
            var row = SidebarButton("@ " + name + (unread > 0 ? $"  ({unread})" : ""), unread > 0, state.ActiveConversationId == conv.Id);
            row.Click += async (_, _) => { await state.SelectConversationAsync(conv); RebuildSidebar(); RefreshViews(); };
            SidebarStack.Children.Add(row);
        }
    }

    private void AddMembers()
    {
        var state = AppState.Current;
        var members = state.CurrentServer?.Members ?? new List<Member>();
        AddSectionHeader("__members", $"MEMBERS — {members.Count}");
        if (_collapsedSections.Contains("__members")) return;
        foreach (var member in members.OrderBy(m => m.Status == "offline").ThenBy(m => m.Username))
        {
            var name = string.IsNullOrWhiteSpace(member.DisplayName) ? member.Username : member.DisplayName;
            var row = SidebarButton(name, false, false);
            var label = (UIElement)row.Content;
            var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(StatusColor(member.Status)), VerticalAlignment = VerticalAlignment.Center };
            row.Content = null;
            row.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { dot, label } };
            row.Click += (_, _) => ShowMemberPopover(row, member);
            SidebarStack.Children.Add(row);
        }
    }

    private static Button SidebarButton(string text, bool bold, bool active) => new()
    {
        Background = new SolidColorBrush(active ? ActiveRow : Microsoft.UI.Colors.Transparent),
        BorderThickness = new Thickness(0),
        Padding = new Thickness(8, 5, 8, 5),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Content = new TextBlock
        {
            Text = text, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = bold || active ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(bold || active ? Theme.TextPrimary : TextMain),
        },
    };

    private async Task ShowRenameChannelDialogAsync(string channelId)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server) return;
        var current = state.Channels.FirstOrDefault(c => c.Id == channelId)?.Name;
        var name = await Prompt.AskAsync(this, "Rename channel", placeholder: current ?? "channel name");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await state.Api.PatchAsync($"/api/v1/servers/{server.Id}/channels/{channelId}", new { name = name.Trim() });
            await ReloadServerStructureAsync();
        }
        catch (ApiException ex) { state.LastError = ex.Message; }
    }

    private async Task ShowStageTopicDialogAsync(Channel channel)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server) return;
        var topic = await Prompt.AskAsync(this, "Stage topic", placeholder: channel.Topic ?? "topic");
        if (topic == null) return;
        try
        {
            await state.Api.PatchAsync($"/api/v1/servers/{server.Id}/channels/{channel.Id}", new { topic = topic.Trim() });
            await ReloadServerStructureAsync();
        }
        catch (ApiException ex) { state.LastError = ex.Message; }
    }

    /// <summary>A titled block of settings.</summary>
    private static Border Section(string title, UIElement body) => new()
    {
        Padding = new Thickness(0, 8, 0, 0),
        Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(TextDim) },
                body,
            },
        },
    };

    /// <summary>An expandable setting; its content is filled the first time it opens.</summary>
    private static Expander SettingRow(string title, string glyph, Action<ContentControl> fill, bool expanded)
    {
        var row = new Expander
        {
            Header = $"{glyph}  {title}",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var filled = false;
        void Fill() { if (!filled) { filled = true; fill(row); } }
        row.Expanding += (_, _) => Fill();
        if (expanded) { Fill(); row.IsExpanded = true; }
        return row;
    }
}
