/*
 * Runs agent deployment commands from a parsed command line and reports the outcome in one message
 * box. ExecuteAsync checks each flag in a fixed order (help, write settings, startup
 * enable/disable/check, clear identity, silent enroll, validate), and each step appends text to a
 * shared messages list that is shown at the end. WriteSettingsAsync loads stored settings,
 * overlays only the supplied options, normalizes and saves; SilentEnrollAsync may call it before
 * enrolling. Exit codes are 0 for success, 10–12 for enrollment failures and 2 for any exception.
 */
using SolraTia.Application.Abstractions;
using SolraTia.Application.Services;
using SolraTia.Domain.Common;
using SolraTia.Domain.Settings;
using SolraTia.Domain.Snapshots;
using System.Text;

namespace SolraTia.WinForms.Deployment;

internal sealed class AgentDeploymentCommandRunner
{
    private readonly ISettingsStore _settingsStore;
    private readonly IAgentIdentityStore _identityStore;
    private readonly IStartupRegistrationService _startupRegistration;
    private readonly AgentEnrollmentService _enrollmentService;

    public AgentDeploymentCommandRunner(
        ISettingsStore settingsStore,
        IAgentIdentityStore identityStore,
        IStartupRegistrationService startupRegistration,
        AgentEnrollmentService enrollmentService)
    {
        _settingsStore = settingsStore;
        _identityStore = identityStore;
        _startupRegistration = startupRegistration;
        _enrollmentService = enrollmentService;
    }

    /// <summary>
    /// Flags are independent and may be combined, so their order of checks decides the result; for
    /// example, giving both --enable-startup and --disable-startup leaves startup disabled, because
    /// disable runs second.
    /// </summary>
    public async Task<int> ExecuteAsync(AgentDeploymentCommandLine commandLine, CancellationToken ct = default)
    {
        if (commandLine.HasFlag("--print-deployment-help"))
        {
            // Help short-circuits: every other flag on the same command line is ignored.
            Notify(commandLine, AgentDeploymentCommandLine.HelpText, "Talvolia IT Agent Deployment");
            return 0;
        }

        var messages = new List<string>();

        try
        {
            // Settings are written before the startup flags run, so an explicit --disable-startup
            // in the same call overrides any registration WriteSettingsAsync performs.
            if (commandLine.HasFlag("--write-settings"))
                await WriteSettingsAsync(commandLine, messages, ct).ConfigureAwait(false);

            if (commandLine.HasFlag("--enable-startup"))
            {
                _startupRegistration.SetEnabled(true);
                messages.Add("Startup registration enabled for current user.");
            }

            if (commandLine.HasFlag("--disable-startup"))
            {
                _startupRegistration.SetEnabled(false);
                messages.Add("Startup registration disabled for current user.");
            }

            if (commandLine.HasFlag("--check-startup"))
                messages.Add(_startupRegistration.IsEnabled() ? "Startup registration is enabled." : "Startup registration is disabled.");

            // Clearing runs before --silent-enroll, so combining the two re-enrolls from an empty
            // identity.
            if (commandLine.HasFlag("--clear-identity"))
            {
                await _identityStore.ClearAsync(ct).ConfigureAwait(false);
                messages.Add("Local agent identity cleared.");
            }

            if (commandLine.HasFlag("--silent-enroll"))
            {
                var exitCode = await SilentEnrollAsync(commandLine, messages, ct).ConfigureAwait(false);
                // A failed enrollment stops processing here: --validate-install is skipped, and
                // the messages gathered so far are shown with exit code 10, 11 or 12.
                if (exitCode != 0)
                {
                    Notify(commandLine, string.Join(Environment.NewLine, messages), "Talvolia IT Agent Deployment");
                    return exitCode;
                }
            }

            if (commandLine.HasFlag("--validate-install"))
                await ValidateInstallAsync(messages, ct).ConfigureAwait(false);

            // Keeps the box from showing empty text when no known flag was given.
            if (messages.Count == 0)
                messages.Add("No deployment command executed.");

            Notify(commandLine, string.Join(Environment.NewLine, messages), "Talvolia IT Agent Deployment");
            return 0;
        }
        catch (Exception ex)
        {
            // An exception from any step ends up here; messages from steps already finished stay
            // in the report, and exit code 2 sets this apart from enrollment failures.
            messages.Add("Deployment command failed: " + ex.Message);
            Notify(commandLine, string.Join(Environment.NewLine, messages), "Talvolia IT Agent Deployment Error");
            return 2;
        }
    }

