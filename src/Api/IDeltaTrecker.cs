/*
 * Declares one check of a site configuration command string against an optional version.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Api
{
    public interface IDeltaTrecker
    {
        bool IsValidSiteConfigCommand(string siteConfigCommandString, long? dtVersion);
    }
}
