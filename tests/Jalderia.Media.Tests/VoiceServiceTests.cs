/*
 * VoiceService joins a voice channel on the chat-server fixture, and a second participant connects
 * straight through a SelvaTo Room. Both tests check that joins, leaves and track changes seen on
 * one side show up on the other, in the chat server's roster and in VoiceService's events. Every
 * wait is bounded so that a missing event fails the test instead of hanging it.
 */
using System.Text.Json;
using Jalderia.Core;
using Jalderia.Core.Tests;
using Jalderia.Media;
using SelvaTo.Rtc;
using Xunit;

namespace Jalderia.Media.Tests;

/// <summary>VoiceService on the chat-server and SelvaTo engine stand-ins, with a second participant joined through SelvaTo.</summary>
public class VoiceServiceTests
{
    /// <summary>
    /// WaitAsync throws TimeoutException if the task has not finished within 10 seconds.
    /// </summary>
    private static async Task<T> Within<T>(Task<T> task) => await task.WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// The owner creates a server and a voice channel, then invites the member. The returned
    /// fixture is not disposed here, so each caller takes ownership with `await using`.
    /// </summary>
    private static async Task<(ChatServerFixture Server, ApiClient Owner, ApiClient Member, string ChannelId)> VoiceChannelAsync()
    {
        var server = await ChatServerFixture.StartAsync();
        var (owner, _, _) = await server.SignUpAsync("host");
        var s = await owner.PostAsync<Server>("/api/v1/servers", new { name = "Band" });
        var channel = await owner.PostAsync<Channel>($"/api/v1/servers/{s.Id}/channels", new { name = "Rehearsal", type = "voice" });
        var invite = await owner.PostAsync<JsonElement>($"/api/v1/servers/{s.Id}/invites", null);
        var (member, _, _) = await server.SignUpAsync("guest");
        await member.PostAsync($"/api/v1/invites/{invite.GetProperty("code").GetString()}", null);
        return (server, owner, member, channel.Id);
    }

    /// <summary>
    /// Asks the chat server for a SelvaTo URL and token, then connects a Room directly with those.
    /// AutoSubscribe makes the Room receive the other participants' tracks without any further
    /// calls.
    /// </summary>
    private static async Task<Room> JoinWithSelvaToAsync(ApiClient api, string channelId)
    {
        var join = await api.PostAsync<JoinVoiceResponse>($"/api/v1/channels/{channelId}/join-voice", null);
        var room = new Room();
        await room.ConnectAsync(join.SelvatoUrl, join.Token, new SelvaTo.Rtc.RoomOptions { AutoSubscribe = true });
        return room;
    }

    [Fact]
    public async Task JoinThenLeave()
    {
        var (server, owner, member, channelId) = await VoiceChannelAsync();
        await using var _ = server;
        var voice = new VoiceService(owner);
        await voice.JoinAsync(channelId, new MediaSettings());
        Assert.True(voice.IsConnected);
        Assert.Equal(channelId, voice.ActiveChannelId);

        var guest = await JoinWithSelvaToAsync(member, channelId);
        var roster = await owner.GetAsync<List<string>>($"/api/v1/channels/{channelId}/participants");
        Assert.Equal(2, roster.Count);
        // Polls for up to 10 seconds until VoiceService sees the guest. A timeout does not throw;
        // the next assert fails instead.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (voice.Participants.Count < 2 && DateTime.UtcNow < end) await Task.Delay(20);
        Assert.Equal(roster.OrderBy(x => x), voice.Participants.OrderBy(x => x));

        // Subscribed before leaving so the event cannot fire unobserved; TrySetResult ignores any
        // repeats.
        var left = new TaskCompletionSource<RemoteParticipant>();
        guest.ParticipantDisconnected += (_, p) => left.TrySetResult(p);
        await voice.LeaveAsync();
        Assert.False(voice.IsConnected);
        Assert.Empty(voice.Participants);
        // The roster without the guest leaves only the owner's identity, and that must be who the
        // guest saw leave.
        Assert.Equal(roster.Except(new[] { guest.LocalParticipant.Identity }), new[] { (await Within(left.Task)).Identity });
        Assert.Equal(new[] { guest.LocalParticipant.Identity }, await owner.GetAsync<List<string>>($"/api/v1/channels/{channelId}/participants"));
        await guest.DisconnectAsync();
    }

    [Fact]
    public async Task RemoteCamera_IsAnnouncedWithItsName_AndItsUnpublishToo()
    {
        var (server, owner, member, channelId) = await VoiceChannelAsync();
        await using var _ = server;
        var voice = new VoiceService(owner);
        var subscribed = new TaskCompletionSource<(RemoteVideoTrack Track, string Identity, string Name)>();
        var unsubscribed = new TaskCompletionSource<(string Identity, string Name)>();
        // Both handlers are attached before JoinAsync so no publication is missed.
        voice.VideoTrackSubscribed += (t, who, name) => subscribed.TrySetResult((t, who, name));
        voice.VideoTrackUnsubscribed += (who, name) => unsubscribed.TrySetResult((who, name));
        await voice.JoinAsync(channelId);

        var guest = await JoinWithSelvaToAsync(member, channelId);
        var pub = await guest.LocalParticipant.PublishTrackAsync(LocalVideoTrack.Create("front", new VideoSource(4, 4)),
            new SelvaTo.Rtc.TrackPublishOptions { Source = SelvaTo.Proto.TrackSource.SourceCamera });
        var got = await Within(subscribed.Task);
        // The announced name joins the track source and the track's own name.
        Assert.Equal((guest.LocalParticipant.Identity, "camera · front"), (got.Identity, got.Name));

        await guest.LocalParticipant.UnpublishTrackAsync(pub.Sid);
        // The unpublish event carries the same identity and name as the announcement did.
        Assert.Equal((guest.LocalParticipant.Identity, "camera · front"), await Within(unsubscribed.Task));
        await guest.DisconnectAsync();
        await voice.DisposeAsync();
    }
}
