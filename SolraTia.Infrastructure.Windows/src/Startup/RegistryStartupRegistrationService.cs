using Microsoft.Win32;
using SolraTia.Application.Abstractions;
using SolraTia.Domain.Common;

namespace SolraTia.Infrastructure.Windows.Startup;

public sealed class RegistryStartupRegistrationService : IStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _executablePath;

    public RegistryStartupRegistrationService(string executablePath)
    {
        _executablePath = executablePath;
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(AgentConstants.ProductName, "\"" + _executablePath + "\"");
        else
            key.DeleteValue(AgentConstants.ProductName, false);
    }

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(AgentConstants.ProductName) is not null;
    }
}
