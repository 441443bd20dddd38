using System.Text.Json;
using SolraTia.Application.Abstractions;
using SolraTia.Domain.Settings;

namespace SolraTia.Infrastructure.Windows.Storage;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public JsonSettingsStore(string folder)
    {
        SettingsFilePath = Path.Combine(folder, "settings.json");
    }

    public string SettingsFilePath { get; }

    public async Task<AgentSettings> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(SettingsFilePath))
            return new AgentSettings();

        using var stream = File.OpenRead(SettingsFilePath);
        return await JsonSerializer.DeserializeAsync<AgentSettings>(stream, JsonOptions, ct).ConfigureAwait(false) ?? new AgentSettings();
    }

    public async Task SaveAsync(AgentSettings settings, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        using var stream = File.Create(SettingsFilePath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, ct).ConfigureAwait(false);
    }
}
