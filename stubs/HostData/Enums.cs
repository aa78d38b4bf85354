// Stand-in for the host's AgentContracts.Enums: the nested enums the plug-in imports with `using static`.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public static class Enums
    {
        public enum EUploadType
        {
            MapView,
            PlatformInfo
        }
    }
}
