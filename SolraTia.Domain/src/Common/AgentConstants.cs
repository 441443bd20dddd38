/*
 * Product name, agent version and ProgramData folder names, kept as compile-time string constants
 * that the agent's other code can share.
 */
namespace SolraTia.Domain.Common;

public static class AgentConstants
{
    public const string AgentVersion = "0.8.1-real8.1";
    public const string ProductName = "Talvolia IT Agent";
    public const string ProgramDataCompanyFolder = "Talvolia";
    public const string ProgramDataProductFolder = "ITAgent";
}
