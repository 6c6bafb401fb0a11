/*
 * Connects this client to a voice channel by asking the API for a SelvaTo URL and token, joining
 * the room, publishing a microphone track and playing each subscribed remote audio track through
 * one AudioPlayback. Camera, screen video and screen audio are published on demand, and their
 * publication sids are kept so the stop methods can unpublish them. Room callbacks keep the
 * participant set current and raise StateChanged and the video events for the UI. LeaveAsync
 * releases captures, streams and the room and then tells the API, and JoinAsync calls it before
 * connecting anywhere new.
 */
using SelvaTo.Proto;
using SelvaTo.Rtc;
using Jalderia.Core;

namespace Jalderia.Media;

/// <summary>
/// Owns one SelvaTo room at a time and everything published into it. JoinAsync always leaves any
/// earlier room first, so at most one channel is active.
/// </summary>
public sealed class VoiceService : IAsyncDisposable
{
    private readonly ApiClient _api;
    /// <summary>
    /// Mixer for remote audio, replaced on each join with one bound to the chosen output device and
    /// disposed only on replacement or in DisposeAsync.
    /// </summary>
    private AudioPlayback? _playback;
    /// <summary>
    /// Sids of the current publications; the stop methods and LeaveAsync clear them, and a null sid
    /// makes UnpublishAsync a no-op.
    /// </summary>
    private string? _screenPublicationSid;
    private string? _audioPublicationSid;
    private string? _cameraPublicationSid;

    public string? ActiveChannelId { get; private set; }
    public bool IsConnected => _room != null;
    public bool IsCameraOn => _camera != null;

    /// <summary>
    /// Replaced at the start of each join, so later camera and screen calls use the settings of the
    /// current channel.
    /// </summary>
    private MediaSettings _settings = new();
    /// <summary>
    /// Only gates outgoing microphone frames in OnMicFrame; JoinAsync resets it to false.
    /// </summary>
    public bool IsMuted { get; set; }

    /// <summary>
    /// Deafening is playback volume zero; with no playback the getter is false and the setter does
    /// nothing.
    /// </summary>
    public bool IsDeafened
    {
        get => _playback is { Volume: 0f };
        set { if (_playback != null) _playback.Volume = value ? 0f : 1f; }
    }

    /// <summary>
    /// Static, so one sink receives diagnostics from every instance.
    /// </summary>
    public static Action<string>? Log;

    private readonly HashSet<string> _participants = new();
    public IReadOnlyCollection<string> Participants => _participants;

    public event Action? StateChanged;
    /// <summary>
    /// Arguments are the track, the participant identity (or "participant" when missing) and the
    /// NormalizeVideoName result.
    /// </summary>
    public event Action<RemoteVideoTrack, string /*participant*/, string /*source*/>? VideoTrackSubscribed;
    public event Action<string, string>? VideoTrackUnsubscribed;
    public event Action<string>? ParticipantLeft;

    private Room? _room;
    private AudioCapture? _micCapture;
    private AudioSource? _micSource;
    private AudioCapture? _systemCapture;
    private AudioSource? _systemSource;
    private CameraCapture? _camera;
    private VideoSource? _cameraSource;
    private AppAudioCapture? _appAudioCapture;
    private AudioSource? _appAudioSource;
    /// <summary>
    /// Remote audio streams opened by StartPlayback; LeaveAsync disposes them, which ends their
    /// read loops.
    /// </summary>
    private readonly List<IDisposable> _streams = new();
    /// <summary>
    /// Cancelled only in DisposeAsync, stopping any playback loops still running.
    /// </summary>
    private readonly CancellationTokenSource _streamCts = new();
    /// <summary>
    /// Held while one mic frame is being sent; a frame arriving meanwhile is dropped instead of
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _micLock = new(1, 1);
    /// <summary>
    /// Shared by the system loopback and per-app audio handlers, since both feed the one
    /// screen-audio publication at a time.
    /// </summary>
    private readonly SemaphoreSlim _systemLock = new(1, 1);

    public VoiceService(ApiClient api) => _api = api;