    /// <summary>
    /// Starts from the stored settings, so only options present on the command line change
    /// anything; each nullable getter falls back to the current value through ??.
    /// </summary>
    private async Task WriteSettingsAsync(AgentDeploymentCommandLine commandLine, List<string> messages, CancellationToken ct)
    {
        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);

        var server = commandLine.GetAny("--server", "--server-base-url", "--url");
        if (!string.IsNullOrWhiteSpace(server))
        {
            settings.ServerBaseUrl = NormalizeUrl(server);

            // If no bootstrap URL is supplied, the server URL is used for bootstrap as well.
            settings.BootstrapBaseUrl = NormalizeUrl(commandLine.GetAny("--bootstrap", "--bootstrap-url") ?? server);
        }

        // Read again so a bootstrap URL applies even without --server; when both are given, the
        // same normalized value is simply assigned twice.
        var bootstrap = commandLine.GetAny("--bootstrap", "--bootstrap-url");
        if (!string.IsNullOrWhiteSpace(bootstrap))
            settings.BootstrapBaseUrl = NormalizeUrl(bootstrap);

        var agentApi = commandLine.GetAny("--agent-api", "--agent-api-url", "--agent-api-base-url");
        if (!string.IsNullOrWhiteSpace(agentApi))
            settings.AgentApiBaseUrl = NormalizeUrl(agentApi);

        // GetBool yields null when the option is absent, which keeps the loaded value.
        settings.PreferDedicatedAgentApi = commandLine.GetBool("--prefer-agent-api") ?? settings.PreferDedicatedAgentApi;
        settings.FallbackToWebAppAgentEndpoints = commandLine.GetBool("--fallback-webapp-agent-endpoints") ?? settings.FallbackToWebAppAgentEndpoints;

        var environment = commandLine.Get("--environment");
        if (!string.IsNullOrWhiteSpace(environment))
            settings.EnvironmentName = environment.Trim();

        settings.StartWithWindows = commandLine.GetBool("--start-with-windows") ?? settings.StartWithWindows;
        settings.StartMinimizedToTray = commandLine.GetBool("--start-minimized") ?? settings.StartMinimizedToTray;
        settings.SnapshotOnStartup = commandLine.GetBool("--snapshot-on-startup") ?? settings.SnapshotOnStartup;
        settings.HeartbeatIntervalSeconds = commandLine.GetInt("--heartbeat-seconds") ?? settings.HeartbeatIntervalSeconds;
        settings.SnapshotIntervalMinutes = commandLine.GetInt("--snapshot-minutes") ?? settings.SnapshotIntervalMinutes;
        settings.HttpTimeoutSeconds = commandLine.GetInt("--http-timeout-seconds") ?? settings.HttpTimeoutSeconds;
        settings.CollectorTimeoutSeconds = commandLine.GetInt("--collector-timeout-seconds") ?? settings.CollectorTimeoutSeconds;
        settings.AllowServerUrlEdit = commandLine.GetBool("--allow-server-url-edit") ?? settings.AllowServerUrlEdit;

        // Normalize runs only after every option has been applied, so it sees the final
        // combination before the save.
        settings.Normalize();
        await _settingsStore.SaveAsync(settings, ct).ConfigureAwait(false);
        messages.Add("Settings written: " + _settingsStore.SettingsFilePath);

