/*
 * Describes each Clay table once as data and turns the shared pieces into Power Query M text.
 * Expressions yields the parameter queries and the helper functions that table Sources call:
 * ClayGet reads one response, ClayPages follows next_offset until has_more is false, and
 * ClayMonthlyFor reads each month from its archived file or, failing that, from the API with that
 * month's two date filters. The archived path rut/dataset/yyyy-MM.json is the one
 * ClayArchive.MonthFile writes, so the two must change together. Resolve picks the tables to load
 * and adds what their Needs name, and MType and DuckType map one kind to both type systems.
 */
namespace TorbeRex.DalvoNex;

/// <summary>
/// The tables the Clay connector loads, described once: each column's name,
/// its Power Query M expression and its kind, from which the M and DuckDB
/// types follow.
///
/// The paths follow Clay's API: companies are listed in `Clay Companies`, and
/// every other endpoint that takes a `company_rut` is read once per company —
/// the generated M loops over `ClayCompanyList`.
/// </summary>
public static class ClayCatalog
{
    /// <summary>The group every table's name starts with.</summary>
    public const string Group = "Clay";

    /// <summary>The public API address.</summary>
    public const string DefaultAddress = "https://api.clay.cl";

    /// <summary>
    /// Where the monthly windows are archived, under the project; a month with
    /// a file there is read from it instead of the API.
    /// </summary>
    public const string ArchiveFolder = ".torberex/clay";

    /// <summary>The years from ClayFrom's to this one, as an M list.</summary>
    private const string Years = "{Date.Year(ClayFrom)..Date.Year(Date.From(DateTime.LocalNow()))}";

