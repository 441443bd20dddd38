using SolraTia.Domain.Identity;

namespace SolraTia.Application.Abstractions;

public interface IAgentIdentityStore
{
    string IdentityFilePath { get; }

    /// <summary>
    /// Gives null when this device has no stored identity.
    /// </summary>
    Task<AgentIdentity?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AgentIdentity identity, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
