using TorbeRex.Studio.Core.Project;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.DalvoNex;

/// <summary>The connected account and the load: one token per Clay address, shared by every company, the web token kept by
/// the account's credential store so the model's refresh can keep loading after the plugin ends, and
/// the load – companies to tables to the model and the report pages.</summary>
public sealed class ClayConnection
{
    public ClayConnection(IStudioHost host)
    {
        Host = host;
        _store = Host.Storage(PluginId);
    }

    public const string PluginId = "torberex.dalvonex";
    /// <summary>The plugin's account storage: the non-secret settings and the token, per Clay address.</summary>
    private readonly IPluginStorage _store;

    public IStudioHost Host { get; }

    public ClaySettings Settings => _store.Load<ClaySettings>("settings");

    public void Save(ClaySettings s) => _store.Save("settings", s);

    private static string TokenKey(string address) => "token " + (Origin(address) ?? address.Trim().ToLowerInvariant());

    /// <summary>The https origin of an address ("https://api.clay.cl"), or null when it is not one.</summary>
    public static string? Origin(string address) =>
        Uri.TryCreate(address.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? (u.Scheme + "://" + u.Host + (u.IsDefaultPort ? "" : ":" + u.Port)).ToLowerInvariant()
            : null;

    /// <summary>A host's API must be https (or a local host): the token rides in the Authorization header.</summary>
    public static string CheckAddress(string address)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
            throw new ArgumentException($"'{address}' is not a web address: Clay's API is https://api.clay.cl.");
        // Plain http is accepted only for a loopback host. Anywhere else the bearer token would
        // cross the network unencrypted.
        if (u.Scheme == "http" && !u.IsLoopback)
            throw new ArgumentException("Clay's token would travel unencrypted: use https (Clay's API is https://api.clay.cl).");
        // The trailing slash is dropped so request paths can be appended without doubling it.
        return address.Trim().TrimEnd('/');
    }

    public bool HasToken(string address)
    {
        var t = _store.Secret(TokenKey(address));
        // An empty stored secret counts as no token, the same as a missing one.
        return t is { Length: > 0 };
    }

    public void SaveToken(string address, string token) => _store.SetSecret(TokenKey(address), token.Trim());

    public void ForgetToken(string address) => _store.SetSecret(TokenKey(address), null);

    /// <summary>A client for an address the token is stored for.</summary>
    public ClayClient Client(string address)
    {
        var clean = CheckAddress(address);
        var token = _store.Secret(TokenKey(address));
        // The client gets the cleaned address, but the token is looked up by the address as given.
        // TokenKey's origin normalisation makes both forms resolve to the same key.
        return token is { Length: > 0 }
            ? new ClayClient(clean, token)
            : throw new InvalidOperationException(
                $"DalvoNex has no token for {address}: the person enters it in the DalvoNex tab (an administrator or owner of the Clay account creates it).");
    }

    /// <summary>Connect: who the token reaches, and keep the token.</summary>
    public async Task<ClayUser> ConnectAsync(string address, string token, CancellationToken ct = default)
    {
        address = CheckAddress(address);
        using var client = new ClayClient(address, token.Trim());
        var me = await client.MeAsync(ct).ConfigureAwait(false);
        // The token is kept only after MeAsync returns. A token Clay rejects throws first and is
        // never stored.
        SaveToken(address, token);
        var s = Settings; s.Address = address; s.UserName = me.Name; Save(s);
        return me;
    }

