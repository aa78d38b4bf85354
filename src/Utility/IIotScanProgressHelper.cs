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
        /// To initialise total segment used for reporting progress
        /// </summary>
        /// <param name="totalSegment">Specifies number of segments</param>
        void InitializeMessageSegment(int totalSegment);

        /// <summary>
        /// Decides whether progress should be sent to cloud or not
        /// </summary>
        /// <param name="currentProgress">specifies current progress</param>
        /// <returns>true, if metric used by segmentation has changed
        ///          else false</returns>
        bool IsProgressNeedToSend(int currentProgress);
    }
}
