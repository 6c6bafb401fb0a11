namespace Jalderia.App;

public static class ObjectExtensions
{
    /// <summary>Runs <paramref name="action"/> on the value and hands the value on.</summary>
    public static T Tap<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
