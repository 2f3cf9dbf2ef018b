/*
 * Records describing a catalog column and a month-archived dataset spec.
 */
namespace TorbeRex.DalvoNex;

public sealed record ClayColumn(string Name, string M, ClayKind Kind);

public sealed record ClayMonthly(string Dataset, string Path, string FromName, string ToName, bool PerBankAccount = false);
