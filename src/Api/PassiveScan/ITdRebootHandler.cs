/*
 * Declares sending a reboot message to Td, which reports a bool, and rebooting the system.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan;

public interface ITdRebootHandler
{
    bool SendRebootMessageToTd(IAgent agent, IDependentPluginObject dependentObject);
    void RebootSystem();
}
