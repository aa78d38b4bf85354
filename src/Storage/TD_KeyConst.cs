using Torritix.DordeTor.Client.Plugin.Iot.Utility;

namespace Torritix.DordeTor.Client.Plugin.Iot.Storage
{
    /// <summary>
    /// Keys of the telemetry details that the driver handlers and IotUtility write.
    /// </summary>
    public static class TD_KeyConst
    {
        /// <summary>
        /// Key of the overall test result.
        /// </summary>
        public const string TestResult = IotStringConstants.TestResultString;

        /// <summary>
        /// Key of the drivers that do not apply to this device.
        /// </summary>
        public const string NotApplicableDrivers = IotStringConstants.NotApplicableDriversString;
    }
}
