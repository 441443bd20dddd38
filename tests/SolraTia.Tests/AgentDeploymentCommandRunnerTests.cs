using SolraTia.Domain.Identity;

namespace SolraTia.Tests;

public sealed class AgentDeploymentCommandRunnerTests
{
    [Fact]
    public async Task Write_settings_saves_normalized_values_and_registers_startup()
    {
        using var agent = new AgentHarness();
        agent.Startup.SetEnabled(false);

        var exitCode = await agent.RunAsync(
            "--write-settings", "--server", "http://localhost:5011/", "--environment", "Development",
            "--heartbeat-seconds", "5", "--snapshot-minutes", "30", "--quiet");

        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(agent.SettingsStore.SettingsFilePath));
        var saved = await agent.SettingsStore.LoadAsync();
        Assert.Equal("http://localhost:5011", saved.ServerBaseUrl);
        Assert.Equal("http://localhost:5011", saved.BootstrapBaseUrl);
        Assert.Equal("http://localhost:5101", saved.AgentApiBaseUrl);
        Assert.Equal("Development", saved.EnvironmentName);
        Assert.Equal(15, saved.HeartbeatIntervalSeconds);
        Assert.Equal(30, saved.SnapshotIntervalMinutes);
        Assert.True(agent.Startup.IsEnabled());

        Assert.Equal(0, await agent.RunAsync("--disable-startup", "--check-startup", "--quiet"));
        Assert.False(agent.Startup.IsEnabled());
        Assert.Equal(0, await agent.RunAsync("--enable-startup", "--validate-install", "--quiet"));
        Assert.True(agent.Startup.IsEnabled());
        agent.Startup.SetEnabled(false);
    }

    [Fact]
    public async Task Clear_identity_deletes_the_identity_file()
    {
        using var agent = new AgentHarness();
        await agent.IdentityStore.SaveAsync(new AgentIdentity { AgentId = "agent-1", DeviceId = Guid.NewGuid() });
        Assert.NotNull(await agent.IdentityStore.LoadAsync());

        Assert.Equal(0, await agent.RunAsync("--clear-identity", "--quiet"));

        Assert.False(File.Exists(agent.IdentityStore.IdentityFilePath));
        Assert.Null(await agent.IdentityStore.LoadAsync());
    }

    [Fact]
    public async Task Silent_enroll_without_code_or_name_exits_before_any_settings_change()
    {
        using var agent = new AgentHarness();

        Assert.Equal(10, await agent.RunAsync("--silent-enroll", "--first-name", "Ayşe", "--last-name", "Yılmaz", "--server", "http://localhost:5011", "--quiet"));
        Assert.Equal(11, await agent.RunAsync("--silent-enroll", "--setup-code", "ABC123", "--first-name", "Ayşe", "--server", "http://localhost:5011", "--quiet"));
        Assert.False(File.Exists(agent.SettingsStore.SettingsFilePath));
    }

    [Fact]
    public async Task Silent_enroll_registers_the_device_through_the_stand_in_or_exits_12()
    {
        using var agent = new AgentHarness();
        var server = agent.StartServer(false, "KURULUM-42");

        Assert.Equal(0, await agent.RunAsync("--silent-enroll", "--setup-code", "KURULUM-42", "--first-name", "Ayşe", "--last-name", "Yılmaz", "--server", server.BaseUrl, "--quiet"));
        var identity = await agent.IdentityStore.LoadAsync();
        Assert.Contains("device code " + identity!.DeviceCode, agent.ServerLog.ToString());
        Assert.Equal(server.BaseUrl, (await agent.SettingsStore.LoadAsync()).ServerBaseUrl);
        Assert.True(agent.Startup.IsEnabled());
        Assert.Equal(0, await agent.RunAsync("--disable-startup", "--silent-enroll", "--setup-code", "KURULUM-42", "--first-name", "Ayşe", "--last-name", "Yılmaz", "--server", server.BaseUrl, "--quiet"));
        Assert.False(agent.Startup.IsEnabled());

        Assert.Equal(12, await agent.RunAsync("--clear-identity", "--silent-enroll", "--code", "YANLIS", "--name", "Ayşe", "--surname", "Yılmaz", "--quiet"));
        Assert.Null(await agent.IdentityStore.LoadAsync());
        agent.Startup.SetEnabled(false);
    }

    [Fact]
    public async Task Validate_install_reads_a_broken_settings_file_as_failure_code_2()
    {
        using var agent = new AgentHarness();
        Directory.CreateDirectory(agent.Folder);
        File.WriteAllText(agent.SettingsStore.SettingsFilePath, "{ not json");

        Assert.Equal(2, await agent.RunAsync("--validate-install", "--quiet"));
    }
}
