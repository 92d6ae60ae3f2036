// Stand-in for WMI (System.Management), which Linux does not have: it answers the two
// queries CpuIntrinsics.Detect makes from what Linux shows in /proc and /sys.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // Unknown properties give null here; System.Management throws ManagementException.
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { _properties[propertyName] = value; }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            var results = new List<ManagementObject>();
            if (_queryString.EndsWith("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                // MemTotal is in KiB, as WMI gives TotalVisibleMemorySize
                foreach (string line in File.ReadLines("/proc/meminfo"))
                {
                    // The value stored is a string; WMI gives a UInt64.
                    if (line.StartsWith("MemTotal:"))
                        results.Add(new ManagementObject { ["TotalVisibleMemorySize"] = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1] });
                }
            }
            else if (_queryString.EndsWith("Win32_VideoController", StringComparison.OrdinalIgnoreCase) && Directory.Exists("/sys/class/drm"))
            {
                // card0, card1, ... are the graphics cards; card0-HDMI-A-1 and the like are their connectors
                foreach (string card in Directory.GetDirectories("/sys/class/drm", "card*"))
                {
                    if (Path.GetFileName(card).Contains('-')) continue;
                    var driver = new DirectoryInfo(Path.Combine(card, "device", "driver")).LinkTarget;
                    results.Add(new ManagementObject { ["Name"] = driver == null ? null : Path.GetFileName(driver) });
                }
            }
            return results;
        }

        public void Dispose()
        {
        }
    }
}
