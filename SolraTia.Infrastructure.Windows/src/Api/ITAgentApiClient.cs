/*
 * Sends the agent's HTTP calls to its server: resolving a setup code, registering the device, and
 * the authenticated calls for heartbeats, snapshots, commands, support tickets, messages and
 * remote sessions. Each call walks a list of candidate base URLs and, inside each one, a list of
 * alternative routes, and moves on when a route answers 404 or when the request fails without a
 * response. The first success status returns the payload parsed from the body. In most cases any
 * other status stops the search; the setup-code resolve instead still tries the next base URL.
 * When the search ends without success, the result is a payload marked unsuccessful whose message
 * lists every URL tried, the last status and a shortened server body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SolraTia.Application.Abstractions;
using SolraTia.Application.Dto;
using SolraTia.Domain.Identity;
using SolraTia.Domain.Snapshots;

namespace SolraTia.Infrastructure.Windows.Api;

public sealed class ITAgentApiClient : IITAgentApiClient
{
    /// <summary>
    /// Web defaults write camelCase names and read properties case-insensitively; the same options
    /// serialize every request body and parse every response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Tried in this order on each base URL; only a 404 moves on to the next route, so the list
    /// order sets which route wins when several exist.
    /// </summary>
    private static readonly string[] ResolveRoutes =
    {
        "api/agent/provisioning/resolve",
        "api/agent/provisioning-code/resolve",
        "api/agent/provisioning-codes/resolve",
        "api/agent/setup/resolve",
        "api/agent/resolve-setup-code"
    };

    /// <summary>
    /// Same rule as the resolve routes: the next route is tried only after a 404 or a request that
    /// got no response.
    /// </summary>
    private static readonly string[] RegisterRoutes =
    {
        "api/agent/register",
        "api/agent/provisioning/register",
        "api/agent/setup/register",
        "api/agent/enroll"
    };

    /// <summary>
    /// A new client is created for each base URL and disposed after it, so headers added to one
    /// client do not leak into the next.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public ITAgentApiClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// No agent headers are sent here, since the device has no identity yet. Unlike the shared
    /// helpers and registration, a status other than 404 only ends the routes of the current base
    /// URL; the next base candidate is still tried, and only the last envelope survives into the
    /// failure message.
    /// </summary>
    public async Task<ResolveProvisioningCodeResponse> ResolveProvisioningCodeAsync(
        string bootstrapBaseUrl, string setupCode, TimeSpan timeout, CancellationToken ct = default)
    {
        var body = new { setupCode };
        var attempted = new List<string>();
        // Starts at status 0 with a blank payload. If the URL is blank or not absolute, no
        // candidates exist, no request is made and the result reads "Provisioning code resolve
        // failed: no response. Tried: -".
        ResponseEnvelope<ResolveProvisioningCodeResponse> last = CreateEmptyEnvelope<ResolveProvisioningCodeResponse>();

        foreach (var baseUrl in BuildBaseCandidates(bootstrapBaseUrl))
        {
            using var client = CreateClient(baseUrl, timeout);
            foreach (var route in ResolveRoutes)
            {
                // The URL is recorded before sending, so attempts that throw still appear in the
                // failure message.
                attempted.Add(Combine(client.BaseAddress!, route));
                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsJsonAsync(route, body, JsonOptions, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransientHttpFailure(ex, ct))
                {
                    // Status 0 marks "no response", and the exception text stands in for the body
                    // so it reaches the failure message.
                    last = new ResponseEnvelope<ResolveProvisioningCodeResponse>(new ResolveProvisioningCodeResponse(), 0, ex.Message);
                    continue;
                }

                // The body is read for every status, so a server error body can be shown to the
                // user.
                var envelope = await ReadEnvelopeAsync<ResolveProvisioningCodeResponse>(response, ct).ConfigureAwait(false);
                last = envelope;
                if (response.IsSuccessStatusCode)
                {
                    return envelope.Payload;
                }

                // A 404 means the route is absent on this server, so the next route is tried. Any
                // other non-success status means the route exists and refused, so the remaining
                // routes of this base are skipped.
                if (response.StatusCode != HttpStatusCode.NotFound)
                {
                    break;
                }
            }
        }

        // The payload is either the server's parsed error or a blank instance, and its Message is
        // always replaced by the composed text, even if the server supplied one.
        var failed = last.Payload;
        failed.Success = false;
        failed.Message = BuildFailureMessage("Provisioning code resolve failed", last, attempted);
        return failed;
    }

    /// <summary>
    /// Uses a fixed 30-second timeout rather than a caller-supplied one. A status other than 404
    /// returns at once without trying further base URLs, and a non-blank message from the server is
    /// kept instead of the composed one.
    /// </summary>
    public async Task<RegisterAgentResponse> RegisterAsync(
        string serverBaseUrl, EnrollmentProfile profile, DeviceSnapshot snapshot, string agentVersion, CancellationToken ct = default)
    {
        // Combines the enrollment codes and user names from the profile with the device details
        // from the snapshot; the user domain is read from the current process environment at call
        // time.
        var body = new
        {
            setupCode = profile.SetupCode,
            organizationCode = profile.OrganizationCode,
            enrollmentCode = profile.EnrollmentCode,
            firstName = profile.FirstName,
            lastName = profile.LastName,
            machineName = snapshot.MachineName,
            windowsUser = snapshot.WindowsUserName,
            currentUserDomain = Environment.UserDomainName,
            manufacturer = snapshot.Manufacturer,
            model = snapshot.Model,
            serialHash = snapshot.SerialHash,
            fingerprintHash = snapshot.FingerprintHash,
            primaryIPv4Address = snapshot.PrimaryIPv4Address,
            primaryMacAddress = snapshot.PrimaryMacAddress,
            primaryNetworkAdapterName = snapshot.PrimaryNetworkAdapterName,
            agentVersion,
            collectedAtUtc = snapshot.CollectedAtUtc
        };

        var attempted = new List<string>();
        ResponseEnvelope<RegisterAgentResponse> last = CreateEmptyEnvelope<RegisterAgentResponse>();

        foreach (var baseUrl in BuildBaseCandidates(serverBaseUrl))
        {
            using var client = CreateClient(baseUrl, TimeSpan.FromSeconds(30));
            foreach (var route in RegisterRoutes)
            {
                attempted.Add(Combine(client.BaseAddress!, route));
                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsJsonAsync(route, body, JsonOptions, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransientHttpFailure(ex, ct))
                {
                    last = new ResponseEnvelope<RegisterAgentResponse>(new RegisterAgentResponse(), 0, ex.Message);
                    continue;
                }

                var envelope = await ReadEnvelopeAsync<RegisterAgentResponse>(response, ct).ConfigureAwait(false);
                last = envelope;
                if (response.IsSuccessStatusCode)
                {
                    return envelope.Payload;
                }

                if (response.StatusCode != HttpStatusCode.NotFound)
                {
                    // The server's parsed error body is returned as is, apart from Success being
                    // forced to false.
                    var failed = envelope.Payload;
                    failed.Success = false;
                    // The composed message with status, tried URLs and body is used only when the
                    // server gave no readable message.
                    if (string.IsNullOrWhiteSpace(failed.Message))
                    {
                        failed.Message = BuildFailureMessage("Registration failed", envelope, attempted);
                    }

                    return failed;
                }
            }
        }

        // Reached only when every route on every base URL answered 404 or failed without a
        // response.
        var finalFail = last.Payload;
        finalFail.Success = false;
        finalFail.Message = BuildFailureMessage("Registration failed", last, attempted);
        return finalFail;
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(
        AgentIdentity identity, string secret, HeartbeatRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        // The second route is tried only if the first answers 404 or 405 or gets no response on a
        // base URL.
        string[] routes = { "api/agent/heartbeat", "api/agent/policy/current" };
        return await PostWithFallbackAsync<HeartbeatRequest, HeartbeatResponse>(identity, secret, timeout, routes, request, "Heartbeat failed", ct).ConfigureAwait(false);
    }

    public async Task<SubmitSnapshotResponse> SubmitSnapshotAsync(
        AgentIdentity identity, string secret, DeviceSnapshot snapshot, TimeSpan timeout, CancellationToken ct = default)
    {
        // Flattens the snapshot into an anonymous body; the components are projected into an array
        // of plain objects with the same camelCase field names.
        var body = new
        {
            collectedAtUtc = snapshot.CollectedAtUtc,
            agentVersion = snapshot.AgentVersion,
            machineName = snapshot.MachineName,
            windowsUser = snapshot.WindowsUserName,
            healthStatus = snapshot.HealthStatus,
            osName = snapshot.OSName,
            osVersion = snapshot.OSVersion,
            osBuild = snapshot.OSBuild,
            cpuName = snapshot.CpuName,
            ramTotalBytes = snapshot.RamTotalBytes,
            diskTotalBytes = snapshot.DiskTotalBytes,
            diskFreeBytes = snapshot.DiskFreeBytes,
            gpuSummary = snapshot.GpuSummary,
            networkSummary = snapshot.NetworkSummary,
            primaryIPv4Address = snapshot.PrimaryIPv4Address,
            primaryMacAddress = snapshot.PrimaryMacAddress,
            primaryNetworkAdapterName = snapshot.PrimaryNetworkAdapterName,
            rawJson = snapshot.RawJson,
            components = snapshot.Components.Select(c => new
            {
                componentType = c.ComponentType,
                stableKey = c.StableKey,
                displayName = c.DisplayName,
                manufacturer = c.Manufacturer,
                model = c.Model,
                serialHash = c.SerialHash,
                capacityBytes = c.CapacityBytes,
                status = c.Status,
                propertiesJson = c.PropertiesJson
            }).ToArray()
        };
        string[] routes = { "api/agent/snapshot" };
        return await PostWithFallbackAsync<object, SubmitSnapshotResponse>(identity, secret, timeout, routes, body, "Snapshot failed", ct).ConfigureAwait(false);
    }

    public async Task<PollCommandsResponse> PollCommandsAsync(
        AgentIdentity identity, string secret, PollCommandsRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { "api/agent/commands/poll" };
        return await PostWithFallbackAsync<PollCommandsRequest, PollCommandsResponse>(identity, secret, timeout, routes, request, "Command poll failed", ct).ConfigureAwait(false);
    }

    public async Task<CommandResultResponse> ReportCommandResultAsync(
        AgentIdentity identity, string secret, CommandResultRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        // A flat route carrying the id in the body is tried before the route with the command id
        // in its path.
        string[] routes =
        {
            "api/agent/commands/result",
            $"api/agent/commands/{request.CommandId}/result"
        };
        return await PostWithFallbackAsync<CommandResultRequest, CommandResultResponse>(identity, secret, timeout, routes, request, "Command result report failed", ct).ConfigureAwait(false);
    }

    public async Task<SubmitSupportRequestResponse> SubmitSupportRequestAsync(
        AgentIdentity identity, string secret, SubmitSupportRequestRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        // The same two routes serve both submit (POST) and list (GET); the HTTP verb tells them
        // apart.
        string[] routes = { "api/agent/support-requests", "api/agent/tickets" };
        return await PostWithFallbackAsync<SubmitSupportRequestRequest, SubmitSupportRequestResponse>(identity, secret, timeout, routes, request, "Support request submit failed", ct).ConfigureAwait(false);
    }

    public async Task<AgentTicketListResponse> GetSupportRequestsAsync(
        AgentIdentity identity, string secret, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { "api/agent/support-requests", "api/agent/tickets" };
        return await GetWithFallbackAsync<AgentTicketListResponse>(identity, secret, timeout, routes, "Support request list failed", ct).ConfigureAwait(false);
    }

    public async Task<AgentTicketDetailResponse> GetSupportRequestAsync(
        AgentIdentity identity, string secret, Guid ticketId, TimeSpan timeout, CancellationToken ct = default)
    {
        // Ticket id placed in the path; the Guid is formatted with its default hyphenated form.
        string[] routes =
        {
            $"api/agent/support-requests/{ticketId}",
            $"api/agent/tickets/{ticketId}"
        };
        return await GetWithFallbackAsync<AgentTicketDetailResponse>(identity, secret, timeout, routes, "Support request detail failed", ct).ConfigureAwait(false);
    }

    public async Task<AgentTicketActionResponse> UpdateSupportRequestAsync(
        AgentIdentity identity, string secret, Guid ticketId, UpdateAgentTicketRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes =
        {
            $"api/agent/support-requests/{ticketId}",
            $"api/agent/tickets/{ticketId}"
        };
        return await PutWithFallbackAsync<UpdateAgentTicketRequest, AgentTicketActionResponse>(identity, secret, timeout, routes, request, "Support request update failed", ct).ConfigureAwait(false);
    }

    public async Task<AgentTicketActionResponse> CancelSupportRequestAsync(
        AgentIdentity identity, string secret, Guid ticketId, CancelAgentTicketRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        // Cancel is sent as a POST to a sub-route, not as a DELETE.
        string[] routes =
        {
            $"api/agent/support-requests/{ticketId}/cancel",
            $"api/agent/tickets/{ticketId}/cancel"
        };
        return await PostWithFallbackAsync<CancelAgentTicketRequest, AgentTicketActionResponse>(identity, secret, timeout, routes, request, "Support request cancel failed", ct).ConfigureAwait(false);
    }

    public async Task<AgentMessageListResponse> GetMessagesAsync(
        AgentIdentity identity, string secret, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { "api/agent/messages" };
        return await GetWithFallbackAsync<AgentMessageListResponse>(identity, secret, timeout, routes, "Message list failed", ct).ConfigureAwait(false);
    }

    public async Task<SubmitRemoteFrameResponse> SubmitRemoteFrameAsync(
        AgentIdentity identity, string secret, Guid sessionId, SubmitRemoteFrameRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { $"api/agent/remote/sessions/{sessionId}/frames" };
        return await PostWithFallbackAsync<SubmitRemoteFrameRequest, SubmitRemoteFrameResponse>(identity, secret, timeout, routes, request, "Remote frame submit failed", ct).ConfigureAwait(false);
    }

    public async Task<PollRemoteInputEventsResponse> PollRemoteInputEventsAsync(
        AgentIdentity identity, string secret, Guid sessionId, PollRemoteInputEventsRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { $"api/agent/remote/sessions/{sessionId}/input/poll" };
        return await PostWithFallbackAsync<PollRemoteInputEventsRequest, PollRemoteInputEventsResponse>(identity, secret, timeout, routes, request, "Remote input poll failed", ct).ConfigureAwait(false);
    }

    public async Task<PollRemoteFileChunksResponse> PollRemoteFileChunksAsync(
        AgentIdentity identity, string secret, Guid sessionId, PollRemoteFileChunksRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { $"api/agent/remote/sessions/{sessionId}/files/poll" };
        return await PostWithFallbackAsync<PollRemoteFileChunksRequest, PollRemoteFileChunksResponse>(identity, secret, timeout, routes, request, "Remote file transfer poll failed", ct).ConfigureAwait(false);
    }

    public async Task<PollRemoteClipboardTextResponse> PollRemoteClipboardTextAsync(
        AgentIdentity identity, string secret, Guid sessionId, PollRemoteClipboardTextRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        string[] routes = { $"api/agent/remote/sessions/{sessionId}/clipboard/text/poll" };
        return await PostWithFallbackAsync<PollRemoteClipboardTextRequest, PollRemoteClipboardTextResponse>(identity, secret, timeout, routes, request, "Remote clipboard text poll failed", ct).ConfigureAwait(false);
    }

    public async Task<HeartbeatResponse> ReportOfflineAsync(
        AgentIdentity identity, string secret, HeartbeatRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        // Shares the heartbeat request and response types but uses its own routes and failure
        // text.
        string[] routes = { "api/agent/offline", "api/agent/status/offline" };
        return await PostWithFallbackAsync<HeartbeatRequest, HeartbeatResponse>(identity, secret, timeout, routes, request, "Offline report failed", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared GET path for authenticated calls. It continues on 404 and 405 and on requests that
    /// get no response; any other non-success status returns at once with the composed failure
    /// message, which replaces any message the server sent.
    /// </summary>
    private async Task<T> GetWithFallbackAsync<T>(
        AgentIdentity identity,
        string secret,
        TimeSpan timeout,
        IReadOnlyList<string> routes,
        string failurePrefix,
        CancellationToken ct) where T : new()
    {
        var attempted = new List<string>();
        ResponseEnvelope<T> last = CreateEmptyEnvelope<T>();

        // Base URLs come from the stored identity, with the explicit agent API URL first.
        foreach (var baseUrl in BuildAgentBaseCandidates(identity))
        {
            using var client = CreateClient(baseUrl, timeout);
            // Credentials travel as default headers, so every request on this client carries them.
            AddAgentHeaders(client, identity, secret);

            foreach (var route in routes)
            {
                attempted.Add(Combine(client.BaseAddress!, route));
                HttpResponseMessage response;
                try
                {
                    response = await client.GetAsync(route, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransientHttpFailure(ex, ct))
                {
                    last = new ResponseEnvelope<T>(new T(), 0, ex.Message);
                    continue;
                }

                var envelope = await ReadEnvelopeAsync<T>(response, ct).ConfigureAwait(false);
                last = envelope;
                if (response.IsSuccessStatusCode)
                {
                    return envelope.Payload;
                }

                // 405 also moves on, so a route that exists only for another verb does not end the
                // search.
                if (response.StatusCode != HttpStatusCode.NotFound &&
                    response.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    var failed = envelope.Payload;
                    SetFailure(failed, BuildFailureMessage(failurePrefix, envelope, attempted));
                    return failed;
                }
            }
        }

        var finalFail = last.Payload;
        SetFailure(finalFail, BuildFailureMessage(failurePrefix, last, attempted));
        return finalFail;
    }

    /// <summary>
    /// PUT counterpart of the GET helper, with the same rules for continuing, stopping and building
    /// the failure message.
    /// </summary>
    private async Task<TResponse> PutWithFallbackAsync<TRequest, TResponse>(
        AgentIdentity identity,
        string secret,
        TimeSpan timeout,
        IReadOnlyList<string> routes,
        TRequest request,
        string failurePrefix,
        CancellationToken ct) where TResponse : new()
    {
        var attempted = new List<string>();
        ResponseEnvelope<TResponse> last = CreateEmptyEnvelope<TResponse>();

        foreach (var baseUrl in BuildAgentBaseCandidates(identity))
        {
            using var client = CreateClient(baseUrl, timeout);
            AddAgentHeaders(client, identity, secret);

            foreach (var route in routes)
            {
                attempted.Add(Combine(client.BaseAddress!, route));
                HttpResponseMessage response;
                try
                {
                    response = await client.PutAsJsonAsync(route, request, JsonOptions, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransientHttpFailure(ex, ct))
                {
                    last = new ResponseEnvelope<TResponse>(new TResponse(), 0, ex.Message);
                    continue;
                }

                var envelope = await ReadEnvelopeAsync<TResponse>(response, ct).ConfigureAwait(false);
                last = envelope;
                if (response.IsSuccessStatusCode)
                {
                    return envelope.Payload;
                }

                if (response.StatusCode != HttpStatusCode.NotFound &&
                    response.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    var failed = envelope.Payload;
                    SetFailure(failed, BuildFailureMessage(failurePrefix, envelope, attempted));
                    return failed;
                }
            }
        }

        var finalFail = last.Payload;
        SetFailure(finalFail, BuildFailureMessage(failurePrefix, last, attempted));
        return finalFail;
    }

    /// <summary>
    /// POST counterpart used by most public calls; the request object is serialized with the shared
    /// Web options on every attempt.
    /// </summary>
    private async Task<TResponse> PostWithFallbackAsync<TRequest, TResponse>(
        AgentIdentity identity,
        string secret,
        TimeSpan timeout,
        IReadOnlyList<string> routes,
        TRequest request,
        string failurePrefix,
        CancellationToken ct) where TResponse : new()
    {
        var attempted = new List<string>();
        ResponseEnvelope<TResponse> last = CreateEmptyEnvelope<TResponse>();

        foreach (var baseUrl in BuildAgentBaseCandidates(identity))
        {
            using var client = CreateClient(baseUrl, timeout);
            AddAgentHeaders(client, identity, secret);

            foreach (var route in routes)
            {
                attempted.Add(Combine(client.BaseAddress!, route));
                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsJsonAsync(route, request, JsonOptions, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransientHttpFailure(ex, ct))
                {
                    last = new ResponseEnvelope<TResponse>(new TResponse(), 0, ex.Message);
                    continue;
                }

                var envelope = await ReadEnvelopeAsync<TResponse>(response, ct).ConfigureAwait(false);
                last = envelope;
                if (response.IsSuccessStatusCode)
                {
                    return envelope.Payload;
                }

                if (response.StatusCode != HttpStatusCode.NotFound &&
                    response.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    var failed = envelope.Payload;
                    SetFailure(failed, BuildFailureMessage(failurePrefix, envelope, attempted));
                    return failed;
                }
            }
        }

        var finalFail = last.Payload;
        SetFailure(finalFail, BuildFailureMessage(failurePrefix, last, attempted));
        return finalFail;
    }

    /// <summary>
    /// TResponse is only constrained to new(), so the flags are set by reflection on properties
    /// named Success and Message; a type lacking either public property just skips that step.
    /// </summary>
    private static void SetFailure<T>(T payload, string message)
    {
        var type = typeof(T);
        type.GetProperty("Success")?.SetValue(payload, false);
        type.GetProperty("Message")?.SetValue(payload, message);
    }

    private HttpClient CreateClient(string baseUrl, TimeSpan timeout)
    {
        var client = _httpClientFactory.CreateClient("SolraTia.Api");
        client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        client.Timeout = timeout;
        // Removing first keeps a single value if the named client already sets this header.
        client.DefaultRequestHeaders.Remove("X-Talvolia-Agent-Client");
        client.DefaultRequestHeaders.Add("X-Talvolia-Agent-Client", "SolraTia/8.0");
        return client;
    }

    /// <summary>
    /// Remove-then-add keeps exactly one value per header, even if the client was configured with
    /// them already.
    /// </summary>
    private static void AddAgentHeaders(HttpClient client, AgentIdentity identity, string secret)
    {
        client.DefaultRequestHeaders.Remove("X-Talvolia-Agent-Id");
        client.DefaultRequestHeaders.Remove("X-Talvolia-Agent-KeyId");
        client.DefaultRequestHeaders.Remove("X-Talvolia-Agent-Secret");
        client.DefaultRequestHeaders.Add("X-Talvolia-Agent-Id", identity.AgentId);
        client.DefaultRequestHeaders.Add("X-Talvolia-Agent-KeyId", identity.KeyId);
        client.DefaultRequestHeaders.Add("X-Talvolia-Agent-Secret", secret);
    }

    private static IReadOnlyList<string> BuildAgentBaseCandidates(AgentIdentity identity)
    {
        var result = new List<string>();
        // Case-insensitive, so URLs differing only in letter case are tried once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var v = value.Trim().TrimEnd('/');
            if (seen.Add(v))
            {
                result.Add(v);
            }
        }

        Add(identity.AgentApiBaseUrl);
        foreach (var dedicated in BuildDedicatedAgentApiCandidates(identity.ServerBaseUrl))
        {
            Add(dedicated);
        }

        Add(identity.ServerBaseUrl);
        // The origin is added in case the server URL carries a path that the API does not live
        // under.
        if (Uri.TryCreate(identity.ServerBaseUrl, UriKind.Absolute, out var uri))
        {
            Add(uri.Scheme + "://" + uri.Authority);
        }

        return result;
    }

    /// <summary>
    /// Same ordering and deduplication as the identity version, minus the explicit agent API URL,
    /// which does not exist before registration.
    /// </summary>
    private static IReadOnlyList<string> BuildBaseCandidates(string baseUrl)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var v = value.Trim().TrimEnd('/');
            if (seen.Add(v))
            {
                result.Add(v);
            }
        }

        foreach (var dedicated in BuildDedicatedAgentApiCandidates(baseUrl))
        {
            Add(dedicated);
        }

        Add(baseUrl);
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            Add(uri.Scheme + "://" + uri.Authority);
        }

        return result;
    }

    /// <summary>
    /// Maps a server URL to dedicated agent API hosts. Loopback yields the fixed local address
    /// whose scheme matches first, then both fixed local addresses. The dedicated agent host yields
    /// its own origin, port included. The main domain or any subdomain of it yields the fixed agent
    /// host over https. Any other host yields nothing.
    /// </summary>
    private static IEnumerable<string> BuildDedicatedAgentApiCandidates(string baseUrl)
    {
        // A blank, relative or unparsable URL yields no dedicated candidates.
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var uri))
        {
            yield break;
        }

        if (IsLoopback(uri.Host))
        {
            // Both fixed addresses are yielded again after this one; callers drop the duplicate,
            // so only the order changes with the scheme.
            yield return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? "https://localhost:7101"
                : "http://localhost:5101";
            yield return "https://localhost:7101";
            yield return "http://localhost:5101";
            yield break;
        }

        // Checked before the subdomain rule below, so a URL on the agent host keeps its own scheme
        // and port instead of being rewritten to https.
        if (uri.Host.Equals("agent.vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            yield return uri.Scheme + "://" + uri.Authority;
            yield break;
        }

        if (uri.Host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("www.vendor.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("app.vendor.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            yield return "https://agent.vendor.example";
        }
    }

    private static bool IsLoopback(string host)
    {
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("[::1]", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These are the failures treated as "no response": the route loop continues and the attempt is
    /// recorded with status 0. Any other exception, and the caller's own cancellation, propagates to
    /// the caller.
    /// </summary>
    private static bool IsTransientHttpFailure(Exception ex, CancellationToken ct)
    {
        // A client timeout surfaces as TaskCanceledException while the caller's token is still
        // live, so it counts as transient. Once the caller's token is cancelled the filter fails
        // and the exception propagates.
        return !ct.IsCancellationRequested &&
               ex is HttpRequestException or TaskCanceledException or TimeoutException or IOException;
    }

    /// <summary>
    /// The body is parsed only if it is non-blank and looks like JSON. A parse error, or a body of
    /// JSON null, falls back to a new T. The raw text is kept in every case for the failure
    /// message.
    /// </summary>
    private static async Task<ResponseEnvelope<T>> ReadEnvelopeAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : new()
    {
        string raw = string.Empty;
        try
        {
            raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Example: an HTML error page served as text/html and starting with "<" is not parsed,
            // so the payload stays blank.
            if (!string.IsNullOrWhiteSpace(raw) && LooksLikeJson(response, raw))
            {
                var parsed = JsonSerializer.Deserialize<T>(raw, JsonOptions);
                if (parsed is not null)
                {
                    return new ResponseEnvelope<T>(parsed, response.StatusCode, raw);
                }
            }
        }
        catch (JsonException)
        {
            // Parse error; keep raw body for user-facing diagnostics.
        }

        return new ResponseEnvelope<T>(new T(), response.StatusCode, raw);
    }

    /// <summary>
    /// A content type containing "json" (including forms such as application/problem+json) is
    /// enough; otherwise the body is sniffed for a leading "{" or "[".
    /// </summary>
    private static bool LooksLikeJson(HttpResponseMessage response, string raw)
    {
        var contentType = response.Content.Headers.ContentType?.MediaType;
        if (!string.IsNullOrWhiteSpace(contentType) &&
            contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var trimmed = raw.TrimStart();
        return trimmed.StartsWith("{") || trimmed.StartsWith("[");
    }

    private static string BuildFailureMessage<T>(string prefix, ResponseEnvelope<T> last, IReadOnlyList<string> attempted) where T : new()
    {
        var status = (int)last.StatusCode == 0 ? "no response" : ((int)last.StatusCode).ToString();
        var body = string.IsNullOrWhiteSpace(last.RawBody)
            ? string.Empty
            : Truncate(last.RawBody, 260);
        var route = attempted.Count == 0 ? "-" : string.Join(" | ", attempted);

        if (!string.IsNullOrWhiteSpace(body))
        {
            return $"{prefix}: {status}. Tried: {route}. Server response: {body}";
        }

        return $"{prefix}: {status}. Tried: {route}";
    }

    /// <summary>
    /// Status 0 and an empty body make a failure report read "no response" with no server response
    /// part.
    /// </summary>
    private static ResponseEnvelope<T> CreateEmptyEnvelope<T>() where T : new()
    {
        return new ResponseEnvelope<T>(new T(), 0, string.Empty);
    }

    /// <summary>
    /// The base address always ends in "/", so the route is appended under its path.
    /// </summary>
    private static string Combine(Uri baseAddress, string route)
    {
        return new Uri(baseAddress, route).ToString();
    }

    /// <summary>
    /// Line breaks become spaces before length is measured, so the result is a single line of at
    /// most max characters plus "..." (263 for the 260 used above).
    /// </summary>
    private static string Truncate(string value, int max)
    {
        var oneLine = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (oneLine.Length > max)
        {
            return oneLine[..max] + "...";
        }

        return oneLine;
    }

    /// <summary>
    /// Holds the parsed or blank payload, the HTTP status (0 when no response arrived), and either
    /// the raw body or an exception message.
    /// </summary>
    private sealed record ResponseEnvelope<T>(T Payload, HttpStatusCode StatusCode, string RawBody);
}
