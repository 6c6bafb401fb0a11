using Windows.Graphics.Capture;

namespace Jalderia.App;

public enum ShareSourceKind { Screen, Window }

/// <summary>A screen or window that can be shared, known by its handle; it converts to its capture item.</summary>
public sealed class ShareSource(CaptureTarget target)
{
    public nint Id => target.Handle;

    public static implicit operator GraphicsCaptureItem?(ShareSource? source) =>
        source is null ? null : ScreenSources.CreateItem(source.Target);

    private CaptureTarget Target => target;
}

public static class ShareSources
{
    /// <summary>The screens, or the windows, that can be shared now, in ScreenSources' order.</summary>
    public static IEnumerable<ShareSource> ItemsFor(ShareSourceKind kind) =>
        ScreenSources.Enumerate().Where(t => t.IsWindow == (kind == ShareSourceKind.Window)).Select(t => new ShareSource(t));
}
