namespace SolraTia.Application.Abstractions;

public interface ISecretProtector
{
    string Protect(string secret);
}
