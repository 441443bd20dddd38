using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SolraTia.Application.Services;
using SolraTia.Domain.Settings;
using SolraTia.Infrastructure.Windows.Api;
using SolraTia.Infrastructure.Windows.Collectors;
using SolraTia.Infrastructure.Windows.Security;
using SolraTia.Infrastructure.Windows.Startup;
using SolraTia.Infrastructure.Windows.Storage;
using SolraTia.Stubs.AgentServer;
using SolraTia.WinForms.Deployment;

// Mono creates the user's DPAPI key pair on first use; parallel classes would each create one and lose a secret.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolraTia.Tests;

/// <summary>
/// Joins the real classes the way Program does, over a temporary data folder.
/// </summary>
internal sealed class AgentHarness : IDisposable
{
    private AgentServer? _server;

    public AgentHarness()
    {
        Folder = Path.Combine(Path.GetTempPath(), "solratia-" + Guid.NewGuid().ToString("N"));
        SettingsStore = new JsonSettingsStore(Folder);
        IdentityStore = new JsonAgentIdentityStore(Folder);
        Startup = new RegistryStartupRegistrationService("/opt/solratia/SolraTia.WinForms.exe");
        var httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        ApiClient = new ITAgentApiClient(httpClientFactory);
        Enrollment = new AgentEnrollmentService(SettingsStore, IdentityStore, new DpapiSecretProtector(), new WindowsDeviceSnapshotCollector(), ApiClient);
    }

    public string Folder { get; }
    public JsonSettingsStore SettingsStore { get; }
    public JsonAgentIdentityStore IdentityStore { get; }
    public RegistryStartupRegistrationService Startup { get; }
    public ITAgentApiClient ApiClient { get; }
    public AgentEnrollmentService Enrollment { get; }

    public Task<int> RunAsync(params string[] args) =>
        new AgentDeploymentCommandRunner(SettingsStore, IdentityStore, Startup, Enrollment).ExecuteAsync(new AgentDeploymentCommandLine(args));

    public StringWriter ServerLog { get; } = new();

    /// <summary>
    /// Hosts the agent server stand-in on a free loopback port and points the settings at it, as
    /// --write-settings --server does, so no default public host is tried.
    /// </summary>
    public AgentServer StartServer(bool pendingApproval = false, params string[] setupCodes)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new AgentServer($"http://localhost:{port}/", setupCodes, pendingApproval, ServerLog);
        _server.Start();
        SettingsStore.SaveAsync(new AgentSettings { ServerBaseUrl = _server.BaseUrl, BootstrapBaseUrl = _server.BaseUrl }).GetAwaiter().GetResult();
        return _server;
    }

    public static string Unprotect(string protectedSecret) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), null, DataProtectionScope.CurrentUser));

    public void Dispose()
    {
        _server?.Dispose();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}
