using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Routes software diagnostics responses for remote commands. ResetSoftwareScanFlags clears the
    /// per-scan flags between runs.
    /// </summary>
    public interface IIotSoftwareDiagsInvokeProcessor
    {
        /// <summary>
        /// Processes API invokation for sotware diags
        /// </summary>
        void ApiInvokeProcessor(MessageResponse response);

        /// <summary>
        /// Reset software scan flags.
        /// </summary>
        void ResetSoftwareScanFlags();
    }
}
