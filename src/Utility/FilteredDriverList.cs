namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Driver ids of the current catalog command, split into those the scan found and those it did not.
    /// </summary>
    public static class FilteredDriverList
    {
        /// <summary>
        /// Driver ids found by the scan.
        /// </summary>
        public static List<string> ValidDriverList { get; set; }

        /// <summary>
        /// Driver ids the scan did not find.
        /// </summary>
        public static List<string> InValidDriverList { get; set; }
    }
}
