// A stand-in for TorbeRex Studio: a host over a project folder and a storage folder, without the desktop program.
// It evaluates no M and no DAX, so every table it loads has 0 rows.
using System.Text.Json;
using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Studio.Sdk;

/// <summary>The host: the project in <paramref name="projectFolder"/> (null: no project open), the plug-ins'
/// values, secrets and the sources' credentials as JSON files in <paramref name="storageFolder"/>.</summary>
public sealed class LocalStudioHost : IStudioHost
{
    private readonly string _storage;

    public LocalStudioHost(string? projectFolder, string storageFolder)
    {
        ProjectFolder = projectFolder;
        _storage = storageFolder;
        ReloadModelAsync(false).GetAwaiter().GetResult();
    }

    public bool HasProject => ProjectFolder is not null;

    public string? ProjectFolder { get; }

    public string? ProjectName => ProjectFolder is null ? null : Path.GetFileName(Path.TrimEndingDirectorySeparator(ProjectFolder));

    public IReadOnlyList<ModelTable> Tables { get; private set; } = [];

    /// <summary>The views opened so far, as "plugin/view".</summary>
    public List<string> ShownViews { get; } = [];

    public IPluginStorage Storage(string pluginId) => new FolderStorage(Path.Combine(_storage, pluginId));

    public Task SetSourceCredentialAsync(string address, string kind, string header, string value, CancellationToken ct = default)
    {
        var file = Path.Combine(_storage, "credentials.json");
        var all = JsonStore.Read<Dictionary<string, SourceCredential>>(file) ?? [];
        all[address] = new SourceCredential(kind, header, value);
        JsonStore.Write(file, all);
        return Task.CompletedTask;
    }

    public Task ReloadModelAsync(bool refresh, CancellationToken ct = default)
    {
        Tables = ProjectFolder is null ? [] : StudioProject.Open(ProjectFolder).TableNames.Select(n => new ModelTable(n, 0)).ToList();
        return Task.CompletedTask;
    }

    public void Log(string title, string detail, bool error = false) =>
        Console.Error.WriteLine($"{(error ? "error" : "log")}: {title}: {detail}");

    public void ShowPluginView(string pluginId, string view)
    {
        Console.Error.WriteLine($"view: {pluginId}/{view} opened");
        ShownViews.Add($"{pluginId}/{view}");
    }
}

/// <summary>The credential a source address is read with.</summary>
public sealed record SourceCredential(string Kind, string Header, string Value);

/// <summary>One plug-in's storage: values.json and secrets.json in its folder.</summary>
internal sealed class FolderStorage(string folder) : IPluginStorage
{
    private string Values => Path.Combine(folder, "values.json");
    private string Secrets => Path.Combine(folder, "secrets.json");

    public T Load<T>(string key) where T : new() =>
        JsonStore.Read<Dictionary<string, JsonElement>>(Values) is { } all && all.TryGetValue(key, out var v)
            ? v.Deserialize<T>() ?? new T() : new T();

    public void Save<T>(string key, T value)
    {
        var all = JsonStore.Read<Dictionary<string, JsonElement>>(Values) ?? [];
        all[key] = JsonSerializer.SerializeToElement(value);
        JsonStore.Write(Values, all);
    }

    public string? Secret(string key) => JsonStore.Read<Dictionary<string, string>>(Secrets)?.GetValueOrDefault(key);

    public void SetSecret(string key, string? value)
    {
        var all = JsonStore.Read<Dictionary<string, string>>(Secrets) ?? [];
        if (value is null) all.Remove(key); else all[key] = value;
        JsonStore.Write(Secrets, all);
    }
}

/// <summary>Reads and writes the stand-in's JSON files.</summary>
internal static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T? Read<T>(string file) => File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options) : default;

    public static void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(value, Options));
    }
}
