/*
 * Checks FISPointsData: reading the service's lists answer, building a one-discipline trend with
 * its segments and date bounds, filtering by season and to the latest twelve lists, reading a
 * season's end year from a label, keeping only official links, and choosing between the FIS and
 * FISI code by the athlete's age in the season.
 */
using System.Text.Json.Nodes;
using static veldevel.Tests.Pages;

namespace veldevel.Tests;

public class FISPointsTests
{
    [Fact]
    public void BuildsTheTrendFromTheAnswersLists()
    {
        // The answer is newest first; the trend comes out oldest first.
        var lists = FISPointsData.Lists(Parse("{'lists':["
            + "{'label':'2024/25 list 3','validFrom':'2024-12-01','validTo':'2024-12-31','url':'https://www.fis-ski.com/3','points':{'GS':30.5}},"
            + "{'label':'2024/25 list 2','validFrom':'2024-11-01','points':{'SL':12}},"
            + "{'label':'2024/25 list 1','validFrom':'2024-10-01','points':{'GS':35}}]}"));

        var trend = FISPointsData.Build(lists, "GS");

        // Every list has a validFrom here, so the trend is placed by date.
        Assert.True(trend.UsesDates);
        Assert.Equal(["2024/25 list 1", "2024/25 list 2", "2024/25 list 3"], trend.Points.Select(point => point.Label));
        // List 2 has no GS value, so its point is null.
        Assert.Equal([35, null, 30.5], trend.Points.Select(point => point.Value));
        // The missing value breaks the line: the values before and after it are in other segments.
        Assert.Equal([0, 1, 2], trend.Points.Select(point => point.Segment));
        // List 3's validTo is read into To.
        Assert.Equal(new DateOnly(2024, 12, 31), trend.Points[2].To);
    }

    /// <summary>
    /// An answer without a lists array, or with an entry that is not an object, is refused with
    /// status 502.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("{'lists':[1]}")]
    public void ListsRefusesAnotherAnswer(string answer) =>
        Assert.Equal(502, Assert.Throws<ServiceException>(() => FISPointsData.Lists(Parse(answer))).Status);

    [Fact]
    public void ARepeatedValidFromStartsASegmentAndAnEarlierValidToIsDropped()
    {
        // The input is newest first, so the trend's first point is a, whose validTo lies before
        // its shared validFrom and is dropped.
        var trend = FISPointsData.Build([
            Parse("{'label':'b','validFrom':'2024-11-01','points':{'GS':20}}"),
            Parse("{'label':'a','validFrom':'2024-11-01','validTo':'2024-10-15','points':{'GS':25}}")], "GS");

        Assert.Equal([0, 1], trend.Points.Select(point => point.Segment));
        Assert.Null(trend.Points[0].To);
    }

    [Fact]
    public void FiltersBySeasonAndKeepsTheLatestTwelve()
    {
        // Newest first, as the service sends them: fourteen lists of 2024/25, then one of 2023/24.
        JsonNode[] lists = [.. Enumerable.Range(1, 14).Reverse().Select(n => Parse($"{{'label':'2024/25 list {n}','points':{{'GS':{n}}}}}")),
            Parse("{'label':'2023/24 list 9','points':{'GS':50}}")];

        // seasonEnd 2025 keeps the fourteen 2024/25 lists, and recent keeps the last twelve of
        // them: values 3 to 14, oldest first.
        var recent = FISPointsData.Build(lists, "GS", seasonEnd: 2025, recent: true);

        Assert.Equal(Enumerable.Range(3, 12).Select(n => (double?)n), recent.Points.Select(point => point.Value));
        // seasonEnd 2024 keeps only the 2023/24 list.
        Assert.Equal([50], FISPointsData.Build(lists, "GS", seasonEnd: 2024).Points.Select(point => point.Value));
        // A discipline the data does not know is refused.
        Assert.Throws<ArgumentException>(() => FISPointsData.Build(lists, "XC"));
    }

    /// <summary>
    /// The second year of a label gives the end, a two-digit 00 after 99 wraps to 2000,
    /// non-consecutive years give null, and a lone year is taken as it stands.
    /// </summary>
    [Theory]
    [InlineData("2023/24", 2024)]
    [InlineData("2023/2024", 2024)]
    [InlineData("1999/00", 2000)]
    [InlineData("2023/25", null)]
    [InlineData("Base list 2024", 2024)]
    public void SeasonEndReadsTheLabel(string label, int? end) => Assert.Equal(end, FISPointsData.SeasonEnd(label));

    /// <summary>
    /// Kept only over https, on the FIS host with or without www, on the default port and without
    /// user info.
    /// </summary>
    [Theory]
    [InlineData("https://www.fis-ski.com/DB/general/list.html", true)]
    [InlineData("https://fis-ski.com/list", true)]
    [InlineData("http://www.fis-ski.com/list", false)]
    [InlineData("https://fis-ski.com.example.org/list", false)]
    [InlineData("https://www.fis-ski.com:8443/list", false)]
    [InlineData("https://user@www.fis-ski.com/list", false)]
    public void OfficialUrlKeepsOnlyFisLinks(string url, bool kept) =>
        Assert.Equal(kept ? url : null, FISPointsData.OfficialUrl(url));

    /// <summary>
    /// The age reached in the season's end year decides: someone born in 2008 turns 16 in 2024 and
    /// gets FISI for season 2023, then FIS at 17 for season 2024. A birth_date beats birth_year, a
    /// birth year after the season is ignored, and without fis_id the FISI code is used.
    /// </summary>
    [Theory]
    [InlineData("{'birth_date':'2008-05-01','fis_id':'F1','fisi_code':'N1'}", 2023, "FISI N1")] // 16 at the season's end
    [InlineData("{'birth_date':'2008-05-01','fis_id':'F1','fisi_code':'N1'}", 2024, "FIS F1")]
    [InlineData("{'birth_date':'2000-05-01','birth_year':2009,'fis_id':'F1','fisi_code':'N1'}", 2024, "FIS F1")]
    [InlineData("{'birth_year':2009,'fis_id':'F1','fisi_code':'N1'}", 2024, "FISI N1")]
    [InlineData("{'birth_year':2030,'fis_id':'F1','fisi_code':'N1'}", 2024, "FIS F1")] // after the season: not used
    [InlineData("{'birth_year':1990,'fisi_code':'N1'}", 2024, "FISI N1")] // no FIS id
    public void FederationPicksTheSystemAndCode(string athlete, int season, string expected)
    {
        var (system, code) = FISPointsData.Federation(Parse(athlete), season);
        Assert.Equal(expected, $"{system} {code}");
    }
}
