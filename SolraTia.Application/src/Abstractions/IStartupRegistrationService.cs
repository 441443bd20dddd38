namespace SolraTia.Application.Abstractions;

public interface IStartupRegistrationService
{
    void SetEnabled(bool enabled);
    bool IsEnabled();
}
