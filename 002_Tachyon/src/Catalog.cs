/*
 * Builds the list of tweaks shown to the user from one SystemInfo snapshot. Build creates every
 * entry through T, attaching operations on power settings, registry values, GPU driver profile
 * settings, boot configuration and network adapters. It then sets Blocked, Hidden, Recommended and
 * Caution from the detected CPU, GPU, display and OS build. PerClass spreads a processor power
 * setting across the CPU's efficiency classes, FrameCap turns a refresh rate into a frame limit,
 * and Nvidia applies the gate shared by the NvOp entries. Build also reads the active power scheme
 * and a boot configuration value directly, and calls Refresh on each tweak only after all flags
 * are assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tachyon
{
    /// <summary>What each tweak does. Specific on purpose, so it is obvious when something
    /// has no meaningful FPS effect.</summary>
    public static class Catalog
    {
        /// <summary>
        /// Registry key shared by the flip and vrr entries. Through RegTokenOp, each writes a
        /// different token ("SwapEffectUpgradeEnable" or "VRROptimizeEnable") into the same
        /// DirectXUserGlobalSettings value.
        /// </summary>
        const string Dx = @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences";
        /// <summary>
        /// Base DeviceGuard key, used by the vbs entry's second registry operation. The first
        /// operation targets a subkey of it that is spelled out in full.
        /// </summary>
        const string DeviceGuard = @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard";
        /// <summary>
        /// Source address for the storage-power entry, passed as its sourceUrl argument.
        /// </summary>
        const string MsNvme = "https://learn.microsoft.com/en-us/windows-hardware/design/component-guidelines/power-management-for-storage-hardware-devices-nvme";

        /// <summary>
        /// Factory for one catalog entry. It fills every descriptive field and turns the params
        /// array into a list. Entries built with no operations (boost, unpark, minState, msi) start
        /// with an empty, growable Ops list that later code appends to. Blocked, Hidden,
        /// Recommended and Caution are not set here; Build adjusts them after each call.
        /// </summary>
        static Tweak T(string id, string category, string title, string summary,
                   Impact impact, Risk risk, bool reboot, string effect,
                   string tradeOff, string sourceName, string sourceUrl, params Op[] ops)
        {
            // ToList builds a new List from the ops array, so later AddRange or Add calls on Ops
            // extend that list rather than the fixed-size params array.
            return new Tweak
            {
                Id = id, Category = category, Title = title, Summary = summary,
                Impact = impact, Risk = risk, Reboot = reboot, Effect = effect,
                TradeOff = tradeOff, SourceName = sourceName, SourceUrl = sourceUrl,
                Ops = ops.ToList()
            };
        }

        /// <summary>
        /// CPU speed and parking settings are stored per efficiency class. Writing only
        /// class 0 leaves P-cores capped on hybrid Intel CPUs, so these write to every
        /// class the CPU has. Nothing is written for a class that has no value of its
        /// own, which only happens on non-hybrid CPUs, where class 0 already covers it.
        /// </summary>
        static IEnumerable<Op> PerClass(SystemInfo info, string label, Guid setting, uint value)
        {
            // One pass per efficiency class reported in SystemInfo. If EfficiencyClasses is 0,
            // nothing is yielded and the tweak gets no power operations from this call. Because
            // this is an iterator, the loop body, including the scheme reads, runs only when the
            // caller enumerates it. Build does that at once through AddRange.
            for (var idx = 0; idx < info.EfficiencyClasses; idx++)
            {
                // Power.ForClass derives the class-specific setting identifier from the base
                // setting and the class index. Class 0 goes through the same call.
                var sub = Power.ForClass(setting, idx);
                // Class 0 is always written. For each higher class the active scheme is read
                // first, and a null result, meaning no stored value for that class, skips it.
                // Example: with EfficiencyClasses = 2 and a value present for class 1, two ops
                // come out; with no value for class 1, only the class 0 op does.
                // Power.ActiveScheme is called again for every higher class.
                if (idx > 0 && Power.Read(Power.ActiveScheme(), Power.SubProcessor, sub) == null)
                    continue;
                // Only classes above 0 get a suffix, so class 1 reads "Energy performance
                // preference (core class 1)" while the class 0 op keeps the plain label.
                yield return new PowerOp(idx == 0 ? label : label + " (core class " + idx + ")",
                    Power.SubProcessor, sub, value);
            }
        }

        /// <summary>
        /// The frame rate a cap should target for a display of the given refresh rate:
        /// at least 3 FPS below the refresh rate, so G-SYNC and FreeSync stay engaged.
        /// </summary>
        public static uint FrameCap(int hz)
        {
            // A non-positive refresh rate yields 0. This includes the 0 that Build uses when no
            // display was found, and Build then blocks the frame cap entry.
            if (hz <= 0) return 0;
            // Takes the smaller of hz - 3 and floor(hz * 3600 / (hz + 3600)), then raises it to at
            // least 1. At 144 Hz, floor(518400 / 3744) = 138 against 141, giving 138. At 60 Hz, 59
            // against 57 gives 57. At 240 Hz, 225 against 237 gives 225. At 1 Hz the minimum is
            // -2, and Math.Max lifts it to 1 before the cast, so the uint conversion never
            // receives a negative number.
            return (uint)Math.Max(1, Math.Min(hz - 3, (int)Math.Floor(hz * 3600.0 / (hz + 3600))));
        }

        /// <summary>
        /// Shared gate for every NvOp entry. With no matching GPU the tweak is both blocked and
        /// hidden. With a matching GPU but no NvDrs driver API, it stays visible but blocked with a
        /// reason. It only sets fields, so it must run after T and before any check that reads
        /// Blocked, as the frame cap check does.
        /// </summary>
        static void Nvidia(Tweak t, SystemInfo info)
        {
            if (!info.HasNvidia)
            {
                // Both flags are set and the method returns early, so the driver API check below
                // never overwrites this reason.
                t.Blocked = "Needs an NVIDIA GPU.";
                t.Hidden = true;
                return;
            }
            // Hidden is left untouched here, so the user sees the entry together with the reason
            // it can't apply.
            if (!NvDrs.Available)
                t.Blocked = "The NVIDIA driver API is not available.";
        }

        /// <summary>
        /// Assembles every entry in display order, from info plus live system state: the active
        /// power scheme and one boot setting. Each entry's gating is decided in the statements
        /// right after it is created. Entries that need no gating are created and added in a single
        /// expression.
        /// </summary>
        public static List<Tweak> Build(SystemInfo info)
        {
            var all = new List<Tweak>();
            // An OsBuild of 0 counts as Windows 11, so a build that couldn't be read does not
            // block the entries gated on it. 22000 is the first Windows 11 build number.
            var windows11 = info.OsBuild == 0 || info.OsBuild >= 22000;
            // MainGpu may be null. The hags and msi entries both test for null before reading
            // Discrete or PnpId.
            var gpu = info.MainGpu;

            // ---- Instant CPU boost: sets the CPU's energy preference to performance.
            // CPPC hardware honors it immediately, which shortens the ramp to full clocks.
            var boost = T("cpu-response", Cat.Latency, "Instant CPU Boost",
                "Tells the CPU to favor speed over power and boost aggressively.",
                Impact.Moderate, Risk.Safe, false,
                "A setting of 0 tells CPPC hardware to favor performance outright, which shortens "
                + "the ramp to full clocks in bursty game threads. Proof Lab's wake latency test can "
                + "show it.",
                "More power and heat at light load. Battery behavior is untouched.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/options-for-perf-state-engine-perfenergypreference");
            // Energy preference goes through PerClass, so on hybrid CPUs every class that has its
            // own value gets 0, not only class 0.
            boost.Ops.AddRange(PerClass(info, "Energy performance preference", Power.Epp, 0));
            // Boost mode is a single write to the processor subgroup and is not repeated per
            // class.
            boost.Ops.Add(new PowerOp("Boost mode (aggressive)", Power.SubProcessor, Power.BoostMode, 2));
            all.Add(boost);

            // ---- Core unparking: stop Windows parking the cores that would run game
            // threads. On a hybrid CPU the setting has to be written to the P-core class,
            // writing the group-wide setting leaves P-cores on their defaults.
            var unpark = T("core-parking", Cat.Latency, info.Hybrid ? "Keep P-Cores Unparked" : "Keep Cores Unparked",
                info.Hybrid
                    ? "Keeps performance cores awake. E-cores are left to Windows on purpose."
                    : "Stops Windows putting cores to sleep between bursts of load.",
                Impact.Minor, Risk.Safe, false,
                "A value of 100% turns the parking algorithm off for these cores, removing the "
                + "wake penalty when a thread lands on a parked core. Proof Lab's wake latency test "
                + "shows the result.",
                "Slightly higher idle power.",
                "Microsoft Learn",
                "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/options-for-core-parking-cpmincores");
            // Exactly one op is added either way, with a value of 100. Hybrid CPUs write MinCores
            // for class 1 through ForClass, and other CPUs write the base MinCores setting.
            unpark.Ops.Add(info.Hybrid
                ? new PowerOp("Minimum unparked P-cores", Power.SubProcessor,
                    Power.ForClass(Power.MinCores, 1), 100)
                : new PowerOp("Minimum unparked cores", Power.SubProcessor, Power.MinCores, 100));
            all.Add(unpark);

            // ---- Minimum CPU state: stops the request ramping away during light load.
            var minState = T("min-state", Cat.Latency, "Minimum CPU State 100%",
                "Stops Windows lowering the requested CPU clock at light load.",
                Impact.Minor, Risk.Moderate, false,
                "Removes the frequency ramp after a quiet moment. With Instant CPU Boost on, most "
                + "of this gain is already captured.",
                "Higher idle clocks, power and heat.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/configure-processor-power-management-options");
            // Same per-class spread as Instant CPU Boost, writing 100 to each class that has its
            // own value.
            minState.Ops.AddRange(PerClass(info, "Minimum processor state", Power.MinState, 100));
            minState.Recommended = false;   // heat and Raptor Lake instability
            all.Add(minState);

            // Dual-CCD X3D CPUs need core parking left to the V-Cache driver.
            if (info.DualCcdX3D)
            {
                // The chained assignment gives all three CPU entries the same reason. boost and
                // unpark were already added to the list, and this changes those same objects.
                // Recommended and Caution are left alone, so minState can carry both this block
                // and the caution set just below.
                unpark.Blocked = minState.Blocked = boost.Blocked =
                    "Blocked on dual-CCD X3D CPUs. AMD's V-Cache driver relies on core parking under the Balanced plan to keep games on the cache cores.";
            }

            // Recommended off, but the reason is specific. Anyone can override it.
            if (info.RaptorLakeDesktop)
                minState.Caution = "Not recommended on 13th and 14th gen Intel. Intel's 0x12F microcode targets long stretches of low-activity running, and this keeps clocks and voltage up during exactly that.";

            // ---- Storage idle timeouts.
            all.Add(T("storage-power", Cat.Latency, "Storage Power Saving Off",
                "Stops NVMe, SATA and hard drives dropping into low-power states.",
                Impact.Minor, Risk.Safe, false,
                "Microsoft documents these idle timeouts. A sleeping SSD takes milliseconds to wake, "
                + "and a parked hard disk can stall a game for seconds while it spins up. This "
                + "matters most for games loading assets as you play.",
                "Slightly higher idle power when plugged in. Battery behavior is untouched.",
                "Microsoft Learn",
                MsNvme,
                new PowerOp("Turn off hard disk after", Power.SubDisk, Power.DiskIdle, 0),
                new PowerOp("Primary NVMe idle timeout", Power.SubDisk, Power.NvmeIdlePrimary, 0),
                new PowerOp("Secondary NVMe idle timeout", Power.SubDisk, Power.NvmeIdleSecondary, 0),
                new PowerOp("AHCI link power management (active)", Power.SubDisk, Power.AhciLink, 0)));

            // ---- PCIe link power: GPU, NVMe and capture cards between transfers.
            all.Add(T("aspm", Cat.Latency, "PCIe Link Power Saving Off",
                "Stops PCIe links dropping into low-power states between transfers.",
                Impact.Micro, Risk.Safe, false,
                "Removes link wake delay, which is measured in microseconds. A GPU under load keeps "
                + "its link active anyway, so this mainly affects NVMe and network devices.",
                "Slightly higher idle power.",
                "Red Hat", "https://docs.redhat.com/en/documentation/red_hat_enterprise_linux/7/html/power_management_guide/aspm",
                new PowerOp("PCI Express link state power management", Power.SubPcie, Power.Aspm, 0)));

            // ---- Mouse acceleration.
            all.Add(T("mouse-accel", Cat.Latency, "Mouse Acceleration Off",
                "Removes Enhance Pointer Precision for 1:1 mouse movement.",
                Impact.Consistency, Risk.Safe, false,
                "Makes the same hand movement always travel the same distance, which helps aim. It "
                + "doesn't make input arrive sooner, and games using raw input already bypass it.",
                "Your desktop cursor may feel different at first. Takes effect at your next sign-in.",
                "ElevenForum", "https://www.elevenforum.com/t/turn-on-or-off-enhance-pointer-precision-in-windows-11.7327/",
                new RegStrOp(@"HKCU\Control Panel\Mouse", "MouseSpeed", "0", "1"),
                new RegStrOp(@"HKCU\Control Panel\Mouse", "MouseThreshold1", "0", "6"),
                new RegStrOp(@"HKCU\Control Panel\Mouse", "MouseThreshold2", "0", "10")));

            // ---- NVIDIA. All of these need an NVIDIA GPU.
            var lowLatency = T("nv-low-latency", Cat.Latency, "NVIDIA Low Latency Mode",
                "Caps the render queue at one frame instead of up to three.",
                Impact.Moderate, Risk.Safe, false,
                "NVIDIA says low latency modes help most when GPU-bound at roughly 60 to 100 FPS, "
                + "in DX9 and DX11. In DX12 and Vulkan the game controls the queue, and games with "
                + "Reflex use Reflex instead, which is stronger. The even stronger Ultra option can "
                + "only be set in the NVIDIA Control Panel.",
                "Can cost a little frame rate and consistency when a game is CPU-limited.",
                "NVIDIA", "https://www.nvidia.com/en-us/geforce/news/gamescom-2019-game-ready-driver/",
                new NvOp("Maximum pre-rendered frames", 8102046u, 1u));
            // The gate runs after creation, and the entry is added to the list whether or not it
            // ends up hidden.
            Nvidia(lowLatency, info);
            all.Add(lowLatency);

            var vsync = T("nv-vsync", Cat.Latency, "NVIDIA V-Sync Forced Off",
                "Stops V-Sync back pressure, at the cost of possible tearing.",
                Impact.Moderate, Risk.Moderate, false,
                "NVIDIA's latency guide says V-Sync causes back pressure from the display that "
                + "reverberates through the whole system, and recommends turning it off if you can "
                + "tolerate tearing.",
                "Screen tearing. On a G-SYNC monitor, NVIDIA recommends keeping V-Sync on with "
                + "Reflex instead, so leave this off there.",
                "NVIDIA", "https://www.nvidia.com/en-us/geforce/guides/system-latency-optimization-guide/",
                new NvOp("Vertical Sync (force off)", 11041231u, 138504007u));
            // Left out of the recommended set. Its trade-off text points users to the frame cap
            // pairing instead.
            vsync.Recommended = false;
            Nvidia(vsync, info);
            all.Add(vsync);

            // Exclusive fullscreen games default to a lower refresh rate than the display can do.
            var refresh = T("nv-refresh", Cat.Latency, "NVIDIA Highest Refresh Rate",
                "Stops fullscreen games picking a lower refresh rate than your monitor's best.",
                Impact.Minor, Risk.Safe, false,
                "Sets Preferred refresh rate to Highest available. It matters for exclusive "
                + "fullscreen games that default to a lower rate. Refresh rate directly sets how "
                + "soon a finished frame reaches your eyes.",
                "None known.",
                "NVIDIA", "https://www.nvidia.com/en-us/geforce/guides/system-latency-optimization-guide/",
                new NvOp("Preferred refresh rate (highest available)",
                    6600001u, 1u));
            Nvidia(refresh, info);
            all.Add(refresh);

            // ---- Frame cap for G-SYNC and FreeSync. Derived from the display, not a fixed number.
            var display = info.Displays.FirstOrDefault(d => d.Primary) ?? info.Displays.FirstOrDefault();
            // Prefers the primary display, falls back to the first one listed, and uses 0 Hz when
            // the list is empty. MaxHz is the display's highest reported rate.
            var hz = display == null ? 0 : display.MaxHz;
            // cap is computed before the entry so the same number appears in the effect text and
            // as the NvOp value. A 165 Hz display gives floor(594000 / 3765) = 157 against 162, so
            // the cap is 157 FPS.
            var cap = FrameCap(hz);
            // The effect text embeds cap and hz at build time, so the wording is specific to this
            // PC's main display.
            var frameCap = T("nv-frame-cap", Cat.Latency, "NVIDIA Frame Cap for G-SYNC",
                "Keeps FPS just under your refresh rate, so G-SYNC and FreeSync never hit the V-Sync ceiling.",
                Impact.Consistency, Risk.Moderate, false,
                "Blur Busters' G-SYNC 101 tests found the lowest input lag without tearing came from "
                + "G-SYNC with V-Sync on and a cap at least 3 FPS under the refresh rate. This sets "
                + "NVIDIA's Max Frame Rate to " + cap + " FPS for your " + hz + " Hz display, the "
                + "margin NVIDIA Reflex is observed to use. Games with Reflex already cap themselves.",
                "Only for G-SYNC or FreeSync monitors. Without one it just lowers your top frame "
                + "rate. It applies to every game. Pair it with V-Sync on in the NVIDIA Control "
                + "Panel, as Blur Busters recommends, rather than NVIDIA V-Sync Forced Off.",
                "Blur Busters", "https://blurbusters.com/gsync/gsync101-input-lag-tests-and-settings/14/",
                new NvOp("Max Frame Rate (FPS)", 277041154u, cap));
            frameCap.Recommended = false;   // only worth it on a G-SYNC or FreeSync monitor
            // Nvidia runs first, and the refresh-rate check below fills Blocked only while it is
            // still null, so a missing GPU or driver API keeps its own message. Any rate under 60
            // Hz blocks the entry, including the 0 used when there is no display. At exactly 60 Hz
            // the cap of 57 is allowed.
            Nvidia(frameCap, info);
            if (frameCap.Blocked == null && hz < 60)
                frameCap.Blocked = "Couldn't read this display's refresh rate.";
            all.Add(frameCap);

            // ---- Flip Model for windowed games (DX10/11 only). Documented by Microsoft.
            var flip = T("windowed-flip", Cat.Latency, "Flip Model for Windowed Games",
                "Moves DX10 and DX11 borderless games off the older, slower blt path.",
                Impact.Moderate, Risk.Safe, false,
                "Microsoft documents lower frame latency, plus Auto HDR and VRR support. It only "
                + "touches DX10/11 windowed and borderless games, so DX12, Vulkan and exclusive "
                + "fullscreen are unchanged.",
                "None known. Restart a running game to pick it up.",
                "Microsoft Support", "https://support.microsoft.com/en-us/topic/3f006843-2c7e-4ed0-9a5e-f9389e535952",
                new RegTokenOp(Dx, "DirectXUserGlobalSettings", "SwapEffectUpgradeEnable", "1"));
            // Blocked but still visible on builds before Windows 11, unlike the widgets entry,
            // which is also hidden.
            if (!windows11) flip.Blocked = "Needs Windows 11.";
            all.Add(flip);

            // ---- VBS and the hypervisor: the two largest OS-level FPS levers on Win11.
            var vbs = T("vbs-off", Cat.Kernel, "Memory Integrity and VBS Off",
                "Turns off the virtualization-based protection that sits under Windows.",
                Impact.Major, Risk.Intrusive, true,
                "Microsoft itself names Memory Integrity as a gaming performance cost on Windows 11. "
                + "This is the largest OS-level FPS gain on PCs where it was running.",
                "Weakens kernel protection against malware. FACEIT lists IOMMU with VBS as a "
                + "requirement, and Riot Vanguard can require Memory Integrity, so those games may "
                + "refuse to start until you turn this back.",
                "Microsoft guidance via BetaNews", "https://betanews.com/2022/10/07/microsoft-says-that-gamers-can-boost-performance-by-lowering-windows-11-security-settings",
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
                    "Enabled", 0, 1, hasDefault: true),
                new RegOp(DeviceGuard, "EnableVirtualizationBasedSecurity", 0, 1, hasDefault: true));
            // Left out of the recommended set. This and hypervisor are the only entries here rated
            // Risk.Intrusive, and both need a reboot.
            vbs.Recommended = false;
            all.Add(vbs);

            // The BcdSetOp receives a condition delegate built from Guard.Sandbox and
            // info.HypervisorPresent. Because it is a lambda, those values are read whenever
            // BcdSetOp invokes it, not at this point.
            var hypervisor = T("hypervisor-off", Cat.Kernel, "Windows Hypervisor Off",
                "Boots Windows directly on the hardware, not on a hypervisor.",
                Impact.Moderate, Risk.Intrusive, true,
                "Part of the same Microsoft gaming guidance, which names Virtual Machine Platform. "
                + "It removes the virtualization layer under the OS.",
                "WSL2, Hyper-V, Docker Desktop, Windows Sandbox and Android emulators stop working "
                + "until you turn this back.",
                "Microsoft guidance via BetaNews", "https://betanews.com/2022/10/07/microsoft-says-that-gamers-can-boost-performance-by-lowering-windows-11-security-settings",
                new BcdSetOp("hypervisorlaunchtype", "off", () => !Guard.Sandbox && !info.HypervisorPresent));
            hypervisor.Recommended = false;
            all.Add(hypervisor);

            // ---- Game Mode. Windows' own game optimizer, on by default on Windows 11.
            // Dual-CCD X3D relies on Game Bar detection, and the driver says games run
            // slower without it. Shown as a warning, not hidden, in case it regresses elsewhere.
            all.Add(T("game-mode", Cat.Fps, "Windows Game Mode",
                "Holds back Windows Update installs and restart prompts while you play.",
                Impact.Minor, Risk.Safe, false,
                "Microsoft says it helps achieve a more stable frame rate, depending on the game and "
                + "system. This is the Windows default. Dual-CCD X3D CPUs also rely on Game Bar "
                + "detection.",
                "Occasional reports of it hurting specific games. If one misbehaves, test it in Proof Lab.",
                "Xbox Support", "https://support.xbox.com/en-US/help/games-apps/game-setup-and-play/use-game-mode-gaming-on-pc",
                new RegOp(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, hasDefault: true),
                new RegOp(@"HKCU\Software\Microsoft\GameBar", "AllowAutoGameMode", 1, hasDefault: true)));

            // ---- Best Performance power mode. Settings, System, Power.
            var power = T("power-mode", Cat.Fps, "Best Performance Power Mode",
                "Sets Windows' power mode to Best performance while plugged in.",
                info.Laptop ? Impact.Moderate : Impact.Minor, Risk.Safe, false,
                "Microsoft's documented power mode, the same setting as Settings, System, Power. "
                + "Windows biases clocks and power toward performance in this mode, and PC makers "
                + "can tune what it does on their hardware, so laptops usually gain the most.",
                "More power and heat while plugged in. Battery behavior is untouched, and Windows "
                + "can still step in, for example in battery saver.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows/win32/api/powrprof/nf-powrprof-powersetuserconfiguredacpowermode",
                new PowerModeOp());
            // On builds before Windows 11, or when PowerModeOp reports no support, the entry is
            // blocked and hidden. Otherwise, a non-Balanced active plan blocks it but keeps it
            // visible. When Guard.Sandbox is true, the scheme is never read and the entry stays
            // unblocked.
            if (!windows11 || !PowerModeOp.Supported)
            {
                power.Blocked = "Needs Windows 11.";
                power.Hidden = true;
            }
            else if (!Guard.Sandbox && Power.ActiveScheme() != Power.Balanced)
            {
                // Power modes only take effect on the Balanced plan. Shown anyway,
                // because the plan's own settings still apply.
                power.Blocked = "Power modes only apply with the Balanced power plan, and this PC "
                    + "uses a different plan. The plan's own settings, like Instant CPU Boost, still apply.";
            }
            all.Add(power);

            // ---- Background recording off. Games with Game Bar get a continuous
            // capture and encode workload. Microsoft lists this as a real fix.
            var dvr = T("game-dvr", Cat.Fps, "Background Recording Off",
                "Stops Windows continuously recording gameplay into a replay buffer.",
                Impact.Minor, Risk.Safe, false,
                "Removes a constant capture and encode workload while you play. Only helps if recording "
                + "was on. Microsoft lists it as a fix for Game Bar performance problems.",
                "Game Bar's \"record that\" instant replay stops working. Manual recording still works.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/troubleshoot/microsoftteams/teams-on-windows/performance-affected-when-teams-remembered-as-game",
                new RegOp(@"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, hasDefault: true),
                new RegOp(@"HKCU\System\GameConfigStore", "GameDVR_Enabled", 0, 1, hasDefault: true));
            // On dual-CCD X3D CPUs this entry is not blocked. It is only dropped from the
            // recommended set and given a caution, so it can still be applied by hand.
            if (info.DualCcdX3D)
            {
                dvr.Recommended = false;
                dvr.Caution = "AMD's V-Cache driver relies on Game Bar to detect games on this CPU, so this is left out of one-click.";
            }
            all.Add(dvr);

            // ---- Hardware GPU scheduling. Big FPS gain when frame generation is on.
            // Nixxes says it is a requirement for Frame Generation, so it is shown as one.
            var hags = T("hags", Cat.Fps, "Hardware GPU Scheduling",
                "Lets the GPU manage its own memory scheduling.",
                Impact.Enabler, Risk.Safe, true,
                "Required for DLSS Frame Generation, which is where the real FPS gain comes from. "
                + "On its own, independent tests show little FPS change, so treat this as a "
                + "requirement rather than a boost.",
                "Reported to use slightly more VRAM, which matters on cards with 8 GB or less.",
                "Nixxes Support", "https://support.nixxes.com/hc/en-us/articles/48432027293971-How-to-use-DLSS-Frame-Generation",
                new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1, hasDefault: true));
            // The checks form one else-if chain, so only the first failing reason is shown, in
            // this order: no GPU or a non-discrete one, an explicit false from HagsSupported, then
            // a known build below 19041. An OsBuild of 0 passes the build check, matching the
            // windows11 rule above.
            if (gpu == null || !gpu.Discrete) hags.Blocked = "Needs a discrete GPU.";
            else if (info.HagsSupported == false)
                hags.Blocked = "This GPU or driver doesn't support hardware scheduling, so the setting would do nothing.";
            else if (info.OsBuild != 0 && info.OsBuild < 19041)
                hags.Blocked = "Needs Windows 10 version 2004 or newer.";
            all.Add(hags);

            // ---- MSI mode for the GPU.
            var msi = T("gpu-msi", Cat.Kernel, "GPU MSI Mode",
                "Signals the CPU with in-band messages, not a shared legacy interrupt line.",
                Impact.Minor, Risk.Moderate, true,
                "Avoids interrupt-line sharing. Modern drivers usually enable this already, so here "
                + "it acts as a check and repair. A driver update can reset it.",
                "Needs a restart. Only offered when the GPU itself reports MSI support.",
                "Microsoft Learn",
                "https://learn.microsoft.com/windows-hardware/drivers/kernel/enabling-message-signaled-interrupts-in-the-registry");
            // The MSI op is attached only for a discrete GPU, with the key path built from the
            // GPU's PnpId under the Enum tree. Otherwise the entry keeps an empty Ops list and is
            // blocked.
            if (gpu != null && gpu.Discrete)
                msi.Ops.Add(new RegOp(@"HKLM\SYSTEM\CurrentControlSet\Enum\" + gpu.PnpId
                    + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties",
                    "MSISupported", 1));
            else
                msi.Blocked = "Needs a discrete GPU.";
            // This runs after the if/else, so a false MsiCapable replaces any earlier reason,
            // including "Needs a discrete GPU". It also blocks a discrete GPU whose op was already
            // attached. Only a false value blocks here.
            if (info.MsiCapable == false) msi.Blocked = "This GPU doesn't report MSI support.";
            all.Add(msi);

            // ---- Variable refresh rate. Matters only where Windows itself restricts VRR.
            var vrr = T("vrr", Cat.Fps, "Variable Refresh Rate for Games",
                "Lets G-SYNC and FreeSync work in more DirectX games.",
                Impact.Consistency, Risk.Safe, false,
                "Microsoft documents variable refresh rate support on compatible displays. It smooths "
                + "frame delivery and removes tearing, rather than raising FPS. It does nothing "
                + "without a VRR monitor.",
                "None known. Turn it off for a specific app if you see flicker there.",
                "Microsoft Support", "https://support.microsoft.com/en-gb/windows/hardware/display-graphics/optimizations-for-windowed-games-in-windows-11",
                new RegTokenOp(Dx, "DirectXUserGlobalSettings", "VRROptimizeEnable", "1"));
            // Same rule as flip: blocked on builds before Windows 11, but still visible.
            if (!windows11) vrr.Blocked = "Needs Windows 11.";
            all.Add(vrr);

            // ---- Fault tolerant heap. Fixes apps Windows has already learned to fear.
            var fth = T("fth", Cat.Fps, "Fault Tolerant Heap Off",
                "Stops Windows applying crash workarounds to apps that crash repeatedly.",
                Impact.Minor, Risk.Moderate, true,
                "Microsoft documents this switch. It only helps if Windows has already applied a "
                + "workaround to a game after repeated crashes, which is common with heavily modded games.",
                "An app that crashes may crash more often, because Windows stops masking the problem.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows/win32/win7appqual/fault-tolerant-heap",
                new RegOp(@"HKLM\SOFTWARE\Microsoft\FTH", "Enabled", 0, 1, hasDefault: true));
            // Left out of the recommended set. The entry is still listed and can be applied by
            // hand.
            fth.Recommended = false;
            all.Add(fth);

            // ---- Forced platform clock. Only shown when the boot setting is present;
            // if it can't be read, the tweak stays hidden.
            var hpet = T("hpet-repair", Cat.Kernel, "Remove Forced Platform Clock",
                "Another tool forced Windows to use a slow timer for every time read.",
                Impact.Moderate, Risk.Safe, true,
                "With this flag set, QueryPerformanceCounter uses the platform timer instead of the "
                + "CPU's fast TSC. Games read the clock constantly. Proof Lab's timer read test "
                + "shows the exact cost on this PC.",
                "None. Removing the flag returns Windows to its default clock selection.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows/win32/sysinfo/acquiring-high-resolution-time-stamps",
                new BcdDeleteOp("useplatformclock"));
            // The entry is shown only when Bcd.Read returns a value for useplatformclock. Null
            // means the flag is absent and there is nothing to remove. An
            // InvalidOperationException from the read also hides it, while any other exception
            // type propagates out of Build.
            try { hpet.Hidden = Bcd.Read("useplatformclock") == null; }
            catch (InvalidOperationException) { hpet.Hidden = true; }
            all.Add(hpet);

            // ---- NIC interrupt moderation. Microsoft and Intel both say to turn this off
            // for the lowest latency. The gain is microseconds, so it is measurable with
            // Proof Lab's interrupt latency test and not a source of ping.
            var im = T("nic-moderation", Cat.Network, "NIC Interrupt Moderation Off",
                "Makes the network card signal each packet instead of batching them.",
                Impact.Micro, Risk.Moderate, false,
                "Microsoft and Intel both recommend this for the lowest latency. The saving is "
                + "microseconds on your PC, not milliseconds of ping. It cannot shorten the route "
                + "to the server.",
                "Uses more CPU under heavy network traffic. The adapter restarts, so the connection drops for a few seconds.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows-server/networking/technologies/network-subsystem/net-sub-performance-tuning-nics",
                new NicOp("Interrupt Moderation", new[] { "*InterruptModeration" }, "0", "1"));
            // Left out of the recommended set. Its trade-off text notes that applying it restarts
            // the adapter.
            im.Recommended = false;
            all.Add(im);

            // ---- Energy Efficient Ethernet. Saves idle power at a small latency cost.
            // The wake time is microseconds, so this is measurable with Proof Lab's
            // interrupt latency test, not ping. Recommended off.
            var eee = T("nic-eee", Cat.Network, "Energy Efficient Ethernet Off",
                "Stops the Ethernet link dozing between packets.",
                Impact.Micro, Risk.Moderate, false,
                "The IEEE 802.3az task force notes that EEE adds latency because the link must wake "
                + "before sending. The wake time is microseconds, so this removes a small, real delay.",
                "Slightly higher idle power. The adapter restarts, so the connection drops for a few seconds.",
                "IEEE 802.3", "https://www.ieee802.org/3/maint/public/joint_bennett_1_0708.pdf",
                new NicOp("Energy Efficient Ethernet", new[]
                {
                    "*EEE", "EEE", "AdvancedEEE", "EnableGreenEthernet", "GigaLite"
                }, "0", "1"));
            // Same defaults as interrupt moderation. This NicOp gets several candidate property
            // names, all sharing the same "0" and "1" values.
            eee.Recommended = false;
            all.Add(eee);

            // ---- Sticky Keys popups. Stops the shortcut dialogs that fire when a game
            // uses Shift a lot and throw you out of a match. No FPS effect.
            all.Add(T("hotkeys", Cat.Windows, "Sticky Keys Popups Off",
                "Stops Shift-mashing popups that throw you out of a game.",
                Impact.Consistency, Risk.Safe, false,
                "Microsoft's article on disabling shortcut keys in games warns that using Shift as a "
                + "game button can trigger the Sticky Keys shortcut by accident. This removes the "
                + "Sticky, Filter and Toggle Keys hotkeys. The features stay available in Settings.",
                "If you use these accessibility shortcuts, leave this off. Takes effect at your next sign-in.",
                "Microsoft Learn", "https://learn.microsoft.com/en-gb/windows/win32/dxtecharts/disabling-shortcut-keys-in-games",
                new FlagBitOp(@"HKCU\Control Panel\Accessibility\StickyKeys", "Flags", 4, 0x1FE),
                new FlagBitOp(@"HKCU\Control Panel\Accessibility\Keyboard Response", "Flags", 4, 0x7E),
                new FlagBitOp(@"HKCU\Control Panel\Accessibility\ToggleKeys", "Flags", 4, 0x3E)));

            // ---- Background Store apps. Removes real background work, not just timer noise.
            var bg = T("background-apps", Cat.Windows, "Background Apps Off",
                "Stops Store apps running when you aren't using them.",
                Impact.Minor, Risk.Moderate, false,
                "Removes real background processes. The gain is memory and idle CPU, which matters "
                + "most on PCs with 16 GB or less. On a high-end PC, expect no FPS change.",
                "Store apps such as Mail, Calendar and Phone Link stop updating and notifying until you open them.",
                "ElevenForum", "https://elevenforum.com/t/enable-or-disable-background-apps-in-windows-11.923/",
                new RegOp(@"HKCU\Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications",
                    "GlobalUserDisabled", 1, hasDefault: true),
                new RegOp(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BackgroundAppGlobalToggle", 0, hasDefault: true));
            // Off because it kills real apps, not because the gain is uncertain.
            bg.Recommended = false;
            all.Add(bg);

            // ---- Widgets. A documented Microsoft policy.
            var widgets = T("widgets", Cat.Windows, "Widgets Off",
                "Removes the Widgets board and its background processes.",
                Impact.Minor, Risk.Safe, false,
                "A documented Microsoft policy that applies to the entire widgets experience. It "
                + "frees the memory Widgets and its web view processes use. Expect no FPS change on "
                + "a high-end PC.",
                "The Widgets board and taskbar weather disappear.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-newsandinterests",
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0, hasDefault: true));
            widgets.Recommended = false;
            // On builds before Windows 11 this entry is blocked and hidden together, unlike flip
            // and vrr, which stay visible.
            if (!windows11) { widgets.Blocked = "Needs Windows 11."; widgets.Hidden = true; }
            all.Add(widgets);

            // ---- Edge background work. Documented by Microsoft. Hidden on a PC without
            // Edge, so there is no dead tweak to un-hide.
            var edge = T("edge-background", Cat.Windows, "Edge Background Mode Off",
                "Stops Edge running after you close it and starting at sign-in.",
                Impact.Minor, Risk.Safe, false,
                "Microsoft documents both policies. With them on, Edge processes can start at "
                + "sign-in and keep running after the last window closes. This stops those processes.",
                "Edge may open slightly slower.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/backgroundmodeenabled",
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0, hasDefault: true),
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0, hasDefault: true));
            // Without EdgeInstalled the entry is blocked and hidden. Recommended is set to false
            // on the next line in either case.
            if (!info.EdgeInstalled) { edge.Blocked = "Microsoft Edge isn't installed."; edge.Hidden = true; }
            edge.Recommended = false;
            all.Add(edge);

            // ---- Keep drivers out of Windows Update quality updates.
            var wu = T("wu-drivers", Cat.Windows, "Keep Windows Off Your Drivers",
                "Stops quality updates replacing your GPU driver.",
                Impact.Consistency, Risk.Moderate, false,
                "A documented Windows Update policy. It keeps driver packages out of quality updates, "
                + "so a driver you chose stays in place. Microsoft notes feature updates can still "
                + "install drivers.",
                "You take over driver updates. Microsoft recommends the default unless you manage drivers yourself.",
                "Microsoft Learn", "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-update",
                new RegOp(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                    "ExcludeWUDriversInQualityUpdate", 1, hasDefault: true));
            // Left out of the recommended set, since it hands driver updates over to the user.
            wu.Recommended = false;
            all.Add(wu);

            // Refresh runs once per tweak, only after every Blocked, Hidden, Recommended and
            // Caution assignment above. Each entry is therefore refreshed with its final gating.
            foreach (var t in all) t.Refresh();
            // The list keeps insertion order, so callers receive the entries in the order they
            // were added above.
            return all;
        }
    }
}
