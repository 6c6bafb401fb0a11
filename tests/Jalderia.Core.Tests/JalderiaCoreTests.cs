/*
 * Each test starts its own chat server fixture, signs users up through it, and drives the REST
 * client, the auth service and the socket client against it. `await using` disposes the fixture
 * when the test ends. Socket events arrive asynchronously, so handlers collect them in concurrent
 * queues or flags and the tests poll with WaitUntil instead of asserting straight after a send.
 * Handlers are attached before Start so an early event cannot be missed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Jalderia.Core;
using Xunit;

namespace Jalderia.Core.Tests;

public class JalderiaCoreTests
{
    /// <summary>
    /// Checks the condition every 50 ms and returns as soon as it holds, so a condition that is
    /// already true costs no delay. Once `seconds` of wall-clock time have passed (10 by default)
    /// it throws TimeoutException, which fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The lambdas read auth.Session on every call, so a later login, logout or restore changes the
    /// token and URL the socket uses without building a new client. With no session, both give
    /// null.
    /// </summary>
    private static WsClient Socket(AuthService auth) =>
        new(() => auth.Session?.AccessToken, () => auth.Session?.ServerUrl, "1.0.0", "Linux");

    [Fact]
    public async Task SignUp_SignIn_Restore_SignOut()
    {
        await using var server = await ChatServerFixture.StartAsync();
        // The third item is the file the session was stored in; the next line reuses it to imitate
        // a restart.
        var (_, auth, path) = await server.SignUpAsync("ada");
        Assert.True(auth.IsAuthenticated);
        Assert.Equal("ada", auth.Session!.Username);

        // A new start restores the stored session and reads the profile with its token.
        var restored = new AuthService(new ApiClient(), new SessionStore(path));
        Assert.True(await restored.RestoreAsync());
        Assert.Equal(auth.Session.UserId, restored.Session!.UserId);

        await restored.LogoutAsync();
        Assert.False(restored.IsAuthenticated);
        // After logout a fresh service finds nothing to restore, which shows that logout also
        // cleared the stored session.
        Assert.False(await new AuthService(new ApiClient(), new SessionStore(path)).RestoreAsync());
        // The server revoked the token: the first client's calls are now refused.
        var api = new ApiClient { BaseUrl = server.Url, AccessToken = auth.Session.AccessToken };
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<User>("/api/v1/users/me"))).StatusCode);
    }

    [Fact]
    public async Task RefusedCalls_CarryTheServersMessage()
    {
        await using var server = await ChatServerFixture.StartAsync();
        var (owner, _, _) = await server.SignUpAsync("owner");
        // A new temp file gives an empty store, so the only way this service can authenticate is
        // the login below.
        var auth = new AuthService(new ApiClient(), new SessionStore(Path.GetTempFileName()));
        var e = await Assert.ThrowsAsync<ApiException>(() => auth.LoginAsync(server.Url, "owner@example.test", "wrong"));
        // The exception's message is the server's own error text, not a generic HTTP status
        // phrase.
        Assert.Equal("invalid email or password", e.Message);
        Assert.False(auth.IsAuthenticated);

        // A member who is not a manager may not change the server's structure.
        var s = await owner.PostAsync<Server>("/api/v1/servers", new { name = "School" });
        // Only the "code" property is used, so the reply is read as raw JSON.
        var invite = await owner.PostAsync<JsonElement>($"/api/v1/servers/{s.Id}/invites", null);
        var (member, _, _) = await server.SignUpAsync("pupil");
        // Joins through the invite code; the untyped PostAsync discards the reply.
        await member.PostAsync($"/api/v1/invites/{invite.GetProperty("code").GetString()}", null);
        e = await Assert.ThrowsAsync<ApiException>(() => member.PostAsync<Channel>($"/api/v1/servers/{s.Id}/channels", new { name = "x", type = "text" }));
        Assert.Equal(403, e.StatusCode);
        Assert.Equal("only the server's owner or admins can do that", e.Message);
    }

    [Fact]
    public async Task MessageSentOverOneSocket_ReachesAnotherMember()
    {
        await using var server = await ChatServerFixture.StartAsync();
        var (ownerApi, owner, _) = await server.SignUpAsync("tutor");
        var s = await ownerApi.PostAsync<Server>("/api/v1/servers", new { name = "Class" });
        var invite = await ownerApi.PostAsync<JsonElement>($"/api/v1/servers/{s.Id}/invites", null);
        var (memberApi, member, _) = await server.SignUpAsync("kim");
        await memberApi.PostAsync($"/api/v1/invites/{invite.GetProperty("code").GetString()}", null);
        // Single asserts that a new server has exactly one channel. It is read by the member,
        // which also shows that the join succeeded.
        var channel = (await memberApi.GetAsync<ServerDetail>($"/api/v1/servers/{s.Id}")).Channels.Single();

        var received = new ConcurrentQueue<(string Type, JsonElement Data)>();
        var a = Socket(owner); var b = Socket(member);
        b.Message += (t, d) => received.Enqueue((t, d));
        a.Start(); b.Start();
        await WaitUntil(() => a.IsConnected && b.IsConnected);

        // TrySend reports the outcome as a bool rather than throwing; once the socket is connected
        // it must be true.
        Assert.True(a.TrySend("message.send", new { channel_id = channel.Id, content_html = "<p>hi @kim</p>" }));
        await WaitUntil(() => received.Any(r => r.Type == "message.new"));
        var msg = received.First(r => r.Type == "message.new").Data.Deserialize<Message>()!;
        Assert.Equal(channel.Id, msg.ChannelId);
        Assert.Equal("<p>hi @kim</p>", msg.Content);
        Assert.Equal(owner.Session!.UserId, msg.Author.Id);
        // The "@" mention in the HTML is resolved by the server into the member's user id.
        Assert.Contains(member.Session!.UserId, msg.MentionedUserIds);
        // Single proves that the socket send stored the message exactly once.
        Assert.Single(await memberApi.GetAsync<List<Message>>($"/api/v1/channels/{channel.Id}/messages"));
        await a.StopAsync(); await b.StopAsync();
    }

    [Fact]
    public async Task UploadedAttachment_TravelsWithTheMessage_AndIsServedWithTheToken()
    {
        await using var server = await ChatServerFixture.StartAsync();
        var (api, auth, _) = await server.SignUpAsync("sam");
        var s = await api.PostAsync<Server>("/api/v1/servers", new { name = "Art" });
        var channel = (await api.GetAsync<ServerDetail>($"/api/v1/servers/{s.Id}")).Channels.Single();
        // Uploads a three-byte body under a file name and content type, and the server echoes both
        // back.
        var file = await api.UploadAsync<UploadedFile>("/api/v1/media/upload", new MemoryStream(new byte[] { 1, 2, 3 }), "a.png", "image/png");
        Assert.Equal(("a.png", "image/png"), (file.Filename, file.ContentType));

        var echoed = false;
        var ws = Socket(auth);
        // `|=` keeps the flag true once any message.new has arrived, whatever comes after it.
        ws.Message += (t, _) => echoed |= t == "message.new";
        ws.Start();
        await WaitUntil(() => ws.IsConnected);
        // The content is empty but an attachment is present; the server accepts it and stores the
        // message.
        await ws.SendAsync("message.send", new { channel_id = channel.Id, content_html = "", attachment_url = file.Url, attachment_filename = file.Filename, attachment_content_type = file.ContentType });
        await WaitUntil(() => echoed);
        var sent = (await api.GetAsync<List<Message>>($"/api/v1/channels/{channel.Id}/messages")).Single();
        Assert.Equal(file.Url, sent.Attachment!.Url);
        // The attachment URL is fetched with the same client's token, and the bytes must match the
        // upload.
        Assert.Equal(new byte[] { 1, 2, 3 }, await api.GetBytesAsync(sent.Attachment.Url));
        await ws.StopAsync();
    }

    [Fact]
    public async Task DirectMessage_ReachesTheOtherMember_AndAnEmptyOneIsRefused()
    {
        await using var server = await ChatServerFixture.StartAsync();
        var (aApi, _, _) = await server.SignUpAsync("ana");
        var s = await aApi.PostAsync<Server>("/api/v1/servers", new { name = "Duo" });
        // Round-trip ("O") format gives an ISO 8601 expiry one hour ahead.
        var invite = await aApi.PostAsync<Invite>($"/api/v1/servers/{s.Id}/invites", new { expires_at = DateTimeOffset.UtcNow.AddHours(1).ToString("O") });
        var (bApi, b, _) = await server.SignUpAsync("bo");
        await bApi.PostAsync($"/api/v1/invites/{invite.Code}", null);
        var received = new ConcurrentQueue<(string Type, JsonElement Data)>();
        var ws = Socket(b);
        ws.Message += (t, d) => received.Enqueue((t, d));
        ws.Start();
        await WaitUntil(() => ws.IsConnected);

        // The conversation is scoped to the shared server, and the reply describes the other user.
        var conv = await aApi.PostAsync<DMConversation>("/api/v1/dm", new { user_id = b.Session!.UserId, server_id = s.Id });
        Assert.Equal("bo", conv.User.Username);
        await aApi.PostAsync<DMMessage>($"/api/v1/dm/{conv.Id}/messages", new { content_html = "hey" });
        await WaitUntil(() => received.Any(r => r.Type == "dm.new"));
        var dm = received.First(r => r.Type == "dm.new").Data.Deserialize<DMMessage>()!;
        Assert.Equal((conv.Id, "hey", "ana"), (dm.ConversationId, dm.Content, dm.Author.Username));
        // Seen from the recipient's side, this server has exactly this one conversation.
        Assert.Equal(conv.Id, (await bApi.GetAsync<List<DMConversation>>($"/api/v1/dm?server_id={s.Id}")).Single().Id);

        // Content that is only whitespace counts as empty and is refused.
        var e = await Assert.ThrowsAsync<ApiException>(() => aApi.PostAsync<DMMessage>($"/api/v1/dm/{conv.Id}/messages", new { content_html = " " }));
        Assert.Equal("empty message", e.Message);
        await ws.StopAsync();
    }

    [Fact]
    public async Task Socket_ComesBackAfterTheServerDropsIt()
    {
        await using var server = await ChatServerFixture.StartAsync();
        var (_, auth, _) = await server.SignUpAsync("lee");
        var ws = Socket(auth);
        var changes = new ConcurrentQueue<bool>();
        // Each connect or disconnect is queued as true or false in the order it happens.
        ws.ConnectionChanged += changes.Enqueue;
        ws.Start();
        await WaitUntil(() => ws.IsConnected);

        await server.StopAsync();
        await WaitUntil(() => !ws.IsConnected);
        await server.RestartAsync();
        // Up to 30 seconds are allowed because the client must notice the restart and connect
        // again.
        await WaitUntil(() => ws.IsConnected, 30);
        // Only the first three transitions are checked: connected, dropped, connected again.
        Assert.Equal(new[] { true, false, true }, changes.Take(3));
        await ws.StopAsync();
        Assert.False(ws.IsConnected);
    }
}
