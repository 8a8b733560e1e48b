/*
 * Checks SruClient end to end against a live SRU server at BaseUrl. Each test builds a fresh
 * client, runs sruQuery or the paged sruQuery_Ex, and then reads the state that call leaves on the
 * client. The asserts pin the request URL kept in LastQuery, the total hit count, the raw
 * response, and the title and MainEntry lists parsed from MARC XML, Dublin Core and MODS records.
 * Results depend on the server's fixed data for the river, harbor, garden, whitman and twain
 * queries.
 */
using System.Linq;
using System.Net;
using Sru;
using Xunit;

// Runs against the stand-in SRU server: bash stubs/sru-server/start.sh
public class SruClientTests
{
    const string BaseUrl = "http://127.0.0.1:8210/Default";
    /// <summary>
    /// The tests expect every connection to this port to fail, and use it both as a server address
    /// and as a proxy address.
    /// </summary>
    const string Unreachable = "http://127.0.0.1:1";

    /// <summary>
    /// A new client per case keeps the hit counts and lists of one search out of the next.
    /// </summary>
    static SruClient Client(string baseUrl = BaseUrl) => new SruClient { baseURL = baseUrl };

    /// <summary>
    /// title, MainEntry and RecordSet are non-generic ArrayLists; Cast&lt;string&gt; throws on any
    /// item that is not a string, so a passing compare also shows every item is text.
    /// </summary>
    static string[] Strings(System.Collections.ArrayList list) => list.Cast<string>().ToArray();

    [Fact]
    public void MarcXmlSearchFillsRecordsTitlesAndMainEntries()
    {
        string[] titles = { "River town", "River of stars", "The river road", "Down by the river", "River notes" };
        // There are four main entries for five titles, so MainEntry can be shorter than title and
        // the two lists need not line up by index.
        string[] mainEntries = { "Twain, Mark,", "Nye, Naomi,", "Mississippi River Commission.", "Oliver, Mary," };

        var client = Client();
        Assert.True(client.sruQuery("dc.title=river", 1, 10), client.ErrorMessage);
        Assert.Equal("5", client.RetrievedRecords);
        Assert.Equal(5, client.RecordSet.Count);
        Assert.Equal(titles, Strings(client.title));
        Assert.Equal(mainEntries, Strings(client.MainEntry));
        Assert.Contains("River of stars", client.rawXML);
        Assert.Equal(HttpStatusCode.OK, client.ReturnedStatusCode);
        // With no schema argument the request asks for MARC21XML. The query appears exactly as
        // passed, so escaping it is left to the caller.
        Assert.Equal(BaseUrl + "?operation=searchRetrieve&version=1.1&query=dc.title=river&recordSchema=MARC21XML&startRecord=1&maximumRecords=10", client.LastQuery);

        // startRecord 2 with maximumRecords 2 returns records two and three, yet RetrievedRecords
        // still reports the total of five.
        Assert.True(client.sruQuery("dc.title=river", 2, 2, "marcxml"), client.ErrorMessage);
        Assert.Equal("5", client.RetrievedRecords);
        Assert.Equal(titles.Skip(1).Take(2), Strings(client.title));
        Assert.Equal(mainEntries.Skip(1).Take(2), Strings(client.MainEntry));
    }

    [Theory]
    [InlineData("dc")]
    [InlineData("mods")]
    public void DublinCoreAndModsSearchesGiveTitles(string schema)
    {
        var client = Client();
        Assert.True(client.sruQuery("dc.title=harbor", 1, 10, schema), client.ErrorMessage);
        Assert.Equal(2, client.RecordSet.Count);
        Assert.Equal(new[] { "Harbor songs", "Harbor lights" }, Strings(client.title));
    }

