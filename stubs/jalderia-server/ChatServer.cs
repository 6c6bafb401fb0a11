// Stand-in for the Jalderia chat server (the real one can't be had): every REST path and realtime
// frame that Jalderia.Core, the Jalderia app and Jalderia.Media use, kept in memory. Voice joins
// hand out a SelvaTo URL and a token in the form the SelvaTo engine stand-in reads.
using System.Net.WebSockets;
using System.Text.Json;

namespace JalderiaServer;

public static class ChatServer
{
    public static WebApplication Create(string[] args, ChatStore store)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        app.UseWebSockets();
        var selvatoUrl = app.Configuration["Selvato:Url"] ?? "ws://127.0.0.1:7880";

        IResult Ok(object? x) => Results.Json(x, ChatStore.Json);
        IResult Err(int code, string msg) => Results.Json(new { error = msg }, ChatStore.Json, statusCode: code);
        string? TokenOf(HttpContext ctx)
        {
            var h = ctx.Request.Headers.Authorization.ToString();
            return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : ctx.Request.Query["token"].FirstOrDefault();
        }
        IResult Authed(HttpContext ctx, Func<UserRec, IResult> f)
        {
            lock (store)
            {
                var me = store.UserByToken(TokenOf(ctx));
                return me is null ? Err(401, "not signed in") : f(me);
            }
        }
        // Server-scoped calls: 404 for a server the caller is not in, 403 where a manager is needed.
        IResult InServer(HttpContext ctx, string sid, bool manage, Func<UserRec, ServerRec, IResult> f) => Authed(ctx, me =>
        {
            if (!store.Servers.TryGetValue(sid, out var s) || !s.Roles.ContainsKey(me.Id)) return Err(404, "server not found");
            if (manage && !store.IsManager(s, me.Id)) return Err(403, "only the server's owner or admins can do that");
            return f(me, s);
        });
        IResult InChannel(HttpContext ctx, string cid, Func<UserRec, ChannelRec, IResult> f) => Authed(ctx, me =>
            store.Channels.TryGetValue(cid, out var c) && store.CanSee(c, me.Id) ? f(me, c) : Err(404, "channel not found"));
        static string? S(JsonElement b, string name) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static int? I(JsonElement b, string name) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
        void ServerEvent(ServerRec s, string type, object data) => store.Broadcast(s.Roles.Keys, type, data);

        // ---------- accounts ----------
        app.MapPost("/api/v1/auth/register", (JsonElement b) =>
        {
            var username = S(b, "username")?.Trim(); var email = S(b, "email")?.Trim(); var password = S(b, "password");
            lock (store)
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    return Err(400, "username, email and password are required");
                if (store.Users.Values.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
                    return Err(409, "email already registered");
                if (store.Users.Values.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                    return Err(409, "username taken");
                var u = new UserRec { Id = store.NewId("u"), Username = username, Email = email, Password = password };
                store.Users[u.Id] = u;
                return Results.Json(store.UserView(u.Id), ChatStore.Json, statusCode: 201);
            }
        });
        app.MapPost("/api/v1/auth/login", (JsonElement b) =>
        {
            var email = S(b, "email")?.Trim(); var password = S(b, "password");
            lock (store)
            {
                var u = store.Users.Values.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                if (u is null || u.Password != password) return Err(401, "invalid email or password");
                var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
                store.Tokens[token] = u.Id;
                return Ok(new { AccessToken = token, User = store.UserView(u.Id) });
            }
        });
        app.MapPost("/api/v1/auth/logout", (HttpContext ctx) => Authed(ctx, me => { store.Tokens.Remove(TokenOf(ctx)!); return Results.NoContent(); }));
        app.MapGet("/api/v1/users/me", (HttpContext ctx) => Authed(ctx, me => Ok(store.UserView(me.Id))));
        app.MapPut("/api/v1/users/me", (HttpContext ctx, JsonElement b) => Authed(ctx, me =>
        {
            me.DisplayName = S(b, "display_name") ?? me.DisplayName;
            return Ok(store.UserView(me.Id));
        }));
        app.MapPut("/api/v1/users/me/status", (HttpContext ctx, JsonElement b) => Authed(ctx, me =>
        {
            if (S(b, "status") is not { } status || !ChatStore.IsStatus(status)) return Err(400, "unknown status");
            me.Status = status;
            store.Presence(me);
            return Results.NoContent();
        }));
        app.MapPost("/api/v1/users/me/avatar", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["avatar"];
            var rec = file is null ? null : await ReadFile(store, file);
            return Authed(ctx, me =>
            {
                if (rec is null) return Err(400, "the avatar field is missing");
                store.Files[rec.Id] = rec;
                me.AvatarUrl = "/avatars/" + rec.Id;
                return Ok(new { me.AvatarUrl });
            });
        });

