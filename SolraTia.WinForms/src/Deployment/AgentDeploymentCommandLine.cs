using System.Globalization;

namespace SolraTia.WinForms.Deployment;

/// <summary>
/// Reads "--name value" and "--name=value"; a name followed by another option, or by nothing, is
/// a bare flag. Names ignore case and a later repeat wins.
/// </summary>
internal sealed class AgentDeploymentCommandLine
{
    public const string HelpText =
        "Talvolia IT Agent deployment options\n" +
        "--print-deployment-help                 Show this help.\n" +
        "--write-settings                        Write the settings file from the options below:\n" +
        "  --server | --server-base-url | --url URL\n" +
        "  --bootstrap | --bootstrap-url URL\n" +
        "  --agent-api | --agent-api-url | --agent-api-base-url URL\n" +
        "  --environment NAME                    Production or Development.\n" +
        "  --prefer-agent-api true|false\n" +
        "  --fallback-webapp-agent-endpoints true|false\n" +
        "  --start-with-windows true|false\n" +
        "  --start-minimized true|false\n" +
        "  --snapshot-on-startup true|false\n" +
        "  --allow-server-url-edit true|false\n" +
        "  --heartbeat-seconds N\n" +
        "  --snapshot-minutes N\n" +
        "  --http-timeout-seconds N\n" +
        "  --collector-timeout-seconds N\n" +
        "--enable-startup | --disable-startup | --check-startup\n" +
        "--clear-identity                        Delete the local agent identity.\n" +
        "--silent-enroll                         Enroll without the window:\n" +
        "  --setup-code | --code CODE\n" +
        "  --first-name | --firstname | --name NAME\n" +
        "  --last-name | --lastname | --surname NAME\n" +
        "  (--server and --agent-api also write the settings first)\n" +
        "--validate-install                      Report files, URLs, startup and registration.\n" +
        "--quiet                                 Show no dialog; the exit code is the result.\n" +
        "Exit codes: 0 success, 2 error, 10 no setup code, 11 no name, 12 enrollment failed.";

    private readonly Dictionary<string, string?> _options = new(StringComparer.OrdinalIgnoreCase);

    public AgentDeploymentCommandLine(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue;

            var equals = arg.IndexOf('=');
            if (equals > 0)
            {
                _options[arg.Substring(0, equals)] = arg.Substring(equals + 1);
            }
            else if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                _options[arg] = args[++i];
            }
            else
            {
                _options[arg] = null;
            }
        }
    }

    public bool Quiet => HasFlag("--quiet");

    public bool HasFlag(string name) => _options.ContainsKey(name);

    public string? Get(string name) => _options.TryGetValue(name, out var value) ? value : null;

    public string? GetAny(params string[] names) =>
        names.Select(Get).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    public bool? GetBool(string name)
    {
        if (!_options.TryGetValue(name, out var value))
            return null;

        if (value is null)
            return true;

        return bool.TryParse(value.Trim(), out var parsed) ? parsed : null;
    }

    public int? GetInt(string name) =>
        int.TryParse(Get(name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
}
