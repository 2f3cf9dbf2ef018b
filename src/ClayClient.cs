using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TorbeRex.DalvoNex;

/// <summary>One Clay account refused a request, in Clay's own words.</summary>
public sealed class ClayApiException(
	int status, string code, string clayMessage, DateTimeOffset? resetsAt) : Exception($"Clay: {clayMessage} ({status} {code})")
{
	/// <summary>The HTTP status Clay answered with.</summary>
	public int Status { get; } = status;

	/// <summary>Clay's error code (VALIDATION_ERROR, RATE_LIMIT_EXCEEDED, ...).</summary>
	public string Code { get; } = code;

	/// <summary>Clay's own message: they word the errors to be read.</summary>
	public string ClayMessage { get; } = clayMessage;

	/// <summary>When the hourly budget refills (null when the refusal is not the budget).</summary>
	public DateTimeOffset? ResetsAt { get; } = resetsAt;

	/// <summary>What to do about this refusal, in one sentence a person can act on.</summary>
	public string Advice => Status switch
	{
		401 => "The token was refused: it is wrong or has expired. An administrator or owner of the Clay account "
			+ "creates a new one (ayuda.clay.cl: how to create a token for the API); enter it again.",
		403 => "This token's user has no access to that company in Clay: an owner of the company invites them, or use "
			+ "a token of a user who has it.",
		404 => "Clay does not know that company or address: check the RUT, and that the address is Clay's API "
			+ "(https://api.clay.cl).",
		429 => "The token's 1,000 requests an hour are used up" + (ResetsAt is { } r
			? $"; they start again at {r.ToLocalTime():HH:mm}" : "")
			+ ". Keep closed months in the archive (fewer requests), then try again.",
		_ => "Try again in a moment; if it persists, Clay's status page or support can say why.",
	};
}

/// <summary>The account behind the token.</summary>
public sealed record ClayUser(string UserId, string Name, int Companies);

/// <summary>One company with the file open. <c>LegalName</c> is the registered name.</summary>
public sealed record ClayCompany(string Rut, string Dv, string Name, string LegalName, string? Giro,
	string? TaxRegime, bool Suspended)
{
	/// <summary>RUT with dots and hyphen, as Chilean papers print it.</summary>
	public string FormattedRut => Rut.FormatRut(Dv);

	/// <summary>Name with RUT, for the Companies table.</summary>
	public string Label => $"{Name} ({FormattedRut})";
}

/// <summary>Calls to Clay with a token and reading their answers.</summary>
/// <remarks>
/// The token goes in the 'Authorization: Bearer' header, so it does not write itself
/// into logs of the address. Mind: Clay allows 1,000 requests an hour per token.
/// </remarks>
public sealed class ClayClient : IDisposable
{
	private string _token;
	private readonly HttpClient _http;

