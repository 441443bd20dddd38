namespace SolraTia.Application.Dto;

public sealed class ResolveProvisioningCodeResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ServerBaseUrl { get; set; } = string.Empty;
    public string? SupportMessage { get; set; }
    public int HeartbeatIntervalSeconds { get; set; }
    public int SnapshotIntervalMinutes { get; set; }
}

public sealed class RegisterAgentResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? DeviceId { get; set; }
    public string AgentId { get; set; } = string.Empty;
    public string? DeviceCode { get; set; }
    public string KeyId { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
    public string? SupportMessage { get; set; }
    public int HeartbeatIntervalSeconds { get; set; }
    public int SnapshotIntervalMinutes { get; set; }
    public bool PendingApproval { get; set; }
}
