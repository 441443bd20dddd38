/*
 * Enrolls the device in a single pass: it validates the profile, loads and normalizes settings,
 * uses a setup code to look up the server address from a list of bootstrap endpoints, collects a
 * device snapshot, and then tries registration endpoints in order. One mutable settings object is
 * loaded once and changed by each stage. It is saved only after a registration that returns
 * complete credentials. The returned secret is passed through the secret protector before the
 * identity is stored. Every endpoint, whether typed by the user, looked up or built in, passes the
 * same scheme check before any call.
 */
using SolraTia.Application.Abstractions;
using SolraTia.Application.Dto;
using SolraTia.Domain.Common;
using SolraTia.Domain.Identity;
using SolraTia.Domain.Snapshots;

namespace SolraTia.Application.Services;

public sealed class AgentEnrollmentService
{
    private readonly ISettingsStore _settingsStore;
    private readonly IAgentIdentityStore _identityStore;
    private readonly ISecretProtector _secretProtector;
    private readonly IDeviceSnapshotCollector _snapshotCollector;
    private readonly IITAgentApiClient _apiClient;

    public AgentEnrollmentService(
        ISettingsStore settingsStore,
        IAgentIdentityStore identityStore,
        ISecretProtector secretProtector,
        IDeviceSnapshotCollector snapshotCollector,
        IITAgentApiClient apiClient)
    {
        _settingsStore = settingsStore;
        _identityStore = identityStore;
        _secretProtector = secretProtector;
        _snapshotCollector = snapshotCollector;
        _apiClient = apiClient;
    }

    /// <summary>
    /// Reports every validation, lookup or registration problem as a failed result rather than an
    /// exception. On success the result carries the stored identity, and the message differs when
    /// the server reports that approval is pending.
    /// </summary>
    public async Task<OperationResult<AgentIdentity>> EnrollAsync(EnrollmentProfile profile, CancellationToken ct = default)
    {
        // Any one of the three codes is enough. A profile with only an organization or enrollment
        // code skips the setup-code lookup below and registers directly against the
        // bootstrap-based candidates.
        if (string.IsNullOrWhiteSpace(profile.SetupCode)
            && string.IsNullOrWhiteSpace(profile.OrganizationCode)
            && string.IsNullOrWhiteSpace(profile.EnrollmentCode))
        {
            return OperationResult<AgentIdentity>.Fail("Kurulum kodu gereklidir.");
        }

        if (string.IsNullOrWhiteSpace(profile.FirstName))
            return OperationResult<AgentIdentity>.Fail("Ad gereklidir.");

        if (string.IsNullOrWhiteSpace(profile.LastName))
            return OperationResult<AgentIdentity>.Fail("Soyad gereklidir.");

        var settings = await _settingsStore.LoadAsync(ct);
        settings.Normalize();

        var bootstrapUrl = string.IsNullOrWhiteSpace(profile.ServerBaseUrl) ? settings.BootstrapBaseUrl : profile.ServerBaseUrl.Trim().TrimEnd('/');
        // Runs before any network call, so a plain-HTTP public address fails at once, even if a
        // setup code would later point elsewhere.
        if (!IsAllowedEndpoint(bootstrapUrl, settings.IsDevelopment))
        {
            return OperationResult<AgentIdentity>.Fail("Production bağlantısı HTTPS olmalıdır. HTTP yalnızca localhost/development test için kullanılabilir.");
        }

        // Without a setup code, registration targets start from the bootstrap address.
        var finalServerUrl = bootstrapUrl;
        var setupCode = profile.SetupCode?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(setupCode))
        {
            var bootstrapCandidates = BuildBootstrapCandidates(bootstrapUrl, settings.AgentApiBaseUrl, settings.IsDevelopment).ToArray();

            ResolveProvisioningCodeResponse? resolved = null;
            var lastError = string.Empty;
            // The first candidate that resolves wins and also replaces bootstrapUrl, so the
            // address later saved as BootstrapBaseUrl is the one that answered. Each failure
            // overwrites lastError, so only the last reason reaches the message.
            foreach (var candidate in bootstrapCandidates)
            {
                if (!IsAllowedEndpoint(candidate, settings.IsDevelopment))
                {
                    lastError = $"Bootstrap endpoint not allowed: {candidate}";
                    continue;
                }

                var tryResolve = await _apiClient
                    .ResolveProvisioningCodeAsync(candidate, setupCode, TimeSpan.FromSeconds(settings.HttpTimeoutSeconds), ct)
                    .ConfigureAwait(false);

                if (tryResolve.Success)
                {
                    resolved = tryResolve;
                    bootstrapUrl = candidate;
                    break;
                }

                lastError = string.IsNullOrWhiteSpace(tryResolve.Message)
                    ? $"Provisioning resolve failed from {candidate}."
                    : $"{candidate}: {tryResolve.Message}";
            }

            // resolved stays null when every candidate failed or was blocked, and also when the
            // candidate list is empty.
            if (resolved is null || !resolved.Success)
            {
                return OperationResult<AgentIdentity>.Fail(
                    $"Kurulum kodu çözümlenemedi. Denenen bootstrap adresleri: {string.Join(", ", bootstrapCandidates)}. Son hata: {lastError}");
            }

            if (string.IsNullOrWhiteSpace(resolved.ServerBaseUrl))
            {
                return OperationResult<AgentIdentity>.Fail("Kurulum kodu server adresi çözümleyemedi.");
            }

            finalServerUrl = NormalizeServerBaseUrl(resolved.ServerBaseUrl);
            if (!IsAllowedEndpoint(finalServerUrl, settings.IsDevelopment))
            {
                return OperationResult<AgentIdentity>.Fail("Çözümlenen production endpoint HTTPS olmalıdır.");
            }

            // The interval values from the lookup response are copied as they are, and a blank
            // support message keeps the current title. The registration response overwrites these
            // values again.
            settings.SupportTitle = string.IsNullOrWhiteSpace(resolved.SupportMessage) ? settings.SupportTitle : resolved.SupportMessage;
            settings.HeartbeatIntervalSeconds = resolved.HeartbeatIntervalSeconds;
            settings.SnapshotIntervalMinutes = resolved.SnapshotIntervalMinutes;
        }

