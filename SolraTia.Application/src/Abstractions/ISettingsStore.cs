using SolraTia.Domain.Settings;

namespace SolraTia.Application.Abstractions;

public interface ISettingsStore
{
    string SettingsFilePath { get; }
    Task<AgentSettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AgentSettings settings, CancellationToken ct = default);
}
