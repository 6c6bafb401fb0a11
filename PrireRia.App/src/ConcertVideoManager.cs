using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelvaTo.Rtc;

namespace PrireRia.App;

/// <summary>
/// Watches the video of a concert room: joins it with SelvaTo and shows the designated video track
/// (the first one published in the room; the next one when it ends) in a panel window. A panel
/// that is not closable stays until the concert ends.
/// </summary>
public static class ConcertVideoManager
{
    private static readonly DailyLog Log = DailyLog.ForFile(Path.Combine(AppConfig.LogDir, "concert.log"), 7);
    private static readonly Dictionary<string, Watch> Watches = new();
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private sealed class Watch
    {
        public required Room Room;
        public Window? Window;
        public VideoStream? Stream;
        public RemoteVideoTrack? Track;
        public System.Windows.Threading.DispatcherTimer? Pump;
        public bool Stopping;
    }

    public static async Task WatchRoomAsync(string url, string token, string room, string identity, bool closable)
    {
        await StopWatchingRoomAsync(room);
        await Gate.WaitAsync();
        try
        {
            var watch = new Watch { Room = new Room() };
            watch.Room.TrackSubscribed += (_, e) => { if (e.Track is RemoteVideoTrack v) Ui(() => { if (watch.Track == null) Show(watch, v); }); };
            watch.Room.TrackUnsubscribed += (_, e) => { if (e.Track == watch.Track) Ui(() => Show(watch, NextTrack(watch))); };
            await watch.Room.ConnectAsync(url, token, new SelvaTo.Rtc.RoomOptions { AutoSubscribe = true });
            Watches[room] = watch;
            Ui(() =>
            {
                watch.Window = new Window { Title = room, Width = 640, Height = 360, Topmost = true, Background = System.Windows.Media.Brushes.Black };
                watch.Window.Closing += (_, e) =>
                {
                    if (watch.Stopping) return;
                    e.Cancel = !closable;
                    // Stopping is set first: the window is already closing, so leaving the room
                    // does not close it again.
                    if (closable) { watch.Stopping = true; _ = StopWatchingRoomAsync(room); }
                };
                watch.Window.Show();
                Show(watch, NextTrack(watch));
            });
            Log.Log("Concert", $"watching '{room}' as {identity}");
        }
        finally { Gate.Release(); }
    }

    public static async Task StopWatchingRoomAsync(string room)
    {
        await Gate.WaitAsync();
        try
        {
            if (!Watches.Remove(room, out var watch)) return;
            var closing = watch.Stopping;
            watch.Stopping = true;
            Ui(() => { Show(watch, null); if (!closing) watch.Window?.Close(); });
            await watch.Room.DisconnectAsync();
            Log.Log("Concert", $"left '{room}'");
        }
        finally { Gate.Release(); }
    }

    private static RemoteVideoTrack? NextTrack(Watch watch) => watch.Room.RemoteParticipants.Values
        .SelectMany(p => p.Publications.Values).Select(p => p.Track).OfType<RemoteVideoTrack>().FirstOrDefault(t => t != watch.Track);

    private static void Ui(Action action) => System.Windows.Application.Current.Dispatcher.Invoke(action);

    /// <summary>Puts <paramref name="track"/> on the panel (or nothing), about 15 frames a second.</summary>
    private static void Show(Watch watch, RemoteVideoTrack? track)
    {
        if (watch.Window == null || watch.Track != null && watch.Track == track) return;
        watch.Pump?.Stop();
        watch.Stream?.Dispose();
        watch.Stream = null; watch.Track = track; watch.Pump = null;
        var image = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
        watch.Window.Content = image;
        if (track == null) return;
        var stream = watch.Stream = new VideoStream(track, SelvaTo.Proto.VideoBufferType.Bgra, 1);
        WriteableBitmap? bitmap = null;
        watch.Pump = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
        watch.Pump.Tick += (_, _) =>
        {
            VideoFrameEvent frame = default;
            if (!stream.TryRead(ref frame) || frame.Frame.DataBytes is not { } pixels) return;
            var (w, h) = (frame.Frame.Width, frame.Frame.Height);
            if (bitmap == null || bitmap.PixelWidth != w || bitmap.PixelHeight != h)
                image.Source = bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
        };
        watch.Pump.Start();
    }
}
