/*
 * Builds a semantic model over the Clay tables of a StudioProject: a fixed list of relationships
 * and measures, plus column edits generated from the catalog. Write first writes the archive's
 * expressions and the given tables, then collects the names of every catalog table the project now
 * holds. Those names decide which column edits, relationships and measures are applied, so an item
 * is set only when every table it needs exists. ReadParameters works the other way round: it finds
 * the address, company list and start date in the project's queries, and uses FirstString to
 * unquote the M string literals that hold them.
 */
using System.Text;
using System.Text.RegularExpressions;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Core.Queries;

namespace TorbeRex.DalvoNex;

/// <summary>
/// The semantic model on top of the archive's tables: relationships, measures, column polish, all idempotent (Write*
/// overwrites).
/// </summary>
public static class ClayModel
{
    /// <summary>
    /// Amount format: thousands separators and no decimals. It is also the default format for
    /// numeric columns that are not counters.
    /// </summary>
    private const string Money = "#,0";
    /// <summary>
    /// Share format with one decimal place, used by the DIVIDE-based ratio measures.
    /// </summary>
    private const string Percent = "0.0%";
    /// <summary>
    /// Table references quoted the way DAX requires for names that contain spaces.
    /// </summary>
    private const string Ledger = "'Clay Ledger'", Accounts = "'Clay Accounts'";

    /// <summary>
    /// The relationship's name is built from its ends, but the target column is left out: R("Clay
    /// Ledger", "Account Key", "Clay Accounts", "Account Key") is named "Clay Ledger[Account Key]
    /// to Clay Accounts".
    /// </summary>
    private static RelationshipDef R(string from, string fromColumn, string to, string toColumn) =>
        new($"{from}[{fromColumn}] to {to}", from, fromColumn, to, toColumn);

    /// <summary>
    /// The reads list names every table the DAX touches, and Write sets the measure only when all
    /// of them exist. With no reads given it falls back to the measure's own table, so "Debits"
    /// needs only Clay Ledger. "Result Amount" names Clay Ledger and Clay Accounts because it
    /// filters on an Accounts column. A reads list must name every table the DAX uses, or the
    /// measure could be written while a table it refers to is absent.
    /// </summary>
    private static ClayMeasure M(string table, string name, string dax, string format, string folder, string description,
                                 params string[] reads) =>
        new(table, name, dax, format, folder, description, reads.Length == 0 ? [table] : reads);

