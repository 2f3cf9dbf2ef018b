/*
 * Checks the plug-in's rules without a server: RUT parsing and formatting, company matching,
 * address checks, how the client words refusals and follows pages, the table catalogue, the
 * generated M, the model writer and the report pages. The HTTP tests put a handler that replays
 * set answers under a real ClayClient, so each case fixes exactly what the server said and records
 * what the client asked. File tests work in a temporary folder made for each test and deleted by
 * Dispose.
 */
using System.Net;
using System.Text;
using TorbeRex.DalvoNex;
using TorbeRex.Studio.Core.Project;
using Xunit;

namespace DalvoNex.Tests;

/// <summary>The rules the jobs rest on, each with its cases together; none of them needs a Clay server.</summary>
public sealed class RuleTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalvonex-rules").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Builds a company whose check digit is computed from its RUT, so Match can be given any
    /// notation; the other fields are null or false.
    /// </summary>
    private static ClayCompany Company(string rut, string name, string legal) => new(rut, Rut.CheckDigit(rut), name, legal, null, null, false);

    [Fact]
    public void Rut_reads_every_notation_and_refuses_a_wrong_check_digit()
    {
        // Dots, a dash, a lowercase k, spaces or no check digit at all give the bare digits; a
        // check digit that does not match gives null.
        Assert.Equal("76570751", Rut.Digits("76.570.751-K"));
        Assert.Equal("76570751", Rut.Digits(" 76570751-k "));
        Assert.Equal("76570751", Rut.Digits("76570751"));
        Assert.Null(Rut.Digits("76.570.751-1"));
        Assert.Null(Rut.Digits("76A70751"));
        Assert.Null(Rut.Digits(""));
        // Leading zeros count toward the length, then are dropped.
        Assert.Equal("7657075", Rut.Digits("07657075"));
        // Ten characters counting the zeros are refused, though the same digits without them are
        // read.
        Assert.Null(Rut.Digits("0076570751"));
        // These match the usual modulo-11 rule: for 76570751 the digits from the right times
        // 2,3,4,5,6,7,2,3 sum to 155, 155 mod 11 is 1, and 11 − 1 = 10 is written K; for 10000004
        // the sum is 11, the remainder 0, and 11 is written 0.
        Assert.Equal("K", Rut.CheckDigit("76570751"));
        Assert.Equal("0", Rut.CheckDigit("10000004"));
        Assert.Equal("76.570.751-K", "76570751".FormatRut());
        // A given check digit is upper-cased, and a leading zero is dropped before the dots are
        // added.
        Assert.Equal("1.234.567-K", "01234567".FormatRut("k"));
    }

    [Fact]
    public void Match_takes_companies_by_rut_or_by_one_name_and_refuses_the_rest()
    {
        var andes = Company("76570751", "Comercial Andes", "Comercial Andes SpA");
        var sur = Company("77123456", "Andes Sur", "Transportes del Sur Ltda");
        var austral = Company("96555440", "Austral", "Inversiones Austral S.A.");
        ClayCompany[] reachable = [andes, sur, austral];

        // A RUT in any notation, or any-case fragment of a name or legal name that fits exactly
        // one company, picks it; the repeated RUT and the blank entry add nothing.
        Assert.Equal([andes, austral], ClayConnection.Match(reachable, ["76.570.751-K", "inversiones", "76570751", " "]));
        // andes fits two companies' names, so it is refused rather than taking both.
        var several = Assert.Throws<ArgumentException>(() => ClayConnection.Match(reachable, ["andes"]));
        Assert.Contains("several companies", several.Message);
        var none = Assert.Throws<ArgumentException>(() => ClayConnection.Match(reachable, ["Patagonia"]));
        // The refusal lists each reachable company with its formatted RUT: for 96555440 the
        // weighted sum is 157, the remainder 3, and 11 − 3 = 8.
        Assert.Contains("Austral (96.555.440-8)", none.Message);
    }

    [Fact]
    public void CheckAddress_keeps_plain_http_to_loopback_only()
    {
        // Spaces and a trailing slash are removed; plain http is accepted only for a loopback
        // host, and an address without a scheme is refused.
        Assert.Equal("https://api.clay.cl", ClayConnection.CheckAddress(" https://api.clay.cl/ "));
        Assert.Equal("http://127.0.0.1:5080", ClayConnection.CheckAddress("http://127.0.0.1:5080/"));
        Assert.Throws<ArgumentException>(() => ClayConnection.CheckAddress("http://api.clay.cl"));
        Assert.Throws<ArgumentException>(() => ClayConnection.CheckAddress("api.clay.cl"));
    }

    /// <summary>Answers each request with the next of the given answers, and keeps the requests.</summary>
    private sealed class Answers(params Func<HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        /// <summary>
        /// Each request's path and query, followed by its Authorization header, in order.
        /// </summary>
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.PathAndQuery + " " + request.Headers.Authorization);
            // The nth request gets the nth answer; each answer is a factory, so every request
            // receives a fresh response.
            return Task.FromResult(answers[Asked.Count - 1]());
        }
    }

    private static Func<HttpResponseMessage> Answer(HttpStatusCode status, string body) =>
        () => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static async Task<ClayApiException> Refused(Func<HttpResponseMessage> answer)
    {
        // MeAsync makes a single request, so the one answer given decides the exception.
        using var client = new ClayClient("https://api.clay.cl", "t", new Answers(answer));
        return await Assert.ThrowsAsync<ClayApiException>(() => client.MeAsync());
    }

    [Fact]
    public async Task ClayClient_words_each_refusal_from_what_Clay_answered()
    {
        // A JSON error object supplies the code and message as given; a 403 adds advice about
        // being invited to the company.
        var error = await Refused(Answer(HttpStatusCode.Forbidden, """{"error": {"code": "NO_ACCESS", "message": "Sin acceso"}}"""));
        Assert.Equal((403, "NO_ACCESS", "Sin acceso"), (error.Status, error.Code, error.ClayMessage));
        Assert.Contains("invites them", error.Advice);

        // For a 422 with a detail list, each entry's loc is joined with dots before its msg,
        // entries are joined with semicolons, and an entry without loc gives its msg alone.
        var detail = await Refused(Answer(HttpStatusCode.UnprocessableEntity,
            """{"detail": [{"loc": ["query", "date_from"], "msg": "invalid date"}, {"msg": "too long"}]}"""));
        Assert.Equal(("VALIDATION_ERROR", "query.date_from: invalid date; too long"), (detail.Code, detail.ClayMessage));

        // A body that is not JSON falls back to HTTP_ERROR and the status's reason phrase.
        var html = await Refused(Answer(HttpStatusCode.BadGateway, "<html>bad gateway</html>"));
        Assert.Equal(("HTTP_ERROR", "Bad Gateway"), (html.Code, html.ClayMessage));

        // A 429 carries the header that ClayData sets to the start of the next clock hour; the
        // client reads it as Unix seconds into ResetsAt.
        var budget = await Refused(() =>
        {
            var res = Answer(HttpStatusCode.TooManyRequests, "{}")();
            res.Headers.Add("X-RateLimit-Reset", "1767225600");
            return res;
        });
        Assert.Equal(("RATE_LIMIT_EXCEEDED", DateTimeOffset.FromUnixTimeSeconds(1767225600)), (budget.Code, budget.ResetsAt));
        Assert.Contains("start again at", budget.Advice);
    }

    [Fact]
    public async Task ClayClient_follows_the_pages_until_has_more_is_not_true()
    {
        // The next offset is the given next_offset, or else the previous offset plus the page size
        // when it is missing or null; paging stops once has_more is anything but the JSON value
        // true.
        var pages = new Answers(
            Answer(HttpStatusCode.OK, """{"data": {"items": [{"n": 1}, {"n": 2}], "pagination": {"has_more": true, "next_offset": 2}}}"""),
            Answer(HttpStatusCode.OK, """{"data": {"items": [{"n": 3}], "pagination": {"has_more": true}}}"""),
            Answer(HttpStatusCode.OK, """{"data": {"items": [{"n": 4}], "pagination": {"has_more": true, "next_offset": null}}}"""),
            Answer(HttpStatusCode.OK, """{"data": {"items": [{"n": 5}], "pagination": {"has_more": "yes"}}}"""));
        using var client = new ClayClient("https://api.clay.cl/", "secret", pages);

        // The last argument is the page size, and it replaces the limit in the filters; the base
        // address's trailing slash is not doubled.
        var items = await client.ItemsAsync("/v2/obligations/dte", new Dictionary<string, string?> { ["company_rut"] = "76570751", ["limit"] = "9" }, 2);

        Assert.Equal([1, 2, 3, 4, 5], items.Select(i => i.GetProperty("n").GetInt32()));
        // The offsets are 0, 2, 4 and 6 even though pages two and three held one item each:
        // without next_offset the client adds the page size, not the item count.
        Assert.Equal([
            "/v2/obligations/dte?company_rut=76570751&limit=2&offset=0 Bearer secret",
            "/v2/obligations/dte?company_rut=76570751&limit=2&offset=2 Bearer secret",
            "/v2/obligations/dte?company_rut=76570751&limit=2&offset=4 Bearer secret",
            "/v2/obligations/dte?company_rut=76570751&limit=2&offset=6 Bearer secret"], pages.Asked);
        // Requests counts every HTTP call the client made.
        Assert.Equal(4, client.Requests);
    }

    [Fact]
    public async Task ClayClient_reads_a_count_that_is_not_a_number_as_0()
    {
        using var client = new ClayClient("https://api.clay.cl", "t",
            new Answers(Answer(HttpStatusCode.OK, """{"data": {"user_id": "u1", "name": "Ana", "organizations_count": null}}""")));
        // A null organizations_count reads as 0 instead of failing.
        Assert.Equal(new ClayUser("u1", "Ana", 0), await client.MeAsync());
    }

    [Fact]
    public void Resolve_adds_the_seeded_tables_and_what_they_need()
    {
        // With no names, Resolve gives the default tables in catalogue order.
        Assert.Equal(ClayCatalog.All.Where(t => t.Default).Select(t => t.Name), ClayCatalog.Resolve(null).Select(t => t.Name));
        // Asking for one table by its title, in any case, brings in the tables it needs, listed
        // before it.
        Assert.Equal(["Clay Companies", "Clay Accounts", "Clay Results", "Clay Payroll", "Clay Date", "Clay Cost Centres"],
            ClayCatalog.Resolve(["cost centres"]).Select(t => t.Name));
        Assert.Contains("Clay Bank Accounts", ClayCatalog.Resolve(["Bank Balances"]).Select(t => t.Name));
        // A table's name and its title find the same catalogue entry.
        Assert.Same(ClayCatalog.Find("Clay DTE"), ClayCatalog.Find("Tax documents (DTE)"));
        var unknown = Assert.Throws<ArgumentException>(() => ClayCatalog.Resolve(["Ventas"]));
        // An unknown name is refused with the available table names.
        Assert.Contains("Clay Trial Balance", unknown.Message);
    }

    [Fact]
    public void Table_M_quotes_field_names_and_types_each_column()
    {
        // A table with a two-line source and three columns of different kinds, one with quotes in
        // its name.
        var table = new ClayTable("Clay Test", "Test", "", "ClayEach(\"v2/x\",\n[])",
            [new ClayColumn("Company RUT", "r[rut]", ClayKind.Text), new ClayColumn("Level", "r[level]", ClayKind.Whole),
             new ClayColumn("Say \"hi\"", "r[x]", ClayKind.Logical)], []);

        // Names with a space or a quote become #"..." with their quotes doubled, plain names stay
        // bare, each source line after the first is indented with the let body, and each kind maps
        // to its M type.
        Assert.Equal(""""
            let
                Source = ClayEach("v2/x",
                []),
                Rows = List.Transform(Source, (r) => [
                    #"Company RUT" = r[rut],
                    Level = r[level],
                    #"Say ""hi""" = r[x]]),
                Table = Table.FromRecords(Rows, {"Company RUT", "Level", "Say ""hi"""}),
                #"Changed Type" = Table.TransformColumnTypes(Table, {{"Company RUT", type text}, {"Level", Int64.Type}, {"Say ""hi""", type logical}})
            in
                #"Changed Type"
            """", table.M());
    }

    [Fact]
    public void Model_Write_sets_only_what_the_present_tables_carry_and_reads_its_parameters_back()
    {
        var project = StudioProject.Open(_folder);
        // Writes the model for the Ledger table and what it needs, with an address that ends in a
        // slash.
        var written = ClayModel.Write(project, "https://api.clay.cl/", ["76570751", "77123456"], new DateOnly(2025, 3, 1),
            ClayCatalog.Resolve(["Ledger"]));

        // There are three relationships among the resolved tables, and only measures whose tables
        // are present are written, so a balance measure is there and a VAT one is not.
        Assert.Equal(3, written.Relationships);
        var model = StudioProject.Open(_folder).Model;
        Assert.Equal(written.Relationships, model.Relationships.Count);
        Assert.Equal(written.Measures, model.Measures.Count);
        Assert.Contains("Closing Balance", model.Measures.Keys);
        Assert.DoesNotContain("VAT Payable", model.Measures.Keys);
        Assert.Equal("Clay", model.Tables["Clay Ledger"].Group);
        // Format and summarize settings come from the column definitions; one left null stays null
        // in model.json.
        Assert.Equal(("#,0", null), (model.Columns["Clay Ledger[Debit]"].Format, model.Columns["Clay Ledger[Debit]"].SummarizeBy));
        Assert.Equal(("0", "none"), (model.Columns["Clay Date[Year]"].Format, model.Columns["Clay Date[Year]"].SummarizeBy));
        Assert.Equal("Date", model.DateTables["Clay Date"]);
        // Reading the parameters back gives the address without its slash, the start, and the
        // companies in order.
        var (address, companies, from) = ClayModel.ReadParameters(StudioProject.Open(_folder))!.Value;
        Assert.Equal(("https://api.clay.cl", new DateOnly(2025, 3, 1)), (address, from));
        Assert.Equal(["76570751", "77123456"], companies);

        // Once a .pbip file is in the folder, IsPowerBiProject is true and Write refuses the
        // project.
        File.WriteAllText(Path.Combine(_folder, "sales.pbip"), "{}");
        Assert.Throws<InvalidOperationException>(() => ClayModel.Write(StudioProject.Open(_folder), "https://api.clay.cl", [], default, []));
    }

    [Fact]
    public void Pages_need_their_tables_and_keep_a_page_already_there()
    {
        // Every table any page needs except the payroll table, so the page that needs payroll is
        // not written.
        var tables = ClayPages.All.SelectMany(p => p.Needs).ToHashSet();
        tables.Remove("Clay Payroll");
        var cash = Path.Combine(_folder, "reports", "clay-cash.html");

        // Write returns the names of the pages it wrote.
        Assert.Equal(["clay-statements", "clay-cash", "clay-receivables"], ClayPages.Write(_folder, tables));
        Assert.False(File.Exists(Path.Combine(_folder, "reports", "clay-cost-centres.html")));
        File.WriteAllText(cash, "mine");
        // A page already on disk is kept as it is and not listed; replace overwrites it and lists
        // it again.
        Assert.Empty(ClayPages.Write(_folder, tables));
        Assert.Equal("mine", File.ReadAllText(cash));
        Assert.Equal(["clay-statements", "clay-cash", "clay-receivables"], ClayPages.Write(_folder, tables, replace: true));
        Assert.NotEqual("mine", File.ReadAllText(cash));
    }
}
