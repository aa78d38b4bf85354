using static Torritix.DordeTor.Constants;
using Torritix.DordeTor.Iot;
using System.Collections.Generic;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Iot scan progress helper class
    /// </summary>
    public class IotScanProgressHelper : IIotScanProgressHelper
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(IotScanProgressHelper));

        /// <summary>
        /// Holds the segments not yet reported. Entries are removed once progress reaches them, so
        /// each segment triggers at most one send.
        /// </summary>
        private List<MessageSegment> _segmentList;

        /// <summary>
        /// default constructor for test purpose
        /// </summary>
        public IotScanProgressHelper()
        {
        }

        /// <summary>
        /// Parameter constructor
        /// </summary>
        /// <param name="totalSegment">Total number of segment</param>
        public IotScanProgressHelper(int totalSegment)
        {
            // A negative or zero count produces an empty list, so the helper never reports
            // progress.
            InitializeMessageSegment(totalSegment, ScanProgress.InitializingScan);
        }

        /// <summary>
        /// This method will Initialize the require segment
        /// </summary>
        /// <param name="progressLevel">Progress already reached; only the segments above it are reported</param>
        public void InitializeMessageSegment(int progressLevel = 0)
        {
            InitializeMessageSegment(TotalMessageSegment, progressLevel);
        }

        /// <summary>
        /// Builds the segments of the given count that lie above the given progress level
        /// </summary>
        private void InitializeMessageSegment(int totalSegment, int progressLevel)
        {
            Logger.Info("Initializing Message Segment object");
            // The list is replaced rather than cleared, so calling this again restarts reporting
            // from the first segment.
            _segmentList = new List<MessageSegment>();
            for (int segmentIndex = 1; segmentIndex <= totalSegment; segmentIndex++)
            {
                // Integer division drops the remainder. With 3 segments, each step is 33 and the
                // limits are 33, 66 and 99. With more than 100 segments, the step is 0, so every
                // limit is 0.
                int maxValue = (100 / totalSegment) * segmentIndex;
                if (maxValue <= progressLevel)
                    continue;
                _segmentList.Add(
                    new MessageSegment
                    {

                        Name = "Seg" + segmentIndex,
                        MaxValue = maxValue
                    });
            }
        }

        /// <summary>
        /// This method will check if progress value can be send to server or not
        /// </summary>
        /// <param name="currentProgress">current progress value</param>
        /// <returns></returns>
        public bool IsProgressNeedToSend(int currentProgress)
        {
            bool isSend = false;
            // This also covers the parameterless constructor, which leaves the list null. In that
            // case nothing is ever sent.
            if (_segmentList == null || _segmentList.Count == 0)
            {
                Logger.Info("MessageSegment is null");
                return isSend;
            }
            //We are comparing the segment object profgre value with the current progress
            if (_segmentList.FindAll(X => X.MaxValue <= currentProgress).Count > 0)
            {
                // Removal happens before returning true, so repeating the same or a lower progress
                // value returns false afterwards.
                _segmentList.RemoveAll(s => s.MaxValue <= currentProgress);
                isSend = true;
            }
            Logger.Info($"IsProgressNeedToSend :{isSend}");
            return isSend;
        }
    }
    /// <summary>
    /// MaxValue is the progress percentage at or above which this segment counts as reached.
    /// </summary>
    public class MessageSegment
    {
        public string Name { get; set; }
        public int MaxValue { get; set; }
    }
}
