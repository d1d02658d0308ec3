using System.Text.Json;
using System.Text.Json.Nodes;

namespace veldevel;

/// <summary>Tolerant readers for the service's JSON, so a missing or odd field gives a fallback instead of an exception.</summary>
internal static class Data
{
    /// <summary>
    /// The value at key as text: a string as it is, a number or boolean in its JSON form, so that
    /// numeric fields such as birth_year can still be parsed by the caller.
    /// </summary>
    public static string Text(this JsonNode? node, string key, string fallback = "") =>
        node is JsonObject item && item[key] is JsonValue value
            ? value.GetValueKind() switch
            {
                JsonValueKind.String => value.GetValue<string>(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.ToJsonString(),
                _ => fallback,
            }
            : fallback;

    /// <summary>True only for a JSON true; a string "true" or a 1 does not count.</summary>
    public static bool Flag(this JsonNode? node, string key) =>
        node is JsonObject item && item[key] is JsonValue value && value.GetValueKind() == JsonValueKind.True;

    /// <summary>The non-null items of an array, and none for anything else.</summary>
    public static IEnumerable<JsonNode> Items(this JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonNode>() : [];
}
