using SolraTia.Domain.Settings;
using SolraTia.Domain.Snapshots;
using SolraTia.Stubs.AgentServer;

namespace SolraTia.Tests;

public sealed class AgentEnrollmentServiceTests
{
    [Fact]
    public async Task Enrollment_against_the_stand_in_saves_settings_and_a_protected_identity()
    {
        using var agent = new AgentHarness();
        var server = agent.StartServer(false, "KURULUM-42");

        var result = await agent.Enrollment.EnrollAsync(Profile(server.BaseUrl, "KURULUM-42"));

        Assert.True(result.Success, result.Message);
        Assert.Equal("Cihaz başarıyla kaydedildi.", result.Message);
        var settings = await agent.SettingsStore.LoadAsync();
        Assert.Equal(server.BaseUrl, settings.ServerBaseUrl);
        Assert.Equal(server.BaseUrl, settings.BootstrapBaseUrl);
        var identity = await agent.IdentityStore.LoadAsync();
        Assert.NotNull(identity);
        Assert.True(identity!.IsValid);
        Assert.Equal(result.Value!.DeviceCode, identity.DeviceCode);
        Assert.Contains("device code " + identity.DeviceCode, agent.ServerLog.ToString());
        var secret = AgentHarness.Unprotect(identity.ProtectedSecret);
        Assert.Equal(64, secret.Length);
        Assert.NotEqual(secret, identity.ProtectedSecret);
    }

    [Fact]
    public async Task Enrollment_reports_pending_approval_when_the_server_holds_new_devices()
    {
        using var agent = new AgentHarness();
        var server = agent.StartServer(true, "KURULUM-42");

        var result = await agent.Enrollment.EnrollAsync(Profile(server.BaseUrl, "KURULUM-42"));

        Assert.True(result.Success, result.Message);
        Assert.Equal("Cihaz kaydı alındı. IT yöneticisi onayı bekleniyor.", result.Message);
    }

    [Fact]
    public async Task Enrollment_refuses_missing_input_plain_public_http_and_unknown_codes_without_saving()
    {
        using var agent = new AgentHarness();
        var server = agent.StartServer(false, "KURULUM-42");
        var settingsBefore = File.ReadAllText(agent.SettingsStore.SettingsFilePath);

        Assert.Equal("Kurulum kodu gereklidir.", (await agent.Enrollment.EnrollAsync(Profile(server.BaseUrl, " "))).Message);
        Assert.Equal("Ad gereklidir.", (await agent.Enrollment.EnrollAsync(Profile(server.BaseUrl, "KURULUM-42", firstName: ""))).Message);
        Assert.Equal("Soyad gereklidir.", (await agent.Enrollment.EnrollAsync(Profile(server.BaseUrl, "KURULUM-42", lastName: ""))).Message);

        var publicHttp = await agent.Enrollment.EnrollAsync(Profile("http://agent.example.org", "KURULUM-42"));
        Assert.False(publicHttp.Success);
        Assert.StartsWith("Production bağlantısı HTTPS olmalıdır.", publicHttp.Message);
        var privateRangeName = await agent.Enrollment.EnrollAsync(Profile("http://10.intranet.invalid", "KURULUM-42"));
        Assert.StartsWith("Production bağlantısı HTTPS olmalıdır.", privateRangeName.Message);
        Assert.Equal(string.Empty, agent.ServerLog.ToString());

        var unknown = await agent.Enrollment.EnrollAsync(Profile(server.BaseUrl, "YANLIS"));
        Assert.False(unknown.Success);
        Assert.StartsWith("Kurulum kodu çözümlenemedi.", unknown.Message);
        Assert.Contains(server.BaseUrl + "/api/agent/provisioning/resolve", unknown.Message);
        Assert.Contains("POST /api/agent/provisioning/resolve -> 400", agent.ServerLog.ToString());
        Assert.Equal(settingsBefore, File.ReadAllText(agent.SettingsStore.SettingsFilePath));
        Assert.False(File.Exists(agent.IdentityStore.IdentityFilePath));
    }

    [Fact]
    public async Task Production_enrollment_does_not_fall_back_to_the_local_development_bootstrap()
    {
        using var agent = new AgentHarness();
        using var local = new AgentServer("http://localhost:5011/", new[] { "KURULUM-42" }, false, agent.ServerLog);
        local.Start();
        await agent.SettingsStore.SaveAsync(new AgentSettings { BootstrapBaseUrl = "https://setup.cylevan.invalid", ServerBaseUrl = "https://setup.cylevan.invalid" });

        var result = await agent.Enrollment.EnrollAsync(Profile(string.Empty, "KURULUM-42"));

        Assert.StartsWith("Kurulum kodu çözümlenemedi.", result.Message);
        Assert.DoesNotContain("localhost:5011", result.Message);
        Assert.Equal(string.Empty, agent.ServerLog.ToString());
    }

    private static EnrollmentProfile Profile(string serverBaseUrl, string setupCode, string firstName = "Ayşe", string lastName = "Yılmaz") =>
        new() { ServerBaseUrl = serverBaseUrl, SetupCode = setupCode, FirstName = firstName, LastName = lastName };
}
