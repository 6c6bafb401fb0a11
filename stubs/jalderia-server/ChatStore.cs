// Stand-in for the Jalderia chat server: its in-memory state. What it stores and who sees what.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalderiaServer;

public sealed class UserRec
{
    public string Id = "", Username = "", Email = "", Password = "";
    public string? DisplayName, AvatarUrl;
    /// <summary>Chosen status; Online is whether a socket is open.</summary>
    public string Status = "online";
    public int Sockets;
}

public sealed class ServerRec
{
    public string Id = "", Name = "", OwnerId = "";
    public Dictionary<string, string> Roles = new();
}

public sealed class ChannelRec
{
    public string Id = "", ServerId = "", Name = "", Type = "text";
    public string? Topic, CategoryId;
    public int Position, PositionInCategory;
    public List<(string Type, string Id)> Access = new();
}

public sealed class CategoryRec { public string Id = "", ServerId = "", Name = ""; public int Position; }
public sealed class GroupRec { public string Id = "", ServerId = "", Name = ""; public string? Color; public HashSet<string> Members = new(); }
public sealed record FileRec(string Id, byte[] Data, string Filename, string ContentType);

public sealed class MessageRec
{
    public string Id = "", ChannelId = "", AuthorId = "", Content = "", CreatedAt = "";
    public string? ParentId;
    public FileRec? Attachment;
    public List<string> Mentions = new();
    public Dictionary<string, HashSet<string>> Reactions = new();
}

public sealed class DmConv { public string Id = "", ServerId = "", A = "", B = ""; }
public sealed class DmMsg { public string Id = "", ConvId = "", AuthorId = "", Content = "", CreatedAt = ""; public FileRec? Attachment; }

public sealed class Conn(string userId, WebSocket socket)
{
    public string UserId { get; } = userId;
    public WebSocket Socket { get; } = socket;
    public SemaphoreSlim SendLock { get; } = new(1, 1);
}

