/*
 * Each Detect call fills the shared HardwareProfile. CPU SIMD features come from the .NET
 * hardware-intrinsic flags, and total RAM and video adapters come from WMI queries. Chunker reads
 * TotalRamBytes from this profile to choose its chunk size, so Detect needs to run before
 * compression or extraction.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Intrinsics.Arm;

namespace Ralnevio
{
    public static class CpuIntrinsics
    {
        public static HardwareProfile Profile;

        public static void Detect()
        {
            Profile = new HardwareProfile
            {
                GpuNames = new List<string>(),
                LogicalCores = Environment.ProcessorCount
            };

            // Any exception, including one from the WMI queries, ends detection early. Values
            // already set are kept, and the catch adds a placeholder GPU name only when no adapter
            // was recorded.
            try
            {
                // CPU feature detection
                var flags = new List<string>();
                if (Avx512F.IsSupported) flags.Add("AVX-512");
                if (Avx2.IsSupported) flags.Add("AVX2");
                if (Bmi2.IsSupported) flags.Add("BMI2");
                if (Sse42.IsSupported) flags.Add("SSE4.2");
                if (AdvSimd.IsSupported) flags.Add("NEON");
                
                Profile.CpuFlags = string.Join(", ", flags);
                // Falls back to Standard when none of the listed features is present.
                if (string.IsNullOrEmpty(Profile.CpuFlags)) Profile.CpuFlags = "Standard";

                // WMI queries for RAM and GPU
                
                // RAM (Win32_OperatingSystem)
                using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        if (os["TotalVisibleMemorySize"] != null)
                        {
                            // The value is in KiB: 16777216 KiB becomes 17179869184 bytes (16
                            // GiB), which Chunker turns into 32 MB chunks. If several rows come
                            // back, the last one wins.
                            long kb = Convert.ToInt64(os["TotalVisibleMemorySize"]);
                            Profile.TotalRamBytes = kb * 1024;
                        }
                    }
                }

                // GPU Name (Win32_VideoController)
                using (var searcher = new ManagementObjectSearcher("select Name, AdapterRAM from Win32_VideoController"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string gpuName = obj["Name"]?.ToString() ?? "Unknown GPU";
                        long ramBytes = 0;
                        // An AdapterRAM of 2147483648 is shown as (2048 MB VRAM). A missing or
                        // unparsable value leaves 0, and the name gets no suffix.
                        if (obj["AdapterRAM"] != null) long.TryParse(obj["AdapterRAM"].ToString(), out ramBytes);
                        string ramStr = ramBytes > 0 ? $"({ramBytes / (1024*1024)} MB VRAM)" : "";
                        Profile.GpuNames.Add($"{gpuName} {ramStr}".Trim());
                    }
                }
            }
            catch (Exception)
            {
                // Fallback if WMI fails (e.g. Linux)
                if (Profile.GpuNames.Count == 0) Profile.GpuNames.Add("WMI Query Failed");
            }
        }
    }
}
