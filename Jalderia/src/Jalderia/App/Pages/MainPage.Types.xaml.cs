/*
 * Holds the main page's fixed color and emoji tables, a few small page handlers, and the nested
 * helper types that other parts of the page use. The voice WebView handler reads JSON messages
 * posted by the web content and passes each recognized "type" to the page's connect, teardown,
 * fullscreen or chat-visibility method. The nested classes hold per-item state: video streams and
 * tiles being drawn, an invite payload, shared delegates for filtering and ordering, and
 * per-message closures. In those closures, MessageActionsScope owns the message, and ReactionScope
 * reaches it through its actions field, so every button built for one message acts on that same
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Jalderia.Core;
using Jalderia.Media;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Eight "#RRGGBB" strings; nothing here fixes how a group is mapped onto one of them.
    /// </summary>
    private static readonly string[] GroupColors = ["#5865F2", "#57F287", "#FEE75C", "#EB459E", "#ED4245", "#3BA55D", "#FAA61A", "#9B59B6"];

    /// <summary>
    /// Some entries such as "✌️" carry a variation selector, so an entry can be more than one char
    /// long; treat each entry as a whole string, never index it by character.
    /// </summary>
    private static readonly string[] EmojiSet =
    [
        "😀", "😁", "😂", "🤣", "😃", "😄", "😅", "😊", "🙂", "🙃", "😉", "😍", "🥰", "😘", "😋", "😎", "🤔", "🤨", "😐", "😴",
        "😭", "😤", "😡", "🤯", "🥳", "🤗", "🤩", "😇", "🤠", "🥲", "😬", "🙄", "👍", "👎", "👏", "🙌", "🤝", "🙏", "💪", "👀",
        "🫡", "🤞", "✌️", "🤙", "👋", "🖐️", "☝️", "✋", "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "🤍", "💔", "❣️", "💯", "🔥",
        "✨", "⭐", "🌟", "💫", "🎉", "🎊", "🎁", "🏆", "🥇", "🎯", "🚀", "💡", "✅", "❌", "⚠️", "❗", "❓", "📌", "📎", "🔗",
        "💬", "🗨️", "🔔", "🔕", "🎵", "🎶", "☕", "🍕", "🍻", "🎮", "🕹️", "💻", "📱", "🖥️", "⌨️", "🖱️", "😺", "🐶", "🐱", "🦊",
        "🐻", "🐼", "🦄", "🐢", "🐙", "🦀", "🌈", "☀️", "🌙", "⚡", "❄️", "🌊",
    ];

    /// <summary>
    /// Eight "#RRGGBB" strings, kept separate from GroupColors so the two tables can differ.
    /// </summary>
    private static readonly string[] AvatarPalette = ["#5865F2", "#2BAC76", "#E01D5A", "#F0B232", "#8B5CF6", "#1264A3", "#E67E22", "#1ABC9C"];

    private void SearchAccelerator_Invoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marking the event handled stops the same key press from also reaching other handlers, so
        // search opens once per shortcut.
        args.Handled = true;
        OpenSearch();
    }

    private void ShowUpdateProgress(int p)
    {
        // The value is shown as given, with no clamping; 42 becomes "Updating… 42%".
        UpdateButtonText.Text = $"Updating… {p}%";
    }

    /// <summary>
    /// Runs as async void, so the catch below is the only thing that keeps a failed parse or a
    /// failed awaited call from escaping the event.
    /// </summary>
    private async void VoiceWeb_WebMessageReceived(Microsoft.Web.WebView2.Core.CoreWebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // Disposing the document at the end of the handler returns its pooled buffers;
            // elements read from it must not be kept afterwards.
            using var doc = System.Text.Json.JsonDocument.Parse(args.WebMessageAsJson);
            // Messages without a "type" property are dropped silently, and any type not matched
            // below is ignored as well.
            if (!doc.RootElement.TryGetProperty("type", out var t)) return;
            var type = t.GetString();
            if (type == "ready")
            {
                // The ready flag is recorded before the connect message is sent.
                _voiceWebReady = true;
                await SendVoiceConnectAsync();
            }
            else if (type == "left")
            {
                await EndVoiceWebAsync();
            }
            else if (type == "fullscreen")
            {
                // A missing "on" counts as false; a value that is not a JSON boolean makes
                // GetBoolean throw, which the catch logs.
                var on = doc.RootElement.TryGetProperty("on", out var v) && v.GetBoolean();
                await SetVoiceFullscreenAsync(on);
            }
            else if (type == "chat")
            {
                var hidden = doc.RootElement.TryGetProperty("hidden", out var h) && h.GetBoolean();
                SetVoiceChatHidden(hidden);
            }
        }
        catch (Exception ex) { AppLog.Write("voice web message failed: " + ex.Message); }
    }

    /// <summary>
    /// Appends to whatever the box already holds and does not clear it. The "System default" entry
    /// carries an empty tag, so passing "" as selected picks it. If no tag matches, the selection
    /// stays at index 0.
    /// </summary>
    internal static void FillDeviceBox(ComboBox box, IEnumerable<(string, string)> devices, string selected)
    {
        var items = box.Items;
        items.Add(new ComboBoxItem { Content = "System default", Tag = "" });
        foreach (var (id, name) in devices)
            items.Add(new ComboBoxItem { Content = name, Tag = id });
        box.SelectedIndex = 0;
        // Scans every ComboBoxItem in the box, including items added before this call, and stops
        // at the first tag equal to selected.
        foreach (var it in items.OfType<ComboBoxItem>())
            if (it.Tag as string == selected) { box.SelectedItem = it; return; }
    }

    /// <summary>
    /// Writes one bold "version — date" heading and then one wrapped bullet line per item; an empty
    /// items array yields only the heading.
    /// </summary>
    private static void AddChangelogRelease(string version, string date, string[] items, ref ChangelogBuilder builder)
    {
        builder.panel.Children.Add(new TextBlock
        {
            Text = $"{version} — {date}",
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 14,
            Foreground = new SolidColorBrush(Theme.TextPrimary),
        });
        foreach (var item in items)
        {
            builder.panel.Children.Add(new TextBlock
            {
                Text = "• " + item,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = new SolidColorBrush(Theme.TextSecondary),
            });
        }
    }

    /// <summary>
    /// Drawing state for one video stream; only LastRender and Rendering change after construction.
    /// </summary>
    private sealed class VideoPumpEntry
    {
        public string Key { get; init; } = "";
        /// <summary>
        /// null! asserts these are always set by the initializer.
        /// </summary>
        public SelvaTo.Rtc.VideoStream Stream { get; init; } = null!;
        public Microsoft.UI.Xaml.Controls.Image Image { get; init; } = null!;
        public SoftwareBitmapSource Source { get; init; } = null!;
        public DateTime LastRender { get; set; }
        public bool Rendering { get; set; }
    }

    /// <summary>
    /// A remote participant's tile; every property is init-only, so a changed track or label needs
    /// a new instance.
    /// </summary>
    private sealed class RemoteVideoTile
    {
        public string Identity { get; init; } = "";
        public string Name { get; init; } = "";
        public SelvaTo.Rtc.RemoteVideoTrack Track { get; init; } = null!;
        public Microsoft.UI.Xaml.Controls.Image Image { get; init; } = null!;
        public string Label { get; init; } = "";
    }

    private sealed class InviteDto
    {
        /// <summary>
        /// Maps the JSON "code" property; any other properties in the payload are not read.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string Code { get; set; } = "";
    }

    /// <summary>
    /// Pairs one shared Instance with static delegate fields whose signatures match its instance
    /// methods, so one delegate per purpose can be stored and reused.
    /// </summary>
    [Serializable]
    private sealed class LambdaCache
    {
        public static readonly LambdaCache Instance = new LambdaCache();

        public static Func<AccessPrincipal, bool> GroupFilter;

        public static Func<AccessPrincipal, string> GroupIdSelector;

        public static Func<AccessPrincipal, bool> UserFilter;

        public static Func<AccessPrincipal, string> UserIdSelector;

        public static Func<KeyValuePair<string, CheckBox>, bool> CheckedGroupFilter;

        public static Func<KeyValuePair<string, CheckBox>, AccessPrincipal> GroupPrincipalSelector;

        public static Func<KeyValuePair<string, CheckBox>, bool> CheckedUserFilter;

        public static Func<KeyValuePair<string, CheckBox>, AccessPrincipal> UserPrincipalSelector;

        public static Microsoft.UI.Dispatching.DispatcherQueueHandler DispatchHandler;

        public static Func<Channel, bool> ChannelFilter;

        public static Func<ChannelCategory, int> CategoryOrder;

        public static Func<Channel, int> ChannelOrder;

        public static Func<Channel, string> ChannelNameOrder;

        public static Func<Channel, int> SecondChannelOrder;

        public static Func<Channel, string> SecondChannelNameOrder;

        public static Microsoft.UI.Xaml.DragEventHandler DragOverHandler;

        public static Func<ChannelCategory, int> SecondCategoryOrder;

        public static Microsoft.UI.Xaml.DragEventHandler SecondDragOverHandler;

        public static Func<Channel, int> ThirdChannelOrder;

        public static Func<Channel, string> ThirdChannelNameOrder;

        public static Func<Member, bool> MemberFilter;

        public static Func<Member, bool> SecondMemberFilter;

        public static Windows.Foundation.TypedEventHandler<Microsoft.Web.WebView2.Core.CoreWebView2, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs> PermissionRequestedHandler;

        internal bool IsGroupPrincipal(AccessPrincipal p)
        {
                // Exact, case-sensitive match; "Group" or "GROUP" does not count.
                return p.PrincipalType == "group";
        }

        internal string GroupPrincipalId(AccessPrincipal p)
        {
                return p.PrincipalId;
        }

        internal bool IsUserPrincipal(AccessPrincipal p)
        {
                return p.PrincipalType == "user";
        }

        internal string UserPrincipalId(AccessPrincipal p)
        {
                return p.PrincipalId;
        }

        internal bool IsGroupChecked(KeyValuePair<string, CheckBox> kv)
        {
                // IsChecked is a bool?, so both false and the indeterminate null count as
                // unchecked.
                return kv.Value.IsChecked == true;
        }

        internal AccessPrincipal ToGroupPrincipal(KeyValuePair<string, CheckBox> kv)
        {
                // The dictionary key becomes the principal id, so keys must be ids and not display
                // names.
                return new AccessPrincipal { PrincipalType = "group", PrincipalId = kv.Key };
        }

        internal bool IsUserChecked(KeyValuePair<string, CheckBox> kv)
        {
                return kv.Value.IsChecked == true;
        }

        internal AccessPrincipal ToUserPrincipal(KeyValuePair<string, CheckBox> kv)
        {
                return new AccessPrincipal { PrincipalType = "user", PrincipalId = kv.Key };
        }

        internal int CategoryPosition(ChannelCategory c)
        {
                return c.Position;
        }

        internal void AcceptMove(object sender, DragEventArgs args)
        {
                // Declaring Move lets the drop target show a move cursor instead of refusing the
                // drop.
                args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        }

        internal int ChannelPosition(Channel c)
        {
                return c.PositionInCategory;
        }

        internal string ChannelName(Channel c)
        {
                return c.Name;
        }
    }

    /// <summary>
    /// Per-message state shared by the message's action buttons.
    /// </summary>
    private sealed class MessageActionsScope
    {
        public MainPage owner;

        public MessageVm message;

        public object sender;

        public Action<string> reactionPicked;

        public Microsoft.UI.Dispatching.DispatcherQueueHandler pickerHandler;

        internal void React_Click(object button, RoutedEventArgs e)
        {
                // Opens the picker through a later dispatcher callback instead of directly inside
                // the click handler.
                owner.DispatcherQueue.TryEnqueue(ShowPicker);
        }

        internal void ShowPicker()
        {
                // ??= builds the SendReaction delegate on the first open and reuses it afterwards.
                owner.ShowEmojiPicker((FrameworkElement)sender, reactionPicked ??= SendReaction);
        }

        internal void SendReaction(string emoji)
        {
                // The returned task is discarded, so a failure in sending is not observed here.
                _ = AppState.Current.SendReactionAsync(message, emoji);
        }

        internal async void Thread_Click(object button, RoutedEventArgs e)
        {
                await AppState.Current.OpenThreadAsync(message);
        }

        internal async void Edit_Click(object button, RoutedEventArgs e)
        {
                await owner.EditMessageAsync(message);
        }

        internal async void Delete_Click(object button, RoutedEventArgs e)
        {
                await AppState.Current.DeleteMessageAsync(message);
        }
    }

    /// <summary>
    /// One instance per shown reaction; it reads the message through actions, so it always targets
    /// the same item as the other buttons.
    /// </summary>
    private sealed class ReactionScope
    {
        public MessageActionsScope actions;

        public string emoji;

        internal async void Reaction_Click(object sender, RoutedEventArgs e)
        {
                await AppState.Current.SendReactionAsync(actions.message, emoji);
        }
    }

    private sealed partial class FrameRenderScope
    {
        /// <summary>
        /// These fields are the data one frame-render step works from.
        /// </summary>
        public MainPage owner;

        public int width;

        public int height;

        public byte[] bgra;
    }
}
