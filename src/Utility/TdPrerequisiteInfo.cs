/*
 * Answers yes/no prerequisite questions for remote actions by reading the plugin's central data
 * store (preferences, site settings, alerts, app state, driver history, catalog details) and the
 * RDP session utility. Each async store call is blocked on synchronously, so every property read
 * queries the store again and nothing is cached. The two driver-related properties share a helper
 * that pairs each last-scan driver record with its latest install record by RecordID. Apart from
 * the two injected dependencies, the class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
	public class TdPrerequisiteInfo : ITdPrerequisiteInfo
	{
		private static readonly ILogger Logger = LogManager.GetLogger(typeof(TdPrerequisiteInfo));
		private readonly IDependentPluginObject _dependentPluginObject;
		private readonly IRdpSessionUtility _rdpSessionUtility;
		public TdPrerequisiteInfo(IDependentPluginObject dependentPluginObject, IRdpSessionUtility rdpSessionUtility)
		{
			_dependentPluginObject = dependentPluginObject;
			_rdpSessionUtility = rdpSessionUtility;
		}
		/// <summary>
		/// Fixed answer with no store lookup, so remote actions are always reported as enabled.
		/// </summary>
		public bool TdRemoteActionEnabled => true;
		public bool TdSuppressRebootNotification
		{
			get
			{
				bool isRebootNotificationSuppressed = false;
				string tdRemoteConfigEnabled = _dependentPluginObject.CentralDataStore.GetPreferenceValueAsync(EPreference.TdRemoteConfigEnabled).GetAsyncResult();
				Logger.Info("Td Supress remote Notification: " + tdRemoteConfigEnabled);
				// Reboot suppression needs remote config enabled first. If TdRemoteConfigEnabled
				// is anything other than "True" (case ignored), the suppress preference is never
				// read and the result stays false.
				if (tdRemoteConfigEnabled.EqualsIgnoreCase("True"))
				{
					if (_dependentPluginObject.CentralDataStore.GetPreferenceValueAsync(EPreference.TdRemoteSuppressRebootNotification).GetAsyncResult().EqualsIgnoreCase("True"))
					{
						isRebootNotificationSuppressed = true;
					}
					Logger.Info($"Td Supress Reboot Notification: {isRebootNotificationSuppressed}");
				}
				return isRebootNotificationSuppressed;
			}
		}
		public bool TdSuppressRemoteScanNotification
		{
			get
			{
				bool result = false;
				// Remote config being enabled is enough to suppress scan notifications. Reboot
				// suppression above also needs its own preference.
				if (_dependentPluginObject.CentralDataStore.GetPreferenceValueAsync(EPreference.TdRemoteConfigEnabled).GetAsyncResult().EqualsIgnoreCase("True"))
				{
					result = true;
				}
				Logger.Info($"Td Supress remote Notification: {result}");
				return result;
			}
		}
		public bool TdIsAssetDeregistered
		{
			get
			{
				string deRegistrationStatus = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.IsDeRegistered).GetAsyncResult();
				Logger.Info("Td device de-registration status: " + deRegistrationStatus);
				// Only a site setting reading "true" (case ignored) counts as deregistered. Any
				// other text, such as "false", gives false.
				return deRegistrationStatus.EqualsIgnoreCase("true");
			}
		}
		public bool TdCriticalAlertExist
		{
			get
			{
				// Only these two commodities count as critical. The alert's commodity is
				// upper-cased before matching, so "Memory" matches and a null commodity never
				// does.
				List<string> criticalAlertCommodityList = new List<string>
				{
					"HARDDRIVE",
					"MEMORY"
				};
				// An alert counts if it is active or still enqueued. For example, an inactive but
				// enqueued HARDDRIVE alert makes this true.
				bool result = _dependentPluginObject.CentralDataStore.GetAlertDetailsAsync().GetAsyncResult().ToList()
					.Any((AlertDetails x) => (x.AlertStatus == EAlertStatus.Active || x.IsEnqueued) && criticalAlertCommodityList.Contains(x.Commodity?.ToUpper()));
				Logger.Error($"Critical alert exist in the system : {result}");
				return result;
			}
		}
		public bool TdAutoUpgradeIsInProgress => false;
		public bool TdIsSystemBusy
		{
			get
			{
				// Starts from whether the UI is connected, so a connected UI alone marks the
				// system busy even when no app state does.
				bool result = _dependentPluginObject.CentralDataStore.IsUIConnectedAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
					.GetResult();
				List<StateInfo> appStates = _dependentPluginObject.CentralDataStore.GetCurrentAppStateAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
					.GetResult();
				// Busy if any state is a tenant workload, is owned by the plugin or task provider,
				// or is owned by the application while the UI is busy. An application-owned state
				// with IsUIBusy false does not count.
				if (appStates != null && appStates.Any((StateInfo x) => x.OperationType == EOperationType.TenantWorkload || x.CurrentOwner == EScanSource.Plugin || x.CurrentOwner == EScanSource.TaskProvider || (x.CurrentOwner == EScanSource.Application && x.IsUIBusy)))
				{
					// Logs the first state's context, which need not be the state that matched.
					Logger.Info($"UI is busy due to launchContext: {appStates?.FirstOrDefault()?.Context}");
					result = true;
				}
				return result;
			}
		}
		public bool TdSystemRestartRequired
		{
			get
			{
				List<DriverInstallDetails> lastInstalledDriverDetails = GetLastInstalledDriverDetails();
				if (lastInstalledDriverDetails == null)
				{
					return false;
				}
				// Error codes are compared as strings, ignoring case. True if any latest install
				// record's code reads the same as DriverExitCode.Reboot.
				return lastInstalledDriverDetails.Any((DriverInstallDetails x) => x.InstallationErrorCode.ToString().Equals(DriverExitCode.Reboot.ToString(), StringComparison.OrdinalIgnoreCase));
			}
		}
		public bool IsPowerAdapterRequired
		{
			get
			{
				List<DriverInstallDetails> lastInstalledDriverDetails = GetLastInstalledDriverDetails();
				if (lastInstalledDriverDetails == null)
				{
					return false;
				}
				// Same check against PowerAdapterRequired. An empty history, including one left by
				// a failed read in the helper, gives false.
				return lastInstalledDriverDetails.Any((DriverInstallDetails x) => x.InstallationErrorCode.ToString().Equals(DriverExitCode.PowerAdapterRequired.ToString(), StringComparison.OrdinalIgnoreCase));
			}
		}
		public bool IsRemoteConnected
		{
			get
			{
				IRdpSessionInfo sessionInfo = _rdpSessionUtility.GetSessionInfo(true);
				Logger.Info($"RDP flag value -{sessionInfo?.IsRdp}");
				if (sessionInfo == null)
				{
					// No session information is treated as not remote.
					return false;
				}
				return sessionInfo.IsRdp;
			}
		}
		public bool IsSystemInCustomCatalogMode
		{
			get
			{
				CustomCatalogDetails customCatalogDetails = _dependentPluginObject.CentralDataStore.GetCustomCatalogDetailsAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
					.GetResult();
				// Missing catalog details mean not in custom catalog mode; otherwise the
				// DCRMEnabled flag decides.
				if (customCatalogDetails == null)
				{
					return false;
				}
				return customCatalogDetails.DCRMEnabled;
			}
		}
		/// <summary>
		/// For each last-scan driver, takes the last install record in store order with the same
		/// RecordID and skips drivers with none. For example, scans A and B with installs A1 then
		/// A2 yield [A2].
		/// </summary>
		private List<DriverInstallDetails> GetLastInstalledDriverDetails()
		{
			List<DriverInstallDetails> lastInstalledDriverDetails = new List<DriverInstallDetails>();
			try
			{
				List<DriverScanDetails> lastScanDriverDetails = _dependentPluginObject.CentralDataStore.GetAllLastScanDriverDetailsAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
					.GetResult()
					.ToList();
				List<DriverInstallDetails> driverInstallDetails = _dependentPluginObject.CentralDataStore.GetDriverInstallDetailsAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
					.GetResult()
					.ToList();
				if (lastScanDriverDetails == null || driverInstallDetails == null)
				{
					return lastInstalledDriverDetails;
				}
				foreach (DriverScanDetails details in lastScanDriverDetails)
				{
					DriverInstallDetails lastInstallDetails = driverInstallDetails?.Where((DriverInstallDetails x) => x.DriverScanDetails.RecordID.Equals(details.RecordID))?.LastOrDefault();
					if (lastInstallDetails != null)
					{
						lastInstalledDriverDetails.Add(lastInstallDetails);
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is swallowed. Callers get whatever was collected before it,
				// possibly an empty list.
				Logger.Error("Exception at GetLastInstalledDriverDetails " + ex.Message);
			}
			return lastInstalledDriverDetails;
		}
	}
}
