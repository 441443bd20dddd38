using System.Security.Cryptography;
using System.Text;
using SolraTia.Application.Abstractions;

namespace SolraTia.Infrastructure.Windows.Security;

public sealed class DpapiSecretProtector : ISecretProtector
{
    public string Protect(string secret)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }
}