    /// <summary>
    /// Each entry links a fact table's column to a dimension table's column. Clay Date is reached
    /// through differently named columns (Date, Issue Date, Movement Date). Write sets an entry
    /// only when both its tables are present.
    /// </summary>
    public static readonly IReadOnlyList<RelationshipDef> Relationships =
    [
        R("Clay Ledger", "Account Key", "Clay Accounts", "Account Key"),
        R("Clay Ledger", "Date", "Clay Date", "Date"),
        R("Clay Ledger", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay DTE", "Issue Date", "Clay Date", "Date"),
        R("Clay DTE", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay DTE", "Counterpart Key", "Clay Counterparts", "Counterpart Key"),
        R("Clay Honorarios", "Date", "Clay Date", "Date"),
        R("Clay Honorarios", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Ageing", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Ageing", "Counterpart Key", "Clay Counterparts", "Counterpart Key"),
        R("Clay Bank Balances", "Bank Account Key", "Clay Bank Accounts", "Bank Account Key"),
        R("Clay Bank Balances", "Date", "Clay Date", "Date"),
        R("Clay Bank Balances", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Bank Movements", "Bank Account Key", "Clay Bank Accounts", "Bank Account Key"),
        R("Clay Bank Movements", "Date", "Clay Date", "Date"),
        R("Clay Bank Movements", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Results", "Date", "Clay Date", "Date"),
        R("Clay Results", "Account Key", "Clay Accounts", "Account Key"),
        R("Clay Results", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Results", "Cost Centre Key", "Clay Cost Centres", "Cost Centre Key"),
        R("Clay Payroll", "Date", "Clay Date", "Date"),
        R("Clay Payroll", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Payroll", "Cost Centre Key", "Clay Cost Centres", "Cost Centre Key"),
        R("Clay Fixed Assets", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Bank Matches", "Movement Date", "Clay Date", "Date"),
        R("Clay Bank Matches", "Company RUT", "Clay Companies", "Company RUT"),
        R("Clay Trial Balance", "Account Key", "Clay Accounts", "Account Key"),
        R("Clay Trial Balance", "Company RUT", "Clay Companies", "Company RUT"),
    ];

    /// <summary>The measures, in the accounting language the analyst knows, names in English, as the columns are.</summary>
    public static readonly IReadOnlyList<ClayMeasure> Measures =
    [
        // The ledger's own sums: the entries as booked, on whatever accounts are asked for.
        M("Clay Ledger", "Debits", "SUM('Clay Ledger'[Debit])", Money, "Ledger", "The ledger's debits."),
        M("Clay Ledger", "Credits", "SUM('Clay Ledger'[Credit])", Money, "Ledger", "The ledger's credits."),
        M("Clay Ledger", "Ledger Amount", "SUM('Clay Ledger'[Amount])", Money, "Ledger",
          "Debit less credit, as booked: assets and costs positive, liabilities, equity and income negative."),
        // The income statement.
        M("Clay Ledger", "Result Amount", "CALCULATE(-[Ledger Amount], 'Clay Accounts'[Statement] = \"Result\")", Money, "Income statement",
          "The income statement's figures: credit less debit of the result accounts (3.x, 4.x), so income is positive and costs negative.",
          "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Revenue", "CALCULATE(-[Ledger Amount], 'Clay Accounts'[Result Category] = \"operating_income\")", Money, "Income statement",
          "Operating income (ingresos de explotación).", "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Cost of Sales", "CALCULATE([Ledger Amount], 'Clay Accounts'[Result Category] = \"sales_cost\")", Money, "Income statement",
          "Cost of sales (costo de ventas).", "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Gross Margin", "[Revenue] - [Cost of Sales]", Money, "Income statement", "Revenue less cost of sales.",
          "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Gross Margin %", "DIVIDE([Gross Margin], [Revenue])", Percent, "Income statement",
          "Gross margin as a share of revenue.", "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Operating Expenses", "CALCULATE([Ledger Amount], 'Clay Accounts'[Result Category] = \"management_and_sales_cost\")",
          Money, "Income statement", "Administration and selling expenses (gastos de administración y ventas), depreciation among them.",
          "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Operating Result", "[Gross Margin] - [Operating Expenses]", Money, "Income statement",
          "Gross margin less operating expenses.", "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Depreciation", "CALCULATE([Ledger Amount], 'Clay Accounts'[Account Type] = \"fixed_asset_depreciation_expense\")",
          Money, "Income statement", "The period's depreciation (accounts of type fixed_asset_depreciation_expense).",
          "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "EBITDA", "[Operating Result] + [Depreciation]", Money, "Income statement",
          "EBITDA-like: the operating result before depreciation (non-operating income and costs, interest among them, left out).",
          "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "EBITDA %", "DIVIDE([EBITDA], [Revenue])", Percent, "Income statement", "EBITDA as a share of revenue.",
          "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Non-operating Income", "CALCULATE(-[Ledger Amount], 'Clay Accounts'[Result Category] = \"non_operating_income\")",
          Money, "Income statement", "Non-operating income.", "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Non-operating Costs", "CALCULATE([Ledger Amount], 'Clay Accounts'[Result Category] = \"non_operating_cost\")",
          Money, "Income statement", "Non-operating costs (financial costs among them).", "Clay Ledger", "Clay Accounts"),
        M("Clay Ledger", "Net Result", "[Result Amount]", Money, "Income statement", "The result: income less costs.",
          "Clay Ledger", "Clay Accounts"),

        // The balance sheet: as of the end of the shown period, every balance account runs from the apertura.
        M("Clay Ledger", "Closing Balance", "CALCULATE([Ledger Amount], DATESYTD('Clay Date'[Date]), 'Clay Accounts'[Statement] = \"Balance\")",
          Money, "Balance sheet",
          "A balance account's balance at the end of the period shown (debit positive): from January 1, the year's apertura included.",
          "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Assets", "CALCULATE([Closing Balance], 'Clay Accounts'[Section] = \"Assets\")", Money, "Balance sheet",
          "Assets at the end of the period.", "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Liabilities", "CALCULATE(-[Closing Balance], 'Clay Accounts'[Classified Category] IN {\"pasivo_circulante\", \"pasivo_lp\"})",
          Money, "Balance sheet", "Current and long-term liabilities at the end of the period.", "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Equity", "CALCULATE(-[Closing Balance], 'Clay Accounts'[Classified Category] = \"patrimonio\")", Money, "Balance sheet",
          "Equity at the end of the period, before this year's result.", "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Result to Date", "CALCULATE(-[Ledger Amount], DATESYTD('Clay Date'[Date]), 'Clay Accounts'[Statement] = \"Result\")",
          Money, "Balance sheet",
          "This year's result up to the end of the period: what the balance sheet shows beside equity until the year is closed.",
          "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Liabilities and Equity", "[Liabilities] + [Equity] + [Result to Date]", Money, "Balance sheet",
          "Liabilities, equity and this year's result: equal to the assets.", "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Cash", "CALCULATE([Closing Balance], 'Clay Accounts'[Account Type] IN {\"bankaccount\", \"cash\"})", Money, "Balance sheet",
          "Cash and banks in the ledger at the end of the period.", "Clay Ledger", "Clay Accounts", "Clay Date"),
        M("Clay Ledger", "Receivables (Ledger)", "CALCULATE([Closing Balance], 'Clay Accounts'[Account Type] = \"client\")", Money, "Balance sheet",
          "Clientes por cobrar in the ledger at the end of the period.", "Clay Ledger", "Clay Accounts", "Clay Date"),

        // The tax register, by date as booked.
        M("Clay DTE", "Invoiced Sales", "CALCULATE(SUM('Clay DTE'[Signed Net]), 'Clay DTE'[Direction] = \"Issued\")", Money, "Tax documents",
          "Net and exempt amounts of the documents issued, notas de crédito subtracted."),
        M("Clay DTE", "Purchases", "CALCULATE(SUM('Clay DTE'[Signed Net]), 'Clay DTE'[Direction] = \"Received\")", Money, "Tax documents",
          "Net and exempt amounts of the documents received, notas de crédito subtracted."),
        M("Clay DTE", "VAT Debit", "CALCULATE(SUM('Clay DTE'[Signed VAT]), 'Clay DTE'[Direction] = \"Issued\")", Money, "Tax documents",
          "IVA débito fiscal: the VAT of the documents issued (19 %), notas de crédito subtracted."),
        M("Clay DTE", "VAT Credit", "CALCULATE(SUM('Clay DTE'[Signed VAT]), 'Clay DTE'[Direction] = \"Received\")", Money, "Tax documents",
          "IVA crédito fiscal: the VAT of the documents received, notas de crédito subtracted."),
        M("Clay DTE", "VAT Payable", "[VAT Debit] - [VAT Credit]", Money, "Tax documents",
          "Débito less crédito fiscal: what the F29 pays (before PPM and remanente)."),
        M("Clay DTE", "Receivables", "CALCULATE(SUM('Clay DTE'[Outstanding]), 'Clay DTE'[Direction] = \"Issued\")", Money, "Tax documents",
          "What customers still owe on the documents issued (their saldo insoluto)."),
        M("Clay DTE", "Payables", "CALCULATE(SUM('Clay DTE'[Outstanding]), 'Clay DTE'[Direction] = \"Received\")", Money, "Tax documents",
          "What is still owed to suppliers on the documents received."),
        M("Clay DTE", "Documents", "COUNTROWS('Clay DTE')", "#,0", "Tax documents", "The number of tax documents."),

        // Today's reading.
        M("Clay Ageing", "Ageing Amount", "SUM('Clay Ageing'[Amount])", Money, "Ageing", "What is outstanding today, by its age (both sides)."),
        M("Clay Ageing", "Receivables Ageing", "CALCULATE([Ageing Amount], 'Clay Ageing'[Side] = \"Receivable\")", Money, "Ageing",
          "What customers owe today (cuentas por cobrar)."),
        M("Clay Ageing", "Payables Ageing", "CALCULATE([Ageing Amount], 'Clay Ageing'[Side] = \"Payable\")", Money, "Ageing",
          "What is owed to suppliers today (cuentas por pagar)."),
        M("Clay Ageing", "Overdue Receivables", "CALCULATE([Receivables Ageing], 'Clay Ageing'[Bucket] <> \"Not due\")", Money,
          "Ageing", "Receivables past their due date."),
        M("Clay Ageing", "Overdue over 90 Days", "CALCULATE([Receivables Ageing], 'Clay Ageing'[Bucket Order] >= 4)", Money,
          "Ageing", "Receivables more than 90 days past due."),
        M("Clay Ageing", "Overdue %", "DIVIDE([Overdue Receivables], [Receivables Ageing])", Percent, "Ageing",
          "The share of receivables past due."),
        M("Clay Ageing", "Overdue Payables", "CALCULATE([Payables Ageing], 'Clay Ageing'[Bucket] <> \"Not due\")", Money,
          "Ageing", "Payables past their due date."),
        M("Clay Bank Balances", "Bank Balance",
          """
          VAR EndDate = MAX('Clay Date'[Date])
          RETURN
              SUMX(
                  VALUES('Clay Bank Accounts'[Bank Account Key]),
                  VAR LastDay = CALCULATE(MAX('Clay Bank Balances'[Date]), 'Clay Date'[Date] <= EndDate)
                  RETURN CALCULATE(SUM('Clay Bank Balances'[Balance]), 'Clay Date'[Date] = LastDay)
              )
          """, Money, "Banks", "Each bank account's balance on the last day of the period that has one, added up.",
          "Clay Bank Balances", "Clay Bank Accounts", "Clay Date"),
        M("Clay Bank Movements", "Deposits", "CALCULATE(SUM('Clay Bank Movements'[Amount]), 'Clay Bank Movements'[Is Deposit] = TRUE())",
          Money, "Banks", "Money in (abonos)."),
        M("Clay Bank Movements", "Payments", "CALCULATE(SUM('Clay Bank Movements'[Amount]), 'Clay Bank Movements'[Is Deposit] = FALSE())",
          Money, "Banks", "Money out (cargos)."),
        M("Clay Bank Movements", "Net Cash Flow", "SUM('Clay Bank Movements'[Signed Amount])", Money, "Banks",
          "Deposits less payments."),

        // The ledger by cost centre.
        M("Clay Results", "Cost Centre Income", "CALCULATE(-SUM('Clay Results'[Balance]), 'Clay Results'[Section] = \"Income\")", Money,
          "Cost centres", "Income (4.x) by cost centre, from the income statement by cost centre."),
        M("Clay Results", "Cost Centre Expenses", "CALCULATE(SUM('Clay Results'[Balance]), 'Clay Results'[Section] = \"Costs\")", Money,
          "Cost centres", "Costs and expenses (3.x) by cost centre."),
        M("Clay Results", "Cost Centre Margin", "[Cost Centre Income] - [Cost Centre Expenses]", Money, "Cost centres",
          "Income less costs and expenses."),
        M("Clay Results", "Cost Centre Margin %", "DIVIDE([Cost Centre Margin], [Cost Centre Income])", Percent, "Cost centres",
          "The margin as a share of the income."),

        // Payroll and honorarios.
        M("Clay Payroll", "Payroll Cost", "SUM('Clay Payroll'[Company Cost])", Money, "Payroll",
          "What the employees cost the company: gross income and employer contributions."),
        M("Clay Payroll", "Headcount", "DISTINCTCOUNT('Clay Payroll'[Employee RUT])", "#,0", "Payroll",
          "The employees paid in the period."),
        M("Clay Honorarios", "Honorarios Gross", "SUM('Clay Honorarios'[Gross])", Money, "Honorarios",
          "The boletas de honorarios' gross amounts."),
        M("Clay Honorarios", "Honorarios Retention", "SUM('Clay Honorarios'[Retention])", Money, "Honorarios",
          "The retention withheld (paid in the F29)."),
    ];

    /// <summary>
    /// Yields column edits for the catalog tables named in the set, followed by sort-by edits for
    /// two display columns. Write passes its case-insensitive name set here.
    /// </summary>
    private static IEnumerable<ColumnEdit> ColumnEdits(ISet<string> tables)
    {
        // Iterates the catalog rather than the set, so a table name that is not in the catalog
        // gets no edits.
        foreach (var t in ClayCatalog.All)
        {
            // Catalog tables the project lacks are skipped, so no edit names a table that does not
            // exist.
            if (!tables.Contains(t.Name))
                continue;
            foreach (var c in t.Columns)
            {
                // Identifier columns are hidden: any name ending in " Key" (an ordinal,
                // case-sensitive match) and the named ID columns. Company RUT counts as an
                // identifier everywhere except in Clay Companies, where it stays visible.
                var id = c.Name.EndsWith(" Key", StringComparison.Ordinal) || c.Name is "Parent Code" or "Entry ID" or "DTE ID"
                         || c.Name == "Movement ID" || c.Name == "Asset ID" || (c.Name == "Company RUT" && t.Name != "Clay Companies");
                // Counter and code columns are formatted "0" without thousands separators. For
                // example, a Whole column "Year" gets Format "0", SummarizeBy "none" and Hidden
                // left null. A Number column "Debit" gets Format Money and nothing else.
                var count = c.Name is "Level" or "SII Code" or "Year" or "Month Number" or "Credit Days" or "Useful Life Months"
                         or "Tax Useful Life Months" or "Inventory Number" or "Sign" or "Bucket Order";
                // Format and summarisation apply only to Number and Whole columns. For other kinds
                // both stay null.
                var e = new ColumnEdit(t.Name, c.Name)
                {
                    Hidden = id ? true : null,
                    Format = c.Kind is ClayKind.Number or ClayKind.Whole ? count ? "0" : Money : null,
                    // Identifiers and counters such as years make no sense summed.
                    SummarizeBy = c.Kind is ClayKind.Number or ClayKind.Whole ? (id || count ? "none" : null) : null,
                };
                // An edit is yielded only if it sets at least one property. A text column that is
                // not an identifier, for instance, produces all three values null and yields
                // nothing.
                if (e.Hidden is not null || e.Format is not null || e.SummarizeBy is not null)
                    yield return e;
            }
        }
        // Sorting Month Name by Month makes the months appear in calendar order instead of
        // alphabetical order.
        if (tables.Contains("Clay Date"))
        {
            yield return new ColumnEdit("Clay Date", "Month Name") { SortBy = "Month" };
        }
        if (tables.Contains("Clay Ageing"))
        {
            // Sorting Bucket by Bucket Order keeps the age buckets in order. The "Overdue over 90
            // Days" measure also relies on this order through Bucket Order >= 4.
            yield return new ColumnEdit("Clay Ageing", "Bucket") { SortBy = "Bucket Order" };
        }
    }

    /// <summary>
    /// What Write wrote: the tables, and how many relationships and measures.
    /// </summary>
    public sealed record Written(IReadOnlyList<string> Tables, int Relationships, int Measures);

    /// <summary>
    /// Writes the archive's expressions and the given tables into the "Clay" group, then the column polish, relationships
    /// and measures over every catalog table the project has. Nothing is removed, so a re-run brings everything into line.
    /// </summary>
    public static Written Write(StudioProject project, string address, IReadOnlyList<string> companies, DateOnly from,
                                IReadOnlyList<ClayTable> tables)
    {
        // The tables' Ms read from the project's archive, which a project kept working in Power BI does not have:
        // better a clear refusal than a model that does not load.
        if (project.IsPowerBiProject)
            throw new InvalidOperationException(
                "This is a Power BI project kept working in Power BI: DalvoNex writes an TorbeRex model (its M reads closed months "
                + "from the project's archive, which Power BI Desktop does not have). Make an TorbeRex project (New project, or "
                + "Import from Power BI) and load Clay there.");

        // Expressions are written before the tables because, according to the refusal above, the
        // tables' M reads from the archive. Address, companies and start date end up in the
        // project, where ReadParameters later reads them back.
        foreach (var (name, text) in ClayCatalog.Expressions(address, companies, from))
            project.WriteExpression(name, text, ClayCatalog.Group);
        // The set uses case-insensitive matching, so a project table whose name differs from the
        // catalog only in case still counts. Every later step is gated on this set.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each given table is written, grouped, described and recorded as present, one table at a
        // time.
        foreach (var t in tables)
        {
            // The generated M is parsed back into a query definition. If parsing returns null the
            // method throws, and any expressions and earlier tables already written stay in the
            // project.
            var query = QueryDefinition.ParseM(t.Name, t.M())
                        ?? throw new InvalidOperationException(t.Name + "'s M could not be read back as a query.");
            // The result columns come from the table's own column list, with each ClayKind mapped
            // to a type by ClayCatalog.DuckType.
            project.WriteTable(query, t.Columns.Select(c => new ResultColumn(c.Name, ClayCatalog.DuckType(c.Kind))).ToList());
            // Putting the table in the Clay group places it beside the expressions written above.
            project.SetQueryGroup(t.Name, ClayCatalog.Group);
            project.SetTable(t.Name, description: t.Description);
            names.Add(t.Name);
        }
        // Catalog tables another query already made count too: the model is finished over them, not copied over them.
        foreach (var t in ClayCatalog.All)
            if (project.TableExists(t.Name))
                names.Add(t.Name);
        // Column edits run only after every table has been written and collected, so edits reach
        // tables made by other queries as well.
        foreach (var c in ColumnEdits(names))
            project.SetColumn(c);
        // Clay Date is marked as the date table only when it is present. The DATESYTD measures
        // depend on it.
        if (names.Contains("Clay Date"))
            project.MarkAsDateTable("Clay Date", "Date");
        // Counts only the relationships actually set, not the length of the full list.
        var rels = 0;
        // Both ends must be present. Without Clay Cost Centres, for example, the three cost-centre
        // links are skipped and the rest are still set.
        foreach (var r in Relationships.Where(r => names.Contains(r.FromTable) && names.Contains(r.ToTable)))
        {
            // Write's summary states that nothing is removed, so each re-run sets these same
            // relationships again.
            project.SetRelationship(r);
            rels++;
        }
        // Counts only the measures actually set.
        var measures = 0;
        // Every table in a measure's reads list must be present. If Clay Date is missing, "Closing
        // Balance" and the other year-to-date measures are skipped, while "Debits" is still set.
        foreach (var m in Measures.Where(m => m.Reads.All(names.Contains)))
        {
            // The reads list is used only as the gate above and is not passed on to the project.
            project.SetMeasure(new MeasureEdit(m.Table, m.Name, m.Dax, m.Format, m.Folder, m.Description));
            measures++;
        }
        // Tables lists only the tables passed in. The two counts, however, cover everything set
        // over all present catalog tables.
        return new Written(tables.Select(t => t.Name).ToList(), rels, measures);
    }

    /// <summary>The address, company list and start date the archive was last written with, if it has been written; the
    /// start date falls back to January 1 of last year.</summary>
    public static (string Address, List<string> Companies, DateOnly From)? ReadParameters(StudioProject project)
    {
        // Query names are matched case-insensitively. Under that comparer ToDictionary throws if
        // two queries have names that differ only in case.
        var queries = project.ReadQueries().ToDictionary(e => e.Name, e => e.Text, StringComparer.OrdinalIgnoreCase);
        // Both the address and the companies query must exist. Without either one the result is
        // null, which means the archive has not been written.
        if (!queries.TryGetValue("ClayAddress", out var address) || !queries.TryGetValue("ClayCompanies", out var companies))
            return null;
        // The default start is January 1 of the year before the local current year. It is kept
        // when ClayFrom is missing or has no #date(...) literal.
        var from = new DateOnly(DateTime.Today.Year - 1, 1, 1);
        // The first #date(y, m, d) in the text supplies the start date, with spaces allowed after
        // the commas. Digits that overflow an int, or a month or day out of range, make int.Parse
        // or the DateOnly constructor throw instead of falling back.
        if (queries.TryGetValue("ClayFrom", out var start) && Regex.Match(start, @"#date\((\d+),\s*(\d+),\s*(\d+)\)") is { Success: true } d)
            from = new DateOnly(int.Parse(d.Groups[1].Value), int.Parse(d.Groups[2].Value), int.Parse(d.Groups[3].Value));
        // Each query's text is reduced to its first string literal, with doubled quotes unescaped.
        // A query with no complete literal gives null.
        var a = FirstString(address); var c = FirstString(companies);
        // The companies text is split on commas, with entries trimmed and empty ones dropped: " A,
        // ,B" becomes ["A", "B"].
        return a is null || c is null
            ? null
            : (a, c.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(), from);
    }

    /// <summary>The first double-quoted text in an M expression, its quotes doubled, the way M's literals escape: the
    /// archive address, or the companies text.</summary>
    internal static string? FirstString(string m)
    {
        // The first double quote anywhere in the text opens the literal. Text with no quote has no
        // literal.
        var i = m.IndexOf('"');
        if (i < 0)
            return null;
        var s = new StringBuilder();
        // Scanning starts just after the opening quote and copies characters until an unescaped
        // quote closes the literal.
        for (var j = i + 1; j < m.Length; j++)
        {
            if (m[j] == '"')
            {
                // A quote followed by another quote is M's escape for a single quote character.
                // One quote is appended and the index moves past the second, so the text "a""b"
                // yields a"b.
                if (j + 1 < m.Length && m[j + 1] == '"')
                {
                    s.Append('"'); j++;
                }
                else
                    return s.ToString();
            }
            else
                s.Append(m[j]);
        }
        // The text ended before any closing quote, so no complete literal exists.
        return null;
    }
}
