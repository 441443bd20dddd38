/*
 * Init-only enrollment inputs: setup, organization and enrollment codes, a person's first and last
 * name and a server address, each defaulting to an empty string.
 */
namespace SolraTia.Domain.Snapshots;

public sealed class EnrollmentProfile
{
    public string SetupCode { get; init; } = string.Empty;
    public string OrganizationCode { get; init; } = string.Empty;
    public string EnrollmentCode { get; init; } = string.Empty;
    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string ServerBaseUrl { get; init; } = string.Empty;
}
