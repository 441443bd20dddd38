/*
 * Configuration for the agent's server endpoints, timers, support text and remote-access policy,
 * with a default on each property. Normalize repairs an instance in place: it fills blank values,
 * trims URLs, derives the agent API address from the server address and raises intervals and
 * timeouts to their minimums. Its steps run in a fixed order because each URL default depends on
 * values resolved before it.
 */
namespace SolraTia.Domain.Settings;

public sealed class AgentSettings
{
    public string BootstrapBaseUrl { get; set; } = "https://vendor.example";

    public string ServerBaseUrl { get; set; } = "https://vendor.example";

    public string AgentApiBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Normalize always resets this to false, so a loaded true value does not survive
    /// normalization.
    /// </summary>
    public bool FallbackToWebAppAgentEndpoints { get; set; }
    public bool PreferDedicatedAgentApi { get; set; } = true;
    public string EnvironmentName { get; set; } = "Production";

    /// <summary>
    /// Case-insensitive, so "development" also counts; any other name is treated as
    /// non-development.
    /// </summary>
    public bool IsDevelopment =>
        string.Equals(EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase);

    public bool EnableLanDirectRemote { get; set; } = true;
    public bool PreferRelayRemote { get; set; } = true;
    public bool AllowServerUrlEdit { get; set; }
    public bool AllowRemoteControl { get; set; }
    public bool AllowFileTransfer { get; set; }
    public bool AllowClipboardText { get; set; }
    public bool AllowPowerCommands { get; set; }
    public bool AllowUnattendedAccess { get; set; }
    public bool HasRemotePassword { get; set; }
    public DateTime? PolicyUpdatedAtUtc { get; set; }
    public DateTime? MessageUpdatedAtUtc { get; set; }
    public string AgentVersion { get; set; } = Common.AgentConstants.AgentVersion;
    public bool StartWithWindows { get; set; } = true;
    public bool StartMinimizedToTray { get; set; } = true;
    public bool SnapshotOnStartup { get; set; } = true;
    public int HeartbeatIntervalSeconds { get; set; } = 60;
    public int SnapshotIntervalMinutes { get; set; } = 60;
    public int HttpTimeoutSeconds { get; set; } = 20;
    public int CollectorTimeoutSeconds { get; set; } = 20;
    public string SupportTitle { get; set; } = "Talvolia IT Support";
    public string SupportMessage { get; set; } = "Talvolia IT Support";
    public string SupportSeverity { get; set; } = "Info";
    public bool AllowRemoteView { get; set; } = true;
    public bool RequireLocalApprovalForRemoteControl { get; set; } = true;

    public void Normalize()
    {
        // Environment is settled first because IsDevelopment, read below, picks the bootstrap and
        // agent API defaults.
        if (string.IsNullOrWhiteSpace(EnvironmentName))
            EnvironmentName = "Production";

        if (string.IsNullOrWhiteSpace(BootstrapBaseUrl))
            BootstrapBaseUrl = IsDevelopment ? "http://localhost:5011" : "https://vendor.example";

        BootstrapBaseUrl = NormalizeUrl(BootstrapBaseUrl);

        // A blank server URL falls back to the bootstrap URL, which is already normalized at this
        // point.
        if (string.IsNullOrWhiteSpace(ServerBaseUrl))
            ServerBaseUrl = BootstrapBaseUrl;

        ServerBaseUrl = NormalizeUrl(ServerBaseUrl);

        // Derivation runs only when no agent API URL was given; an explicit one is kept and only
        // trimmed.
        if (string.IsNullOrWhiteSpace(AgentApiBaseUrl))
            AgentApiBaseUrl = ResolveDefaultAgentApiBaseUrl(ServerBaseUrl, BootstrapBaseUrl, IsDevelopment);
        else
            AgentApiBaseUrl = NormalizeUrl(AgentApiBaseUrl);

        // These are floors only with no upper limits, e.g. a heartbeat of 5 becomes 15 while 600
        // stays 600.
        if (HeartbeatIntervalSeconds < 15) HeartbeatIntervalSeconds = 15;
        if (SnapshotIntervalMinutes < 5) SnapshotIntervalMinutes = 5;
        if (HttpTimeoutSeconds < 5) HttpTimeoutSeconds = 5;
        if (CollectorTimeoutSeconds < 5) CollectorTimeoutSeconds = 5;
        FallbackToWebAppAgentEndpoints = false;
        if (string.IsNullOrWhiteSpace(AgentVersion)) AgentVersion = Common.AgentConstants.AgentVersion;
        if (string.IsNullOrWhiteSpace(SupportTitle)) SupportTitle = "Talvolia IT Support";
        // Runs after the title is filled, so a blank message copies the final title.
        if (string.IsNullOrWhiteSpace(SupportMessage)) SupportMessage = SupportTitle;
        if (string.IsNullOrWhiteSpace(SupportSeverity)) SupportSeverity = "Info";
    }

    /// <summary>
    /// Trims surrounding whitespace and every trailing slash, so a value ending in "//" loses both
    /// slashes.
    /// </summary>
    private static string NormalizeUrl(string value) => value.Trim().TrimEnd('/');

    /// <summary>
    /// Maps the source URL to an agent API base: loopback hosts get a fixed local address chosen by
    /// scheme, the dedicated agent host keeps its own scheme and authority, other hosts in the
    /// vendor domain map to the fixed HTTPS agent host, and anything else is used as-is in
    /// development or empty otherwise.
    /// </summary>
    private static string ResolveDefaultAgentApiBaseUrl(string serverBaseUrl, string bootstrapBaseUrl, bool isDevelopment)
    {
        var sourceUrl = !string.IsNullOrWhiteSpace(serverBaseUrl) ? serverBaseUrl : bootstrapBaseUrl;

        // A relative or malformed URL yields an empty string instead of throwing.
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
            return string.Empty;

        if (IsLoopback(uri.Host))
            return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "https://localhost:7101" : "http://localhost:5101";

        // Checked before the domain-wide match below, which would otherwise also catch this host
        // and force the fixed HTTPS address.
        if (uri.Host.Equals("agent.vendor.example", StringComparison.OrdinalIgnoreCase))
            return uri.Scheme + "://" + uri.Authority;

        // The EndsWith test already covers the www and app hosts; the bare domain needs its own
        // test because it lacks the leading dot.
        if (uri.Host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("www.vendor.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("app.vendor.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            return "https://agent.vendor.example";
        }

        return isDevelopment ? sourceUrl : string.Empty;
    }

    /// <summary>
    /// Uri.Host returns IPv6 addresses in brackets, hence the bracketed form; only these three
    /// exact spellings count, so other loopback addresses fall through to the domain checks.
    /// </summary>
    private static bool IsLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
        host.Equals("[::1]", StringComparison.OrdinalIgnoreCase);
}
