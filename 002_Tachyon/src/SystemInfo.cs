/*
 * Gathers a snapshot of the machine's hardware, firmware, OS, storage, display and network state
 * into one SystemInfo object. Probe creates the object and runs each Read method in a fixed order.
 * Each Read method fills in fields through the shared instance, and several of them depend on
 * fields an earlier one has set. Most readings come from WMI queries, the registry or native
 * calls. Any field that could not be read keeps its initial value, which acts as the "unknown"
 * marker. SetRefresh is the only member here that changes system state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;

namespace Tachyon
{
    /// <summary>
    /// All data lives in public mutable fields. Nullable bools use null for "could not be
    /// determined", as distinct from false.
    /// </summary>
    public sealed class SystemInfo
    {
        public string CpuName = "Unknown CPU";
        /// <summary>
        /// Only EfficiencyClasses starts at 1. The other counts start at 0 and stay there when
        /// their probe fails.
        /// </summary>
        public int Cores, Threads, PCores, ECores, EfficiencyClasses = 1;
        public bool SmtOff
        {
            // True when the name says the CPU supports SMT but the logical processor count equals
            // the core count. For example, 8 cores with 8 threads gives true, and 8 cores with 16
            // threads gives false.
            get { return SmtCapable && Cores > 0 && Threads == Cores; }
        }
        public bool EcoresOff
        {
            // Combines the name-based capability check with the CPU-set scan. The CPU is expected
            // to have E-cores, but ReadCpuClasses found only one efficiency class.
            get { return EcoresCapable && !Hybrid && Cores > 0; }
        }
        public bool DeepIdleOff
        {
            // MaxIdleState is -1 until ReadIdleStates succeeds, so an unread value never reports
            // true. Only 0 or 1 counts.
            get { return MaxIdleState >= 0 && MaxIdleState <= 1; }
        }
        public bool Hybrid, RaptorLakeDesktop, DualCcdX3D;
        /// <summary>
        /// Stays 0 unless the registry holds at least 4 bytes of revision data.
        /// </summary>
        public uint Microcode = 0;
        public List<GpuInfo> Gpus = new List<GpuInfo>();
        public List<RamStick> Sticks = new List<RamStick>();
        public List<DisplayInfo> Displays = new List<DisplayInfo>();
        public string Os = "Windows";
        public int OsBuild;
        /// <summary>
        /// PagefileEnabled starts true, so a failed ReadOs does not report the page file as off.
        /// </summary>
        public bool Laptop, OnBattery, HypervisorPresent, PagefileEnabled = true, VbsRunning, HvciRunning;
        public int LinkWidth, LinkWidthMax, BarMb;
        /// <summary>
        /// These stay null when the PCI property or the HAGS check cannot be read.
        /// </summary>
        public bool? MsiCapable, HagsSupported;
        public bool HagsEnabled;
        public bool EdgeInstalled;
        public bool ApoEligible;
        public bool ApoInstalled;
        public int SystemDriveMedia;
        public long FreeBytes, TotalBytes;
        public string SystemDrive = "";
        public int WifiChannel;
        public string NetName, NetDescription;
        public NetworkInterfaceType? NetType;
        public long NetSpeed;
        public string BiosVendor = "", BiosVersion = "", BoardMaker = "", BoardModel = "";
        public DateTime? BiosDate;
        public bool Uefi;
        public bool? SecureBoot, TpmReady, VtEnabled;
        public string TpmVersion;
        /// <summary>
        /// -1 means the power information call failed or never ran.
        /// </summary>
        public int MaxIdleState = -1;
        public List<string> GamesOnHdd = new List<string>();
        public bool SmtCapable, EcoresCapable;
        public uint Ubr;
        /// <summary>
        /// Only set when DualCcdX3D is true. For every other CPU it stays null.
        /// </summary>
        public bool? VCacheDriver;

        public GpuInfo MainGpu
        {
            // Prefers the first discrete adapter and falls back to the first adapter of any kind.
            // With no PCI adapters found it is null.
            get { return Gpus.FirstOrDefault(g => g.Discrete) ?? Gpus.FirstOrDefault(); }
        }

        public bool HasNvidia
        {
            get { return Gpus.Any(g => g.Vendor == "NVIDIA"); }
        }

        public long RamBytes
        {
            get { return Sticks.Sum(s => s.Bytes); }
        }

        /// <summary>
        /// The order matters. ReadFirmware and ReadApps read CpuName, ReadFirmware also reads
        /// HypervisorPresent, and ReadVCache reads DualCcdX3D. ReadGpuBus reads MainGpu, and
        /// ReadApps reads NetType. So ReadCpu, ReadOs, ReadGpus and ReadNetwork must run before the
        /// probes that read their fields. Each call is wrapped in Safe, so one failing probe does
        /// not stop the rest.
        /// </summary>
        public static SystemInfo Probe()
        {
            SystemInfo s = new SystemInfo();
            Safe(() => ReadCpu(s));
            Safe(() => ReadCpuClasses(s));
            Safe(() => ReadGpus(s));
            Safe(() => ReadRam(s));
            Safe(() => ReadDisplays(s));
            Safe(() => ReadOs(s));
            Safe(() => ReadVbs(s));
            Safe(() => ReadGpuBus(s));
            Safe(() => ReadNetwork(s));
            Safe(() => ReadStorage(s));
            Safe(() => ReadApps(s));
            Safe(() => ReadFirmware(s));
            Safe(() => ReadTpm(s));
            Safe(() => ReadIdleStates(s));
            Safe(() => ReadVCache(s));
            return s;
        }

        /// <summary>
        /// Matches by name pattern. An AI-branded name passes outright. Otherwise the name needs a
        /// series digit of 3, 5, 7 or 9 followed by a four-digit model starting with 5 to 9, and
        /// the listed model numbers are excluded. For example, "7 7840U" passes, while "5 5500U"
        /// matches the pattern but is excluded.
        /// </summary>
        public static bool HasZenBranchFix(string cpu)
        {
            if (Regex.IsMatch(cpu, @"\bRyzen AI\b", RegexOptions.IgnoreCase)) return true;
            if (!Regex.IsMatch(cpu, @"\bRyzen [3579] [5789]\d{3}", RegexOptions.IgnoreCase)) return false;
            return !Regex.IsMatch(cpu, @"\b(5300U|5500U|5700U|7120U|7320U|7520U)\b", RegexOptions.IgnoreCase);
        }

        static void ReadVCache(SystemInfo s)
        {
            // The PnP device scan is only worth running for the dual-CCD models flagged in
            // ReadCpu.
            if (!s.DualCcdX3D) return;
            s.VCacheDriver = Query("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%V-Cache%'").Count > 0;
        }

        public static bool HasSmt(string cpu)
        {
            // A name of the form i[3579]-1[0-4] plus three digits is accepted at once. The second
            // family needs series 5, 7 or 9, minus the listed models.
            if (Regex.IsMatch(cpu, @"\bi[3579]-1[0-4]\d{3}", RegexOptions.IgnoreCase)) return true;
            if (!Regex.IsMatch(cpu, @"\bRyzen [579]\b", RegexOptions.IgnoreCase)) return false;
            return !Regex.IsMatch(cpu, @"\b(3500X?|4500U|4700U)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Suffixes are optional, so "i7-13700" and "i7-13700K" both match. For i5, the 13th and
        /// 14th-generation forms match, and from the 12th generation only 12600K and 12600KF.
        /// </summary>
        public static bool HasEcores(string cpu)
        {
            return Regex.IsMatch(cpu, @"\bi[79]-1[234]\d{3}(K|KF|KS|F|T)?\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(cpu, @"\bi5-1[34]\d{3}(K|KF|F|T)?\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(cpu, @"\bi5-12600KF?\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(cpu, @"\bUltra [579] 2\d{2}(K|KF|F|T)?\b", RegexOptions.IgnoreCase);
        }

        static void ReadFirmware(SystemInfo s)
        {
            s.SmtCapable = HasSmt(s.CpuName);
            s.EcoresCapable = HasEcores(s.CpuName);
            int fw;
            // A firmware type value of 2 is taken as UEFI. If the call fails, Uefi stays false.
            if (Native.GetFirmwareType(out fw)) s.Uefi = fw == 2;
            uint? sb = Reg.GetDword(@"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            // A missing registry value means "not UEFI, so false" on legacy firmware. On UEFI it
            // leaves SecureBoot null (unknown).
            if (sb != null) s.SecureBoot = sb.Value == 1;
            else if (!s.Uefi) s.SecureBoot = false;

            var bios = Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
            if (bios != null)
            {
                s.BiosVendor = ((string)bios["Manufacturer"] ?? "").Trim();
                s.BiosVersion = ((string)bios["SMBIOSBIOSVersion"] ?? "").Trim();
                string rd = bios["ReleaseDate"] as string;
                if (!string.IsNullOrEmpty(rd)) s.BiosDate = ManagementDateTimeConverter.ToDateTime(rd);
            }
            var board = Query("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
            if (board != null)
            {
                s.BoardMaker = ((string)board["Manufacturer"] ?? "").Trim();
                s.BoardModel = ((string)board["Product"] ?? "").Trim();
            }
            var cpu = Query("SELECT VirtualizationFirmwareEnabled FROM Win32_Processor").FirstOrDefault();
            // A running hypervisor overrides the WMI flag. This relies on ReadOs having already
            // set HypervisorPresent.
            if (s.HypervisorPresent) s.VtEnabled = true;
            else if (cpu != null && cpu["VirtualizationFirmwareEnabled"] != null)
                s.VtEnabled = Convert.ToBoolean(cpu["VirtualizationFirmwareEnabled"]);
        }

        static void ReadTpm(SystemInfo s)
        {
            var tpm = Query("root\\cimv2\\Security\\MicrosoftTpm",
                "SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm").FirstOrDefault();
            // No TPM instance at all is reported as not ready (false), not unknown.
            if (tpm == null) { s.TpmReady = false; return; }
            // Keeps only the first comma-separated entry. For example, "2.0, 0, 1.59" becomes
            // "2.0".
            s.TpmVersion = ((string)tpm["SpecVersion"] ?? "").Split(',')[0].Trim();
            s.TpmReady = Convert.ToBoolean(tpm["IsEnabled_InitialValue"])
                      && Convert.ToBoolean(tpm["IsActivated_InitialValue"]);
        }

        static void ReadIdleStates(SystemInfo s)
        {
            // The buffer holds one 24-byte record per logical processor. For example, 8 processors
            // need 192 bytes.
            int n = Environment.ProcessorCount;
            int bytes = n * 24;
            IntPtr buf = Marshal.AllocHGlobal(bytes);
            try
            {
                // A nonzero status leaves MaxIdleState at -1. The finally block still frees the
                // buffer.
                if (Native.CallNtPowerInformation(11, IntPtr.Zero, 0, buf, (uint)bytes) != 0) return;
                int max = 0;
                // Reads the 32-bit value at offset 16 of each record and keeps the largest. With 8
                // records that is offsets 16, 40, …, 184.
                for (int i = 0; i < n; i++) max = Math.Max(max, Marshal.ReadInt32(buf, i * 24 + 16));
                s.MaxIdleState = max;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        static void ReadStorage(SystemInfo s)
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory);
            // Keeps the letter and colon, so "C:\" becomes "C:".
            s.SystemDrive = root.Substring(0, 2);
            DriveInfo d = new DriveInfo(root);
            s.FreeBytes = d.AvailableFreeSpace;
            s.TotalBytes = d.TotalSize;
            // Disk DeviceId strings are keys that partitions are joined to through their
            // DiskNumber converted to a string. The result maps drive letter to media type.
            var media = Query("root\\Microsoft\\Windows\\Storage", "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk")
                .ToDictionary(x => Convert.ToString(x["DeviceId"]), x => Convert.ToInt32(x["MediaType"]));
            var mediaByLetter = new Dictionary<char, int>();
            foreach (var o in Query("root\\Microsoft\\Windows\\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
            {
                // A partition without a letter yields '\0' and is skipped.
                char letter = char.ToUpperInvariant(Convert.ToChar(o["DriveLetter"] ?? '\0'));
                if (letter == '\0') continue;
                int m;
                if (media.TryGetValue(Convert.ToString(o["DiskNumber"]), out m)) mediaByLetter[letter] = m;
            }
            int sys;
            if (mediaByLetter.TryGetValue(char.ToUpperInvariant(root[0]), out sys)) s.SystemDriveMedia = sys;
            // The game scan only runs when some lettered drive reports media type 3. Otherwise
            // GamesOnHdd stays empty.
            if (!mediaByLetter.Values.Contains(3)) return;
            foreach (var g in Games.Find())
            {
                int kind;
                // Only folders in "X:..." form are checked. Each game name is added at most once,
                // even if it is found in several folders.
                if (string.IsNullOrEmpty(g.Folder) || g.Folder.Length < 2 || g.Folder[1] != ':') continue;
                if (!mediaByLetter.TryGetValue(char.ToUpperInvariant(g.Folder[0]), out kind) || kind != 3) continue;
                if (!s.GamesOnHdd.Contains(g.Name)) s.GamesOnHdd.Add(g.Name);
            }
        }

        public static bool SupportsApo(string cpuName)
        {
            // Stricter than HasEcores. Only 14th-generation K, KF, KS or HX parts and matching
            // 200-series names with K, KF or HX qualify. Plain, F and T variants do not.
            return Regex.IsMatch(cpuName, @"\bi[579]-14\d{3}(K|KF|KS|HX)\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(cpuName, @"\bUltra [579] 2\d{2}(K|KF|HX)\b", RegexOptions.IgnoreCase);
        }

        static void ReadApps(SystemInfo s)
        {
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            s.EdgeInstalled = File.Exists(Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"));
            s.ApoEligible = SupportsApo(s.CpuName);
            if (s.ApoEligible)
                s.ApoInstalled = Reg.SubKeys(@"HKCU\Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages")
                    .Any(p => p.IndexOf("ApplicationOptimization", StringComparison.OrdinalIgnoreCase) >= 0);
            // NetType comes from ReadNetwork, so this branch is skipped if that probe found
            // nothing.
            if (s.NetType == NetworkInterfaceType.Wireless80211)
            {
                // Takes the first "Channel : N" in the command output. For example, "Channel : 36"
                // sets WifiChannel to 36. No match leaves it 0.
                Match m = Regex.Match(Sys.Run("netsh.exe", "wlan show interfaces", 6000).Out, @"Channel\s*:\s*(\d+)");
                if (m.Success) s.WifiChannel = int.Parse(m.Groups[1].Value);
            }
        }

        /// <summary>
        /// Swallows only the listed exception types, leaving the fields at their defaults. Any
        /// other exception type propagates out of Probe.
        /// </summary>
        static void Safe(Action probe)
        {
            try { probe(); }
            catch (ManagementException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidOperationException) { }
            catch (FormatException) { }
            catch (COMException) { }
            catch (Win32Exception) { }
            catch (IOException) { }
        }

        static List<ManagementObject> Query(string wql)
        {
            return Query(@"root\cimv2", wql);
        }

        /// <summary>
        /// The results are copied into a list before the searcher and collection are disposed, so
        /// callers can use Count and FirstOrDefault afterwards.
        /// </summary>
        static List<ManagementObject> Query(string scope, string wql)
        {
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(scope, wql))
            using (ManagementObjectCollection c = q.Get())
                return c.Cast<ManagementObject>().ToList();
        }

        static string CleanCpu(string name)
        {
            // For example, "Foo(TM) 8-Core Processor @ 3.6GHz" loses "(TM)", then "Processor",
            // then "8-Core", then everything from "@". Whitespace is then collapsed, giving "Foo".
            string s = Regex.Replace(name, @"\((R|TM)\)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\b(CPU|Processor)\b", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\b\d+-Core\b", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"@.*$", "");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        static void ReadCpu(SystemInfo s)
        {
            var cpu = Query("SELECT Name, NumberOfCores, ThreadCount, NumberOfLogicalProcessors FROM Win32_Processor").FirstOrDefault();
            if (cpu != null)
            {
                s.CpuName = CleanCpu((string)cpu["Name"]);
                s.Cores = Convert.ToInt32(cpu["NumberOfCores"]);
                // Threads uses the logical processor count. SmtOff compares this value against
                // Cores.
                s.Threads = Convert.ToInt32(cpu["NumberOfLogicalProcessors"]);
            }
            s.DualCcdX3D = Regex.IsMatch(s.CpuName, @"\b(7900X3D|7950X3D|9900X3D|9950X3D2?)\b", RegexOptions.IgnoreCase);
            // RaptorLakeDesktop is set only when the identifier contains "Intel64", has "Family
            // 6", and has a model equal to one of the two listed values.
            string ident = Reg.Get(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier") as string ?? "";
            Match m = Regex.Match(ident, @"Family (\d+) Model (\d+)");
            bool intel64 = ident.IndexOf("Intel64", StringComparison.OrdinalIgnoreCase) >= 0;
            if (m.Success && intel64 && m.Groups[1].Value == "6")
            {
                int model = int.Parse(m.Groups[2].Value);
                s.RaptorLakeDesktop = model == 0xB7 || model == 0xBF;
            }
            byte[] rev = Reg.Get(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Update Revision") as byte[];
            // With 8 or more bytes, the revision is read from bytes 4 to 7. With 4 to 7 bytes, it
            // is read from bytes 0 to 3. BitConverter uses the machine's byte order.
            if (rev != null && rev.Length >= 8)
                s.Microcode = BitConverter.ToUInt32(rev, 4);
            else if (rev != null && rev.Length >= 4)
                s.Microcode = BitConverter.ToUInt32(rev, 0);
        }

        static void ReadCpuClasses(SystemInfo s)
        {
            uint len;
            // The first call passes no buffer just to learn the required length. A length of 0
            // leaves EfficiencyClasses at 1.
            Native.GetSystemCpuSetInformation(IntPtr.Zero, 0, out len, IntPtr.Zero, 0);
            if (len == 0) return;
            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!Native.GetSystemCpuSetInformation(buf, len, out len, IntPtr.Zero, 0)) return;
                Dictionary<int, int> classes = new Dictionary<int, int>();
                int off = 0;
                while (off < len)
                {
                    // Records vary in size. Each one starts with its own size and carries its
                    // efficiency class byte at offset 18. The loop advances by that size.
                    int size = Marshal.ReadInt32(buf, off);
                    int eff = Marshal.ReadByte(buf, off + 18);
                    int n;
                    classes.TryGetValue(eff, out n);
                    classes[eff] = n + 1;
                    off += size;
                }
                s.EfficiencyClasses = classes.Count;
                if (classes.Count > 1)
                {
                    s.Hybrid = true;
                    // Counts are per CPU-set entry, meaning per logical processor. For example, 16
                    // entries in class 1 and 8 in class 0 give PCores 16 and ECores 8.
                    s.PCores = classes[classes.Keys.Max()];
                    s.ECores = classes[classes.Keys.Min()];
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        static void ReadGpus(SystemInfo s)
        {
            foreach (var gpu in Query("SELECT Name, PNPDeviceID, DriverVersion, DriverDate FROM Win32_VideoController"))
            {
                string pnp = (string)gpu["PNPDeviceID"] ?? "";
                // Only adapters with a PCI PnP id are kept. The vendor is derived from the PCI
                // vendor id substring, and unknown ids get an empty vendor.
                if (!pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) continue;
                string name = (string)gpu["Name"] ?? "GPU";
                var info = new GpuInfo { Name = name, PnpId = pnp, Driver = (string)gpu["DriverVersion"] };
                if (pnp.IndexOf("VEN_10DE", StringComparison.OrdinalIgnoreCase) >= 0) info.Vendor = "NVIDIA";
                else if (pnp.IndexOf("VEN_1002", StringComparison.OrdinalIgnoreCase) >= 0) info.Vendor = "AMD";
                else if (pnp.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0) info.Vendor = "Intel";
                else info.Vendor = "";
                info.Discrete = GpuInfo.IsDiscrete(info.Vendor, name);
                string dd = gpu["DriverDate"] as string;
                if (!string.IsNullOrEmpty(dd)) info.DriverDate = ManagementDateTimeConverter.ToDateTime(dd);
                s.Gpus.Add(info);
            }
        }

        static void ReadRam(SystemInfo s)
        {
            foreach (var m in Query("SELECT DeviceLocator, BankLabel, PartNumber, Speed, ConfiguredClockSpeed, Capacity, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
            {
                // Null WMI values become "" or 0. A stick with unknown capacity therefore adds
                // nothing to RamBytes.
                s.Sticks.Add(new RamStick
                {
                    Locator = ((string)m["DeviceLocator"] ?? "").Trim(),
                    Bank = ((string)m["BankLabel"] ?? "").Trim(),
                    Part = ((string)m["PartNumber"] ?? "").Trim(),
                    Rated = Convert.ToInt32(m["Speed"] ?? 0),
                    Configured = Convert.ToInt32(m["ConfiguredClockSpeed"] ?? 0),
                    MemoryType = Convert.ToInt32(m["SMBIOSMemoryType"] ?? 0),
                    Bytes = Convert.ToInt64(m["Capacity"] ?? 0L),
                });
            }
        }

        static DEVMODE NewMode()
        {
            // The size field must be filled in before each EnumDisplaySettingsW call.
            return new DEVMODE { dmSize = (ushort)Marshal.SizeOf(typeof(DEVMODE)) };
        }

        static void ReadDisplays(SystemInfo s)
        {
            // Device indices run upward until EnumDisplayDevicesW fails. Devices not attached to
            // the desktop are skipped.
            for (uint i = 0; ; i++)
            {
                DISPLAY_DEVICE d = new DISPLAY_DEVICE();
                d.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                if (!Native.EnumDisplayDevicesW(null, i, ref d, 0)) break;
                if ((d.StateFlags & 0x1) == 0 /* not desktop attached */) continue;
                DEVMODE cur = NewMode();
                // Index -1 reads the current mode. A display whose current mode cannot be read is
                // not listed.
                if (!Native.EnumDisplaySettingsW(d.DeviceName, -1, ref cur)) continue;
                int max = (int)cur.dmDisplayFrequency;
                DEVMODE mode = NewMode();
                // MaxHz starts at the current rate and rises only for modes with the same
                // resolution. For example, at 1920x1080 with modes of 60 and 144 Hz, a current 60
                // Hz gives MaxHz 144.
                for (int m = 0; Native.EnumDisplaySettingsW(d.DeviceName, m, ref mode); m++)
                    if (mode.dmPelsWidth == cur.dmPelsWidth && mode.dmPelsHeight == cur.dmPelsHeight
                        && (int)mode.dmDisplayFrequency > max) max = (int)mode.dmDisplayFrequency;
                s.Displays.Add(new DisplayInfo
                {
                    Device = d.DeviceName,
                    Adapter = d.DeviceString,
                    Width = (int)cur.dmPelsWidth,
                    Height = (int)cur.dmPelsHeight,
                    Hz = (int)cur.dmDisplayFrequency,
                    MaxHz = max,
                    Primary = (d.StateFlags & 0x4) != 0,
                });
            }
        }

        /// <summary>
        /// Returns null on success or an error message otherwise. It starts from the current mode,
        /// so the resolution is kept and only the frequency changes.
        /// </summary>
        public static string SetRefresh(DisplayInfo display, int hz)
        {
            Guard.Require();
            DEVMODE m = NewMode();
            if (!Native.EnumDisplaySettingsW(display.Device, -1, ref m))
                return "Could not read the current display mode.";
            m.dmDisplayFrequency = (uint)hz;
            m.dmFields = 0x400000;
            // The flag passed to ChangeDisplaySettingsExW depends on Guard.Sandbox.
            uint flags = Guard.Sandbox ? 2u : 1u;
            int r = Native.ChangeDisplaySettingsExW(display.Device, ref m, IntPtr.Zero, flags, IntPtr.Zero);
            return r == 0 ? null : "Windows rejected the mode change (code " + r + ").";
        }

        static void ReadOs(SystemInfo s)
        {
            var os = Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem").FirstOrDefault();
            if (os != null)
            {
                // Strips the "Microsoft " prefix from the caption. A build number that fails to
                // parse leaves OsBuild at 0.
                s.Os = ((string)os["Caption"]).Replace("Microsoft ", "");
                int.TryParse((string)os["BuildNumber"], out s.OsBuild);
            }
            s.Ubr = Reg.GetDword(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR") ?? 0;
            var cs = Query("SELECT PCSystemType, HypervisorPresent, AutomaticManagedPagefile FROM Win32_ComputerSystem").FirstOrDefault();
            if (cs != null)
            {
                s.Laptop = Convert.ToInt32(cs["PCSystemType"]) == 2;
                s.HypervisorPresent = Convert.ToBoolean(cs["HypervisorPresent"]);
                bool managed = Convert.ToBoolean(cs["AutomaticManagedPagefile"]);
                // The page file counts as enabled when it is managed automatically or when at
                // least one usage instance exists.
                s.PagefileEnabled = managed || Query("SELECT Name FROM Win32_PageFileUsage").Count > 0;
            }
            SYSTEM_POWER_STATUS ps;
            // An AC line status of 0 is treated as running on battery. If the call fails,
            // OnBattery stays false.
            if (Native.GetSystemPowerStatus(out ps))
                s.OnBattery = ps.ACLineStatus == 0;
        }

        static void ReadVbs(SystemInfo s)
        {
            var dg = Query("root\\Microsoft\\Windows\\DeviceGuard",
                "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard").FirstOrDefault();
            if (dg == null) return;
            // VbsRunning needs a status value of 2. HvciRunning needs 2 to appear in the
            // running-services array, and a missing array means false.
            s.VbsRunning = Convert.ToInt32(dg["VirtualizationBasedSecurityStatus"]) == 2;
            int[] running = dg["SecurityServicesRunning"] as int[];
            s.HvciRunning = running != null && Array.IndexOf(running, 2) >= 0;
        }

        static void ReadGpuBus(SystemInfo s)
        {
            bool enabled;
            // HAGS state is read before the discrete-GPU check, so it is filled in even on systems
            // with only integrated graphics.
            s.HagsSupported = Pci.HagsSupport(out enabled);
            s.HagsEnabled = enabled;
            GpuInfo gpu = s.MainGpu;
            if (gpu == null || !gpu.Discrete) return;
            // Property ids 10 and 12 are the current and maximum link width, and 14 is the interrupt
            // support. Values that cannot be read stay 0.
            s.LinkWidth = (int)(Pci.ReadUint(gpu.PnpId, 10) ?? 0);
            s.LinkWidthMax = (int)(Pci.ReadUint(gpu.PnpId, 12) ?? 0);
            s.BarMb = Pci.LargestBarMb(gpu.PnpId);
            uint? interruptSupport = Pci.ReadUint(gpu.PnpId, 14);
            // MsiCapable becomes true if either bit in 0x6 is set. A value with only other bits
            // set gives false, and an unreadable value leaves it null.
            if (interruptSupport != null) s.MsiCapable = (interruptSupport.Value & 0x6) != 0;
        }

        static void ReadNetwork(SystemInfo s)
        {
            uint idx;
            // Asks which interface would route to the fixed IPv4 address. On failure, all network
            // fields stay unset.
            if (Native.GetBestInterface(0x08080808, out idx) != 0) return;
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                var props = ni.GetIPProperties();
                if (!ni.Supports(NetworkInterfaceComponent.IPv4)) continue;
                // The first IPv4-capable interface whose index equals the routing result supplies
                // the name, description, type and speed.
                if (props.GetIPv4Properties().Index != idx) continue;
                s.NetName = ni.Name;
                s.NetDescription = ni.Description;
                s.NetType = ni.NetworkInterfaceType;
                s.NetSpeed = ni.Speed;
                break;
            }
        }
    }
}
