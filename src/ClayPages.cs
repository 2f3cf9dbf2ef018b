/*
 * Holds four fixed HTML report pages and writes into a project's reports folder the ones whose
 * tables the model holds. Page wraps each page body in one shared HTML shell: a script, a
 * navigation bar listing every name in Nav, a header and a canvas. All builds every page once,
 * when the class is first used, from that shell plus the page's own slicers, KPIs, charts, tables
 * and statements. Write checks each page's Needs against the given table set and skips a file that
 * is already there unless replace is set.
 */
namespace TorbeRex.DalvoNex;

/// <summary>Four starter pages for the report, for models that hold the tables they read.
/// Written into the project's reports folder: never over a page that is there, unless
/// "replace" is asked.</summary>
public static class ClayPages
{
    /// <summary>
    /// Title and subtitle go in without escaping, so callers pass HTML-ready text (the statements
    /// page passes &amp;amp; in its title), and a subtitle must not hold a double quote, which
    /// would end its attribute. The raw literal's content ends with an empty line, so the result
    /// ends with one newline.
    /// </summary>
    static string Page(string title, string subtitle, string body) => $"""
        <!doctype html>
        <html lang="en">
        <head>
          <meta charset="utf-8">
          <meta name="viewport" content="width=device-width, initial-scale=1">
          <title>{title}</title>
          <script src="/torberex.js"></script>
        </head>
        <body>
        <main>
          <obi-nav pages="{Nav}"></obi-nav>
          <obi-header subtitle="{subtitle}"></obi-header>
          <obi-canvas>
        {body}
          </obi-canvas>
        </main>
        </body>
        </html>

        """;
    /// <summary>
    /// Must list each Name in All, separated by commas. Every page gets this whole list, so a
    /// page's navigation names all four pages even when Write left some unwritten for lack of
    /// tables. A new page needs its name added here too.
    /// </summary>
    const string Nav = "clay-statements, clay-cash, clay-receivables, clay-cost-centres";

    /// <summary>The chart labels by account code, for a statement tree.</summary>
    const string Tree = "'Clay Accounts'[Account Code], 'Clay Accounts'[Parent Code], 'Clay Accounts'[Statement Name]";

    /// <summary>The company slicer every page opens with; more than one company may be chosen.</summary>
    const string CompanySlicer = "<obi-slicer place=\"16,8,416,56\" field=\"'Clay Companies'[Company]\" mode=\"dropdown\" single=\"false\" label=\"Company\" layout=\"inline\"></obi-slicer>";