    public async Task JoinAsync(string channelId, MediaSettings? settings = null, CancellationToken ct = default)
    {
        // Settings are stored before leaving the old room; LeaveAsync reads ActiveChannelId, not
        // settings.
        _settings = settings ?? new MediaSettings();
        await LeaveAsync();
        _playback?.Dispose();
        _playback = new AudioPlayback(_settings.OutputDeviceId);
        var join = await _api.PostAsync<JoinVoiceResponse>($"/api/v1/channels/{channelId}/join-voice", null, ct);
        var room = new Room();
        // Handlers are attached before connecting, so events raised during ConnectAsync are not
        // missed.
        room.ParticipantConnected += (_, p) => { if (p.Identity != null) _participants.Add(p.Identity); StateChanged?.Invoke(); };
        room.ParticipantDisconnected += (_, p) => { if (p.Identity != null) { _participants.Remove(p.Identity); ParticipantLeft?.Invoke(p.Identity); } StateChanged?.Invoke(); };
        room.TrackSubscribed += (_, e) =>
        {
            Log?.Invoke($"track subscribed {e.Track?.GetType().Name} {e.Participant?.Identity}");
            if (e.Track is RemoteAudioTrack ra) StartPlayback(ra);
            if (e.Track is RemoteVideoTrack rv)
            {
                // The same publication yields the same name here and in TrackUnsubscribed, so
                // listeners can match the two events.
                var src = NormalizeVideoName(e.Publication);
                Log?.Invoke($"subscribed video from {e.Participant?.Identity} as {src}");
                VideoTrackSubscribed?.Invoke(rv, e.Participant?.Identity ?? "participant", src);
            }
            StateChanged?.Invoke();
        };
        room.TrackUnsubscribed += (_, e) => { if (e.Track is RemoteVideoTrack) VideoTrackUnsubscribed?.Invoke(e.Participant?.Identity ?? "participant", NormalizeVideoName(e.Publication)); StateChanged?.Invoke(); };
        // AutoSubscribe makes the room subscribe to every remote track, which is what drives
        // TrackSubscribed and playback.
        try { await room.ConnectAsync(join.SelvatoUrl, join.Token, new SelvaTo.Rtc.RoomOptions { AutoSubscribe = true }); }
        catch
        {
            // The server already counts this user in the channel, so it is told the join failed.
            ActiveChannelId = channelId;
            await LeaveAsync();
            throw;
        }
        Log?.Invoke($"voice connected room={join.RoomName}");
        // The room is stored only after a successful connect, so IsConnected stays false while
        // connecting and after a failure.
        _room = room;
        ActiveChannelId = channelId;

        // The set is rebuilt from the room's snapshot plus the local identity, replacing anything
        // the handlers added during connect; empty identities are skipped.
        _participants.Clear();
        foreach (var p in room.RemoteParticipants.Values)
            if (p.Identity is { Length: > 0 } id) _participants.Add(id);
        if (room.LocalParticipant?.Identity is { Length: > 0 } me) _participants.Add(me);

        // A microphone failure is logged and the call continues without outgoing audio, leaving
        // both mic fields null.
        try
        {
            _micSource = new AudioSource(AudioCapture.SampleRate, 1, queueSizeMs: 1000);
            var micTrack = LocalAudioTrack.Create("microphone", _micSource);
            await room.LocalParticipant.PublishTrackAsync(micTrack);
            _micCapture = new AudioCapture(false, _settings.MicDeviceId);
            _micCapture.Frame += OnMicFrame;
        }
        catch (Exception e)
        {
            Log?.Invoke($"microphone unavailable: {e.Message}");
            _micCapture = null;
            _micSource = null;
        }

        // Every join starts unmuted and undeafened, whatever the previous channel's state was.
        IsMuted = false;
        if (_playback != null) _playback.Volume = 1f;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Runs as a capture event handler; the local copy of the source keeps a concurrent leave from
    /// nulling it mid-send.
    /// </summary>
    private async void OnMicFrame(short[] data)
    {
        var source = _micSource;
        // Muting drops frames before they reach SelvaTo, and the track stays published.
        if (IsMuted || source == null) return;
        // WaitAsync(0) returns false at once if a send is in progress, so slow sends drop frames
        // rather than piling up.
        if (!await _micLock.WaitAsync(0)) return;
        try
        {
            // Mono audio, so the sample count per channel is the whole array length.
            var frame = new AudioFrame(data, AudioCapture.SampleRate, 1, data.Length);
            await source.CaptureFrameAsync(frame);
        }
        catch { }
        finally { _micLock.Release(); }
    }

    private void StartPlayback(RemoteAudioTrack track)
    {
        try
        {
            Log?.Invoke($"subscribed audio {track.Sid}");
            // Decodes the remote track at the capture sample rate in mono, the format the playback
            // mixer is fed.
            var stream = new AudioStream(track, AudioCapture.SampleRate, 1);
            _streams.Add(stream);
            // Reads on a pool thread until the stream is disposed by LeaveAsync or the token is
            // cancelled by DisposeAsync; either ends the loop through the empty catch.
            _ = Task.Run(async () =>
            {
                try
                {
                    await foreach (var ev in stream.WithCancellation(_streamCts.Token))
                    {
                        // Frames are keyed by track sid; _playback is read per frame, so a
                        // playback replaced by a later join receives them.
                        _playback?.Add(track.Sid, ev.Frame.Data);
                    }
                }
                catch { }
            });
        }
        catch (Exception e)
        {
            Log?.Invoke($"audio subscribe failed: {e.Message}");
        }
    }


    /// <summary>
    /// Returns false when not connected and true without change when loopback audio is already
    /// running.
    /// </summary>
    public async Task<bool> StartSystemAudioAsync()
    {
        if (_room?.LocalParticipant == null) return false;
        if (_systemSource != null) return true;
        _systemSource = new AudioSource(AudioCapture.SampleRate, 1, queueSizeMs: 1000);
        var track = LocalAudioTrack.Create("screen-audio", _systemSource);
        LocalTrackPublication pub;
        // A failed publish leaves no source behind, so the next call publishes again.
        try { pub = await _room.LocalParticipant.PublishTrackAsync(track); }
        catch { _systemSource = null; throw; }
        // Recorded so StopScreenShareAsync can unpublish this track.
        _audioPublicationSid = pub.Sid;
        // Loops back what plays on the configured output device, so the shared audio matches what
        // this user hears.
        _systemCapture = new AudioCapture(systemLoopback: true, deviceId: _settings.OutputDeviceId);
        _systemCapture.Frame += OnSystemFrame;
        return true;
    }

    private async void OnSystemFrame(short[] data)
    {
        var source = _systemSource;
        if (source == null) return;
        if (!await _systemLock.WaitAsync(0)) return;
        try { await source.CaptureFrameAsync(new AudioFrame(data, AudioCapture.SampleRate, 1, data.Length)); }
        catch { }
        finally { _systemLock.Release(); }
    }

    /// <summary>
    /// Throws when not in a room and returns at once if a camera is already running.
    /// </summary>
    public async Task StartCameraAsync()
    {
        if (_room?.LocalParticipant == null) throw new InvalidOperationException("Join a voice channel first");
        if (_camera != null) return;
        // For example VideoFps 120 becomes 60 and 0 becomes 1; the clamped value sets the track
        // name, frame rate and bitrate.
        var fps = Math.Clamp(_settings.VideoFps, 1, 60);
        var camera = new CameraCapture();
        // The camera is started before the source is created because its reported width and height
        // size the source.
        await camera.StartAsync(fps, _settings.CameraDeviceId);
        _cameraSource = new VideoSource(camera.Width, camera.Height);
        var track = LocalVideoTrack.Create($"camera@{fps}fps", _cameraSource);
        // Bitrate is 4 Mbps at 60 fps and 2.5 Mbps below that, so 30 fps gets 2.5 Mbps.
        var options = new SelvaTo.Rtc.TrackPublishOptions
        {
            VideoCodec = MapCodec(_settings.VideoCodec),
            Simulcast = false,
            Source = SelvaTo.Proto.TrackSource.SourceCamera,
            VideoEncoding = new VideoEncodingOptions
            {
                MaxBitrate = (uint)(fps >= 60 ? 4_000_000 : 2_500_000),
                MaxFramerate = (uint)fps,
            },
        };
        LocalTrackPublication pub;
        // A failed publish releases the camera it started.
        try { pub = await _room.LocalParticipant.PublishTrackAsync(track, options); }
        catch { camera.Dispose(); _cameraSource = null; throw; }
        _cameraPublicationSid = pub.Sid;
        // The handler captures this local, so nulling _cameraSource later does not affect a frame
        // already being sent.
        var source = _cameraSource;
        camera.Frame += (rgba, w, h) =>
        {
            try { source.CaptureFrame(new VideoFrame(w, h, VideoBufferType.Rgba, rgba)); }
            catch { }
        };
        // Assigned last, so IsCameraOn turns true only after a successful publish.
        _camera = camera;
        Log?.Invoke($"camera started {camera.Width}x{camera.Height} {fps}fps {_settings.VideoCodec}");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// When the camera is off, each step does nothing beyond raising StateChanged.
    /// </summary>
    public async Task StopCameraAsync()
    {
        await UnpublishAsync(_cameraPublicationSid);
        _cameraPublicationSid = null;
        _camera?.Dispose();
        _camera = null;
        _cameraSource = null;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Returns the source the caller pushes screen frames into, at the given width and height;
    /// bitrate is 10 Mbps at 60 fps and 5 Mbps otherwise.
    /// </summary>
    public async Task<SelvaTo.Rtc.VideoSource> PublishScreenVideoAsync(int width, int height, int? processId = null)
    {
        if (_room?.LocalParticipant == null) throw new InvalidOperationException("Join a voice channel first");
        var fps = Math.Clamp(_settings.VideoFps, 1, 60);
        var videoSource = new SelvaTo.Rtc.VideoSource(width, height);
        var track = LocalVideoTrack.Create($"screen@{fps}fps", videoSource);
        var options = new SelvaTo.Rtc.TrackPublishOptions
        {
            VideoCodec = MapCodec(_settings.VideoCodec),
            Simulcast = false,
            Source = SelvaTo.Proto.TrackSource.SourceScreenshare,
            VideoEncoding = new VideoEncodingOptions
            {
                MaxBitrate = (uint)(fps >= 60 ? 10_000_000 : 5_000_000),
                MaxFramerate = (uint)fps,
            },
        };
        var pub = await _room.LocalParticipant.PublishTrackAsync(track, options);
        _screenPublicationSid = pub.Sid;
        // A positive process id selects per-app audio; null, zero or negative selects whole-system
        // loopback.
        if (processId != null && processId.Value > 0)
            await StartProcessAudioAsync(processId.Value);
        else
            await StartSystemAudioAsync();
        return videoSource;
    }

    /// <summary>
    /// Unpublishes video and audio before stopping the captures that feed them.
    /// </summary>
    public async Task StopScreenShareAsync()
    {
        await UnpublishAsync(_screenPublicationSid);
        _screenPublicationSid = null;
        await UnpublishAsync(_audioPublicationSid);
        _audioPublicationSid = null;
        StopSystemAudio();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Does nothing for an empty sid or when not connected; unpublish errors are ignored so stop
    /// sequences always run to the end.
    /// </summary>
    private async Task UnpublishAsync(string? sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        var lp = _room?.LocalParticipant;
        if (lp == null) return;
        try { await lp.UnpublishTrackAsync(sid); } catch { }
    }


    /// <summary>
    /// Produces the label given with video events. A screenshare named "screen@30fps" stays as is,
    /// one named "Game" becomes "screen · Game", an unnamed one becomes "screen", and an unnamed
    /// track of unknown source becomes "video".
    /// </summary>
    private static string NormalizeVideoName(TrackPublication? publication)
    {
        var name = publication?.Name ?? "";
        var source = publication?.Source ?? SelvaTo.Proto.TrackSource.SourceUnknown;
        if (source == SelvaTo.Proto.TrackSource.SourceScreenshare)
            name = name.StartsWith("screen", StringComparison.OrdinalIgnoreCase) ? name : string.IsNullOrEmpty(name) ? "screen" : $"screen · {name}";
        else if (source == SelvaTo.Proto.TrackSource.SourceCamera)
            name = name.StartsWith("camera", StringComparison.OrdinalIgnoreCase) ? name : string.IsNullOrEmpty(name) ? "camera" : $"camera · {name}";
        return string.IsNullOrEmpty(name) ? "video" : name;
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " h264 " maps to H264; any other value, "VP8"
    /// included, maps to VP8.
    /// </summary>
    private static VideoCodec MapCodec(string codec) => codec.Trim().ToUpperInvariant() switch
    {
        "H264" => VideoCodec.H264,
        "VP9" => VideoCodec.Vp9,
        "AV1" => VideoCodec.Av1,
        _ => VideoCodec.Vp8,
    };

    /// <summary>
    /// Per-app audio runs through an external helper; on ARM64 or when the helper is not present it
    /// falls back to system loopback.
    /// </summary>
    private async Task StartProcessAudioAsync(int pid)
    {
        if (_room?.LocalParticipant == null) return;
        // Any earlier per-app capture is released first, so only one helper runs.
        StopProcessAudio();
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
        {
            Log?.Invoke("per-app audio unsupported on ARM64; using system loopback");
            await StartSystemAudioAsync();
            return;
        }
        var exe = Path.Combine(AppContext.BaseDirectory, "third_party", "application-loopback", "win32-x64", "ApplicationLoopback.exe");
        if (!File.Exists(exe))
        {
            Log?.Invoke($"per-app audio helper missing, using system loopback: {exe}");
            await StartSystemAudioAsync();
            return;
        }
        // Strips the downloaded-file mark from the helper and its companion executable before the
        // helper is launched.
        TryUnblock(exe);
        TryUnblock(Path.Combine(AppContext.BaseDirectory, "third_party", "application-loopback", "win32-x64", "ProcessList.exe"));
        var source = new AudioSource(AudioCapture.SampleRate, 1, queueSizeMs: 1000);
        var track = LocalAudioTrack.Create("screen-audio", source);
        // Same track name as the system loopback path, so viewers see one kind of screen audio
        // either way.
        var pub = await _room.LocalParticipant.PublishTrackAsync(track);
        _audioPublicationSid = pub.Sid;
        var capture = new AppAudioCapture(pid, exe);
        capture.Frame += async data =>
        {
            // Uses the shared system lock, dropping frames while a previous send is in flight.
            if (!await _systemLock.WaitAsync(0)) return;
            try { await source.CaptureFrameAsync(new AudioFrame(data, AudioCapture.SampleRate, 1, data.Length)); }
            catch { }
            finally { _systemLock.Release(); }
        };
        capture.Start();
        _appAudioCapture = capture;
        _appAudioSource = source;
        Log?.Invoke($"per-app audio started pid={pid}");
    }

    /// <summary>
    /// Runs PowerShell Unblock-File on the path; single quotes are doubled for the quoted literal,
    /// so O'Brien becomes O''Brien. It waits up to 3000 ms, and any failure is ignored.
    /// </summary>
    private static void TryUnblock(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"Unblock-File -LiteralPath '{path.Replace("'", "''")}' -ErrorAction SilentlyContinue\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(3000);
        }
        catch { }
    }

    private void StopProcessAudio()
    {
        _appAudioCapture?.Dispose();
        _appAudioCapture = null;
        _appAudioSource = null;
    }

    /// <summary>
    /// Stops both the per-app helper and system loopback but leaves their publication in place;
    /// StopScreenShareAsync unpublishes before calling this.
    /// </summary>
    public void StopSystemAudio()
    {
        StopProcessAudio();
        _systemCapture?.Dispose();
        _systemCapture = null;
        _systemSource = null;
    }

    /// <summary>
    /// Tolerates being called when not connected: each step checks for null and any failure is
    /// swallowed.
    /// </summary>
    public async Task LeaveAsync(CancellationToken ct = default)
    {
        // The id is cleared first so listeners and reentrant calls see no active channel, while
        // the local copy still drives the API call below.
        string? channelId = ActiveChannelId;
        ActiveChannelId = null;
        _micCapture?.Dispose();
        _micCapture = null;
        _camera?.Dispose(); _camera = null; _cameraSource = null; _cameraPublicationSid = null;
        StopSystemAudio();
        _screenPublicationSid = null;
        _audioPublicationSid = null;
        foreach (var s in _streams) { try { s.Dispose(); } catch { } }
        _streams.Clear();
        // The field is cleared before awaiting disconnect, so IsConnected is already false during
        // it.
        var room = _room; _room = null;
        _participants.Clear();
        if (room != null) { try { await room.DisconnectAsync(); } catch { } }
        // The API is told only when a channel was active, including the failed-connect case in
        // JoinAsync that sets the id first.
        if (!string.IsNullOrEmpty(channelId))
        {
            try { await _api.DeleteAsync($"/api/v1/channels/{channelId}/leave-voice", ct); } catch { }
        }
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Leaves first, then ends the playback loops and releases playback.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await LeaveAsync();
        _streamCts.Cancel(); _streamCts.Dispose();
        _playback?.Dispose();
    }
}
