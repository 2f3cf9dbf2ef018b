// A stand-in for TorbeRex Studio's plug-in SDK: only the members the DalvoNex plug-in calls.
namespace TorbeRex.Studio.Sdk;

/// <summary>What the host program gives a plug-in: its storage, the open project and the model's tables.</summary>
public interface IStudioHost
{
    /// <summary>The plug-in's own settings and secrets, kept for this user.</summary>
    IPluginStorage Storage(string pluginId);

    bool HasProject { get; }

    /// <summary>The open project's folder; null when none is open.</summary>
    string? ProjectFolder { get; }

    string? ProjectName { get; }

    /// <summary>Keeps the credential the model's queries send to an address (kind, header and its value).</summary>
    Task SetSourceCredentialAsync(string address, string kind, string header, string value, CancellationToken ct = default);

    /// <summary>Reads the open project's model again and loads its tables.</summary>
    Task ReloadModelAsync(bool refresh, CancellationToken ct = default);

    /// <summary>The loaded model's tables.</summary>
    IReadOnlyList<ModelTable> Tables { get; }

    void Log(string title, string detail, bool error = false);

    /// <summary>Opens a plug-in's view (its tab) for the person.</summary>
    void ShowPluginView(string pluginId, string view);
}

/// <summary>A table of the loaded model and its rows.</summary>
public sealed record ModelTable(string Name, long Rows);

/// <summary>A plug-in's storage: values by key, and secrets apart from them.</summary>
public interface IPluginStorage
{
    /// <summary>The value saved under the key; a new one when nothing is saved.</summary>
    T Load<T>(string key) where T : new();

    void Save<T>(string key, T value);

    string? Secret(string key);

    /// <summary>Keeps a secret; null removes it.</summary>
    void SetSecret(string key, string? value);
}
