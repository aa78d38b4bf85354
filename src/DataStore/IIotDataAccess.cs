using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using static Torritix.DordeTor.Client.DomainModel.DordeTorServer;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;

namespace Torritix.DordeTor.Client.Plugin.Iot.DataStore
{
    /// <summary>
    /// Storage contract for remote commands, their processed-state records, app settings and the
    /// queue of device-to-cloud messages. Duplicate detection goes through the command type, the
    /// unique field and the dt version together. When a command is found already processed, it
    /// should be skipped rather than run again.
    /// </summary>
    public interface IIotDataAccess
    {
        /// <summary>
        /// Save command details to IotCommandState table when session is complete.
        /// </summary>
        /// <param name="commandType">Specifies command type<see cref="CommandType"/>.</param>
        /// <param name="lastExecutedDtVersion">Specifies last executed command dt version.</param>
        /// <param name="uniqueField">Specifies unique field for that command</param>
        /// <param name="isNotificationShown">Specifies if notification dialog is shown for command or not.</param>
        void UpdateIotCommandState(EIoTCommand commandType, long? lastExecutedDtVersion, string uniqueField, bool isNotificationShown = false);

        /// <summary>
        /// Checks whether the command is already processed.
        /// </summary>
        /// <param name="commandType">Specifies command type<see cref="CommandType"/>.</param>
        /// <param name="uniqueField">Specifies unique field for that command</param>
        bool IsCommandAlreadyProcessed(EIoTCommand commandType,  string uniqueField);

        /// <summary>
        /// Checks whether the command is already processed for the given dt version.
        /// </summary>
        /// <param name="commandType">Specifies command type<see cref="CommandType"/>.</param>
        /// <param name="uniqueField">Specifies unique field for that command</param>
        /// <param name="dtVersion">Specifies dt version</param>
        bool IsCommandAlreadyProcessed(EIoTCommand commandType,  string uniqueField, long? dtVersion);

        /// <summary>
        /// Saves the commands in database
        /// </summary>
        /// <param name="recievedCommand">Specifies the received command</param>
        void SaveCommand(string recievedCommand, long dtVersion, EIoTCommand commandType, int priority, bool isNotificationShown = false, string origin = "");

        /// <summary>
        /// To get the command json stored in the database
        /// </summary>
        /// <returns>
        /// Returns Base Command which has to be processed
        /// Returns null when commands not available
        /// </returns>
        BaseCommand ProcessCommand();

        /// <summary>
        /// Update priority to -2 for all the RemedtiateDordeTor command present in the IotCommands table
        /// </summary>
        bool ResetWaitingCommand(EIoTCommand commandType);

        /// <summary>
        /// To stop inprogress command
        /// </summary>
        void StopInProgressCommand(bool isWaitingForEvent = false);

        /// <summary>
        /// To check pending commands available
        /// </summary>
        /// <returns>true, if a pending command is available; otherwise, false
        ///</returns>
        bool IsPendingCommandAvailable();

        /// <summary>
        /// To  get commands that are in InProgress status
        /// </summary>
        /// <returns>IotCommandInProgress</returns>
        InProgressCommand GetInProgressCommand();

        /// <summary>
        /// To check if dt version is diffenet than recent dt version of any saved command
        /// </summary>
        /// <param name="dtVersion">Specifies dt version of the received command.</param>
        /// <returns>true, if any of the processed command has dt version different from received command
        ///          else false</returns>
        bool IsDtVersionDifferent(long? dtVersion);

        /// <summary>
        /// To get the inprogress command and update the scan status
        /// </summary>
        void UpdateInProgressCommandStatus(RemoteScanStatus remoteScanStatus);

        /// <summary>
        /// To update the inprogress command remote request id
        /// </summary>
        void UpdateInProgressCommandRequestId(string requestId);

        /// <summary>
        /// To get the inprogress command and update the retry count
        /// </summary>
        void UpdateInProgressCommandRetryCount(bool isResetRetryCount = false);

        /// <summary>
        /// To get the inprogress command and update the Execution status
        /// </summary>
        void UpdateInProgressCommandExecutionStatus(bool isCommandExecutionStarted = false);

        /// <summary>
        /// Common event raised on completion or failure of a command.
        /// </summary>
        event EventHandler<InProgressCommand> OnCompletionOfCommand;

        /// <summary>
        /// To delete all expired commands
        /// </summary>
        void DeleteExpiredCommand();

        /// <summary>
        /// To delete command inprogress for more than given time
        /// </summary>
        void DeleteIncompleteInProgressCommand();

        /// <summary>
        /// Get all commands by lastExecutedDtVersion
        /// </summary>
        IEnumerable<IotCommand> GetAllCommandsByDtVersion(long? dtVersion);

        /// <summary>
        /// Deletes run later commands
        /// </summary>
        void DeleteRunLaterCommands();

        /// <summary>
        /// Deletes run later system restore commands
        /// </summary>
        void DeleteRunLaterSystemRestoreCommands();

