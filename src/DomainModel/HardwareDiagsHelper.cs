/*
 * Holds one process-wide DiagnosticScanInformation in a static property that any code can read or
 * set.
 */
using Torritix.DordeTor.Client.DiagsHelper;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    public static class HardwareDiagsHelper
    {
        public static DiagnosticScanInformation DiagnosticScanInformation { get; set; }
    }
}
