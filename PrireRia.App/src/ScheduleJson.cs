/*
 * Get is the shared first step: it yields a property only when the node is an object and the value
 * is not JSON null, so Str and Arr only have to test the kind. IntOr and BoolValDef take what Get
 * returned, and StrOr takes what Str returned, so calls chain as StrOr(Str(node, key), fallback).
 */
using System.Text.Json;

namespace PrireRia.App;

/// <summary>Lenient readers for schedule.json entries: a missing or mistyped value gives the fallback.</summary>
public static class ScheduleJson
{
    public static JsonElement? Get(JsonElement? node, string key) =>
        node is { ValueKind: JsonValueKind.Object } n && n.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    public static string? Str(JsonElement? node, string key) =>
        Get(node, key) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    public static string StrOr(string? value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// A number with a fraction, such as 3.5, or one outside the int range fails TryGetInt32 and
    /// gives the fallback.
    /// </summary>
    public static int IntOr(JsonElement? value, int fallback) =>
        value is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : fallback;

    public static bool BoolVal(JsonElement? value) => BoolValDef(value, false);

    public static bool BoolValDef(JsonElement? value, bool fallback) => value?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => fallback,
    };

    public static IEnumerable<JsonElement> Arr(JsonElement? node, string key) =>
        Get(node, key) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
