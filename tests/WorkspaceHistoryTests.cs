/*
 * Checks that WorkspaceHistory.Fetch follows a workspace's history pages and merges them into one
 * workspace, or fails as a whole with status 409. Three pages chain through next links and share a
 * user, a scope and an owner set. Each failing case changes one of these on the second page only.
 */
using System.Text.Json.Nodes;
using static veldevel.Tests.Pages;

namespace veldevel.Tests;

public class WorkspaceHistoryTests
{
    private const string First = "/api/workspace?history=1";
    private const string Second = "/api/workspace?history=1&historyCursor=2";
    private const string Third = "/api/workspace?history=1&historyCursor=3";

    /// <summary>'@' and '#' stand for two different valid scopes.</summary>
    private static string Scoped(string json) => json.Replace("@", new string('a', 64)).Replace("#", new string('b', 64));

    /// <summary>
    /// The first page alone carries athletes; its recordings list both owners, a1 and a2.
    /// </summary>
    private static readonly string Page1 = Scoped("{'userId':'u1','athletes':[{'id':'a1','name':'Ada'}],'recordings':{'a1':[{'id':'r1'}],'a2':[]},"
        + "'history':{'complete':false,'scope':'@','next':'" + Second + "'}}");
    /// <summary>
    /// Page2 is scoped only when served, so a case that swaps '@' for '#' still turns into a second
    /// valid scope.
    /// </summary>
    private static readonly string Page2 = "{'userId':'u1','recordings':{'a1':[{'id':'r2'}],'a2':[{'id':'r3'}]},"
        + "'history':{'complete':false,'scope':'@','next':'" + Third + "'}}";
    private static readonly string Page3 = Scoped("{'userId':'u1','recordings':{'a1':[],'a2':[{'id':'r4'}]},'history':{'complete':true,'scope':'@','next':null}}");

    private static string Ids(JsonNode? rows) => string.Join(" ", rows.Items().Select(row => Data.Text(row, "id")));

    [Fact]
    public async Task MergesAThreePageChain()
    {
        // Recordings per owner are appended in page order, so a1 gets r1 and r2, and a2 gets r3
        // and r4.
        var workspace = await WorkspaceHistory.Fetch(Serve((First, Page1), (Second, Scoped(Page2)), (Third, Page3)));

        Assert.Equal("r1 r2", Ids(workspace["recordings"]!["a1"]));
        Assert.Equal("r3 r4", Ids(workspace["recordings"]!["a2"]));
        Assert.Equal("Ada", Data.Text(workspace["athletes"]![0], "name"));
        // The merged history takes its completeness from the last page.
        Assert.True(Data.Flag(workspace["history"], "complete"));
    }

    /// <summary>
    /// A cursor that points back to the second page, another scope, owner set or user, a complete
    /// flag beside a next link, or a link off the workspace path must each break the chain.
    /// </summary>
    [Theory]
    [InlineData("historyCursor=3", "historyCursor=2")] // a repeated cursor
    [InlineData("'scope':'@'", "'scope':'#'")]
    [InlineData("'a2':", "'a3':")] // another owner set
    [InlineData("'u1'", "'u2'")]
    [InlineData("'complete':false", "'complete':true")] // complete, yet with next
    [InlineData("/api/workspace?history=1&historyCursor=3", "/api/other?historyCursor=3")]
    public async Task AChangedOrBrokenChainFailsWhole(string find, string replace)
    {
        var request = Serve((First, Page1), (Second, Scoped(Page2.Replace(find, replace))), (Third, Page3));

        var error = await Assert.ThrowsAsync<ServiceException>(() => WorkspaceHistory.Fetch(request));
        Assert.Equal(409, error.Status);
    }

    [Fact]
    public async Task AFirstPageWithoutHistoryComesBackAsItIs()
    {
        // Without a history object there is no next link, so Serve holds only the first path.
        const string page = "{'userId':'u1','recordings':{'a1':[{'id':'r1'}]}}";

        var workspace = await WorkspaceHistory.Fetch(Serve((First, page)));

        Assert.Equal(Parse(page).ToJsonString(), workspace.ToJsonString());
    }
}