    /// <summary>
    /// Each entry gives the file name, the title, the tables the page reads and its HTML. Write
    /// decides only from Needs, so Needs must name every table the page's fields and measures come
    /// from. Read as left, top, width and height, the place numbers tile with gaps of 16: the KPI
    /// row starts at 16, 336 (16+304+16), 656 and 976, and 976+288 = 1264 is where the full-width
    /// table at 16 with width 1248 ends. Statement formulas refer to earlier lines by their name
    /// attribute, so renaming a line means changing the formulas that use it.
    /// </summary>
    public static readonly IReadOnlyList<ClayPage> All =
    [
        new("clay-statements", "P&L and balance sheet", ["Clay Ledger", "Clay Accounts", "Clay Date", "Clay Companies"], Page("P&amp;L and balance sheet",
            "Clay's ledger: the year chosen in figures, and every year's income statement (EERR) and balance sheet from the chart of accounts", $"""
            {CompanySlicer}
            <obi-slicer place="448,8,520,56" field="'Clay Date'[Year]" mode="buttons" label="Year" layout="inline" format="0" default="latest"></obi-slicer>
            <obi-kpi place="16,72,304,104" measure="[Revenue]" compact="true" label="Revenue"></obi-kpi>
            <obi-kpi place="336,72,304,104" measure="[Gross Margin %]" label="Gross margin"></obi-kpi>
            <obi-kpi place="656,72,304,104" measure="[EBITDA]" compact="true" label="EBITDA"></obi-kpi>
            <obi-kpi place="976,72,288,104" measure="[Net Result]" compact="true" label="Result"></obi-kpi>
            <obi-statement place="16,192,616,520" title="Income statement, every year" ignore="'Clay Date'[Year]" measure="[Result Amount]" columns="'Clay Date'[Year]" tree="{Tree}" symbol="$" expand="1" negatives="parentheses" column-totals="false">
              <obi-line name="Ingresos" node="4.01" expand="1"></obi-line>
              <obi-line name="Costos" node="3.01" expand="1"></obi-line>
              <obi-line name="Margen" formula="[Ingresos] + [Costos]" style="subtotal">Gross margin</obi-line>
              <obi-line name="Gastos" node="3.02" expand="1"></obi-line>
              <obi-line name="Operacional" formula="[Margen] + [Gastos]" style="subtotal">Operating result</obi-line>
              <obi-line spacer></obi-line>
              <obi-line name="NoOpIngresos" node="4.02" expand="1"></obi-line>
              <obi-line name="NoOpGastos" node="3.03" expand="1"></obi-line>
              <obi-line formula="[Operacional] + [NoOpIngresos] + [NoOpGastos]" style="grand">Result for the year</obi-line>
            </obi-statement>
            <obi-statement place="648,192,616,520" title="Balance sheet at each year's end" ignore="'Clay Date'[Year]" measure="[Closing Balance]" columns="'Clay Date'[Year]" tree="{Tree}" symbol="$" expand="1" negatives="parentheses" column-totals="false">
              <obi-line name="Activos" node="1" expand="1" style="total"></obi-line>
              <obi-line spacer></obi-line>
              <obi-line name="Pasivos" node="2" expand="1" sign="flip"></obi-line>
              <obi-line name="Resultado" measure="[Result to Date]">Result for the year to date</obi-line>
              <obi-line formula="[Resultado] - [Pasivos]" style="grand">Total liabilities and equity</obi-line>
            </obi-statement>
        """)),
        new("clay-cash", "Cash and banks", ["Clay Bank Balances", "Clay Bank Movements", "Clay Bank Accounts", "Clay Date", "Clay Companies"], Page("Cash and banks",
            "Clay's bank accounts: the balance day by day, money in and out each month, and the latest movements", $"""
            {CompanySlicer}
            <obi-slicer place="448,8,520,56" field="'Clay Date'[Year]" mode="buttons" label="Year" layout="inline" format="0"></obi-slicer>
            <obi-kpi place="16,72,304,120" measure="[Bank Balance]" compact="true" label="Bank balance" trend="'Clay Date'[Month Start]"></obi-kpi>
            <obi-kpi place="336,72,304,120" measure="[Deposits]" compact="true" label="Money in"></obi-kpi>
            <obi-kpi place="656,72,304,120" measure="[Payments]" compact="true" label="Money out" invert="true"></obi-kpi>
            <obi-kpi place="976,72,288,120" measure="[Net Cash Flow]" compact="true" label="Net cash flow"></obi-kpi>
            <obi-chart place="16,208,624,272" type="line" title="Bank balance at each month's end" x="'Clay Date'[Month Start]" y="[Bank Balance]" series="'Clay Bank Accounts'[Bank Account]"></obi-chart>
            <obi-chart place="656,208,608,272" type="column" title="Money in and out by month" x="'Clay Date'[Month Start]" y="[Deposits], [Payments]" y2="[Net Cash Flow]"></obi-chart>
            <obi-table place="16,496,1248,216" title="Latest movements" rows="'Clay Bank Movements'[Date], 'Clay Bank Accounts'[Bank Account], 'Clay Bank Movements'[Description], 'Clay Bank Movements'[Matched Documents]" values="[Net Cash Flow]" sort="-'Clay Bank Movements'[Date]" top="200" totals="false" widths="Date=100;Bank Account=240;Description=500;Matched Documents=200"></obi-table>
        """)),
        new("clay-receivables", "Receivables and payables", ["Clay Ageing", "Clay Counterparts", "Clay Companies"], Page("Receivables and payables",
            "What customers owe and what is owed to suppliers today, by how long it is past due (Clay's ageing)", $"""
            {CompanySlicer}
            <obi-kpi place="16,72,304,120" measure="[Receivables Ageing]" compact="true" label="Receivables"></obi-kpi>
            <obi-kpi place="336,72,304,120" measure="[Overdue Receivables]" compact="true" label="Past due" invert="true"></obi-kpi>
            <obi-kpi place="656,72,304,120" measure="[Overdue over 90 Days]" compact="true" label="Over 90 days past due" invert="true"></obi-kpi>
            <obi-kpi place="976,72,288,120" measure="[Payables Ageing]" compact="true" label="Payables"></obi-kpi>
            <obi-chart place="16,208,624,504" type="column" title="Outstanding by days past due" x="'Clay Ageing'[Bucket]" y="[Ageing Amount]" series="'Clay Ageing'[Side]" sort="x" labels="true"></obi-chart>
            <obi-table place="656,208,608,504" title="Who owes the most" rows="'Clay Counterparts'[Counterpart]" values="[Receivables Ageing], [Overdue Receivables], [Overdue over 90 Days]" bars="[Receivables Ageing]" top="25" heading-wrap="2" widths="Counterpart=230"></obi-table>
        """)),
        new("clay-cost-centres", "Cost centres", ["Clay Results", "Clay Cost Centres", "Clay Payroll", "Clay Date", "Clay Companies"], Page("Cost centres",
            "Income, costs and margin of each cost centre (Clay's income statement by cost centre), and what its people cost", $"""
            {CompanySlicer}
            <obi-slicer place="448,8,520,56" field="'Clay Date'[Year]" mode="buttons" label="Year" layout="inline" format="0" default="latest"></obi-slicer>
            <obi-chart place="16,72,624,320" type="bar" title="Margin by cost centre" x="'Clay Cost Centres'[Cost Centre]" y="[Cost Centre Margin]" sort="-y" labels="true"></obi-chart>
            <obi-table place="656,72,608,320" title="Income, costs and margin" rows="'Clay Cost Centres'[Cost Centre]" values="[Cost Centre Income], [Cost Centre Expenses], [Cost Centre Margin], [Cost Centre Margin %]" bars="[Cost Centre Margin]" heading-wrap="2" widths="Cost Centre=150"></obi-table>
            <obi-chart place="16,408,624,304" type="column" title="Margin by month" x="'Clay Date'[Month Start]" y="[Cost Centre Margin]" series="'Clay Cost Centres'[Cost Centre]" stack="true"></obi-chart>
            <obi-chart place="656,408,608,304" type="bar" title="Payroll cost by cost centre" x="'Clay Cost Centres'[Cost Centre]" y="[Payroll Cost]" sort="-y"></obi-chart>
        """)),
    ];

