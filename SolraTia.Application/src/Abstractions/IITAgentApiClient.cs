using SolraTia.Application.Dto;
using SolraTia.Domain.Identity;
using SolraTia.Domain.Snapshots;

namespace SolraTia.Application.Abstractions;

public interface IITAgentApiClient
{
    Task<ResolveProvisioningCodeResponse> ResolveProvisioningCodeAsync(
        string bootstrapBaseUrl, string setupCode, TimeSpan timeout, CancellationToken ct = default);

    Task<RegisterAgentResponse> RegisterAsync(
        string serverBaseUrl, EnrollmentProfile profile, DeviceSnapshot snapshot, string agentVersion, CancellationToken ct = default);

    Task<HeartbeatResponse> HeartbeatAsync(
        AgentIdentity identity, string secret, HeartbeatRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<SubmitSnapshotResponse> SubmitSnapshotAsync(
        AgentIdentity identity, string secret, DeviceSnapshot snapshot, TimeSpan timeout, CancellationToken ct = default);

    Task<PollCommandsResponse> PollCommandsAsync(
        AgentIdentity identity, string secret, PollCommandsRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<CommandResultResponse> ReportCommandResultAsync(
        AgentIdentity identity, string secret, CommandResultRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<SubmitSupportRequestResponse> SubmitSupportRequestAsync(
        AgentIdentity identity, string secret, SubmitSupportRequestRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<AgentTicketListResponse> GetSupportRequestsAsync(
        AgentIdentity identity, string secret, TimeSpan timeout, CancellationToken ct = default);

    Task<AgentTicketDetailResponse> GetSupportRequestAsync(
        AgentIdentity identity, string secret, Guid ticketId, TimeSpan timeout, CancellationToken ct = default);

    Task<AgentTicketActionResponse> UpdateSupportRequestAsync(
        AgentIdentity identity, string secret, Guid ticketId, UpdateAgentTicketRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<AgentTicketActionResponse> CancelSupportRequestAsync(
        AgentIdentity identity, string secret, Guid ticketId, CancelAgentTicketRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<AgentMessageListResponse> GetMessagesAsync(
        AgentIdentity identity, string secret, TimeSpan timeout, CancellationToken ct = default);

    Task<SubmitRemoteFrameResponse> SubmitRemoteFrameAsync(
        AgentIdentity identity, string secret, Guid sessionId, SubmitRemoteFrameRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<PollRemoteInputEventsResponse> PollRemoteInputEventsAsync(
        AgentIdentity identity, string secret, Guid sessionId, PollRemoteInputEventsRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<PollRemoteFileChunksResponse> PollRemoteFileChunksAsync(
        AgentIdentity identity, string secret, Guid sessionId, PollRemoteFileChunksRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<PollRemoteClipboardTextResponse> PollRemoteClipboardTextAsync(
        AgentIdentity identity, string secret, Guid sessionId, PollRemoteClipboardTextRequest request, TimeSpan timeout, CancellationToken ct = default);

    Task<HeartbeatResponse> ReportOfflineAsync(
        AgentIdentity identity, string secret, HeartbeatRequest request, TimeSpan timeout, CancellationToken ct = default);
}