        // Saving StartWithWindows=true also registers startup at once, unless the same call asks
        // for --disable-startup; false does not unregister it, which needs --disable-startup.
        if (settings.StartWithWindows && !commandLine.HasFlag("--disable-startup"))
        {
            _startupRegistration.SetEnabled(true);
            messages.Add("Startup registration enabled because StartWithWindows=true.");
        }
    }

    /// <summary>
    /// Checks required inputs before any side effect: a missing setup code returns 10, a missing
    /// first or last name returns 11, and a failure reported by the enrollment service returns 12.
    /// </summary>
    private async Task<int> SilentEnrollAsync(AgentDeploymentCommandLine commandLine, List<string> messages, CancellationToken ct)
    {
        var setupCode = commandLine.GetAny("--setup-code", "--code");
        var firstName = commandLine.GetAny("--first-name", "--firstname", "--name");
        var lastName = commandLine.GetAny("--last-name", "--lastname", "--surname");
        var server = commandLine.GetAny("--server", "--server-base-url", "--url");

        if (string.IsNullOrWhiteSpace(setupCode))
        {
            messages.Add("Silent enrollment failed: --setup-code is required.");
            return 10;
        }

        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
        {
            messages.Add("Silent enrollment failed: --first-name and --last-name are required.");
            return 11;
        }

        // Settings are written only when a server or agent API URL is supplied; if
        // --write-settings was also given, WriteSettingsAsync runs a second time and applies the
        // same values again.
        if (!string.IsNullOrWhiteSpace(server) ||
            !string.IsNullOrWhiteSpace(commandLine.GetAny("--agent-api", "--agent-api-url", "--agent-api-base-url")))
        {
            await WriteSettingsAsync(commandLine, messages, ct).ConfigureAwait(false);
        }

        // The null-forgiving operators rely on the whitespace checks above; ServerBaseUrl is
        // passed as null when no server option was given.
        var result = await _enrollmentService.EnrollAsync(new EnrollmentProfile
        {
            SetupCode = setupCode!.Trim(),
            FirstName = firstName!.Trim(),
            LastName = lastName!.Trim(),
            ServerBaseUrl = string.IsNullOrWhiteSpace(server) ? null : NormalizeUrl(server)
        }, ct).ConfigureAwait(false);

        if (!result.Success)
        {
            messages.Add("Silent enrollment failed: " + result.Message);
            return 12;
        }

        messages.Add("Silent enrollment succeeded. " + result.Message);

        // The device code line is added only when the service returned a non-blank code.
        if (!string.IsNullOrWhiteSpace(result.Value?.DeviceCode))
            messages.Add("Device code: " + result.Value!.DeviceCode);

        return 0;
    }

    /// <summary>
    /// Only reports state and changes nothing; each file is marked [OK] or [MISSING] by
    /// File.Exists, and "Registered" means the identity store returned a non-null identity.
    /// </summary>
    private async Task ValidateInstallAsync(List<string> messages, CancellationToken ct)
    {
        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);
        var identity = await _identityStore.LoadAsync(ct).ConfigureAwait(false);

        var sb = new StringBuilder();
        sb.AppendLine("Talvolia IT Agent install validation");
        sb.AppendLine("Settings file: " + _settingsStore.SettingsFilePath + (File.Exists(_settingsStore.SettingsFilePath) ? " [OK]" : " [MISSING]"));
        sb.AppendLine("Identity file: " + _identityStore.IdentityFilePath + (File.Exists(_identityStore.IdentityFilePath) ? " [OK]" : " [MISSING]"));
        sb.AppendLine("Server: " + settings.ServerBaseUrl);
        sb.AppendLine("Agent API: " + settings.AgentApiBaseUrl);
        sb.AppendLine("Bootstrap: " + settings.BootstrapBaseUrl);
        sb.AppendLine("Environment: " + settings.EnvironmentName);
        sb.AppendLine("Start with Windows setting: " + settings.StartWithWindows);
        sb.AppendLine("Startup registration: " + (_startupRegistration.IsEnabled() ? "Enabled" : "Disabled"));
        sb.AppendLine("Registered: " + (identity is not null));
        if (identity is not null)
        {
            sb.AppendLine("DeviceId: " + identity.DeviceId);
            sb.AppendLine("DeviceCode: " + identity.DeviceCode);
            sb.AppendLine("AgentId: " + identity.AgentId);
        }

        // TrimEnd drops the trailing newline left by the last AppendLine, so joining the messages
        // does not leave a blank line.
        messages.Add(sb.ToString().TrimEnd());
    }

    private static string NormalizeUrl(string value) => value.Trim().TrimEnd('/');

    private static void Notify(AgentDeploymentCommandLine commandLine, string message, string caption)
    {
        // In quiet mode nothing is shown, but ExecuteAsync still returns its exit code, so
        // unattended runs can check the result without a dialog blocking them.
        if (commandLine.Quiet)
            return;

        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
