using System.Text.Json;
using SolraTia.Application.Abstractions;
using SolraTia.Domain.Identity;

namespace SolraTia.Infrastructure.Windows.Storage;

public sealed class JsonAgentIdentityStore : IAgentIdentityStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public JsonAgentIdentityStore(string folder)
    {
        IdentityFilePath = Path.Combine(folder, "identity.json");
    }

    public string IdentityFilePath { get; }

    public async Task<AgentIdentity?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(IdentityFilePath))
            return null;

        using var stream = File.OpenRead(IdentityFilePath);
        return await JsonSerializer.DeserializeAsync<AgentIdentity>(stream, JsonOptions, ct).ConfigureAwait(false);
    }

    public async Task SaveAsync(AgentIdentity identity, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IdentityFilePath)!);
        using var stream = File.Create(IdentityFilePath);
        await JsonSerializer.SerializeAsync(stream, identity, JsonOptions, ct).ConfigureAwait(false);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        File.Delete(IdentityFilePath);
        return Task.CompletedTask;
    }
}