        // ---------- servers ----------
        app.MapGet("/api/v1/servers", (HttpContext ctx) => Authed(ctx, me =>
            Ok(store.Servers.Values.Where(s => s.Roles.ContainsKey(me.Id)).Select(s => store.ServerView(s, me.Id)).ToList())));
        app.MapPost("/api/v1/servers", (HttpContext ctx, JsonElement b) => Authed(ctx, me =>
        {
            var name = S(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Err(400, "name is required");
            var s = new ServerRec { Id = store.NewId("s"), Name = name, OwnerId = me.Id };
            s.Roles[me.Id] = "owner";
            store.Servers[s.Id] = s;
            var general = new ChannelRec { Id = store.NewId("c"), ServerId = s.Id, Name = "general" };
            store.Channels[general.Id] = general;
            return Results.Json(store.ServerView(s, me.Id), ChatStore.Json, statusCode: 201);
        }));
        app.MapGet("/api/v1/servers/{sid}", (HttpContext ctx, string sid) => InServer(ctx, sid, false, (me, s) => Ok(new
        {
            Server = store.ServerView(s, me.Id),
            Channels = store.Channels.Values.Where(c => c.ServerId == sid && store.CanSee(c, me.Id)).Select(store.ChannelView).ToList(),
            Categories = store.Categories.Values.Where(c => c.ServerId == sid).OrderBy(c => c.Position).Select(c => new { c.Id, c.Name, c.Position }).ToList(),
            Members = s.Roles.Keys.Select(id => store.Users[id]).Select(u => new { UserId = u.Id, u.Username, u.DisplayName, Status = ChatStore.ShownStatus(u) }).ToList(),
            Groups = store.Groups.Values.Where(g => g.ServerId == sid).Select(g => new { g.Id, g.Name, g.Color }).ToList(),
        })));
        app.MapPatch("/api/v1/servers/{sid}", (HttpContext ctx, string sid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (S(b, "name")?.Trim() is not { Length: > 0 } name) return Err(400, "name is required");
            s.Name = name;
            return Ok(store.ServerView(s, me.Id));
        }));
        // An invite may carry an expiry; the body is optional.
        app.MapPost("/api/v1/servers/{sid}/invites", async (HttpContext ctx, string sid) =>
        {
            var b = ctx.Request.HasJsonContentType() ? await ctx.Request.ReadFromJsonAsync<JsonElement>() : default;
            DateTimeOffset? expires = S(b, "expires_at") is { } e && DateTimeOffset.TryParse(e, out var t) ? t : null;
            return InServer(ctx, sid, false, (me, s) =>
            {
                var code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
                store.Invites[code] = (s.Id, expires);
                return Ok(new { code, link = $"{ctx.Request.Scheme}://{ctx.Request.Host}/invite/{code}", expires_at = expires });
            });
        });
        app.MapPost("/api/v1/invites/{code}", (HttpContext ctx, string code) => Authed(ctx, me =>
        {
            if (!store.Invites.TryGetValue(code, out var invite) || invite.Expires < DateTimeOffset.UtcNow) return Err(404, "invite not found");
            var s = store.Servers[invite.ServerId];
            s.Roles.TryAdd(me.Id, "member");
            ServerEvent(s, "member.joined", new { ServerId = s.Id, UserId = me.Id });
            return Ok(store.ServerView(s, me.Id));
        }));
        app.MapGet("/api/v1/servers/{sid}/search", (HttpContext ctx, string sid, string? q) => InServer(ctx, sid, false, (me, s) =>
            Ok(store.Messages.Values.Where(m => store.Channels[m.ChannelId].ServerId == sid && store.CanSee(store.Channels[m.ChannelId], me.Id)
                    && !string.IsNullOrEmpty(q) && m.Content.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(m => store.MessageView(m, me.Id)).ToList())));

        // ---------- channels, categories, access ----------
        app.MapPost("/api/v1/servers/{sid}/channels", (HttpContext ctx, string sid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            var name = S(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Err(400, "name is required");
            var cat = S(b, "category_id");
            var c = new ChannelRec
            {
                Id = store.NewId("c"), ServerId = sid, Name = name, Type = S(b, "type") ?? "text", CategoryId = cat,
                Position = store.Channels.Values.Count(x => x.ServerId == sid),
                PositionInCategory = store.Channels.Values.Count(x => x.ServerId == sid && x.CategoryId == cat),
            };
            store.Channels[c.Id] = c;
            ServerEvent(s, "channel.created", store.ChannelView(c));
            return Results.Json(store.ChannelView(c), ChatStore.Json, statusCode: 201);
        }));
        app.MapPatch("/api/v1/servers/{sid}/channels/{cid}", (HttpContext ctx, string sid, string cid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Channels.TryGetValue(cid, out var c) || c.ServerId != sid) return Err(404, "channel not found");
            if (S(b, "name")?.Trim() is { Length: > 0 } name) c.Name = name;
            if (S(b, "topic") is { } topic) c.Topic = topic;
            ServerEvent(s, "channel.moved", store.ChannelView(c));
            return Ok(store.ChannelView(c));
        }));
        app.MapDelete("/api/v1/servers/{sid}/channels/{cid}", (HttpContext ctx, string sid, string cid) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Channels.TryGetValue(cid, out var c) || c.ServerId != sid) return Err(404, "channel not found");
            store.Channels.Remove(cid);
            foreach (var m in store.Messages.Values.Where(m => m.ChannelId == cid).ToList()) store.Messages.Remove(m.Id);
            ServerEvent(s, "channel.deleted", new { ChannelId = cid, ServerId = sid });
            return Results.NoContent();
        }));
        app.MapPatch("/api/v1/servers/{sid}/channels/{cid}/move", (HttpContext ctx, string sid, string cid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Channels.TryGetValue(cid, out var c) || c.ServerId != sid) return Err(404, "channel not found");
            c.CategoryId = S(b, "category_id");
            // The channel takes the asked place among its category's channels; the others close up around it.
            var siblings = store.Channels.Values.Where(x => x.ServerId == sid && x.CategoryId == c.CategoryId && x != c)
                .OrderBy(x => x.PositionInCategory).ToList();
            siblings.Insert(Math.Clamp(I(b, "position") ?? siblings.Count, 0, siblings.Count), c);
            for (var i = 0; i < siblings.Count; i++) siblings[i].PositionInCategory = siblings[i].Position = i;
            ServerEvent(s, "channel.moved", store.ChannelView(c));
            return Ok(store.ChannelView(c));
        }));
        app.MapGet("/api/v1/servers/{sid}/channels/{cid}/access", (HttpContext ctx, string sid, string cid) => InServer(ctx, sid, false, (me, s) =>
            store.Channels.TryGetValue(cid, out var c) && c.ServerId == sid
                ? Ok(c.Access.Select(p => new { PrincipalType = p.Type, PrincipalId = p.Id }).ToList())
                : Err(404, "channel not found")));
        app.MapPut("/api/v1/servers/{sid}/channels/{cid}/access", (HttpContext ctx, string sid, string cid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Channels.TryGetValue(cid, out var c) || c.ServerId != sid) return Err(404, "channel not found");
            if (!b.TryGetProperty("principals", out var ps) || ps.ValueKind != JsonValueKind.Array) return Err(400, "principals is required");
            c.Access = ps.EnumerateArray().Select(p => (S(p, "principal_type") ?? "", S(p, "principal_id") ?? ""))
                .Where(p => p.Item1 is "user" or "group").ToList();
            ServerEvent(s, "channel.moved", store.ChannelView(c));
            return Results.NoContent();
        }));
        app.MapPost("/api/v1/servers/{sid}/categories", (HttpContext ctx, string sid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            var name = S(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Err(400, "name is required");
            var c = new CategoryRec { Id = store.NewId("k"), ServerId = sid, Name = name, Position = store.Categories.Values.Count(x => x.ServerId == sid) };
            store.Categories[c.Id] = c;
            ServerEvent(s, "category.created", new { c.Id, c.Name, c.Position });
            return Results.Json(new { c.Id, c.Name, c.Position }, ChatStore.Json, statusCode: 201);
        }));
        app.MapPatch("/api/v1/servers/{sid}/categories/{kid}", (HttpContext ctx, string sid, string kid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Categories.TryGetValue(kid, out var c) || c.ServerId != sid) return Err(404, "category not found");
            if (S(b, "name") is { Length: > 0 } name) c.Name = name;
            if (I(b, "position") is { } pos) c.Position = pos;
            ServerEvent(s, "category.updated", new { c.Id, c.Name, c.Position });
            return Ok(new { c.Id, c.Name, c.Position });
        }));
        app.MapDelete("/api/v1/servers/{sid}/categories/{kid}", (HttpContext ctx, string sid, string kid) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Categories.TryGetValue(kid, out var c) || c.ServerId != sid) return Err(404, "category not found");
            store.Categories.Remove(kid);
            // Its channels stay, outside any category.
            foreach (var ch in store.Channels.Values.Where(x => x.CategoryId == kid)) ch.CategoryId = null;
            ServerEvent(s, "category.deleted", new { Id = kid });
            return Results.NoContent();
        }));

        // ---------- groups ----------
        object GroupView(GroupRec g) => new { g.Id, g.Name, g.Color };
        app.MapGet("/api/v1/servers/{sid}/groups", (HttpContext ctx, string sid) => InServer(ctx, sid, false, (me, s) =>
            Ok(store.Groups.Values.Where(g => g.ServerId == sid).Select(GroupView).ToList())));
        app.MapPost("/api/v1/servers/{sid}/groups", (HttpContext ctx, string sid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            var name = S(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Err(400, "name is required");
            var g = new GroupRec { Id = store.NewId("g"), ServerId = sid, Name = name, Color = S(b, "color") };
            store.Groups[g.Id] = g;
            return Results.Json(GroupView(g), ChatStore.Json, statusCode: 201);
        }));
        app.MapPatch("/api/v1/servers/{sid}/groups/{gid}", (HttpContext ctx, string sid, string gid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Groups.TryGetValue(gid, out var g) || g.ServerId != sid) return Err(404, "group not found");
            if (S(b, "name") is { Length: > 0 } name) g.Name = name;
            if (S(b, "color") is { } color) g.Color = color;
            return Ok(GroupView(g));
        }));
        app.MapDelete("/api/v1/servers/{sid}/groups/{gid}", (HttpContext ctx, string sid, string gid) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Groups.TryGetValue(gid, out var g) || g.ServerId != sid) return Err(404, "group not found");
            store.Groups.Remove(gid);
            foreach (var c in store.Channels.Values) c.Access.RemoveAll(p => p.Type == "group" && p.Id == gid);
            return Results.NoContent();
        }));
        app.MapGet("/api/v1/servers/{sid}/groups/{gid}/members", (HttpContext ctx, string sid, string gid) => InServer(ctx, sid, false, (me, s) =>
            store.Groups.TryGetValue(gid, out var g) && g.ServerId == sid ? Ok(g.Members.ToList()) : Err(404, "group not found")));
        app.MapPost("/api/v1/servers/{sid}/groups/{gid}/members", (HttpContext ctx, string sid, string gid, JsonElement b) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Groups.TryGetValue(gid, out var g) || g.ServerId != sid) return Err(404, "group not found");
            if (S(b, "user_id") is not { } uid || !s.Roles.ContainsKey(uid)) return Err(400, "not a member of this server");
            g.Members.Add(uid);
            return Results.NoContent();
        }));
        app.MapDelete("/api/v1/servers/{sid}/groups/{gid}/members/{uid}", (HttpContext ctx, string sid, string gid, string uid) => InServer(ctx, sid, true, (me, s) =>
        {
            if (!store.Groups.TryGetValue(gid, out var g) || g.ServerId != sid) return Err(404, "group not found");
            g.Members.Remove(uid);
            return Results.NoContent();
        }));
        app.MapGet("/api/v1/servers/{sid}/members/{uid}/groups", (HttpContext ctx, string sid, string uid) => InServer(ctx, sid, false, (me, s) =>
            Ok(store.Groups.Values.Where(g => g.ServerId == sid && g.Members.Contains(uid)).Select(GroupView).ToList())));

        // ---------- history, threads ----------
        app.MapGet("/api/v1/channels/{cid}/messages", (HttpContext ctx, string cid) => InChannel(ctx, cid, (me, c) =>
            Ok(store.Messages.Values.Where(m => m.ChannelId == cid && m.ParentId == null).Select(m => store.MessageView(m, me.Id)).ToList())));
        app.MapGet("/api/v1/messages/{mid}/thread", (HttpContext ctx, string mid) => Authed(ctx, me =>
        {
            if (!store.Messages.TryGetValue(mid, out var parent) || !store.CanSee(store.Channels[parent.ChannelId], me.Id)) return Err(404, "message not found");
            return Ok(store.Messages.Values.Where(m => m.Id == mid || m.ParentId == mid).Select(m => store.MessageView(m, me.Id)).ToList());
        }));

        // ---------- voice ----------
        app.MapPost("/api/v1/channels/{cid}/join-voice", (HttpContext ctx, string cid) => InChannel(ctx, cid, (me, c) =>
        {
            if (c.Type is not ("voice" or "stage")) return Err(400, "not a voice channel");
            if (!store.Voice.TryGetValue(cid, out var set)) store.Voice[cid] = set = new();
            set.Add(me.Id);
            store.Broadcast(store.Audience(c), "voice.joined", new { ChannelId = cid, UserId = me.Id });
            var room = $"{store.Instance}-channel-{cid}";
            // The SelvaTo engine stand-in reads this token form: room, identity and name, URL-encoded.
            var token = $"room={Uri.EscapeDataString(room)}&identity={Uri.EscapeDataString(me.Id)}&name={Uri.EscapeDataString(me.DisplayName ?? me.Username)}";
            return Ok(new { SelvatoUrl = selvatoUrl, Token = token, RoomName = room });
        }));
        app.MapDelete("/api/v1/channels/{cid}/leave-voice", (HttpContext ctx, string cid) => InChannel(ctx, cid, (me, c) =>
        {
            if (store.Voice.TryGetValue(cid, out var set) && set.Remove(me.Id))
                store.Broadcast(store.Audience(c), "voice.left", new { ChannelId = cid, UserId = me.Id });
            return Results.NoContent();
        }));
        app.MapGet("/api/v1/channels/{cid}/participants", (HttpContext ctx, string cid) => InChannel(ctx, cid, (me, c) =>
            Ok(store.Voice.GetValueOrDefault(cid)?.ToList() ?? new List<string>())));

        // ---------- direct messages ----------
        app.MapGet("/api/v1/dm", (HttpContext ctx, string? server_id) => Authed(ctx, me =>
            Ok(store.Dms.Values.Where(c => (c.A == me.Id || c.B == me.Id) && (server_id == null || c.ServerId == server_id))
                .Select(c => store.DmView(c, me.Id)).ToList())));
        app.MapPost("/api/v1/dm", (HttpContext ctx, JsonElement b) => Authed(ctx, me =>
        {
            var uid = S(b, "user_id"); var sid = S(b, "server_id");
            if (sid is null || !store.Servers.TryGetValue(sid, out var s) || !s.Roles.ContainsKey(me.Id)) return Err(404, "server not found");
            if (uid is null || uid == me.Id || !s.Roles.ContainsKey(uid)) return Err(400, "not a member of this server");
            var conv = store.Dms.Values.FirstOrDefault(c => c.ServerId == sid && (c.A == me.Id && c.B == uid || c.A == uid && c.B == me.Id));
            if (conv is null) store.Dms[(conv = new DmConv { Id = store.NewId("d"), ServerId = sid, A = me.Id, B = uid }).Id] = conv;
            return Ok(store.DmView(conv, me.Id));
        }));
        IResult InDm(HttpContext ctx, string did, Func<UserRec, DmConv, IResult> f) => Authed(ctx, me =>
            store.Dms.TryGetValue(did, out var c) && (c.A == me.Id || c.B == me.Id) ? f(me, c) : Err(404, "conversation not found"));
        app.MapGet("/api/v1/dm/{did}/messages", (HttpContext ctx, string did) => InDm(ctx, did, (me, c) =>
            Ok(store.DmMessages.Where(m => m.ConvId == did).Select(store.DmMessageView).ToList())));
        app.MapPost("/api/v1/dm/{did}/messages", (HttpContext ctx, string did, JsonElement b) => InDm(ctx, did, (me, c) =>
        {
            var att = AttachmentOf(store, b);
            var content = S(b, "content_html") ?? "";
            if (string.IsNullOrWhiteSpace(content) && att is null) return Err(400, "empty message");
            var m = new DmMsg { Id = store.NewId("dm"), ConvId = did, AuthorId = me.Id, Content = content, CreatedAt = ChatStore.Now(), Attachment = att };
            store.DmMessages.Add(m);
            store.Broadcast(new[] { c.A, c.B }, "dm.new", store.DmMessageView(m));
            return Results.Json(store.DmMessageView(m), ChatStore.Json, statusCode: 201);
        }));

        // ---------- files ----------
        app.MapPost("/api/v1/media/upload", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            var rec = file is null ? null : await ReadFile(store, file);
            return Authed(ctx, me =>
            {
                if (rec is null) return Err(400, "the file field is missing");
                store.Files[rec.Id] = rec;
                return Results.Json(ChatStore.FileView(rec), ChatStore.Json, statusCode: 201);
            });
        });
        IResult FileResult(HttpContext ctx, string id) => Authed(ctx, me =>
            store.Files.TryGetValue(id, out var f) ? Results.File(f.Data, f.ContentType, f.Filename) : Err(404, "file not found"));
        app.MapGet("/api/v1/media/{id}/content", (HttpContext ctx, string id) => FileResult(ctx, id));
        app.MapGet("/files/{id}", (HttpContext ctx, string id) => FileResult(ctx, id));
        // The app loads avatars as plain image URLs, with no token.
        app.MapGet("/avatars/{id}", (string id) =>
        {
            lock (store)
                return store.Users.Values.Any(u => u.AvatarUrl == "/avatars/" + id) && store.Files.TryGetValue(id, out var f)
                    ? Results.File(f.Data, f.ContentType) : Err(404, "avatar not found");
        });

        // ---------- realtime ----------
        app.Map("/api/v1/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            UserRec? me;
            lock (store) me = store.UserByToken(TokenOf(ctx));
            if (me is null) { ctx.Response.StatusCode = 401; return; }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new Conn(me.Id, socket);
            lock (store) { store.Conns.Add(conn); if (me.Sockets++ == 0) store.Presence(me); }
            try { await Realtime.RunAsync(store, conn, ctx.RequestAborted); }
            finally { lock (store) { store.Conns.Remove(conn); if (--me.Sockets == 0) store.Presence(me); } }
        });
        // Stopping drops every open socket, as a server going down does.
        app.Lifetime.ApplicationStopping.Register(() => { lock (store) foreach (var c in store.Conns) c.Socket.Abort(); });
        return app;
    }

    private static async Task<FileRec> ReadFile(ChatStore store, IFormFile file)
    {
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return new FileRec(store.NewId("f"), ms.ToArray(), file.FileName, file.ContentType ?? "application/octet-stream");
    }

    /// <summary>A message's attachment is a file uploaded before, named by its /files/ URL.</summary>
    internal static FileRec? AttachmentOf(ChatStore store, JsonElement b)
    {
        if (!b.TryGetProperty("attachment_url", out var u) || u.GetString() is not { } url) return null;
        var id = url.Split('?')[0].Split('/').Last();
        return store.Files.GetValueOrDefault(id);
    }
}
