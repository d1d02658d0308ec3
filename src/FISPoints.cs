/*
 * Turns FIS points-list responses into a per-discipline trend for plotting, checks links, and
 * picks an athlete's federation code. Lists checks the response shape and returns detached copies.
 * Build filters those lists by the season parsed from each label, can limit them to the newest
 * twelve, reverses them into oldest-first order, and splits the points into line segments at gaps
 * and non-advancing dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace veldevel;

/// <summary>
/// Points that share a Segment are drawn as one connected line, and a null Value marks a gap.
/// </summary>
internal sealed record FISPoint(int Index, string Label, string Url,
    double? Value, DateOnly? From, DateOnly? To, int Segment);
internal sealed record FISTrend(IReadOnlyList<FISPoint> Points, bool UsesDates)
{
    public IEnumerable<FISPoint> Plotted => Points.Where(p => p.Value.HasValue);
}

internal static class FISPointsData
{
    public static readonly string[] Disciplines = ["SL", "GS", "SG", "DH", "AC"];

    public static DateOnly? Date(string? text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day) ? day : null;

    /// <summary>Extracts the list year from FIS labels such as "2023/24" or "Base list 2024".</summary>
    public static int? SeasonEnd(string label)
    {
        // The end year must follow the start year: "2023/24" gives 2024, "2099/00" gives 2100, and
        // "2023/25" falls through to the base-list pattern.
        var season = Regex.Match(label, @"\b([0-9]{4})/([0-9]{4}|[0-9]{2})\b");
        if (season.Success && int.TryParse(season.Groups[1].Value, out var start) &&
            int.TryParse(season.Groups[2].Value, out var endValue))
        {
            var expected = season.Groups[2].Length == 2 ? (start + 1) % 100 : start + 1;
            if (expected == endValue) return start + 1;
        }
        var baseList = Regex.Match(label, @"\bbase\s+list\s+([0-9]{4})\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return baseList.Success
            ? int.Parse(baseList.Groups[1].Value, CultureInfo.InvariantCulture)
            : null;
    }

    public static JsonNode[] Lists(JsonNode? response)
    {
        if (response is not JsonObject || response["lists"] is not JsonArray lists ||
            lists.Any(list => list is not JsonObject))
        {
            throw new ServiceException(502, "FIS points returned an unexpected response. Please retry.");
        }
        // Cloning detaches each list from the response so callers can keep or re-parent the nodes.
        return lists.OfType<JsonNode>().Select(list => list.DeepClone()).ToArray();
    }

    /// <summary>
    /// Publication points are grouped into plot segments: a missing value, a missing date when dates are used,
    /// or a date that does not advance past the previous value starts a new segment.
    /// </summary>
    public static FISTrend Build(IEnumerable<JsonNode> lists, string discipline,
        int? seasonEnd = null, bool recent = false)
    {
        if (!Disciplines.Contains(discipline)) throw new ArgumentException("Unknown FIS discipline.");
        // Input is taken as newest first, so Take(12) keeps the latest twelve before Reverse puts
        // them oldest first.
        var newestFirst = lists.Where(list => !seasonEnd.HasValue ||
            SeasonEnd(Data.Text(list, "label")) == seasonEnd);
        if (recent) newestFirst = newestFirst.Take(12);
        var selected = newestFirst.Reverse().ToArray();
        var usesDates = selected.Any(list => Date(Data.Text(list, "validFrom")) is not null);
        var points = new List<FISPoint>();
        var segment = 0;
        DateOnly? previousValueDate = null;
        foreach (var list in selected)
        {
            // Only a finite, non-negative number under the discipline key counts, and anything
            // else becomes a gap.
            var raw = list["points"] is JsonObject pointsObject && pointsObject[discipline] is JsonValue number &&
                number.TryGetValue(out double parsed) && double.IsFinite(parsed) && parsed >= 0
                ? parsed : (double?)null;
            var from = Date(Data.Text(list, "validFrom"));
            var to = Date(Data.Text(list, "validTo"));
            // An end date is dropped when there is no start date or when it comes before the
            // start.
            if (from is null || to < from) to = null;
            // With monthly dates Jan, Feb, Feb, the third point gets a new segment because its
            // date does not pass the previous one.
            if (!raw.HasValue || (usesDates && from is null) ||
                (usesDates && previousValueDate is not null && from <= previousValueDate))
            {
                segment++;
            }
            points.Add(new(points.Count, Data.Text(list, "label", "Published list"),
                Data.Text(list, "url"), raw, from, to, segment));
            if (!raw.HasValue || (usesDates && from is null))
            {
                // A gap breaks the line, so the next value starts a fresh plot segment.
                segment++;
                // Clearing the date means the first value after a gap is not compared with dates
                // from before the gap.
                previousValueDate = null;
            }
            else previousValueDate = from;
        }
        return new(points, usesDates);
    }

    public static string? OfficialUrl(string? value)
    {
        // Only absolute https links on fis-ski.com or its subdomains, with no user info and the
        // default port, are returned.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.IsDefaultPort &&
            (uri.Host == "fis-ski.com" || uri.Host.EndsWith(".fis-ski.com", StringComparison.OrdinalIgnoreCase))
                ? uri.AbsoluteUri : null;
    }

    /// <summary>Athletes aged 16 or younger with a FISI code use it; others use their FIS id when present.</summary>
    public static (string System, string Code) Federation(JsonNode athlete, int season)
    {
        // A full birth date wins, and a birth year is accepted only from 1900 to season + 1.
        var year = Date(Data.Text(athlete, "birth_date"))?.Year;
        if (year is null && int.TryParse(Data.Text(athlete, "birth_year"), out var parsed) &&
            parsed >= 1900 && parsed <= season + 1)
        {
            year = parsed;
        }
        var fisi = Data.Text(athlete, "fisi_code");
        var fis = Data.Text(athlete, "fis_id");
        if (year is not null)
        {
            // For season 2024, an athlete born in 2009 is 16, so a FISI code is used when present.
            var age = season + 1 - year;
            if (age <= 16 && fisi.Length > 0) return ("FISI", fisi);
        }
        // Without a FIS id, the FISI code is returned even when it is empty.
        return fis.Length > 0 ? ("FIS", fis) : ("FISI", fisi);
    }
}
