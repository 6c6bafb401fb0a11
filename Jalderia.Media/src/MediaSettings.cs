/*
 * Per-join device choices and video capture rate and codec preferences.
 */
namespace Jalderia.Media;

public sealed record MediaSettings(
    string? MicDeviceId = null,
    string? OutputDeviceId = null,
    string? CameraDeviceId = null,
    int VideoFps = 30,
    string VideoCodec = "VP8");
