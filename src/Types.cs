namespace TorbeRex.DalvoNex;

/// <summary>How a Clay column's values are typed.</summary>
public enum ClayKind { Text, Date, Whole, Number, Logical }

/// <summary>A page of the report that reads Clay's tables: its name, title, the tables it
/// needs and its HTML.</summary>
public sealed record ClayPage(string Name, string Title, string[] Needs, string Html);
