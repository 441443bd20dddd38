using SolraTia.Domain.Settings;

namespace SolraTia.Tests;

public sealed class AgentSettingsTests
{
    [Fact]
    public void Normalize_fills_defaults_by_environment_derives_agent_api_by_host_and_raises_floors()
    {
        var development = new AgentSettings { EnvironmentName = "development", BootstrapBaseUrl = " ", ServerBaseUrl = "" };
        development.Normalize();
        Assert.Equal("http://localhost:5011", development.BootstrapBaseUrl);
        Assert.Equal("http://localhost:5011", development.ServerBaseUrl);
        Assert.Equal("http://localhost:5101", development.AgentApiBaseUrl);

        var production = new AgentSettings { EnvironmentName = "", BootstrapBaseUrl = "", ServerBaseUrl = "https://127.0.0.1:9000/" };
        production.Normalize();
        Assert.Equal("Production", production.EnvironmentName);
        Assert.Equal("https://vendor.example", production.BootstrapBaseUrl);
        Assert.Equal("https://127.0.0.1:9000", production.ServerBaseUrl);
        Assert.Equal("https://localhost:7101", production.AgentApiBaseUrl);

        var vendorHost = new AgentSettings { ServerBaseUrl = "https://www.vendor.example/portal" };
        vendorHost.Normalize();
        Assert.Equal("https://agent.vendor.example", vendorHost.AgentApiBaseUrl);

        var unknownProduction = new AgentSettings { ServerBaseUrl = "https://it.example.org" };
        unknownProduction.Normalize();
        Assert.Equal(string.Empty, unknownProduction.AgentApiBaseUrl);

        var unknownDevelopment = new AgentSettings { EnvironmentName = "Development", ServerBaseUrl = "https://it.example.org", AgentApiBaseUrl = "" };
        unknownDevelopment.Normalize();
        Assert.Equal("https://it.example.org", unknownDevelopment.AgentApiBaseUrl);

        var floors = new AgentSettings
        {
            HeartbeatIntervalSeconds = 1,
            SnapshotIntervalMinutes = 0,
            HttpTimeoutSeconds = 120,
            CollectorTimeoutSeconds = -3,
            FallbackToWebAppAgentEndpoints = true,
            AgentVersion = "",
            SupportTitle = "Destek",
            SupportMessage = " "
        };
        floors.Normalize();
        Assert.Equal(15, floors.HeartbeatIntervalSeconds);
        Assert.Equal(5, floors.SnapshotIntervalMinutes);
        Assert.Equal(120, floors.HttpTimeoutSeconds);
        Assert.Equal(5, floors.CollectorTimeoutSeconds);
        Assert.False(floors.FallbackToWebAppAgentEndpoints);
        Assert.Equal("0.8.1-real8.1", floors.AgentVersion);
        Assert.Equal("Destek", floors.SupportMessage);
    }
}
