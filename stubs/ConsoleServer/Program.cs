// A stand-in for the Console service, not the real service: it serves the data in workspace.json as
// ../shared/console-api.md describes, so that veldevel can be started and used without the service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "workspace.json")))!;
var recordings = data["recordings"]!.AsObject();
var events = data["events"]!.AsArray();
// The scope names this history, so the program can tell when it changes between two pages.
var scope = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(recordings.ToJsonString())));
const int PerPage = 2;
var pages = Math.Max(1, (recordings.Max(pair => pair.Value!.AsArray().Count) + PerPage - 1) / PerPage);

var app = WebApplication.Create(args);

// Each page holds the next recordings of every athlete; the first one also carries the workspace.
app.MapGet("/api/workspace", (int? historyCursor) =>
{
    var page = historyCursor ?? 0;
    var complete = page + 1 >= pages;
    var answer = new JsonObject
    {
        ["userId"] = data["userId"]!.DeepClone(),
        ["recordings"] = new JsonObject(recordings.Select(pair => KeyValuePair.Create(pair.Key,
            (JsonNode?)new JsonArray([.. pair.Value!.AsArray().Skip(page * PerPage).Take(PerPage).Select(row => row!.DeepClone())])))),
        ["history"] = new JsonObject
        {
            ["complete"] = complete,
            ["scope"] = scope,
            ["next"] = complete ? null : $"/api/workspace?history=1&historyCursor={page + 1}",
        },
    };
    if (page == 0)
    {
        answer["athletes"] = data["athletes"]!.DeepClone();
        lock (events) answer["events"] = events.DeepClone();
    }
    return answer;
});

// One training and one race row for each athlete asked for, from the athlete's figures.
app.MapGet("/api/performance-comparison", (int season, string? discipline, string? athletes, string? mode) =>
{
    var asked = athletes?.Split(',');
    var chosen = data["athletes"]!.AsArray().Where(athlete => asked is null || asked.Contains((string?)athlete!["id"])).ToArray();
    JsonObject Table(string part, string score, string count)
    {
        var rows = chosen.Select(athlete =>
        {
            var row = data["comparison"]![(string)athlete!["id"]!]![part]!.DeepClone().AsObject();
            row["athleteId"] = athlete["id"]!.DeepClone();
            row["name"] = athlete["name"]!.DeepClone();
            row["groupId"] = "1";
            row["rank"] = null;
            return row;
        }).ToArray();
        // Shared ranking: lowest score first; a row without the score stays unranked, as do all in averages mode.
        var rank = 0;
        foreach (var row in rows.Where(row => mode != "averages" && row[score] is not null).OrderBy(row => (double)row[score]!))
        {
            row["rank"] = ++rank;
        }
        return new JsonObject
        {
            ["groups"] = 1,
            [count] = rows.Select(row => (int)row[count]!).DefaultIfEmpty().Max(),
            ["rows"] = new JsonArray(rows),
        };
    }
    return new JsonObject
    {
        ["version"] = 1,
        ["season"] = season,
        ["discipline"] = discipline,
        ["mode"] = mode ?? "shared",
        ["athleteCount"] = chosen.Length,
        ["training"] = Table("training", "meanGapPct", "comparableSessions"),
        ["racing"] = Table("racing", "meanPeerLossPct", "sharedRaces"),
        ["coverage"] = new JsonObject
        {
            ["status"] = "complete",
            ["warnings"] = new JsonArray(),
            ["pendingAthletes"] = 0,
            ["loadedAthletes"] = chosen.Length,
            ["totalAthletes"] = chosen.Length,
        },
        ["next"] = null,
    };
});

// The published lists for a code, newest first as they are kept; none for a code it does not know.
app.MapGet("/api/fis-points", (string code) =>
    new JsonObject { ["lists"] = data["fisLists"]![code]?.DeepClone() ?? new JsonArray() });

// A new event gets an id; one with an id replaces the stored event of that id.
app.MapPost("/api/events", (JsonObject item) =>
{
    var id = (string?)item["id"] ?? Guid.NewGuid().ToString("N");
    item["id"] = id;
    lock (events)
    {
        var index = events.Select(stored => (string?)stored!["id"]).ToList().IndexOf(id);
        if (index >= 0) events[index] = item;
        else events.Add(item);
        return item.DeepClone();
    }
});

app.Run();
