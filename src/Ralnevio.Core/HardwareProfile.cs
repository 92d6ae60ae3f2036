/*
 * Plain data holder for a machine's GPU names, logical core count, CPU flag text and RAM in bytes.
 */
using System.Collections.Generic;

namespace Ralnevio
{
    public class HardwareProfile
    {
        public List<string> GpuNames { get; set; }
        public int LogicalCores { get; set; }
        public string CpuFlags { get; set; }
        public long TotalRamBytes { get; set; }
    }
}
