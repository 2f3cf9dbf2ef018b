namespace TorbeRex.DalvoNex;

/// <summary>A DAX measure defined in code.</summary>
public sealed record ClayMeasure(string Table, string Name, string Dax, string Format, string Folder, string Description, params string[] Reads);
