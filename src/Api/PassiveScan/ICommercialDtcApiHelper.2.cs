using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    /// <summary>
    /// Calls the SATD API for a commercial DTC command, using the given access token.
    /// </summary>
    public interface ICommercialDtcApiHelper
    {
        (DtcRemoteActions, CommercialDtcResponseData) CallSatdApiAndUpdateCommandDetails(CommercialDtcCommandInfo commercialDtcCommand, string accessToken);
    }
}
