// Stand-in for the Jalderia chat server: the realtime frames a client sends, and the events
// they raise for the users who should see them.
using System.Net.WebSockets;
using System.Text.Json;

namespace JalderiaServer;

public static class Realtime
{
    public static async Task RunAsync(ChatStore store, Conn conn, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var frame = new MemoryStream();
        while (conn.Socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r;
            try { r = await conn.Socket.ReceiveAsync(buffer, ct); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { return; }
            if (r.MessageType == WebSocketMessageType.Close) return;
            frame.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string type = "", error;
            try
            {
                using var doc = JsonDocument.Parse(frame.ToArray());
                type = doc.RootElement.GetProperty("type").GetString() ?? "";
                var data = doc.RootElement.TryGetProperty("data", out var d) ? d.Clone() : default;
                lock (store) error = Handle(store, conn.UserId, type, data);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { error = "bad frame"; }
            frame.SetLength(0);
            if (error.Length > 0) await ChatStore.SendAsync(conn, "error", new { Code = type.Length > 0 ? type : "frame", Message = error });
        }
    }

    private static string? S(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Carries out one frame; returns the error to send back, or "".</summary>
    private static string Handle(ChatStore store, string me, string type, JsonElement d)
    {
        var user = store.Users[me];
        switch (type)
        {
            case "message.send":
            {
                if (S(d, "channel_id") is not { } cid || !store.Channels.TryGetValue(cid, out var c) || !store.CanSee(c, me)) return "channel not found";
                var att = ChatServer.AttachmentOf(store, d);
                var content = S(d, "content_html") ?? "";
                if (string.IsNullOrWhiteSpace(content) && att is null) return "empty message";
                var parentId = S(d, "thread_parent_id");
                if (parentId != null && !(store.Messages.TryGetValue(parentId, out var p) && p.ChannelId == cid)) return "thread not found";
                var m = new MessageRec
                {
                    Id = store.NewId("m"), ChannelId = cid, AuthorId = me, Content = content, CreatedAt = ChatStore.Now(),
                    ParentId = parentId, Attachment = att, Mentions = store.MentionsIn(content, store.Servers[c.ServerId]),
                };
                store.Messages[m.Id] = m;
                if (parentId is null) store.Broadcast(store.Audience(c), "message.new", u => store.MessageView(m, u));
                else
                {
                    // A reply goes to the thread; its parent's reply count changes in the channel.
                    store.Broadcast(store.Audience(c), "thread.new", u => store.MessageView(m, u));
                    store.Broadcast(store.Audience(c), "message.updated", u => store.MessageView(store.Messages[parentId], u));
                }
                return "";
            }
            case "message.edit":
            {
                if (S(d, "message_id") is not { } mid || !store.Messages.TryGetValue(mid, out var m)) return "message not found";
                if (m.AuthorId != me) return "only the author can edit a message";
                m.Content = S(d, "content_html") ?? m.Content;
                var c = store.Channels[m.ChannelId];
                store.Broadcast(store.Audience(c), m.ParentId is null ? "message.updated" : "thread.updated", u => store.MessageView(m, u));
                return "";
            }
            case "message.delete":
            {
                if (S(d, "message_id") is not { } mid || !store.Messages.TryGetValue(mid, out var m)) return "message not found";
                var c = store.Channels[m.ChannelId];
                if (m.AuthorId != me && !store.IsManager(store.Servers[c.ServerId], me)) return "only the author can delete a message";
                store.Messages.Remove(mid);
                store.Broadcast(store.Audience(c), "message.deleted", new { MessageId = mid, ChannelId = c.Id });
                return "";
            }
            case "reaction.add":
            case "reaction.remove":
            {
                if (S(d, "message_id") is not { } mid || !store.Messages.TryGetValue(mid, out var m)) return "message not found";
                if (S(d, "emoji") is not { Length: > 0 } emoji) return "emoji is required";
                if (!m.Reactions.TryGetValue(emoji, out var who)) m.Reactions[emoji] = who = new();
                if (type == "reaction.add") who.Add(me); else who.Remove(me);
                store.Broadcast(store.Audience(store.Channels[m.ChannelId]), "reaction.updated",
                    u => new { MessageId = mid, Reactions = ChatStore.ReactionsView(m, u) });
                return "";
            }
            case "typing.start":
            {
                if (S(d, "channel_id") is not { } cid || !store.Channels.TryGetValue(cid, out var c) || !store.CanSee(c, me)) return "channel not found";
                store.Broadcast(store.Audience(c).Where(u => u != me), "typing", new { ChannelId = cid, UserId = me, user.Username });
                return "";
            }
            case "dm.typing.start":
            {
                if (S(d, "conversation_id") is not { } did || !store.Dms.TryGetValue(did, out var conv) || (conv.A != me && conv.B != me)) return "conversation not found";
                store.Broadcast(new[] { conv.A == me ? conv.B : conv.A }, "dm.typing", new { ConversationId = did, UserId = me, user.Username });
                return "";
            }
            case "presence.update":
            {
                if (S(d, "status") is not { } status || !ChatStore.IsStatus(status)) return "unknown status";
                user.Status = status;
                store.Presence(user);
                return "";
            }
            case "channel.view":
                // Every member receives its channels' events whatever it views; nothing to keep.
                return S(d, "channel_id") is { } v && store.Channels.TryGetValue(v, out var vc) && store.CanSee(vc, me) ? "" : "channel not found";
            default:
                return "unknown frame type";
        }
    }
}
