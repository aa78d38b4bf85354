using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Microsoft.Azure.Devices.Shared;
namespace Torritix.DordeTor.Client.Plugin.Iot.Processor
{
    /// <summary>
    /// Handles the RemoteActionV2 node (EIoTCommand.CommercialDtc). The two checks on desired
    /// properties are meant to come before ParseDesiredPropertiesAndUpdateCommercialDtcCommand, so
    /// that a repeated or invalid command is not stored.
    /// </summary>
    public interface IRemoteActionCommandParser
    {
        /// <summary>
        /// Checks whether Commercial DTC command is executed or not
        /// </summary>
        /// <param name="desiredProperties">Specifies the command json</param>
        /// <returns>true if Commercial DTC command already executed else false</returns>
        bool IsCommercialDtcCommandExecutedEarlier(TwinCollection desiredProperties);

        /// <summary>
        /// Checks whether Commercial DTC command is coming from valid source or not
        /// </summary>
        /// <param name="desiredProperties">Specifies the command json</param>
        /// <returns>true if Commercial DTC command is valid else false</returns>
        bool IsCommercialDtcCommandIsHavingValidSource(TwinCollection desiredProperties);

        /// <summary>
        /// Parses the given command and updates Commercial DTC command in database with parsed Commercial DTC Command 
        /// </summary>
        /// <param name="commandList">Specifies the command list</param>
        /// <param name="desiredProperties">Specifies the received command object</param>
        void ParseDesiredPropertiesAndUpdateCommercialDtcCommand(List<CommandMetadata> commandList, TwinCollection desiredProperties);
    }
}
