// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace System.Management
{
    public static class ManagementDateTimeConverter { }
}
namespace Torritix.DordeTor.Client.DataStore
{
    public interface IUnitOfWork<T> { }
    public class UnitOfWork<T> { }
}
namespace Torritix.DordeTor.Client.DiagsHelper
{
    public class DiagnosticScanInformation { }
    public interface IDiagsHelper { }
    public static class HardwareDiagsUtility { }
}
namespace Torritix.DordeTor.Client.DomainModel.AddLogger
{
    public enum LogOwners { }
    public enum SystemStateLogLevel { }
}
namespace Torritix.DordeTor.Client.SystemInformation.RDP
{
    public interface IRdpSessionUtility { }
}
namespace Torritix.DordeTor.Client.Utilities.StateLogger
{
    public interface ISystemStateLogger { }
}
