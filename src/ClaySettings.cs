namespace TorbeRex.DalvoNex;

/// <summary>Where Clay lives and what it remembers.</summary>
/// <remarks>
/// The token does not live here: this holds what is not a secret: to whom it points,
/// the companies, the report window and the archive.
/// </remarks>
public sealed class ClaySettings
{
	/// <summary>Clay's address.</summary>
	public string Address { get; set; } = ClayCatalog.DefaultAddress;

	/// <summary>The companies to sign into, by RUT. Empty means ALL the companies the
	/// token opens.</summary>
	public List<string> Companies { get; set; } = [];

	/// <summary>The month to read from; "" for the default.</summary>
	public string From { get; set; } = "";

	/// <summary>The account behind the token, for saying who is signing in (null until
	/// it is read).</summary>
	public string? UserName { get; set; }

	/// <summary>Recent months still open: they are re-read at every sign-in, while the
	/// closed ones live in the archive. 2 months by default.</summary>
	public int LiveMonths { get; set; } = 2;

	/// <summary>The tables written to the file; null (not yet read) means all of them.</summary>
	public List<string>? Tables { get; set; }
}
