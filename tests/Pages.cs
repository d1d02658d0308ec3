using System.Text.Json.Nodes;

namespace veldevel.Tests;

/// <summary>A request function that serves JSON pages by path, as the service would; single quotes stand for double ones.</summary>
internal static class Pages
{
    public static Func<string, CancellationToken, Task<JsonNode>> Serve(params (string Path, string Json)[] pages) =>
        (path, _) => Task.FromResult(Parse(pages.Single(page => page.Path == path).Json));

    public static JsonNode Parse(string json) => JsonNode.Parse(json.Replace('\'', '"'))!;
}
