using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the drvCat file
    /// </summary>
    public class CabFile
    {
        /// <summary>
        /// Each inner list holds the strings for one file.
        /// </summary>
        public List<List<string>> Files { get; set; }
    }
}
