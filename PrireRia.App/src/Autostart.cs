namespace PrireRia.App;

public static class Autostart
{
    /// <summary>The running program's path; null when the runtime can't tell.</summary>
    public static string? ExePath() => Environment.ProcessPath;
}
