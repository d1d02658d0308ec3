/*
 * Checks how PerformanceComparisonData turns paged comparison answers into snapshots, and that it
 * rejects any answer that does not match its request. Each test derives a variant from one
 * complete single-athlete answer by text replacement. It serves that variant through Serve, which
 * fails on any path it was not given. The test then checks the formatted rows, the coverage text,
 * the snapshots handed to the callback and the thrown status.
 */
using System.Globalization;
using static veldevel.Tests.Pages;

namespace veldevel.Tests;

public class PerformanceComparisonTests
{
    /// <summary>
    /// One final page for athlete a1 in season 2024, discipline GS, shared mode, with complete
    /// coverage and no next page; the tests derive their pages from it by replacing text.
    /// </summary>
    private const string Answer = "{'version':1,'season':2024,'discipline':'GS','mode':'shared','athleteCount':1,"
        + "'training':{'groups':1,'comparableSessions':6,'rows':[{'athleteId':'a1','name':'Ada Berg','rank':1,'groupId':'1',"
        + "'meanGapPct':2.5,'meanGapSeconds':1.2,'consistencyPct':1.1,'consistencySeconds':0.5,'comparableSessions':6,"
        + "'consistencySessions':5,'validLaps':30,'excludedLaps':2}]},"
        + "'racing':{'groups':1,'sharedRaces':4,'rows':[{'athleteId':'a1','name':'Ada Berg','rank':1,'groupId':'1',"
        + "'meanPeerLossPct':25,'averagePlace':7.5,'sharedRaces':4,'classifiedRaces':3,'unclassifiedRaces':1}]},"
        + "'coverage':{'status':'complete','warnings':[],'pendingAthletes':0,'loadedAthletes':1,'totalAthletes':1},'next':null}";

    /// <summary>
    /// Numbers such as "+2.50%" and "7.50" are checked with a dot, so formatting must not follow
    /// the machine's culture.
    /// </summary>
    public PerformanceComparisonTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public async Task FollowsThePagesAndShowsEach()
    {
        var path = PerformanceComparisonData.Path(2024, "GS");
        // The first page reports loading and points to a cursor page, so Fetch must request that
        // page and stop at the Answer's null next.
        var loading = Answer.Replace("'complete'", "'loading'").Replace("'next':null", $"'next':'{path}&cursor=2'");
        var shown = new List<PerformanceComparisonSnapshot>();

        var last = await PerformanceComparisonData.Fetch(Serve((path, loading), (path + "&cursor=2", Answer)), 2024, "GS", shown.Add);

        Assert.Equal(2, shown.Count);
        Assert.StartsWith("Loading race histories", shown[0].Coverage);
        // The returned snapshot is the one handed to the callback for the final page.
        Assert.Same(last, shown[1]);
        Assert.Equal("Available records loaded · 1/1 athlete histories.", last.Coverage);
        var (training, race) = (last.Training.Single(), last.Races.Single());
        // A meanGapPct of 2.5 is expected as a signed percentage with two decimals.
        Assert.Equal((1, "Ada Berg", "+2.50%"), (training.Rank, training.Name, training.PrimaryValue));
        Assert.Contains("6 sessions · 30 valid laps · 2 excluded laps", training.Details);
        Assert.Equal((1, "25.00%"), (race.Rank, race.PrimaryValue));
        Assert.Contains("Average official placing: #7.50", race.Details);
    }

    [Fact]
    public async Task AveragesModeHasNoRanks()
    {
        var path = PerformanceComparisonData.Path(2024, "GS", mode: "averages");
        // string.Replace changes every match, so both the training row and the racing row lose
        // their rank.
        var averages = Answer.Replace("'shared'", "'averages'").Replace("'rank':1", "'rank':null");

        var snapshot = await PerformanceComparisonData.Fetch(Serve((path, averages)), 2024, "GS", _ => { }, mode: "averages");

        Assert.All(snapshot.Training.Concat(snapshot.Races), row => Assert.Null(row.Rank));
        Assert.StartsWith("Individual season averages", snapshot.TrainingDescription);
        Assert.StartsWith("Each classified finish has equal weight", snapshot.RaceDescription);
        Assert.Contains("Average gap in seconds: 1.20 s", snapshot.Training[0].Details);
        // In averages mode the race value is the average place (7.5 → "7.50"), not the "25.00%"
        // peer loss of shared mode.
        Assert.Equal("7.50", snapshot.Races[0].PrimaryValue);
    }

    /// <summary>
    /// Each case changes one field of an answer that is otherwise valid: the athlete, season,
    /// discipline or mode, a next link to another request, a rank of 0, a loss above 100 or a
    /// non-text warning.
    /// </summary>
    [Theory]
    [InlineData("'a1'", "'a2'")] // rows for another athlete than the one asked
    [InlineData("'season':2024", "'season':2025")]
    [InlineData("'discipline':'GS'", "'discipline':'SL'")]
    [InlineData("'mode':'shared'", "'mode':'averages'")]
    [InlineData("'next':null", "'next':'/api/performance-comparison?season=2025&discipline=GS&athletes=a1'")]
    [InlineData("'next':null", "'next':'/api/performance-comparison?season=2024&discipline=GS&athletes=a1%2Ca2'")]
    [InlineData("'rank':1", "'rank':0")]
    [InlineData("'meanPeerLossPct':25", "'meanPeerLossPct':101")]
    [InlineData("'warnings':[]", "'warnings':[1]")]
    public async Task AnAnswerOutsideTheRequestIsNeverShown(string find, string replace)
    {
        var path = PerformanceComparisonData.Path(2024, "GS", ["a1"]);
        var shown = 0;

        var error = await Assert.ThrowsAsync<ServiceException>(() => PerformanceComparisonData.Fetch(
            Serve((path, Answer.Replace(find, replace))), 2024, "GS", _ => shown++, athletes: ["a1"]));

        Assert.Equal(502, error.Status);
        // Nothing reaches the callback, so the answer is checked before any snapshot is shown.
        Assert.Equal(0, shown);
    }

    /// <summary>
    /// Athletes are sorted and joined by an encoded comma, and a null discipline leaves no
    /// discipline parameter.
    /// </summary>
    [Fact]
    public void PathIsTheSameForOneAthleteSetInAnyOrder() =>
        Assert.Equal("/api/performance-comparison?season=2024&athletes=a%2Cb",
            PerformanceComparisonData.Path(2024, null, ["b", "a"]));
}