    [Fact]
    public void PagedSearchFetchesUpToTotalOrAllRecords()
    {
        var client = Client();
        // With a page size of 2 and a cap of 10, pages are fetched until all five hits are in
        // RecordSet, because the total is below the cap.
        Assert.True(client.sruQuery_Ex("dc.title=river", 1, 2, "marcxml", 10), client.ErrorMessage);
        Assert.Equal(5, client.RecordSet.Count);
        Assert.Contains("Oliver, Mary,", (string)client.RecordSet[4]);

        client = Client();
        // A cap of 3 stops short of the five hits and keeps only the first three records.
        Assert.True(client.sruQuery_Ex("dc.title=river", 1, 2, "marcxml", 3), client.ErrorMessage);
        Assert.Equal(3, client.RecordSet.Count);
        Assert.Contains("The river road", (string)client.RecordSet[2]);
    }

    [Fact]
    public void SearchGoesThroughTheProxyAndIgnoresAnAddressThatDoesNotParse()
    {
        var client = Client();
        client.Set_Proxy = Unreachable;
        Assert.False(client.sruQuery("dc.title=river", 1, 10));

        // A proxy string that does not parse as an address is ignored, and the search then reaches
        // the server directly.
        client.Set_Proxy = "no proxy here";
        Assert.True(client.sruQuery("dc.title=river", 1, 10), client.ErrorMessage);
        Assert.Equal(5, client.RecordSet.Count);
    }

    [Fact]
    public void UnreachableServerFailsWithAnErrorMessage()
    {
        var client = Client(Unreachable);
        Assert.False(client.sruQuery("dc.title=river", 1, 10));
        Assert.NotEmpty(client.ErrorMessage);

        client = Client(Unreachable);
        Assert.False(client.sruQuery_Ex("dc.title=river", 1, 10, "marcxml", 10));
        // The paged call names the base URL it failed to reach in its error.
        Assert.Contains("Unable to connect to " + Unreachable, client.ErrorMessage);
    }

    /// <summary>
    /// A record with no title yields "Undefined" in title. MODS gives the main entry without the
    /// trailing comma that MARC and DC carry.
    /// </summary>
    [Theory]
    [InlineData("dc.title=harbor", "MARC21XML", new[] { "Harbor songs", "Harbor lights" }, new[] { "Sandburg, Carl,", "Frost, Robert," })]
    [InlineData("dc.title=garden", "marcxml", new[] { "Garden letters" }, new[] { "Dickinson, Emily," })]
    [InlineData("dc.creator=whitman", "marcxml", new[] { "Undefined" }, new[] { "Whitman, Walt," })]
    [InlineData("dc.creator=whitman", "dc", new[] { "Undefined" }, new[] { "Whitman, Walt," })]
    [InlineData("dc.creator=whitman", "mods", new[] { "Undefined" }, new[] { "Whitman, Walt" })]
    public void RecordFormsAndRecordsWithoutTitle(string query, string schema, string[] titles, string[] mainEntries)
    {
        var client = Client();
        Assert.True(client.sruQuery(query, 1, 10, schema), client.ErrorMessage);
        Assert.Equal(titles, Strings(client.title));
        Assert.Equal(mainEntries, Strings(client.MainEntry));
    }

    [Fact]
    public void LastQueryCarriesVersionAndAddedParams()
    {
        var client = Client();
        client.Version = "1.2";
        // This text is appended as is after maximumRecords, so it must bring its own leading
        // ampersand.
        client.addedHTMLParams = "&recordPacking=xml";
        Assert.True(client.sruQuery("dc.title=garden", 1, 1, "marcxml"), client.ErrorMessage);
        Assert.Equal(BaseUrl + "?operation=searchRetrieve&version=1.2&query=dc.title=garden&recordSchema=marcxml&startRecord=1&maximumRecords=1&recordPacking=xml", client.LastQuery);
        // The response echoes the requested version.
        Assert.Contains(">1.2</", client.rawXML);
    }

    [Fact]
    public void MainEntryHoldsOnlyTheLastSearch()
    {
        var client = Client();
        Assert.True(client.sruQuery("dc.creator=whitman", 1, 10), client.ErrorMessage);
        // Only one name remains after both calls, so each search clears MainEntry before filling
        // it.
        Assert.True(client.sruQuery("dc.creator=twain", 1, 10), client.ErrorMessage);
        Assert.Equal(new[] { "Twain, Mark," }, Strings(client.MainEntry));
    }
}
