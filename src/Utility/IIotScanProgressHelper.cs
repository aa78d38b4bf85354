namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Limits how often progress is sent to the cloud. InitializeMessageSegment must be called
    /// before IsProgressNeedToSend, because the check compares progress against the configured
    /// segments.
    /// </summary>
    public interface IIotScanProgressHelper
    {
        /// <summary>
        /// To initialise the segments used for reporting progress
        /// </summary>
        /// <param name="progressLevel">Specifies the progress already reached</param>
        void InitializeMessageSegment(int progressLevel = 0);

        /// <summary>
        /// Decides whether progress should be sent to cloud or not
        /// </summary>
        /// <param name="currentProgress">specifies current progress</param>
        /// <returns>true, if metric used by segmentation has changed
        ///          else false</returns>
        bool IsProgressNeedToSend(int currentProgress);
    }
}