public sealed class ChatStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public readonly Dictionary<string, UserRec> Users = new();
    public readonly Dictionary<string, string> Tokens = new();
    public readonly Dictionary<string, ServerRec> Servers = new();
    public readonly Dictionary<string, ChannelRec> Channels = new();
    public readonly Dictionary<string, CategoryRec> Categories = new();
    public readonly Dictionary<string, GroupRec> Groups = new();
    public readonly Dictionary<string, MessageRec> Messages = new();
    public readonly Dictionary<string, DmConv> Dms = new();
    public readonly List<DmMsg> DmMessages = new();
    public readonly Dictionary<string, FileRec> Files = new();
    public readonly Dictionary<string, (string ServerId, DateTimeOffset? Expires)> Invites = new();
    public readonly Dictionary<string, HashSet<string>> Voice = new();
    public readonly List<Conn> Conns = new();

    /// <summary>Tells this server's SelvaTo rooms from another's on the same engine.</summary>
    public readonly string Instance = Guid.NewGuid().ToString("N")[..8];
    private int _seq;
    public string NewId(string prefix) => $"{prefix}{Interlocked.Increment(ref _seq)}";
    public static string Now() => DateTimeOffset.UtcNow.ToString("O");

    public UserRec? UserByToken(string? token) =>
        token != null && Tokens.TryGetValue(token, out var id) ? Users.GetValueOrDefault(id) : null;

    public bool IsManager(ServerRec s, string userId) => s.Roles.GetValueOrDefault(userId) is "owner" or "admin";

    /// <summary>A channel with no access list is open to every member; otherwise to the owner, the
    /// listed users and the members of the listed groups.</summary>
    public bool CanSee(ChannelRec c, string userId)
    {
        var s = Servers[c.ServerId];
        if (!s.Roles.ContainsKey(userId)) return false;
        if (c.Access.Count == 0 || s.OwnerId == userId) return true;
        return c.Access.Any(p => p.Type == "user" ? p.Id == userId
            : Groups.TryGetValue(p.Id, out var g) && g.Members.Contains(userId));
    }

    public IEnumerable<string> Audience(ChannelRec c) => Servers[c.ServerId].Roles.Keys.Where(u => CanSee(c, u));

    /// <summary>Users named as @username among the server's members; @here and @everyone name all.</summary>
    public List<string> MentionsIn(string html, ServerRec s)
    {
        var names = Regex.Matches(html, @"@([\w.\-]+)").Select(m => m.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Contains("here") || names.Contains("everyone")) return s.Roles.Keys.ToList();
        return s.Roles.Keys.Where(u => names.Contains(Users[u].Username)).ToList();
    }

    // ---------- views, in the server's snake_case ----------

    /// <summary>The statuses a user can pick, as the app sends them.</summary>
    public static bool IsStatus(string status) => status is "online" or "away" or "busy" or "hidden";
    public static string ShownStatus(UserRec u) => u.Sockets == 0 || u.Status == "hidden" ? "offline" : u.Status;

    public object UserView(string id)
    {
        var u = Users[id];
        return new { u.Id, u.Username, u.DisplayName, u.AvatarUrl };
    }

    public object ServerView(ServerRec s, string viewer) => new { s.Id, s.Name, Role = s.Roles.GetValueOrDefault(viewer), s.OwnerId };

    public object ChannelView(ChannelRec c) => new { c.Id, c.Name, c.Type, c.Topic, c.CategoryId, c.Position, c.PositionInCategory };

    public static object? FileView(FileRec? f) => f is null ? null : new { Url = "/files/" + f.Id, f.Filename, f.ContentType };

    public object MessageView(MessageRec m, string viewer) => new
    {
        m.Id, m.ChannelId, Author = UserView(m.AuthorId), ContentHtml = m.Content, m.CreatedAt, m.ParentId,
        ReplyCount = Messages.Values.Count(r => r.ParentId == m.Id), MentionedUserIds = m.Mentions,
        Reactions = ReactionsView(m, viewer), Attachment = FileView(m.Attachment),
    };

    public static object ReactionsView(MessageRec m, string viewer) =>
        m.Reactions.Where(r => r.Value.Count > 0).Select(r => new { Emoji = r.Key, Count = r.Value.Count, HasMine = r.Value.Contains(viewer) }).ToList();

    public object DmMessageView(DmMsg m) => new
    {
        m.Id, ConversationId = m.ConvId, Author = UserView(m.AuthorId), ContentHtml = m.Content, m.CreatedAt, Attachment = FileView(m.Attachment),
    };

    public object DmView(DmConv c, string viewer)
    {
        var last = DmMessages.LastOrDefault(m => m.ConvId == c.Id);
        return new { c.Id, User = UserView(c.A == viewer ? c.B : c.A), LastMessage = last is null ? null : DmMessageView(last) };
    }

    // ---------- realtime ----------

    /// <summary>Sends an event to every open socket of the given users; data may differ per user.</summary>
    public void Broadcast(IEnumerable<string> userIds, string type, Func<string, object> dataFor)
    {
        var to = userIds.ToHashSet();
        foreach (var conn in Conns.Where(c => to.Contains(c.UserId)).ToList())
            _ = SendAsync(conn, type, dataFor(conn.UserId));
    }

    public void Broadcast(IEnumerable<string> userIds, string type, object data) => Broadcast(userIds, type, _ => data);

    public static async Task SendAsync(Conn conn, string type, object data)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { type, data }, Json);
        await conn.SendLock.WaitAsync();
        try { await conn.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
        finally { conn.SendLock.Release(); }
    }

    public IEnumerable<string> SharedServerUsers(string userId) =>
        Servers.Values.Where(s => s.Roles.ContainsKey(userId)).SelectMany(s => s.Roles.Keys).Distinct();

    public void Presence(UserRec u) => Broadcast(SharedServerUsers(u.Id), "presence", new { UserId = u.Id, Status = ShownStatus(u) });
}
