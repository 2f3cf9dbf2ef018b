// A stand-in for TorbeRex Studio's project model: the model lives in one JSON file, model.json, in the project
// folder, saved at each change, so a project opened again reads what an earlier Open wrote.
using TorbeRex.Studio.Core.Queries;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.Studio.Core.Project;

/// <summary>A relationship from a table's column to a lookup table's column.</summary>
public sealed record RelationshipDef(string Name, string FromTable, string FromColumn, string ToTable, string ToColumn);

/// <summary>A change to one column: what is null stays as the model has it.</summary>
public sealed record ColumnEdit(string Table, string Column)
{
    public bool? Hidden { get; init; }
    public string? Format { get; init; }
    public string? SummarizeBy { get; init; }
    public string? SortBy { get; init; }
}

/// <summary>A DAX measure on a table.</summary>
public sealed record MeasureEdit(string Table, string Name, string Expression, string Format, string Folder, string Description);

/// <summary>A shared expression (a parameter or a function) and its query group.</summary>
public sealed record ExpressionDef(string Text, string? Group);

/// <summary>A table: its M, its columns, its group and description.</summary>
public sealed record TableDef(string Text, List<ResultColumn> Columns, string? Group = null, string? Description = null);

/// <summary>Everything model.json holds.</summary>
public sealed class ProjectModel
{
    public Dictionary<string, ExpressionDef> Expressions { get; set; } = [];
    public Dictionary<string, TableDef> Tables { get; set; } = [];
    public Dictionary<string, ColumnEdit> Columns { get; set; } = [];
    public Dictionary<string, string> DateTables { get; set; } = [];
    public Dictionary<string, RelationshipDef> Relationships { get; set; } = [];
    public Dictionary<string, MeasureEdit> Measures { get; set; } = [];
}

/// <summary>A project folder's model.</summary>
public sealed class StudioProject
{
    private readonly string _folder;
    private readonly string _file;

    private StudioProject(string folder)
    {
        _folder = folder;
        _file = Path.Combine(folder, "model.json");
        Model = JsonStore.Read<ProjectModel>(_file) ?? new ProjectModel();
    }

    public static StudioProject Open(string folder) => new(folder);

    public ProjectModel Model { get; }

    public IEnumerable<string> TableNames => Model.Tables.Keys;

    /// <summary>A Power BI project (a *.pbip file in the folder) kept working in Power BI.</summary>
    public bool IsPowerBiProject => Directory.Exists(_folder) && Directory.EnumerateFiles(_folder, "*.pbip").Any();

    public bool TableExists(string name) => Model.Tables.ContainsKey(name);

    public void WriteExpression(string name, string text, string group) => Change(() => Model.Expressions[name] = new(text, group));

    public void WriteTable(QueryDefinition query, IReadOnlyList<ResultColumn> columns) =>
        Change(() => Model.Tables[query.Name] = Model.Tables.TryGetValue(query.Name, out var old)
            ? old with { Text = query.Text, Columns = [.. columns] } : new(query.Text, [.. columns]));

    public void SetQueryGroup(string name, string group) => Change(() =>
    {
        if (Model.Tables.TryGetValue(name, out var t)) Model.Tables[name] = t with { Group = group };
        else if (Model.Expressions.TryGetValue(name, out var e)) Model.Expressions[name] = e with { Group = group };
    });

    public void SetTable(string name, string? description = null) => Change(() =>
    {
        if (Model.Tables.TryGetValue(name, out var t)) Model.Tables[name] = t with { Description = description ?? t.Description };
    });

    public void SetColumn(ColumnEdit edit) => Change(() =>
    {
        var key = $"{edit.Table}[{edit.Column}]";
        Model.Columns[key] = Model.Columns.TryGetValue(key, out var old)
            ? edit with { Hidden = edit.Hidden ?? old.Hidden, Format = edit.Format ?? old.Format, SummarizeBy = edit.SummarizeBy ?? old.SummarizeBy, SortBy = edit.SortBy ?? old.SortBy }
            : edit;
    });

    public void MarkAsDateTable(string table, string column) => Change(() => Model.DateTables[table] = column);

    public void SetRelationship(RelationshipDef relationship) => Change(() => Model.Relationships[relationship.Name] = relationship);

    public void SetMeasure(MeasureEdit measure) => Change(() => Model.Measures[measure.Name] = measure);

    /// <summary>Every query: the shared expressions and the tables' M.</summary>
    public IEnumerable<QueryDefinition> ReadQueries() =>
        Model.Expressions.Select(e => new QueryDefinition(e.Key, e.Value.Text))
            .Concat(Model.Tables.Select(t => new QueryDefinition(t.Key, t.Value.Text)));

    private void Change(Action change)
    {
        change();
        JsonStore.Write(_file, Model);
    }
}
