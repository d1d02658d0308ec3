/*
 * Builds and checks query paths for the performance comparison endpoint, fetches its pages through
 * a caller-supplied request function, and turns each JSON response into display-ready training and
 * race rows. Path produces the canonical query and Fetch checks it with ValidatePath, then loops:
 * each response goes through Parse, which rejects any shape, count or filter that differs from the
 * request, and the next-page path it carries is checked again before it is followed. Contract
 * mismatches in a response or path all raise the same 502 ServiceException from Invalid, while bad
 * caller arguments raise ArgumentException. Mode "averages" changes labels and primary values and
 * marks rows unranked; an absent mode means "shared".
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace veldevel;

/// <summary>
/// One display row; Rank is null when the response sends no rank, and Ranked is false for every row
/// built in averages mode.
/// </summary>
internal sealed record PerformanceComparisonRow(
    int? Rank,
    string Name,
    string PrimaryValue,
    string PrimaryLabel,
    IReadOnlyList<string> Details,
    bool Ranked = true);

/// <summary>
/// Next is the server's path for the following page, or null on the last page.
/// </summary>
internal sealed record PerformanceComparisonSnapshot(
    string TrainingDescription,
    string RaceDescription,
    IReadOnlyList<PerformanceComparisonRow> Training,
    IReadOnlyList<PerformanceComparisonRow> Races,
    string Coverage,
    string? Next);

internal static class PerformanceComparisonData
{
    /// <summary>
    /// Discipline codes accepted in requests; a null discipline means no discipline filter.
    /// </summary>
    private static readonly string[] Disciplines = ["SL", "GS", "SG", "DH"];
    private const string Endpoint = "/api/performance-comparison";

    /// <summary>
    /// Shared error for every response or path that breaks the expected contract.
    /// </summary>
    private static ServiceException Invalid() =>
        new(502, "The performance comparison returned an unexpected response. Please retry.");

    /// <summary>
    /// Athlete ids are sorted ordinally so the same set always gives the same query, e.g. ["b","a"]
    /// becomes "&amp;athletes=a%2Cb" once the comma is escaped. Null or empty athletes, and null
    /// discipline or mode, are left out of the query.
    /// </summary>
    public static string Path(int season, string? discipline, string[]? athletes = null, string? mode = null)
    {
        if (season is < 1900 or > 2200 || discipline != null && !Disciplines.Contains(discipline))
        {
            throw new ArgumentException("Invalid comparison season or discipline.");
        }

        if (mode != null && mode is not ("shared" or "averages"))
        {
            throw new ArgumentException("Invalid comparison mode.");
        }

        return Endpoint + $"?season={season.ToString(CultureInfo.InvariantCulture)}"
            + (discipline == null ? "" : "&discipline=" + discipline)
            + (athletes is { Length: > 0 }
                ? "&athletes=" + Uri.EscapeDataString(string.Join(",", athletes.Order(StringComparer.Ordinal)))
                : "")
            + (mode == null ? "" : "&mode=" + mode);
    }

    /// <summary>Exact server arguments. Any filter outside comparison ownership is a contract error.</summary>
    public static async Task<PerformanceComparisonSnapshot> Fetch(
        Func<string, CancellationToken, Task<JsonNode>> request,
        int season,
        string? discipline,
        Action<PerformanceComparisonSnapshot> progress,
        CancellationToken cancellation = default,
        string? continuation = null,
        int pageLimit = 200,
        string[]? athletes = null,
        string? mode = null)
    {
        // pageLimit counts responses fetched in this call, from 1 to 200.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageLimit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageLimit, 200);
        // A continuation from an earlier snapshot's Next is used as it stands, but it must still
        // carry the same filters or ValidatePath throws.
        var path = continuation ?? Path(season, discipline, athletes, mode);
        ValidatePath(path, season, discipline, athletes, mode);
        for (var page = 0; ; page++)
        {
            // Cancellation is checked on both sides of the request, so a response that arrives
            // after cancellation is neither parsed nor reported.
            cancellation.ThrowIfCancellationRequested();
            var node = await request(path, cancellation);
            cancellation.ThrowIfCancellationRequested();
            var snapshot = Parse(node, season, discipline, mode);
            // Parse only checks that the two sections agree with each other; with athletes
            // requested, each section must list exactly that id set.
            if (athletes is { Length: > 0 } && (!node["training"]!["rows"]!.Items().Select(r => r.Text("athleteId", ""))
                .ToHashSet(StringComparer.Ordinal).SetEquals(athletes)
                || !node["racing"]!["rows"]!.Items().Select(r => r.Text("athleteId", "")).ToHashSet(StringComparer.Ordinal).SetEquals(athletes)))
            {
                throw Invalid();
            }

            if (snapshot.Next != null)
            {
                // Checked before progress, so the caller never receives a snapshot whose Next
                // would be rejected.
                ValidatePath(snapshot.Next, season, discipline, athletes, mode);
            }

            progress(snapshot);
            // With pageLimit 1 the first snapshot is returned even when Next is set; passing that
            // Next back as continuation resumes the paging.
            if (snapshot.Next == null || page + 1 >= pageLimit)
            {
                return snapshot;
            }

            path = snapshot.Next;
        }
    }

    /// <summary>
    /// Accepts only a path under the endpoint whose decoded query repeats the requested filters.
    /// Absent keys take their defaults, and ageClass and category must be absent or hold their
    /// all-values, since Path never sets them.
    /// </summary>
    internal static void ValidatePath(string path, int season, string? discipline, string[]? athletes = null, string? mode = null)
    {
        if (path.Contains('\\') || path.Contains('#') || path.Any(char.IsControl)
            || !path.StartsWith(Endpoint + "?", StringComparison.Ordinal))
        {
            throw Invalid();
        }

        var actual = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each key may appear once; a part without '=' reads as an empty value, and '+' decodes to
        // a space as in form encoding.
        foreach (var part in path[(Endpoint.Length + 1)..].Split('&'))
        {
            var pair = part.Split('=', 2);
            var key = Uri.UnescapeDataString(pair[0].Replace('+', ' '));
            var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            if (!actual.TryAdd(key, value))
            {
                throw Invalid();
            }
        }

        // For season 2024 and no discipline, "season=2024&discipline=All" passes but
        // "discipline=GS" or a missing season fails. Athletes are compared in decoded form, so
        // "a%2Cb" matches ["b","a"] while "b%2Ca" does not.
        if (!actual.TryGetValue("season", out var returnedSeason)
            || returnedSeason != season.ToString(CultureInfo.InvariantCulture)
            || actual.GetValueOrDefault("discipline", "All") != (discipline ?? "All")
            || actual.GetValueOrDefault("ageClass", "All classes") != "All classes"
            || actual.GetValueOrDefault("category", "All categories") != "All categories"
            || actual.GetValueOrDefault("mode", "shared") != (mode ?? "shared")
            || actual.GetValueOrDefault("athletes", "") != string.Join(",", (athletes ?? []).Order(StringComparer.Ordinal)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Checks one response against the request and maps it to a snapshot, throwing at the first
    /// mismatch instead of returning partial data.
    /// </summary>
    internal static PerformanceComparisonSnapshot Parse(JsonNode root, int season, string? discipline, string? mode = null)
    {
        // The version must be 1 and the season the one requested. Integer's third argument is a
        // lower bound, not a default, so a missing version or season fails as well.
        if (root is not JsonObject || Integer(root, "version", 1) != 1
            || Integer(root, "season", 1900) != season
            || root["training"] is not JsonObject training
            || root["racing"] is not JsonObject racing
            || root["coverage"] is not JsonObject coverage
            || training["rows"] is not JsonArray trainingRows
            || racing["rows"] is not JsonArray raceRows)
        {
            throw Invalid();
        }

        // A response without mode counts as shared, the same default the request uses.
        if ((OptionalText(root, "mode") ?? "shared") != (mode ?? "shared"))
        {
            throw Invalid();
        }

        var averages = mode == "averages";

        var returnedDiscipline = OptionalText(root, "discipline");
        // With no discipline requested the response may omit it or send "" or "All"; otherwise it
        // must match exactly.
        if (discipline == null ? returnedDiscipline is not (null or "" or "All") : returnedDiscipline != discipline)
        {
            throw Invalid();
        }

        var athleteCount = Integer(root, "athleteCount");
        // Each section lists every athlete once: row counts must equal athleteCount, and after
        // both loops the two id sets must be equal.
        if (trainingRows.Count != athleteCount || raceRows.Count != athleteCount)
        {
            throw Invalid();
        }

        var trainingGroups = Integer(training, "groups");
        var raceGroups = Integer(racing, "groups");
        var comparableSessions = Integer(training, "comparableSessions");
        var sharedRaces = Integer(racing, "sharedRaces");
        var trainingIds = new HashSet<string>(StringComparer.Ordinal);
        var raceIds = new HashSet<string>(StringComparer.Ordinal);
        var trainingRowsView = new List<PerformanceComparisonRow>();
        var raceRowsView = new List<PerformanceComparisonRow>();

        foreach (var raw in trainingRows)
        {
            // athleteId must be non-empty text and unique within its section.
            if (raw is not JsonObject row || !trainingIds.Add(RequiredText(row, "athleteId")))
            {
                throw Invalid();
            }

            // Optional metrics are null when missing or JSON null, otherwise finite and
            // non-negative; the integer counts are required.
            var gap = Number(row, "meanGapPct");
            var variation = Number(row, "consistencyPct");
            var variationSeconds = Number(row, "consistencySeconds");
            var sessions = Integer(row, "comparableSessions");
            var consistencySessions = Integer(row, "consistencySessions");
            var validLaps = Integer(row, "validLaps");
            var excludedLaps = Integer(row, "excludedLaps");
            var rank = Rank(row);
            var details = new List<string>();
            // Group labels belong only to shared rankings; averages rows are built unranked.
            if (!averages)
            {
                AddGroup(details, row, trainingGroups);
            }

            details.Add($"{sessions} sessions · {validLaps} valid laps · {excludedLaps} excluded laps");
            if (averages)
            {
                details.Add("Average gap in seconds: " + (Number(row, "meanGapSeconds") is { } seconds ? Metric(seconds) + " s" : "—"));
            }
            // Both consistency values must be present; 0.42 s and 1.5 show as "0.42 s (1.50%)".
            details.Add(variation is null || variationSeconds is null
                ? "Lap consistency: — · at least two valid laps in a session are needed."
                : $"Within-session lap spread: {Metric(variationSeconds.Value)} s ({Metric(variation.Value)}%) · {consistencySessions} sessions");
            if (gap is null)
            {
                details.Add(averages ? "No valid training sessions are available." : "No comparable shared training is available; this athlete is not ranked.");
            }

            // The rank is kept as sent even in averages mode, where the last argument marks the
            // row unranked.
            trainingRowsView.Add(new PerformanceComparisonRow(
                rank,
                row.Text("name", "Athlete"),
                gap is null ? "—" : "+" + Metric(gap.Value) + "%",
                "Average gap to the best recorded lap",
                details,
                !averages));
        }

        foreach (var raw in raceRows)
        {
            if (raw is not JsonObject row || !raceIds.Add(RequiredText(row, "athleteId")))
            {
                throw Invalid();
            }

            // Peer loss must lie in 0–100 and an average place must be at least 1.
            var peerLoss = Number(row, "meanPeerLossPct", maximum: 100);
            var place = Number(row, "averagePlace", minimum: 1);
            var shared = Integer(row, "sharedRaces");
            var classified = Integer(row, "classifiedRaces");
            var unclassified = Integer(row, "unclassifiedRaces");
            var rank = Rank(row);
            var details = new List<string>();
            if (!averages)
            {
                AddGroup(details, row, raceGroups);
            }

            details.Add($"{shared} races · {classified} classified · {unclassified} unclassified starts");
            details.Add("Average official placing: " + (place is null ? "—" : "#" + Metric(place.Value)));
            // The no-result note follows whichever value is primary in this mode.
            if (averages ? place is null : peerLoss is null)
            {
                details.Add(averages ? "No classified race results." : "No classified result in the available shared races; this athlete is not ranked.");
            }

            // Averages show the place, e.g. 3.5 as "3.50"; shared mode shows peer loss as a
            // percentage, e.g. 12.3 as "12.30%".
            var primary = averages ? place : peerLoss;
            raceRowsView.Add(new PerformanceComparisonRow(
                rank,
                row.Text("name", "Athlete"),
                primary is null ? "—" : Metric(primary.Value) + (averages ? "" : "%"),
                averages ? "Average classified race placing" : "Average share of teammates finishing ahead · lower is better",
                details,
                !averages));
        }

        if (!trainingIds.SetEquals(raceIds))
        {
            throw Invalid();
        }

        // Status must be one of three known values, and warnings must be an array.
        var status = RequiredText(coverage, "status");
        if (status is not ("loading" or "partial" or "complete") || coverage["warnings"] is not JsonArray warnings)
        {
            throw Invalid();
        }

        // All three counts are required and non-negative, even for statuses whose text omits
        // pending.
        var pending = Integer(coverage, "pendingAthletes");
        var loaded = Integer(coverage, "loadedAthletes");
        var total = Integer(coverage, "totalAthletes");
        // Every warning must be a JSON string; ToArray makes that check happen here, before the
        // text is built.
        var warningTexts = warnings.Select(item => item is JsonValue value && value.TryGetValue(out string? text) ? text : throw Invalid()).ToArray();
        var coverageText = (status switch
        {
            "complete" => $"Available records loaded · {loaded}/{total} athlete histories.",
            "loading" => $"Loading race histories · {loaded}/{total} athlete histories loaded · {pending} pending. Results may change.",
            _ => $"Partial race coverage · {loaded}/{total} athlete histories. Results reflect only available records."
        })
            + (warningTexts.Length == 0 ? "" : " " + string.Join(" ", warningTexts));
        // Next is not checked here; Fetch validates it before it is followed.
        var next = OptionalText(root, "next");
        // Appended to a description only in shared mode, and only when that section reports more
        // than one group.
        var split = " Each comparison group has shared opponents; rankings from different groups must not be compared.";
        return new PerformanceComparisonSnapshot(
            averages
            ? "Individual season averages: seconds and percentage gap to the fastest recorded lap per session. Each session has equal weight; unmatched sessions use the athlete’s own fastest lap. No ranking across different schedules."
            : $"{comparableSessions} comparable sessions. Each shared session/course has equal weight. Finished laps only; lap consistency is the average within-session standard deviation (lower means steadier)."
                + (trainingGroups > 1 ? split : ""),
            averages
            ? "Each classified finish has equal weight. Opponents, field sizes and categories may differ; these averages are descriptive, not a head-to-head ranking. Missing results are not zero."
            : $"{sharedRaces} shared official races. Scores use teammates in the same race; ties count half. Unclassified starts are excluded from the score. Average placing is context, not the ranking score."
                + (raceGroups > 1 ? split : ""),
            trainingRowsView,
            raceRowsView,
            coverageText,
            next);
    }

    /// <summary>
    /// Two decimals in the current culture, so 1.5 appears as "1.50" or "1,50" depending on the
    /// culture.
    /// </summary>
    private static string Metric(double value) => value.ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>
    /// Adds a group label only when the section has several groups and the row names its group.
    /// </summary>
    private static void AddGroup(List<string> details, JsonNode row, int groups)
    {
        var group = OptionalText(row, "groupId");
        if (groups > 1 && group != null)
        {
            details.Add("Comparison group " + group + " · rank within this group only");
        }
    }

    /// <summary>
    /// A missing or JSON-null rank gives null; a present rank must be an integer of at least 1.
    /// </summary>
    private static int? Rank(JsonNode row) => row["rank"] == null ? null : Integer(row, "rank", 1);

    /// <summary>
    /// Required integer: a missing key, a value that does not read as int, or one below minimum all
    /// throw.
    /// </summary>
    private static int Integer(JsonNode node, string key, int minimum = 0) =>
        node[key] is not JsonValue value || !value.TryGetValue(out int number) || number < minimum
            ? throw Invalid()
            : number;

    /// <summary>
    /// Optional number: null when missing, otherwise it must be finite and lie within minimum and
    /// maximum inclusive.
    /// </summary>
    private static double? Number(
        JsonNode node,
        string key,
        double maximum = double.MaxValue,
        double minimum = 0)
    {
        if (node[key] == null)
        {
            return null;
        }

        return node[key] is not JsonValue value || !value.TryGetValue(out double number) || !double.IsFinite(number) || number < minimum || number > maximum
            ? throw Invalid()
            : number;
    }

    /// <summary>
    /// Like OptionalText but rejects a missing, null or empty value.
    /// </summary>
    private static string RequiredText(JsonNode node, string key) =>
        OptionalText(node, key) is { Length: > 0 } text ? text : throw Invalid();

    /// <summary>
    /// Returns null for a missing key or JSON null and throws for any value that is not a string.
    /// </summary>
    private static string? OptionalText(JsonNode node, string key)
    {
        if (node[key] == null)
        {
            return null;
        }

        return node[key] is not JsonValue value || !value.TryGetValue(out string? text)
            ? throw Invalid()
            : text;
    }
}
