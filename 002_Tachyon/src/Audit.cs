/*
 * Builds a list of findings about a gaming PC's hardware and settings from a SystemInfo snapshot,
 * plus a short list of in-game tips. Run calls each check in a fixed order and passes one shared
 * list that every check appends to. A check that throws adds a single skipped item and the rest
 * still run. Most checks read only fields of the snapshot, but the capture-app and CPU-load checks
 * list live processes, and the load check blocks for about 1.2 seconds. BIOS items get a menu path
 * from Hint, which picks the board vendor through Board and the CPU family from its name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tachyon
{
    /// <summary>
    /// Holds no state, so every call to Run builds a fresh list.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// Group names for BIOS items: settings with a measured gain, settings that cost nothing
        /// and that some software needs, and settings whose change doesn't raise FPS. Other items
        /// use plain area names such as Display or Memory.
        /// </summary>
        public const string WorthIt = "Worth changing";
        public const string LeaveOn = "Leave these on";
        public const string NoGain = "Doesn't help FPS";

        /// <summary>
        /// Returns the findings in the order the checks are listed. Checks that don't apply to this
        /// machine add nothing, so the length of the list varies. Every lambda closes over the same
        /// list, so items land in call order.
        /// </summary>
        public static List<AuditItem> Run(SystemInfo s)
        {
            var list = new List<AuditItem>();
            foreach (var check in new Action[]
                     { () => Refresh(list, s), () => DisplayCable(list, s), () => MemorySpeed(list, s),
                       () => Channels(list, s), () => PcieWidth(list, s), () => Rebar(list, s),
                       () => Network(list, s), () => Microcode(list, s), () => Apo(list, s),
                       () => Driver(list, s), () => Storage(list, s), () => Recorders(list),
                       () => BackgroundLoad(list), () => Pagefile(list, s), () => Security(list, s),
                       () => PowerSource(list, s), () => VCache(list, s), () => RyzenUpdate(list, s),
                       () => GameDrives(list, s), () => SecureBoot(list, s), () => Tpm(list, s),
                       () => Virtualization(list, s), () => CStates(list, s), () => Smt(list, s),
                       () => Ecores(list, s) })
                Add(list, check);
            return list;
        }

        /// <summary>
        /// Turns any exception from one check into an Info item under System that carries the
        /// exception message. Items the check added before it threw stay in the list.
        /// </summary>
        static void Add(List<AuditItem> list, Action check)
        {
            try { check(); }
            catch (Exception e)
            {
                list.Add(new AuditItem { Title = "A check could not finish", Value = "Skipped",
                    Detail = e.Message, Group = "System", Status = AuditStatus.Info });
            }
        }

        static void Refresh(List<AuditItem> list, SystemInfo s)
        {
            // Adds one item per display. The title says primary or secondary only when more than
            // one display exists.
            foreach (var d in s.Displays)
            {
                // A display counts as slow only when its maximum rate beats the current one by
                // more than 2 Hz. So 143 Hz of 144 passes, while 60 Hz of 144 (a gap of 84) is
                // Bad.
                bool slow = d.MaxHz - d.Hz > 2;
                var item = new AuditItem
                {
                    Title = "Refresh rate" + (s.Displays.Count > 1 ? (d.Primary ? " (primary)" : " (secondary)") : ""),
                    Group = "Display",
                    Value = d.Hz + " Hz at " + d.Width + "x" + d.Height,
                    Status = slow ? AuditStatus.Bad : AuditStatus.Ok,
                    Detail = slow
                        ? "This monitor supports " + d.MaxHz + " Hz but Windows is running it at " + d.Hz + " Hz. Refresh rate directly sets how soon a finished frame reaches your eyes, so this is one of the biggest latency wins there is."
                        : "Running at the highest refresh rate this monitor offers at this resolution."
                };
                if (slow)
                {
                    // A fix label and fix are attached only to slow displays, so an Ok item has no
                    // action.
                    item.FixLabel = "Set " + d.MaxHz + " Hz";
                    // The fix is a delegate that runs later and sets the display to its maximum
                    // rate. The Guard.Arm() object is disposed as soon as SetRefresh returns. The
                    // foreach variable d is a fresh variable on each pass, so each item's fix
                    // targets its own display.
                    item.Fix = () => { using (Guard.Arm()) return SystemInfo.SetRefresh(d, d.MaxHz); };
                }
                list.Add(item);
            }
        }

        static void DisplayCable(List<AuditItem> list, SystemInfo s)
        {
            var gpu = s.Gpus.FirstOrDefault(g => g.Discrete);
            var primary = s.Displays.FirstOrDefault(d => d.Primary);
            // No item without a discrete GPU, without a primary display, or on a laptop.
            if (gpu == null || primary == null || s.Laptop)
                return;
            // Compares the primary display's adapter name with every discrete GPU name, ignoring
            // case, and any match is enough. The message names only the first discrete GPU. The
            // names must match exactly, so a differently formatted adapter string reads as wrong.
            bool wrong = !s.Gpus.Any(g => g.Discrete && string.Equals(primary.Adapter, g.Name, StringComparison.OrdinalIgnoreCase));
            list.Add(new AuditItem
            {
                Title = "Monitor connection",
                Group = "Display",
                Value = primary.Adapter,
                Status = wrong ? AuditStatus.Bad : AuditStatus.Ok,
                Detail = wrong
                    ? "Your primary monitor is driven by " + primary.Adapter + ", not " + gpu.Name + ". If the cable is in the motherboard, move it to the graphics card."
                    : "Your primary monitor is plugged into your graphics card."
            });
        }

        static void MemorySpeed(List<AuditItem> list, SystemInfo s)
        {
            if (s.Sticks.Count == 0) return;
            // XMP or EXPO is almost always set on every stick or none, so the first tells the story.
            var stick = s.Sticks[0];
            // The configured speed is used when it is reported. A zero falls back to the rated
            // speed, which makes running equal to rated, so slow can't be true.
            int running = stick.Configured > 0 ? stick.Configured : stick.Rated;
            // The SPD rating can be missing or wrong (the 0xE bug, JEDEC base speeds), so the booked
            // speed in the part number is checked too.
            int booked = PartRating(stick.Part);
            // slow depends on the SPD rating and gives Bad; slowPart depends only on the speed in
            // the part number and gives Warn. Example: rated 2133, configured 2133, part 3200
            // gives slow false, slowPart true, target 3200, status Warn.
            bool slow = stick.Rated > 0 && running < stick.Rated;
            bool slowPart = booked > 0 && running < booked;
            int target = Math.Max(stick.Rated, booked);
            list.Add(new AuditItem
            {
                Title = "Memory speed (XMP or EXPO)",
                Group = WorthIt, Bios = true,
                Where = Hint(s, "xmp"),
                Value = running + " MT/s",
                Status = slow ? AuditStatus.Bad : (slowPart ? AuditStatus.Warn : AuditStatus.Ok),
                Detail = slow || slowPart
                    ? "Your memory looks rated for " + target + " MT/s but is running at " + running + ". Enable XMP or EXPO in the BIOS. Software can't change this. Some boards run lower on purpose with four sticks."
                    : "No sign of memory running below its rating. Proof Lab's memory latency test shows the real result."
            });
        }

        // First plausible DDR speed in a part number (FlareX-DCDDR4-3200WB-1D1Z, PC4-3600 and so on).
        static int PartRating(string part)
        {
            // Matches runs of exactly four digits; the lookarounds reject a digit on either side,
            // so longer numbers don't match in part. The first value from 2133 to 10000 wins.
            // PC4-3600 gives 3600. A null part becomes an empty string and gives 0, which disables
            // the part check.
            foreach (Match m in Regex.Matches(part ?? "", @"(?<!\d)(\d{4})(?!\d)"))
            {
                int v = int.Parse(m.Value);
                if (v >= 2133 && v <= 10000)
                    return v;
            }
            return 0;
        }

        // Memory controller, when locators like "Controller0-ChannelA" are present.
        public static string ChannelOf(RamStick r)
        {
            // Searches the locator and the bank as one string. Controller and channel results are
            // joined even if only one matches, so Controller0-ChannelA gives 0/A and a bare
            // ChannelB gives /B.
            string s = r.Locator + " " + r.Bank;
            var mc = Regex.Match(s, @"Controller\s*(\d)", RegexOptions.IgnoreCase);
            var ch = Regex.Match(s, @"Channel\s*[-_]?\s*([0-9A-H])", RegexOptions.IgnoreCase);
            if (mc.Success || ch.Success) return (mc.Groups[1].Value + "/" + ch.Groups[1].Value).ToUpperInvariant();
            // DIMM locators are often letters on MSI boards: DIMM_A1 and DIMM_B1 are on opposite ends.
            var d = Regex.Match(s, @"DIMM[_ -]?([A-H])\d", RegexOptions.IgnoreCase);
            return d.Success ? d.Groups[1].Value.ToUpperInvariant() : null;
        }

        static void Channels(List<AuditItem> list, SystemInfo s)
        {
            // No item when there are no sticks or when any stick is soldered.
            if (s.Sticks.Count == 0 || s.Sticks.Any(r => r.Soldered)) return;
            // The size text applies the first stick's capacity, in whole GiB by long division, to
            // every stick. Two 16 GiB sticks give "2 x 16 GB".
            string size = s.Sticks.Count + " x " + s.Sticks[0].Bytes / (1L << 30) + " GB";
            var channels = s.Sticks.Select(ChannelOf).ToList();
            // Every stick reports the same channel.
            bool warn = s.Sticks.Count > 1 && channels.All(c => c != null) && channels.Distinct().Count() == 1;
            // A single stick is Bad whether or not its locator parses.
            bool single = s.Sticks.Count == 1;
            list.Add(new AuditItem
            {
                Title = "Memory channels",
                Group = "Memory",
                Value = size,
                Status = single ? AuditStatus.Bad : (warn ? AuditStatus.Warn : AuditStatus.Ok),
                Detail = single
                    ? "One stick means single-channel memory. Testing shows this hurts 1% lows most in CPU-heavy games. A second matching stick is the fix."
                    : (warn
                        ? "Your sticks appear to share a channel. Check your motherboard manual and move one to the other channel's slot."
                        : "Running in dual channel, which mainly protects your 1% lows in CPU-heavy games.")
            });
        }

        static void PcieWidth(List<AuditItem> list, SystemInfo s)
        {
            // A zero maximum width means there is no link data, and no item is added. Any width
            // below the maximum warns, for example x8 of x16.
            if (s.LinkWidthMax == 0) return;
            bool slow = s.LinkWidth < s.LinkWidthMax;
            list.Add(new AuditItem
            {
                Title = "GPU PCIe link width",
                Group = "Graphics",
                Value = "x" + s.LinkWidth + " of x" + s.LinkWidthMax,
                Status = slow ? AuditStatus.Warn : AuditStatus.Ok,
                Detail = slow
                    ? "Your graphics card is running with fewer lanes than it supports. Check that it is in the top slot and fully seated, and whether an M.2 drive is sharing its lanes."
                    : "Your graphics card has all of its PCIe lanes."
            });
        }

        static void Rebar(List<AuditItem> list, SystemInfo s)
        {
            // BarMb of zero means unknown and adds nothing. Only sizes above 512 MB count as on,
            // so exactly 512 reads as off and warns.
            if (s.BarMb == 0) return;
            bool on = s.BarMb > 512;
            list.Add(new AuditItem
            {
                Title = "Resizable BAR", Group = WorthIt, Bios = true,
                Where = Hint(s, "rebar"),
                Value = on ? "On" : "Off",
                Status = on ? AuditStatus.Ok : AuditStatus.Warn,
                Detail = on
                    ? "The CPU can address your video memory directly. Drivers use this per game where it helps."
                    : "Off. NVIDIA cited up to about 10% in supported games, and Intel Arc cards depend on it. Enable Resizable BAR with Above 4G Decoding in the BIOS."
            });
        }

        static void Network(List<AuditItem> list, SystemInfo s)
        {
            // No item when the active interface type is unknown.
            if (s.NetType == null) return;
            // Wi-Fi always warns. A wired link warns only at exactly 100,000,000 bits per second.
            // Channels 1 to 14 count as 2.4 GHz, and a channel of 0 or less adds no band note.
            bool wifi = s.NetType == NetworkInterfaceType.Wireless80211;
            bool slowWired = !wifi && s.NetSpeed == 100000000;
            bool wifi24 = wifi && s.WifiChannel > 0 && s.WifiChannel <= 14;
            list.Add(new AuditItem
            {
                Title = "Network path",
                Group = "Network",
                Value = wifi ? (wifi24 ? "Wi-Fi, 2.4 GHz" : "Wi-Fi") : (s.NetSpeed > 0 ? "Wired, " + (s.NetSpeed / 1000000) + " Mbps" : "Wired"),
                Status = (wifi || slowWired) ? AuditStatus.Warn : AuditStatus.Ok,
                Detail = wifi
                    ? "Your internet traffic is using Wi-Fi. Radio contention causes ping spikes no software can remove. An Ethernet cable is the largest network fix available." + (wifi24 ? " If you stay on Wi-Fi, 5 GHz or 6 GHz is far less crowded than 2.4 GHz." : "")
                    : (slowWired
                        ? "Your wired link is running at 100 Mbps. That usually means a damaged or older cable, or a router port limit. A Cat5e or better cable should give you 1 Gbps."
                        : "Internet traffic is using a wired connection, the most consistent option.")
            });
        }

        static void Apo(List<AuditItem> list, SystemInfo s)
        {
            // Only for CPUs flagged as APO eligible. The BIOS location is given only when APO is
            // missing.
            if (!s.ApoEligible) return;
            list.Add(new AuditItem
            {
                Title = "Intel Application Optimization", Group = WorthIt, Bios = true,
                Where = s.ApoInstalled ? null : "Usually under Advanced or CPU settings as Intel Dynamic Tuning Technology.",
                Value = s.ApoInstalled ? "Installed" : "Not installed",
                Status = s.ApoInstalled ? AuditStatus.Ok : AuditStatus.Warn,
                Detail = s.ApoInstalled
                    ? "Installed. It only applies to games on Intel's supported list."
                    : "Your CPU supports Intel APO, which reviewers measured adding large FPS gains in supported CPU-limited games. It's free: enable Intel Dynamic Tuning in the BIOS, install the DTT driver from your motherboard maker, then get the app from the Microsoft Store."
            });
        }

        static void VCache(List<AuditItem> list, SystemInfo s)
        {
            // Needs a dual-CCD X3D CPU and a known driver state. VCacheDriver is a nullable bool,
            // and null means unknown and skips the item.
            if (!s.DualCcdX3D || s.VCacheDriver == null) return;
            bool ok = s.VCacheDriver == true;
            list.Add(new AuditItem
            {
                Title = "AMD 3D V-Cache driver",
                Group = "Processor",
                Value = ok ? "Installed" : "Missing",
                Status = ok ? AuditStatus.Ok : AuditStatus.Bad,
                Detail = ok
                    ? "Installed. It steers games onto the cores with the extra cache, using Game Bar to tell which apps are games."
                    : "Not found. On this CPU it's what steers games onto the cores with the extra cache, so without it games can run on the half of the chip that doesn't have it. Install the latest AMD chipset driver from AMD's website."
            });
        }

        // 24H2 ships with the optimization; 22H2 and 23H2 get it from a cumulative update.
        static void RyzenUpdate(List<AuditItem> list, SystemInfo s)
        {
            // Only for CPUs that HasZenBranchFix accepts.
            if (!SystemInfo.HasZenBranchFix(s.CpuName)) return;
            // Builds 26100 and above count as already including the update. Only builds 22621 and
            // 22631 are judged by update revision, where a Ubr of 4112 or more counts as
            // installed. Every other build adds no item.
            bool integrated = s.OsBuild >= 26100;
            bool updatable = s.OsBuild == 22621 || s.OsBuild == 22631;
            if (!integrated && !updatable) return;
            bool hasUpdate = integrated || s.Ubr >= 4112;
            list.Add(new AuditItem
            {
                Title = "Ryzen branch prediction update",
                Group = "Processor",
                Value = integrated ? "Included" : (hasUpdate ? "Installed" : "Missing"),
                Status = hasUpdate ? AuditStatus.Ok : AuditStatus.Warn,
                Detail = hasUpdate
                    ? "This version of Windows has AMD's branch prediction optimization for Ryzen."
                    : "This Windows 11 build is missing AMD's branch prediction optimization for Ryzen, update KB5041587 or later. Hardware Unboxed measured about 11% more FPS on average with it on a Ryzen 7 9700X, with smaller gains on Zen 3 and Zen 4. Install the latest updates from Windows Update."
            });
        }

        static void GameDrives(List<AuditItem> list, SystemInfo s)
        {
            if (s.GamesOnHdd.Count == 0) return;
            int n = s.GamesOnHdd.Count;
            // Names up to three games and counts the rest. Five games give the first three
            // followed by "and 2 more".
            string sample = string.Join(", ", s.GamesOnHdd.Take(3)) + (n > 3 ? " and " + (n - 3) + " more" : "");
            list.Add(new AuditItem
            {
                Title = "Games on a hard disk",
                Group = "Memory",
                Value = n + (n == 1 ? " game" : " games"),
                Status = AuditStatus.Warn,
                Detail = "On a hard disk: " + sample + ". An SSD cuts loading times and the stutter some games get while streaming in new areas, and recent games such as Starfield list an SSD as a minimum requirement. Steam can move a game without downloading it again: Properties, Installed Files, Move install folder."
            });
        }

        static void Storage(List<AuditItem> list, SystemInfo s)
        {
            // A zero total skips the item and so avoids dividing by zero.
            if (s.TotalBytes == 0) return;
            double freePct = 100.0 * s.FreeBytes / s.TotalBytes;
            // Media code 3 is treated as a hard disk and 4 as an SSD; any other code shows the
            // plain Drive label. A hard disk warns whatever its free space. Other drives warn
            // below 10% free.
            bool hdd = s.SystemDriveMedia == 3;
            bool low = freePct < 10;
            string kind = hdd ? "Hard disk" : (s.SystemDriveMedia == 4 ? "SSD" : "Drive");
            list.Add(new AuditItem
            {
                Title = "System drive",
                Group = "Memory",
                Value = kind + ", " + (s.FreeBytes >> 30) + " GB free",
                Status = (hdd || low) ? AuditStatus.Warn : AuditStatus.Ok,
                Detail = hdd
                    ? "Windows is on a hard disk. Moving Windows and your games to an SSD is one of the biggest fixes for loading stutter."
                    : (low
                        ? "Less than 10% of your system drive is free. SSDs slow down as they fill, and games need room for shader caches and updates."
                        : "Windows is on a fast drive with room to spare.")
            });
        }

        static void Recorders(List<AuditItem> list)
        {
            var noise = new[] { "medal", "overwolf", "outplayed", "bdcam", "fraps" };
            var found = new List<string>();
            foreach (var p in Process.GetProcesses())
            {
                string n = p.ProcessName;
                // Lowercased process names must equal a list entry exactly. Each name is reported
                // once, and every Process object is disposed after its name is read.
                if (noise.Contains(n.ToLowerInvariant()) && !found.Contains(n)) found.Add(n);
                p.Dispose();
            }
            list.Add(new AuditItem
            {
                Title = "Background capture apps",
                Group = "Graphics",
                Value = found.Count == 0 ? "None running" : string.Join(", ", found),
                Status = found.Count == 0 ? AuditStatus.Ok : AuditStatus.Warn,
                Detail = found.Count == 0
                    ? "No known clip recorders are running right now."
                    : "Clip recorders keep your GPU's encoder busy while you play. Close them before competitive play, or stop them launching from the Startup page."
            });
        }

        // 13th and 14th gen Intel shipped microcode 0x12F to limit Vmin Shift degradation.
        static void Microcode(List<AuditItem> list, SystemInfo s)
        {
            // No item unless the CPU is flagged as a Raptor Lake desktop part and the microcode
            // revision is known (nonzero).
            if (!s.RaptorLakeDesktop || s.Microcode == 0) return;
            bool old = s.Microcode < 0x12F;
            list.Add(new AuditItem
            {
                Title = "Intel stability microcode",
                Group = WorthIt, Bios = true,
                Where = old ? "Get the latest BIOS from your board maker's support page for this model, then load Intel Default Settings." : null,
                Value = "0x" + s.Microcode.ToString("X"),
                Status = old ? AuditStatus.Bad : AuditStatus.Ok,
                Detail = old
                    ? "13th and 14th gen Intel CPUs need microcode 0x12F or newer to limit Vmin Shift damage. Update your BIOS and use the Intel Default Settings profile."
                    : "At or above Intel's 0x12F fix for 13th and 14th gen Vmin Shift instability. Intel also recommends the Intel Default Settings BIOS profile."
            });
        }

        static void Driver(List<AuditItem> list, SystemInfo s)
        {
            var gpu = s.MainGpu;
            if (gpu == null || gpu.DriverDate == null) return;
            // Age in whole days from local time, with the fraction dropped. More than 270 days
            // warns. A driver date in the future gives zero or negative days and shows Today.
            int days = (int)(DateTime.Now - gpu.DriverDate.Value).TotalDays;
            bool old = days > 270;
            list.Add(new AuditItem
            {
                Title = "Graphics driver age",
                Group = "Graphics",
                Value = days <= 0 ? "Today" : days + (days == 1 ? " day old" : " days old"),
                Status = old ? AuditStatus.Warn : AuditStatus.Ok,
                Detail = old
                    ? "Your graphics driver is more than nine months old. Newer games often rely on driver-level fixes."
                    : gpu.Name + " driver " + gpu.Driver + "."
            });
        }

        /// <summary>
        /// Records total CPU time per process id. Processes that can't be read are left out, and
        /// BackgroundLoad then treats them as not sampled.
        /// </summary>
        static Dictionary<int, TimeSpan> CpuTimes()
        {
            var d = new Dictionary<int, TimeSpan>();
            foreach (var p in Process.GetProcesses())
            {
                // Some system processes deny access, or exit between the list and the query.
                try { d[p.Id] = p.TotalProcessorTime; }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
                catch (NotSupportedException) { }
                finally { p.Dispose(); }
            }
            return d;
        }

        static void BackgroundLoad(List<AuditItem> list)
        {
            // Samples CPU time twice, about 1.2 seconds apart, which blocks the calling thread.
            // The difference is turned into a share of all logical processors.
            int self = Process.GetCurrentProcess().Id;
            var before = CpuTimes();
            var sw = Stopwatch.StartNew();
            Thread.Sleep(1200);
            var after = CpuTimes();
            double sec = sw.Elapsed.TotalSeconds;
            int cores = Environment.ProcessorCount;
            var use = new List<KeyValuePair<string, double>>();
            foreach (var kv in after)
            {
                // Skips this process, id 0, and any id missing from the first sample, such as a
                // process that started in between.
                if (kv.Key == self || kv.Key == 0) continue;
                TimeSpan start;
                if (!before.TryGetValue(kv.Key, out start)) continue;
                // CPU seconds used, divided by wall seconds, divided by logical processor count,
                // as a percent. Example: 0.6 s over 1.2 s on 8 processors is 0.6 / 1.2 / 8 × 100 =
                // 6.25%. Shares under 0.15% are dropped before naming, so many tiny processes
                // don't add to the total.
                double pct = (kv.Value - start).TotalSeconds / sec / cores * 100.0;
                if (pct < 0.15) continue;
                string name;
                try
                {
                    // The name is looked up after sampling. A process that has exited throws
                    // ArgumentException and is dropped.
                    using (var pr = Process.GetProcessById(kv.Key))
                        name = pr.ProcessName;
                }
                catch (ArgumentException) { continue; }
                use.Add(new KeyValuePair<string, double>(name, pct));
            }
            // Several processes can share a name; adding them separately reads as one app fighting itself.
            var named = use.GroupBy(u => u.Key).Select(g => new KeyValuePair<string, double>(g.Key, g.Sum(x => x.Value))).OrderByDescending(x => x.Value).ToList();
            // The total sums every grouped name above the threshold. More than 8% warns, and only
            // the top three appear in the detail with one decimal each.
            double total = named.Sum(g => g.Value);
            string top = string.Join(", ", named.Take(3).Select(g => g.Key + " " + g.Value.ToString("0.0") + "%"));
            list.Add(new AuditItem
            {
                Title = "Background CPU load",
                Group = "Processor",
                Value = total.ToString("0.0") + "% of all cores",
                Status = total > 8 ? AuditStatus.Warn : AuditStatus.Ok,
                Detail = (total > 8 ? "Close heavy apps before playing. " : "Your CPU is quiet right now. ")
                    + (top.Length > 0 ? "Top right now: " + top + "." : "")
            });
        }

        static void Pagefile(List<AuditItem> list, SystemInfo s)
        {
            // Always added. A disabled page file is Bad.
            list.Add(new AuditItem
            {
                Title = "Page file",
                Group = "Memory",
                Value = s.PagefileEnabled ? "On" : "Off",
                Status = s.PagefileEnabled ? AuditStatus.Ok : AuditStatus.Bad,
                Detail = s.PagefileEnabled
                    ? "Windows has a page file, which games need even with plenty of RAM."
                    : "The page file is off. Some games crash or stutter when they can't reserve memory. Re-enable it under System Properties, Performance, Virtual Memory."
            });
        }

        static void Security(List<AuditItem> list, SystemInfo s)
        {
            // Always added with Info status, whichever way the flag reads.
            list.Add(new AuditItem
            {
                Title = "Memory Integrity running",
                Group = "Processor",
                Value = s.HvciRunning ? "Yes" : "No",
                Status = AuditStatus.Info,
                Detail = s.HvciRunning
                    ? "Protection is on, at a cost in some games. See Memory Integrity and VBS Off on the Kernel page for the trade-off."
                    : "Off, so there is no FPS cost here. Check that this is what you want: FACEIT and Riot Vanguard may require it."
            });
        }

        static void PowerSource(List<AuditItem> list, SystemInfo s)
        {
            // Only laptops get this item.
            if (!s.Laptop) return;
            list.Add(new AuditItem
            {
                Title = "Power source",
                Group = "Processor",
                Value = s.OnBattery ? "Battery" : "Plugged in",
                Status = s.OnBattery ? AuditStatus.Bad : AuditStatus.Ok,
                Detail = s.OnBattery
                    ? "Laptops heavily limit CPU and GPU power on battery. Plug in before playing or benchmarking."
                    : "Plugged in, so full power is available."
            });
        }

        static string Board(SystemInfo s)
        {
            // Maps the board maker to a short vendor key by uppercase substring, checked in order.
            // MSI matches Micro-Star anywhere or an MSI prefix. An unknown or null maker gives an
            // empty key, and Hint then falls back to generic text.
            string m = (s.BoardMaker ?? "").ToUpperInvariant();
            if (m.Contains("ASUS")) return "asus";
            if (m.Contains("MICRO-STAR") || m.StartsWith("MSI")) return "msi";
            if (m.Contains("GIGABYTE")) return "gigabyte";
            if (m.Contains("ASROCK")) return "asrock";
            return "";
        }

        // Where a BIOS setting lives on this machine's board maker, so the card can answer "where do I change it".
        public static string Hint(SystemInfo s, string setting)
        {
            // Assumes AMD when the CPU name contains AMD or Ryzen, ignoring case; anything else
            // gets Intel wording. A null CpuName would throw here, and when the call comes from a
            // check, Add turns that into a skipped item.
            bool amd = s.CpuName.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       s.CpuName.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0;
            string b = Board(s), p = null;
            // Each case puts a vendor path in p and wraps it in wording for that setting. With no
            // known vendor it uses a generic phrase. An unknown setting name returns null.
            switch (setting)
            {
                case "xmp":
                    if (b == "asus") p = "Ai Tweaker > Ai Overclock Tuner"; else
                    if (b == "msi") p = "OC > Extreme Memory Profile"; else
                    if (b == "gigabyte") p = "Tweaker > Extreme Memory Profile"; else
                    if (b == "asrock") p = "OC Tweaker > DRAM Configuration";
                    if (p == null) return "Look for XMP, EXPO or DOCP in the memory or overclocking menu.";
                    return "Usually: " + p + ". Pick the first XMP or EXPO profile.";

                case "rebar":
                    if (b == "asus") p = "Advanced > PCI Subsystem Settings"; else
                    if (b == "msi") p = "Settings > Advanced > PCI Subsystem Settings"; else
                    if (b == "gigabyte") p = "Settings > IO Ports"; else
                    if (b == "asrock") p = "Advanced > Chipset Configuration";
                    // For an ASUS board with an AMD CPU this gives "Usually: Advanced > PCI
                    // Subsystem Settings." followed by the Above 4G sentence and the Smart Access
                    // Memory note.
                    return (p != null ? "Usually: " + p + ". " : "") + "Turn on Above 4G Decoding, then Re-Size BAR Support" + (amd ? " (AMD may call it Smart Access Memory)." : ".");

                case "secureboot":
                    if (b == "asus") p = "Boot > Secure Boot, OS Type: Windows UEFI mode"; else
                    if (b == "msi") p = "Settings > Security > Secure Boot"; else
                    if (b == "gigabyte") p = "Boot > Secure Boot"; else
                    if (b == "asrock") p = "Security > Secure Boot";
                    return (p != null ? "Usually: " + p + ". " : "Usually under Boot or Security. ") +
                        "CSM must be off. If it won't turn on, install the default Secure Boot keys in Key Management.";

                case "tpm":
                {
                    string what = amd ? "AMD fTPM" : "Intel PTT (Platform Trust Technology)";
                    if (b == "asus") p = amd ? "Advanced > AMD fTPM configuration" : "Advanced > PCH-FW Configuration"; else
                    if (b == "msi") p = "Settings > Security > Trusted Computing"; else
                    if (b == "gigabyte") p = "Settings > Miscellaneous"; else
                    if (b == "asrock") p = "Security";
                    return (p != null ? "Usually: " + p + ". " : "") + "Turn on " + what + ".";
                }

                case "vt":
                {
                    string what = amd ? "SVM Mode" : "Intel Virtualization Technology (VT-x)";
                    if (b == "asus") p = "Advanced > CPU Configuration"; else
                    if (b == "msi") p = "OC > CPU Features"; else
                    if (b == "gigabyte") p = "Tweaker > Advanced CPU Settings"; else
                    if (b == "asrock") p = "Advanced > CPU Configuration";
                    // With no vendor path the text reads "Look for SVM Mode." or the VT-x name.
                    return (p != null ? "Usually: " + p + " > " : "Look for ") + what + ".";
                }

                case "cstates":
                    if (b == "asus") p = amd ? "Advanced > AMD CBS > Global C-state Control" : "Ai Tweaker > Internal CPU Power Management"; else
                    if (b == "msi") p = "OC > CPU Features"; else
                    if (b == "gigabyte") p = "Tweaker > Advanced CPU Settings"; else
                    if (b == "asrock") p = "Advanced > CPU Configuration";
                    return (p != null ? "Usually: " + p + ". " : "") + "Set the C-state options back to Auto.";

                case "smt":
                    if (b == "asus") p = "Advanced > CPU Configuration"; else
                    if (b == "msi") p = "OC > CPU Features"; else
                    if (b == "gigabyte") p = "Tweaker > Advanced CPU Settings"; else
                    if (b == "asrock") p = "Advanced > CPU Configuration";
                    // On AMD the vendor path is ignored and one fixed AMD CBS path is returned.
                    if (amd) return "Usually under Advanced > AMD CBS > SMT Control. Auto is the default.";
                    return (p != null ? "Usually: " + p + " > " : "Look for ") + "Hyper-Threading.";

                case "ecores":
                    if (b == "asus") p = "Advanced > CPU Configuration > Active Efficient Cores"; else
                    if (b == "msi") p = "OC > Advanced CPU Configuration"; else
                    if (b == "gigabyte") p = "Tweaker > Advanced CPU Settings"; else
                    if (b == "asrock") p = "OC Tweaker > CPU Configuration";
                    return (p != null ? "Usually: " + p + ". " : "") + "Set the E-core count back to All or Auto.";
            }
            return null;
        }

        static void SecureBoot(List<AuditItem> list, SystemInfo s)
        {
            // Null means the Secure Boot state is unknown and skips the item. When it is off, the
            // legacy-mode note depends on whether Windows booted through UEFI.
            if (s.SecureBoot == null) return;
            bool on = s.SecureBoot.Value;
            list.Add(new AuditItem
            {
                Title = "Secure Boot",
                Group = LeaveOn, Bios = true,
                Where = on ? null : Hint(s, "secureboot"),
                Value = on ? "On" : (s.Uefi ? "Off" : "Off (legacy BIOS mode)"),
                Status = on ? AuditStatus.Ok : AuditStatus.Warn,
                Detail = on
                    ? "On. It only checks boot files while Windows starts, so it has no effect on FPS."
                    : "Off, with nothing gained: it only checks boot files while Windows starts. Battlefield 6 and Call of Duty: Black Ops 7 refuse to run without it, and Riot Vanguard needs it on Windows 11."
                        + (s.Uefi ? "" : " Windows was installed in legacy mode, so the disk needs converting to GPT first with Microsoft's MBR2GPT tool.")
            });
        }

        static void Tpm(List<AuditItem> list, SystemInfo s)
        {
            if (s.TpmReady == null) return;
            // Counts as fine only when the TPM is ready and its version text starts with 2. A
            // ready 1.2 TPM shows its version but warns with the Not available text.
            bool ok = s.TpmReady.Value && (s.TpmVersion ?? "").StartsWith("2");
            list.Add(new AuditItem
            {
                Title = "TPM 2.0",
                Group = LeaveOn, Bios = true,
                Where = ok ? null : Hint(s, "tpm"),
                Value = s.TpmReady.Value ? "TPM " + s.TpmVersion : "Off or missing",
                Status = ok ? AuditStatus.Ok : AuditStatus.Warn,
                Detail = ok
                    ? "On. It stores security keys and has no effect on FPS."
                    : "Not available. It has no FPS cost when on. Windows 11, Call of Duty: Black Ops 7 and Valorant on Windows 11 require TPM 2.0, and most CPUs since 2017 have one built in."
            });
        }

        static void Virtualization(List<AuditItem> list, SystemInfo s)
        {
            // Null skips the item. Virtualization being off is only Info, not a warning.
            if (s.VtEnabled == null) return;
            bool on = s.VtEnabled.Value;
            list.Add(new AuditItem
            {
                Title = "CPU virtualization",
                Group = LeaveOn, Bios = true,
                Where = on ? null : Hint(s, "vt"),
                Value = on ? "On" : "Off",
                Status = on ? AuditStatus.Ok : AuditStatus.Info,
                Detail = on
                    ? "On. Having it on in the BIOS costs nothing. Only a running Windows hypervisor has a cost, and Windows Hypervisor Off on the Kernel page controls that."
                    : "Off. That doesn't raise FPS by itself, since only a running hypervisor has a cost. WSL2, Windows Sandbox, Android emulators and Memory Integrity need it, so turning it back on is free."
            });
        }

        static void CStates(List<AuditItem> list, SystemInfo s)
        {
            // A negative MaxIdleState means idle states weren't read, and the item is skipped. The
            // verdict itself comes from DeepIdleOff. Off warns only on Raptor Lake desktop CPUs
            // and is Info otherwise.
            if (s.MaxIdleState < 0) return;
            bool off = s.DeepIdleOff;
            list.Add(new AuditItem
            {
                Title = "CPU C-states",
                Group = NoGain, Bios = true,
                Where = off ? Hint(s, "cstates") : null,
                Value = off ? "C1 only" : "Available",
                Status = off ? (s.RaptorLakeDesktop ? AuditStatus.Warn : AuditStatus.Info) : AuditStatus.Ok,
                Detail = off
                    ? "Windows sees only the lightest idle state, which usually means C-states are off in the BIOS. Controlled tests don't show a reliable FPS gain from this, and idle power and heat go up." + (s.RaptorLakeDesktop ? " On 13th and 14th gen Intel it also holds voltage up at light load, the condition Intel's 0x12F microcode guards against." : "")
                    : "Deep idle states are available, the default. Turning them off doesn't reliably raise FPS."
            });
        }

        static void Smt(List<AuditItem> list, SystemInfo s)
        {
            if (!s.SmtCapable) return;
            // The title reads Hyper-Threading only when the CPU name contains Intel, otherwise
            // SMT. Hint uses its own AMD test, so a name with neither word gets the SMT title but
            // the Hyper-Threading hint.
            bool intel = s.CpuName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
            bool off = s.SmtOff;
            list.Add(new AuditItem
            {
                Title = intel ? "Hyper-Threading" : "SMT",
                Group = NoGain, Bios = true,
                Where = off ? Hint(s, "smt") : null,
                Value = off ? "Off" : "On",
                Status = off ? AuditStatus.Info : AuditStatus.Ok,
                Detail = off
                    ? "Off: " + s.Threads + " threads on " + s.Cores + " cores. Game tests are mixed. Some games gain a little, some lose 1% lows, and anything that uses many threads slows down. Lower temperatures or a higher overclock are real reasons to keep it off, but FPS on its own isn't."
                    : "On, the default. Turning it off gives mixed results in games and slows down anything that uses many threads."
            });
        }

        static void Ecores(List<AuditItem> list, SystemInfo s)
        {
            // Only for CPUs flagged as having E-cores. Off is Info, not a warning.
            if (!s.EcoresCapable) return;
            bool off = s.EcoresOff;
            list.Add(new AuditItem
            {
                Title = "E-cores",
                Group = NoGain, Bios = true,
                Where = off ? Hint(s, "ecores") : null,
                Value = off ? "Off" : "On",
                Status = off ? AuditStatus.Info : AuditStatus.Ok,
                Detail = off
                    ? "This CPU has E-cores, but Windows can't see any, so they're off in the BIOS. Windows 11 already keeps games on the P-cores. Tests show most games within a few percent either way, and background work loses the cores it would have used."
                    : "On. Windows 11 keeps games on the P-cores and moves background work to the E-cores."
            });
        }

        /// <summary>
        /// Builds general advice that doesn't depend on any audit item: a low-latency tip for the
        /// GPU vendor, three general tips, and a GPU-choice tip only for laptops with both a
        /// discrete and an integrated GPU.
        /// </summary>
        public static List<Tip> InGameTips(SystemInfo s)
        {
            var tips = new List<Tip>();
            // An NVIDIA GPU gives the Reflex tip; anything else gets the AMD and Intel wording.
            if (s.HasNvidia)
                tips.Add(new Tip { Title = "Turn on NVIDIA Reflex", Detail = "In every game that has it. NVIDIA rates it above Ultra Low Latency, and it overrides that setting." });
            else
                tips.Add(new Tip { Title = "Turn on your GPU's low-latency mode", Detail = "AMD Anti-Lag or Intel XeLL, in games and drivers that support it." });
            tips.Add(new Tip { Title = "Turn V-Sync off if you can accept tearing", Detail = "NVIDIA says V-Sync causes back pressure from the display through the whole system." });
            tips.Add(new Tip { Title = "Use exclusive fullscreen where you can", Detail = "It bypasses the Windows compositor. NVIDIA still recommends it over borderless." });
            tips.Add(new Tip { Title = "Set your mouse to 1000 Hz or higher", Detail = "NVIDIA measured 125 Hz adding up to 3 ms on average compared with 1000 Hz. This is set in the mouse's own software." });
            if (s.Laptop && s.Gpus.Any(g => g.Discrete) && s.Gpus.Any(g => !g.Discrete))
                tips.Add(new Tip { Title = "Set each game to High performance", Detail = "Laptops can run games on the integrated GPU. Choose High performance per app in Settings, Display, Graphics." });
            return tips;
        }
    }
}
