/*
 * Runs the plug-in's jobs end to end against a Clay API server that answers from its sample data
 * file, started once on a loopback port for the whole class. Each test builds hosts over its own
 * temporary project and storage folders. A host keeps everything in JSON files, so a fresh host
 * made later reads what an earlier one wrote. That is how the tests check that the token,
 * settings, archive and model persist. Connected() is the usual first step: it stores the sample
 * token through a connection before the tools run.
 */
using System.Text.Json;
using ClayApi;
using Microsoft.AspNetCore.Builder;
using TorbeRex.DalvoNex;
using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Sdk;
using Xunit;

namespace DalvoNex.Tests;

/// <summary>The Clay stand-in with its sample data, on a free loopback port.</summary>
public sealed class ClayServer : IAsyncLifetime
{
    /// <summary>
    /// The key of the token entry in the sample data; ClayData looks a Bearer token up under tokens
    /// and answers 401 for any other.
    /// </summary>
    public const string Token = "clay-sample-token";
    private WebApplication? _app;

    /// <summary>
    /// Valid only after InitializeAsync: with port 0 the system picks a free port, and the address
    /// is read back from the started app's bound URLs.
    /// </summary>
    public string Address => _app!.Urls.First();

    /// <summary>
    /// xUnit calls this once before the class's first test and DisposeAsync after its last, so all
    /// tests share one server and ClayData's hourly count for this token (1000 requests unless the
    /// data sets a budget).
    /// </summary>
    public async Task InitializeAsync()
    {
        // Command-line configuration: --urls sets where the server listens, and the logging switch
        // keeps request logs out of test output; with no --data, ClayData reads sample.json beside
        // the program.
        _app = ClayApiServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

/// <summary>Each job as the host runs it: the plug-in's classes over the stand-in host, against the Clay stand-in.</summary>
public sealed class JobTests(ClayServer server) : IClassFixture<ClayServer>, IDisposable
{
    /// <summary>
    /// A new folder for each test, since xUnit builds a new instance per test; Dispose removes it
    /// with everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dalvonex-jobs").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Project => Path.Combine(_root, "project");

    /// <summary>
    /// Each call makes a new host over the same folders; the project folder need not exist yet, as
    /// a missing model.json reads as an empty model.
    /// </summary>
    private LocalStudioHost Host() => new(Project, Path.Combine(_root, "storage"));

    private async Task<LocalStudioHost> Connected()
    {
        var host = Host();
        // The token and address go into the host's storage files, so any later host or connection
        // over the same storage finds them.
        await new ClayConnection(host).ConnectAsync(server.Address, ClayServer.Token);
        return host;
    }

    private static JsonElement Json(string answer) => JsonDocument.Parse(answer).RootElement;

    [Fact]
    public async Task Connect_keeps_a_token_Clay_accepts_and_nothing_of_one_it_refuses()
    {
        var refusedHost = Host();
        // An unknown token gets ClayData's 401; the test expects the exception to carry the status
        // and advice, and nothing to be stored.
        var refused = await Assert.ThrowsAsync<ClayApiException>(() => new ClayConnection(refusedHost).ConnectAsync(server.Address, "wrong"));
        Assert.Equal(401, refused.Status);
        Assert.Contains("The token was refused", refused.Advice);
        Assert.False(new ClayConnection(refusedHost).HasToken(server.Address));
        Assert.Null(new ClayConnection(refusedHost).Settings.UserName);

        // A trailing slash and spaces around the token are accepted; the address is expected back
        // without the slash, and Companies equals organizations_count, the number of companies in
        // the token's entry.
        var me = await new ClayConnection(Host()).ConnectAsync(server.Address + "/", " " + ClayServer.Token + " ");
        // A connection over a fresh host must see the token and user saved through the first one.
        var connection = new ClayConnection(Host());
        Assert.Equal(("usr_01", "Ana Soto", 2), (me.UserId, me.Name, me.Companies));
        Assert.True(connection.HasToken(server.Address));
        Assert.Equal((server.Address, "Ana Soto"), (connection.Settings.Address, connection.Settings.UserName));
    }

    [Fact]
    public async Task Clay_companies_lists_what_the_token_reaches()
    {
        // Without a stored token the tool throws before making any request.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => new ClayTools(Host()).ClayCompanies());
        Assert.Contains("DalvoNex has no token", none.Message);

        var companies = Json(await new ClayTools(await Connected()).ClayCompanies());

        // Each company is expected as its name, its formatted RUT and whether a suspended field is
        // present at all.
        Assert.Equal(["Comercial Andes 76.570.751-K False", "Servicios Pacífico 77.123.456-9 True"], companies.EnumerateArray()
            .Select(c => $"{c.GetProperty("Name")} {c.GetProperty("rut")} {c.TryGetProperty("suspended", out _)}"));
    }

    [Fact]
    public async Task Clay_load_archives_closed_months_and_writes_the_model_and_pages()
    {
        var host = await Connected();
        var tools = new ClayTools(host);

        // One company is chosen by its RUT with dots and check digit, the other by a lowercase
        // part of its name.
        var answer = Json(await tools.ClayLoad(["76.570.751-K", "pacíf"], from: "2025-01-01"));

        // Every closed month of every series: the three company-wide datasets of both, and the two bank datasets
        // of each of Comercial Andes' two accounts (Servicios Pacífico has none).
        var closed = ClayArchive.Months(new DateOnly(2025, 1, 1), ClayArchive.FirstLiveMonth(DateOnly.FromDateTime(DateTime.Today), 2)).ToList();
        // The expected layout is RUT digits, dataset, the account for bank series, then one file
        // per closed month; closed is worked out from today with 2 live months, so the count moves
        // with the day the test runs.
        string[] series = ["76570751/daily-book", "76570751/dte", "76570751/honorarios", "76570751/bank-balances/00123456",
            "76570751/bank-balances/00987654", "76570751/bank-movements/00123456", "76570751/bank-movements/00987654",
            "77123456/daily-book", "77123456/dte", "77123456/honorarios"];
        var archive = ClayArchive.Folder(Project);
        Assert.Equal(series.SelectMany(s => closed.Select(m => $"{s}/{m:yyyy-MM}.json")).Order(),
            Directory.GetFiles(archive, "*.json", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(archive, f)).Order());
        Assert.Contains("e-2", File.ReadAllText(ClayArchive.MonthFile(Project, "76570751", "daily-book", new DateOnly(2025, 3, 1))));
        // A month with no items is still written, as an empty array, so the expected file set
        // holds every month of every series.
        Assert.Equal("[]", File.ReadAllText(ClayArchive.MonthFile(Project, "77123456", "daily-book", new DateOnly(2025, 3, 1))));

        var model = StudioProject.Open(Project).Model;
        // Filtering the catalogue's parameter names to those written also fixes their expected
        // order.
        Assert.Equal(["ClayAddress", "ClayCompanies", "ClayFrom"], ClayCatalog.ParameterNames.Where(model.Expressions.ContainsKey));
        Assert.All(model.Tables.Values, t => Assert.Equal("Clay", t.Group));
        Assert.Equal(ClayCatalog.Resolve(null).Select(t => t.Name).Order(), model.Tables.Keys.Order());
        Assert.Equal((model.Relationships.Count, model.Measures.Count),
            (answer.GetProperty("relationships").GetInt32(), answer.GetProperty("measures").GetInt32()));
        Assert.Equal(ClayPages.All.Select(p => p.Name), answer.GetProperty("pages").EnumerateArray().Select(p => p.GetString()));
        Assert.All(ClayPages.All, p => Assert.True(File.Exists(Path.Combine(Project, "reports", p.Name + ".html"))));
        Assert.Equal(model.Tables.Count, answer.GetProperty("tables").GetArrayLength());
        // On a first load every series month is new, so written is 10 times the number of closed
        // months.
        Assert.Equal(series.Length * closed.Count, answer.GetProperty("refresh").GetProperty("written").GetInt32());
        // The companies, then each company's bank accounts, then a request a month of each series.
        Assert.Equal(1 + 2 + series.Length * closed.Count, answer.GetProperty("requests").GetInt32());
        var settings = new ClayConnection(host).Settings;
        Assert.Equal(["76570751", "77123456"], settings.Companies);
        Assert.Equal(("2025-01-01", 2), (settings.From, settings.LiveMonths));

        // A second load names the companies by bare digits and gives no start; the stored start is
        // expected back, nothing is fetched again, and the pages already written are kept, so none
        // is listed.
        var again = Json(await tools.ClayLoad(["76570751", "77123456"]));
        Assert.Equal((0, series.Length * closed.Count), (again.GetProperty("refresh").GetProperty("written").GetInt32(), again.GetProperty("refresh").GetProperty("kept").GetInt32()));
        Assert.Equal("2025-01-01", again.GetProperty("from").GetString());
        Assert.Empty(again.GetProperty("pages").EnumerateArray());
        // rebuild rewrites every closed month of one company's 7 series: 3 datasets plus 2 for
        // each of its 2 accounts.
        var rebuilt = Json(await tools.ClayLoad(["76570751"], rebuild: true));
        Assert.Equal(7 * closed.Count, rebuilt.GetProperty("refresh").GetProperty("written").GetInt32());

        // A name that fits no reachable company is refused with the list of those the token
        // reaches.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => tools.ClayLoad(["Inversiones Austral"]));
        Assert.Contains("among those this token reaches: Comercial Andes (76.570.751-K); Servicios Pacífico (77.123.456-9)", unknown.Message);
    }

    [Fact]
    public async Task Clay_status_asks_for_a_token_and_shows_the_project_after_a_load()
    {
        var empty = Host();
        // Asking for status with no token opens the plug-in's view, which the host records in
        // ShownViews.
        var before = Json(new ClayTools(empty).ClayStatus());
        Assert.Equal(["torberex.dalvonex/dalvonex"], empty.ShownViews);
        Assert.StartsWith("none", before.GetProperty("token").GetString());
        Assert.False(before.GetProperty("project").TryGetProperty("setup", out _));

        var host = await Connected();
        // Loads only the Ledger table and what it needs, from a later start; the status is then
        // read by a fresh host, from disk alone.
        await new ClayTools(host).ClayLoad(["Comercial Andes"], ["Ledger"], "2026-01-01");
        var status = Json(new ClayTools(Host()).ClayStatus());

        var setup = status.GetProperty("project").GetProperty("setup");
        Assert.Equal((server.Address, "76570751", "2026-01-01"),
            (setup.GetProperty("Address").GetString(), setup.GetProperty("Companies")[0].GetString(), setup.GetProperty("from").GetString()));
        var kept = status.GetProperty("project").GetProperty("archive")[0];
        // The first archive entry is expected to begin at the start month given to the load.
        Assert.Equal(("76570751", "daily-book", "2026-01"), (kept.GetProperty("company").GetString(), kept.GetProperty("dataset").GetString(), kept.GetProperty("first").GetString()));
        Assert.Contains(status.GetProperty("project").GetProperty("tables").EnumerateArray(), t => t.GetProperty("Name").GetString() == "Clay Ledger");
        Assert.Equal("Ana Soto", status.GetProperty("user").GetString());
    }

    [Fact]
    public async Task Archive_clears_the_live_window_and_fetches_only_the_months_it_lacks()
    {
        // Builds a client from the stored token; the test drives the archive directly with a fixed
        // today instead of the clock.
        using var client = new ClayConnection(await Connected()).Client(server.Address);
        var today = new DateOnly(2026, 12, 13);
        var ledger = ClayCatalog.Resolve(["Ledger"]).Where(t => t.Name == "Clay Ledger").ToList();

        // With a live window of one month, the eleven months before it, counted from the month of
        // the mid-month start, are fetched at one request each.
        var first = await ClayArchive.SyncAsync(client, Project, ["76570751"], ledger, new DateOnly(2026, 1, 15), today, 1);
        // Widening the live window to three months removes the two newest closed files and keeps
        // the nine older ones without asking the server again.
        var wider = await ClayArchive.SyncAsync(client, Project, ["76570751"], ledger, new DateOnly(2026, 1, 15), today, 3);

        Assert.Equal(new ArchiveResult(11, 0, 0, 11), first);
        Assert.Equal(new ArchiveResult(0, 9, 2, 0), wider);
        // The tenth month now falls in the live window, so its file is gone; the sixth keeps its
        // items.
        Assert.False(File.Exists(ClayArchive.MonthFile(Project, "76570751", "daily-book", new DateOnly(2026, 10, 1))));
        Assert.Contains("e-3", File.ReadAllText(ClayArchive.MonthFile(Project, "76570751", "daily-book", new DateOnly(2026, 6, 1))));
    }
}
