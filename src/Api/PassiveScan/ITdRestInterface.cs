/*
 * Declares sending a system-restarted notification, which returns a bool result.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    public interface ITdRestInterface
    {
        bool SendSystemRestartedNotification();
    }
}