	/// <param name="address">Clay's address, without the final slash.</param>
	/// <param name="token">The Clay Token, without the prefix.</param>
	public ClayClient(string address, string token, HttpMessageHandler? handler = null)
	{
		_token = token;
		// SocketsHttpHandler (the HttpClient default on .NET) caches the resolved address. A
		// connection only lives a few minutes: a laptop just out of sleep must not go on using the
		// wifi's old route until the cache expired.
		_http = new HttpClient(handler ?? new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) },
			disposeHandler: handler is null)
		{
			// The trailing slash makes relative paths append to the base address instead of
			// replacing its last segment.
			BaseAddress = new Uri(address.TrimEnd('/') + "/"),
			Timeout = TimeSpan.FromSeconds(120),
		};
		Address = address.TrimEnd('/');
	}

	/// <summary>The address this client speaks to.</summary>
	public string Address { get; }

	/// <summary>Calls made so far (to count the remaining hourly budget).</summary>
	public int Requests { get; private set; }

	/// <summary>What Clay reports remaining in the hourly limit, with the last call answered.</summary>
	public int? RemainingThisHour { get; private set; }

	/// <summary>Releases the connection.</summary>
	public void Dispose() => _http.Dispose();

	/// <summary>Calls Clay's path and answers its 'data'.</summary>
	/// <param name="path">The endpoint, without the address.</param>
	/// <param name="query">Extra filters or columns.</param>
	/// <param name="ct">Cancellation.</param>
	/// <returns>Clay's 'data', answered without reading it (the shape changes per resource).</returns>
	/// <exception cref="ClayApiException">Clay refused the request.</exception>
	public async Task<JsonElement> GetAsync(string path, IReadOnlyDictionary<string, string?>? query = null,
		CancellationToken ct = default)
	{
		// The path must be relative: a leading slash would drop any path part of the base address.
		var rest = path.TrimStart('/');
		if (query is { Count: > 0 })
		{
			// Filters with a null value are dropped, and if every value is null the '?' is still
			// added with nothing after it.
			rest += "?" + string.Join("&", query.Where(q => q.Value is not null)
				.Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value!)}"));
		}
		using var req = new HttpRequestMessage(HttpMethod.Get, rest);
		req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
		req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		// Counted before sending, so a call that fails or is cancelled still counts against the
		// budget.
		Requests++;
		using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
		// Only updated when the header is present and a whole number; otherwise the previous value
		// stays.
		if (res.Headers.TryGetValues("X-RateLimit-Remaining", out var rem) && int.TryParse(rem.FirstOrDefault(), out var left))
		{
			RemainingThisHour = left; // what Clay reports for this token (each one its own limit)
		}
		// The body is read before the status is checked, so a refusal can still report Clay's own
		// message.
		var body = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
		if (!res.IsSuccessStatusCode)
		{
			throw Refusal(res, body);
		}
		using var doc = JsonDocument.Parse(body);
		// Clone is needed because the document is disposed when this method returns; an answer
		// without 'data' is handed back whole.
		return doc.RootElement.TryGetProperty("data", out var data) ? data.Clone() : doc.RootElement.Clone();
	}

	/// <summary>What Clay answered when it refused: error.code and error.message if there
	/// are, and 'detail' when it is not their format.</summary>
	private static ClayApiException Refusal(HttpResponseMessage res, byte[] body)
	{
		var status = (int)res.StatusCode;
		// A fallback code from the status, replaced below when Clay's body carries error.code.
		var code = res.StatusCode switch
		{
			HttpStatusCode.Unauthorized => "UNAUTHORIZED",
			HttpStatusCode.Forbidden => "FORBIDDEN",
			HttpStatusCode.NotFound => "NOT_FOUND",
			HttpStatusCode.UnprocessableEntity => "VALIDATION_ERROR",
			HttpStatusCode.TooManyRequests => "RATE_LIMIT_EXCEEDED",
			_ => "HTTP_ERROR",
		};
		var message = res.ReasonPhrase ?? "";
		try
		{
			using var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;
			if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
			{
				if (error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString()!;
				if (error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString()!;
			}
			else if (root.TryGetProperty("detail", out var detail))
			{
				// A 'detail' list of validation errors becomes "loc.path: msg" entries joined by
				// "; "; a detail that is neither text nor list keeps the reason phrase.
				message = detail.ValueKind == JsonValueKind.String ? detail.GetString()!
					: detail.ValueKind == JsonValueKind.Array ? string.Join("; ", detail.EnumerateArray().Select(x =>
						(x.TryGetProperty("loc", out var loc) && loc.ValueKind == JsonValueKind.Array
							? string.Join(".", loc.EnumerateArray().Select(l => l.ToString())) + ": " : "")
						+ (x.TryGetProperty("msg", out var msg) ? msg.GetString() : ""))) : message;
			}
		}
		catch (JsonException) { } // not JSON: no message better than the reason phrase
		// Clay gives the reset as Unix seconds; without the header or with a non-number, ResetsAt
		// stays null.
		DateTimeOffset? resets = res.Headers.TryGetValues("X-RateLimit-Reset", out var r) && long.TryParse(r.FirstOrDefault(), out var unix)
			? DateTimeOffset.FromUnixTimeSeconds(unix) : null;
		return new ClayApiException(status, code, message, resets);
	}

	/// <summary>Clay's answer when it carries a list and 'pagination': follows every
	/// page (<c>limit</c>+<c>offset</c>) and answers all the items.</summary>
	/// <param name="path">The endpoint, without the address.</param>
	/// <param name="query">Extra filters or columns (limit/offset are added).</param>
	/// <param name="pageSize">Items per call.</param>
	/// <param name="ct">Cancellation.</param>
	public async Task<List<JsonElement>> ItemsAsync(string path, IReadOnlyDictionary<string, string?>? query = null,
		int pageSize = 500, CancellationToken ct = default)
	{
		var all = new List<JsonElement>();
		// A copy of the caller's filters, so adding limit and offset never changes their
		// dictionary; limit and offset given by the caller are overwritten.
		var q = new Dictionary<string, string?>(query ?? new Dictionary<string, string?>())
		{
			["limit"] = pageSize.ToString(), ["offset"] = "0",
		};
		// The loop stops after 10,000 pages even if Clay keeps reporting has_more, so a server
		// that never clears the flag cannot keep this running forever; at 500 items a page that is
		// 5,000,000 items, and each page costs one request of the hourly budget.
		for (var guard = 0; guard < 10000; guard++)
		{
			var body = await GetAsync(path, q, ct).ConfigureAwait(false);
			if (body.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
			{
				all.AddRange(items.EnumerateArray());
			}
			// A missing pagination block, a missing has_more, or any value but JSON true ends the
			// walk, so a plain list answer is read as a single page.
			if (!body.TryGetProperty("pagination", out var page) || !page.TryGetProperty("has_more", out var more)
				|| more.ValueKind != JsonValueKind.True)
			{
				break;
			}
			// Clay's next_offset wins when it is a whole number; otherwise the offset steps by the
			// page size, e.g. 0, 500, 1000 with the default of 500.
			q["offset"] = page.TryGetProperty("next_offset", out var next) && next.ValueKind == JsonValueKind.Number && next.TryGetInt32(out var n)
				? n.ToString() : (int.Parse(q["offset"]!) + pageSize).ToString();
		}
		return all;
	}

	/// <summary>Which account the token belongs to and how many companies it opens.</summary>
	public async Task<ClayUser> MeAsync(CancellationToken ct = default)
	{
		var body = await GetAsync("v2/me", null, ct).ConfigureAwait(false);
		// Missing fields become empty text and a missing or non-integer count becomes 0, so the
		// call never fails on an incomplete answer.
		return new ClayUser(Text(body, "user_id") ?? "", Text(body, "name") ?? "",
			body.TryGetProperty("organizations_count", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var count) ? count : 0);
	}

	/// <summary>The companies the token opens, sorted by name.</summary>
	public async Task<List<ClayCompany>> CompaniesAsync(CancellationToken ct = default)
	{
		var companies = await ItemsAsync("v2/companies", ct: ct).ConfigureAwait(false);
		// The display name falls back to real_name, and then to empty text when both are missing.
		return companies.Select(c => new ClayCompany(
			Text(c, "rut") ?? "", Text(c, "dv") ?? "", Text(c, "name") ?? Text(c, "real_name") ?? "",
			Text(c, "real_name")!, Text(c, "giro"), Text(c, "regimen_tributario"),
			c.TryGetProperty("suspended", out var sus) && sus.ValueKind == JsonValueKind.Object
				&& sus.TryGetProperty("status", out var flag) && flag.ValueKind == JsonValueKind.True))
			.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>The numbers of the company's configured accounts in the banks module in
	/// Clay (read-only). Companies not signed up simply carry none.</summary>
	public async Task<List<string>> BankAccountsAsync(string rut, CancellationToken ct = default)
	{
		var accounts = await ItemsAsync("v2/bank-accounts/accounts",
			new Dictionary<string, string?> { ["company_rut"] = rut }, ct: ct).ConfigureAwait(false);
		// Accounts with no number, or one that is neither text nor a number, are left out.
		return accounts.Select(a => Text(a, "account_number")).OfType<string>().ToList();
	}

	/// <summary>A field of 'data/items' as text, whatever JSON type it holds.</summary>
	internal static string? Text(JsonElement e, string name) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ValueKind switch
		{
			JsonValueKind.String => v.GetString(),
			JsonValueKind.Number => v.GetRawText(),
			_ => null,
		} : null;
}
