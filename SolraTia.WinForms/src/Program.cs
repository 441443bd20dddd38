using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using SolraTia.Application.Services;
using SolraTia.Domain.Common;
using SolraTia.Infrastructure.Windows.Api;
using SolraTia.Infrastructure.Windows.Collectors;
using SolraTia.Infrastructure.Windows.Security;
using SolraTia.Infrastructure.Windows.Startup;
using SolraTia.Infrastructure.Windows.Storage;
using SolraTia.WinForms.Deployment;
using SolraTia.WinForms.Forms;

namespace SolraTia.WinForms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AgentConstants.ProgramDataCompanyFolder,
            AgentConstants.ProgramDataProductFolder);
        var settingsStore = new JsonSettingsStore(dataFolder);
        var identityStore = new JsonAgentIdentityStore(dataFolder);
        var startupRegistration = new RegistryStartupRegistrationService(System.Windows.Forms.Application.ExecutablePath);
        var httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var enrollmentService = new AgentEnrollmentService(
            settingsStore,
            identityStore,
            new DpapiSecretProtector(),
            new WindowsDeviceSnapshotCollector(),
            new ITAgentApiClient(httpClientFactory));

        if (args.Length > 0)
        {
            var runner = new AgentDeploymentCommandRunner(settingsStore, identityStore, startupRegistration, enrollmentService);
            return runner.ExecuteAsync(new AgentDeploymentCommandLine(args)).GetAwaiter().GetResult();
        }

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.Run(new EnrollmentForm(enrollmentService));
        return 0;
    }
}