        // Only in memory for now: it reaches the store at SaveAsync after a successful
        // registration, and any early return discards it.
        settings.BootstrapBaseUrl = bootstrapUrl;
        settings.Normalize();

        // The snapshot is collected once and sent with every registration attempt.
        var snapshot = await _snapshotCollector.CollectAsync(
            settings.AgentVersion,
            TimeSpan.FromSeconds(settings.CollectorTimeoutSeconds),
            ct);

        RegisterAgentResponse? response = null;
        string? successfulServerBaseUrl = null;
        var registrationAttempts = new List<string>();
        // Order is the stored agent API base, then the resolved server, then the bootstrap
        // address, all cut to scheme and authority with duplicates removed. If all three match,
        // there is a single attempt.
        var registerCandidates = BuildRegistrationCandidates(finalServerUrl, bootstrapUrl, settings.AgentApiBaseUrl).ToArray();
        foreach (var candidate in registerCandidates)
        {
            // Blocked candidates are still recorded, so the failure message lists them.
            if (!IsAllowedEndpoint(candidate, settings.IsDevelopment))
            {
                registrationAttempts.Add($"{candidate} => blocked by endpoint policy");
                continue;
            }
            // A new profile for each attempt carries the trimmed setup code and the current
            // candidate, leaving the caller's profile unchanged.
            var nextProfile = new EnrollmentProfile
            {
                SetupCode = setupCode,
                OrganizationCode = profile.OrganizationCode,
                EnrollmentCode = profile.EnrollmentCode,
                FirstName = profile.FirstName,
                LastName = profile.LastName,
                ServerBaseUrl = candidate
            };

            var tryRegister = await _apiClient.RegisterAsync(
                candidate,
                nextProfile,
                snapshot,
                settings.AgentVersion,
                ct).ConfigureAwait(false);

            // response always holds the latest attempt, so after the loop it is either the success
            // or the last failure.
            response = tryRegister;
            registrationAttempts.Add($"{candidate} => {(tryRegister.Success ? "Success" : tryRegister.Message)}");

            if (!tryRegister.Success)
                continue;

            successfulServerBaseUrl = NormalizeServerBaseUrl(candidate);
            break;
        }

        // successfulServerBaseUrl is set only on the success path. When no candidate existed at
        // all, attemptSummary is null and the message ends after "Registration failed."
        if (response is null || !response.Success || string.IsNullOrWhiteSpace(successfulServerBaseUrl))
        {
            var attemptSummary = registrationAttempts.Count == 0
                ? response?.Message
                : string.Join(" | ", registrationAttempts);
            return OperationResult<AgentIdentity>.Fail($"Registration failed. {attemptSummary}");
        }

        // Nothing has been persisted yet, so a response with missing credentials leaves both
        // stores unchanged.
        if (!response.DeviceId.HasValue || string.IsNullOrWhiteSpace(response.AgentId) ||
            string.IsNullOrWhiteSpace(response.KeyId) || string.IsNullOrWhiteSpace(response.Secret))
        {
            return OperationResult<AgentIdentity>.Fail("Registration response is missing credential information.");
        }

