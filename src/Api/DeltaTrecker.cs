/*
 * Accepts a site-config command only when its time is later than that of the stored one, then
 * persists it. IsValidSiteConfigCommand loads the stored delta command through _iotDataAccess,
 * deserializes both JSON strings to SiteConfig and compares their time values. When it accepts a
 * command, it calls SaveSiteConfigCommand, which writes the command and then starts recording its
 * time as an app setting through the central data store. Failures along the way are logged and
 * reported as false rather than thrown.
 */
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using System.Text.Json;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.DataStore;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api
{
    public class DeltaTrecker : IDeltaTrecker
    {
        #region Private member variables
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;
        #endregion

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DeltaTrecker));

        public DeltaTrecker(IDependentPluginObject dependentPluginObject, IIotDataAccess iotDataAccess)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotDataAccess = iotDataAccess;
        }

        public bool IsValidSiteConfigCommand(string siteConfigCommandString, long? dtVersion)
        {
            bool validateAndSaveSiteconfigCmd;
            try
            {
                Logger.Info($"Received SiteConfig Command. {siteConfigCommandString}");
                // A null result is taken to mean there is no earlier site config, so the command
                // is saved without any time comparison.
                IotDeltaCommand oldSiteConfigCommand = _iotDataAccess.GetDeltaCommand(EIoTCommand.SiteConfig);
                SiteConfig newSiteConfigCommand = JsonSerializer.Deserialize<SiteConfig>(siteConfigCommandString);

                if (oldSiteConfigCommand == null)
                {
                    Logger.Info("SiteConfig command validation success and saved");
                    // This branch returns directly, so the closing status log is not written for a
                    // first save.
                    return SaveSiteConfigCommand(siteConfigCommandString, newSiteConfigCommand.time, dtVersion);
                }
                else
                {
                    SiteConfig oldSiteConfig = JsonSerializer.Deserialize<SiteConfig>(oldSiteConfigCommand.RecievedCommand);
                    // Only a strictly later time is accepted: with a stored time of 100, a new
                    // time of 100 is rejected and a new time of 101 is saved. Malformed JSON in
                    // either string throws into the catch and yields false.
                    if (newSiteConfigCommand.time > oldSiteConfig.time)
                    {
                        validateAndSaveSiteconfigCmd = SaveSiteConfigCommand(siteConfigCommandString, newSiteConfigCommand.time, dtVersion);
                    }
                    else
                    {
                        validateAndSaveSiteconfigCmd = false;
                    }
                }
            }
            catch (Exception exception)
            {
                validateAndSaveSiteconfigCmd = false;
                Logger.Error($"Error occured while validating siteConfig command. Details: {exception.Message}");
            }
            Logger.Info($"RemoteAction siteconfig command saving status : {validateAndSaveSiteconfigCmd}");
            return validateAndSaveSiteconfigCmd;
        }

        /// <summary>
        /// Saves the delta command and records cmdTime as the last validated time. Returns false if
        /// the save fails.
        /// </summary>
        public bool SaveSiteConfigCommand(string siteConfigCommandString, long cmdTime, long? dtVersion)
        {
            bool commandSaved = true;
            try
            {
                // If the store reports failure, the time is not recorded and false is returned, so
                // the caller treats the command as not saved.
                if (!_iotDataAccess.SaveSiteConfigDeltaCommand(siteConfigCommandString, dtVersion, EIoTCommand.SiteConfig))
                    return false;
                // The call's result is discarded without awaiting, so this method can report
                // success before the setting write has finished.
                _ = _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.LastSiteConfigValidatedTime, cmdTime.ToString(), syncSave: false);

            }
            catch (Exception exception)
            {
                commandSaved = false;
                Logger.Error($"Error occured while saving siteConfig command. Details: {exception.Message}");
            }
            return commandSaved;
        }
    }
}
