namespace TorbeRex.DalvoNex;

/// Métrica DAX definida en código.
public sealed record ClayMeasure(string Table, string Name, string Dax, string Format, string Folder, string Description, params string[] Reads);
