namespace TorbeRex.DalvoNex;

/// <summary>
/// 「一张表」的描述：数据从哪来、拆哪些列（维度 / 12 个月指标）、默认显不显示。
/// 这里只回答「生成哪条 M 语句」一个问题。
/// </summary>
/// <param name="Name">表名，例如 <c>金蝶_医疗美容_科室线_11</c>。</param>
/// <param name="Default">false = 按需开启。</param>
/// <param name="Needs">用到的数据源清单。null = 没有显式声明。</param>
public sealed record ClayTable(
    string Name,
    string Title,
    string Description,
    string Source,                       // Power Query 表达式
    IReadOnlyList<ClayColumn> Columns,
    IReadOnlyList<ClayMonthly> Monthly,
    bool Default = true,
    string[]? Needs = null)
{
    /// <summary>
    /// 生成 Power Query（M）查询表达式：
    /// 先 let Source = 这张表的数据源，逐行投影成固定列，再按声明的类型收口。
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
