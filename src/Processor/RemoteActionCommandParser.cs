/*
 * Reads the "RemoteActionV2" entry of a device twin's desired properties as a list of
 * CommercialDtcCommandInfo and acts only on its first element.
 * ParseDesiredPropertiesAndUpdateCommercialDtcCommand first asks
 * IsCommercialDtcCommandExecutedEarlier whether that element's time is already stored through
 * IIotDataAccess. If it is not, the method builds a COMMERCIAL_SCAN command and appends it to the
 * caller's list as JSON, then stores the time so a later twin update carrying the same time is
 * skipped. Exceptions are logged and swallowed. A static helper turns each command in a
 * DtcRemoteActions into RemoteAction metadata.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client;
using Torritix.DordeTor.Client.Logger;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Azure.Devices.Shared;

namespace Torritix.DordeTor.Client.Plugin.Iot.Processor
{
    /// <summary>
    /// Class responsible for parsing Commercial DTC commands i.e. RemoteActionV2 commands
    /// </summary>
    public class RemoteActionCommandParser : IRemoteActionCommandParser
    {

        /// <summary>
        /// Static logger shared by all instances; every catch block writes only the exception
        /// message to it.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RemoteActionCommandParser));

        /// <summary>
        /// Shared store for the duplicate lookup and for the record saved after a command is
        /// queued.
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;

        public RemoteActionCommandParser(IIotDataAccess iotDataAccess)
        {
            _iotDataAccess = iotDataAccess;
        }

        /// <summary>
        /// This method checks whter 'Commercial Dtc Remote Action' is already executed or not.
        /// </summary>
        public bool IsCommercialDtcCommandExecutedEarlier(TwinCollection desiredProperties)
        {
            // Stays false when the key is missing, when the list is empty or when parsing or the
            // lookup throws.
            bool isExecutedEarlier = false;
            try
            {
                List<CommercialDtcCommandInfo>? commercialRemoteActions = IotUtility.GetDesiredPropertyCommandInfo<List<CommercialDtcCommandInfo>>(desiredProperties, "RemoteActionV2");
                if (commercialRemoteActions == null || commercialRemoteActions.Count < 1)
                    return isExecutedEarlier;        
                // Lookup keyed by the command type name and the first action's time, with 0 passed
                // as the third argument; entries after index 0 are never checked.
                isExecutedEarlier = _iotDataAccess.IsReceivedIotCommandExist(EIoTCommand.CommercialDtc.ToString(), commercialRemoteActions[0].time, 0);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while checking Commercial CommercialDtc command applicable or not. " + ex.Message);
            }
            return isExecutedEarlier;
        }

        /// <summary>
        /// This mehtod validated whter 'src' is 'COMMERCIAL_DTC' or not.
        /// </summary>
        public bool IsCommercialDtcCommandIsHavingValidSource(TwinCollection desiredProperties)
        {
            // Stays false on a missing or empty list and on any exception.
            bool isCommercialDtcCommandSourceValid = false;
            try
            {
                List<CommercialDtcCommandInfo>? commercialRemoteActions = IotUtility.GetDesiredPropertyCommandInfo<List<CommercialDtcCommandInfo>>(desiredProperties, "RemoteActionV2");
                if (commercialRemoteActions == null || commercialRemoteActions.Count < 1)
                    return isCommercialDtcCommandSourceValid;

                // Exact enum comparison, so any other src, or a default value, gives false.
                isCommercialDtcCommandSourceValid = commercialRemoteActions[0].src == RemoteActionTriggerdSource.COMMERCIAL_DTC;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while checking source for Commercial dtc command. " + ex.Message);
            }
            return isCommercialDtcCommandSourceValid;
        }

        /// <summary>
        /// This method parse desired proprerties and update 'Commercial Dtc Command'.
        /// </summary>
        public void ParseDesiredPropertiesAndUpdateCommercialDtcCommand(List<CommandMetadata> commandList, TwinCollection desiredProperties)
        {
            try
            {
                // Without the key, nothing is parsed or saved and commandList is left as passed
                // in.
                if (!desiredProperties.Contains("RemoteActionV2"))
                    return;

                // This helper deserializes the twin entry itself, so the entry is parsed again
                // below.
                bool isExecutedEarlier = IsCommercialDtcCommandExecutedEarlier(desiredProperties);
                Logger.Debug($"Earlier Commercial dtc command execution status: {isExecutedEarlier}");

                // An already stored time means nothing is appended and nothing is saved again.
                if (isExecutedEarlier)
                    return;

                List<CommercialDtcCommandInfo>? commercialRemoteActions = IotUtility.GetDesiredPropertyCommandInfo<List<CommercialDtcCommandInfo>>(desiredProperties, "RemoteActionV2");
                if (commercialRemoteActions == null || commercialRemoteActions.Count < 1)
                    return;

                commercialRemoteActions[0].dtVersion = desiredProperties.Version;

                //Create command
                RemoteCommandInfo commercialDtcRemoteActionCommandInfo = new RemoteCommandInfo();
                // Prms carries the action's msgId, and Time carries the same time that is later
                // saved as the duplicate key.
                commercialDtcRemoteActionCommandInfo.Cmd = RemoteScanCommand.COMMERCIAL_SCAN;
                commercialDtcRemoteActionCommandInfo.src = RemoteActionTriggerdSource.COMMERCIAL_DTC;
                commercialDtcRemoteActionCommandInfo.Prms = commercialRemoteActions[0].msgId;
                commercialDtcRemoteActionCommandInfo.Time = commercialRemoteActions[0].time;
                commercialDtcRemoteActionCommandInfo.DtVersion = desiredProperties.Version;

                commercialRemoteActions[0].dtVersion = desiredProperties.Version;
                // The serialized RemoteCommandInfo becomes the Command string of the queued
                // metadata.
                string commandParams = JsonSerializer.Serialize(commercialDtcRemoteActionCommandInfo);

                commandList.Add(new CommandMetadata() { Command = commandParams, Priority = 1, CommandType = EIoTCommand.CommercialDtc, DtVersion = desiredProperties.Version });
                // Saving comes after the Add. If serialization or the Add throws, nothing is
                // stored, so the same time is tried again on the next twin update.
                _iotDataAccess.SaveReceivedIotCommand(desiredProperties.Version, EIoTCommand.CommercialDtc.ToString(), commercialRemoteActions[0].time);
            }
            catch (Exception ex)
            {
                // The caller gets no error signal and may find commandList unchanged.
                Logger.Error("Error occurred while parsing and updating Commercial DTC command. " + ex.Message);
            }
        }

        /// <summary>
        /// This method parses commercial DTC commands and converts DtcRemoteActions into a list of CommandMetadata.
        /// </summary>
        public static List<CommandMetadata> ParseCommercialApiCommands(DtcRemoteActions commercialDtcCommands, CommercialDtcCommandInfo commercialDtcCommandInfo)
        {
            // If commands is null, the foreach throws and is caught, so an empty list is returned;
            // a failure midway returns the commands added so far.
            List<CommandMetadata> commandList = new ();
            try
            {
                foreach (RemoteCommandInfo? command in commercialDtcCommands.commands)
                {
                    string commandParams = JsonSerializer.Serialize(command);
                    // Each entry gets type RemoteAction and Priority 1. DtVersion comes from the
                    // info argument, not from the command.
                    commandList.Add(new CommandMetadata() { Command = commandParams, Priority = 1, CommandType = EIoTCommand.RemoteAction, DtVersion = commercialDtcCommandInfo.dtVersion });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while parsing commercial DTC commands. " + ex.Message);
            }

            return commandList;
        }

    }
}
