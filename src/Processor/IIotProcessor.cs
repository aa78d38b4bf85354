using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;

namespace Torritix.DordeTor.Client.Plugin.Iot.Processor
{
    /// <summary>
    /// Processing steps shared across remote scan and driver catalog flows.
    /// UpdateCommandTimeoutPeriod is meant to run at start, before expired commands are judged by
    /// DeleteExpiredCommand.
    /// </summary>
    public interface IIotProcessor
    {
        /// <summary>
        /// To check system is classfied as commercial project or private project 
        /// </summary>
        bool IsCommercialProject();

        /// <summary>
        /// Delete expired command by timer
        /// </summary>
        void DeleteExpiredCommand();

        /// <summary>
        /// To process the message  from SDK
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <param name="message"></param>
        /// <returns>true, If it process successfully.
        /// else return false</returns>
        bool ProcessTDandDrvCatforDriverScan(RemoteCommandInfo commandInfo, MessageResponse message);

        /// <summary>
        /// To process the error telemetry to TD
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <param name="details"></param>
        /// <param name="message"></param>
        /// <param name="ScanningData"></param>
        /// <param name="TdPrerequisiteInformation"></param>
        /// <param name="installationStatus"></param>
        /// <returns></returns>
        bool ProcessErrorTelemerytoTd(RemoteCommandInfo commandInfo, Dictionary<string, object> details, MessageResponse message,
            IIotScanningData ScanningData, ITdPrerequisiteInfo TdPrerequisiteInformation, string installationStatus);

        /// <summary>
        /// to process the post installation condition
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <param name="details"></param>
        /// <param name="driverUpdateProgressResponse"></param>
        /// <param name="message"></param>
        /// <param name="TdPrerequisiteInformation"></param>
        void HandlePostInstallationCondition(RemoteCommandInfo commandInfo, Dictionary<string, object> details,
            DriverUpdateProgressResponse driverUpdateProgressResponse, MessageResponse message, ITdPrerequisiteInfo TdPrerequisiteInformation, IIotScanningData scanningData);

        /// <summary>
        /// to update command timeout period at start 
        /// </summary>
        void UpdateCommandTimeoutPeriod();
    }
}