    /// <summary>One quoted M text literal.</summary>
    public static string Str(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>An M field name, quoted as #"..." when it is not a plain identifier.</summary>
    public static string Field(string name) =>
        name.All(ch => char.IsLetterOrDigit(ch) || ch == '_') && !char.IsDigit(name[0])
            ? name
            : "#\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>A column's M type.</summary>
    public static string MType(ClayKind k) => k switch
    {
        ClayKind.Text => "type text",
        ClayKind.Date => "type date",
        ClayKind.Whole => "Int64.Type",
        ClayKind.Number => "type number",
        _ => "type logical",
    };

    /// <summary>A column's DuckDB type.</summary>
    public static string DuckType(ClayKind k) => k switch
    {
        ClayKind.Text => "VARCHAR",
        ClayKind.Date => "DATE",
        ClayKind.Whole => "BIGINT",
        ClayKind.Number => "DOUBLE",
        _ => "BOOLEAN",
    };

    /// <summary>The date of an ISO date or timestamp, null when it is missing.</summary>
    private static string D(string x) => $"(if {x} = null then null else Date.FromText(Text.Start({x}, 10)))";

    /// <summary>A `DD-MM-YYYY` date, which is how Clay writes a match's dates.</summary>
    private static string Dmy(string x) =>
        $"(if {x} = null then null else #date(Number.From(Text.End({x}, 4)), Number.From(Text.Middle({x}, 3, 2)), Number.From(Text.Start({x}, 2))))";

    /// <summary>A field read that falls back to null when Clay omitted it.</summary>
    private static string F(string r, string name) => $"Record.FieldOrDefault({r}, \"{name}\")";

    /// <summary>
    /// Shorthand for a ClayColumn with Text as the default kind, so only typed columns pass one.
    /// Every column's M reads the current row as r, one of the records its table's Source yields; a
    /// bare r[name] raises an M error when that field is absent, whereas F gives null instead, and
    /// D and Dmy also turn a null into a null date.
    /// </summary>
    private static ClayColumn C(string name, string m, ClayKind kind = ClayKind.Text) => new(name, m, kind);

    /// <summary>
    /// The three parameters (the address without its trailing slash, the
    /// companies and the first date) and the shared queries the tables' M
    /// calls: the archive folder, the requests, the paging and the loops over
    /// months and companies.
    /// </summary>
    public static IReadOnlyList<(string Name, string Expression)> Expressions(
        string address, IEnumerable<string> companies, DateOnly from) => new[]
    {
        ("ClayAddress", Str(address.TrimEnd('/')) + " meta [IsParameterQuery=true, Type=\"Text\", IsParameterQueryRequired=true]"),
        ("ClayCompanies",
            Str(string.Join(",", companies)) + " meta [IsParameterQuery=true, Type=\"Text\", IsParameterQueryRequired=true]"),
        ("ClayFrom", $"#date({from.Year}, {from.Month}, {from.Day}) meta [IsParameterQuery=true, Type=\"Date\", IsParameterQueryRequired=true]"),
        ("ClayArchive", Str("${PROJECT_DIR}/" + ArchiveFolder)),
        // One request, asking for JSON: Data is the response's `data`.
        ("ClayGet",
            "(path as text, query as record) as record =>\n" +
            "    let\n" +
            "        Response = Web.Contents(ClayAddress, [RelativePath = path, Query = query, Headers = [Accept = \"application/json\"]]),\n" +
            "        Body = Json.Document(Response)\n" +
            "    in\n" +
            "        Body[data]"),
        // Every page, because Clay pages explicitly: `limit` and
        // `pagination.next_offset`.
        ("ClayPages",
            "(path as text, query as record) as list =>\n" +
            "    let\n" +
            "        Limit = Record.FieldOrDefault(query, \"limit\", \"500\"),\n" +
            "        Pages = List.Generate(\n" +
            "            () => ClayGet(path, query & [limit = Limit, offset = \"0\"]),\n" +
            "            each _ <> null,\n" +
            "            each if [pagination][has_more] then ClayGet(path, query & [limit = Limit, offset = Text.From([pagination][next_offset])]) else null,\n" +
            "            each [items])\n" +
            "    in\n" +
            "        List.Combine(Pages)"),
        ("ClayDateText",
            "(d as date) as text =>\n" +
            "    Text.From(Date.Year(d)) & \"-\" & Text.PadStart(Text.From(Date.Month(d)), 2, \"0\") & \"-\" & Text.PadStart(Text.From(Date.Day(d)), 2, \"0\")"),
        ("ClayCompanyList", $"List.Select(List.Transform(Text.Split(ClayCompanies, \",\"), Text.Trim), each _ <> \"\")"),
        // A window per month, from ClayFrom's month to this one.
        ("ClayMonths",
            "let\n" +
            "    Today = Date.From(DateTime.LocalNow()),\n" +
            "    First = Date.StartOfMonth(ClayFrom)\n" +
            "in\n" +
            "    List.Generate(() => First, each _ <= Today, each Date.AddMonths(_, 1))"),
        // One company, month by month: a month's archived file, named by the
        // month, when there is one, else the API for that month's window.
        ("ClayMonthlyFor",
            "(rut as text, dataset as text, path as text, query as record, fromName as text, toName as text) as list =>\n" +
            "    List.Combine(List.Transform(ClayMonths, (month) =>\n" +
            "        let\n" +
            "            File = ClayArchive & \"/\" & rut & \"/\" & dataset & \"/\" & Text.Start(ClayDateText(month), 7) & \".json\",\n" +
            "            Archived = try Json.Document(File.Contents(File)) otherwise null,\n" +
            "            Window = Record.FromList({ClayDateText(month), ClayDateText(Date.EndOfMonth(month))}, {fromName, toName}),\n" +
            "            Items = if Archived <> null then Archived else ClayPages(path, query & [company_rut = rut] & Window)\n" +
            "        in\n" +
            "            List.Transform(Items, (r) => r & [company_rut = rut])))"),
        ("ClayMonthly",
            "(dataset as text, path as text, query as record, fromName as text, toName as text) as list =>\n" +
            "    List.Combine(List.Transform(ClayCompanyList, (rut) => ClayMonthlyFor(rut, dataset, path, query, fromName, toName)))"),
        // Every endpoint but GET /v2/companies takes `company_rut`, so it is
        // read once per company.
        ("ClayEach",
            "(path as text, query as record) as list =>\n" +
            "    List.Combine(List.Transform(ClayCompanyList, (rut) =>\n" +
            "        List.Transform(ClayPages(path, query & [company_rut = rut]), (r) => r & [company_rut = rut])))"),
    };

    // Clay nests both party objects in a DTE; the counterpart is the issuer of
    // a received one and the receiver of an issued one.
    private static string Counterpart(string r) => $"(if {r}[is_received] then {r}[issuer] else {r}[receiver])";

    /// <summary>The age bucket's label on the table, in day order.</summary>
    public static IReadOnlyList<string> BucketLabels =>
        Buckets.Select(b => b.Label).ToList();

    /// <summary>`/v2/counterparts/aging`'s buckets; the column's order and labels follow it.</summary>
    private static readonly (string Column, string Label)[] Buckets =
    {
        ("por_vencer", "Not due"),
        ("days_0_30", "1-30"),
        ("days_31_60", "31-60"),
        ("days_61_90", "61-90"),
        ("days_91_120", "91-120"),
        ("days_121_150", "121-150"),
        ("days_151_180", "151-180"),
        ("days_180_plus", "180+"),
    };

    /// <summary>
    /// Every bank account of every company, read month by month, each account
    /// archived in its own folder under the dataset.
    /// </summary>
    private static string PerBankAccount(string dataset, string path) =>
        $"List.Combine(List.Transform(ClayCompanyList, (rut) =>\n" +
        $"    List.Combine(List.Transform(ClayPages(\"v2/bank-accounts/accounts\", [company_rut = rut]), (a) =>\n" +
        $"        List.Transform(ClayMonthlyFor(rut, \"{dataset}/\" & a[account_number], \"{path}\", [account_number = a[account_number]], \"date_from\", \"date_to\"), (r) => r & [account = a[account_number]])))))";

    /// <summary>Every table the connector knows, the cost centres last.</summary>
    public static IEnumerable<ClayTable> All => Tables.Append(CostCentres);

    /// <summary>A table as the user named it: by its name, its title, or its name without the Group.</summary>
    public static ClayTable? Find(string name) => All.FirstOrDefault(t =>
        t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        t.Title.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        t.Name.Equals($"{Group} {name}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The tables to load: the chosen ones plus the companies, the chart of
    /// accounts and the calendar, plus what those lean on. Null chooses the
    /// defaults.
    /// </summary>
    public static List<ClayTable> Resolve(IEnumerable<string>? chosen)
    {
        // Companies, Accounts and Date are seeded first, so they are loaded whatever is chosen,
        // even when chosen is an empty list. The set ignores case, so a name reached twice, as a
        // choice and again as a Need or in another casing, is kept once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Clay Companies", "Clay Accounts", "Clay Date" };
        // A null list means the tables whose Default is set; a non-null list replaces those
        // defaults rather than adding to them, so passing just "Ledger" loads Ledger plus the
        // three seeded tables and whatever their Needs add.
        foreach (var n in chosen ?? All.Where(t => t.Default).Select(t => t.Name))
        {
            // Find tries the full name, the title and the name with the Clay group prefixed,
            // ignoring case, and takes the first match in All order: "ledger" matches "Clay
            // Ledger" through the third test, and "Tax documents (DTE)" matches through the title.
            // An unknown name stops the whole resolve with an ArgumentException that lists every
            // table name, so no partial list is returned.
            var t = Find(n)
                ?? throw new ArgumentException($"DalvoNex has no table '{n}'. Its tables: {string.Join(", ", All.Select(x => x.Name))}.");
            // The canonical Name is stored, not the user's text, so "dte" and "Clay DTE" land on
            // the same entry, and the final filter against t.Name finds it; storing "dte" would
            // match no table there.
            names.Add(t.Name);
        }
        // Needs are closed transitively: passes repeat until one adds no new name. The loop ends
        // because names only grows and All and every Needs list are finite, so after some pass
        // nothing new can be inserted.
        bool grew;
        // Choosing only Cost Centres: the first pass sees it among the four tables present and
        // adds Clay Results and Clay Payroll, so grew is true; the second pass visits those two,
        // which set no Needs, adds nothing and stops. Choosing Bank Movements adds Clay Bank
        // Accounts in the same way.
        do
        {
            // Reset each pass, so only an Add that actually inserts a name during this pass calls
            // for another one; the |= below, unlike ||, keeps every Add running instead of
            // stopping at the first true.
            grew = false;
            // ToList fixes this pass's tables before any Need is added; tables a pass brings in
            // are visited on the next one. A Need that names no table still enters the set, but
            // the final filter drops it, and a null Needs counts as empty.
            foreach (var t in All.Where(t => names.Contains(t.Name)).ToList())
                foreach (var need in t.Needs ?? Array.Empty<string>())
                    grew |= names.Add(need);
        } while (grew);
        // The result follows All's order, Tables then Cost Centres, not the order chosen, and
        // holds each table once. Cost Centres' Source refers to Clay Results and Clay Payroll by
        // their table names, and those two always come earlier in this list.
        return All.Where(t => names.Contains(t.Name)).ToList();
    }

    /// <summary>The function parameters, as the expressions and the M use them.</summary>
    public static readonly string[] ParameterNames = { "ClayAddress", "ClayCompanies", "ClayFrom" };

    /// <summary>
    /// Each entry's Source is M that yields a list of records, which its Columns read as r. Keys
    /// joined across tables are built as company RUT, a bar and an identifier, such as Account Key
    /// in Accounts, Ledger, Trial Balance, Results and Fixed Assets. Tables with a Monthly spec
    /// call ClayMonthly or PerBankAccount with the same dataset, path and date-filter names that
    /// ClayArchive.SyncAsync uses to write the month files; if the two disagree, the M finds no
    /// file and reads every month from the API. Trial Balance, Results and Payroll read a year at a
    /// time over Years and have no archive.
    /// </summary>
    public static readonly IReadOnlyList<ClayTable> Tables = new[]
    {
        new ClayTable(
            Name: $"{Group} Companies",
            Title: "Companies",
            Description: "The companies chosen (GET /v2/companies): RUT, name, giro, tax regime.",
            Source: $"List.Select(ClayPages(\"v2/companies\", []), each List.Contains(ClayCompanyList, [rut]))",
            Columns: new[]
            {
                C("Company RUT", "r[rut]"),
                C("Company", "r[name]"),
                C("Legal Name", F("r", "real_name")),
                C("RUT", "r[rut] & \"-\" & r[dv]"),
                C("Giro", F("r", "giro")),
                C("Tax Regime", F("r", "regimen_tributario")),
                C("Accountant", F("r", "contador")),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Accounts",
            Title: "Chart of accounts",
            Description: "Each company's chart of accounts (GET /v2/accounting/chart-of-accounts): the four levels, " +
                "the parent, the balance sheet's classification and the income statement's category of each account.",
            // Each account carries the names of its level 1 to 3 ancestors, found
            // by company and the code cut at its dots, and the first name its
            // code has in any company.
            Source: "let\n" +
               "    Items = ClayEach(\"v2/accounting/chart-of-accounts\", []),\n" +
               "    Keys = List.Transform(Items, each [company_rut] & \"|\" & [code]),\n" +
               "    Names = Record.FromList(List.Transform(Items, each [name]), Keys),\n" +
               "    ByCode = Record.FromList(List.Transform(List.Distinct(List.Transform(Items, each [code])), (c) => List.First(List.Select(Items, each [code] = c))[name]), List.Distinct(List.Transform(Items, each [code]))),\n" +
               "    Results = Record.FromList(List.Transform(Items, each Record.FieldOrDefault(_, \"subcategory\", Record.FieldOrDefault(_, \"result_category\"))), Keys),\n" +
               "    Classes = Record.FromList(List.Transform(Items, each Record.FieldOrDefault(_, \"classified_category\")), Keys),\n" +
               "    Up = (code as text, level as number) as text => Text.Combine(List.FirstN(Text.Split(code, \".\"), level), \".\")\n" +
               "in\n" +
               "    List.Transform(Items, (r) => r & [\n" +
               "        parent = if r[level] = 1 then null else Up(r[code], r[level] - 1),\n" +
               "        shown = Record.Field(ByCode, r[code]),\n" +
               "        l1 = Record.FieldOrDefault(Names, r[company_rut] & \"|\" & Up(r[code], 1)),\n" +
               "        l2 = if r[level] >= 2 then Record.FieldOrDefault(Names, r[company_rut] & \"|\" & Up(r[code], 2)) else null,\n" +
               "        l3 = if r[level] >= 3 then Record.FieldOrDefault(Names, r[company_rut] & \"|\" & Up(r[code], 3)) else null,\n" +
               "        result = if r[level] >= 3 then Record.FieldOrDefault(Results, r[company_rut] & \"|\" & Up(r[code], 3)) else null,\n" +
               "        class = if r[level] >= 2 then Record.FieldOrDefault(Classes, r[company_rut] & \"|\" & Up(r[code], 2)) else null])",
            Columns: new[]
            {
                C("Account Key", "r[company_rut] & \"|\" & r[code]"),
                C("Company RUT", "r[company_rut]"),
                C("Account Code", "r[code]"),
                C("Account Name", "r[name]"),
                C("Account", "r[code] & \" \" & r[name]"),
                C("Statement Name", "r[shown]"),
                C("Parent Code", "r[parent]"),
                C("Level", "r[level]", ClayKind.Whole),
                C("Group", "r[l1]"),
                C("Subgroup", "r[l2]"),
                C("Heading", "r[l3]"),
                C("Statement", "if Text.Start(r[code], 1) = \"1\" or Text.Start(r[code], 1) = \"2\" then \"Balance\" else \"Result\""),
                C("Section", "{\"Assets\", \"Liabilities and Equity\", \"Costs and Expenses\", \"Income\"}{Number.From(Text.Start(r[code], 1)) - 1}"),
                C("Classified Category", "r[class]"),
                C("Result Category", "r[result]"),
                C("Account Type", F("r", "type")),
                C("Is Bridge", F("r", "is_bridge"), ClayKind.Logical),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Ledger",
            Title: "Ledger (Libro Diario)",
            Description: "Every move of every entry, month by month (GET /v2/accounting/daily-book): account, date, " +
                "debit, credit, and the document and counterpart behind it. Each year opens with its apertura entry.",
            Source: $"ClayMonthly(\"daily-book\", \"v2/accounting/daily-book\", [], \"accounting_date_from\", \"accounting_date_to\")",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Entry ID", "r[entry_id]"),
                C("Entry", F("r", "entry_number")),
                C("Account Key", "r[company_rut] & \"|\" & Text.BeforeDelimiter(r[account], \" \")"),
                C("Account Code", "Text.BeforeDelimiter(r[account], \" \")"),
                C("Date", D("r[accounted_at]"), ClayKind.Date),
                C("Debit", "r[debit]", ClayKind.Whole),
                C("Credit", "r[credit]", ClayKind.Whole),
                C("Amount", "r[debit] - r[credit]", ClayKind.Whole),
                C("Event", F("r", "event")),
                C("Folio", F("r", "folio")),
                C("Document", F("r", "obligation")),
                C("Counterpart", F("r", "counterpart")),
                C("Counterpart RUT", F("r", "rut")),
                C("Details", F("r", "details")),
                C("Created By", F("r", "created_by")),
            },
            Monthly: new[] { new ClayMonthly("daily-book", "v2/accounting/daily-book", "accounting_date_from", "accounting_date_to") }),
        new ClayTable(
            Name: $"{Group} DTE",
            Title: "Tax documents (DTE)",
            Description: "The electronic tax documents issued and received, month by month (GET /v2/obligations/dte): " +
                "facturas, boletas, notas de crédito and débito with their SII code, net, VAT, total, due date and what is still unpaid.",
            Source: $"ClayMonthly(\"dte\", \"v2/obligations/dte\", [], \"date_from\", \"date_to\")",
            Columns: new[]
            {
                C("DTE ID", "r[id]"),
                C("Company RUT", "r[company_rut]"),
                C("Direction", "if r[is_received] then \"Received\" else \"Issued\""),
                C("SII Code", "r[sii_code]", ClayKind.Whole),
                C("Document Type", "r[type]"),
                C("Folio", "r[number]"),
                C("Issue Date", D("r[issue_date]"), ClayKind.Date),
                C("Counterpart Key", $"r[company_rut] & \"|\" & {Counterpart("r")}[rut]"),
                C("Counterpart RUT", $"{Counterpart("r")}[rut] & \"-\" & {Counterpart("r")}[dv]"),
                C("Counterpart", $"{Counterpart("r")}[company_name]"),
                C("Net", "r[total][net]", ClayKind.Whole),
                C("Exempt", "r[total][exempt]", ClayKind.Whole),
                C("VAT", "r[total][vat]", ClayKind.Whole),
                C("Total", "r[total][total]", ClayKind.Whole),
                // A credit note (SII code 61) counts negative.
                C("Sign", "if r[sii_code] = 61 then -1 else 1", ClayKind.Whole),
                C("Signed Net", "(r[total][net] + r[total][exempt]) * (if r[sii_code] = 61 then -1 else 1)", ClayKind.Whole),
                C("Signed VAT", "r[total][vat] * (if r[sii_code] = 61 then -1 else 1)", ClayKind.Whole),
                C("Signed Total", "r[total][total] * (if r[sii_code] = 61 then -1 else 1)", ClayKind.Whole),
                C("Outstanding", "r[outstanding_balance]", ClayKind.Whole),
                C("Is Paid", "r[is_paid]", ClayKind.Logical),
                C("Due Date", D("(if List.IsEmpty(Record.FieldOrDefault(r, \"payment_info\", {})) then null else r[payment_info]{0}[due_date])"), ClayKind.Date),
                C("Accounted", F("r", "accounted_ok"), ClayKind.Logical),
                C("Reception", "(if Record.FieldOrDefault(r, \"recepcion\") = null then null else r[recepcion][estado])"),
            },
            Monthly: new[] { new ClayMonthly("dte", "v2/obligations/dte", "date_from", "date_to") }),
        new ClayTable(
            Name: $"{Group} Honorarios",
            Title: "Boletas de honorarios",
            Description: "The boletas de honorarios, month by month (GET /v2/obligations/honorarios): gross, retention and what is still unpaid.",
            Source: $"ClayMonthly(\"honorarios\", \"v2/obligations/honorarios\", [], \"date_from\", \"date_to\")",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Number", "r[number]"),
                C("Date", D("r[date]"), ClayKind.Date),
                C("Status", F("r", "status")),
                C("Direction", "if r[receiver][rut] = r[company_rut] then \"Received\" else \"Issued\""),
                C("Issuer RUT", "r[issuer][rut] & \"-\" & r[issuer][dv]"),
                C("Issuer", "r[issuer][company_name]"),
                C("Receiver", "r[receiver][company_name]"),
                C("Gross", "r[total][gross_amount]", ClayKind.Whole),
                C("Retention", "r[total][tax]", ClayKind.Whole),
                C("Net", "r[total][gross_amount] - r[total][tax]", ClayKind.Whole),
                C("Outstanding", "r[outstanding_balance]", ClayKind.Whole),
            },
            Monthly: new[] { new ClayMonthly("honorarios", "v2/obligations/honorarios", "date_from", "date_to") }),
        new ClayTable(
            Name: $"{Group} Counterparts",
            Title: "Customers and suppliers",
            Description: "Each company's customers and suppliers (GET /v2/counterparts): RUT, name, giro, credit days, " +
                "average days to pay and the debt in arrears.",
            Source: "ClayEach(\"v2/counterparts\", [])",
            Columns: new[]
            {
                C("Counterpart Key", "r[company_rut] & \"|\" & r[company][rut]"),
                C("Company RUT", "r[company_rut]"),
                C("Counterpart RUT", "r[company][rut] & \"-\" & r[company][dv]"),
                C("Counterpart", "r[company][name]"),
                C("Giro", F("r[company]", "giro")),
                C("Client Category", F("r[company]", "client_category")),
                C("Credit Days", F("r[company]", "payingdate"), ClayKind.Whole),
                C("City", F("r[company]", "city")),
                C("Is Client", "r[is_client]", ClayKind.Logical),
                C("Is Provider", "r[is_provider]", ClayKind.Logical),
                C("Average Payable Days", F("r", "average_payable_days"), ClayKind.Number),
                C("Debt", "(if Record.FieldOrDefault(r, \"client_debt\") = null then null else r[client_debt][amount_total])", ClayKind.Whole),
                C("Pending Documents", "(if Record.FieldOrDefault(r, \"client_debt\") = null then null else r[client_debt][doc_total])", ClayKind.Whole),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Ageing",
            Title: "Receivables and payables ageing",
            Description: "What customers owe and what is owed to suppliers today, by counterpart and age bucket " +
                "(GET /v2/counterparts/aging, is_client true and false): not due, 1-30 ... 180+ days past due.",
            Source: $"let\n    Buckets = {{{string.Join(", ", Buckets.Select((b, i) => $"{{{Str(b.Column)}, {Str(b.Label)}, {i}}}"))}}},\n    Side = (isClient as logical) => List.Combine(List.Transform(ClayEach(\"v2/counterparts/aging\", [is_client = if isClient then \"true\" else \"false\"]), (r) =>\n        List.Transform(List.Select(Buckets, (b) => Record.Field(r[aging], b{{0}}) <> 0), (b) =>\n            [company_rut = r[company_rut], company = r[company], side = if isClient then \"Receivable\" else \"Payable\", bucket = b{{1}}, order = b{{2}}, amount = Record.Field(r[aging], b{{0}})])))\nin\n    Side(true) & Side(false)",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Side", "r[side]"),
                C("Counterpart Key", "r[company_rut] & \"|\" & r[company][rut]"),
                C("Counterpart", "r[company][name]"),
                C("Bucket", "r[bucket]"),
                C("Bucket Order", "r[order]", ClayKind.Whole),
                C("Amount", "r[amount]", ClayKind.Whole),
                C("As Of", "Date.From(DateTime.LocalNow())", ClayKind.Date),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Bank Accounts",
            Title: "Bank accounts",
            Description: "Each company's bank accounts (GET /v2/bank-accounts/accounts): bank, number, type, currency and today's balance.",
            Source: "ClayEach(\"v2/bank-accounts/accounts\", [])",
            Columns: new[]
            {
                C("Bank Account Key", "r[company_rut] & \"|\" & r[account_number]"),
                C("Company RUT", "r[company_rut]"),
                C("Account Number", "r[account_number]"),
                C("Bank", "r[bank_name]"),
                C("Bank Account", "r[bank_name] & \" \" & r[account_number]"),
                C("Account Type", F("r", "account_type")),
                C("Currency", F("r", "currency")),
                C("Current Balance", "r[current_balance]", ClayKind.Number),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Bank Balances",
            Title: "Daily bank balances",
            Description: $"Each bank account's balance at the end of each day, month by month (GET /v2/bank-accounts/balances).",
            Source: PerBankAccount("bank-balances", "v2/bank-accounts/balances"),
            Columns: new[]
            {
                C("Bank Account Key", "r[company_rut] & \"|\" & r[account]"),
                C("Company RUT", "r[company_rut]"),
                C("Account Number", "r[account]"),
                C("Date", "Date.FromText(Text.Start(r[date], 10))", ClayKind.Date),
                C("Balance", "r[accounting_balance]", ClayKind.Number),
                C("Available Balance", "r[available_balance]", ClayKind.Number),
                C("Overdraft", F("r", "overdraft_balance"), ClayKind.Number),
            },
            Monthly: new[] { new ClayMonthly("bank-balances", "v2/bank-accounts/balances", "date_from", "date_to", true) },
            Needs: new[] { "Clay Bank Accounts" }),
        new ClayTable(
            Name: $"{Group} Bank Movements",
            Title: "Bank movements",
            Description: $"Every deposit and charge of each bank account, month by month " +
                $"(GET /v2/bank-accounts/movements), with the documents it is matched to.",
            Source: PerBankAccount("bank-movements", "v2/bank-accounts/movements"),
            Columns: new[]
            {
                C("Movement ID", "r[id]"),
                C("Bank Account Key", "r[company_rut] & \"|\" & r[account]"),
                C("Company RUT", "r[company_rut]"),
                C("Account Number", "r[account]"),
                C("Date", D("r[datetime]"), ClayKind.Date),
                C("Description", F("r", "description")),
                C("Amount", "r[amount]", ClayKind.Number),
                C("Signed Amount", "if r[is_deposit] then r[amount] else -r[amount]", ClayKind.Number),
                C("Is Deposit", "r[is_deposit]", ClayKind.Logical),
                C("Is Paid", F("r", "is_paid"), ClayKind.Logical),
                C("Outstanding", F("r", "outstanding_balance"), ClayKind.Number),
                C("Accounted", F("r", "accounted_ok"), ClayKind.Logical),
                C("Matched Documents", "Text.Combine(List.Transform(Record.FieldOrDefault(r, \"matches\", {}), each Text.From([number])), \", \")"),
            },
            Monthly: new[] { new ClayMonthly("bank-movements", "v2/bank-accounts/movements", "date_from", "date_to", true) },
            Needs: new[] { "Clay Bank Accounts" }),
        new ClayTable(
            Name: $"{Group} Bank Matches",
            Title: "Bank matches",
            Description: "Each match of a bank movement to a tax document, month by month of the movement " +
                "(GET /v2/bank-accounts/matches): the folio, the kind of document, the amount matched.",
            Source: $"ClayMonthly(\"bank-matches\", \"v2/bank-accounts/matches\", [], \"date_from\", \"date_to\")",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Movement ID", "r[movement_id]"),
                C("Movement Date", Dmy("r[movement_date]"), ClayKind.Date),
                C("Match Date", Dmy("Record.FieldOrDefault(r, \"match_date\")"), ClayKind.Date),
                C("Folio", "Text.From(r[folio])"),
                C("Document Type", F("r", "obligation_type")),
                C("Matched Amount", "r[matched_amount]", ClayKind.Number),
                C("Issuer", "(if Record.FieldOrDefault(r, \"issuer\") = null then null else r[issuer][company_name])"),
                C("Receiver", "(if Record.FieldOrDefault(r, \"receiver\") = null then null else r[receiver][company_name])"),
            },
            Monthly: new[] { new ClayMonthly("bank-matches", "v2/bank-accounts/matches", "date_from", "date_to") },
            Default: false),
        new ClayTable(
            Name: $"{Group} Trial Balance",
            Title: "Balance de 8 columnas",
            Description: "Each account's debits, credits, balance and its asset, liability, loss or gain column, " +
                "a year at a time from January 1 (GET /v2/accounting/balance, the tax report): the trial balance as Clay prints it.",
            Source: $"List.Combine(List.Transform(ClayCompanyList, (rut) =>\n" +
               $"    List.Combine(List.Transform({Years}, (y) =>\n" +
               $"        List.Transform(ClayPages(\"v2/accounting/balance\", [company_rut = rut, accounting_date_from = Text.From(y) & \"-01-01\", accounting_date_to = Text.From(y) & \"-12-31\"]), (r) => r & [company_rut = rut, year = y])))))",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Year", "r[year]", ClayKind.Whole),
                // The balance's account is cut at its comma; the ledger's at the space.
                C("Account Key", "r[company_rut] & \"|\" & Text.Trim(Text.BeforeDelimiter(r[account], \",\"))"),
                C("Account Code", "Text.Trim(Text.BeforeDelimiter(r[account], \",\"))"),
                C("Debit", "r[debit]", ClayKind.Number),
                C("Credit", "r[credit]", ClayKind.Number),
                C("Debtor", "r[debtor]", ClayKind.Number),
                C("Creditor", "r[creditor]", ClayKind.Number),
                C("Asset", "r[asset]", ClayKind.Number),
                C("Liability", "r[liability]", ClayKind.Number),
                C("Loss", "r[loss]", ClayKind.Number),
                C("Gain", "r[gain]", ClayKind.Number),
                C("Is Result", "r[is_result]", ClayKind.Logical),
            },
            Monthly: Array.Empty<ClayMonthly>(),
            Default: false),
        new ClayTable(
            Name: $"{Group} Results",
            Title: "Income statement by cost centre",
            Description: "The income statement (EERR) by month, account and cost centre, a year at a time " +
                "(GET /v2/accounting/income-statement, level4, expand_cost_centers).",
            Source: $"List.Combine(List.Transform(ClayCompanyList, (rut) =>\n" +
               $"    List.Combine(List.Transform({Years}, (y) =>\n" +
               $"        List.Transform(ClayPages(\"v2/accounting/income-statement\", [company_rut = rut, year = Text.From(y), level = \"level4\", expand_cost_centers = \"true\"]), (r) => r & [company_rut = rut, year = y])))))",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Date", "#date(r[year], r[month], 1)", ClayKind.Date),
                C("Account Key", "r[company_rut] & \"|\" & Text.BeforeDelimiter(r[account], \" \")"),
                // 4 is "Ingresos"; every other account is a cost.
                C("Account Code", "Text.BeforeDelimiter(r[account], \" \")"),
                C("Category", F("r", "category")),
                C("Section", "if Text.Start(r[account], 1) = \"4\" then \"Income\" else \"Costs\""),
                // A row without `cost_center` falls under "Sin Centro de Costo".
                C("Cost Centre", "Record.FieldOrDefault(r, \"cost_center\", \"Sin Centro de Costo\")"),
                C("Cost Centre Key", "r[company_rut] & \"|\" & Record.FieldOrDefault(r, \"cost_center\", \"Sin Centro de Costo\")"),
                C("Debit", "r[debit]", ClayKind.Whole),
                C("Credit", "r[credit]", ClayKind.Whole),
                C("Balance", "r[balance]", ClayKind.Whole),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Payroll",
            Title: "Payroll cost",
            Description: "Each employee's cost to the company by month (GET /v2/payroll/company-cost, from " +
                "BUK or Talana): gross income, employer contributions, company cost.",
            Source: $"List.Combine(List.Transform(ClayCompanyList, (rut) =>\n" +
               $"    List.Combine(List.Transform({Years}, (y) =>\n" +
               $"        let\n" +
               $"            From = List.Max({{#date(y, 1, 1), Date.StartOfMonth(ClayFrom)}}),\n" +
               $"            To = List.Min({{#date(y, 12, 31), Date.From(DateTime.LocalNow())}}),\n" +
               $"            Data = ClayGet(\"v2/payroll/company-cost\", [company_rut = rut, date_from = ClayDateText(From), date_to = ClayDateText(To)])\n" +
               $"        in\n" +
               $"            List.Combine(List.Transform(Data[data], (e) => List.Transform(e[meses], (m) => m & [company_rut = rut, employee = e])))))))",
            Columns: new[]
            {
                C("Company RUT", "r[company_rut]"),
                C("Employee RUT", "r[employee][rut]"),
                C("Employee", "r[employee][full_name]"),
                C("Role", F("r[employee]", "cargo")),
                C("Area", F("r[employee]", "area_name")),
                C("Cost Centre Key", "r[company_rut] & \"|\" & Record.FieldOrDefault(r[employee], \"area_name\", \"Sin Centro de Costo\")"),
                C("Hire Date", D("Record.FieldOrDefault(r[employee], \"fecha_ingreso\")"), ClayKind.Date),
                C("Date", "Date.FromText(r[periodo])", ClayKind.Date),
                C("Gross Income", "r[income_gross]", ClayKind.Whole),
                C("Employer Contributions", "r[aportes_patronales]", ClayKind.Whole),
                C("Company Cost", "r[gasto_empresa]", ClayKind.Whole),
                C("Net Income", F("r", "income_net"), ClayKind.Whole),
                C("Income Tax", F("r", "income_tax"), ClayKind.Whole),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Fixed Assets",
            Title: "Fixed assets",
            Description: "The fixed assets register (GET /v2/fixed-assets): description, account, purchase and " +
                "activation dates, value, method and useful life.",
            Source: $"ClayEach(\"v2/fixed-assets\", [limit = \"200\"])",
            Columns: new[]
            {
                C("Asset ID", "r[id]"),
                C("Company RUT", "r[company_rut]"),
                C("Inventory Number", "r[inventory_number]", ClayKind.Whole),
                C("Description", "r[description]"),
                C("Account Key", "r[company_rut] & \"|\" & Record.FieldOrDefault(r, \"account_code\", \"\")"),
                C("Purchase Date", D("Record.FieldOrDefault(r, \"purchase_date\")"), ClayKind.Date),
                C("Activation Date", D("Record.FieldOrDefault(r, \"activation_date\")"), ClayKind.Date),
                C("Net Purchase Value", "r[net_purchase_value]", ClayKind.Whole),
                C("Method", F("r", "method")),
                C("Useful Life Months", F("r", "useful_life_financial_months"), ClayKind.Whole),
                C("Tax Useful Life Months", F("r", "useful_life_sii_months"), ClayKind.Whole),
                C("Status", F("r", "status")),
                C("Supplier", F("r", "supplier")),
            },
            Monthly: Array.Empty<ClayMonthly>()),
        new ClayTable(
            Name: $"{Group} Date",
            Title: "Calendar",
            Description: $"A day a row from the first year read to the end of this year: year, quarter, month " +
                $"(Spanish names).",
            Source: $"let\n    First = Date.StartOfYear(ClayFrom),\n    Last = Date.EndOfYear(Date.From(DateTime.LocalNow()))\nin\n    List.Transform(List.Dates(First, Duration.Days(Last - First) + 1, #duration(1, 0, 0, 0)), (d) => [day = d])",
            Columns: new[]
            {
                C("Date", "r[day]", ClayKind.Date),
                C("Year", "Date.Year(r[day])", ClayKind.Whole),
                C("Quarter", "\"T\" & Text.From(Date.QuarterOfYear(r[day]))"),
                C("Month Number", "Date.Month(r[day])", ClayKind.Whole),
                C("Month", "Text.Start(ClayDateText(r[day]), 7)"),
                C("Month Name", "{\"ene\", \"feb\", \"mar\", \"abr\", \"may\", \"jun\", \"jul\", \"ago\", \"sep\", \"oct\", \"nov\", \"dic\"}{Date.Month(r[day]) - 1} & \" \" & Text.From(Date.Year(r[day]))"),
                C("Month Start", "Date.StartOfMonth(r[day])", ClayKind.Date),
            },
            Monthly: Array.Empty<ClayMonthly>()),
    };

    /// <summary>
    /// Cost centres have no endpoint: they are named by the income statement's
    /// cost-centre column and the payroll's areas, so the table is built from
    /// those two tables.
    /// </summary>
    public static readonly ClayTable CostCentres = new(
        Name: $"{Group} Cost Centres",
        Title: "Cost centres",
        Description: "Each company's cost centres, from the income statement by cost centre and the payroll's areas.",
        Source: "let\n" +
           "    FromResults = List.Transform(Table.ToRecords(Table.Distinct(Table.SelectColumns(#\"Clay Results\", {\"Company RUT\", \"Cost Centre\"}))), each [rut = [Company RUT], name = [Cost Centre]]),\n" +
           "    FromPayroll = List.Transform(Table.ToRecords(Table.Distinct(Table.SelectColumns(#\"Clay Payroll\", {\"Company RUT\", \"Area\"}))), each [rut = [Company RUT], name = if [Area] = null then \"Sin Centro de Costo\" else [Area]]),\n" +
           "    All = FromResults & FromPayroll\n" +
           "in\n" +
           "    List.Distinct(All)",
        Columns: new[]
        {
            C("Cost Centre Key", "r[rut] & \"|\" & r[name]"),
            C("Company RUT", "r[rut]"),
            C("Cost Centre", "r[name]"),
        },
        Monthly: Array.Empty<ClayMonthly>(),
        Needs: new[] { "Clay Results", "Clay Payroll" });
}
