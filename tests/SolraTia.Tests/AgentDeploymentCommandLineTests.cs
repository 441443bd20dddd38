using SolraTia.WinForms.Deployment;

namespace SolraTia.Tests;

public sealed class AgentDeploymentCommandLineTests
{
    [Fact]
    public void Parses_spaced_and_equals_values_bare_flags_and_typed_options()
    {
        var line = new AgentDeploymentCommandLine(new[]
        {
            "--Write-Settings", "--server=http://localhost:5011", "--bootstrap-url", "http://10.0.0.5",
            "--url", " ", "--heartbeat-seconds", "abc", "--snapshot-minutes", "30",
            "--start-with-windows", "--start-minimized", "false", "--prefer-agent-api", "maybe", "--QUIET"
        });

        Assert.True(line.HasFlag("--write-settings"));
        Assert.True(line.Quiet);
        Assert.False(line.HasFlag("--silent-enroll"));
        Assert.Equal("http://localhost:5011", line.Get("--server"));
        Assert.Null(line.Get("--write-settings"));
        Assert.Equal("http://10.0.0.5", line.GetAny("--bootstrap", "--bootstrap-url"));
        Assert.Equal("http://localhost:5011", line.GetAny("--url", "--server"));
        Assert.Null(line.GetInt("--heartbeat-seconds"));
        Assert.Equal(30, line.GetInt("--snapshot-minutes"));
        Assert.Null(line.GetInt("--http-timeout-seconds"));
        Assert.True(line.GetBool("--start-with-windows"));
        Assert.False(line.GetBool("--start-minimized"));
        Assert.Null(line.GetBool("--prefer-agent-api"));
        Assert.Null(line.GetBool("--snapshot-on-startup"));
    }
}