        /// <summary>
        /// To check if notification is already clicked by user for specified dt version
        /// </summary>
        /// <param name="dtVersion">DT version<see cref="long"/></param>
        /// <returns>Whether the notification for specified dt version is already clicked by user<see cref="bool"/></returns>
        bool IsNotificationAlreadyShown(long? dtVersion);

        /// <summary>
        /// Gets command state
        /// </summary>
        /// <param name="uniqueField">specifies unique field for the specified command</param>
        /// <returns>command state<see cref="IotCommandState"/></returns>
        IotCommandState GetIotCommandState(string uniqueField, EIoTCommand commandType);

        /// <summary>
        /// Gets processed command
        /// </summary>
        /// <param name="commandType">specifies command type</param>
        /// <param name="uniqueField">specifies unique field for the specified command</param>
        /// <returns>command state<see cref="IotCommandState"/></returns>
        IotCommandState GetProcessedCommand(EIoTCommand commandType, string uniqueField);

        /// <summary>
        /// gets delta command 
        /// </summary>
        /// <param name="commandType">command type</param>
        /// <returns>delta command</returns>
        
        IotDeltaCommand GetDeltaCommand(EIoTCommand commandType);

        /// <summary>
        /// saves site config delta command 
        /// </summary>
        /// <param name="commandType">command type</param>
        /// <param name="dtVersion">dt version</param>
        /// <returns>Whether the delta command is saved</returns>
        bool SaveSiteConfigDeltaCommand(string recievedCommand, long? dtVersion, EIoTCommand commandType);

        /// <summary>
        /// Manual Data update query
        /// </summary>
        void SqlQueryToUpdateTable();

        /// <summary>
        /// Store the received Iot command in database
        /// </summary>
        /// <param name="dtVersion">Specifies dt version of the received command.</param>
        /// <param name="receivedCommand">Specifies whole command it self.</param>
        /// <returns><see cref="bool"/></returns>
        bool SaveReceivedIotCommand(long? dtVersion, string receivedCommand, long? time);

        /// <summary>
        /// To check if the received command is already present in DB with the same time
        /// </summary>
        /// <param name="dtVersion">Specifies dt version of the received command.</param>
        /// <param name="receivedCommand">Specifies whole command it self.</param>
        /// <param name="time">Specifies time when received command was received</param>
        /// <returns></returns>
        bool IsReceivedIotCommandExist(string receivedCommand, long? time = 0, long? dtVersion = 0);

        /// <summary>
        /// Enqueue Device to cloud message in the queue.
        /// </summary>
        /// <param name="d2cMessage">Specifies Device to cloud message<see cref="DeviceToCloudMessage"/></param>
        /// <returns>Whether message is successfully enqueued or not</returns>
        bool EnqueueD2CMessage(DeviceToCloudMessage d2cMessage);

        /// <summary>
        /// Dequeue Device to cloud message.
        /// </summary>
        /// <returns>Next Device to cloud message<see cref="DeviceToCloudMessage"/></returns>
        DeviceToCloudMessage DequeueD2CMessage();

        /// <summary>
        /// Check whether device to cloud message is available or not
        /// </summary>
        /// <returns>Whether device to cloud message is available or not<see cref="bool"/></returns>
        bool IsDeviceToCloudMessageAvailable();

        /// <summary>
        /// Get all iot commands
        /// </summary>
        /// <returns>commands<see cref="List{IotCommand}"/></returns>
        IEnumerable<IotCommand> GetAllIotCommands();

        /// <summary>
        /// Deletes all iot commands
        /// </summary>
        void DeleteAllIotCommands();

        /// <summary>
        /// To save app settings in Db
        /// </summary>
        /// <param name="iotSettingsKey">iotapp settings key<see cref="IotSettingKey"/></param>
        /// <param name="value">iotapp settings value</param>
        /// <returns></returns>
        bool SaveAppSettingValue(string iotSettingsKey, string value);

        /// <summary>
        /// To get app setting value from database
        /// </summary>
        /// <param name="settingsKey"></param>
        /// <returns></returns>
        string GetIotSettingValue(IotSettingKey settingsKey);

        /// <summary>
        /// To delete specified command state
        /// </summary>
        void DeleteCommandState(EIoTCommand commandType, string uniqueField, long? dtVersion);

        /// <summary>
        /// To delete specified command
        /// </summary>
        void DeleteCommand(EIoTCommand command);

        /// <summary>
        /// To get command count
        /// </summary>
        int GetIotCommandCount();

        /// <summary>
        /// To check whether remote action command is alredy processed or not
        /// </summary>
        /// <param name="commandType">Specifies command type</param>
        /// <param name="dtVersion">Specifies dt version for that command</param>
        /// <param name="commandName">Specifies command name for that command</param>
        bool IsRemoteActionAlreadyProcessed(EIoTCommand commandType, long? dtVersion, string commandName);
    }
}
