using System;
using System.Management;
using System.Runtime.InteropServices;

namespace Tachyon
{
    /// <summary>
    /// Readings of the graphics card's PCI Express link for SystemInfo: the PCI device
    /// properties Windows keeps for every device node, its largest memory window (the BAR that
    /// Resizable BAR widens) and whether the kernel offers hardware GPU scheduling.
    /// </summary>
    public static class Pci
    {
        [StructLayout(LayoutKind.Sequential)]
        struct DEVPROPKEY { public Guid fmtid; public uint pid; }

        // DEVPKEY_PciDevice_*: pid 10 CurrentLinkWidth, 12 MaxLinkWidth, 14 InterruptSupport.
        static readonly Guid PciDeviceProps = new Guid("3ab22e31-8264-4b4e-9af5-a8d2d8e33e62");
        const uint DevpropTypeUint32 = 7;

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        static extern uint CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY key, out uint type, byte[] buffer, ref uint size, uint flags);

        /// <summary>
        /// A 32-bit PCI device property of the device with this PnP id, or null when the device or
        /// the property isn't there.
        /// </summary>
        public static uint? ReadUint(string pnpId, int property)
        {
            try
            {
                uint node;
                if (CM_Locate_DevNodeW(out node, pnpId, 0) != 0) return null;   // 0 = CR_SUCCESS
                var key = new DEVPROPKEY { fmtid = PciDeviceProps, pid = (uint)property };
                var buf = new byte[4];
                uint size = 4, type;
                if (CM_Get_DevNode_PropertyW(node, ref key, out type, buf, ref size, 0) != 0 || type != DevpropTypeUint32) return null;
                return BitConverter.ToUInt32(buf, 0);
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
        }

        /// <summary>The largest memory range assigned to the device, in MiB; 0 when unknown.</summary>
        public static int LargestBarMb(string pnpId)
        {
            long largest = 0;
            // WQL escapes a backslash in a string by doubling it.
            string wql = "ASSOCIATORS OF {Win32_PnPEntity.DeviceID='" + pnpId.Replace("\\", "\\\\").Replace("'", "\\'")
                       + "'} WHERE ResultClass = Win32_DeviceMemoryAddress";
            try
            {
                using (var searcher = new ManagementObjectSearcher(wql))
                    foreach (ManagementObject range in searcher.Get())
                        using (range)
                        {
                            long size = (long)(Convert.ToUInt64(range["EndingAddress"]) - Convert.ToUInt64(range["StartingAddress"]) + 1);
                            if (size > largest) largest = size;
                        }
            }
            catch (ManagementException) { return 0; }
            return (int)(largest / 1048576);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ENUMADAPTERS2 { public uint NumAdapters; public IntPtr pAdapters; }
        // D3DKMT_ADAPTERINFO: hAdapter, AdapterLuid (8 bytes), NumOfSources, bPrecisePresentRegionsPreferred.
        const int AdapterInfoSize = 20;
        [StructLayout(LayoutKind.Sequential)]
        struct QUERYADAPTERINFO { public uint hAdapter; public int Type; public IntPtr pPrivateDriverData; public uint PrivateDriverDataSize; }
        const int WddmCaps27 = 70;          // KMTQAITYPE_WDDM_2_7_CAPS

        [DllImport("gdi32.dll")]
        static extern int D3DKMTEnumAdapters2(ref ENUMADAPTERS2 e);
        [DllImport("gdi32.dll")]
        static extern int D3DKMTQueryAdapterInfo(ref QUERYADAPTERINFO q);
        [DllImport("gdi32.dll")]
        static extern int D3DKMTCloseAdapter(ref uint hAdapter);

        /// <summary>
        /// Whether any graphics adapter supports hardware-accelerated GPU scheduling, as the kernel
        /// reports it; enabled says whether any has it switched on. Null when no adapter answers
        /// (Windows or a driver older than WDDM 2.7).
        /// </summary>
        public static bool? HagsSupport(out bool enabled)
        {
            enabled = false;
            try
            {
                var e = new ENUMADAPTERS2();
                // The first call, with no buffer, only reports how many adapters there are.
                if (D3DKMTEnumAdapters2(ref e) != 0 || e.NumAdapters == 0) return null;
                e.pAdapters = Marshal.AllocHGlobal((int)e.NumAdapters * AdapterInfoSize);
                IntPtr caps = Marshal.AllocHGlobal(4);
                try
                {
                    if (D3DKMTEnumAdapters2(ref e) != 0) return null;
                    bool? supported = null;
                    for (int i = 0; i < e.NumAdapters; i++)
                    {
                        uint adapter = (uint)Marshal.ReadInt32(e.pAdapters, i * AdapterInfoSize);
                        Marshal.WriteInt32(caps, 0);
                        var q = new QUERYADAPTERINFO { hAdapter = adapter, Type = WddmCaps27, pPrivateDriverData = caps, PrivateDriverDataSize = 4 };
                        if (D3DKMTQueryAdapterInfo(ref q) == 0)
                        {
                            // Bit 0 HwSchSupported, bit 1 HwSchEnabled.
                            int value = Marshal.ReadInt32(caps);
                            supported = supported == true || (value & 1) != 0;
                            if ((value & 2) != 0) enabled = true;
                        }
                        D3DKMTCloseAdapter(ref adapter);
                    }
                    return supported;
                }
                finally { Marshal.FreeHGlobal(e.pAdapters); Marshal.FreeHGlobal(caps); }
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
        }
    }
}
