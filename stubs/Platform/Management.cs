// Stand-in for System.Management (WMI): DMTF date conversion and the one query the plug-in runs (OS last boot time), read from this machine.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        /// <summary>DateTime to DMTF text: yyyyMMddHHmmss.ffffff±UUU (UTC offset in minutes).</summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            var offset = date.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(date);
            var minutes = (int)offset.TotalMinutes;
            var micro = date.Ticks % TimeSpan.TicksPerSecond / 10;
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "." + micro.ToString("D6", CultureInfo.InvariantCulture)
                + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("D3", CultureInfo.InvariantCulture);
        }

        /// <summary>DMTF text to local DateTime.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            // Unlike System.Management, which reads asterisks in a field as unspecified, this stub
            // accepts only digits in each fixed position and throws FormatException on anything
            // else.
            int N(int start, int len) => int.Parse(dmtfDate.AsSpan(start, len), NumberStyles.None, CultureInfo.InvariantCulture);
            var offset = TimeSpan.FromMinutes(N(22, 3) * (dmtfDate[21] == '-' ? -1 : 1));
            var value = new DateTimeOffset(N(0, 4), N(4, 2), N(6, 2), N(8, 2), N(10, 2), N(12, 2), offset).AddTicks(N(15, 6) * 10L);
            return value.LocalDateTime;
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString) => QueryString = queryString;

        public string QueryString { get; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementBaseObject(Dictionary<string, object> properties) => _properties = properties;

        /// <summary>
        /// An unknown property name throws KeyNotFoundException here, while System.Management
        /// throws ManagementException; this indexer also has no setter.
        /// </summary>
        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) => _items = items;

        public int Count => _items.Count;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Answers Win32_OperatingSystem.LastBootUpTime from /proc/stat (btime) or the uptime counter; other classes yield no instance.</summary>
    public class ManagementObjectSearcher
    {
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(SelectQuery query) => _query = query;

        /// <summary>
        /// Only the class after FROM is read: the select list and any WHERE clause are ignored, and
        /// any other class gives an empty collection instead of a WMI query.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var items = new List<ManagementBaseObject>();
            var from = Regex.Match(_query.QueryString ?? string.Empty, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (from.Success && from.Groups[1].Value.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                items.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["LastBootUpTime"] = ManagementDateTimeConverter.ToDmtfDateTime(BootTime()),
                    ["Primary"] = true
                }));
            }
            return new ManagementObjectCollection(items);
        }

        private static DateTime BootTime()
        {
            const string stat = "/proc/stat";
            if (File.Exists(stat))
            {
                var line = File.ReadLines(stat).FirstOrDefault(l => l.StartsWith("btime ", StringComparison.Ordinal));
                if (line != null && long.TryParse(line.AsSpan(6).Trim(), out var seconds))
                {
                    return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
                }
            }
            return DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
    }
}
