using System.Text.RegularExpressions;
using SolraTia.Application.Dto;
using SolraTia.Domain.Identity;
using SolraTia.Domain.Snapshots;

namespace SolraTia.Tests;

public sealed class ITAgentApiClientTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Every_agent_call_succeeds_with_the_identity_the_enrollment_stored()
    {
        using var agent = new AgentHarness();
        var (identity, secret) = await EnrollAsync(agent);
        var api = agent.ApiClient;
        var session = Guid.NewGuid();
        var commandId = Guid.NewGuid();
        var snapshot = new DeviceSnapshot
        {
            MachineName = "PC-042",
            Components = new[] { new DeviceComponent { ComponentType = "Cpu", StableKey = "cpu:1", DisplayName = "CPU" } }
        };

        var submitted = await api.SubmitSupportRequestAsync(identity, secret, new SubmitSupportRequestRequest(), Timeout);
        Assert.True(submitted.Success, submitted.Message);
        var ticketId = Guid.Parse(Regex.Match(submitted.Message, "[0-9a-f]{8}-[0-9a-f-]{27}").Value);

        var results = new (bool Success, string Message)[]
        {
            Result(await api.HeartbeatAsync(identity, secret, new HeartbeatRequest(), Timeout)),
            Result(await api.SubmitSnapshotAsync(identity, secret, snapshot, Timeout)),
            Result(await api.PollCommandsAsync(identity, secret, new PollCommandsRequest(), Timeout)),
            Result(await api.ReportCommandResultAsync(identity, secret, new CommandResultRequest { CommandId = commandId }, Timeout)),
            Result(await api.GetSupportRequestsAsync(identity, secret, Timeout)),
            Result(await api.GetSupportRequestAsync(identity, secret, ticketId, Timeout)),
            Result(await api.UpdateSupportRequestAsync(identity, secret, ticketId, new UpdateAgentTicketRequest(), Timeout)),
            Result(await api.CancelSupportRequestAsync(identity, secret, ticketId, new CancelAgentTicketRequest(), Timeout)),
            Result(await api.GetMessagesAsync(identity, secret, Timeout)),
            Result(await api.SubmitRemoteFrameAsync(identity, secret, session, new SubmitRemoteFrameRequest(), Timeout)),
            Result(await api.PollRemoteInputEventsAsync(identity, secret, session, new PollRemoteInputEventsRequest(), Timeout)),
            Result(await api.PollRemoteFileChunksAsync(identity, secret, session, new PollRemoteFileChunksRequest(), Timeout)),
            Result(await api.PollRemoteClipboardTextAsync(identity, secret, session, new PollRemoteClipboardTextRequest(), Timeout)),
            Result(await api.ReportOfflineAsync(identity, secret, new HeartbeatRequest(), Timeout))
        };

        Assert.All(results, r => Assert.True(r.Success, r.Message));
        var log = agent.ServerLog.ToString();
        Assert.Contains("Snapshot of PC-042 from agent " + identity.AgentId + " with 1 components", log);
        Assert.Contains("Command result " + commandId, log);
        Assert.Contains($"Support request {ticketId} cancelled", log);
        Assert.Contains($"Remote session {session} of agent {identity.AgentId}: clipboard/text/poll (call 4)", log);
        Assert.Contains($"Agent {identity.AgentId} is offline", log);
    }

    [Fact]
    public async Task Wrong_secret_and_unknown_ticket_fail_with_status_and_tried_urls()
    {
        using var agent = new AgentHarness();
        var (identity, secret) = await EnrollAsync(agent);
        var baseUrl = identity.ServerBaseUrl;

        var refused = await agent.ApiClient.HeartbeatAsync(identity, secret + "x", new HeartbeatRequest(), Timeout);
        Assert.False(refused.Success);
        Assert.StartsWith("Heartbeat failed: 401. Tried: ", refused.Message);
        Assert.Contains(baseUrl + "/api/agent/heartbeat", refused.Message);
        Assert.DoesNotContain(baseUrl + "/api/agent/policy/current", refused.Message);

        var ticketId = Guid.NewGuid();
        var missing = await agent.ApiClient.GetSupportRequestAsync(identity, secret, ticketId, Timeout);
        Assert.False(missing.Success);
        Assert.StartsWith("Support request detail failed: 404.", missing.Message);
        Assert.Contains($"{baseUrl}/api/agent/support-requests/{ticketId}", missing.Message);
        Assert.Contains($"{baseUrl}/api/agent/tickets/{ticketId}", missing.Message);
    }

    private static async Task<(AgentIdentity Identity, string Secret)> EnrollAsync(AgentHarness agent)
    {
        var server = agent.StartServer(false, "KURULUM-42");
        var enrolled = await agent.Enrollment.EnrollAsync(new EnrollmentProfile
        {
            ServerBaseUrl = server.BaseUrl,
            SetupCode = "KURULUM-42",
            FirstName = "Ayşe",
            LastName = "Yılmaz"
        });
        Assert.True(enrolled.Success, enrolled.Message);
        var identity = (await agent.IdentityStore.LoadAsync())!;
        return (identity, AgentHarness.Unprotect(identity.ProtectedSecret));
    }

    private static (bool, string) Result(dynamic response) => (response.Success, response.Message);
}
