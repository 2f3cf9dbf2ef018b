// A stand-in for Clay's REST API (clay.cl): only what the DalvoNex plug-in's C# code calls (v2/me, v2/companies, the
// bank accounts and the monthly lists), answered from a JSON data file, with Clay's Bearer tokens, paging, filters,
// refusals and hourly request budget.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ClayApi;

/// <summary>The server: every GET is answered from the data file.</summary>
public static class ClayApiServer
{
    /// <summary>The app over the data file named by <c>--data</c> (sample.json beside the program by default).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var data = new ClayData(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample.json"));
        var app = builder.Build();
        app.MapGet("/{**path}", (string path, HttpContext http) => data.Answer(path.Trim('/'), http));
        return app;
    }
}

/// <summary>The data file: tokens (user, companies they open, hourly budget), companies, and per path the date field
/// its filters compare and its items by company RUT.</summary>
public sealed class ClayData(string file)
{
    private readonly JsonObject _root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
    private readonly Dictionary<string, (long Hour, int Used)> _spent = [];

    public IResult Answer(string path, HttpContext http)
    {
        var auth = http.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        if (_root["tokens"]?[token] is not JsonObject user)
            return Error(401, "UNAUTHORIZED", "The token is missing or not valid.");

        // The budget is counted per token and per clock hour, as Clay does.
        var hour = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600;
        int used;
        lock (_spent)
        {
            used = _spent.TryGetValue(token, out var s) && s.Hour == hour ? s.Used + 1 : 1;
            _spent[token] = (hour, used);
        }
        var budget = (int?)user["budget"] ?? 1000;
        http.Response.Headers["X-RateLimit-Remaining"] = Math.Max(0, budget - used).ToString(CultureInfo.InvariantCulture);
        if (used > budget)
        {
            http.Response.Headers["X-RateLimit-Reset"] = ((hour + 1) * 3600).ToString(CultureInfo.InvariantCulture);
            return Error(429, "RATE_LIMIT_EXCEEDED", $"This token's {budget} requests an hour are used up.");
        }

        var opens = (user["companies"] as JsonArray ?? []).Select(c => (string)c!).ToList();
        if (path == "v2/me")
            return Data(new JsonObject { ["user_id"] = user["user_id"]?.DeepClone(), ["name"] = user["name"]?.DeepClone(), ["organizations_count"] = opens.Count });

        var query = http.Request.Query;
        IEnumerable<JsonNode> items;
        string? dateField = null;
        if (path == "v2/companies")
            items = (_root["companies"] as JsonArray ?? []).Where(c => opens.Contains((string?)c!["rut"] ?? ""))!;
        else if (_root["paths"]?[path] is JsonObject spec)
        {
            var ruts = query.TryGetValue("company_rut", out var r) ? [r.ToString()] : opens;
            if (ruts.FirstOrDefault(x => !opens.Contains(x)) is { } closed)
                return Error(403, "FORBIDDEN", $"This token has no access to the company {closed}.");
            items = ruts.SelectMany(x => spec["items"]?[x] as JsonArray ?? [])!;
            dateField = (string?)spec["date"];
        }
        else return Error(404, "NOT_FOUND", $"No resource at {path}.");

        foreach (var (key, value) in query)
        {
            var v = value.ToString();
            var day = Day(v);
            if (key is "limit" or "offset" or "company_rut") continue;
            if (dateField is not null && key.EndsWith("_from", StringComparison.Ordinal))
                items = items.Where(i => Day(i[dateField]) >= day);
            else if (dateField is not null && key.EndsWith("_to", StringComparison.Ordinal))
                items = items.Where(i => Day(i[dateField]) <= day);
            else
                items = items.Where(i => i[key]?.ToString() == v);
        }

        var all = items.ToList();
        var limit = int.TryParse(query["limit"], out var l) && l > 0 ? l : 100;
        var offset = int.TryParse(query["offset"], out var o) && o > 0 ? o : 0;
        var page = new JsonArray(all.Skip(offset).Take(limit).Select(i => i.DeepClone()).ToArray());
        return Data(new JsonObject
        {
            ["items"] = page,
            ["pagination"] = new JsonObject { ["has_more"] = offset + limit < all.Count, ["next_offset"] = offset + limit },
        });
    }

    /// <summary>A date as the data writes it: yyyy-MM-dd (a time may follow) or dd-MM-yyyy; null when there is none.</summary>
    private static DateOnly? Day(JsonNode? node) => Day(node?.ToString());

    private static DateOnly? Day(string? text) =>
        text is null || text.Length < 10 ? null
        : DateOnly.TryParseExact(text[..10], ["yyyy-MM-dd", "dd-MM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static IResult Data(JsonNode data) => Results.Content(new JsonObject { ["data"] = data }.ToJsonString(), "application/json");

    private static IResult Error(int status, string code, string message) =>
        Results.Content(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString(), "application/json", statusCode: status);
}
