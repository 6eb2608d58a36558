/*
 * Runs a real-time kernel trace of DPC and ISR events for a set number of seconds and reports, per
 * loaded driver, the longest single run and how many runs it had. Run first lists driver base
 * addresses, enabling SeDebugPrivilege for the call and then restoring it. It then stops any
 * session left under the same name, starts a session from a hand-filled properties block, and
 * opens it for real-time reading with a callback. A background thread pumps events while the
 * calling thread sleeps and reports progress. The callback fills a dictionary of tick maxima and
 * counts keyed by driver file; after the session stops, ticks become microseconds, each driver
 * gets a name, kind and advice, and the list is sorted worst first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;

namespace Tachyon
{
    // Latency probe. Instead of guessing, it runs a real kernel trace and asks
    // Windows which drivers held the processor, for how long, and how often.
    //
    // This is the same event tracing that Event Tracing for Windows provides:
    // the kernel records its own trace events (interrupt service and deferred
    // procedure call runs), and we measure the time each one took.
    // Each address is then matched to the driver that owns it, so the result
    // names a driver rather than a vague "high latency".
    //
    // Needs administrator rights to read the kernel.

    public sealed class DriverLatency
    {
        public string File;          // driver file name
        public string Name;          // friendly name
        public string Kind;          // gpu, network, audio, storage, usb, framework, firmware, kernel, other
        /// <summary>
        /// How many DPC and ISR events were matched to this driver's address range during the scan.
        /// </summary>
        public long DpcCount;
        public long IsrCount;
        /// <summary>
        /// Longest single run in microseconds, converted from performance-counter ticks in Run. For
        /// example, a driver with DPC 120 and ISR 10 has WorstUs 120, and OverGuide is true because
        /// 120 reaches DpcGuideUs.
        /// </summary>
        public double DpcMaxUs;
        public double IsrMaxUs;
        public double WorstUs { get { return Math.Max(DpcMaxUs, IsrMaxUs); } }
        /// <summary>
        /// Over the guideline if either maximum reaches its guide; both guides are inclusive.
        /// </summary>
        public bool OverGuide { get { return DpcMaxUs >= Latency.DpcGuideUs || IsrMaxUs >= Latency.IsrGuideUs; } }
        /// <summary>Severe when the worst run reaches a millisecond (Latency.SevereUs).</summary>
        public bool Severe { get { return WorstUs >= Latency.SevereUs; } }
        public string Advice;        // what to do about this one
    }

    /// <summary>
    /// The result of one Run. Every path that sets Error leaves Drivers empty, because each early
    /// return comes before the list is built and a trace with zero events fills no stats.
    /// </summary>
    public sealed class LatencyScan
    {
        public DateTime When;
        public int Seconds;
        public List<DriverLatency> Drivers = new List<DriverLatency>();
        /// <summary>
        /// Counts only records from the PerfInfo provider with opcodes 66 to 69, a data pointer, a
        /// non-negative duration and a nonzero routine.
        /// </summary>
        public long Events;
        public string Error;         // why a scan could not run, if it could not
    }

    public static class Latency
    {
        public const double DpcGuideUs = 100.0;  // above this a driver can hold the processor
        public const double IsrGuideUs = 25.0;
        public const double SevereUs = 1000.0;   // a millisecond is dropped audio and visible stutter
        /// <summary>
        /// Written into the session properties at offset 24 as the session's own GUID.
        /// </summary>
        static readonly Guid SessionGuid = new Guid("6b3c1a52-9d1e-4f7a-8c2b-1e5d7a9f3c40");

        /// <summary>
        /// The callback compares each record's provider id with this and skips any record that does
        /// not match.
        /// </summary>
        static readonly Guid PerfInfo = new Guid("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc");

        // ---------------------------------------------------------------- ETW
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint StartTraceW(out ulong handle, string name, IntPtr props);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint ControlTraceW(ulong handle, string name, IntPtr props, uint code);

        /// <summary>
        /// Returns ulong.MaxValue on failure, which Run checks before starting the reader.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ulong OpenTraceW(IntPtr logfile);

        /// <summary>
        /// Blocks while delivering events to the callback until the session stops, so Run calls it
        /// on its own thread.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);

        [DllImport("advapi32.dll")]
        static extern uint CloseTrace(ulong handle);

        /// <summary>
        /// The 120-byte properties header, followed by room for the logger name that ETW writes at
        /// offset 120.
        /// </summary>
        const int PropsSize = 1144;
        /// <summary>
        /// Stop and QueryCode are ControlTraceW codes. Stop ends a session, and query only reports
        /// whether it exists.
        /// </summary>
        const uint Stop = 0x00000001;
        const uint QueryCode = 0;

        // ----------------------------------------------------- kernel addresses
        [DllImport("psapi.dll", SetLastError = true)]
        static extern bool EnumDeviceDrivers([Out] ulong[] bases, uint cb, out uint needed);

        /// <summary>
        /// Fills in the driver's file name, for example a .sys name. Describe matches that name
        /// against Known.
        /// </summary>
        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        static extern uint GetDeviceDriverBaseNameW(ulong imageBase, StringBuilder name, uint size);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupPrivilegeValueW(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, uint length, ref TokenPrivileges previous, out uint returned);

        /// <summary>
        /// A one-entry privilege list. Pack 4 puts Luid at offset 4 and makes the size 16, which is
        /// the size passed to AdjustTokenPrivileges.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TokenPrivileges
        {
            public uint Count;
            public long Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Every start, query and stop uses this name, so a session left by an earlier scan can be
        /// found and stopped by name alone.
        /// </summary>
        public static string SessionName { get { return "Tachyon Latency Scan"; } }

        /// <summary>
        /// Returns a zeroed block with its size in the first field and the logger-name offset (120)
        /// at 116. The caller must release it with FreeHGlobal.
        /// </summary>
        static IntPtr NewProps()
        {
            IntPtr props = Marshal.AllocHGlobal(PropsSize);
            for (int i = 0; i < PropsSize; i++) Marshal.WriteByte(props, i, 0);
            Marshal.WriteInt32(props, 0, PropsSize);
            // logger name offset: the name goes right after the 120-byte properties
            Marshal.WriteInt32(props, 116, 120);
            return props;
        }

        /// <summary>
        /// A query by name returns 0 only while a session with this name exists.
        /// </summary>
        public static bool IsRunning()
        {
            IntPtr props = NewProps();
            try { return ControlTraceW(0, SessionName, props, QueryCode) == 0; }
            finally { Marshal.FreeHGlobal(props); }
        }

        /// <summary>
        /// The result is ignored: when no such session exists, the stop simply fails and nothing
        /// changes.
        /// </summary>
        static void StopLeftover()
        {
            IntPtr props = NewProps();
            try { ControlTraceW(0, SessionName, props, Stop); }
            finally { Marshal.FreeHGlobal(props); }
        }

        /// <summary>
        /// 0x2 enables the privilege and 0 disables it. AdjustTokenPrivileges can succeed without
        /// assigning the privilege and report that only through the last error, so both results are
        /// checked. previous receives the earlier state for restoring later.
        /// </summary>
        static bool SetPrivilege(IntPtr token, string name, bool on, out TokenPrivileges previous)
        {
            previous = default(TokenPrivileges);
            long luid;
            if (!LookupPrivilegeValueW(null, name, out luid)) return false;
            TokenPrivileges state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = on ? 0x00000002u : 0u };
            uint ret;
            return AdjustTokenPrivileges(token, false, ref state, (uint)Marshal.SizeOf(typeof(TokenPrivileges)), ref previous, out ret)
                   && Marshal.GetLastWin32Error() == 0;
        }

        // Device drivers sorted by address, for matching a trace address
        static List<KeyValuePair<ulong, string>> Drivers()
        {
            IntPtr token;
            // 0x28 asks for query and adjust-privileges access. An empty list here makes Run stop
            // with its administrator message.
            if (!OpenProcessToken(GetCurrentProcess(), 0x28, out token))
                return new List<KeyValuePair<ulong, string>>();

            TokenPrivileges previous;
            bool granted = SetPrivilege(token, "SeDebugPrivilege", true, out previous);
            try
            {
                uint needed;
                // The first call passes no buffer only to learn the byte count. Each base takes 8
                // bytes in this ulong array.
                EnumDeviceDrivers(null, 0, out needed);
                ulong[] bases = new ulong[needed / 8];
                if (!EnumDeviceDrivers(bases, needed, out needed))
                    return new List<KeyValuePair<ulong, string>>();

                // Zero bases are dropped, and the list is sorted ascending because the callback's
                // binary search depends on that order.
                return bases.Where(b => b != 0).Select(b =>
                {
                    StringBuilder name = new StringBuilder(260);
                    GetDeviceDriverBaseNameW(b, name, 260);
                    return new KeyValuePair<ulong, string>(b, name.ToString());
                }).OrderBy(k => k.Key).ToList();
            }
            finally
            {
                // Puts back the earlier privilege state, but only when enabling succeeded and the
                // earlier state holds one entry.
                if (granted && previous.Count == 1)
                {
                    TokenPrivileges restore = previous;
                    uint ret;
                    AdjustTokenPrivileges(token, false, ref restore, (uint)Marshal.SizeOf(typeof(TokenPrivileges)), ref previous, out ret);
                }
                Native.CloseHandle(token);
            }
        }

        // -------------------------------------------------------------- scan
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void RecordCallback(IntPtr record);

        /// <summary>
        /// Turns StartTraceW error codes into user text. Codes not listed fall through to a generic
        /// message that includes the number.
        /// </summary>
        static string Explain(uint code)
        {
            if (code == 5) return "The scan needs administrator rights.";
            if (code == 1450) return "Windows has no free kernel trace sessions. Close other tracing or monitoring tools and try again.";
            if (code == 50) return "This version of Windows doesn't support private kernel traces.";
            return "Windows refused to start the kernel trace (error " + code + ").";
        }

        /// <summary>
        /// Set only when Run reaches its end, including a scan with zero events. Early returns
        /// leave the previous value in place.
        /// </summary>
        public static LatencyScan Last;

        // Finds a driver by name. Driver files are loaded from System32\drivers,
        // so the file name is the most reliable identifier there is.
        static readonly string[][] Known =
        {
            new[] { "ntoskrnl.exe", "Windows kernel", "kernel" },
            new[] { "nvlddmkm.sys", "NVIDIA graphics driver", "gpu" },
            new[] { "amdkmdag.sys", "AMD graphics driver", "gpu" },
            new[] { "atikmdag.sys", "AMD graphics driver", "gpu" },
            new[] { "igdkmd64.sys", "Intel graphics driver", "gpu" },
            new[] { "igdkmdn64.sys", "Intel graphics driver", "gpu" },
            new[] { "igdkmdnd64.sys", "Intel graphics driver", "gpu" },
            new[] { "dxgkrnl.sys", "DirectX graphics kernel", "gpu" },
            new[] { "dxgmms2.sys", "DirectX GPU scheduler", "gpu" },
            new[] { "nvhda64v.sys", "NVIDIA HDMI audio", "audio" },
            new[] { "HDAudBus.sys", "HD Audio bus", "audio" },
            new[] { "portcls.sys", "Windows audio port", "audio" },
            new[] { "RTKVHD64.sys", "Realtek audio driver", "audio" },
            new[] { "IntcAudioBus.sys", "Intel audio bus", "audio" },
            new[] { "storport.sys", "Storage port driver", "storage" },
            new[] { "stornvme.sys", "NVMe storage driver", "storage" },
            new[] { "storahci.sys", "SATA storage driver", "storage" },
            new[] { "iaStorAC.sys", "Intel RST storage driver", "storage" },
            new[] { "iaStorVD.sys", "Intel RST storage driver", "storage" },
            new[] { "CLASSPNP.SYS", "Storage class driver", "storage" },
            new[] { "disk.sys", "Disk driver", "storage" },
            new[] { "Ntfs.sys", "NTFS file system", "storage" },
            new[] { "ndis.sys", "Windows network layer", "network" },
            new[] { "tcpip.sys", "TCP/IP", "network" },
            new[] { "NETIO.SYS", "Network I/O", "network" },
            new[] { "afd.sys", "Network sockets", "network" },
            new[] { "USBXHCI.SYS", "USB 3 controller", "usb" },
            new[] { "usbport.sys", "USB 2 controller", "usb" },
            new[] { "UsbHub3.sys", "USB hub", "usb" },
            new[] { "HIDCLASS.SYS", "Mouse and keyboard input", "usb" },
            new[] { "mouhid.sys", "Mouse driver", "usb" },
            new[] { "Wdf01000.sys", "Driver framework (runs code for other drivers)", "framework" },
            new[] { "ACPI.sys", "ACPI (motherboard power management)", "firmware" },
            new[] { "intelppm.sys", "Intel CPU power management", "firmware" },
            new[] { "amdppm.sys", "AMD CPU power management", "firmware" },
            new[] { "pci.sys", "PCI bus", "firmware" },
            new[] { "WdFilter.sys", "Microsoft Defender file filter", "other" },
            new[] { "bthport.sys", "Bluetooth", "usb" },
            new[] { "BTHUSB.sys", "Bluetooth", "usb" },
        };

        /// <summary>
        /// Blocks for about seconds plus stop time. progress receives 0 to 1 roughly every 100 ms
        /// on the calling thread. With seconds of 0 or less, the wait loop is skipped and the trace
        /// stops at once.
        /// </summary>
        public static LatencyScan Run(int seconds, Action<double> progress)
        {
            LatencyScan scan = new LatencyScan { Seconds = seconds, When = DateTime.Now };
            List<KeyValuePair<ulong, string>> drivers = Drivers();
            // Without base addresses no event could be matched to a driver, so no trace is
            // started.
            if (drivers.Count == 0)
            {
                scan.Error = "Windows didn't reveal driver addresses, so results can't be matched to drivers. The scan needs administrator rights.";
                return scan;
            }

            ulong[] bases = drivers.Select(d => d.Key).ToArray();
            string[] names = drivers.Select(d => d.Value).ToArray();

            long freq;
            Native.QueryPerformanceFrequency(out freq);

            // Keyed by driver file name, ignoring case. Each array holds DPC max ticks, ISR max
            // ticks, DPC count and ISR count, in that order.
            var stats = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            long events = 0;
            // Allocated once and reused for each record to read the provider id.
            byte[] provider = new byte[16];

            // Runs on the reader thread for each event record. The closure state is held alive by
            // GC.KeepAlive, since native code keeps only a function pointer.
            RecordCallback callback = delegate(IntPtr rec)
            {
                // Offsets follow the 64-bit event record layout: provider id at 0x18, opcode at
                // 0x2D, time stamp at 0x10 and user data pointer at 0x60.
                Marshal.Copy(rec + 0x18, provider, 0, 16);
                if (new Guid(provider) != PerfInfo) return;
                byte opcode = Marshal.ReadByte(rec + 0x2D);
                if (opcode < 66 || opcode > 69) return;                 // thread DPC, ISR, DPC, timer DPC

                // Because the session uses the performance-counter clock and the reader asks for
                // raw timestamps, time and entryTime are both counter ticks. Their difference is
                // the routine's run time.
                long time = Marshal.ReadInt64(rec + 0x10);
                IntPtr data = Marshal.ReadIntPtr(rec + 0x60);
                if (data == IntPtr.Zero) return;
                // DPC and ISR events carry the entry time, then the routine
                long entryTime = Marshal.ReadInt64(data);
                ulong routine = (ulong)Marshal.ReadInt64(data + 8);
                // For example, with freq 10,000,000, usPerTick is 0.1, so 1500 ticks becomes 150
                // µs, which reaches DpcGuideUs.
                double ticks = time - entryTime;
                if (ticks < 0 || routine == 0) return;    // corrupt or not a routine run

                events++;
                // find the driver by address: last base <= routine
                int lo = 0, hi = bases.Length - 1, idx = -1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    if (bases[mid] <= routine) { idx = mid; lo = mid + 1; } else hi = mid - 1;
                }
                string driver = idx >= 0 ? names[idx] : "unknown";

                double[] s;
                if (!stats.TryGetValue(driver, out s)) stats[driver] = s = new double[4];

                // Opcode 67 is counted as an ISR; the other three opcodes count as DPCs.
                if (opcode == 67)  // ISR
                {
                    s[1] = Math.Max(s[1], ticks); s[3]++;
                }
                else               // DPC
                {
                    s[0] = Math.Max(s[0], ticks); s[2]++;
                }
            };

            // Done before starting so that a session still running under this name cannot make
            // StartTraceW fail.
            StopLeftover();

            IntPtr props = NewProps();
            // Room for the log-file structure the consumer passes to OpenTraceW. It is zeroed
            // before use.
            IntPtr logfile = Marshal.AllocHGlobal(448);
            // The consumer structure points at this copy of the name, so it is freed only in
            // finally.
            IntPtr name = Marshal.StringToHGlobalUni(SessionName);
            bool started = false;
            try
            {
                // session
                Marshal.Copy(SessionGuid.ToByteArray(), 0, props + 24, 16);
                Marshal.WriteInt32(props, 0x28, 1);             // clock: performance counter
                Marshal.WriteInt32(props, 0x2C, 64 * 2048);     // WNODE_FLAG_TRACED_GUID
                Marshal.WriteInt32(props, 0x30, 64);            // buffer size, KB
                Marshal.WriteInt32(props, 0x34, 64);            // minimum buffers
                Marshal.WriteInt32(props, 0x38, 256);           // maximum buffers
                Marshal.WriteInt32(props, 0x40, 0x02000000 | 0x00000100); // system logger | real time
                Marshal.WriteInt32(props, 0x44, 1);             // flush timer, seconds
                Marshal.WriteInt32(props, 0x48, 0x20 | 0x40);   // dpc | interrupt
                // handle is kept for the stop call once the scan time is up.
                uint err = StartTraceW(out ulong handle, SessionName, props);
                if (err != 0)
                {
                    scan.Error = Explain(err);
                    return scan;
                }
                // From here on, the finally block must stop the session if anything returns or
                // throws before the normal stop.
                started = true;

                // consumer
                for (int i = 0; i < 448; i++) Marshal.WriteByte(logfile, i, 0);
                Marshal.WriteIntPtr(logfile, 0x08, name);                        // logger name
                Marshal.WriteInt32(logfile, 0x1C, 0x10000000 | 0x00001000 | 0x00000100);      // event record | raw timestamp | real time
                // With the event-record mode set above, this callback receives event record
                // pointers laid out as the callback's offsets expect.
                Marshal.WriteIntPtr(logfile, 0x1A8, Marshal.GetFunctionPointerForDelegate(callback));

                ulong trace = OpenTraceW(logfile);
                if (trace == ulong.MaxValue)
                {
                    scan.Error = "Windows couldn't open the kernel trace.";
                    return scan;
                }

                // Background, so a stuck reader does not keep the process alive.
                Thread reader = new Thread(delegate() { ProcessTrace(new[] { trace }, 1, IntPtr.Zero, IntPtr.Zero); });
                reader.IsBackground = true;
                reader.Start();

                Stopwatch sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < seconds)
                {
                    Thread.Sleep(100);
                    if (progress != null) progress(Math.Min(1.0, sw.Elapsed.TotalSeconds / seconds));
                }

                // Stopping the session ends ProcessTrace on the reader. started is cleared so
                // finally does not stop it a second time.
                ControlTraceW(handle, null, props, Stop);
                started = false;
                // Waits up to 5 seconds for the reader, then closes the consumer handle whether or
                // not it finished.
                reader.Join(5000);
                CloseTrace(trace);
                if (reader.IsAlive) { scan.Error = "The kernel trace didn't finish in time."; return scan; }
            }
            finally
            {
                // Reached only after a return or exception between start and the normal stop. It
                // stops the session by name, since handle is out of scope here.
                if (started) ControlTraceW(0, SessionName, props, Stop);
                Marshal.FreeHGlobal(name);
                Marshal.FreeHGlobal(logfile);
                Marshal.FreeHGlobal(props);
                // Keeps the delegate reachable until the trace is stopped and closed, so its
                // function pointer stays valid for every callback.
                GC.KeepAlive(callback);
            }

            scan.Events = events;
            // Stats are in counter ticks, so one tick is a million divided by the counter
            // frequency, in microseconds.
            double usPerTick = 1000000.0 / freq;
            foreach (KeyValuePair<string, double[]> kv in stats)
            {
                DriverLatency d = new DriverLatency
                {
                    File = kv.Key,
                    DpcMaxUs = kv.Value[0] * usPerTick,
                    IsrMaxUs = kv.Value[1] * usPerTick,
                    DpcCount = (long)kv.Value[2],
                    IsrCount = (long)kv.Value[3]
                };
                Describe(d);
                scan.Drivers.Add(d);
            }
            // Worst first by WorstUs, the larger of the two maxima.
            scan.Drivers = scan.Drivers.OrderByDescending(d => d.WorstUs).ToList();

            // A successful trace with no matched events still returns its, empty, result and is
            // stored in Last.
            if (events == 0) scan.Error = "The trace ran but recorded nothing. Another tool may be holding kernel tracing.";
            Last = scan;
            return scan;
        }

        /// <summary>
        /// Exact file names from Known win first. Otherwise name prefixes pick a family, for
        /// example Netwtw10.sys becomes Intel Wi-Fi; anything else is a third-party driver.
        /// </summary>
        static void Describe(DriverLatency d)
        {
            string f = d.File;
            string[] k = Known.FirstOrDefault(x => String.Equals(x[0], f, StringComparison.OrdinalIgnoreCase));
            if (k != null)
            {
                d.Name = k[1];
                d.Kind = k[2];
            }
            else if (f.StartsWith("Netwtw", StringComparison.OrdinalIgnoreCase) || f.StartsWith("Netwaw", StringComparison.OrdinalIgnoreCase)) { d.Name = "Intel Wi-Fi driver"; d.Kind = "network"; }
            else if (f.StartsWith("rtwlan", StringComparison.OrdinalIgnoreCase) || f.StartsWith("rtwl", StringComparison.OrdinalIgnoreCase)) { d.Name = "Realtek Wi-Fi driver"; d.Kind = "network"; }
            else if (f.StartsWith("mtkwl", StringComparison.OrdinalIgnoreCase)) { d.Name = "MediaTek Wi-Fi driver"; d.Kind = "network"; }
            else if (f.StartsWith("Qcamain", StringComparison.OrdinalIgnoreCase) || f.StartsWith("athw", StringComparison.OrdinalIgnoreCase)) { d.Name = "Qualcomm Wi-Fi driver"; d.Kind = "network"; }
            else if (f.StartsWith("rt6", StringComparison.OrdinalIgnoreCase) || f.StartsWith("rtcx", StringComparison.OrdinalIgnoreCase) || f.StartsWith("rt68", StringComparison.OrdinalIgnoreCase)) { d.Name = "Realtek Ethernet driver"; d.Kind = "network"; }
            else if (f.StartsWith("e1", StringComparison.OrdinalIgnoreCase) || f.StartsWith("e2f", StringComparison.OrdinalIgnoreCase)) { d.Name = "Intel Ethernet driver"; d.Kind = "network"; }
            else if (f.StartsWith("iaLPSS", StringComparison.OrdinalIgnoreCase)) { d.Name = "Intel serial I/O"; d.Kind = "firmware"; }
            else { d.Name = "Third-party driver"; d.Kind = "other"; }

            // Advice follows only the kind, so every driver of one kind gets the same text. Kind
            // other, and any kind not listed, falls to the default.
            switch (d.Kind)
            {
                case "kernel": d.Advice = "Windows' own timer and scheduler work. Long spikes here are often set off by another driver or by power management, so check the other rows first."; break;
                case "gpu": d.Advice = "Update the graphics driver, or do a clean install of it."; break;
                case "audio": d.Advice = "Update the audio driver, and disable audio devices you don't use in Sound settings."; break;
                case "storage": d.Advice = "Update the chipset and storage drivers from your motherboard or SSD maker."; break;
                case "network": d.Advice = "Update the network driver from the chip maker. Wi-Fi drivers are one of the most common causes."; break;
                case "usb": d.Advice = "Unplug USB devices you don't need, and try a different port for the mouse."; break;
                case "framework": d.Advice = "This runs code for other drivers, often USB devices. Unplug devices one at a time to find which."; break;
                case "firmware": d.Advice = "Usually fixed by a BIOS update or the latest chipset driver."; break;
                default: d.Advice = "Update the software or device this driver belongs to, or remove it if you don't use it."; break;
            }
        }
    }
}
