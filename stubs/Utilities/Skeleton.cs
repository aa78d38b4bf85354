// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace Torritix.DordeTor.Client.RestFramework
{
    public interface IRestClient { }
    public enum EHttpRestVerb { }
}
namespace Torritix.DordeTor.Client.SecurityHelper
{
    public interface INetworkConnectionChecker { }
    public interface IEApiKeyProvider { }
    public interface IEncryptionDecryption { }
}
namespace Torritix.DordeTor.Client.Utilities
{
    public interface INetworkConnectionChecker { }
    public static class CommonUtility { }
    public static class DirectoryUtility { }
    public static class ExtensionUtility { }
    public static class JsonSerializerOptionsUtility { }
}
namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    public interface INetworkConnectionChecker { }
    public interface IProcessUtility { }
    public interface IRegistryUtility { }
    public interface IServiceWindowLauncher { }
    public interface ISystemRestore { }
}
namespace Torritix.DordeTor.Client.Utilities.Extension
{
    internal static class NamespaceMarker { }
}
namespace Torritix.DordeTor.Client.Utilities.Providers
{
    internal static class NamespaceMarker { }
}
namespace Torritix.DordeTor.Client.WebServiceInfrastructure
{
    public interface ICertificateUtility { }
}
