namespace TorbeRex.DalvoNex;

/// <summary>
/// One table the connector loads: where its data comes from, the columns it projects and whether it loads by default.
/// It answers one question only: which M query makes it.
/// </summary>
/// <param name="Name">The table's name, for example <c>Clay Ledger</c>.</param>
/// <param name="Default">false = loaded only when chosen.</param>
/// <param name="Needs">The other tables it reads, by Name. null = none declared.</param>
public sealed record ClayTable(
    string Name,
    string Title,
    string Description,
    string Source,                       // a Power Query expression
    IReadOnlyList<ClayColumn> Columns,
    IReadOnlyList<ClayMonthly> Monthly,
    bool Default = true,
    string[]? Needs = null)
{
    /// <summary>
    /// The Power Query (M) query: Source is the table's source, each row is projected into the
    /// declared columns, and the columns then get their declared types.
    /// </summary>
    public string M()
    {
        var sb = new System.Text.StringBuilder("let\n");
        // Indenting every line break in Source by four spaces keeps a multi-line source expression
        // aligned inside the let block.
        sb.Append("    Source = ").Append(Source.Replace("\n", "\n    ")).Append(",\n");
        sb.Append("    Rows = List.Transform(Source, (r) => [\n");
        // The field name is passed through ClayCatalog.Field, so a column name with spaces or
        // symbols still forms a valid record field.
        sb.Append(string.Join(",\n", Columns.Select(c => "        " + ClayCatalog.Field(c.Name) + " = " + c.M)));
        sb.Append("]),\n");
        // Columns are listed in the same order as the record fields, so the column order follows
        // Columns.
        sb.Append("    Table = Table.FromRecords(Rows, {")
          .Append(string.Join(", ", Columns.Select(c => ClayCatalog.Str(c.Name)))).Append("}),\n");
        // Each column's Kind becomes its M type here.
        sb.Append("    #\"Changed Type\" = Table.TransformColumnTypes(Table, {")
          .Append(string.Join(", ", Columns.Select(c => $"{{{ClayCatalog.Str(c.Name)}, {ClayCatalog.MType(c.Kind)}}}"))).Append("})\n");
        sb.Append("in\n    #\"Changed Type\"");
        return sb.ToString();
    }
}
