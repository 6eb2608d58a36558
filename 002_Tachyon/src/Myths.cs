/*
 * Builds the list of common tweak claims shown to the user, each with a verdict and an
 * explanation, and for many of them a reset tweak made of operations. Build reads the PC through a
 * SystemInfo and creates entries with three helpers: M for entries that carry reset operations,
 * Seen for entries with a detector, and Info for text only. The helper methods choose which
 * operations a reset needs, either from the registry as it is now or from a stored record of past
 * changes. Refresh fills each entry's Found text from its detector or from operations whose IsSet
 * check returns false. Build then sorts the list so entries with findings come first, and Refresh
 * can be called again later on the same entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Tachyon
{
    // The honest counterweight to the optimizer. Every common "gaming tweak"
    // that can't show a benchmark, and a mild or a mythical cost, gets an
    // entry here with the reason it is listed.
    public static class Myths
    {
        /// <summary>
        /// Verdict labels passed to every entry below; the text is stored on the entry as given, so
        /// changing a value changes what each entry shows.
        /// </summary>
        public const string Placebo = "Placebo";
        public const string Harmful = "Harmful";
        public const string Unproven = "Unproven";
        public const string NotWorthIt = "Not worth it";

        /// <summary>
        /// Shared registry key prefixes. Services ends with a backslash so that a service name can
        /// be appended directly, as Service does.
        /// </summary>
        const string Mm = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        const string Memory = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        const string Services = @"HKLM\SYSTEM\CurrentControlSet\Services\";
        const string Config = @"HKCU\System\GameConfigStore";

        /// <summary>
        /// Creates a resettable entry. Stored is always set here, but Repair is attached only when
        /// at least one operation exists. A null or empty ops array, which the scanning helpers and
        /// the conditional entries can produce, yields an entry with no reset that Refresh does not
        /// check.
        /// </summary>
        static Myth M(string id, string claim, string verdict, string why, bool reboot, params Op[] ops)
        {
            var m = new Myth { Claim = claim, Verdict = verdict, Why = why, Stored = true };
            if (ops != null && ops.Length > 0) m.Repair = Repair(id, claim, reboot, ops);
            return m;
        }

        /// <summary>
        /// Wraps the operations in a Tweak whose Id is "fix-" plus the entry id. Scanned looks up
        /// the stored record with that same prefixed id, so both places have to build it the same
        /// way.
        /// </summary>
        static Tweak Repair(string id, string claim, bool reboot, Op[] ops)
        {
            return new Tweak
            {
                Id = "fix-" + id,
                Title = "Reset: " + claim,
                Category = "Graveyard",
                Reboot = reboot,
                Effect = "Returns this to the Windows default.",
                TradeOff = "None. You can undo this from the Graveyard or the Safety page.",
                Ops = ops.ToList()
            };
        }

        /// <summary>
        /// Entry with text only: it has no Repair and no Detect, so Refresh leaves Found null and
        /// the sort in Build places it last.
        /// </summary>
        static Myth Info(string claim, string verdict, string why)
        {
            return new Myth { Claim = claim, Verdict = verdict, Why = why };
        }

        /// <summary>
        /// Entry that Refresh checks by calling detect instead of any operations. The detector
        /// returns a short finding, or null when nothing is found. Page is stored as given and has
        /// no reset tweak.
        /// </summary>
        static Myth Seen(string claim, string verdict, string why, string page, Func<string> detect)
        {
            return new Myth { Claim = claim, Verdict = verdict, Why = why, Stored = true, Page = page, Detect = detect };
        }

        // Resets the exact values these tweaks wrote, as recorded when this
        // PC applied them. Without a record it scans today's values; those
        // already back at the default give nothing to reset.
        static Op[] Scanned(string id, Func<Op[]> scan)
        {
            // A record counts only when it has Targets and none of them is null. If even one
            // target is null, the whole record is ignored and scan runs instead. A record with an
            // empty Targets list passes the All check and gives an empty array, so M attaches no
            // reset.
            var entry = Store.Find("fix-" + id);
            if (entry != null && entry.Targets != null && entry.Targets.All(t => t != null))
                return entry.Targets.Select(RegResetOp.FromTarget).ToArray();
            return scan();
        }

        // Names of running processes from a list, for detection.
        static string Running(params string[] names)
        {
            // Collects the matching names once each. For example, two running "ISLC" processes
            // give "ISLC is running", and one "memreduct" plus one "ISLC" give "memreduct, ISLC
            // are running" in the order they are enumerated.
            var found = new List<string>();
            foreach (var p in Process.GetProcesses())
            {
                string n = p.ProcessName;
                // The match against the list ignores case, but the duplicate check compares the
                // name exactly as the process reports it.
                if (names.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)) && !found.Contains(n))
                    found.Add(n);
                p.Dispose();
            }
            // Null means nothing was found, which Refresh leaves as no finding. The verb changes
            // with the count so that one process reads "is running" and more read "are running".
            return found.Count == 0 ? null : string.Join(", ", found) + (found.Count == 1 ? " is running" : " are running");
        }

        // Every CoalescingTimerInterval value and the two flush settings the
        // timer coalescing tweaks write.
        static Op[] CoalescingOps()
        {
            // Returns a fixed set of nine operations whether or not the values exist: one interval
            // per group plus the two Power values. Every one of them is passed null as its value.
            var ops = new List<Op>();
            // Each group is a path under Control\. Only these seven interval locations get a reset
            // operation.
            string[] groups = { "Power", @"Power\ModernSleep", "Session Manager", @"Session Manager\Power", @"Session Manager\Memory Management", @"Session Manager\kernel", @"Session Manager\Executive" };
            foreach (string g in groups)
                ops.Add(new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\" + g, "CoalescingTimerInterval", null) { Label = "CoalescingTimerInterval in " + g });
            ops.Add(new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "CoalescingFlushInterval", null));
            ops.Add(new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "DeepIoCoalescingEnabled", null));
            return ops.ToArray();
        }

        // The IRQ priority values the interrupt priority group wrote.
        static Op[] IrqOps()
        {
            // Only value names that exist now under PriorityControl and match IRQ, one or more
            // digits, then Priority produce an operation. For example, IRQ8Priority matches but
            // IRQ8Priority2 does not. With no matches the array is empty and the entry gets no
            // reset.
            return Reg.ValueNames(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl")
                .Where(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"^IRQ\d+Priority$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                .Select(n => (Op)new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", n, null))
                .ToArray();
        }

        /// <summary>
        /// One operation for the top-level policy value plus one for each of the five Real-Time
        /// Protection switches, six in all. Each is built with null and 1 as its two values.
        /// </summary>
        static Op[] DefenderOps()
        {
            var ops = new List<Op>();
            ops.Add(new RegResetOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", null, 1) { Label = "Defender turned off by policy" });
            string[] switches = { "DisableRealtimeMonitoring", "DisableBehaviorMonitoring", "DisableOnAccessProtection",
                                  "DisableScanOnRealtimeEnable", "DisableIOAVProtection" };
            foreach (string s in switches)
                ops.Add(new RegResetOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection", s, null, 1) { Label = s });
            return ops.ToArray();
        }

        // Every per adapter value the Nagle tweaks wrote.
        static Op[] NagleOps()
        {
            // Goes through every interface subkey and checks three value names in each. An
            // operation is added only for a value that reads back as a DWORD, so an interface
            // without these values adds nothing. For example, two adapters where only one has
            // TcpAckFrequency give a single operation.
            var ops = new List<Op>();
            foreach (string g in Reg.SubKeys(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces"))
                foreach (string v in new[] { "TcpAckFrequency", "TCPNoDelay", "TcpDelAckTicks" })
                    if (Reg.GetDword(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + g, v) != null)
                        ops.Add(new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + g, v, null));
            return ops.ToArray();
        }

        // Reset only the games set to Realtime. Any other priority stays as
        // the user chose it.
        static Op[] RealtimeOps()
        {
            // Checks the PerfOptions key of every Image File Execution Options subkey as it stands
            // when Build runs.
            var ops = new List<Op>();
            foreach (string g in Reg.SubKeys(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
            {
                string key = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + g + @"\PerfOptions";
                // Only a CpuPriorityClass equal to 4 qualifies. Any other value, or a missing one,
                // is left alone and adds no operation.
                if (Reg.GetDword(key, "CpuPriorityClass") == 4)
                    ops.Add(new RegResetOp(key, "CpuPriorityClass", null, 4));
            }
            return ops.ToArray();
        }

        /// <summary>
        /// Gives no operations when there is no main GPU or it is not discrete, so the affinity
        /// entry then has no reset. Otherwise it returns a single operation on DevicePolicy under
        /// the GPU's Enum key, built from its PnpId.
        /// </summary>
        static Op[] AffinityOps(SystemInfo info)
        {
            var gpu = info.MainGpu;
            if (gpu == null || !gpu.Discrete) return new Op[0];
            string key = @"HKLM\SYSTEM\CurrentControlSet\Enum\" + gpu.PnpId +
                         @"\Device Parameters\Interrupt Management\Affinity Policy";
            return new Op[] { new RegResetOp(key, "DevicePolicy", 0, null) };
        }

        /// <summary>
        /// Builds a reset for a service's Start value, using the given start value and 4 as its
        /// last two arguments. The label is the service name plus "disabled".
        /// </summary>
        static Op Service(string name, uint normal)
        {
            return new RegResetOp(Services + name, "Start", normal, 4) { Label = name + " disabled" };
        }

        // Built from a reading of the PC, because some entries depend on its
        // hardware and firmware settings.
        public static List<Myth> Build(SystemInfo info)
        {
            // Every operation and helper here runs once, while the list is built. That means the
            // registry scans and the stored-record lookups reflect the PC at this moment. Later
            // calls to Refresh recheck the same operations but do not rescan for new ones.
            var list = new List<Myth>
            {
                M("spectre", "Disabling Spectre and Meltdown mitigations", NotWorthIt,
                  "The cost was real on pre-2018 CPUs. On modern CPUs the gaming gain is small, and you give up protection against real attacks.", true,
                  new RegResetOp(Memory, "FeatureSettingsOverride", 0, null)),
                M("idle", "Disabling CPU idle states", Harmful,
                  "It cuts wake latency, but all-core activity can lower boost clocks. On 13th and 14th gen Intel it holds voltage up during the low-activity running Intel's microcode targets.", false,
                  new PowerOp("Processor idle disable", Power.SubProcessor, Power.IdleDisable, 0)),
                M("pagefile", "Disabling the page file", Harmful,
                  "Games reserve memory even with plenty of RAM free. Without a page file, those reservations can fail and crash the game.", true,
                  new PagefileOp()),
                M("autotune", "Disabling TCP auto-tuning", Harmful,
                  "Microsoft shows a 1 Gbps link at 10 ms dropping to about 51 Mbps without window scaling. Your downloads suffer and your ping doesn't improve.", false,
                  new AutoTuneOp()),
                M("realtime", "Setting games to Realtime priority", Harmful,
                  "Realtime can starve the input, audio and driver threads your game depends on.", false,
                  Scanned("realtime", RealtimeOps)),
                M("paging", "DisablePagingExecutive and LargeSystemCache", Harmful,
                  "These are server-era settings. LargeSystemCache favors the file cache over apps, which is the opposite of what a game wants.", true,
                  new RegResetOp(Memory, "DisablePagingExecutive", 0, null),
                  new RegResetOp(Memory, "LargeSystemCache", 0, null)),
                M("ipv6", "Disabling IPv6", Harmful,
                  "Microsoft advises against it, and recommends preferring IPv4 instead if you need to. It doesn't lower ping, and some Windows features expect IPv6.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", null, 255)),
                M("lso", "Disabling LSO and RSS", Harmful,
                  "Microsoft recommends keeping offloads on for low latency. Turning them off moves that work onto your CPU.", false,
                  new NicOp("Large Send Offload", new[] { "*LsoV2IPv4", "*LsoV2IPv6" }, "1", "1"),
                  new NicOp("Receive Side Scaling", new[] { "*RSS" }, "1", "1")),
                M("services", "Disabling services in bulk", Placebo,
                  "An idle service uses essentially no CPU. Disabling dozens saves almost nothing and breaks Windows features in ways that are hard to trace.", true,
                  Service("wuauserv", 3), Service("BITS", 3), Service("DPS", 2), Service("Themes", 2), Service("WSearch", 2), Service("Spooler", 2)),
                M("sysmain", "Disabling SysMain and telemetry for FPS", Placebo,
                  "Neither is a meaningful load during gaming on a modern PC. Any privacy reasons are separate from performance.", true,
                  Service("SysMain", 2), Service("DiagTrack", 2),
                  new RegResetOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", null)),
                M("nv-maxperf", "Prefer Maximum Performance in the NVIDIA Control Panel", Unproven,
                  "It holds GPU clocks up, but NVIDIA's own latency guide doesn't list it. You pay in power and heat for a gain nobody has documented.", false,
                  info.HasNvidia && NvDrs.Available ? new Op[] { new NvResetOp("Set to Prefer Maximum Performance", 0x1057EB71, 1) } : null),
                M("timer", "GlobalTimerResolutionRequests", Unproven,
                  "An undocumented key. Games that need a fine timer ask for one themselves, and timer expert Bruce Dawson says software shouldn't set this on user machines.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "GlobalTimerResolutionRequests", null)),
                M("mmcss", "SystemResponsiveness and MMCSS game priorities", Placebo,
                  "These only affect threads registered with the multimedia scheduler. Most games don't register, so nothing changes.", true,
                  new RegResetOp(Mm, "SystemResponsiveness", 20, null),
                  new RegResetOp(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", 2, null),
                  new RegStrResetOp(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Scheduling Category", "Medium"),
                  new RegStrResetOp(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "SFIO Priority", "Normal")),
                M("throttle", "NetworkThrottlingIndex = FFFFFFFF", Placebo,
                  "This limits packet processing during multimedia playback at very high throughput. It has no bearing on game ping.", true,
                  new RegResetOp(Mm, "NetworkThrottlingIndex", 10, null)),
                M("priosep", "Win32PrioritySeparation values", Unproven,
                  "It changes how long foreground threads run. A game that is already the foreground app and the main load has nothing to gain.", false,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 2, null)),
                M("nagle", "Disabling Nagle (TcpAckFrequency, TCPNoDelay)", Placebo,
                  "Fast-paced games use UDP or set TCP_NODELAY themselves. Only some old TCP games could ever benefit.", true,
                  Scanned("nagle", NagleOps)),
                M("powerthrottle", "Turning off power throttling", NotWorthIt,
                  "It keeps background apps out of efficiency mode, so on hybrid Intel CPUs they can stay on the P-cores your game wants.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", null)),
                M("bootflags", "bcdedit disabledynamictick, tscsyncpolicy, useplatformtick", Unproven,
                  "Forum testing is inconsistent and no controlled test shows a gain. Disabling HPET in Device Manager doesn't change the OS clock either.", true,
                  new BcdDeleteOp("disabledynamictick"), new BcdDeleteOp("tscsyncpolicy"), new BcdDeleteOp("useplatformtick")),
                M("fso", "Disabling fullscreen optimizations", NotWorthIt,
                  "A leftover from older Windows builds. If you want the compositor out of the way, use exclusive fullscreen in the game, which NVIDIA recommends.", false,
                  new RegResetOp(Config, "GameDVR_HonorUserFSEBehaviorMode", 0, null),
                  new RegResetOp(Config, "GameDVR_DXGIHonorFSEWindowsCompatible", 0, null)),
                M("qos", "Removing the \"20% QoS bandwidth reserve\"", Placebo,
                  "Microsoft's documentation is clear that this isn't a cap. Apps can use all your bandwidth when nothing else has reserved it.", true,
                  new RegResetOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", null)),
                M("mpo", "Disabling Multi-Plane Overlay", NotWorthIt,
                  "A fix for specific flicker, not a performance gain. Users report the registry switch stopped working on Windows 11 24H2.", true,
                  new RegResetOp(@"HKLM\SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", null)),
                M("prefetch", "Disabling Prefetch", Placebo,
                  "Prefetch speeds up app launches and costs almost nothing during play.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", "EnablePrefetcher", 3, 0)),
                M("svchost", "SvcHostSplitThresholdInKB", Placebo,
                  "It merges services into fewer processes. That saves a little memory and changes nothing in a game.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB", 3670016)),
                M("usb", "USB selective suspend off", Placebo,
                  "Microsoft's documentation says selective suspend is disabled by default for HID devices like mice and keyboards. There is nothing to turn off.", false,
                  new PowerOp("USB selective suspend", Power.SubUsb, Power.UsbSuspend, 1)),
                M("delivery", "Delivery Optimization off", Placebo,
                  "Microsoft sets the default to LAN sharing, so it isn't uploading to strangers. Microsoft also warns the Bypass setting can make downloads fail.", false,
                  new RegResetOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", null, 100), Service("DoSvc", 3)),
                M("affinity", "Interrupt affinity pinning", NotWorthIt,
                  "It helps on some PCs and hurts on others. Without per-system measurement it's a coin flip, so it isn't a safe default.", true,
                  AffinityOps(info)),
                M("queues", "Mouse and keyboard data queue sizes", Placebo,
                  "A smaller buffer doesn't make input arrive sooner. It only risks dropped input.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Services\mouclass\Parameters", "MouseDataQueueSize", 100),
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Services\kbdclass\Parameters", "KeyboardDataQueueSize", 100)),
                M("visual", "Turning off visual effects and transparency", Placebo,
                  "On a modern GPU, desktop effects are a rounding error, and exclusive fullscreen bypasses them anyway.", false,
                  new RegResetOp(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 0, 2)),
                M("startupdelay", "Removing the startup delay", Unproven,
                  "It only changes when startup apps launch after you sign in. It has no effect once a game is running.", false,
                  new RegResetOp(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", null)),
                M("exploit", "Turning off exploit protection (CFG and ASLR)", NotWorthIt,
                  "These block whole classes of memory attacks for every app. Their cost is a few instructions per check, and no controlled test shows an FPS gain from turning them off system-wide.", true,
                  new MitigationOp()),
                M("memcompress", "Disabling memory compression", NotWorthIt,
                  "With plenty of free RAM it barely runs. When memory gets short, it's what keeps Windows from paging to disk, which is far slower and shows up as stutter.", true,
                  new MmAgentOp()),
                M("defender", "Turning off Microsoft Defender for FPS", NotWorthIt,
                  "Real-time scanning runs when files are opened, which is mostly during loading. In a match it has almost nothing to scan, and with it off nothing protects the PC unless another antivirus is installed.", true,
                  DefenderOps()),
                M("trim", "Disabling SSD TRIM", Harmful,
                  "TRIM tells the SSD which blocks are free. Without it, writes slow down as the drive fills, which shows up as longer loads and stutter while games stream data.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification", 0, 1) { Label = "TRIM is off" }),
                M("coalescing", "Kernel timer coalescing values (CoalescingTimerInterval and similar)", Unproven,
                  "Microsoft doesn't document these values, and no controlled test shows an effect. Timer coalescing is something each app opts into through an API, not a registry switch.", true,
                  CoalescingOps()),
                M("irqprio", "IRQ8Priority and other IRQ priority values", Placebo,
                  "A leftover from Windows 9x. Windows NT and later set interrupt priority from the hardware and the kernel's IRQL, never from this value, and TechRadar's benchmark showed no effect at all.", true,
                  Scanned("irqprio", IrqOps)),
                M("threaddpc", "Disabling threaded DPCs (ThreadDpcEnable = 0)", Harmful,
                  "Microsoft's driver documentation says this turns threaded DPCs into ordinary DPCs, which pause every thread until they finish. That works against low latency rather than for it.", true,
                  new RegResetOp(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "ThreadDpcEnable", null, 0) { Label = "Threaded DPCs turned off" }),
                M("duplex", "Forcing network speed and duplex", Harmful,
                  "Auto negotiation already picks the fastest mode both ends support. Forcing it on the PC while the router stays on auto can cause a duplex mismatch, which silently drops packets under load.", false,
                  new NicOp("Speed & Duplex", new[] { "*SpeedDuplex" }, "0", "0") { FoundText = "Speed and duplex forced instead of Auto Negotiation" }),
                Seen("Timer resolution tools that run all the time", Unproven,
                  "Since Windows 10 version 2004, one app's timer request no longer changes every other app, and games that need a fine timer ask for one themselves. Holding 0.5 ms all the time mainly raises idle power.", "startup",
                  () => Running("SetTimerResolution", "TimerResolution", "TimerTool")),
                Seen("Turning off Secure Boot, TPM or virtualization for FPS", Placebo,
                  "None of them run during a game. Secure Boot only checks boot files at startup, the TPM only stores keys, and virtualization costs nothing unless a hypervisor is running. Battlefield 6, Black Ops 7 and Valorant on Windows 11 need Secure Boot and TPM 2.0.", "bios",
                  () =>
                  {
                      // Each feature is listed only when its value equals false. For example,
                      // Secure Boot false, TPM false and virtualization true give "Secure Boot,
                      // TPM off". When all three pass, the result is null.
                      var off = new List<string>();
                      if (info.SecureBoot == false) off.Add("Secure Boot");
                      if (info.TpmReady == false) off.Add("TPM");
                      if (info.VtEnabled == false) off.Add("virtualization");
                      return off.Count == 0 ? null : string.Join(", ", off) + " off";
                  }),
                Seen("Disabling C-states in the BIOS", NotWorthIt,
                  "It can shave microseconds off waking an idle core, but in a game the cores are busy anyway. Controlled tests don't show a reliable FPS gain, and idle power and heat go up.", "bios",
                  () => info.DeepIdleOff ? "Only C1 is available" : null),
                Seen("Disabling Hyper-Threading or SMT for FPS", NotWorthIt,
                  "Results are mixed. A few games gain a little, others lose 1% lows, and multi-threaded work slows down. It's a fair trade for lower temperatures or an overclock, not a free FPS gain.", "bios",
                  () => info.SmtOff ? "Off: " + info.Threads + " threads on " + info.Cores + " cores" : null),
                Seen("Disabling E-cores", NotWorthIt,
                  "Windows 11 already schedules games on the P-cores. Most games land within a few percent either way, while background work loses its cores.", "bios",
                  () => info.EcoresOff ? "No E-cores visible to Windows" : null),
                Info("DNS changers, flushing DNS and \"ping boosters\"", Placebo,
                  "DNS only runs when you connect to a server. Once you're in a match, it isn't involved in your ping at all."),
                Info("Disabling Wi-Fi power saving on desktops", Placebo,
                  "Plugged-in power plans normally run Wi-Fi at maximum performance already."),
                Seen("RAM cleaners and standby list purgers", Placebo,
                  "Windows hands standby memory to games instantly. Purging it throws away cached data that then has to reload from disk.", "startup",
                  () => Running("ISLC", "Intelligent standby list cleaner ISLC", "memreduct", "EmptyStandbyList")),
                Info("Deleting shader caches and Prefetch", Harmful,
                  "Your shader cache exists to prevent stutter. Deleting it forces games to recompile shaders mid-play. The System Cleaner never touches these."),
                Info("Registry cleaners", Placebo,
                  "Removing unused entries doesn't make Windows faster, and Microsoft doesn't support these tools. A bad deletion can break apps or Windows itself."),
                Info("Boosters that \"free up RAM\" or close Windows services", Placebo,
                  "Free memory doesn't add FPS, and stopping core services risks breaking things. The Game Booster here does neither.")
            };

            // Fills Found before sorting, because the first sort key depends on it.
            Refresh(list);

            // Entries found on this PC first, then ones we can reset, then
            // ones we can detect, then ones only the user could know.
            return list.OrderBy(m => m.Found != null ? 0 : 1).ThenBy(m => m.Repair != null ? 0 : 1).ThenBy(m => m.Detect != null ? 0 : 1).ToList();
        }

        // Reads the current state of any entry with a repair or a detector.
        public static void Refresh(IEnumerable<Myth> list)
        {
            // Found is cleared before each check, so an entry whose check throws or finds nothing
            // ends up with no finding instead of keeping an old one.
            foreach (var m in list)
            {
                m.Found = null;
                // A detector takes priority: even if an entry also had a Repair, the operations
                // would not be checked. An exception from the detector is swallowed and leaves
                // Found null.
                if (m.Detect != null)
                {
                    try { m.Found = m.Detect(); } catch (Exception) { }
                    continue;
                }
                // Info entries, and M entries whose operations were empty, have nothing to check.
                if (m.Repair == null) continue;
                try
                {
                    // Only operations whose IsSet returns false contribute, and their own Found
                    // text is collected. If any single operation throws, the catch below leaves
                    // the whole entry without a finding, even when other operations had something
                    // to report.
                    var moved = m.Repair.Ops.Where(o => o.IsSet() == false).Select(o => o.Found()).ToList();
                    // Joins the texts with commas, for example "wuauserv disabled, BITS disabled"
                    // when two service operations report. Nothing is set when all operations pass.
                    if (moved.Count > 0) m.Found = string.Join(", ", moved);
                }
                catch (Exception) { }
            }
        }
    }
}
