// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface ICentralDataStore { }
    public interface IScheduler { }
    public static class Enums { }
}