    /// <summary>Writes the pages whose tables the model holds into the project's reports folder
    /// and answers the names of those written. A page already there is kept unless replace is
    /// asked.</summary>
    public static IReadOnlyList<string> Write(string projectFolder, ISet<string> tables, bool replace = false)
    {
        // Reports live in a reports subfolder of the project, and CreateDirectory does nothing
        // when that folder already exists.
        var folder = Path.Combine(projectFolder, "reports");
        Directory.CreateDirectory(folder);
        var written = new List<string>();
        // A page qualifies only when every one of its Needs is in tables, compared by the set's
        // own comparer. For example, a model holding Clay Ageing and Clay Counterparts but no Clay
        // Companies gets no receivables page.
        foreach (var page in All.Where(p => p.Needs.All(tables.Contains)))
        {
            var path = Path.Combine(folder, page.Name + ".html");
            // A page already on disk is left as it is and is not in the answer, so edits made to
            // it survive a reload unless replace is true.
            if (File.Exists(path) && !replace)
                continue;
            // Raw string literals take their line breaks from the source file, so CRLF becomes LF
            // and the written text is the same whatever line endings this file was saved with.
            File.WriteAllText(path, page.Html.Replace("\r\n", "\n"));
            written.Add(page.Name);
        }
        // Names come back in All's order and hold only the pages written by this call. An empty
        // list means no page qualified or every qualifying page was kept.
        return written;
    }
}
