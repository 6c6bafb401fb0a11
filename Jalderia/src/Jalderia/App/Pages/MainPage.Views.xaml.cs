/*
 * Builds, in code, the parts of the main page that change at runtime: a member flyout, the
 * pending-update button, the signed-in user's bar, and the central panel, which shows a direct
 * message, a text channel or a voice channel. RefreshViews is the central redraw. It updates the
 * user bar first, then reads AppState.Current to choose which view is visible, and for a voice
 * channel it hands off to BuildVoiceArea, which rebuilds the voice area from scratch each time.
 * The click handlers that open a DM or join voice end by calling RebuildSidebar and RefreshViews
 * so the page follows the new state. Group chips in the member flyout load after the flyout is
 * shown and replace a placeholder.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalderia.Core;
using Jalderia.Media;
using Jalderia.App;
using Colors = Microsoft.UI.Colors;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    void ShowMemberPopover(FrameworkElement anchor, Member member)
    {
        // With no session the right side is null, so isSelf is false unless the member's UserId is
        // null too.
        bool isSelf = member.UserId == AppState.Current.Auth.Session?.UserId;
        // A blank or whitespace display name falls back to the username; this name feeds the
        // avatar colour, the initial and the bold title.
        string name = string.IsNullOrWhiteSpace(member.DisplayName) ? member.Username : member.DisplayName;

        var panel = new StackPanel { Spacing = 8, MinWidth = 230 };

        // header: avatar + name + @username
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var av = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = new SolidColorBrush(ColorFor(name)) };
        av.Child = new TextBlock { Text = Initial(name), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(av);
        var names = new StackPanel { Spacing = 1 };
        names.Children.Add(new TextBlock { Text = name + (isSelf ? " (you)" : ""), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Theme.TextPrimary) });
        names.Children.Add(new TextBlock { Text = "@" + member.Username + " · " + member.Status, FontSize = 11, Foreground = new SolidColorBrush(Theme.TextMuted) });
        header.Children.Add(names);
        panel.Children.Add(header);

        var groupsPanel = new StackPanel { Spacing = 4 };
        // This placeholder stays until LoadMemberGroupsAsync clears the panel, and it stays for
        // good if there is no current server.
        groupsPanel.Children.Add(new TextBlock { Text = "Loading groups…", FontSize = 11, Foreground = new SolidColorBrush(Theme.TextMuted) });
        panel.Children.Add(groupsPanel);

        // Your own profile gets no Send Message button.
        if (!isSelf)
        {
            var dm = new Button { Content = "Send Message", HorizontalAlignment = HorizontalAlignment.Stretch, Background = new SolidColorBrush(Theme.Accent), Foreground = new SolidColorBrush(Colors.White), Padding = new Thickness(10, 5, 10, 5) };
            // After the DM opens, the sidebar and panel are rebuilt so the conversation is listed
            // and RefreshViews can switch to DmView.
            dm.Click += async (_, _) => { await AppState.Current.OpenDmAsync(member.UserId); RebuildSidebar(); RefreshViews(); };
            panel.Children.Add(dm);
        }

        // The flyout is shown before groups load, so it appears at once; the discarded task later
        // writes into groupsPanel, which is already part of the flyout content.
        new Flyout { Content = panel, Placement = FlyoutPlacementMode.Right }.ShowAt(anchor);
        _ = LoadMemberGroupsAsync(groupsPanel, member);
    }

    async Task LoadMemberGroupsAsync(StackPanel panel, Member member)
    {
        var server = AppState.Current.CurrentServerSummary;
        if (server == null) return;
        try
        {
            var groups = await AppState.Current.GetUserGroupsAsync(server.Id, member.UserId);
            // The placeholder is cleared only after the request returns, so "Loading groups…"
            // stays visible while it is pending.
            panel.Children.Clear();
            panel.Children.Add(new TextBlock { Text = "Groups", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Theme.TextMuted) });
            if (groups.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "No groups", FontSize = 11, Foreground = new SolidColorBrush(Theme.TextMuted) });
                return;
            }
            foreach (var group in groups)
            {
                Windows.UI.Color color = Theme.Parse(group.Color);
                // The fill is the group colour at alpha 34 of 255, a faint tint, with a fully
                // opaque border and text; for example, red gives a background of ARGB(34,255,0,0).
                var chip = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(34, color.R, color.G, color.B)), BorderBrush = new SolidColorBrush(color), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left };
                chip.Child = new TextBlock { Text = group.Name, FontSize = 11, Foreground = new SolidColorBrush(color) };
                panel.Children.Add(chip);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from Theme.Parse partway through the loop, lands here;
            // clearing removes chips already added, and one message replaces them.
            AppLog.Write("member groups failed: " + ex.Message);
            panel.Children.Clear();
            panel.Children.Add(new TextBlock { Text = "Could not load groups", FontSize = 11, Foreground = new SolidColorBrush(Theme.TextMuted) });
        }
    }

    // ---------- live update indicator ----------

    void OnUpdateAvailable(string version)
    {
        // Marshals onto the page's dispatcher queue, because ShowUpdateIndicator writes to UI
        // controls.
        DispatcherQueue.TryEnqueue(() => ShowUpdateIndicator(version));
    }

    void ShowUpdateIndicator(string version)
    {
        _updateVersion = version;
        // A blank version still shows the button with generic text; version "1.2" gives "Update
        // 1.2" and the tooltip "Update available — v1.2".
        UpdateButtonText.Text = string.IsNullOrWhiteSpace(version) ? "Update" : "Update " + version;
        ToolTipService.SetToolTip(UpdateButton, string.IsNullOrWhiteSpace(version) ? "Update available" : "Update available — v" + version);
        UpdateButton.Visibility = Visibility.Visible;
    }

    void UpdateButton_Click(object sender, RoutedEventArgs e) => CheckForUpdate();

    // ---------- user bar ----------

    void UpdateUserBar()
    {
        var state = AppState.Current;
        // The null-forgiving access is reached only when DisplayName is non-blank, which means
        // Session is non-null.
        string name = string.IsNullOrWhiteSpace(state.Auth.Session?.DisplayName) ? state.Username : state.Auth.Session!.DisplayName;
        UserNameText.Text = name;
        UserInitialText.Text = Initial(name);
        // The initial-letter avatar is always filled in, so it is ready whenever the image path
        // falls back to it.
        UserAvatarBorder.Background = new SolidColorBrush(ColorFor(name));

        // Prefer the server-stored profile picture over the initial-letter avatar.
        string? avatarUrl = MessageVm.ResolveAvatarUrl(state.Auth.Session?.AvatarUrl);
        if (string.IsNullOrEmpty(avatarUrl))
        {
            UserAvatarImageBorder.Visibility = Visibility.Collapsed;
            UserAvatarBorder.Visibility = Visibility.Visible;
        }
        else
        {
            // new Uri throws on a malformed or relative string; the catch then shows the
            // initial-letter avatar instead.
            try
            {
                UserAvatarImageBorder.Background = new ImageBrush
                {
                    ImageSource = new BitmapImage(new Uri(avatarUrl)),
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
                };
                UserAvatarImageBorder.Visibility = Visibility.Visible;
                UserAvatarBorder.Visibility = Visibility.Collapsed;
            }
            catch
            {
                UserAvatarImageBorder.Visibility = Visibility.Collapsed;
                UserAvatarBorder.Visibility = Visibility.Visible;
            }
        }

        // With no session, or no manual status, the value is treated as "online".
        string manual = state.Auth.Session?.ManualStatus ?? "online";
        // Only "away", "busy" and "hidden" override the label; any other value, "online" included,
        // shows the connection state.
        UserStatusText.Text = manual switch { "away" => "Away", "busy" => "Busy", "hidden" => "Invisible", _ => state.IsOnline ? "Online" : "Offline" };
        // The colour follows only the connection, so "Away" while connected is drawn in the
        // success colour.
        UserStatusText.Foreground = new SolidColorBrush(state.IsOnline ? Theme.Success : TextDim);
    }

    // ---------- main panel ----------

    void RefreshViews()
    {
        var state = AppState.Current;
        var ch = state.CurrentChannel;
        // The user bar is redrawn on every refresh, before the view is chosen.
        UpdateUserBar();

        // a direct message takes over the panel
        if (state.IsDmActive)
        {
            // If the active conversation id matches no conversation, control falls through to the
            // normal channel view below.
            var conv = state.Conversations.FirstOrDefault(c => c.Id == state.ActiveConversationId);
            if (conv != null)
            {
                string name = string.IsNullOrWhiteSpace(conv.User.DisplayName) ? conv.User.Username : conv.User.DisplayName;
                ChannelGlyphText.Text = "@";
                ChannelTitleText.Text = name;
                ChannelTopicText.Text = "@" + conv.User.Username;
                TextChannelView.Visibility = Visibility.Collapsed;
                VoiceChannelView.Visibility = Visibility.Collapsed;
                DmView.Visibility = Visibility.Visible;
                // Scrolls the DM list to its newest end each time the DM view is shown.
                ScrollToBottom(DmMessageList);
                return;
            }
        }
        // Every path that is not a DM hides DmView here.
        DmView.Visibility = Visibility.Collapsed;

        // With no channel selected, the empty text view is shown under a placeholder title.
        if (ch == null)
        {
            ChannelGlyphText.Text = "#";
            ChannelTitleText.Text = "Select a channel";
            ChannelTopicText.Text = "";
            TextChannelView.Visibility = Visibility.Visible;
            VoiceChannelView.Visibility = Visibility.Collapsed;
            return;
        }

        bool voice = IsVoice(ch);
        ChannelGlyphText.Text = voice ? "◉" : "#";
        ChannelTitleText.Text = ch.Name;
        ChannelTopicText.Text = ch.Topic ?? "";
        TextChannelView.Visibility = voice ? Visibility.Collapsed : Visibility.Visible;
        VoiceChannelView.Visibility = voice ? Visibility.Visible : Visibility.Collapsed;

        if (!voice)
        {
            // Connected to voice but viewing a text channel: nudge the user back to the call.
            bool inVoice = state.Voice.IsConnected;
            // The bar appears only when the user is connected to voice while viewing a text
            // channel.
            StillInVoiceBar.Visibility = inVoice ? Visibility.Visible : Visibility.Collapsed;
            if (inVoice)
            {
                // If the active voice channel is not in state.Channels, the label reads "#voice".
                var voiceCh = state.Channels.FirstOrDefault(c => c.Id == state.Voice.ActiveChannelId);
                StillInVoiceText.Text = "Connected to #" + (voiceCh?.Name ?? "voice") + " — voice is still active";
            }
            return;
        }

        BuildVoiceArea(ch);
    }

    void BuildVoiceArea(Channel channel)
    {
        var state = AppState.Current;
        // Clearing also detaches the video host, so its Parent becomes null and EnsureVideoHost
        // can insert it again on this pass.
        VoiceArea.Children.Clear();

        // Being connected to a different voice channel counts as not being in this one, so the
        // join screen is shown.
        bool inChannel = state.Voice.IsConnected && state.Voice.ActiveChannelId == channel.Id;
        VoiceControls.Visibility = inChannel ? Visibility.Visible : Visibility.Collapsed;

        if (!inChannel)
        {
            // A channel with no VoiceUsers entry counts as 0; n=1 reads "1 participant", and n=3
            // reads "3 participants".
            int n = state.VoiceUsers.GetValueOrDefault(channel.Id)?.Count ?? 0;
            var idle = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 12, Margin = new Thickness(0, 60, 0, 0) };
            idle.Children.Add(new TextBlock { Text = "◉", FontSize = 56, Foreground = new SolidColorBrush(Theme.TextMuted), HorizontalAlignment = HorizontalAlignment.Center });
            idle.Children.Add(new TextBlock { Text = channel.Name, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center });
            idle.Children.Add(new TextBlock { Text = n <= 0 ? "Voice channel — click Join to connect" : $"{n} participant{(n == 1 ? "" : "s")} — click Join to connect", FontSize = 14, Foreground = new SolidColorBrush(Theme.TextSecondary), HorizontalAlignment = HorizontalAlignment.Center });
            var join = new Button { Content = "Join Voice", Background = new SolidColorBrush(Green), Foreground = new SolidColorBrush(Colors.White), FontWeight = FontWeights.SemiBold, Padding = new Thickness(24, 8, 24, 8), HorizontalAlignment = HorizontalAlignment.Center };
            // A failed join is only logged; the sidebar and panel are rebuilt either way, so the
            // join screen is drawn again.
            join.Click += async (_, _) => { try { await AppState.Current.JoinVoiceAsync(channel); } catch (Exception ex) { AppLog.Write($"voice join failed: {ex}"); } RebuildSidebar(); RefreshViews(); };
            idle.Children.Add(join);
            VoiceArea.Children.Add(idle);
            return;
        }

        // Ensure embedded video host when an active voice channel exists.
        EnsureVideoHost();

        // Participant cards
        var cards = state.Voice.Participants.ToList().Select(id => (id, DisplayNameFor(id))).ToList();
        // Three equal star columns hold the cards, and the grid is capped at 920 pixels wide and
        // centred.
        var grid = new Grid { MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int col = 0;
        foreach (var (id, name) in cards)
        {
            var tileBorder = new Border { Margin = new Thickness(6), Padding = new Thickness(12), CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Theme.PanelAlt), BorderBrush = new SolidColorBrush(Theme.Success), BorderThickness = new Thickness(0) };
            var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            var avatar = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = new SolidColorBrush(ColorFor(name)), HorizontalAlignment = HorizontalAlignment.Center };
            avatar.Child = new TextBlock { Text = Initial(name), FontSize = 20, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(avatar);
            // Your own card is tagged "(you)" by comparing its id with the session user id.
            stack.Children.Add(new TextBlock { Text = name + (id == state.Auth.Session?.UserId ? " (you)" : ""), FontSize = 13, Foreground = new SolidColorBrush(TextMain), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            tileBorder.Child = stack;
            // Card index maps to column col%3 and row col/3; the fifth card (col 4) lands in
            // column 1, row 1.
            Grid.SetColumn(tileBorder, col % 3);
            Grid.SetRow(tileBorder, col / 3);
            // One Auto row is added per card, more rows than col/3 needs; the extra rows have no
            // children and take no height.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(tileBorder);
            col++;
        }
        VoiceArea.Children.Add(grid);

        // The toggle states and the camera label are set from the voice state after each rebuild.
        MuteButton.IsChecked = state.Voice.IsMuted;
        DeafenButton.IsChecked = state.Voice.IsDeafened;
        CameraButton.Content = state.Voice.IsCameraOn ? "Camera On" : "Camera";
    }

    void EnsureVideoHost()
    {
        // An element can have only one parent, so the host is inserted only while it is detached.
        if (_videoHost.Parent != null) return;
        // With no video tiles, the host is left out and the voice area shows only the participant
        // cards.
        if (_videoTiles.Count == 0) return;
        if (!AppState.Current.Voice.IsConnected) return;
        // The type check ignores case, so "Voice" and "VOICE" both pass.
        if (!string.Equals(AppState.Current.CurrentChannel?.Type, "voice", StringComparison.OrdinalIgnoreCase)) return;
        // Index 0 places the video above the participant grid when the grid already exists; when
        // called from BuildVoiceArea the area is still empty at this point.
        VoiceArea.Children.Insert(0, _videoHost);
    }
}
