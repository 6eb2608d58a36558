using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Tachyon
{
    // ---- Boot entries ----
    public static class Bcd
    {
        public static string ScratchStore;        // set by the sandbox harness only
        /// <summary>
        /// A scratch store has no running OS, so "{current}" would not resolve there. "{default}"
        /// is used instead.
        /// </summary>
        static string Target { get { return ScratchStore == null ? "{current}" : "{default}"; } }
        static string StoreArg { get { return ScratchStore == null ? "" : "/store \"" + ScratchStore + "\" "; } }

        public static string Read(string element)
        {
            // Anything other than a clean read has to be a failure, never "unset". Reporting
            // "accurate timer unset" on an edition that HAS that flag is what leads to fighting
            // Windows about it later.
            var r = Sys.Run("bcdedit.exe", StoreArg + "/enum " + Target, 20000);
            // A nonzero exit throws rather than returning null, so a failed read is never reported
            // as "unset".
            if (r.ExitCode != 0)
                throw new InvalidOperationException("bcdedit could not read the boot entry.");
            using (var rd = new StringReader(r.Out))
            {
                string line;
                while ((line = rd.ReadLine()) != null)
                    if (line.StartsWith(element, StringComparison.OrdinalIgnoreCase))
                    {
                        // The element matches as a line prefix. An empty value after it does not
                        // count, and the search moves on.
                        string v = line.Substring(element.Length).Trim();
                        if (v.Length > 0) return v;
                    }
            }
            // Null is reached only after a clean read found no line with a value.
            return null;   // genuinely not set
        }

        static void RequireTarget()
        {
            Guard.Require();
            if (Guard.Sandbox && ScratchStore == null)
                throw new InvalidOperationException("Refusing to edit the real boot store in sandbox mode.");
        }

        public static void Set(string element, string value)
        {
            RequireTarget();
            Check(Sys.Run("bcdedit.exe", StoreArg + "/set " + Target + " " + element + " " + value, 20000));
        }

        public static void Delete(string element)
        {
            RequireTarget();
            Check(Sys.Run("bcdedit.exe", StoreArg + "/deletevalue " + Target + " " + element, 20000));
        }

        static void Check(RunResult r)
        {
            if (r.ExitCode != 0)
                throw new InvalidOperationException("bcdedit failed: " + (r.Err + " " + r.Out).Trim());
        }
    }

    // ---- Booster: CPU level, timing, Efficiency Mode, background services ----
    public sealed class BackgroundApp
    {
        public string Name;
        public string Path;
        public List<int> Pids = new List<int>();
        public double CpuPercent;
        public double MemoryMb;
        public double GpuPercent;       // the highest 3D-engine load across its processes
        public bool Selected;
        public string Note;          // why it is unticked, when it is
    }

    public sealed class GameEntry
    {
        public string Name;
        public string Folder;
        public string LaunchUri;     // steam://... or com.epicgames.launcher://...
        public string Source;        // "Steam" or "Epic Games"
    }

    public static class Booster
    {
        public const double GpuBusyPercent = 5;     // GPU 3D load a process can use while it is throttled
        public const double GpuGamePercent = 20;    // using this much GPU means it is already playing

        // The GPU is read before anything is throttled. Reading it while the game is running
        // slowed down would find nothing for the process that matters most, and the game could
        // be Eco Moded mid-match.
        public static Dictionary<int, double> GpuUse()
        {
            var peak = new Dictionary<int, double>();
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine WHERE Name LIKE '%engtype_3D%'"))
                using (var rows = s.Get())
                    foreach (System.Management.ManagementObject row in rows)
                    {
                        var m = Regex.Match((string)row["Name"], @"pid_(\d+)_");
                        if (!m.Success) continue;
                        // The PID comes from the counter instance name "pid_<n>_...". One PID has
                        // several 3D engine rows, and the highest one is kept.
                        int pid = int.Parse(m.Groups[1].Value);
                        double use = Convert.ToDouble(row["UtilizationPercentage"]);
                        // TryGetValue leaves 0 when the PID is new, so the first row sets the
                        // value.
                        double best; peak.TryGetValue(pid, out best);
                        peak[pid] = Math.Max(best, use);
                    }
            }
            catch (System.Management.ManagementException) { /* counter set missing on this chipset */ }
            catch (UnauthorizedAccessException) { }
            return peak;
        }

        public static bool Active { get { return Store.Data.Session != null; } }

        // Two priority managers fighting over the same switches is how a system ends up at default
        // priority with Boost threads too: each tool restores the value it saved, and over the
        // session they end up undoing each other's work.
        public static string OtherManager()
        {
            foreach (string n in new[] { "ProcessLasso", "ProcessGovernor" })
            {
                var p = Process.GetProcessesByName(n);
                // Every returned Process is disposed even when it is only being counted.
                foreach (var x in p) x.Dispose();
                if (p.Length > 0) return "Process Lasso";
            }
            return null;
        }

        static string PathOf(IntPtr process)
        {
            var sb = new System.Text.StringBuilder(1024);
            // On input len is the buffer size in characters. On success it holds the length
            // written.
            uint len = (uint)sb.Capacity;
            // 0 = Win32 path format.
            return Native.QueryFullProcessImageNameW(process, 0, sb, ref len) ? sb.ToString() : null;
        }

        public static string PathOf(int pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return null;
            try { return PathOf(h); }
            finally { Native.CloseHandle(h); }
        }

        // PIDs are reused, so the only thing tying a PID to the app we sampled is its path.
        // A path without a folder is checked against the executable name alone.
        static bool StillSame(int pid, string path)
        {
            string now = PathOf(pid);
            // An empty stored path never matches, so such an app is never throttled.
            if (now == null || string.IsNullOrEmpty(path)) return false;
            // A path without a folder is compared against the executable's file name only.
            if (path.IndexOf('\\') < 0)
                return string.Equals(Path.GetFileName(now), path, StringComparison.OrdinalIgnoreCase);
            return string.Equals(now, path, StringComparison.OrdinalIgnoreCase);
        }

        static long CpuTicks(int pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return -1;
            try
            {
                long c, x, k, u;
                // Kernel plus user time, in 100 ns ticks. -1 marks a process that could not be
                // read.
                return Native.GetProcessTimes(h, out c, out x, out k, out u) ? k + u : -1;
            }
            finally { Native.CloseHandle(h); }
        }

        public static readonly string[] UpdateServices = { "UsoSvc", "wuauserv", "BITS", "DoSvc" };
        // The only processes the sandbox harness is allowed to touch.
        public static readonly HashSet<int> SandboxPids = new HashSet<int>();
        static readonly string[] SessionTweaks = { "cpu-response", "core-parking", "storage-power" };

        // A game keeps most of its memory in one multi-gigabyte process, so ranking by memory puts
        // the game at the top of the list it is supposed to shrink away from.
        static readonly string[] GameFolders =
        {
            @"\steamapps\common\", @"\epic games\", @"\riot games\", @"\battle.net\",
            @"\origin games\", @"\ea games\", @"\ubisoft game launcher\games\", @"\gog games\",
            @"\gog galaxy\games\", @"\xboxgames\", @"\roblox\", @"\.minecraft\",
            @"\minecraft launcher\", @"\riot client\"
        };
        static readonly string[] AntiCheat =
        {
            "vgc", "vgtray", "easyanticheat", "beservice", "bedaisy", "faceit",
            "pnkbstr", "eaanticheat", "gameguard", "xigncode", "riotclient", "ricochet"
        };
        static readonly KeyValuePair<string, string>[] LeftAlone =
        {
            new KeyValuePair<string, string>("discord", "Voice chat. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("teamspeak", "Voice chat. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("mumble", "Voice chat. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("steam", "Game launcher. Left alone so overlays keep working."),
            new KeyValuePair<string, string>("epicgames", "Game launcher. Left alone so overlays keep working."),
            new KeyValuePair<string, string>("battle.net", "Game launcher. Left alone so overlays keep working."),
            new KeyValuePair<string, string>("obs", "Streaming software. Left alone so recordings stay smooth."),
            new KeyValuePair<string, string>("nvidia", "Graphics software. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("nvcontainer", "Graphics software. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("radeon", "Graphics software. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("lghub", "Device software. Left alone so macros keep working."),
            new KeyValuePair<string, string>("steelseries", "Device software. Left alone so macros keep working."),
            new KeyValuePair<string, string>("razer", "Device software. Left alone so macros keep working."),
            new KeyValuePair<string, string>("icue", "Device software. Left alone so macros keep working."),
            new KeyValuePair<string, string>("rtk", "Audio helper. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("realtek", "Audio helper. Left alone unless you turn this on."),
            new KeyValuePair<string, string>("processlasso", "Process manager. Left alone so it doesn't fight with Boost."),
            new KeyValuePair<string, string>("javaw", "Could be a Java game. Left alone unless you turn this on.")
        };

        public static bool LooksLikeGame(string path, string name)
        {
            // A game in any other folder still gets its protection against Eco Mode through its
            // anti-cheat, keyed on the executable's name: those are exact, where game names are not.
            string p = path.ToLowerInvariant(), n = name.ToLowerInvariant();
            return GameFolders.Any(f => p.Contains(f)) || AntiCheat.Any(a => n.StartsWith(a, StringComparison.Ordinal));
        }

        static HashSet<int> FullscreenPids()
        {
            var pids = new HashSet<int>();
            var screens = Screen.AllScreens.Select(s => s.Bounds).ToList();
            Native.EnumWindows((hwnd, _) =>
            {
                RECT r;
                if (Native.IsWindowVisible(hwnd)
                    && Native.GetWindowRect(hwnd, out r)
                    && screens.Any(s => r.Left <= s.Left && r.Top <= s.Top && r.Right >= s.Right && r.Bottom >= s.Bottom))
                {
                    int owner;
                    Native.GetWindowThreadProcessId(hwnd, out owner);
                    pids.Add(owner);
                }
                return true;
            }, IntPtr.Zero);
            return pids;
        }

        public static List<BackgroundApp> Snapshot(BoostPrefs prefs, int sampleMs = 1000)
        {
            int mySession = Process.GetCurrentProcess().SessionId;
            int self = Process.GetCurrentProcess().Id;
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant() + "\\";
            HashSet<int> fullscreen = FullscreenPids();
            var byPath = new Dictionary<string, BackgroundApp>(StringComparer.OrdinalIgnoreCase);
            var sample = new Dictionary<int, long>();
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    try
                    {
                        // Only processes in this session count, excluding this app and any process
                        // that owns a fullscreen window.
                        if (p.SessionId != mySession || p.Id == self || fullscreen.Contains(p.Id)) continue;
                        string path = PathOf(p.Id);
                        // Anything under the Windows folder is skipped. Both sides are lowercased
                        // before the ordinal prefix test.
                        if (path == null || path.ToLowerInvariant().StartsWith(windir, StringComparison.Ordinal)) continue;
                        string name = Path.GetFileNameWithoutExtension(path);
                        if (LooksLikeGame(path, name)) continue;                  // never throttle a game
                        BackgroundApp a;
                        // Processes are grouped by full path, ignoring case, so several instances
                        // of one executable become one app.
                        if (!byPath.TryGetValue(path, out a)) byPath[path] = a = new BackgroundApp { Name = name, Path = path };
                        a.Pids.Add(p.Id);
                        a.MemoryMb += p.WorkingSet64 / 1048576.0;
                        sample[p.Id] = CpuTicks(p.Id);
                    }
                    catch (InvalidOperationException) { }   // closed between enumeration and our reads; normal, not worth a trap
                }
            // GPU counters are typically sampled over 100ms to 2s windows, so a short first read
            // just returns nothing and every game appears to be idle. Read once to prime the
            // counters, then again after the same window the CPU times are taken over.
            GpuUse();
            Thread.Sleep(sampleMs);
            Dictionary<int, double> gpu = GpuUse();
            // sampleMs times 10,000 gives 100 ns ticks, multiplied by the processor count so that
            // 100% means every processor busy. For example, 1000 ms on 8 processors is 80,000,000
            // ticks, so a process that used 20,000,000 ticks shows as 25%.
            double window = sampleMs * 10000.0 * Environment.ProcessorCount;   // 100ns ticks that processors offer
            foreach (var a in byPath.Values)
            {
                foreach (int pid in a.Pids)
                {
                    long now = CpuTicks(pid), then = sample[pid];
                    // A -1 from either read means the process could not be opened then, so it adds
                    // nothing. Percentages are summed over every PID sharing the path.
                    if (now >= 0 && then >= 0) a.CpuPercent += (now - then) / window * 100.0;
                    double g;
                    if (gpu.TryGetValue(pid, out g) && g > a.GpuPercent) a.GpuPercent = g;
                }
                string lower = a.Name.ToLowerInvariant();
                foreach (var rule in LeftAlone)
                    if (lower.Contains(rule.Key)) { a.Note = rule.Value; break; }
                bool remembered;
                // A remembered choice, keyed by lowercased name, wins. Without one, an app is
                // ticked only if no LeftAlone rule gave it a note.
                a.Selected = prefs.Apps != null && prefs.Apps.TryGetValue(lower, out remembered)
                    ? remembered : a.Note == null;
                // Doing work on the GPU is what a game looks like from here. Never slow it down,
                // whatever it is called.
                if (a.GpuPercent >= GpuBusyPercent)
                {
                    // This runs after the remembered choice, so even an app the user ticked before
                    // is unticked while it is busy on the GPU.
                    a.Note = "Using your GPU right now, so it may be a game. Left alone unless you turn this on.";
                    a.Selected = false;
                }
            }
            return byPath.Values.Where(a => a.MemoryMb >= 20 || a.CpuPercent >= 0.05)
                // CPU first, then memory, so idle apps sitting on a few hundred MB sink to the
                // bottom where the short window can't show a number above zero.
                .OrderByDescending(a => a.CpuPercent).ThenByDescending(a => a.MemoryMb).ToList();
        }

        // The creation time is what separates a process from whatever reused its PID later.
        static long StartTicks(IntPtr h)
        {
            long c, x, k, u;
            return Native.GetProcessTimes(h, out c, out x, out k, out u) ? c : 0;
        }

        // Returns null when the process cannot accept the throttle (a game's anti-cheat refuses
        // it), which is the common case and not an error.
        public static BoostEco EnterEco(int pid, string name)
        {
            Guard.Require();
            if (Guard.Sandbox && !SandboxPids.Contains(pid))
                throw new InvalidOperationException("Refusing to touch a real process in sandbox mode.");
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED | Native.PROCESS_SET_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                uint saved = Native.GetPriorityClass(h);
                var t = new THROTTLE_STATE { Version = Native.THROTTLE_STATE_VERSION,
                    ControlMask = Native.THROTTLE_EXECUTION_SPEED, StateMask = Native.THROTTLE_EXECUTION_SPEED };
                if (!Native.SetProcessInformation(h, Native.ProcessPowerThrottling, ref t, Marshal.SizeOf(typeof(THROTTLE_STATE))))
                    return null;
                // Only normal and above-normal are lowered, but LeaveEco restores the saved class
                // in every case, which is a no-op for the ones left alone.
                if (saved == Native.NORMAL_PRIORITY_CLASS || saved == Native.ABOVE_NORMAL_PRIORITY_CLASS)
                    Native.SetPriorityClass(h, Native.BELOW_NORMAL_PRIORITY_CLASS);   // lower ones are left as they are
                // The creation time is taken while the handle is still open, so it belongs to the
                // same process that was throttled.
                return new BoostEco { Pid = pid, Name = name, Priority = saved, StartTicks = StartTicks(h) };
            }
            finally { Native.CloseHandle(h); }
        }

        public static bool IsEco(int pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                var t = new THROTTLE_STATE { Version = Native.THROTTLE_STATE_VERSION };
                // Only the execution-speed bit of the current state counts as Efficiency Mode.
                return Native.GetProcessInformation(h, Native.ProcessPowerThrottling, ref t, Marshal.SizeOf(typeof(THROTTLE_STATE)))
                    && (t.StateMask & Native.THROTTLE_EXECUTION_SPEED) != 0;
            }
            finally { Native.CloseHandle(h); }
        }

        public static void LeaveEco(BoostEco e)
        {
            Guard.Require();
            if (Guard.Sandbox && !SandboxPids.Contains(e.Pid))
                throw new InvalidOperationException("Refusing to touch a real process in sandbox mode.");
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED | Native.PROCESS_SET_INFORMATION, false, e.Pid);
            if (h == IntPtr.Zero) return;
            try
            {
                // StartTicks gives 0 when it cannot read the times, which also fails this match,
                // so nothing is restored on an unknown process.
                if (StartTicks(h) != e.StartTicks) return;   // the PID was reused; leave the new process alone
                var t = new THROTTLE_STATE { Version = Native.THROTTLE_STATE_VERSION, ControlMask = 0, StateMask = 0 };
                Native.SetProcessInformation(h, Native.ProcessPowerThrottling, ref t, Marshal.SizeOf(typeof(THROTTLE_STATE)));
                Native.SetPriorityClass(h, e.Priority);      // else it stays at the lowered priority
            }
            finally { Native.CloseHandle(h); }
        }

        // Returns whether the service was running, so undo knows whether to start it again.
        static bool Pause(string name)
        {
            Guard.Require();
            // In sandbox mode every service reports as paused without being touched. Resume
            // returns early to match.
            if (Guard.Sandbox) return true;
            try
            {
                using (var s = new System.ServiceProcess.ServiceController(name))
                {
                    // A service not currently running returns false, so undo will not start it.
                    if (s.Status != System.ServiceProcess.ServiceControllerStatus.Running) return false;
                    s.Stop();
                    s.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8));
                    return true;
                }
            }
            catch (InvalidOperationException) { return false; }       // can't stop it (service has no stop control, or missing)
            catch (System.ServiceProcess.TimeoutException) { return true; }   // still stopping: it was running, so undo starts it again
        }

        static void Resume(string name)
        {
            Guard.Require();
            if (Guard.Sandbox) return;
            try
            {
                using (var s = new System.ServiceProcess.ServiceController(name))
                    if (s.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) s.Start();
            }
            catch (InvalidOperationException) { }   // can't start it (disabled, or missing)
        }

        public static void Start(BoostPrefs prefs, IEnumerable<BackgroundApp> apps, string game, Action<string> progress)
        {
            var session = new BoostSession { Started = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Game = game,
                Eco = new List<BoostEco>(), Services = new List<string>(), Tweaks = new List<string>() };
            Store.Data.Session = session;
            // The session is saved before any change, and again after each change, so the stored
            // record never lists less than was actually done.
            Store.Save();   // written first, so a crash here still leaves undo a full record

            using (Guard.Arm())
            {
                if (prefs.Eco)
                {
                    progress("Moving background apps to Efficiency Mode");
                    var full = Guard.Sandbox ? new HashSet<int>() : FullscreenPids();
                    var gpu = GpuUse();   // again, before throttling the thing that is using it
                    foreach (var a in apps.Where(x => x.Selected))
                        foreach (int pid in a.Pids)
                        {
                            // In sandbox mode the set is empty, so fullscreen windows never
                            // exclude the sandbox PIDs.
                            if (full.Contains(pid)) continue;                     // never throttle a fullscreen app
                            // The bar here is the higher GpuGamePercent, while the snapshot
                            // unticks at GpuBusyPercent. Only a process that has climbed to
                            // game-level load since then is skipped.
                            double g; if (gpu.TryGetValue(pid, out g) && g >= GpuGamePercent) continue;
                            // The path check guards against a PID reused between the snapshot and
                            // now.
                            if (!StillSame(pid, a.Path)) continue;                // PID reused since the snapshot
                            var e = EnterEco(pid, a.Name);
                            if (e != null) session.Eco.Add(e);
                        }
                    Store.Save();
                }
                var toPause = new List<string>();
                if (prefs.PauseUpdates) toPause.AddRange(UpdateServices);
                if (prefs.PauseSearch) toPause.Add("WSearch");
                if (toPause.Count > 0) progress("Pausing background services");
                foreach (string s in toPause)
                    if (Pause(s)) { session.Services.Add(s); Store.Save(); }
            }
            if (prefs.CpuBoost)
            {
                progress("Applying the temporary CPU settings");
                foreach (string id in SessionTweaks)
                {
                    Tweak t = State.Tweaks.FirstOrDefault(x => x.Id == id);
                    // A tweak that is already ours was on before the session, so it is left out of
                    // the record and Stop will not undo it.
                    if (t == null || t.Blocked != null || t.State == TweakState.Active || t.Ours) continue;
                    if (Engine.Apply(t).Ok) { session.Tweaks.Add(id); Store.Save(); }
                }
            }
        }

        public static void Stop(Action<string> progress)
        {
            BoostSession session = Store.Data.Session;
            if (session == null) return;
            using (Guard.Arm())
            {
                progress("Returning apps to normal");
                foreach (var e in session.Eco) LeaveEco(e);
                if (session.Services.Count > 0) progress("Restarting background services");
                // Services restart in the reverse of the order they were paused.
                foreach (string s in session.Services.Reverse<string>())
                    Resume(s);
            }
            // Tweaks are undone outside the Guard block, and only if they are still marked as
            // ours.
            foreach (string id in session.Tweaks)
            {
                Tweak t = State.Tweaks.FirstOrDefault(x => x.Id == id);
                if (t != null && t.Ours) Engine.Undo(t);
            }
            Store.Data.Session = null;
            Store.Save();
        }

        public static bool Recover()
        {
            // Recover finishes a session left recorded, for example by a crash, by running the
            // normal Stop on it.
            if (!Active) return false;
            Stop(_ => { });
            return true;
        }

        public static void KeepAwake(bool on)
        {
            // Continuous alone clears what was asked for before.
            Native.SetThreadExecutionState(on ? Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED | Native.ES_DISPLAY_REQUIRED
                                              : Native.ES_CONTINUOUS);
        }

        // Politely asks each process to close, which is what saves its settings. Returns whether
        // any actually had a window to close: background apps mostly have none.
        public static bool CloseApp(BackgroundApp app)
        {
            bool any = false;
            foreach (int pid in app.Pids)
            {
                try { using (var p = Process.GetProcessById(pid)) if (p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow()) any = true; }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            return any;
        }

    }

    // Works out which games are installed, as plain launch targets. A game is started through
    // its own store, never as an .exe path: only the store's own launch gets its overlay and
    // the rest of what it does on the way in.
    public static class Games
    {
        static string Field(string text, string name)
        {
            // Keys match case-insensitively, and the value runs to the next quote. Doubled
            // backslashes in the file become single ones.
            Match m = Regex.Match(text, "\"" + name + "\"\\s+\"(.*?)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Replace(@"\\", @"\") : null;
        }

        // Parses libraryfolders.vdf, which Steam writes in its KeyValues text format.
        public static List<string> SteamLibraries(string steamPath, string vdf)
        {
            // The Steam folder itself is always the first library. Paths are compared ignoring
            // case and trailing backslashes, so a library listed again is not scanned twice.
            var libs = new List<string> { steamPath };
            foreach (Match m in Regex.Matches(vdf ?? "", "\"path\"\\s+\"(.*?)\""))
            {
                string path = m.Groups[1].Value.Replace(@"\\", @"\");
                Func<string, bool> sameAsLibrary =
                    l => string.Equals(l.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                if (!libs.Any(sameAsLibrary)) libs.Add(path);
            }
            return libs;
        }

        // ACF is plain text. Steam's own runtimes are registered as apps but are not games.
        public static GameEntry ParseSteam(string manifest, string library)
        {
            string id = Field(manifest, "appid"), name = Field(manifest, "name"), dir = Field(manifest, "installdir");
            // A manifest missing any of the three fields yields no entry.
            if (id == null || name == null || dir == null) return null;
            // The skip names match as prefixes of the app name.
            foreach (string skip in new[] { "Steamworks Common", "Steam Linux Runtime", "Proton", "SteamVR", "Spacewar" })
                if (name.StartsWith(skip, StringComparison.OrdinalIgnoreCase)) return null;
            return new GameEntry {
                Name = name, Source = "Steam",
                Folder = Path.Combine(library, "steamapps", "common", dir),
                LaunchUri = "steam://rungameid/" + id };
        }

        // Epic records one small JSON file per game in its launcher's manifest folder.
        public static GameEntry ParseEpic(string item)
        {
            var d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(item);
            object name, folder, app, catalog, catalogItem;
            if (!d.TryGetValue("DisplayName", out name) || !d.TryGetValue("InstallLocation", out folder)
                || !d.TryGetValue("AppName", out app) || !d.TryGetValue("CatalogNamespace", out catalog)
                || !d.TryGetValue("CatalogItemId", out catalogItem)) return null;
            return new GameEntry { Name = (string)name, Source = "Epic Games", Folder = (string)folder,
                LaunchUri = "com.epicgames.launcher://apps/" + catalog + "%3A" + catalogItem + "%3A" + app
                           + "?action=launch&silent=true" };
        }

        public static List<GameEntry> Find()
        {
            var found = new List<GameEntry>();
            try
            {
                // A missing or unreadable value just means that store is not installed here, which is not a failure.
                string steam = Reg.Get(@"HKCU\Software\Valve\Steam", "SteamPath") as string;
                if (steam != null)
                {
                    // Steam stores this path with forward slashes, which are turned into
                    // backslashes before the library paths are built and compared.
                    steam = steam.Replace('/', '\\');
                    string vdf = Path.Combine(steam, @"steamapps\libraryfolders.vdf");
                    foreach (string lib in SteamLibraries(steam, File.Exists(vdf) ? File.ReadAllText(vdf) : null))
                    {
                        string apps = Path.Combine(lib, "steamapps");
                        if (!Directory.Exists(apps)) continue;
                        // Every installed app has one appmanifest_<id>.acf file in its library's
                        // steamapps folder.
                        foreach (string acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                        {
                            GameEntry g = ParseSteam(File.ReadAllText(acf), lib);
                            if (g != null) found.Add(g);
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Epic\EpicGamesLauncher\Data\Manifests");
            if (Directory.Exists(manifests))
                foreach (string item in Directory.GetFiles(manifests, "*.item"))
                    try
                    {
                        GameEntry g = ParseEpic(File.ReadAllText(item));
                        if (g != null) found.Add(g);
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (IOException) { }
            return found.OrderBy(g => g.Name).ToList();
        }

        // explorer hands the launch URI to whichever store registered it.
        public static void Launch(GameEntry game)
        {
            // The URI is quoted so the characters in its query reach explorer as a single
            // argument.
            Process.Start("explorer.exe", "\"" + game.LaunchUri + "\"");
        }
    }

    // Watches for a process running from a game's folder and reports once it has closed again,
    // or that nothing started from there in time.
    public sealed class GameWatcher
    {
        readonly string folder;
        readonly Action<bool> finished;                 // true when a game actually ran
        readonly int pollMs, waitMs;
        volatile bool cancelled;

        public GameWatcher(string folder, Action<bool> finished, int pollMs = 3000, int waitMs = 300000)
        {
            // The trailing backslash keeps a folder "Foo" from matching a sibling "FooBar" in the
            // prefix test.
            this.folder = folder.TrimEnd('\\') + "\\"; this.finished = finished;
            this.pollMs = pollMs; this.waitMs = waitMs;
        }
        public void Cancel() { cancelled = true; }
        bool Running()
        {
            foreach (var p in Process.GetProcesses())
            {
                // Only the PID is needed, so each Process is disposed at once and the path is read
                // through a fresh handle.
                int pid = p.Id; p.Dispose();
                string path = Booster.PathOf(pid);
                if (path != null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        public void Start()
        {
            new Thread(() =>
            {
                var waited = Stopwatch.StartNew();
                bool ran = false; int quiet = 0;
                while (!cancelled)
                {
                    // The sleep comes first, so the first check happens one poll after Start. That
                    // gives the store time to launch the game.
                    Thread.Sleep(pollMs);
                    if (Running()) { ran = true; quiet = 0; continue; }
                    // Two empty polls in a row are needed after a run. A single gap, such as a
                    // launcher handing over to the real executable, does not end the watch. With
                    // the default 3000 ms that is at least six seconds with nothing running.
                    if (ran && ++quiet >= 2) { finished(true); return; }
                    // The timeout applies only while nothing has run yet. Once a game has been
                    // seen, only the quiet count can end the watch. The default 300000 ms is five
                    // minutes.
                    if (!ran && waited.ElapsedMilliseconds > waitMs) { finished(false); return; }
                }
            }) { IsBackground = true }.Start();
        }
    }

    public sealed class CleanRoot
    {
        public string Path, Owner;
        public double MinAgeHours;       // files younger than this stay
        public string Pattern = "*";
        public bool Recursive = true;
    }
}