    public async Task<List<ClayCompany>> CompaniesAsync(string address, CancellationToken ct = default)
    {
        using var client = Client(address);
        return await client.CompaniesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The companies the connector takes: by RUT (the first entry of the list that carries it), or
    /// else by a name found in the list; a name that is several companies is an error, like one nothing matches.</summary>
    public static List<ClayCompany> Match(IReadOnlyList<ClayCompany> reachable, IEnumerable<string> wanted)
    {
        var found = new List<ClayCompany>();
        // Blank entries are skipped, so an empty or all-blank list yields an empty result rather
        // than an error.
        foreach (var w in wanted.Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var rut = Rut.Digits(w);
            // A RUT match wins outright and takes a single company. Only when there is no RUT
            // match does the entry fall back to a case-insensitive name search over Name and
            // LegalName.
            var byRut = rut is not null ? reachable.FirstOrDefault(c => c.Rut == rut) : null;
            List<ClayCompany> hits = byRut is not null ? [byRut]
                : reachable.Where(c => c.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                    || (c.LegalName?.Contains(w, StringComparison.CurrentCultureIgnoreCase) ?? false)).ToList();
            if (hits.Count == 0)
                throw new ArgumentException($"No company '{w}' among those this token reaches: {string.Join("; ", reachable.Select(c => c.Label))}.");
            // A RUT hit is always one company, so more than one hit can only come from an
            // ambiguous name.
            if (hits.Count > 1 && byRut is null)
                throw new ArgumentException($"'{w}' is several companies ({string.Join("; ", hits.Select(c => c.Label))}): give the RUT.");
            // A company named twice, for example by RUT and by name, is added once. The order of
            // first mention is kept.
            foreach (var c in hits) if (!found.Contains(c)) found.Add(c);
        }
        return found;
    }

    /// <summary>The load: the companies' tables out of Clay into a project's Data folder (each its first
    /// months, the older ones from the archive), the model – tables, relationships, measures – over them,
    /// and the report pages. Leaves the project open and its tables loaded. The model's tables are replaced;
    /// the person's own fields and measures stay.</summary>
    public async Task<ClayLoadResult> LoadAsync(ClayLoadRequest r, IProgress<string>? progress = null, DateOnly? today = null,
        CancellationToken ct = default)
    {
        if (!Host.HasProject || Host.ProjectFolder is not { } folder)
            throw new InvalidOperationException("Open or create an TorbeRex project first: Clay's tables are loaded into it.");
        var address = CheckAddress(r.Address);
        using var client = Client(address);
        if (r.Companies.Count == 0) throw new ArgumentException("Choose at least one company.");
        progress?.Report("Checking the companies with Clay");
        var companies = Match(await client.CompaniesAsync(ct).ConfigureAwait(false), r.Companies).Select(c => c.Rut).ToList();
        var tables = ClayCatalog.Resolve(r.Tables);
        var project = StudioProject.Open(folder);
        if (project.IsPowerBiProject) throw new InvalidOperationException(
            "This is a Power BI project kept working in Power BI: DalvoNex writes an TorbeRex model. Make an TorbeRex project (New project) and load Clay there.");
        progress?.Report("Keeping the token for the model's refresh (this account's credential store)");
        // The credential is stored before the archive and model are written, so the model's
        // refresh can authenticate on its own. The secret is non-null here because Client above
        // would have thrown without it.
        await Host.SetSourceCredentialAsync(address, "key", "Authorization", "Bearer " + _store.Secret(TokenKey(address))!, ct).ConfigureAwait(false);
        // The caller can fix the date that decides which months count as closed and which are
        // still live.
        var now = today ?? DateOnly.FromDateTime(DateTime.Today);
        progress?.Report("Keeping the closed months");
        var archive = await ClayArchive.SyncAsync(client, folder, companies, tables, r.From, now, r.LiveMonths, r.RebuildArchive, progress, ct).ConfigureAwait(false);
        progress?.Report("Writing the model");
        var written = ClayModel.Write(project, address, companies, r.From, tables);
        // The pages draw on every table of the catalog this project has
        var present = ClayCatalog.All.Where(t => project.TableExists(t.Name)).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pages = ClayPages.Write(folder, present, r.ReplacePages);
        // Settings are saved before the reload, so the choices are kept even when loading the
        // tables fails.
        var s = Settings; s.Address = address; s.Companies = companies; s.Tables = r.Tables?.ToList(); s.From = r.From.ToString("yyyy-MM-dd"); s.LiveMonths = r.LiveMonths;
        Save(s);
        progress?.Report("Loading the tables (the open months from Clay)");
        string? error = null;
        // A load failure is reported in the result instead of thrown. The model and pages already
        // written stay in place. Cancellation still propagates.
        try { await Host.ReloadModelAsync(true, ct).ConfigureAwait(false); } catch (Exception e) when (e is not OperationCanceledException) { error = e.Message; }
        var loaded = Host.Tables.Where(t => present.Contains(t.Name)).Select(t => (t.Name, t.Rows)).ToList();
        Host.Log("Clay loaded", $"{companies.Count} companies, {loaded.Count} tables, {loaded.Sum(x => x.Rows):N0} rows", error is not null);
        return new ClayLoadResult(loaded, pages, written.Relationships, written.Measures, archive, client.Requests, error, companies);
    }
}

/// <summary>
/// LiveMonths defaults to 2: these are the recent months read from Clay on each load rather than
/// from the archive.
/// </summary>
public sealed record ClayLoadRequest(
    string Address,
    IReadOnlyList<string> Companies,
    IReadOnlyList<string>? Tables,
    DateOnly From,
    int LiveMonths = 2,
    bool RebuildArchive = false,
    bool ReplacePages = false);

public sealed record ClayLoadResult(
    IReadOnlyList<(string Table, long Rows)> Tables,
    IReadOnlyList<string> Pages,
    int Relationships,
    int Measures,
    ArchiveResult Archive,
    int Requests,
    string? LoadError,
    IReadOnlyList<string> Companies);
