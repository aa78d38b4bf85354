// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IAlertManagement { }
    public interface IDataSanitization { }
    public interface IDordeTorRemediationManager { }
    public interface IDriverManager { }
    public interface IFileUpload { }
    public interface IHardwareDiagnostics { }
    public interface IIotPlugin { }
    public interface IMyAccount { }
    public interface INotificationManager { }
    public interface IPolicyManager { }
    public interface IRegistrationManager { }
    public interface ISiteConfigurationManager { }
    public interface ISreDiagnostics { }
    public interface IUIPlugin { }
    public interface IWarranty { }
}
namespace Torritix.DordeTor.Client.AgentContracts.DtoModel
{
    public class AgentPluginInfo { }
}
namespace Torritix.DordeTor.Client.SystemInformation.Manager
{
    internal static class NamespaceMarker { }
}
