using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    /// <summary>
    /// Fetches the remote actions for a commercial DTC command from the SATD service.
    /// </summary>
    public interface ICommercialDtcApiHelper
    {
        /// <summary>
        /// Call Satd api for a commercial DTC command, using the given access token.
        /// </summary>
        (DtcRemoteActions, CommercialDtcResponseData) CallSatdApiAndUpdateCommandDetails(CommercialDtcCommandInfo commercialDtcCommand, string accessToken);
    }
}
