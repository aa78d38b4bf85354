// Stand-in for the host's security helpers: API keys from settable values, plain endpoint settings, loopback-only domain check.
namespace Torritix.DordeTor.Client.SecurityHelper
{
    public interface IEApiKeyProvider
    {
        string GetAccessProviderKey();
        string GetSatdGatewayApiKey(string build);
    }

    public interface IEncryptionDecryption
    {
        string DecryptString(string value, string key, string salt = null);
    }

    /// <summary>This install keeps its endpoint settings plain: returns the value as stored.</summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        public string DecryptString(string value, string key, string salt = null)
        {
            return value;
        }
    }
}

namespace Torritix.DordeTor.Client.Utilities.Providers
{
    using Torritix.DordeTor.Client.SecurityHelper;

    /// <summary>Keys the host gives it (none by default).</summary>
    public class EApiKeyProvider : IEApiKeyProvider
    {
        public static string AccessProviderKey { get; set; }
        public static string GatewayApiKey { get; set; }

        public string GetAccessProviderKey()
        {
            return AccessProviderKey;
        }

        public string GetSatdGatewayApiKey(string build)
        {
            return GatewayApiKey;
        }
    }
}

namespace Torritix.DordeTor.Client.WebServiceInfrastructure
{
    public interface ICertificateUtility
    {
        bool ValidateDomain(string url);
    }

    /// <summary>Accepts loopback hosts only.</summary>
    public class CertificateUtility : ICertificateUtility
    {
        public bool ValidateDomain(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsLoopback;
        }
    }
}
