using NAudio.CoreAudioApi;

namespace Jalderia.Media;

/// <summary>
/// Enumerates Windows audio endpoints via WASAPI so the UI can choose which
/// microphone and speakers to use. Returns (deviceId, friendlyName).
/// </summary>
public static class AudioDevices
{
    public static List<(string Id, string Name)> ListInputs() => List(DataFlow.Capture);

    public static List<(string Id, string Name)> ListOutputs() => List(DataFlow.Render);

    private static List<(string Id, string Name)> List(DataFlow flow)
    {
        var result = new List<(string, string)>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Only active endpoints are listed, so disabled or unplugged devices never appear.
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                try
                {
                    // A device that throws while its properties are read is skipped instead of
                    // aborting the whole list.
                    result.Add((device.ID, device.FriendlyName));
                }
                catch { }
            }
        }
        catch { }
        return result;
    }
}
