/*
 * Builds the per-bubble view model from channel messages and from DM messages, and converts
 * between composer text and the server's simple HTML. From and FromDm display the display name,
 * falling back to the username when it is blank, and format the time as local HH:mm. They strip
 * the HTML into a plain Body but keep the raw Html, resolve attachment and avatar URLs against
 * AppState's server URL, and hash the author name to pick a palette color. Pending builds a local
 * placeholder with a random "pending-" id and the raw body as its Html. Only ReactionsText raises
 * change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Jalderia.Core;

namespace Jalderia.App;

/// <summary>
/// View model behind one message bubble. Tracks the per-message state the UI
/// shows: author identity, rendered content, attachment, replies and live reactions.
/// </summary>
public sealed class MessageVm : INotifyPropertyChanged
{
    /// <summary>
    /// ColorFor indexes this array by hash modulo its length, so adding or reordering entries
    /// changes the color of every author.
    /// </summary>
    private static readonly string[] Palette =
        ["#5865F2", "#2BAC76", "#E01D5A", "#F0B232", "#8B5CF6", "#1264A3", "#E67E22", "#1ABC9C"];

    private string _reactionsText = "";

    public string Id { get; init; } = "";
    public string ChannelId { get; init; } = "";
    public string Author { get; init; } = "";
    public string Time { get; init; } = "";
    public string Body { get; init; } = "";
    public string Html { get; set; } = "";
    public string AuthorId { get; init; } = "";
    public string AvatarColor { get; init; } = "#5865F2";
    public List<Reaction> Reactions { get; private set; } = new();
    public string AttachmentUrl { get; init; }
    public string AttachmentName { get; init; }
    public bool HasAttachment => !string.IsNullOrEmpty(AttachmentUrl);
    /// <summary>The upload's id, the last segment of its /files/ URL.</summary>
    public string? AttachmentId => AttachmentUrl?.Split('?')[0].Split('/')[^1];

    /// <summary>
    /// Decided only from the file name's extension, case-insensitively. A null AttachmentName makes
    /// every test false.
    /// </summary>
    public bool IsImage => HasAttachment &&
                           (AttachmentName?.EndsWith(".png", StringComparison.OrdinalIgnoreCase) == true ||
                            AttachmentName?.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) == true ||
                            AttachmentName?.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) == true ||
                            AttachmentName?.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) == true ||
                            AttachmentName?.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Write actions (edit/delete) only on a message whose author id is the
    /// logged-in user.
    /// </summary>
    public bool IsMine => AuthorId.Length > 0 &&
                          AuthorId == AppState.Current.Auth.Session?.UserId;

    /// <summary>Avatar initial for authors without an uploaded avatar.</summary>
    public string Initial => !string.IsNullOrEmpty(Author)
        ? Author[..1].ToUpperInvariant()
        : "?";

    /// <summary>Uploaded avatar URL, resolved against the server; null -> initial fallback.</summary>
    public string AvatarUrl { get; init; }
    public bool HasAvatar => !string.IsNullOrEmpty(AvatarUrl);
    public int ReplyCount { get; init; }
    public bool HasReplies => ReplyCount > 0;
    /// <summary>
    /// Only exactly one reply takes the singular. Zero yields "0 replies" while HasReplies is
    /// false.
    /// </summary>
    public string ReplyText => ReplyCount == 1 ? "1 reply" : $"{ReplyCount} replies";

    public string ReactionsText
    {
        get => _reactionsText;
        private set
        {
            // The equality check skips notifications when a rebuilt line is unchanged.
            // HasReactions is raised as well because it is computed from this text.
            if (_reactionsText == value) return;
            _reactionsText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReactionsText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasReactions)));
        }
    }

    public bool HasReactions => !string.IsNullOrEmpty(ReactionsText);

    /// <summary>Rebuilds the reaction line (e.g. "👍 5   ❤️ 2").</summary>
    public void ApplyReactions(IEnumerable<Reaction> reactions)
    {
        // Zero-count reactions are dropped from both the list and the text. For example, 👍5, ❤️0
        // and 🎉2 become "👍 5   🎉 2", and all zeros give an empty text, so HasReactions is false.
        Reactions = reactions.Where(r => r.Count > 0).ToList();
        ReactionsText = string.Join("   ", Reactions.Select(r => $"{r.Emoji} {r.Count}"));
    }

    private static string ColorFor(string name)
    {
        var hash = 0;
        // This is a multiply-by-31 hash, and the mask clears the sign bit after each step so the
        // modulo never sees a negative value. For example, "Al" gives 65, then 65*31+108 = 2123,
        // and 2123 % 8 = 3, which is the fourth entry.
        foreach (var c in name) hash = (hash * 31 + c) & 0x7fffffff;
        return Palette[hash % Palette.Length];
    }
    public event PropertyChangedEventHandler PropertyChanged;

    // ---- Builders ----

    public static MessageVm Pending(string channelId, string body, string author, string authorId, string time) => new()
    {
        Id = "pending-" + Guid.NewGuid().ToString("N"),
        ChannelId = channelId,
        Author = author,
        AuthorId = authorId,
        Time = time,
        Body = body,
        Html = body,
        AvatarColor = ColorFor(author)
    };

    public static MessageVm From(Message m)
    {
        // The chosen name also seeds the avatar color, so renaming changes the color.
        var author = string.IsNullOrWhiteSpace(m.Author.DisplayName) ? m.Author.Username : m.Author.DisplayName;
        var vm = new MessageVm
        {
            Id = m.Id,
            ChannelId = m.ChannelId,
            Author = author,
            AuthorId = m.Author.Id,
            Time = DateTimeOffset.TryParse(m.CreatedAt, out var t) ? t.ToLocalTime().ToString("HH:mm") : "",
            Body = HtmlToText(m.Content),
            Html = m.Content,
            AttachmentUrl = ResolveFileUrl(m.Attachment?.Url),
            AttachmentName = m.Attachment?.Filename,
            AvatarColor = ColorFor(author),
            AvatarUrl = ResolveAvatarUrl(m.Author.AvatarUrl),
            ReplyCount = m.ReplyCount
        };
        vm.ApplyReactions(m.Reactions);
        return vm;
    }

    /// <summary>
    /// Unlike From, this leaves ChannelId empty, never calls ApplyReactions and leaves ReplyCount
    /// at 0. DM bubbles therefore start with no reactions and no reply text.
    /// </summary>
    public static MessageVm FromDm(DMMessage m)
    {
        var author = string.IsNullOrWhiteSpace(m.Author.DisplayName) ? m.Author.Username : m.Author.DisplayName;
        return new MessageVm
        {
            Id = m.Id,
            ChannelId = "",
            Author = author,
            AuthorId = m.Author.Id,
            Time = DateTimeOffset.TryParse(m.CreatedAt, out var t) ? t.ToLocalTime().ToString("HH:mm") : "",
            Body = HtmlToText(m.Content),
            Html = m.Content,
            AttachmentUrl = ResolveFileUrl(m.Attachment?.Url),
            AttachmentName = m.Attachment?.Filename,
            AvatarColor = ColorFor(author),
            AvatarUrl = ResolveAvatarUrl(m.Author.AvatarUrl)
        };
    }

    /// <summary>
    /// Plain-text -> the web app's simple HTML: paragraphs, <br/>, and the
    /// **bold**, *italic*, `code`, ~~strike~~ markdown shortcuts.
    /// </summary>
    public static string ToHtml(string text)
    {
        // Encoding first turns <, > and & in the text into entities, so the only real tags in the
        // result come from the replacements below.
        var encoded = WebUtility.HtmlEncode(text.Trim());
        // Bold runs before italic so that ** pairs are consumed first, and the italic lookarounds
        // skip any leftover double stars. For example, "**a** *b*" becomes "<strong>a</strong>
        // <em>b</em>".
        encoded = Regex.Replace(encoded, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        encoded = Regex.Replace(encoded, @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", "<em>$1</em>");
        encoded = Regex.Replace(encoded, @"`([^`]+)`", "<code>$1</code>");
        encoded = Regex.Replace(encoded, @"~~(.+?)~~", "<s>$1</s>");
        // Newlines become <br/> only after every pattern has run. Those patterns use . without
        // Singleline, so no span crosses a line break, and the whole text ends up in one
        // paragraph.
        encoded = encoded.Replace("\n", "<br/>");
        return "<p>" + encoded + "</p>";
    }

    /// <summary>Uploaded avatar URLs are often relative ("/files/1.png").</summary>
    public static string ResolveAvatarUrl(string url) =>
        string.IsNullOrEmpty(url) ? null
        : url.StartsWith("/", StringComparison.Ordinal)
            ? AppState.Current.ServerUrl.TrimEnd('/') + url
            : url;

    /// <summary>Uploads live at "/files/uuid" — resolve and append the logged-in user's token.</summary>
    public static string ResolveFileUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (url.StartsWith("/", System.StringComparison.Ordinal))
            url = AppState.Current.ServerUrl.TrimEnd('/') + url;
        // The token is appended only to URLs that contain /files/ and share the server's scheme,
        // host and port, so links to other hosts never carry it. It is joined with "&" if a query
        // already exists, otherwise "?". With no session token the URL comes back unchanged.
        if (url.Contains("/files/", System.StringComparison.Ordinal) && IsOnServer(url))
        {
            var token = AppState.Current.Auth.Session?.AccessToken;
            if (!string.IsNullOrEmpty(token))
                url += (url.Contains('?') ? "&" : "?") + "token=" + System.Uri.EscapeDataString(token);
        }
        return url;
    }

    /// <summary>
    /// The comparison is case-insensitive, and if either string is not an absolute URI the result
    /// is false.
    /// </summary>
    private static bool IsOnServer(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var target) &&
        Uri.TryCreate(AppState.Current.ServerUrl, UriKind.Absolute, out var server) &&
        Uri.Compare(target, server, UriComponents.SchemeAndServer, UriFormat.Unescaped,
            StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>Rendered HTML -> plain text.</summary>
    public static string HtmlToText(string html)
    {
        // <br> and closing </p> become newlines, all other tags are removed, entities are decoded
        // and trailing whitespace is trimmed. For example, "<p>a<br/>b</p>" gives "a\nb".
        if (string.IsNullOrEmpty(html)) return "";
        var text = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</p\s*>", "\n", RegexOptions.IgnoreCase);
        // Tags are stripped before decoding, so encoded brackets such as &lt;b&gt; come out as
        // literal text instead of being removed.
        text = Regex.Replace(text, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(text).TrimEnd();
    }
}
