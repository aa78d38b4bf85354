namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Event ids used to trigger scheduled jobs. Each value must stay unique and stable, because a
    /// job is matched to its event by this id.
    /// </summary>
    public static class IotEventInfo
    {
        #region Constants for event IDs where remote action and device twins get executed

        /// <summary>
        /// Event guid for DriverCatalog.
        /// </summary>
        public const string DrvCatInstalltionEvent = "C19CF0D9-83BE-4CA4-954D-91F715677362";

        /// <summary>
        /// event Guid to trigger the job to process pending commands in Iot task dispatcher
        /// </summary>
        public const string ProcessIotPendingCommandsEvent = "71e31456-d272-4b52-96ad-e5a34258a312";

        /// <summary>
        /// Event to handle iot scheduled driver installation on plugin start
        /// </summary>
        public const string ResumeScheduleInstallationOnPluginStartEvent = "ACF07E4A-BA37-42EE-A960-0AA7588689D4";

        /// <summary>
        /// specifies a event id for passive scan queued command process in task dispatcher
        /// </summary>
        public const string PassiveScanQueuedCommandProcessEvent = "05952199-267D-4E99-8AA7-861DC7C1B2AD";
        #endregion

    }
}
