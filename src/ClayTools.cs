/*
 * Exposes Clay to an MCP agent as three tools: a status report, a company list and a load into the
 * open project. Each tool reads the host's settings through a ClayConnection built from the host,
 * shapes its answer as an anonymous object and serializes it to JSON with Out. Errors from Clay's
 * API arrive as ClayApiException and are thrown again as InvalidOperationException, whose message
 * carries the error and its advice. Loading takes the first month and the live-month count from
 * the arguments, falling back to the saved settings.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol.Server;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.DalvoNex;

[McpServerToolType]
public sealed class ClayTools(IStudioHost host)
{
    public const string Instructions = "DalvoNex (clay.cl, the Chilean accounting and ERP SaaS): clay_status says whether Clay is set up and what the open project has of it; clay_companies lists the companies the person's token reaches; clay_load loads companies (by name or RUT) into the open project: Clay's tables as Power Query (M) queries, a starter model (ledger, tax documents, accounts, counterparts, banks, cost centres, payroll; measures for revenue, gross margin, EBITDA, balances, VAT, receivables and their ageing, cash) and report pages (clay-statements, clay-cash, clay-receivables, clay-cost-centres). The token is the person's to enter in the DalvoNex tab: never ask for it in the chat. Clay allows a token 1,000 requests an hour; closed months are kept on this computer, so a refresh reads only the open ones.";

    /// <summary>
    /// Relaxed escaping writes accents, ampersands and the like as they are. Null properties are
    /// dropped, so a null from, setup, error or suspended disappears from the answer instead of
    /// showing as null.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    static string Out(object o) => JsonSerializer.Serialize(o, Json);

    /// <summary>
    /// Builds a new connection on each read. ClayStatus and ClayLoad take one and reuse it, while
    /// ClayCompanies reads it twice and so uses two.
    /// </summary>
    ClayConnection Clay => new(host);

    [McpServerTool(Name = "clay_status", ReadOnly = true)]
    [Description("DalvoNex's setup and what the open project has of Clay: Clay's address, whether a token is kept (never the token) and whose it is (without one, the DalvoNex tab opens for the person to enter it), the companies, tables and first month loaded last, the months read live at each refresh, the closed months kept on this computer, and each Clay table of the model with its rows; the tables DalvoNex can load (name, what it holds, the endpoint).")]
    public string ClayStatus()
    {
        var clay = Clay;
        var s = clay.Settings;
        // Without a token, the DalvoNex tab is opened for the person to enter it. The status is
        // still answered.
        if (!clay.HasToken(s.Address))
            host.ShowPluginView(ClayConnection.PluginId, "dalvonex");
        // Stays null when no project is open or the host gives no folder, and the answer then says
        // no project is open.
        object? project = null;
        if (host.HasProject && host.ProjectFolder is { } folder)
        {
            // ReadParameters may give null, as for a project never set up, and setup is then
            // omitted from the answer.
            var p = ClayModel.ReadParameters(Studio.Core.Project.StudioProject.Open(folder));
            // Only tables whose names begin with Clay and a space, matched case-sensitively, are
            // reported with their rows.
            project = new { name = host.ProjectName, setup = p is { } v ? new { v.Address, v.Companies, from = v.From.ToString("yyyy-MM-dd") } : null, tables = host.Tables.Where(t => t.Name.StartsWith("Clay ", StringComparison.Ordinal)).Select(t => new { t.Name, t.Rows }), archive = ClayArchive.Summary(folder).Select(a => new { company = a.Company, dataset = a.Dataset, months = a.Months, first = a.First, last = a.Last }) };
        }
        // The token field says only whether a token is kept for the address, never its value. An
        // empty From becomes null and is dropped.
        return Out(new
        {
            address = s.Address,
            token = clay.HasToken(s.Address) ? "kept (sealed for this user)" : "none: the person enters it in the DalvoNex tab",
            user = s.UserName,
            companies = s.Companies,
            tables = s.Tables,
            from = s.From.Length == 0 ? null : s.From,
            liveMonths = s.LiveMonths,
            project = project ?? "no project is open",
            catalogue = ClayCatalog.All.Select(t => new { t.Name, t.Title, t.Description, t.Default })
        });
    }

    [McpServerTool(Name = "clay_companies", ReadOnly = true)]
    [Description("The companies the person's Clay token reaches (GET /v2/companies): RUT, name, legal name, giro, tax regime, whether suspended.")]
    public async Task<string> ClayCompanies()
    {
        var s = Clay.Settings;
        try
        {
            // Suspended is true or null, so only suspended companies carry the field.
            return Out((await Clay.CompaniesAsync(s.Address)).Select(c => new { rut = c.FormattedRut, c.Name, c.LegalName, c.Giro, c.TaxRegime, suspended = c.Suspended ? true : (bool?)null }));
        }
        catch (ClayApiException ex) { throw new InvalidOperationException($"{ex.Message} {ex.Advice}"); }
    }

    [McpServerTool(Name = "clay_load"), Description("Loads Clay companies into the open project and loads the model: Clay's tables as M queries (group Clay; the token stays in this account's credential store, never in the M), the starter model's relationships and measures, and the report pages. companies: names (or a part of one) or RUTs, any format; tables: names from clay_status (default: the starter model's); from: the first month (yyyy-MM-dd; default: the last setup's, else January 1 of last year); live_months: this month and the ones before it read from Clay at every refresh (default 2), the earlier ones kept on this computer; rebuild: read the kept months again (after a closed month changed in Clay); replace_pages: write the report pages again over the developer's. Takes a minute or two (Clay's pages of 500). Answers each table's rows, the pages, and what failed.")]
    public async Task<string> ClayLoad(
        [Description("The companies: names or RUTs (76.570.751-K, 76570751)")] string[] companies,
        [Description("Tables to load (default: the starter model's)")] string[]? tables = null,
        [Description("The first month, yyyy-MM-dd")] string? from = null,
        [Description("Months read live at each refresh (1-24)")] int? live_months = null,
        bool rebuild = false,
        bool replace_pages = false)
    {
        var clay = Clay;
        var s = clay.Settings;
        // The first month is the from argument, else the saved From, else January 1 of the
        // previous year. Either string must be yyyy-MM-dd, or ParseExact throws FormatException
        // here, outside the try, before the load starts.
        var first = from is { Length: > 0 } f ? DateOnly.ParseExact(f, "yyyy-MM-dd") : s.From.Length > 0 ? DateOnly.ParseExact(s.From, "yyyy-MM-dd") : new DateOnly(DateTime.Today.Year - 1, 1, 1);
        // The host log records the load and its companies before any request to Clay is made.
        host.Log("The agent loads Clay", string.Join(", ", companies));
        try
        {
            // Live months come from the argument or the saved setting and are clamped to 1 through
            // 24: 0 becomes 1, and 36 becomes 24.
            var result = await clay.LoadAsync(new ClayLoadRequest(s.Address, companies, tables, first, Math.Clamp(live_months ?? s.LiveMonths, 1, 24), rebuild, replace_pages));
            // The next hint depends only on LoadError. When it is null, the hint points to
            // checking the pages and measures; otherwise it points to the failed table's M and
            // Clay's hourly limit. A null error is dropped from the JSON.
            return Out(new
            {
                companies = result.Companies, from = first.ToString("yyyy-MM-dd"),
                tables = result.Tables.Select(t => new { name = t.Table, rows = t.Rows }),
                relationships = result.Relationships, measures = result.Measures, pages = result.Pages,
                refresh = new { written = result.Archive.Written, kept = result.Archive.Kept, removed = result.Archive.Removed },
                requests = result.Requests,
                error = result.LoadError,
                next = result.LoadError is null ? "report_check the pages (clay-statements, clay-cash, clay-receivables, clay-cost-centres); model_measures lists the measures (folder Income statement, Balance sheet, Tax documents, Ageing, Banks, Cost centres, Payroll)." : "A table did not load: query_edit_table shows its M and the error; Clay's limit is 1,000 requests an hour."
            });
        }
        catch (ClayApiException ex) { throw new InvalidOperationException($"{ex.Message} {ex.Advice}"); }
    }
}