        settings.ServerBaseUrl = successfulServerBaseUrl;
        // AgentApiBaseUrl is replaced only when the winning address passes the dedicated-agent
        // check or no value is stored. Otherwise the existing value is kept, even though
        // registration used another address.
        if (IsLikelyDedicatedAgentApi(successfulServerBaseUrl) || string.IsNullOrWhiteSpace(settings.AgentApiBaseUrl))
        {
            settings.AgentApiBaseUrl = successfulServerBaseUrl;
        }
        settings.HeartbeatIntervalSeconds = response.HeartbeatIntervalSeconds;
        settings.SnapshotIntervalMinutes = response.SnapshotIntervalMinutes;
        settings.SupportTitle = string.IsNullOrWhiteSpace(response.SupportMessage)
            ? settings.SupportTitle
            : response.SupportMessage;
        settings.Normalize();
        // Settings are written before the identity. If the identity save fails, the settings
        // already point at the new server.
        await _settingsStore.SaveAsync(settings, ct);

        // DeviceCode falls back to empty when absent. The secret is kept only in protected form,
        // and the time comes from the local clock in UTC.
        var identity = new AgentIdentity
        {
            DeviceId = response.DeviceId.Value,
            AgentId = response.AgentId,
            DeviceCode = response.DeviceCode ?? string.Empty,
            KeyId = response.KeyId,
            ProtectedSecret = _secretProtector.Protect(response.Secret),
            ServerBaseUrl = settings.ServerBaseUrl,
            AgentApiBaseUrl = settings.AgentApiBaseUrl,
            SupportMessage = response.SupportMessage,
            RegisteredAtUtc = DateTime.UtcNow
        };

        await _identityStore.SaveAsync(identity, ct);

        var message = response.PendingApproval
            ? "Cihaz kaydı alındı. IT yöneticisi onayı bekleniyor."
            : "Cihaz başarıyla kaydedildi.";

        return OperationResult<AgentIdentity>.Ok(identity, message);
    }

    /// <summary>
    /// Gives the normalized bootstrap address without any network call.
    /// </summary>
    public async Task<string> GetDefaultServerUrlAsync(CancellationToken ct = default)
    {
        var settings = await _settingsStore.LoadAsync(ct);
        settings.Normalize();
        return settings.BootstrapBaseUrl;
    }

    private static string NormalizeServerBaseUrl(string serverBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(serverBaseUrl))
            return string.Empty;

        var raw = serverBaseUrl.Trim().TrimEnd('/');

        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return $"{uri.Scheme}://{uri.Authority}";
        }

        return raw;
    }

    /// <summary>
    /// Unlike the registration candidates, these keep any path because they use NormalizeServerUrl.
    /// Order is the stored agent API base, then the primary bootstrap, then, in development, the
    /// loopback addresses.
    /// </summary>
    private static IEnumerable<string> BuildBootstrapCandidates(string primaryBootstrapUrl, string agentApiBaseUrl, bool isDevelopment)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        void Add(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            var normalized = NormalizeServerUrl(url);
            if (!seen.Add(normalized))
                return;

            result.Add(normalized);
        }

        Add(agentApiBaseUrl);
        Add(primaryBootstrapUrl);
        // A local responder is trusted to name the server only in development.
        if (isDevelopment)
        {
            Add("http://localhost:5011");
            Add("http://127.0.0.1:5011");
        }

        return result;
    }

    private static IEnumerable<string> BuildRegistrationCandidates(string resolvedServerUrl, string resolvedFromBootstrapUrl, string agentApiBaseUrl)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        void Add(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            var normalized = NormalizeServerBaseUrl(url);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            if (!seen.Add(normalized))
                return;

            result.Add(normalized);
        }

        Add(agentApiBaseUrl);
        Add(resolvedServerUrl);
        Add(resolvedFromBootstrapUrl);

        return result;
    }

    /// <summary>
    /// Removes only surrounding spaces and trailing slashes, keeping the path and query. Callers
    /// reach it only with non-blank input.
    /// </summary>
    internal static string NormalizeServerUrl(string url)
    {
        return url.Trim().TrimEnd('/');
    }

    /// <summary>
    /// True for one fixed host, either of two fixed ports, or a path containing "agent" in any
    /// case. Input that does not parse as an absolute URI gives false.
    /// </summary>
    private static bool IsLikelyDedicatedAgentApi(string serverBaseUrl)
    {
        if (!Uri.TryCreate(serverBaseUrl, UriKind.Absolute, out var uri))
            return false;

        return uri.Host.Equals("agent.cylevan.example", StringComparison.OrdinalIgnoreCase)
               || uri.Port == 7101 || uri.Port == 5101
               || uri.AbsolutePath.Contains("agent", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAllowedEndpoint(string serverBaseUrl, bool isDevelopment)
    {
        if (!Uri.TryCreate(serverBaseUrl, UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            return false;

        return isDevelopment ||
               uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("[::1]", StringComparison.OrdinalIgnoreCase);
    }
}
