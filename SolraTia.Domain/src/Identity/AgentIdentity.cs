/*
 * Holds a registered agent's identity, secret reference and server endpoints as init-only data,
 * with one check over the fields it treats as required.
 */
namespace SolraTia.Domain.Identity;

public sealed class AgentIdentity
{
    public string AgentId { get; init; } = string.Empty;
    public Guid DeviceId { get; init; }
    public string DeviceCode { get; init; } = string.Empty;
    public string KeyId { get; init; } = string.Empty;
    public string ProtectedSecret { get; init; } = string.Empty;
    public string ServerBaseUrl { get; init; } = string.Empty;
    public string AgentApiBaseUrl { get; init; } = string.Empty;
    public string? SupportMessage { get; init; }
    public DateTime RegisteredAtUtc { get; init; }

    /// <summary>
    /// DeviceCode, AgentApiBaseUrl, SupportMessage and RegisteredAtUtc are not checked, so an
    /// identity with those left empty still counts as valid.
    /// </summary>
    public bool IsValid =>
        DeviceId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(AgentId) &&
        !string.IsNullOrWhiteSpace(KeyId) &&
        !string.IsNullOrWhiteSpace(ProtectedSecret) &&
        !string.IsNullOrWhiteSpace(ServerBaseUrl);
}
