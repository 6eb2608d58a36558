using System;
using System.Text.RegularExpressions;

namespace Tachyon
{
    /// <summary>One DIMM.</summary>
    public sealed class RamStick
    {
        public string Locator, Bank, Part;
        public int Rated, Configured, MemoryType;
        public long Bytes;

        // SMBIOS memory types that mean soldered memory.
        public bool Soldered => MemoryType == 27 || MemoryType == 28 ||
                                MemoryType == 29 || MemoryType == 30 || MemoryType == 35;
    }

    public sealed class GpuInfo
    {
        public string Name, PnpId, Driver, Vendor;
        public DateTime? DriverDate;
        public bool Discrete;

        /// <summary>
        /// Whether this is a card rather than the graphics inside a CPU. Vendors
        /// can't be trusted alone: Intel and AMD both brand integrated parts
        /// "Arc" and "Radeon", so the model name decides.
        /// </summary>
        public static bool IsDiscrete(string vendor, string name)
        {
            if (vendor == "NVIDIA") return true;
            // AMD integrated parts end in "Graphics", so any AMD name without that ending counts
            // as a card.
            if (vendor == "AMD") return !Regex.IsMatch(name, @"\bGraphics\s*$");
            // Intel counts as discrete only for an "Arc" name followed by a letter and three
            // digits, such as "A770". Any other vendor is treated as integrated.
            return vendor == "Intel" && Regex.IsMatch(name, @"\bArc\b.*\b[A-Z]\d{3}\b");
        }
    }

    public sealed class DisplayInfo
    {
        public string Device, Adapter;
        public int Width, Height, Hz, MaxHz;
        public bool Primary;
    }
}
