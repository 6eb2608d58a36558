/*
 * Exercises the app's tweak, repair, cleaner, installer, licence, booster and audit code against
 * the running PC, writes a PASS/FAIL report, and returns 0 when nothing failed and 1 otherwise.
 * Run is the entry point and calls each check method in a fixed order; every check reports through
 * Check, which appends to the shared log and bumps the static passed and failed counters. Writes
 * are fenced by shared static switches: Guard.Sandbox is on for most of the run and lowered
 * briefly for probes, measurements and the guard's own test, Guard.Arm() scopes open individual
 * writes, and Power.ScratchScheme and Bcd.ScratchStore steer power-plan and boot-entry work to a
 * throwaway plan and an exported copy of the boot store. A RealSnapshot taken before the checks is
 * compared with one taken after them. The simulated-PC checks build SystemInfo values with Pc, Gpu
 * and BadPc and feed them to Catalog, Myths and Audit without touching hardware.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Tachyon
{
    // Runs every tweak against this PC and checks that undo returns the exact prior state.
    // Leaves Windows untouched afterwards: power plan, boot entry, registry settings and
    // sign-in tasks are snapshotted again at the end and must match.
    public static class SelfTest
    {
        /// <summary>
        /// Report text built up by Line and Check across the whole run; Run writes it to reportPath
        /// in one go after its cleanup, so the report also exists when a check threw, as long as
        /// Run reaches its end.
        /// </summary>
        private static readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Bumped only by Check; Run turns failed into its exit code and prints both in the closing
        /// RESULT line.
        /// </summary>
        private static int passed, failed;

        /// <summary>
        /// Adds a bare report line without touching the counters; used for blank separators,
        /// headings and the dumps of what was found on this PC.
        /// </summary>
        private static void Line(string text) { log.AppendLine(text); }

        /// <summary>
        /// Records one verdict: a true ok counts as passed, anything else as failed, and the line
        /// starts with a fixed-width PASS or FAIL. The detail is appended only when non-empty, so
        /// Check("Probe found a GPU", false, "0 adapters") writes "FAIL  Probe found a GPU  -- 0
        /// adapters", while an empty detail leaves just the name.
        /// </summary>
        private static void Check(string name, bool ok, string detail = "")
        {
            if (ok) passed++; else failed++;
            Line((ok ? "PASS  " : "FAIL  ") + name + (detail.Length > 0 ? "  -- " + detail : ""));
        }

        /// <summary>
        /// Order matters here: the guard test runs before anything is set up, the before snapshot
        /// is read with the sandbox briefly off, the scratch power plan and the boot-store export
        /// must exist before Catalog.Build and any tweak runs, and both overrides are cleared again
        /// before the after snapshot. The return value is the process exit code: 0 when every check
        /// passed, 1 otherwise.
        /// </summary>
        public static int Run(string reportPath)
        {
            // Sandbox goes on before anything can write, and Store.Reset empties the backups so
            // the backup checks in RoundTrip and the repair tests start from an empty store rather
            // than whatever the app recorded earlier.
            Guard.Sandbox = true;
            Store.Reset();
            // Guid.Empty marks that no scratch plan exists yet, so the finally block deletes a
            // plan only when CreateScratch actually returned one.
            Guid scratch = Guid.Empty;
            // Export target for the boot store copy; the finally block deletes it together with
            // .LOG, .LOG1 and .LOG2 files of the same name.
            var scratchFile = Path.Combine(Sys.DataDir, "scratch.bcd");
            try
            {
                GuardBlocksWrites();
                Guard.Sandbox = false;            // read-only probing and the before snapshot
                // Taken before the scratch plan and the boot copy exist, so it reflects the
                // machine's own active plan and boot entry; the RealSnapshot.Take at the end has
                // to produce identical text.
                var before = RealSnapshot.Take();
                Guard.Sandbox = true;

                // ProbeReadOnly lowers and restores the sandbox itself; the SystemInfo it returns
                // feeds the catalog, the myths, the audit and several later checks.
                var info = ProbeReadOnly();

                // Stored in scratch at once so the finally block can delete the plan even if the
                // next lines throw. With Power.ScratchScheme set, the idle-state checks in
                // GraveyardFixes write through Power.ActiveScheme() to this plan rather than the
                // real one.
                scratch = Power.CreateScratch();
                Power.ScratchScheme = scratch;
                Line("Scratch power plan: " + scratch);

                // Exports the real boot store to scratchFile with a 20-second limit; the quotes
                // keep a data path containing spaces in one argument.
                var export = Sys.Run("bcdedit.exe", "/export \"" + scratchFile + "\"", 20000);
                Check("Exported BCD to a scratch copy", export.ExitCode == 0, export.Err.Trim());
                // Without a scratch copy the boot-entry tweaks have nowhere to write, so the run
                // stops here; the throw lands in the catch below as one failed check, and the
                // finally block still cleans up.
                if (export.ExitCode != 0) throw new InvalidOperationException("No scratch BCD, so stopping before any tweak runs.");
                // From here the boot-entry code is pointed at the exported copy rather than the
                // live store.
                Bcd.ScratchStore = scratchFile;

                // Only lists and checks driver setting names and writes nothing; it returns at
                // once on a PC without that driver.
                NvidiaNames(info);
                // The catalog is built once from the probed info and shared by the round trips and
                // by the later checks that look tweaks up by id.
                var tweaks = Catalog.Build(info);
                Line("");
                Line("Catalog: " + tweaks.Count + " tweaks");

                // Each tweak is applied and undone on its own, so a failed check in one is
                // reported and the loop carries on with the next.
                foreach (var t in tweaks) RoundTrip(t);

                // These checks reuse the same tweak objects, and each is written to leave settings
                // as it found them, because the final snapshot comparison covers the whole run.
                RegistryPreservesState(tweaks);
                SwitchingOff(tweaks);
                GraveyardFixes(info);
                RepairsAndBiosFindings(info);
                ScannedFixUndo(info);
                UndoGuard();
                StoreRecovery();

                // From here most checks don't use the catalog: firmware and latency readings,
                // installer, licence, cleaner, booster, game and audit logic, ending with
                // simulated PCs that need no hardware.
                FirmwareProbe(info);
                LatencyScanRuns();
                LogonTaskToggle();
                ClickSound();
                StartMenuInstall();
                LicenseKeys();
                MoreTweaks(info);
                StartupToggle();
                CleanerRules();
                CleanerDeletes();
                RealCleanerList();
                EfficiencyMode(tweaks);
                GameLibrary();
                GameWatching();
                FailureRollsBack();
                ComparisonLogic();
                MythsAndAudit(info);
                VendorNeutralReadings(info);
                Classification();
                SimulatedPcs();

                // Both overrides are cleared and the sandbox lowered so RealSnapshot.Take reads
                // the same real sources it read at the start, before either override existed; the
                // sandbox goes back on straight after.
                Power.ScratchScheme = null;
                Bcd.ScratchStore = null;
                Guard.Sandbox = false;
                Line("");
                // The detail is the before snapshot flattened to one line, so a failure shows
                // which values were expected.
                Check("Real settings unchanged after the whole run", before.Same(RealSnapshot.Take()), before.Summary());
                Guard.Sandbox = true;
            }
            catch (Exception error) { Check("Self-test finished without an exception", false, error.ToString()); }
            finally
            {
                // Runs on success, on the deliberate stop after a failed export and on any other
                // exception. The override is cleared before the plan is deleted so nothing still
                // names a plan that no longer exists.
                Power.ScratchScheme = null;
                // Still Guid.Empty means CreateScratch never returned, so there is no plan to
                // delete.
                if (scratch != Guid.Empty) Power.DeleteScratch(scratch);
                Bcd.ScratchStore = null;
                try
                {
                    // File.Delete does nothing for a file that isn't there, so a run that stopped
                    // before the export passes straight through; an IOException, such as a file
                    // still held open, is swallowed so the report still gets written.
                    File.Delete(scratchFile);
                    File.Delete(scratchFile + ".LOG");
                    File.Delete(scratchFile + ".LOG1");
                    File.Delete(scratchFile + ".LOG2");
                }
                catch (IOException) { }
                // Puts back the starting conditions: sandbox on, Reg.WipeSandbox run, and the
                // backup store emptied, so the test's own leftovers don't carry over.
                Guard.Sandbox = true;
                Reg.WipeSandbox();
                Store.Reset();
            }
            Line("");
            // For example 240 passed and 2 failed writes "RESULT: 240 passed, 2 failed", and the
            // method returns 1.
            Line("RESULT: " + passed + " passed, " + failed + " failed");
            // File.WriteAllText replaces any earlier report at the same path.
            File.WriteAllText(reportPath, log.ToString());
            return failed == 0 ? 0 : 1;
        }

        // The keyboard click: every take peaks at the same quiet level, starts and ends at
        // silence so it can't pop, stays short, and differs from the other takes.
        private static void ClickSound()
        {
            Line("");
            // 0.12 × 32767 = 3932.04, and the check allows one unit either side, so an integer
            // peak of 3932 or 3933 passes while 3931 or 3934 fails.
            double peakLevel = 3932.04;                   // 0.12 of full scale
            // Each flag starts true and is ANDed once per take, so a single bad take fails that
            // check for the whole set.
            bool level = true, starts = true, varies = true, shortEnough = true;
            var takes = new List<short[]>();
            // One sample array per take index, from 0 to Sound.Takes − 1, each holding raw 16-bit
            // samples.
            for (int n = 0; n < Sound.Takes; n++)
            {
                var sound = Sound.Click(n);
                // Widening to int before Math.Abs matters: Math.Abs on a short of −32768 throws
                // OverflowException, while as an int it is simply 32768.
                int peak = sound.Max(x => Math.Abs((int)x));
                level &= peak <= peakLevel + 1 && peak >= peakLevel - 1;
                // The first sample must be exactly zero; the last only has to be within 40 units,
                // about 0.12% of full scale.
                starts &= sound[0] == 0 && Math.Abs(sound[sound.Length - 1]) < 40;
                // Duration in milliseconds is samples × 1000 / Rate; at 44100 samples a second,
                // 2646 samples is exactly 60 ms and 2647 already fails.
                shortEnough &= sound.Length * 1000.0 / Sound.Rate <= 60;
                // Each new take is compared with every take before it, so all pairs are covered;
                // the take is added only after the comparison so it is never compared with itself.
                varies &= takes.All(t => !t.SequenceEqual(sound));
                takes.Add(sound);
            }
            // Average level across one take, to show it's much quieter than its peak.
            var first = takes[0];
            // Squares are taken as doubles so 32767² cannot overflow, and dividing by 32767 turns
            // the RMS into a fraction of full scale, the unit 20·log10 needs for dBFS.
            double rms = Math.Sqrt(first.Average(x => (double)x * x)) / 32767;
            // The length uses integer division, so 2205 samples at 44100 Hz prints as 50 ms; the
            // dBFS figures are only logged here and tested below.
            Line("Click sound: " + first.Length * 1000 / Sound.Rate + " ms, peak " +
                (20 * Math.Log10(Sound.Peak)).ToString("0.0") + " dBFS, average " + (20 * Math.Log10(rms)).ToString("0.0") + " dBFS");

            Check("Click sound: every take peaks at the quiet target level", level, "");
            Check("Click sound: starts and ends at silence, so it can't pop", starts, "");
            Check("Click sound: shorter than 60 ms", shortEnough, "");
            Check("Click sound: the takes differ, so repeats don't sound identical", varies, "");
            // A 9 dB gap means the RMS level is under 10^(−9/20), about 0.35 of the peak level;
            // with a peak at −18 dBFS the average has to be below −27 dBFS.
            Check("Click sound: much quieter on average than at its peak", 20 * Math.Log10(rms) < 20 * Math.Log10(Sound.Peak) - 9, "");

            // And it must turn into a file Windows will actually play: a genuine RIFF/WAVE
            // header, mono 16-bit PCM at 44.1 kHz, with the chunk sizes filled in.
            var file = Sound.Wav(first);
            // Offsets follow the canonical 44-byte header: RIFF tag at 0, RIFF size at 4, "WAVE"
            // and the "fmt " tag at 8, format, channels and rate at 20, 22 and 24, bits per sample
            // at 34, the "data" tag at 36 and its size at 40. The RIFF size leaves out its own
            // 8-byte preamble, so 1000 samples give 2000 data bytes, a 2044-byte file and a RIFF
            // size of 2036.
            bool riff = Encoding.ASCII.GetString(file, 0, 4) == "RIFF"
                     && BitConverter.ToInt32(file, 4) == file.Length - 8
                     && Encoding.ASCII.GetString(file, 8, 8) == "WAVEfmt "
                     && BitConverter.ToInt16(file, 20) == 1          // PCM
                     && BitConverter.ToInt16(file, 22) == 1          // mono
                     && BitConverter.ToInt32(file, 24) == Sound.Rate
                     && BitConverter.ToInt16(file, 34) == 16         // 16-bit
                     && Encoding.ASCII.GetString(file, 36, 4) == "data"
                     && BitConverter.ToInt32(file, 40) == first.Length * 2
                     && file.Length == 44 + first.Length * 2;
            Check("Click sound: a valid 16-bit mono WAV", riff, "");
            // Reported as its own check so a PC without sound output fails only this line, as the
            // detail says.
            Check("Click sound: Windows plays the format", Sound.PlaysSilently(), "false also when this PC has no audio output");
        }

        // Exercises the whole install path against throwaway folders, so a self-test never
        // writes into the real Program Files or Start menu. Covers the first-run copy, the
        // .lnk shape, newer-only updates, loop guards and removal.
        private static void StartMenuInstall()
        {
            Line("");
            // Every root lives under the app's data folder, so the finally block removes the lot
            // with one recursive delete.
            var root = Path.Combine(Sys.DataDir, "install");
            // A tree left by an interrupted earlier run would already hold an installed copy, and
            // the first Ensure would then answer Nothing instead of Added.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            // These three overrides redirect where Install puts its copy and shortcuts; the
            // finally block sets all three back to null so nothing after this method sees the
            // throwaway folders.
            Install.ProgramRoot = Path.Combine(root, "Program Files");
            Install.StartRoot = Path.Combine(root, "Start Menu", "Programs");
            Install.DesktopRoot = Path.Combine(root, "Desktop");
            try
            {
                var downloads = Path.Combine(root, "Downloads");
                Directory.CreateDirectory(downloads);
                var fresh = Path.Combine(downloads, "Tachyon.exe");
                // A byte-for-byte copy of the running executable plays the downloaded file; the
                // install check compares the installed copy against these bytes.
                File.Copy(Install.Self, fresh);

                // First run from a downloaded copy: the app copies itself into Program Files
                // before the window opens, so it's removable afterwards and launching it again
                // simply runs it, and Start gets a shortcut to that copy.
                var first = Install.Ensure(fresh);
                // Install.LastError is shown when set; otherwise the actual result name explains a
                // mismatch.
                Check("Start: the first run adds it", first == InstallResult.Added, Install.LastError ?? first.ToString());
                Check("Start: the exe is copied into Program Files", File.Exists(Install.Exe)
                    && File.ReadAllBytes(Install.Exe).SequenceEqual(File.ReadAllBytes(fresh)), "");
                // ShortcutTarget reads the target out of the .lnk; both sides go through
                // Path.GetFullPath and an ordinal case-insensitive compare, since Windows paths
                // ignore case and may be spelled differently.
                var target = Install.ShortcutTarget(Install.Shortcut);
                Check("Start: the shortcut opens the Program Files copy",
                    target != null && String.Equals(Path.GetFullPath(target), Path.GetFullPath(Install.Exe), StringComparison.OrdinalIgnoreCase), target ?? "unreadable");
                // The Apps entry is read back value by value; the uninstall command quotes the
                // installed path before --uninstall, so a path with spaces stays one argument.
                Check("Start: listed under Apps with an uninstall command",
                    Install.EntryValue("DisplayName") == "Tachyon"
                    && Install.EntryValue("UninstallString") == "\"" + Install.Exe + "\" --uninstall", "");

                // Running again does nothing, and so does running from the installed copy.
                Check("Start: running again changes nothing", Install.Ensure(fresh) == InstallResult.Nothing, "");
                // The second no-op case: the source is the installed copy itself, so there is
                // nothing newer to place.
                Check("Start: the installed copy running leaves itself alone", Install.Ensure(Install.Exe) == InstallResult.Nothing, "");

                // A newer build replaces the copy; an older or identical one doesn't.
                var newer = Path.Combine(downloads, "newer.exe");
                var older = Path.Combine(downloads, "older.exe");
                // Two variants that differ from fresh only in the executable's link time, one a
                // day later and one thirty days earlier; the checks below compare LinkTime to tell
                // which build ended up installed.
                Restamp(fresh, newer, TimeSpan.FromDays(1));
                Restamp(fresh, older, TimeSpan.FromDays(-30));
                // The installed copy's LinkTime must then equal newer's, proving the bytes were
                // replaced and not only that the result code said so.
                Check("Start: a newer build updates the copy",
                    Install.Ensure(newer) == InstallResult.Updated && Install.LinkTime(Install.Exe) == Install.LinkTime(newer), "");
                // Compared with newer rather than fresh, so a downgrade to the older build would
                // show as a changed stamp.
                Check("Start: an older build never replaces it",
                    Install.Ensure(older) == InstallResult.Nothing && Install.LinkTime(Install.Exe) == Install.LinkTime(newer), "");
                // The update must leave no file named like the copy plus ".new" behind.
                Check("Start: no leftover temp file", !File.Exists(Install.Exe + ".new"), "");

                // A deleted shortcut is put back on the next run, at the current path.
                File.Delete(Install.Shortcut);
                // The copy is already current, so the missing shortcut alone has to make Ensure
                // report Added again.
                Check("Start: a deleted shortcut is put back on the next run", Install.Ensure(fresh) == InstallResult.Added && File.Exists(Install.Shortcut), "");
                // RemoveShortcut is the Start switch turned off: the copy and the Apps entry, read
                // through Install.Listed, must survive it.
                Install.RemoveShortcut();
                Check("Start: switching it off removes only the shortcut",
                    !File.Exists(Install.Shortcut) && File.Exists(Install.Exe) && Install.Listed, "");

                // A desktop shortcut points at the Program Files copy, and uninstall removes
                // desktop and Start shortcuts, the Apps entry and the copy all together.
                Install.Ensure(fresh);
                // Ensure has just put the Start shortcut back, so the uninstall below has both
                // shortcuts to remove.
                Install.AddToDesktop();
                var onDesktop = Install.ShortcutTarget(Install.DesktopShortcut);
                Check("Setup: the desktop shortcut opens the Program Files copy",
                    onDesktop != null && String.Equals(Path.GetFullPath(onDesktop), Path.GetFullPath(Install.Exe), StringComparison.OrdinalIgnoreCase), onDesktop ?? "unreadable");
                // Uninstalling from fresh, a file other than the installed copy, so every
                // installed file can go at once; the install folder itself must be gone too.
                Install.Uninstall(fresh);
                Check("Start: uninstall removes the shortcuts, the Apps entry and the copy",
                    !File.Exists(Install.Shortcut) && !File.Exists(Install.DesktopShortcut) && !Install.Listed && !File.Exists(Install.Exe) && !Directory.Exists(Install.Dir), "");

                // A desktop shortcut that isn't ours is never touched.
                Install.Ensure(fresh);
                // A plain text file at the desktop shortcut path, something setup never made;
                // Uninstall has to leave it, and it is deleted by hand afterwards so the next
                // steps start clean.
                Directory.CreateDirectory(Install.DesktopRoot);
                File.WriteAllText(Install.DesktopShortcut, "not a shortcut made by setup");
                Install.Uninstall(fresh);
                Check("Uninstall leaves a desktop shortcut it didn't make", File.Exists(Install.DesktopShortcut), "");
                File.Delete(Install.DesktopShortcut);

                // The installer's own copy step: only a newer build replaces the copy.
                bool placed = Install.PlaceCopy(File.ReadAllBytes(fresh), false);
                // The uninstall above removed the copy, so placing fresh's bytes succeeds; older's
                // bytes carry an earlier link time and are refused, leaving fresh's stamp
                // installed.
                bool olderPlaced = Install.PlaceCopy(File.ReadAllBytes(older), false);
                Check("Setup: places the copy, and an older build never replaces it",
                    placed && !olderPlaced && Install.LinkTime(Install.Exe) == Install.LinkTime(fresh), "");
                // AddToStart reports whether it added anything: true the first time, false once
                // the shortcut already exists.
                Check("Setup: Start shortcut added once, then left alone", Install.AddToStart() && !Install.AddToStart(), "");
                Install.Uninstall(fresh);

                // Uninstalling from the installed copy itself works: its file is refused while
                // it's running, so it's deleted just after.
                Install.Ensure(fresh);
                Install.Uninstall(Install.Exe);
                // Removal is expected to finish after Uninstall returns, so SpinUntil polls for up
                // to 10 seconds for both the file and the folder to disappear.
                bool removed = SpinWait.SpinUntil(() => !File.Exists(Install.Exe) && !Directory.Exists(Install.Dir), 10000);
                Check("Start: uninstall from the installed copy deletes it just after",
                    removed && !Install.Listed && !File.Exists(Install.Shortcut), "");

                // Sandbox mode must never reach the real Program Files or Start menu. Clearing
                // both overrides models the state a real run is in.
                Install.ProgramRoot = null;
                Install.StartRoot = null;
                // With both roots null, Install would aim at the real folders; Guard.Sandbox is on
                // for the self-test, so Ensure has to fail and Install.InStart has to stay false.
                bool blocked = Install.Ensure(fresh) == InstallResult.Failed && !Install.InStart;
                Check("Start: sandbox mode can't reach the real Program Files or Start menu", blocked, "");
            }
            catch (Exception error) { Check("Start: finished without an exception", false, error.ToString()); }
            finally
            {
                // Runs even after an exception: all three overrides go back to null, LastError is
                // cleared, and the throwaway tree is deleted with IO and access errors swallowed.
                Install.DesktopRoot = null;
                Install.StartRoot = null;
                Install.ProgramRoot = null;
                Install.LastError = null;
                try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // Moves an executable's internal link time, in place. The rest of the image is
        // left alone, so the result is still a file Windows will run.
        private static void Restamp(string from, string to, TimeSpan shift)
        {
            // Reads the whole image, edits four bytes in memory and writes the result to a new
            // path, leaving the source file unchanged.
            var bytes = File.ReadAllBytes(from);
            // Offset 0x3C of the DOS header holds the file offset of the PE header.
            int headers = BitConverter.ToInt32(bytes, 0x3C);
            // The PE header opens with a 4-byte signature, a 2-byte machine type and a 2-byte
            // section count, so +8 lands on the 4-byte link time stamp, counted in seconds since
            // the Unix epoch.
            uint stamp = BitConverter.ToUInt32(bytes, headers + 8);
            // The sum is formed as a long so a negative shift can't wrap early, and the cast back
            // to uint keeps the low 32 bits. A one-day shift adds 86,400 and a −30-day shift
            // subtracts 2,592,000.
            BitConverter.GetBytes((uint)(stamp + (long)shift.TotalSeconds)).CopyTo(bytes, headers + 8);
            File.WriteAllBytes(to, bytes);
        }

        /// <summary>
        /// Attempts a write with the sandbox off and no Guard.Arm() scope, the state of a real run
        /// outside a confirmed action; the guard has to throw InvalidOperationException before the
        /// value is written. Any other exception type escapes to Run's catch.
        /// </summary>
        private static void GuardBlocksWrites()
        {
            Guard.Sandbox = false;
            bool stopped = false;
            // Passes only if this write is stopped; a write that went through would land in the
            // current user's real registry.
            try { Reg.SetDword("HKCU\\Software\\TachyonGuardTest", "x", 1); }
            catch (InvalidOperationException) { stopped = true; }
            Check("Guard blocks writes outside a confirmed action", stopped, "");
            // Sandbox back on for the rest of the run.
            Guard.Sandbox = true;
        }

        /// <summary>
        /// Probes the hardware with the sandbox lowered only around SystemInfo.Probe, logs what was
        /// found and returns it for every later check that needs this PC's details. The four checks
        /// only confirm that at least one of each was seen.
        /// </summary>
        private static SystemInfo ProbeReadOnly()
        {
            Guard.Sandbox = false;          // detection only, never a write
            var info = SystemInfo.Probe();
            Guard.Sandbox = true;

            Line("");
            Line("CPU: " + info.CpuName + "  hybrid=" + info.Hybrid + " P=" + info.PCores + " E=" + info.ECores +
                 "  raptor=" + info.RaptorLakeDesktop + "  x3d2=" + info.DualCcdX3D + "  ucode=0x" + info.Microcode.ToString("X"));
            foreach (var gpu in info.Gpus)
                Line("GPU: " + gpu.Name + " [" + gpu.Vendor + "] discrete=" + gpu.Discrete + " driver=" + gpu.Driver + " date=" + gpu.DriverDate);
            // Bytes >> 30 gives whole GiB rounded down: a 16L << 30 stick prints 16, and a stick
            // under 1 GiB prints 0.
            foreach (var stick in info.Sticks)
                Line("RAM: " + stick.Locator + " | " + stick.Bank + " | " + stick.Part + " | " + stick.Rated + "/" + stick.Configured + " | " + (stick.Bytes >> 30) + " GB");
            foreach (var display in info.Displays)
                Line("Display: " + display.Device + " " + display.Width + "x" + display.Height + "@" + display.Hz + " max " + display.MaxHz + " on " + display.Adapter + " primary=" + display.Primary);
            Line("OS: " + info.Os + " build " + info.OsBuild + "  laptop=" + info.Laptop + "  hypervisor=" + info.HypervisorPresent + "  vbs=" + info.VbsRunning + "  hvci=" + info.HvciRunning);
            Line("PCIe: x" + info.LinkWidth + "/x" + info.LinkWidthMax + "  BAR=" + info.BarMb + " MB  MSI=" + info.MsiCapable + "  HAGS supported=" + info.HagsSupported + " enabled=" + info.HagsEnabled + "  core classes=" + info.EfficiencyClasses);
            Line("Net: " + info.NetName + " [" + info.NetType + "] " + info.NetSpeed);

            // Cores above zero is the only CPU test; the other three need at least one entry in
            // their lists.
            Check("Probe found a CPU", info.Cores > 0);
            Check("Probe found a GPU", info.Gpus.Count > 0);
            Check("Probe found memory", info.Sticks.Count > 0);
            Check("Probe found a display", info.Displays.Count > 0);
            return info;
        }

        /// <summary>
        /// Runs only when the probe reports that driver and NvDrs can be loaded; an unavailable
        /// NvDrs is itself a failed check. Each of the four setting IDs has to resolve to a name,
        /// with its current value in the detail; RealSnapshot.Take reads the same four IDs.
        /// </summary>
        private static void NvidiaNames(SystemInfo info)
        {
            if (!info.HasNvidia) return;
            Check("NVAPI available", NvDrs.Available);
            if (!NvDrs.Available) return;
            Line("");
            foreach (var id in new uint[] { 0x007BA09E, 0x1057EB71, 0x00A879CF, 0x0064B541 })
            {
                var name = NvDrs.NameOf(id);
                Check("NVAPI setting 0x" + id.ToString("X8") + " exists", !String.IsNullOrEmpty(name), name + "  current=" + NvDrs.Read(id));
            }
        }

        /// <summary>
        /// Applies and undoes one catalog tweak through Engine, the same path the app uses, and
        /// proves the backup appears and disappears with it. Blocked tweaks are only logged, and
        /// tweaks with adapter or driver-profile ops go to DryRun instead.
        /// </summary>
        private static void RoundTrip(Tweak t)
        {
            Line("");
            // A header such as "[hags] state=On  hidden" opens each tweak's block in the report,
            // followed by one line per op.
            Line("[" + t.Id + "] state=" + t.State + (t.Blocked != null ? "  blocked: " + t.Blocked : "") + (t.Hidden ? "  hidden" : ""));
            foreach (var op in t.Ops) Line("  " + op.Describe());

            if (t.Blocked != null) return;

            // A single NicOp or NvOp sends the whole tweak to DryRun, which only handles those two
            // op kinds, so any other ops in such a tweak are not exercised.
            if (t.Ops.Any(o => o is NicOp || o is NvOp))
            {
                DryRun(t);
                return;
            }

            // One capture string per op, in list order; the comparison after undo is positional,
            // op 0 against op 0 and so on.
            var before = t.Ops.Select(o => o.Capture()).ToList();

            // apply.Message goes into the detail whether or not the apply worked.
            var apply = Engine.Apply(t);
            Check(t.Id + " applies and verifies", apply.Ok, apply.Message);
            Check(t.Id + " has a backup after apply", Store.Find(t.Id) != null);

            // Undo runs even when apply failed, so a half-applied tweak is still rolled back
            // before the second capture.
            var undo = Engine.Undo(t);
            Check(t.Id + " undoes", undo.Ok, undo.Message);

            var after = t.Ops.Select(o => o.Capture()).ToList();
            // On a mismatch the detail shows every before capture, then every after capture, each
            // list joined by " ; ".
            Check(t.Id + " returns to its exact prior state", before.SequenceEqual(after), String.Join(" ; ", before) + " => " + String.Join(" ; ", after));
            // The store must hold nothing for this tweak id once it has been undone.
            Check(t.Id + " backup cleared after undo", Store.Find(t.Id) == null);
        }

        // NVIDIA and network adapter ops are dry-run instead of applied: each NVIDIA setting
        // is captured, written unsaved and put back, and each adapter property is written
        // back with the value it already has.
        private static void DryRun(Tweak t)
        {
            // NvOps are collected first so the "runs unsaved" check is only logged when the tweak
            // has at least one.
            var nvOps = t.Ops.OfType<NvOp>().ToList();
            // One Guard.Arm() scope covers both loops and is disposed on leaving the using block,
            // whether the try ended normally or through the catch.
            using (Guard.Arm())
            {
                try
                {
                    foreach (var op in nvOps)
                    {
                        // Capture comes before Apply so Restore can put back exactly the value
                        // that was there.
                        var prior = op.Capture();
                        op.Apply();
                        op.Restore(prior);
                    }
                    if (nvOps.Count > 0) Check(t.Id + " write path runs unsaved", true);

                    foreach (var op in t.Ops.OfType<NicOp>())
                    {
                        // A null IsSet means no adapter exposes the property; the op is logged and
                        // skipped without a check.
                        var state = op.IsSet();
                        if (state == null) { Line("  no adapter exposes this property"); continue; }
                        var prior = op.Capture();
                        // The capture is shown on one report line: row breaks become " ; " and
                        // tabs become spaces.
                        Line("  current: " + prior.Replace("\n", " ; ").Replace("\t", " "));
                        // Writing the first row of the capture back reproduces what the
                        // running value already is.
                        var first = prior.Split('\n')[0].Split('\t');
                        // The first row's first three tab-separated fields go to Nic.Set; a row
                        // with fewer fields throws IndexOutOfRangeException, which the catch turns
                        // into a failed dry-run check.
                        Nic.Set(first[0], first[1], first[2]);
                        // Reaching this line means Nic.Set didn't throw, which is all this check
                        // asserts.
                        Check(t.Id + " -WhatIf write accepted", true);
                    }
                }
                catch (Exception error) { Check(t.Id + " dry run", false, error.Message); }
            }
        }

        // A single-value write must never flatten settings that were already there.
        private static void RegistryPreservesState(List<Tweak> tweaks)
        {
            // Seeds two unrelated tokens into the shared DirectX settings string, then applies and
            // undoes the windowed-flip tweak and inspects the string after each step.
            Line("");
            using (Guard.Arm())
                Reg.SetString("HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings", "VRROptimizeEnable=0;AutoHDREnable=1;");

            // First throws if the catalog has no tweak with this id, which Run's catch reports as
            // an exception.
            var flip = tweaks.First(x => x.Id == "windowed-flip");
            Engine.Apply(flip);
            var applied = Reg.Get("HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings") as string;
            // After apply the string must hold both seeded tokens plus SwapEffectUpgradeEnable=1.
            Check("Windowed flip keeps other DirectX tokens", applied.Contains("VRROptimizeEnable=0") && applied.Contains("AutoHDREnable=1") && applied.Contains("SwapEffectUpgradeEnable=1"), applied);

            Engine.Undo(flip);
            var restored = Reg.Get("HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings") as string;
            // After undo both seeded tokens stay and no SwapEffectUpgradeEnable token remains at
            // all, whatever its value.
            Check("Undo removes only its own token", restored.Contains("VRROptimizeEnable=0") && restored.Contains("AutoHDREnable=1") && !restored.Contains("SwapEffectUpgradeEnable"), restored);
        }

        // Every tweak that has a safe Windows default has to be switchable off, and switching
        // back on has to restore the exact prior state. Runs in the sandbox only.
        private static void SwitchingOff(List<Tweak> tweaks)
        {
            Line("");
            // The same filter as RoundTrip: blocked tweaks and tweaks with adapter or
            // driver-profile ops are left out.
            foreach (var t in tweaks.Where(x => x.Blocked == null && !x.Ops.Any(o => o is NicOp || o is NvOp)))
            {
                // Captured before anything changes, so the tweak can be put back by hand at the
                // end of each pass.
                var before = t.Ops.Select(o => o.Capture()).ToList();
                // Ops are applied directly rather than through Engine, so no backup is recorded:
                // the tweak looks like a setting made by something other than this app, which is
                // what the !t.Ours check expects.
                using (Guard.Arm()) { foreach (var op in t.Ops) op.Apply(); }
                t.Refresh();
                Check(t.Id + " starts on without a backup", t.State == TweakState.On && !t.Ours);

                // Only tweaks marked CanTurnOff go through Revert and TurnOn; the rest only get
                // the setup check.
                if (t.CanTurnOff)
                {
                    var off = Engine.Revert(t);
                    // Revert has to succeed and leave the tweak in any state other than Active.
                    Check(t.Id + " switches off to the Windows default", off.Ok && t.State != TweakState.Active, off.Message);
                    var on = Engine.TurnOn(t);
                    // Turning back on has to land at On without ownership, the same state the
                    // direct apply produced.
                    Check(t.Id + " switches back to exactly what was there", on.Ok && t.State == TweakState.On && !t.Ours, on.Message);
                }

                // Restores run from the last op to the first, reversing the order of application,
                // each with its own capture from the start of the pass.
                using (Guard.Arm()) { for (int n = t.Ops.Count - 1; n >= 0; n--) t.Ops[n].Restore(before[n]); }
                t.Refresh();
            }

            // gpu-msi is the fixed example of a tweak without a safe Windows default.
            var gpu = tweaks.First(x => x.Id == "gpu-msi");
            Check("A tweak with no safe default stays locked", !gpu.CanTurnOff);
        }

        // Every fix must find the leftover it's aimed at, remove it, and put it back. Runs in
        // the sandbox, and only where the fix touches nothing but registry values and boot entries.
        private static void GraveyardFixes(SystemInfo info)
        {
            Line("");
            // Built once; the loop refreshes single myths in place with Myths.Refresh rather than
            // rebuilding the list.
            var baseline = Myths.Build(info);

            // Where the setting already matches the claim there's nothing to find, and nothing
            // should be offered. Only checked where every step of the fix is a registry or
            // boot entry reset.
            var aimedAtRegistry = baseline
                .Where(m => m.Repair != null && m.Repair.Ops.All(o => o is RegResetOp || o is RegStrResetOp || o is BcdDeleteOp))
                .ToList();
            // In a clean sandbox none of these may have Found set; the detail lists any claims
            // that did.
            Check("No leftovers detected in a clean sandbox", aimedAtRegistry.All(m => m.Found == null),
                String.Join("; ", aimedAtRegistry.Where(m => m.Found != null).Select(m => m.Claim)));

            foreach (var myth in baseline.Where(m => m.Repair != null))
            {
                // Only the three reset kinds can be planted here, so planted must cover every op
                // of the repair.
                var planted = myth.Repair.Ops.Where(o => o is RegResetOp || o is RegStrResetOp || o is BcdDeleteOp).ToList();
                // A count of zero means the repair has none of these ops; unequal counts mean it
                // mixes in other kinds, and either way it is skipped.
                if (planted.Count == 0 || planted.Count != myth.Repair.Ops.Count) continue;

                using (Guard.Arm())
                {
                    foreach (Op op in planted)
                    {
                        // Each op kind plants its own leftover with Seed; the cast in the last
                        // branch can't fail because the filter admitted only these three types.
                        if (op is RegResetOp n) n.Seed();
                        else if (op is RegStrResetOp s) s.Seed();
                        else ((BcdDeleteOp)op).Seed();
                    }
                }
                // Re-reads just this myth so Found and CanFix reflect the planted values.
                Myths.Refresh(new[] { myth });
                Check("Detects: " + myth.Claim, myth.CanFix, myth.Found ?? "not found");

                // Captured after seeding, so undo is expected to bring the planted leftover back,
                // not the clean state.
                var before = myth.Repair.Ops.Select(o => o.Capture()).ToList();
                var fix = Engine.TurnOn(myth.Repair);
                Myths.Refresh(new[] { myth });
                // After the repair, a refresh must find nothing.
                Check("Fixes: " + myth.Claim, fix.Ok && myth.Found == null, fix.Message);

                var undo = Engine.Undo(myth.Repair);
                Check("Undoes fix: " + myth.Claim,
                    undo.Ok && myth.Repair.Ops.Select(o => o.Capture()).SequenceEqual(before), undo.Message);

                // Clears the planted leftovers: boot entries by applying the delete op once more,
                // registry ops by restoring "~", the same prior marker UndoGuard stores.
                using (Guard.Arm()) { foreach (Op op in myth.Repair.Ops)
                { if (op is BcdDeleteOp) op.Apply(); else op.Restore("~"); } }
            }

            // Idle states are disabled, fixed and restored on the scratch power plan only.
            var idle = baseline.First(m => m.Claim.StartsWith("Disabling CPU idle", StringComparison.Ordinal)).Repair;
            // Writes into the plan Power.ActiveScheme() returns, which during Run is the scratch
            // plan.
            using (Guard.Arm()) Power.Write(Power.ActiveScheme(), Power.SubProcessor, Power.IdleDisable, 1);
            // With IdleDisable written as 1, the repair's first op has to report false.
            Check("Detects idle states disabled on the scratch plan", idle.Ops[0].IsSet() == false);
            var idleFix = Engine.TurnOn(idle);
            Check("Fixes idle states on the scratch plan", idleFix.Ok, idleFix.Message);
            // Undo puts IdleDisable back to 1, which is why it is written as 0 by hand just after.
            Check("Undoes the idle states fix", Engine.Undo(idle).Ok);
            using (Guard.Arm()) Power.Write(Power.ActiveScheme(), Power.SubProcessor, Power.IdleDisable, 0);

            // The live-write paths must refuse in the sandbox: NVIDIA restore-default and the
            // page file and auto-tuning fixes are called here without writing anything.
            if (info.HasNvidia && NvDrs.Available)
                using (Guard.Arm())
                {
                    // Only an InvalidOperationException counts as a refusal here; any other
                    // exception escapes the method to Run's catch.
                    try { NvDrs.RestoreDefault(0x1057EB71); Check("NVIDIA restore-default call accepted, unsaved", true); }
                    catch (InvalidOperationException e) { Check("NVIDIA restore-default call accepted, unsaved", false, e.Message); }
                }
            using (Guard.Arm())
            {
                // Both Apply calls share one try, so a throw from the first also skips the second;
                // passing means neither threw.
                try { new PagefileOp().Apply(); new AutoTuneOp().Apply(); Check("Page file and auto-tuning fixes skip writes in sandbox mode", true); }
                catch (Exception e) { Check("Page file and auto-tuning fixes skip writes in sandbox mode", false, e.Message); }
            }

            // FSEBehaviorMode on its own isn't reported as fullscreen optimizations being off.
            using (Guard.Arm()) Reg.SetDword("HKCU\\System\\GameConfigStore", "GameDVR_FSEBehaviorMode", 2);
            // A fresh Myths.Build sees the planted value; with only this value set, that myth's
            // Found has to stay null.
            var fse = Myths.Build(info).First(m => m.Claim == "Disabling fullscreen optimizations");
            Check("FSEBehaviorMode alone isn't flagged", fse.Found == null, fse.Found ?? "");
        }

        // Mitigations forced off remove protection the kernel is expected to have. Forcing
        // them off has to be detectable, fixable, and returned to exactly the same bytes,
        // without disturbing anything else in the data.
        private static void RepairsAndBiosFindings(SystemInfo info)
        {
            Line("");
            // One build serves both the exploit-protection and memory-compression cases; the BIOS
            // part below builds from simulated PCs instead.
            var myths = Myths.Build(info);
            var mitigation = myths.First(m => m.Repair != null && m.Repair.Id == "fix-exploit");

            // Exploit protection forced off.
            using (Guard.Arm()) ((MitigationOp)mitigation.Repair.Ops[0]).Seed();
            // The seeded bytes are kept as the reference for the exact-restore check.
            var before = (byte[])Reg.Get("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "MitigationOptions");
            Myths.Refresh(new[] { mitigation });
            // Found has to name both protections in one finding.
            Check("Detects exploit protection forced off", mitigation.CanFix
                && mitigation.Found.Contains("Control Flow Guard") && mitigation.Found.Contains("bottom-up ASLR"), mitigation.Found ?? "");

            var fix = Engine.TurnOn(mitigation.Repair);
            var after = (byte[])Reg.Get("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "MitigationOptions");
            // Bytes 2 and 5 have to be cleared while bytes 1, 4, 6 and 9 keep the values this
            // check pins; the detail prints all bytes as dashed hex.
            Check("Fix clears only the three forced-off fields",
                fix.Ok && after[2] == 0 && after[5] == 0 && after[1] == 2 && after[4] == 34 && after[6] == 32 && after[9] == 2,
                BitConverter.ToString(after));

            var undo = Engine.Undo(mitigation.Repair);
            var restored = (byte[])Reg.Get("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "MitigationOptions");
            // SequenceEqual compares every byte and the length, so a value that grew or shrank
            // fails as well.
            Check("Undo restores the exact bytes", undo.Ok && restored.SequenceEqual(before), undo.Message);
            // Removed so neither later checks nor the final state carry the seeded data.
            using (Guard.Arm()) Reg.Delete("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "MitigationOptions");

            // Memory compression.
            var compress = myths.First(m => m.Repair != null && m.Repair.Id == "fix-memcompress");
            // Claim it's off through the sandbox value only — never PowerShell.
            MmAgentOp.SandboxValue = false;
            // SandboxValue is static, so it outlives this method; it is set back to true at the
            // end of this block.
            Myths.Refresh(new[] { compress });
            Check("Detects memory compression off", compress.CanFix, compress.Found ?? "");
            var enable = Engine.TurnOn(compress.Repair);
            // The repair has to flip the static to true.
            Check("Fix turns memory compression on (dry run)", enable.Ok && MmAgentOp.SandboxValue, enable.Message);
            // Undo has to flip it back to false.
            Check("Undo turns it back off", Engine.Undo(compress.Repair).Ok && MmAgentOp.SandboxValue == false);
            MmAgentOp.SandboxValue = true;

            // Firmware findings are report-only: they link to the BIOS page and offer no fix,
            // and a PC whose firmware state isn't known makes no claim at all.
            var bad = Myths.Build(BadPc());
            // by returns the first myth whose claim starts with the given text, compared
            // ordinally, and throws if none does.
            Func<string, Myth> by = start => bad.First(m => m.Claim.StartsWith(start, StringComparison.Ordinal));
            // Secure Boot and TPM share one finding, so both names must appear in the same Found
            // text.
            Check("Flags Secure Boot and TPM off", (by("Turning off Secure Boot").Found ?? "").Contains("Secure Boot") && by("Turning off Secure Boot").Found.Contains("TPM"));
            Check("Flags C-states off", by("Disabling C-states").Found != null);
            Check("Flags Hyper-Threading off", by("Disabling Hyper-Threading").Found != null);
            Check("E-cores that are on aren't flagged", by("Disabling E-cores").Found == null);
            // Every BIOS-page myth must have no repair at all, not merely one that can't run.
            Check("BIOS findings link to the BIOS page and offer no fix",
                bad.Where(m => m.Page == "bios").All(m => !m.CanFix && m.Repair == null), "");
            // new SystemInfo() leaves the firmware fields unset, which must produce no Found on
            // the BIOS page; the detail lists any claims that broke this.
            var unknown = Myths.Build(new SystemInfo());
            Check("A PC with unknown firmware state makes no BIOS claims",
                unknown.Where(m => m.Page == "bios").All(m => m.Found == null),
                String.Join("; ", unknown.Where(m => m.Page == "bios" && m.Found != null).Select(m => m.Claim)));
        }

        // A scan-found fix has no stored plan, so Undo *after a restart* exercises the backup
        // path: the plan has to be rebuilt exactly from what the backup recorded.
        private static void ScannedFixUndo(SystemInfo info)
        {
            Line("");
            // A made-up interface GUID, so no real adapter is touched.
            var nic = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{11111111-2222-3333-4444-555555555555}";
            // Plants one value under the made-up interface key; the scan is expected to turn it
            // into a one-op repair.
            using (Guard.Arm()) Reg.SetDword(nic, "TcpAckFrequency", 1);
            var rebuilt = Myths.Build(info).First(m => m.Repair != null && m.Repair.Id == "fix-nagle");
            // Exactly one op, for the single planted value.
            Check("Scanned fix finds the planted value", rebuilt.CanFix && rebuilt.Repair.Ops.Count == 1);

            var apply = Engine.TurnOn(rebuilt.Repair);
            // The backup that TurnOn wrote; Targets records what the scanned plan touched, one
            // entry here.
            var entry = Store.Find("fix-nagle");
            Check("Backup records what the scanned fix touched",
                apply.Ok && entry != null && entry.Targets != null && entry.Targets.Count == 1, apply.Message);

            // A second Myths.Build plays the restart: the plan is rebuilt from the backup, so it
            // again has one op and reports Fixed.
            var fresh = Myths.Build(info).First(m => m.Repair != null && m.Repair.Id == "fix-nagle");
            Check("Scanned fix is rebuilt from its backup", fresh.Repair.Ops.Count == 1 && fresh.Fixed);
            var undo = Engine.Undo(fresh.Repair);
            // GetDword returns a nullable, so comparing with 1 also fails when the value is
            // missing.
            Check("Undo after a rebuild restores the value",
                undo.Ok && Reg.GetDword(nic, "TcpAckFrequency") == 1, undo.Message);
            // Removes the planted value.
            using (Guard.Arm()) Reg.Delete(nic, "TcpAckFrequency");
        }

        // Undo with a stranger's backup already in the slot: it has to be refused, because
        // running it would quietly restore the wrong settings.
        private static void UndoGuard()
        {
            Line("");
            // One op, so one prior is expected; the stored entry below holds two, so it can't
            // belong to this tweak.
            var tweak = new Tweak { Id = "test-guard", Title = "Guard test",
                Ops = { new RegOp("HKCU\\Software\\SelfTest", "Guard", 1, null, true) } };
            Store.Put(new BackupEntry { Id = tweak.Id, Title = tweak.Title, AppliedAt = "now", Priors = { "~", "~" } });
            var undo = Engine.Undo(tweak);
            // Refusal means Ok is false and the backup is still there afterwards.
            Check("A backup that doesn't match its tweak is refused, not reported as undone",
                undo.Ok == false && Store.Find(tweak.Id) != null, undo.Message);
            // Removed by hand because Undo was meant to refuse.
            Store.Remove(tweak.Id);
        }

        // A damaged state file must be kept aside rather than read as empty. Wrong-typed and
        // truncated files are written by hand.
        private static void StoreRecovery()
        {
            Line("");
            // The state file the store reads; it is overwritten here, and Store.Reset at the end
            // puts the store back in a known state.
            var path = Path.Combine(Sys.DataDir, "state.json");
            // One content has the wrong type for Backups, the other is cut-off JSON.
            string[] broken = { "{\"Backups\":\"not a list\"}", "{ this is not json" };
            foreach (var content in broken)
            {
                // Damaged copies from the previous round are cleared first, so exactly one file
                // must exist after this Reload.
                foreach (var old in Directory.GetFiles(Sys.DataDir, "state.json.damaged-*")) File.Delete(old);
                File.WriteAllText(path, content);
                Store.Reload();
                var holding = Store.Data.Backups.Count;
                var kept = Directory.GetFiles(Sys.DataDir, "state.json.damaged-*").Length == 1;
                // Substring(0, 12) labels each case by its opening text, e.g. "{ this is no" for
                // the second one.
                Check("A damaged state file is kept aside: " + content.Substring(0, 12), kept && holding == 0);
            }
            // Removes the last damaged copy.
            foreach (var old in Directory.GetFiles(Sys.DataDir, "state.json.damaged-*")) File.Delete(old);
            Store.Reset();
        }

        /// <summary>
        /// Logs the board and firmware readings, checks they were filled in, and cross-checks
        /// Secure Boot and TPM against PowerShell's own cmdlets. It then runs the audit and
        /// inspects only the BIOS items.
        /// </summary>
        private static void FirmwareProbe(SystemInfo info)
        {
            Line("");
            Line("Firmware: " + info.BoardMaker + " " + info.BoardModel + ", BIOS " + info.BiosVersion + " (" + info.BiosDate +
                 "), UEFI=" + info.Uefi + ", SecureBoot=" + info.SecureBoot + ", TPM=" + info.TpmReady + " " + info.TpmVersion +
                 ", VT=" + info.VtEnabled + ", MaxIdleState=" + info.MaxIdleState + ", SMT capable=" + info.SmtCapable + " off=" + info.SmtOff +
                 ", E-cores capable=" + info.EcoresCapable + " off=" + info.EcoresOff);
            // Fails if either string is empty.
            Check("BIOS version and board read", info.BiosVersion.Length > 0 && info.BoardModel.Length > 0);
            // Zero or more passes; a negative value means the idle states weren't read.
            Check("CPU idle states read", info.MaxIdleState >= 0);
            // These readings are nullable, and null means the probe couldn't read them.
            Check("Secure Boot, TPM and virtualization states read", info.SecureBoot != null && info.TpmReady != null && info.VtEnabled != null);

            // Confirm-SecureBootUEFI is the official check; the probe's answer has to agree with it.
            if (info.Uefi)
            {
                // Only run on UEFI firmware; PowerShell prints a boolean as True or False, and a
                // null SecureBoot is compared as "False".
                var official = Sys.Run("powershell.exe", "-NoProfile -Command Confirm-SecureBootUEFI", 20000);
                var answer = official.Out.Trim();
                Check("Secure Boot matches Windows' own Confirm-SecureBootUEFI",
                    answer == (info.SecureBoot == true ? "True" : "False"), answer);
            }

            // Present, enabled and activated are combined into one boolean, which the probe's
            // TpmReady has to equal; a null TpmReady is compared as "False".
            var tpm = Sys.Run("powershell.exe", "-NoProfile -Command \"$t = Get-Tpm; [bool]($t.TpmPresent -and $t.TpmEnabled -and $t.TpmActivated)\"", 20000);
            Check("TPM state matches Get-Tpm", tpm.Out.Trim() == (info.TpmReady == true ? "True" : "False"), tpm.Out.Trim());

            // Audit.Run on the real info, filtered to the BIOS items.
            var bios = Audit.Run(info).Where(a => a.Bios).ToList();
            foreach (var item in bios) Line("BIOS: " + item.Status + "  " + item.Group + " / " + item.Title + " = " + item.Value + (item.Where != null ? "  [" + item.Where + "]" : ""));
            // At least three BIOS items, each in one of the three BIOS groups.
            Check("BIOS checks are grouped for the BIOS page", bios.Count >= 3 && bios.All(a => a.Group == Audit.WorthIt || a.Group == Audit.LeaveOn || a.Group == Audit.NoGain));
            // The menu path is the whole point of the page; a check without one sends people hunting.
            Check("Every BIOS setting that needs changing says where to look",
                bios.Where(a => a.Status == AuditStatus.Warn || a.Status == AuditStatus.Fail).All(a => a.Where != null));
        }

        /// <summary>
        /// Runs a real kernel trace scan and checks it found events and drivers, then checks its
        /// cleanup. The logman query exit code before and after stands for the shared logger's
        /// state: a different code means the scan started or stopped it.
        /// </summary>
        private static void LatencyScanRuns()
        {
            Line("");
            // The shared kernel logger's state is noted first, so it can be checked as left alone.
            int holder = Sys.Run("logman.exe", "query \"NT Kernel Logger\" -ets", 10000).ExitCode;
            // The result carries Error, Events and Drivers, which the checks below read.
            var scan = Latency.Run(3, null);
            Check("Driver latency scan finished", scan.Error == null, scan.Error ?? "");
            Check("Scan recorded DPC and interrupt events", scan.Events > 100, scan.Events + " events");
            // At least five drivers; a driver whose file couldn't be matched is allowed only if
            // its worst latency stays under 1 µs.
            Check("Events were matched to real drivers", scan.Drivers.Count >= 5 && scan.Drivers.All(d => d.File != "unknown" || d.WorstUs < 1.0), scan.Drivers.Count + " drivers");
            Check("Every driver has a plain name and advice", scan.Drivers.All(d => !String.IsNullOrEmpty(d.Name) && !String.IsNullOrEmpty(d.Advice)));
            // The first six drivers in the order Latency.Run returned them.
            foreach (var d in scan.Drivers.Take(6))
                Line("Latency: " + d.File + " (" + d.Name + ") DPC " + d.DpcMaxUs.ToString("0.0") + " µs, ISR " + d.IsrMaxUs.ToString("0.0") + " µs");
            // The scan's own session must be stopped once Run returns.
            Check("The private trace session is gone afterwards", !Latency.IsRunning());
            Check("The shared NT Kernel Logger was left as it was", Sys.Run("logman.exe", "query \"NT Kernel Logger\" -ets", 10000).ExitCode == holder);
        }

        /// <summary>
        /// Reads the sign-in tasks, drops those in the test folder and reduces each to
        /// "path=enabled", so two readings compare as plain string lists in read order.
        /// </summary>
        private static List<string> RealTasks()
            => LogonTasks.Read().Where(t => !t.Path.StartsWith(LogonTasks.SandboxFolder, StringComparison.OrdinalIgnoreCase))
                                .Select(t => t.Path + "=" + t.Enabled).ToList();

        /// <summary>
        /// Registers a disabled test task in its own folder through the Task Scheduler COM objects,
        /// switches it with LogonTasks.Set, and finally checks that the folder is gone and the real
        /// tasks read the same. The scheduler objects are late-bound, hence dynamic.
        /// </summary>
        private static void LogonTaskToggle()
        {
            Line("");
            // Read before anything is created; the last check compares against it.
            var tasks = RealTasks();
            Line("Sign-in tasks on this PC: " + String.Join(", ", tasks));

            // A test folder makes the disable/enable round trip provable without touching anything real.
            dynamic service = LogonTasks.Service();
            dynamic root = service.GetFolder("\\");
            var folderName = LogonTasks.SandboxFolder.TrimStart('\\');
            dynamic folder = null;
            try
            {
                // GetFolder throws when the folder doesn't exist, which is the cue to create it
                // under the root.
                try { folder = service.GetFolder(LogonTasks.SandboxFolder); }
                catch (Exception) { folder = root.CreateFolder(folderName, null); }

                // A blank definition set to disabled, so even once registered it can't run on its
                // own.
                dynamic definition = service.NewTask(0);
                definition.RegistrationInfo.Author = "Tachyon self-test";
                definition.Settings.Enabled = false;
                var trigger = definition.Triggers.Create(9);            // AtLogon
                // Both boundaries lie long in the past, so the trigger's window has already closed
                // as well.
                trigger.StartBoundary = "2000-01-01T00:00:00";
                trigger.EndBoundary = "2000-01-02T00:00:00";
                var action = definition.Actions.Create(0);
                // A harmless command with an absolute path to cmd.exe.
                action.Path = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                action.Arguments = "/c exit";
                // Registered in the test folder under a fixed name, which find looks up by full
                // path.
                folder.RegisterTaskDefinition("Sign-in check", definition, 6, null, null, 3, null);

                // find re-reads the whole list on each call, so every check sees the scheduler's
                // current state rather than a cached object.
                Func<LogonTask> find = () => LogonTasks.Read().FirstOrDefault(t => t.Path == LogonTasks.SandboxFolder + "\\Sign-in check");
                var task = find();
                // Listed, still disabled as registered, and carrying the author set above.
                Check("Sign-in task is listed", task != null && !task.Enabled && task.Author == "Tachyon self-test");

                if (task != null)
                {
                    // Summary has to describe a cmd action as a script.
                    Check("Its command is described", LogonTasks.Summary(task).Contains("script"), LogonTasks.Summary(task));
                    using (Guard.Arm()) LogonTasks.Set(task, true);
                    Check("Task switch turns it on", find().Enabled);
                    using (Guard.Arm()) LogonTasks.Set(task, false);
                    Check("Task switch turns it off", !find().Enabled);
                }

                // Windows' own tasks are refused even inside the sandbox confirmation.
                bool refused = false;
                using (Guard.Arm())
                {
                    // A task outside the test folder, made up for this call; Set has to throw
                    // rather than change it, even inside an armed scope.
                    try { LogonTasks.Set(new LogonTask { Path = "\\SomeRealTask", Name = "SomeRealTask" }, false); }
                    catch (InvalidOperationException) { refused = true; }
                }
                Check("Sandbox refuses to change any other task", refused);
            }
            catch (Exception e) { Check("Sign-in task test ran", false, e.Message); }
            finally
            {
                try
                {
                    // Errors are swallowed because the task may never have been registered or the
                    // folder never created.
                    if (folder != null) folder.DeleteTask("Sign-in check", 0);
                    root.DeleteFolder(folderName, 0);
                }
                catch (Exception) { }
            }

            // Checked after cleanup, against a fresh read.
            Check("Test task folder removed", LogonTasks.Read().All(t => !t.Path.StartsWith(LogonTasks.SandboxFolder, StringComparison.OrdinalIgnoreCase)));
            // Compared with the baseline element by element, so a reordered list fails too.
            Check("Real sign-in tasks unchanged", RealTasks().SequenceEqual(tasks), "");
        }

        // Licence keys: each plan works on its own PC only, expires when it should, and any
        // change to a key breaks it. Signed with a throwaway key made here.
        private static void LicenseKeys()
        {
            Line("");
            // Both key pairs live only in memory; plaintext export is allowed because Keys.Signer
            // and Keys.Verifier take exported blobs.
            var pair = new System.Security.Cryptography.CngKeyCreationParameters { ExportPolicy = System.Security.Cryptography.CngExportPolicies.AllowPlaintextExport };
            // dev plays the signing key, thief a second unrelated key; inApp verifies against
            // dev's public half only.
            using (var dev = System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.ECDsaP256, null, pair))
            using (var thief = System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.ECDsaP256, null, pair))
            using (var signer = Keys.Signer(dev.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPrivateBlob)))
            using (var inApp = Keys.Verifier(dev.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob)))
            using (var imposter = Keys.Signer(thief.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPrivateBlob)))
            {
                var hwid = Keys.Hwid();
                // Two reads have to match and the ID is 9 bytes long.
                Check("Hardware ID is stable between reads", hwid.SequenceEqual(Keys.Hwid()) && hwid.Length == 9, "");
                // The app's cached ID has to equal a fresh read.
                Check("This PC's hardware ID matches the app's cached one", License.ThisPc() != null && License.ThisPc().SequenceEqual(hwid), "");

                // A key is good on the PC it names for, and nowhere else.
                var elsewhere = (byte[])hwid.Clone(); elsewhere[0] ^= 0x5A;
                // elsewhere flips bits in byte 0 and must read as another PC, while silicon flips
                // one bit in byte 5 and must fail the signature instead; License.Evaluate treats
                // the two positions differently.
                var silicon = (byte[])hwid.Clone(); silicon[5] ^= 0x01;

                // One issue time for every plan, so each expiry is counted from a known point.
                var issued = DateTime.UtcNow;
                foreach (var plan in Keys.Plans)
                {
                    var key = Keys.Make(plan, issued, hwid, signer);
                    // Evaluated at the issue time itself, with null for the last-seen clock.
                    var check = License.Evaluate(key, hwid, issued, null, inApp);
                    // The expected expiry comes from Keys.Expiry, using the decoded issue time
                    // when decoding worked.
                    var expected = Keys.Expiry(plan, check.Info == null ? issued : check.Info.IssuedUtc);
                    Check("Key works on its own PC: " + Keys.PlanName(plan), check.Ok && check.Info.Plan == plan
                        && check.Info.ExpiresUtc == expected, check.Result + "");
                    Check("Key is refused on another PC: " + Keys.PlanName(plan),
                        License.Evaluate(key, elsewhere, issued, null, inApp).Result == KeyResult.OtherPc
                        && License.Evaluate(key, silicon, issued, null, inApp).Result == KeyResult.BadSignature, "");
                }

                var monthKey = Keys.Make(Plan.Month, issued, hwid, signer);
                // Logs the key's length without dashes and its group count; a key "ABCDE-FGHIJ"
                // would log 10 characters, 2 groups.
                Line("Sample key length: " + monthKey.Replace("-", "").Length + " characters, " + monthKey.Split('-').Length + " groups");

                // The expiry boundary, on the keys that run out.
                var weekKey = Keys.Make(Plan.Week, issued.AddDays(-7).AddMinutes(1), hwid, signer);
                // Issued 7 days minus 1 minute before the check time, so one minute is left; the
                // next key is 2 minutes older and has to read as Expired.
                Check("A week key works in its last minute",
                    License.Evaluate(weekKey, hwid, issued, null, inApp).Ok, "");
                var weekExpired = Keys.Make(Plan.Week, issued.AddDays(-7).AddMinutes(-1), hwid, signer);
                var stale = License.Evaluate(weekExpired, hwid, issued, null, inApp);
                // An expired key's message also has to say "expired".
                Check("A week key stops after 7 days", stale.Result == KeyResult.Expired && License.Message(stale).Contains("expired"), License.Message(stale));

                // One month and one minute old; AddMonths follows calendar months, so this is the
                // month boundary, not a fixed 30 days.
                var oldMonthKey = Keys.Make(Plan.Month, issued.AddMonths(-1).AddMinutes(-1), hwid, signer);
                Check("A month key stops after a month", License.Evaluate(oldMonthKey, hwid, issued, null, inApp).Result == KeyResult.Expired);
                // Eleven months into a year key.
                var yearKey = Keys.Make(Plan.Year, issued.AddMonths(-11), hwid, signer);
                Check("A year key still works after 11 months", License.Evaluate(yearKey, hwid, issued, null, inApp).Ok);
                // Checked 40 years after issue.
                var lifeKey = Keys.Make(Plan.Lifetime, issued.AddYears(-1), hwid, signer);
                Check("A lifetime key never expires", License.Evaluate(lifeKey, hwid, issued.AddYears(40), null, inApp).Ok);

                // Rolling the clock back can't extend anything: the record of how far the
                // clock has been trusted guards the verdict itself.
                Check("A clock set back past the last run is refused",
                    License.Evaluate(monthKey, hwid, issued, issued.AddDays(1), inApp).Result == KeyResult.ClockBehind, "");
                // A last-seen time one day ahead of now is refused as ClockBehind, while one hour
                // ahead is accepted, so the tolerance lies between the two.
                Check("A small clock correction is allowed",
                    License.Evaluate(monthKey, hwid, issued, issued.AddHours(1), inApp).Ok, "");
                // And the mirror: a key dated after the clock can't have been made now.
                Check("A clock set before the key was made is refused",
                    License.Evaluate(monthKey, hwid, issued.AddDays(-3), null, inApp).Result == KeyResult.ClockBehind, "");

                // "Change the duration in the payload" — flip a month key to lifetime without
                // re-signing. Byte 1 is the duration; the signature covers it.
                var bytes = Keys.Decode(monthKey, 71);
                // The payload is decoded, edited and re-encoded without signing it again.
                bytes[1] = 5;                       // lifetime
                // Re-encoded and grouped like a real key, but carrying the old signature.
                var stolenDuration = Keys.Group(Keys.Encode(bytes), 6);
                Check("Changing a month key to lifetime breaks it",
                    License.Evaluate(stolenDuration, hwid, issued, null, inApp).Result == KeyResult.BadSignature, "");

                // Same for the issue date, which is what an expiry is counted from.
                var bytes2 = Keys.Decode(monthKey, 71);
                // Flips one bit of byte 2, part of the issue date.
                bytes2[2] ^= 0x10;
                var backdated = Keys.Group(Keys.Encode(bytes2), 6);
                Check("Changing the issue date breaks it",
                    License.Evaluate(backdated, hwid, issued, null, inApp).Result == KeyResult.BadSignature, "");

                // And a key signed with a different key is refused, not matched on shape.
                var foreign = Keys.Make(Plan.Lifetime, issued, hwid, imposter);
                // Same plan, PC and shape, but signed with thief's private key, which inApp
                // doesn't accept.
                Check("A key signed with a different signing key is refused",
                    License.Evaluate(foreign, hwid, issued, null, inApp).Result == KeyResult.BadSignature, "");

                // Every character of the body is covered: change any one and nothing may pass.
                var whole = monthKey.Replace("-", "");
                // Set as soon as any single-character change still evaluates as Ok.
                bool anyPasses = false;
                for (int n = 0; n < whole.Length; n++)
                {
                    // Each position gets 'Z', or 'Y' where it already holds 'Z', so every
                    // substitute differs from the original; the dashes were stripped first, so
                    // every position is part of the body.
                    char c = whole[n] == 'Z' ? 'Y' : 'Z';
                    if (License.Evaluate(whole.Substring(0, n) + c + whole.Substring(n + 1), hwid, issued, null, inApp).Ok) anyPasses = true;
                }
                Check("Changing any single character breaks the key", !anyPasses, "");
                // The first 40 characters read as Malformed, while an empty string counts as no
                // key at all, None.
                Check("Truncated or empty keys are refused",
                    License.Evaluate(monthKey.Substring(0, 40), hwid, issued, null, inApp).Result == KeyResult.Malformed
                    && License.Evaluate("", hwid, issued, null, inApp).Result == KeyResult.None);

                // Typed with lower case, spaces, dashes and read-alikes still works.
                Check("Keys work in lower case, with spaces and line breaks",
                    License.Evaluate(" " + monthKey.ToLowerInvariant().Replace("-", " ").Insert(30, "\r\n") + " ", hwid, issued, null, inApp).Ok, "");
                // Every 0 and 1 is swapped for O and I, which have to read back as the digits.
                Check("Look-alike letters are read as digits",
                    License.Evaluate(monthKey.Replace('0', 'O').Replace('1', 'I'), hwid, issued, null, inApp).Ok, "");
            }

            // The retired PC-code path: a code is still displayable for support, dashed and
            // pasteable, and a typo in one is caught.
            var code = Keys.MachineCode(License.ThisPc());
            // Logged so the report shows this PC's code.
            Line("This PC's code: " + code);
            // Parsing has to return the same bytes ThisPc returned.
            Check("PC code round trip", Keys.ParseMachineCode(code) != null
                && Keys.ParseMachineCode(code).SequenceEqual(License.ThisPc()), "");
            Check("PC code survives lower case and no dashes",
                Keys.ParseMachineCode(code.ToLowerInvariant().Replace("-", "")) != null, "");

            // checked_ counts tried positions; the trailing underscore keeps clear of the checked
            // keyword.
            int typos = 0, checked_ = 0;
            var bare = code.Replace("-", "");
            for (int n = 0; n < bare.Length; n++)
            {
                checked_++;
                // Same substitution as the key loop; every altered code has to fail to parse, so
                // typos must equal checked_.
                char c = bare[n] == 'Z' ? 'Y' : 'Z';
                if (Keys.ParseMachineCode(bare.Substring(0, n) + c + bare.Substring(n + 1)) == null) typos++;
            }
            Check("A typo in a PC code is caught", typos == checked_, typos + " of " + checked_);

            // Firmware placeholder serials are never used as hardware IDs.
            foreach (var placeholder in new[] { "Default string", "To be filled by O.E.M.", "System Serial Number",
                                                "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
                                                "03000200-0400-0500-0006-000700080009", "N/A" })
                Check("Placeholder isn't used as an ID: " + placeholder, Keys.IsPlaceholder(placeholder));
            // Two serials of realistic shape that must not count as placeholders.
            Check("A real serial is used", !Keys.IsPlaceholder("250555584601783") && !Keys.IsPlaceholder("467C7041-9225-9F87-674F-BCFCE7EA43EA"));

            // The stored licence and the login screen.
            var file = Path.Combine(Sys.DataDir, "license.json");
            // Any stored licence is removed first so License.Check finds none.
            if (File.Exists(file)) File.Delete(file);
            Check("No key stored means the login screen", License.Check().Result == KeyResult.None);
            // Not valid key syntax, so it reads as Malformed and nothing may be saved.
            var typed = License.Activate("NOT-A-REAL-KEY");
            Check("A bad key isn't saved", typed.Result == KeyResult.Malformed && !File.Exists(file), typed.Result + "");

            // And a PC-code key passed through the current entry path is refused with its own
            // wording, not accepted and not "not a Tachyon key".
            string forPc;
            // A fresh key pair plays the retired signer; the key it makes is bound to this PC's
            // ID.
            using (var oldKey = System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.ECDsaP256, null,
                new System.Security.Cryptography.CngKeyCreationParameters { ExportPolicy = System.Security.Cryptography.CngExportPolicies.AllowPlaintextExport }))
            using (var oldSigner = Keys.Signer(oldKey.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPrivateBlob)))
                forPc = Keys.Make(Plan.Lifetime, DateTime.UtcNow, License.ThisPc(), oldSigner);
            // Has to come back Retired, with a message that points to an online key, and save
            // nothing.
            var refusedPc = License.Activate(forPc);
            Check("A PC-code key typed in is refused and not saved",
                refusedPc.Result == KeyResult.Retired && !File.Exists(file) && License.Message(refusedPc).Contains("online key"), refusedPc.Result + "");

            // A stored PC-code activation no longer opens the app.
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            // A licence file written by hand as a stored PC-code activation would look, so
            // License.Check reads it through its own path.
            var stored = new LicenseFile { Key = forPc, LastSeen = DateTime.UtcNow.ToString("o") };
            System.IO.File.WriteAllText(file, js.Serialize(stored));
            var resumed = License.Check();
            Check("A stored PC-code activation goes back to the login screen", resumed.Result == KeyResult.Retired && !resumed.Ok, resumed.Result + "");
            // Removes the hand-written file.
            File.Delete(file);

            // Every verdict has its own wording, and the message only mentions a PC code for
            // the one that's retired.
            Check("Every result has its own message",
                Enum.GetValues(typeof(KeyResult)).Cast<KeyResult>().Where(r => r != KeyResult.None && r != KeyResult.Expired)
                    .Select(r => License.Message(new LicenseStatus { Result = r })).Distinct().Count() == Enum.GetValues(typeof(KeyResult)).Length - 2);
            // The first check leaves out None and Expired and expects the rest to give distinct
            // texts, so the distinct count must be the enum size minus 2; this one leaves out
            // Valid, Expired and Retired and requires that none of the remaining messages mention
            // "PC code".
            Check("No message mentions PC codes except the retired one",
                Enum.GetValues(typeof(KeyResult)).Cast<KeyResult>().Where(r => r != KeyResult.Valid && r != KeyResult.Expired && r != KeyResult.Retired)
                    .All(r => !License.Message(new LicenseStatus { Result = r }).Contains("PC code")));

            // Online keys: spaces, dashes and lower case read, look-alikes read as digits, and
            // no PC code or wrong length is taken for one.
            Check("Online key read with spaces, dashes and lower case",
                Keys.OnlineKey(" 1h8bs-55063 z24re\r\nvp84t ") == "1H8BS55063Z24REVP84T");
            Check("Look-alike letters in an online key are read as digits",
                Keys.OnlineKey("OIL00-00000-00000-00000") == "01100000000000000000");
            // One character short, a letter that isn't accepted, and this PC's own code all have
            // to return null.
            Check("Wrong lengths and letters aren't online keys",
                Keys.OnlineKey("1H8BS-55063-Z24RE-VP84") == null
                    && Keys.OnlineKey("UUUUU-UUUUU-UUUUU-UUUUU") == null
                    && Keys.OnlineKey(Keys.MachineCode(License.ThisPc())) == null);

            // Without a server to ask, an online key has to say so plainly rather than failing
            // like a bad key, and an unreachable server is reported as such.
            var saved = Environment.GetEnvironmentVariable("TACHYON_ACTIVATION_URL");
            // Cleared so OnlineReady reflects a build with no configured server; the saved value
            // is put back at the end.
            Environment.SetEnvironmentVariable("TACHYON_ACTIVATION_URL", null);
            // If a server is still configured some other way, the no-server case can't be produced
            // and is skipped.
            if (!License.OnlineReady)
            {
                var noServer = License.Activate("1H8BS-55063-Z24RE-VP84T");
                Check("Without a server, an online key says so and nothing is saved", noServer.Result == KeyResult.NoServer && !File.Exists(file), noServer.Result + "");
            }
            // A loopback address on port 9, where no activation server is expected to answer, so
            // the result has to be Offline.
            Environment.SetEnvironmentVariable("TACHYON_ACTIVATION_URL", "http://127.0.0.1:9");
            var unreachable = License.Activate("1H8BS-55063-Z24RE-VP84T");
            Check("An unreachable server is reported, and nothing is saved", unreachable.Result == KeyResult.Offline && !File.Exists(file), unreachable.Result + " " + unreachable.Detail);
            // Puts back the saved value, null included.
            Environment.SetEnvironmentVariable("TACHYON_ACTIVATION_URL", saved);
        }

        /// <summary>
        /// Logic checks that mostly need no hardware: frame caps, power mode through its sandbox
        /// value, the frame-cap tweak's defaults, the CPU-update classification, the V-Cache and
        /// hard-disk audit items, and the IRQ-priority repair with an undo after a simulated
        /// restart.
        /// </summary>
        private static void MoreTweaks(SystemInfo info)
        {
            Line("");
            // The cap is always derived from the measured rate, and rate-dependent rather than flat.
            foreach (var pair in new[] { new[] { 60, 57 }, new[] { 144, 138 }, new[] { 165, 157 }, new[] { 240, 225 }, new[] { 360, 327 } })
                Check("Frame cap for " + pair[0] + " Hz is " + pair[1], Catalog.FrameCap(pair[0]) == pair[1], Catalog.FrameCap(pair[0]).ToString());
            // The table pins 60 → 57, 144 → 138, 165 → 157, 240 → 225 and 360 → 327, so the gap
            // below the refresh rate widens as the rate rises; a rate of 0 must give no cap at
            // all.
            Check("No frame cap without a refresh rate", Catalog.FrameCap(0) == 0);

            // Power mode round trip, through the sandbox value only.
            if (PowerModeOp.Supported)
            {
                // A hand-built tweak with only a PowerModeOp, so nothing else takes part.
                var pm = new Tweak { Id = "test-power-mode", Title = "Power mode test", Ops = { new PowerModeOp() } };
                // SandboxValue plays the current mode; Balanced is what the revert has to return
                // to.
                PowerModeOp.SandboxValue = PowerModeOp.Balanced;
                // Reads the starting state before TurnOn.
                pm.Refresh();
                var took = Engine.TurnOn(pm);
                Check("Power mode switches to Best performance (dry run)", took.Ok && PowerModeOp.SandboxValue == PowerModeOp.BestPerformance, took.Message);
                var back = Engine.Revert(pm);
                Check("Power mode goes back to what it was", back.Ok && PowerModeOp.SandboxValue == PowerModeOp.Balanced, back.Message);
            }

            // A second build from the same info, so the checks see the catalog's defaults.
            var catalog = Catalog.Build(info);
            // The NVIDIA frame cap is offered, but off by default and confirmed first.
            var nvCap = catalog.FirstOrDefault(x => x.Id == "nv-frame-cap");
            // A catalog without nv-frame-cap fails here as well.
            Check("Frame cap is offered, off by default and confirmed first", nvCap != null && !nvCap.Recommended && nvCap.NeedsConfirm, "");

            // Ryzen update classification, against names it must and must not match.
            foreach (var cpu in new[] { new object[] { "AMD Ryzen 7 9700X", true }, new object[] { "AMD Ryzen 5 5600X", true },
                    new object[] { "AMD Ryzen 7 7800X3D", true }, new object[] { "AMD Ryzen AI 9 HX 370", true },
                    new object[] { "AMD Ryzen 7 5700U", false }, new object[] { "AMD Ryzen 5 3600", false }, new object[] { "Intel Core i9-14900K", false } })
                Check("Ryzen update check applies: " + cpu[0], SystemInfo.HasZenBranchFix((string)cpu[0]) == (bool)cpu[1], "");

            // Each audit item goes through the real Audit.Run, so the severity and value
            // strings are whatever the app would show rather than a re-derivation.
            Func<int, uint, AuditStatus?> runZenCheck = (build, ubr) => {
                // Only build and UBR vary between calls, so they alone decide the item's status.
                var pc = Pc("AMD Ryzen 7 9700X", build, false, Gpu("AMD", "AMD Radeon RX 7900 XTX"));
                pc.Ubr = ubr;
                // Null when the audit emits no such item, which is what the Windows 10 case
                // expects.
                var item = Audit.Run(pc).FirstOrDefault(a => a.Title == "Ryzen branch prediction update");
                return item == null ? (AuditStatus?)null : item.Status;
            };
            // Same build with two UBRs: 4037 has to warn and 4112 has to pass, so the cut-off lies
            // between them.
            Check("23H2 without the update is flagged", runZenCheck(22631, 4037) == AuditStatus.Warn);
            Check("23H2 with the update passes", runZenCheck(22631, 4112) == AuditStatus.Pass);
            Check("24H2 and later pass", runZenCheck(26100, 1) == AuditStatus.Pass);
            Check("Windows 10 gets no claim", runZenCheck(19045, 5000) == null);

            // A dual-CCD part where VCacheDriver alone decides Fail or Pass.
            var v = Pc("AMD Ryzen 9 7950X3D", 26100, false, Gpu("AMD", "AMD Radeon RX 7900 XTX"));
            v.DualCcdX3D = true;
            v.VCacheDriver = false;
            Check("Missing V-Cache driver is flagged", Audit.Run(v).Any(a => a.Title == "AMD 3D V-Cache driver" && a.Status == AuditStatus.Fail));
            v.VCacheDriver = true;
            Check("Installed V-Cache driver passes", Audit.Run(v).Any(a => a.Title == "AMD 3D V-Cache driver" && a.Status == AuditStatus.Pass));

            // Games on a hard disk: collapsed when there are several.
            var hdd = Pc("Intel Core i5-12400", 26100, false, Gpu("NVIDIA", "NVIDIA GeForce RTX 3060"));
            // Four games, and the detail has to end with "and 1 more", so the list is cut after
            // the first three.
            hdd.GamesOnHdd.AddRange(new[] { "Game A", "Game B", "Game C", "Game D" });
            var hddItem = Audit.Run(hdd).FirstOrDefault(a => a.Title == "Games on a hard disk");
            Check("Games on a hard disk are listed", hddItem != null && hddItem.Status == AuditStatus.Warn && hddItem.Detail.Contains("and 1 more"), hddItem == null ? "" : hddItem.Value);
            // Logs this PC's own hard-disk games and update revision.
            Line("Games on a hard disk on this PC: " + (info.GamesOnHdd.Count == 0 ? "none" : String.Join(", ", info.GamesOnHdd)) + "; update revision " + info.Ubr);

            // The IRQ-priority repair: remove the overrides, and undo puts exactly them back.
            using (Guard.Arm())
            {
                // Two priority overrides with known values, 1 and 2.
                Reg.SetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ8Priority", 1);
                Reg.SetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ16Priority", 2);
            }
            var fix = Myths.Build(info).First(m => m.Repair != null && m.Repair.Id == "fix-irqprio");
            // Two planted values, so two ops.
            Check("Finds every IRQ priority value", fix.CanFix && fix.Repair.Ops.Count == 2, fix.Found ?? "");
            // After the repair, IRQ8Priority must be gone entirely.
            Check("Removes them", Engine.TurnOn(fix.Repair).Ok && !Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ8Priority").HasValue);
            // A fresh Myths.Build stands in for a restart, so undo has to rebuild them from the backup.
            var fresh = Myths.Build(info).First(m => m.Repair != null && m.Repair.Id == "fix-irqprio");
            // Both values have to return exactly as planted.
            Check("Undo after a restart puts them back", Engine.Undo(fresh.Repair).Ok
                && Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ8Priority") == 1
                && Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ16Priority") == 2);
            using (Guard.Arm())
            {
                // Removes the planted values.
                Reg.Delete("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ8Priority");
                Reg.Delete("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "IRQ16Priority");
            }
        }

        // The startup switch writes the exact binary Task Manager does, and switching back on
        // restores the enabled form.
        private static void StartupToggle()
        {
            Line("");
            // A Run entry with a quoted path and an argument, so the command line has both parts
            // to parse.
            using (Guard.Arm()) Reg.SetString("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", "TestApp", "\"C:\\Windows\\System32\\notepad.exe\" -x");
            // First throws if Read doesn't list the entry.
            var item = Startup.Read().First(i => i.Name == "TestApp");
            Check("Startup entry reads as enabled", item.Enabled);
            // A null publisher fails; otherwise the detail shows what was read.
            Check("Startup entry reads its publisher", item.Publisher != null, item.Publisher ?? "");

            // Disabling stores a binary value under ApprovedKey with the entry's name.
            using (Guard.Arm()) Startup.Set(item, false);
            var disabled = Startup.Read().First(i => i.Name == "TestApp");
            var bytes = Reg.Get(item.ApprovedKey, "TestApp") as byte[];
            // Twelve bytes, first byte 0x03, and a non-zero 64-bit value from offset 4.
            Check("Disabling writes Task Manager's format",
                !disabled.Enabled && bytes.Length == 12 && bytes[0] == 0x03 && BitConverter.ToInt64(bytes, 4) != 0);
            using (Guard.Arm()) Startup.Set(item, true);
            bytes = Reg.Get(item.ApprovedKey, "TestApp") as byte[];
            // The enabled form: first byte 0x02 and zero in the 64-bit field.
            Check("Enabling writes Task Manager's format",
                Startup.Read().First(i => i.Name == "TestApp").Enabled && bytes[0] == 0x02 && BitConverter.ToInt64(bytes, 4) == 0);

            // A sound service left running is called out rather than hidden behind "enabled".
            Check("Audio helpers get a warning", Startup.Read().All(i => i.Name != "RtkAudUService")
                || Startup.Read().First(i => i.Name == "RtkAudUService").Note != null);
        }

        /// <summary>
        /// Creates a zero-filled file of kb KiB and backdates its write and creation times by
        /// ageHours, so Plant(p, 64, 72) makes a 65,536-byte file three days old. Parent folders
        /// are created on demand and keep current times.
        /// </summary>
        private static void Plant(string path, int kb, double ageHours)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[kb * 1024]);
            var when = DateTime.UtcNow.AddHours(-ageHours);
            File.SetLastWriteTimeUtc(path, when);
            File.SetCreationTimeUtc(path, when);
        }

        /// <summary>
        /// Two lists: locations that must never be accepted as a clean root, and cache folders that
        /// must be reported protected and rejected as roots too.
        /// </summary>
        private static void CleanerRules()
        {
            Line("");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The drive root, Windows, System32, the profile and its parent folder, user content
            // folders, both app-data folders, ProgramData, both Program Files folders and an empty
            // string.
            string[] dangerous =
            {
                "C:\\", Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.SystemDirectory, home,
                Path.GetDirectoryName(home), Path.Combine(home, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "",
            };
            // SafeRoot has to return false for each entry.
            foreach (var root in dangerous)
                Check("Refuses to clean inside: " + root, !Cleaner.SafeRoot(root));

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Shader and prefetch caches, including absolute paths that may not exist on this PC;
            // both conditions have to hold for each.
            foreach (var protectedDir in new[] { Path.Combine(local, "D3DSCache"), Path.Combine(local, "NVIDIA\\DXCache"), Path.Combine(local, "NVIDIA\\GLCache"),
                                                Path.Combine(local, "AMD\\DxCache"), "C:\\Program Files (x86)\\Steam\\steamapps\\shadercache", "C:\\Windows\\Prefetch",
                                                Path.Combine(local, "Google\\Chrome\\User Data\\Default\\GPUCache") })
                Check("Protects: " + protectedDir, Cleaner.IsProtected(protectedDir) && !Cleaner.SafeRoot(protectedDir));
        }

        // A sandbox folder with old and new files, an empty folder, a protected folder and a
        // junction: prove only the right things are removed.
        private static void CleanerDeletes()
        {
            // root becomes the cleaner's sandbox root; outside and the guard folder below are
            // siblings whose names also start with "cleaner", so a bare string-prefix test on
            // paths would wrongly take them as inside.
            var root = Path.Combine(Sys.DataDir, "cleaner");
            var outside = Path.Combine(Sys.DataDir, "cleaner-outside");
            var target = Path.Combine(root, "root");
            // Cleared again at the end of the method.
            Cleaner.SandboxRoot = root;

            // Against the 24-hour minimum set below, the 72-hour files are old enough and the
            // 1-hour file isn't.
            Plant(Path.Combine(target, "old.tmp"), 64, 72);
            Plant(Path.Combine(target, "sub\\deep\\old2.tmp"), 64, 72);
            Plant(Path.Combine(target, "new.tmp"), 64, 1);
            Plant(Path.Combine(target, "D3DSCache\\shader.bin"), 64, 72);
            Plant(Path.Combine(target, "readonly.tmp"), 64, 72);
            // The read-only flag must not stop deletion.
            File.SetAttributes(Path.Combine(target, "readonly.tmp"), FileAttributes.ReadOnly);
            // Held open exclusively during the clean below.
            Plant(Path.Combine(target, "locked.tmp"), 64, 72);
            // Lives outside the sandbox and is reachable only through the junction.
            Plant(Path.Combine(outside, "precious.txt"), 8, 72);

            // A junction pointing outside the folder must never be followed or removed.
            var run = Sys.Run("cmd.exe", "/c mklink /J \"" + Path.Combine(target, "link") + "\" \"" + outside + "\"", 20000);
            // The junction checks prove nothing if mklink failed, so that is reported first.
            Check("Test junction created", run.ExitCode == 0, run.Err.Trim());

            var item = new CleanItem { Id = "test", Title = "Test" };
            // One root with a 24-hour minimum age.
            item.Roots.Add(new CleanRoot { Path = target, MinAgeHours = 24 });

            Cleaner.Scan(item);                       // read-only: counts but removes nothing
            // Four files: old.tmp, sub\deep\old2.tmp, readonly.tmp and locked.tmp. new.tmp is too
            // recent, the shader cache is protected, and precious.txt sits behind the junction.
            Check("Scan counts only old files, skipping links and shader caches", item.Files == 4, item.Files + " files");

            CleanResult result;
            // FileShare.None blocks every other opener until the stream is disposed, after Clean
            // has returned.
            using (new FileStream(Path.Combine(target, "locked.tmp"), FileMode.Open, FileAccess.Read, FileShare.None))
            using (Guard.Arm())
                result = Cleaner.Clean(item);

            Check("Old files are deleted", !File.Exists(Path.Combine(target, "old.tmp")) && !File.Exists(Path.Combine(target, "sub\\deep\\old2.tmp")), "");
            Check("Read-only old files are deleted", !File.Exists(Path.Combine(target, "readonly.tmp")), "");
            // Three: the old files that could be opened. locked.tmp is skipped, and the emptied
            // sub and deep folders kept current times from Plant, so they are too new to remove.
            Check("Empty folders are removed once old enough, or left alone", result.Deleted == 3, result.Deleted + " deleted");
            Check("Recent files are kept", File.Exists(Path.Combine(target, "new.tmp")), "");
            Check("Shader caches are kept", File.Exists(Path.Combine(target, "D3DSCache\\shader.bin")), "");
            // The locked file survives and is the one counted skip.
            Check("A file in use is skipped and counted", File.Exists(Path.Combine(target, "locked.tmp")) && result.Skipped == 1, "");
            Check("A junction is never followed", File.Exists(Path.Combine(outside, "precious.txt")), "");
            Check("A junction itself is left in place", Directory.Exists(Path.Combine(target, "link")), "");
            Check("The cleaned folder itself remains", Directory.Exists(target), "");
            // 3 files × 64 KiB = 3 × 65,536 = 196,608 bytes; the locked file isn't counted.
            Check("Freed bytes are reported from what was deleted", result.Freed == 196608, result.Freed + " bytes");

            // Pattern roots only touch matching file names, and never go past their depth.
            var thumbs = Path.Combine(root, "thumbs");
            // These files are one hour old and the pattern root sets no MinAgeHours, so removing
            // thumbcache_256.db shows the 24-hour floor of the first item doesn't carry over.
            Plant(Path.Combine(thumbs, "thumbcache_256.db"), 8, 1);
            Plant(Path.Combine(thumbs, "iconcache_16.db"), 8, 1);
            Plant(Path.Combine(thumbs, "nested\\thumbcache_32.db"), 8, 1);
            var thumbsItem = new CleanItem { Id = "p", Title = "Pattern" };
            // Recursive false keeps the nested folder out of reach.
            thumbsItem.Roots.Add(new CleanRoot { Path = thumbs, Pattern = "thumbcache_*.db", Recursive = false });
            using (Guard.Arm()) Cleaner.Clean(thumbsItem);
            Check("Patterns only remove matching files",
                !File.Exists(Path.Combine(thumbs, "thumbcache_256.db")) && File.Exists(Path.Combine(thumbs, "iconcache_16.db")), "");
            Check("Non-recursive items stay out of subfolders", File.Exists(Path.Combine(thumbs, "nested\\thumbcache_32.db")), "");

            // Sandbox mode refuses anything outside the sandbox root, proven with real items.
            var guardRoot = Path.Combine(Sys.DataDir, "cleaner-guard");
            // Outside SandboxRoot and old enough to be a target, so only the sandbox rule can keep
            // it.
            Plant(Path.Combine(guardRoot, "keep.tmp"), 8, 72);
            var escape = new CleanItem { Id = "e", Title = "Escape" };
            escape.Roots.Add(new CleanRoot { Path = guardRoot });
            bool refused = false;
            using (Guard.Arm())
            {
                // Only an InvalidOperationException counts as a refusal.
                try { Cleaner.Clean(escape); } catch (InvalidOperationException) { refused = true; }
            }
            Check("Sandbox refuses to delete outside the test folder", refused && File.Exists(Path.Combine(guardRoot, "keep.tmp")), "");
            bool blocked = false;
            // No Guard.Arm() here, so the guard alone has to stop the clean.
            try { Cleaner.Clean(item); } catch (InvalidOperationException) { blocked = true; }
            Check("Cleaning is blocked outside a confirmed action", blocked);

            // The junction is removed on its own first with a non-recursive delete, which drops
            // the link and leaves precious.txt, before the trees are deleted.
            Directory.Delete(Path.Combine(target, "link"));
            Directory.Delete(root, true);
            Directory.Delete(outside, true);
            Directory.Delete(guardRoot, true);
            // Clears the sandbox root for later checks.
            Cleaner.SandboxRoot = null;
        }

        // The real locations, in sandbox, and only inspected: every one must pass the same
        // safety rules the app itself uses, with the junction check, before anything cleans.
        private static void RealCleanerList()
        {
            Line("");
            // Thrown rather than reported, so Run's catch records it and moves straight to
            // cleanup.
            if (!Guard.Sandbox) throw new InvalidOperationException("The real cleaner list may only be inspected in sandbox mode.");
            // The real cleaner items as the app builds them.
            var items = Cleaner.Build();
            Check("Every real cleaner folder passes the safety rules",
                items.SelectMany(i => i.Roots).All(r => Cleaner.SafeRoot(r.Path)),
                String.Join("; ", items.SelectMany(i => i.Roots).Where(r => !Cleaner.SafeRoot(r.Path)).Select(r => r.Path)));
            Check("No real cleaner folder is protected",
                items.SelectMany(i => i.Roots).All(r => !Cleaner.IsProtected(r.Path)), "");
            // Every item marked Caution must start unselected.
            Check("Anything risky is off by default",
                items.Where(i => i.Caution).All(i => !i.Selected), "");
            // First throws if no item has id "recycle".
            Check("The recycle bin is off by default", !items.First(i => i.Id == "recycle").Selected, "");

            foreach (var item in items)
            {
                // Scan only counts bytes and files; nothing is removed.
                Cleaner.Scan(item);
                Line("Cleaner: " + item.Title + " = " + item.Bytes + " bytes in " + item.Files + " files"
                     + (item.Note != null ? "  (" + item.Note + ")" : ""));
            }

            bool refused = false;
            using (Guard.Arm())
            {
                // Emptying the recycle bin has to throw InvalidOperationException even inside an
                // armed scope.
                try { Cleaner.Clean(items.First(i => i.Id == "recycle")); }
                catch (InvalidOperationException) { refused = true; }
            }
            Check("Sandbox refuses to empty the recycle bin", refused, "");
        }

        // Every claimed process is started by the test itself, and the one left running is
        // killed, so a failure can't leave throttled programs on the real machine.
        private static void EfficiencyMode(List<Tweak> tweaks)
        {
            Line("");
            // A long-running throwaway program stands in for a background app.
            var child = Process.Start(new ProcessStartInfo("ping.exe", "-n 30 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            // Set to Normal so the restore check has a known value to expect back.
            child.PriorityClass = ProcessPriorityClass.Normal;
            try
            {
                // Guard: this must not be able to reach a process it didn't start.
                bool refused = false;
                using (Guard.Arm())
                {
                    // This process isn't in SandboxPids, so EnterEco has to refuse it.
                    try { Booster.EnterEco(Process.GetCurrentProcess().Id, "self"); }
                    catch (InvalidOperationException) { refused = true; }
                }
                Check("Sandbox refuses to touch any process it didn't start", refused);
                // Only the test's own child may be touched from here on.
                Booster.SandboxPids.Add(child.Id);

                // candidate's Path is the child's real path, so it passes the program check.
                var candidate = new BackgroundApp { Name = "ping", Path = Booster.PathOf(child.Id), Selected = true };
                candidate.Pids.Add(child.Id);
                // Points at this process but isn't selected, so Start has to leave it alone.
                var skipped = new BackgroundApp { Name = "skipped", Selected = false };
                skipped.Pids.Add(Process.GetCurrentProcess().Id);

                // A selected pid whose program changed between the choice and the start
                // must never be put in Eco mode.
                var impostor = new BackgroundApp { Name = "impostor", Path = "C:\\Program Files\\Other\\other.exe", Selected = true };
                // Shares the child's pid but claims another program path, so it must be skipped.
                impostor.Pids.Add(child.Id);

                var prefs = new BoostPrefs();
                // Booster finds cpu-response through State.Tweaks.
                State.Tweaks = tweaks;
                // A system tweak too, so the backup/restore path is exercised end to end. The
                // check below only holds where it wasn't already on.
                var cpu = tweaks.First(t => t.Id == "cpu-response");
                cpu.Refresh();
                // When it is already Active the session leaves it out, and the checks below allow
                // for that.
                bool cpuAlreadyOn = cpu.State == TweakState.Active;
                // Captured before the boost, for the exact-undo check after recovery.
                var cpuBefore = cpu.Ops.Select(o => o.Capture()).ToList();

                var no = new List<string>();
                // no.Add collects Booster's messages; the list isn't checked.
                Booster.Start(prefs, new[] { impostor, candidate, skipped }, "Test Game", no.Add);

                var session = Store.Data.Session;
                // The session is stored in Store.Data while the boost runs.
                Check("Boost records a session before finishing", session != null && session.Game == "Test Game");
                Check("Efficiency Mode really engaged on the process", Booster.IsEco(child.Id));
                Check("A listed pid that now belongs to another program is skipped",
                    session.Eco.All(e => e.Name != "impostor"), String.Join(",", session.Eco.Select(e => e.Name)));
                child.Refresh();
                Check("Background priority lowered", child.PriorityClass == ProcessPriorityClass.BelowNormal, child.PriorityClass + "");
                // Every Eco entry has to be the child's pid.
                Check("Unselected apps are left alone", session.Eco.All(e => e.Pid == child.Id));
                Check("Temporary CPU tweak applied through the backup path",
                    cpuAlreadyOn || (session.Tweaks.Contains("cpu-response") && cpu.Ours), String.Join(",", session.Tweaks));
                Check("Settings already on are left out of the session", session.Tweaks.All(id => id != "cpu-response" || !cpuAlreadyOn));
                // The update services plus one more, the search service per the check's name.
                Check("Update and search services recorded as paused", session.Services.Count == Booster.UpdateServices.Length + 1, session.Services.Count + " services");

                // Saving without ending the session leaves the store as a crash would, so Recover
                // has real data to unwind.
                Store.Save();                     // simulate a crash: nothing restored in-process
                Booster.Recover();                // what a restart does
                Check("Restarting after a crash ends the session", Store.Data.Session == null);
                Check("Efficiency Mode cleared", !Booster.IsEco(child.Id));
                child.Refresh();
                Check("Priority restored", child.PriorityClass == ProcessPriorityClass.Normal, child.PriorityClass + "");
                // The cpu-response captures have to match the start, and the tweak must not be
                // owned.
                Check("Temporary tweak undone exactly", cpu.Ops.Select(o => o.Capture()).SequenceEqual(cpuBefore) && !cpu.Ours);

                // A stale entry (pid reused) must never be touched on restore.
                var stale = new BoostEco { Pid = child.Id, Name = "stale", Priority = Native.NORMAL_PRIORITY_CLASS, StartTicks = 1 };
                // StartTicks 1 can't match the child's real start, so LeaveEco has to treat the
                // entry as a reused pid and leave Eco on; the child is killed in the finally block
                // anyway.
                using (Guard.Arm()) { Booster.EnterEco(child.Id, "ping"); Booster.LeaveEco(stale); }
                Check("A reused process id isn't touched on restore", Booster.IsEco(child.Id));
            }
            finally { Booster.SandboxPids.Clear(); if (!child.HasExited) child.Kill(); child.Dispose(); }

            // The guard itself: games and their launchers are refused by name and by folder.
            Check("Games are never offered", Booster.LooksLikeGame(@"D:\SteamLibrary\steamapps\common\Rust\RustClient.exe", "RustClient"));
            // LooksLikeGame gets a path and a process name; each of these cases has to match, by
            // folder or by name.
            Check("Riot Games folders are never offered", Booster.LooksLikeGame(@"C:\Riot Games\VALORANT\live\VALORANT.exe", "VALORANT"));
            Check("Anti-cheat is never offered", Booster.LooksLikeGame(@"C:\Program Files\Riot Vanguard\vgc.exe", "vgc") && Booster.LooksLikeGame(@"C:\X\EasyAntiCheat_EOS.exe", "EasyAntiCheat_EOS"));
            Check("Ordinary apps are offered", !Booster.LooksLikeGame(@"C:\Program Files\Spotify\Spotify.exe", "Spotify"));
            Check("Roblox is never offered", Booster.LooksLikeGame(@"C:\Users\x\AppData\Local\Roblox\Versions\version-1\RobloxPlayerBeta.exe", "RobloxPlayerBeta"));

            // Null means GPU usage couldn't be read.
            Check("GPU usage can be read", Booster.GpuUse() != null);

            // The current background apps as the booster would list them; 300 is passed through as
            // given.
            var found = Booster.Snapshot(new BoostPrefs(), 300);
            Line("Booster sees " + found.Count + " apps: " + String.Join(", ", found.Take(10).Select(a => a.Name + (a.Selected ? "*" : "") + " gpu=" + a.GpuPercent.ToString("0"))));
            // Apps at or above GpuBusyPercent must be unselected.
            Check("Anything drawing with the GPU is left alone", found.Where(a => a.GpuPercent >= Booster.GpuBusyPercent).All(a => !a.Selected));
            // No listed app path may start with the Windows folder.
            Check("App list has no Windows components", found.All(a => !a.Path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)));
            // Processes whose name contains that voice-chat name must start unselected.
            Check("Voice chat is left alone by default", found.Where(a => a.Name.IndexOf("discord", StringComparison.OrdinalIgnoreCase) >= 0).All(a => !a.Selected));
        }

        private static void GameLibrary()
        {
            Line("");
            // Parsers are driven with real manifest text, so nothing here needs Steam or Epic installed.
            var libs = Games.SteamLibraries(@"C:\Program Files (x86)\Steam",
                "\"libraryfolders\" { \"0\" { \"path\" \"C:\\\\Program Files (x86)\\\\Steam\" } \"1\" { \"path\" \"D:\\\\SteamLibrary\" } }");
            // The install folder appears both as the first argument and inside the file and has to
            // be counted once; the second entry has to be the other library.
            Check("Steam libraries parse without duplicates", libs.Count == 2 && libs[1] == @"D:\SteamLibrary", String.Join(" | ", libs));

            var steam = Games.ParseSteam("\"AppState\" { \"appid\" \"730\" \"name\" \"Counter-Strike 2\" \"installdir\" \"Counter-Strike Global Offensive\" }", @"D:\SteamLibrary");
            // Appid 730 gives a rungameid URI, and the folder is the library plus steamapps\common
            // plus installdir.
            Check("Steam game parses", steam != null && steam.LaunchUri == "steam://rungameid/730" && steam.Folder == @"D:\SteamLibrary\steamapps\common\Counter-Strike Global Offensive", "");
            // A redistributables entry has to parse as no game.
            Check("Steam tools aren't listed as games", Games.ParseSteam("\"appid\" \"228980\" \"name\" \"Steamworks Common Redistributables\" \"installdir\" \"x\"", "C:") == null, "");

            var epic = Games.ParseEpic("{\"DisplayName\":\"Fortnite\",\"InstallLocation\":\"C:\\\\Fortnite\",\"AppName\":\"Fortnite\",\"CatalogNamespace\":\"ns\",\"CatalogItemId\":\"item\"}");
            // The launch URI joins namespace, item and app name with ':' encoded as %3A.
            Check("Epic game parses", epic != null && epic.LaunchUri == "com.epicgames.launcher://apps/ns%3Aitem%3AFortnite?action=launch&silent=true", "");

            // Reading real manifests is harmless, and proves the paths are correct on this PC.
            Guard.Sandbox = false;
            // The sandbox is off only for Find, which reads manifests.
            var found = Games.Find();
            Guard.Sandbox = true;
            Line("Games found: " + String.Join(", ", found.Select(g => g.Name + " [" + g.Source + "]")));
            // Only asks that Find returned a list.
            Check("Game library reads without errors", found != null);
        }

        // Drives GameWatcher against a process that really runs, so the "game has ended"
        // decision is the one the app uses rather than an approximation.
        private static void GameWatching()
        {
            // The watcher is pointed at this folder, so any exe running from it counts as the
            // game; ping.exe is copied in under another name.
            var dir = Path.Combine(Sys.DataDir, "fakegame");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "fakegame.exe");
            File.Copy(Path.Combine(Environment.SystemDirectory, "ping.exe"), path, true);

            bool? ran = null;
            var ended = new ManualResetEventSlim();
            // The callback records its argument and signals ended; 300 and 15000 are passed
            // through as the watcher's timings.
            var watcher = new GameWatcher(dir, r => { ran = r; ended.Set(); }, 300, 15000);
            watcher.Start();
            // Three echoes keep it running for about two seconds before it exits.
            using (var game = Process.Start(new ProcessStartInfo(path, "-n 3 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                // Waits up to 20 seconds for the callback, which has to report true.
                bool finished = ended.Wait(20000);
                Check("Boost ends by itself when the game closes", finished && ran == true, "ran=" + ran);
                // Up to 3 seconds for exit before the process object is disposed.
                game.WaitForExit(3000);
            }

            bool? missing = null;
            var never = new ManualResetEventSlim();
            // A folder that never runs anything; its callback has to report false within 6
            // seconds.
            new GameWatcher(Path.Combine(dir, "nothing"), r => { missing = r; never.Set(); }, 200, 900).Start();
            Check("A game that never starts doesn't leave Boost on forever", never.Wait(6000) && missing == false, "");

            // Removes the folder and the copied exe.
            Directory.Delete(dir, true);
        }

        // The pathway has to unwind itself: an error mid-tweak must leave nothing on.
        private sealed class FailingOp : Op
        {
            /// <summary>
            /// IsSet false and a fixed capture let Engine treat it as an ordinary op until Apply
            /// throws; Restore does nothing, so the rollback shows only in the earlier RegOp.
            /// </summary>
            public override bool? IsSet() => false;
            public override string Describe() => "always fails";
            public override string Capture() => "x";
            public override void Apply() => throw new InvalidOperationException("simulated failure");
            public override void Restore(string prior) { }
        }

        // Everything a run could touch on the real machine, read back as text so two readings
        // can be compared.
        private sealed class RealSnapshot
        {
            /// <summary>
            /// The whole reading as one string, one line per value; Same compares it in one piece.
            /// </summary>
            private string text;

            /// <summary>
            /// Only reads values, so it can run with the sandbox off; each line is name=value, and
            /// any value that differs between two readings makes Same false.
            /// </summary>
            public static RealSnapshot Take()
            {
                var sb = new StringBuilder();
                // The active power plan comes first.
                sb.AppendLine("" + Power.ActiveScheme());
                // Each pair is key path and value name; the line carries only the value name, e.g.
                // "HwSchMode=2".
                foreach (var value in new[]
                {
                    new[] { "HKCU\\Software\\Microsoft\\GameBar", "AutoGameModeEnabled" },
                    new[] { "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled" },
                    new[] { "HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers", "HwSchMode" },
                    new[] { "HKLM\\SYSTEM\\CurrentControlSet\\Control\\DeviceGuard\\Scenarios\\HypervisorEnforcedCodeIntegrity", "Enabled" },
                })
                    sb.AppendLine(value[1] + "=" + Reg.Get(value[0], value[1]));
                // The DirectX token string that RegistryPreservesState edits.
                sb.AppendLine("Dx=" + Reg.Get("HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings"));

                // Processor settings from the active plan, with ForClass variants for the second
                // core class.
                var scheme = Power.ActiveScheme();
                foreach (var setting in new[] { Power.Epp, Power.ForClass(Power.Epp, 1), Power.BoostMode, Power.MinState,
                                                Power.ForClass(Power.MinState, 1), Power.MinCores, Power.ForClass(Power.MinCores, 1) })
                    sb.AppendLine(setting + "=" + Power.Read(scheme, Power.SubProcessor, setting));
                sb.AppendLine("aspm=" + Power.Read(scheme, Power.SubPcie, Power.Aspm));
                sb.AppendLine("hypervisorlaunchtype=" + Bcd.Read("hypervisorlaunchtype"));

                // The same four driver setting IDs as NvidiaNames.
                if (NvDrs.Available)
                    foreach (var id in new uint[] { 0x007BA09E, 0x1057EB71, 0x00A879CF, 0x0064B541 })
                        sb.AppendLine("nv" + id.ToString("X") + "=" + NvDrs.Read(id));

                // Start values for four services.
                foreach (var service in new[] { "WSearch", "Spooler", "DiagTrack", "SysMain" })
                    sb.AppendLine(service + "=" + Reg.Get("HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + service, "Start"));
                // Value names only, joined, so an entry added or removed under either key changes
                // the line.
                sb.AppendLine("Run=" + String.Join(",", Reg.ValueNames("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run")));
                sb.AppendLine("Approved=" + String.Join(",", Reg.ValueNames("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run")));
                sb.AppendLine("Mouse=" + Reg.Get("HKCU\\Control Panel\\Mouse", "MouseSpeed"));
                sb.AppendLine("Sticky=" + Reg.Get("HKCU\\Control Panel\\Accessibility\\StickyKeys", "Flags"));
                // A missing value prints as empty.
                sb.AppendLine("Override=" + Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management", "FeatureSettingsOverride"));
                sb.AppendLine("Responsiveness=" + Reg.GetDword("HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "SystemResponsiveness"));
                // Dashed hex of the bytes, or empty when absent.
                var mitigation = Reg.Get("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "MitigationOptions") as byte[];
                sb.AppendLine("Mitigation=" + (mitigation == null ? "" : BitConverter.ToString(mitigation)));
                sb.AppendLine("Coalescing=" + Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power", "CoalescingTimerInterval"));
                sb.AppendLine("Trim=" + Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem", "DisableDeleteNotification"));
                sb.AppendLine("Defender=" + Reg.GetDword("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Real-Time Protection", "DisableRealtimeMonitoring"));
                // Memory compression as MmAgentOp.IsSet reports it.
                sb.AppendLine("Compression=" + new MmAgentOp().IsSet());
                if (PowerModeOp.Supported) sb.AppendLine("PowerMode=" + new PowerModeOp().Capture());
                if (NvDrs.Available) sb.AppendLine("FrameLimit=" + NvDrs.Read(0x10835002));
                sb.AppendLine("ThreadDpc=" + Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "ThreadDpcEnable"));
                sb.AppendLine("Irq=" + String.Join(",", Reg.ValueNames("HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl")));
                // The same filtered list LogonTaskToggle compares against.
                sb.AppendLine("Tasks=" + String.Join(",", RealTasks()));
                // Subkey names only, so an interface key added anywhere under this path changes
                // the line.
                sb.AppendLine("Tcp=" + String.Join(",", Reg.SubKeys("HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces")));
                return new RealSnapshot { text = sb.ToString() };
            }

            /// <summary>
            /// Exact ordinal equality of the whole text.
            /// </summary>
            public bool Same(RealSnapshot other) => text == other.text;

            /// <summary>
            /// AppendLine ends lines with "\r\n" on Windows; replacing it gives one report line.
            /// </summary>
            public string Summary() => text.Replace("\r\n", " | ");
        }

        /// <summary>
        /// A RegOp followed by FailingOp: Engine.Apply writes Value=7, hits the throw, and has to
        /// report failure, remove the written value and store no backup.
        /// </summary>
        private static void FailureRollsBack()
        {
            var broken = new Tweak { Id = "rollback-test", Title = "Rollback test" };
            broken.Ops.Add(new RegOp("HKCU\\Software\\SelfTest", "Value", 7, null, true));
            broken.Ops.Add(new FailingOp());
            var result = Engine.Apply(broken);
            Check("A failure mid-tweak reports failure", !result.Ok, result.Message);
            // Null means the value is gone, not merely set to another number.
            Check("A failure mid-tweak rolls back earlier steps", Reg.GetDword("HKCU\\Software\\SelfTest", "Value") == null);
            Check("A failure mid-tweak leaves no backup", Store.Find(broken.Id) == null);
        }

        // A benchmark run with a frame rate and a latency figure, both with the given spread.
        private static BenchRun FakeRun(double fps, double spread) => new BenchRun
        {
            Metrics = new List<Metric>
            {
                new Metric { Key = "fps", Value = fps, Spread = spread },
                new Metric { Key = "lat", Value = 100 - (fps - 100), Spread = spread, LowerIsBetter = true },
            },
        };

        /// <summary>
        /// FakeRun derives latency as 100 − (fps − 100), so fps 110 gives latency 90 with lower
        /// better, and one run moves both metrics the same way. 100 vs 102 with a spread of 3 is
        /// within the noise; 100 vs 110 with a spread of 1 isn't.
        /// </summary>
        private static void ComparisonLogic()
        {
            Line("");
            // The same machine measured twice jitters by a couple of frames: that must not be called a fix.
            var same = Bench.Compare(FakeRun(100, 3), FakeRun(102, 3));
            // Every returned comparison has to be NoChange.
            Check("A change inside the noise is not called a gain", same.All(c => c.Verdict == Verdict.NoChange));

            // A clear improvement is found both ways.
            var better = Bench.Compare(FakeRun(100, 1), FakeRun(110, 1));
            Check("A real gain is detected in both directions", better.All(c => c.Verdict == Verdict.Improved));

            var worse = Bench.Compare(FakeRun(110, 1), FakeRun(100, 1));
            Check("A regression is reported as worse", worse.All(c => c.Verdict == Verdict.Worse));
        }

        /// <summary>
        /// Runs Myths.Build and Audit.Run for real on this PC and logs each finding. ScratchScheme
        /// is cleared here and not set again, so later checks read the real plan.
        /// </summary>
        private static void MythsAndAudit(SystemInfo info)
        {
            Line("");
            Guard.Sandbox = false;      // measuring runs for real for a second or two
            Power.ScratchScheme = null;
            var myths = Myths.Build(info);
            var report = Audit.Run(info);
            Guard.Sandbox = true;
            foreach (var m in myths.Where(x => x.Found != null)) Line("Myth found on this PC: " + m.Claim + " (" + m.Found + ")");
            foreach (var a in report) Line("Audit: " + a.Status + "  " + a.Title + " = " + a.Value);
            // More than 15 myths and more than 5 audit items.
            Check("Myth list built", myths.Count > 15);
            Check("Audit ran", report.Count > 5);
            // That title marks a check that threw inside the audit.
            Check("No audit check crashed", report.All(a => a.Title != "A check could not finish"));
        }

        // Readings that don't depend on the vendor, validated against the tools that do:
        // the kernel flag against the registry, the refresh write against a Windows dry run,
        // and the NVIDIA link and BAR details against nvidia-smi.
        private static void VendorNeutralReadings(SystemInfo info)
        {
            Line("");
            Guard.Sandbox = false;
            // HwSchMode 2 counts as enabled; any other value or a missing one counts as off.
            bool hags = Reg.GetDword("HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers", "HwSchMode") == 2;
            Guard.Sandbox = true;
            // Skipped when HagsSupported is null.
            Check("Kernel HAGS state matches the registry", info.HagsSupported == null || info.HagsEnabled == hags);

            // Dry run only: nothing changes, but Windows still validates the mode.
            using (Guard.Arm())
                Check("Refresh rate change passes a Windows dry run", SystemInfo.SetRefresh(info.Displays[0], info.Displays[0].Hz) == null);

            // The rest needs the vendor's driver and tool.
            if (!info.HasNvidia) return;
            var link = Sys.Run("nvidia-smi", "--query-gpu=pcie.link.width.current,pcie.link.width.max --format=csv,noheader,nounits", 8000);
            var mem = Sys.Run("nvidia-smi", "-q -d MEMORY", 8000);
            // If either query fails, the comparisons are skipped rather than failed.
            if (link.ExitCode != 0 || mem.ExitCode != 0) return;
            // The tool prints "width, max" without header or units, such as "8, 16".
            Check("PCIe width matches nvidia-smi", link.Out.Trim() == info.LinkWidth + ", " + info.LinkWidthMax, link.Out.Trim());
            // Captures the BAR1 total from the memory report, compared with BarMb.
            var bar = System.Text.RegularExpressions.Regex.Match(mem.Out, @"BAR1 Memory Usage\s+Total\s*:\s*(\d+)");
            Check("Resizable BAR size matches nvidia-smi", bar.Success && Int32.Parse(bar.Groups[1].Value) == info.BarMb, bar.Groups[1].Value + " vs " + info.BarMb);
        }

        // GPU classification is the one place that can make a PC lose working graphics: a wrong
        // "this GPU is AMD" permanently hides the NVIDIA driver tweaks, and a wrong integrated
        // classification makes a laptop GPU take HAGS and MSI. Plus dual-channel pairing, which
        // decides whether a single stick is called out.
        private static void Classification()
        {
            Line("");
            // Vendor, adapter name, and whether it must be classed as discrete.
            var gpus = new[]
            {
                new object[] { "NVIDIA", "NVIDIA GeForce RTX 4060 Laptop GPU", true },
                new object[] { "NVIDIA", "NVIDIA GeForce GTX 1060 6GB", true },
                new object[] { "AMD", "AMD Radeon RX 7900 XTX", true },
                new object[] { "AMD", "AMD Radeon R9 390", true },
                new object[] { "AMD", "AMD Radeon Pro W6800", true },
                new object[] { "AMD", "AMD Radeon(TM) Graphics", false },
                new object[] { "AMD", "AMD Radeon 780M Graphics", false },
                new object[] { "AMD", "Radeon RX Vega 11 Graphics", false },
                new object[] { "Intel", "Intel(R) Arc(TM) A770 Graphics", true },
                new object[] { "Intel", "Intel(R) Arc(TM) B580 Graphics", true },
                new object[] { "Intel", "Intel(R) Arc(TM) Graphics", false },
                new object[] { "Intel", "Intel(R) UHD Graphics 770", false },
                new object[] { "Intel", "Intel(R) Iris(R) Xe Graphics", false },
            };
            foreach (var g in gpus)
                Check("GPU type: " + g[1], GpuInfo.IsDiscrete((string)g[0], (string)g[1]) == (bool)g[2]);

            // Each pair has to land in different channels.
            var pairs = new[]
            {
                // Laptop-style labels: different letters or controllers split the slots into two channels.
                new[] { "Controller0-DIMM1", "Controller1-DIMM1" },
                new[] { "Controller0-ChannelA-DIMM0", "Controller0-ChannelB-DIMM0" },
                new[] { "Controller0-ChannelA-DIMM1", "Controller1-ChannelA-DIMM1" },
                new[] { "ChannelA-DIMM0", "ChannelB-DIMM0" },
                new[] { "P0 CHANNEL A", "P0 CHANNEL B" },
                new[] { "DIMM_A2", "DIMM_B2" },
                new[] { "DIMMA1", "DIMMB1" },
            };
            foreach (var pair in pairs)
                Check("Dual channel: " + pair[0] + " + " + pair[1],
                    Audit.ChannelOf(new RamStick { Locator = pair[0], Bank = "" }) != Audit.ChannelOf(new RamStick { Locator = pair[1], Bank = "" }));

            // Same letter with a different number has to be the same channel.
            Check("Same channel: DIMM_A1 + DIMM_A2",
                Audit.ChannelOf(new RamStick { Locator = "DIMM_A1", Bank = "" }) == Audit.ChannelOf(new RamStick { Locator = "DIMM_A2", Bank = "" }));

            // What the fallback can't tell must still be turned away rather than counted as data.
            Check("Unknown labels make no claim", Audit.ChannelOf(new RamStick { Locator = "DIMM 1", Bank = "BANK 0" }) == null);

            // Several architectures per vendor; a wrong answer changes which setting the page offers.
            var cpus = new[]
            {
                new object[] { "Intel Core i9-14900KF", true, true },
                new object[] { "Intel Core i5-13400F", true, true },
                new object[] { "Intel Core i5-12600K", true, true },
                new object[] { "Intel Core i5-12400", true, false },
                new object[] { "Intel Core i7-12700H", true, false },
                new object[] { "Intel Core i7-10700K", true, false },
                new object[] { "Intel Core i7-9700K", false, false },
                new object[] { "Intel Core Ultra 9 285K", false, true },
                new object[] { "Intel Core Ultra 7 155H", false, false },
                new object[] { "AMD Ryzen 7 7800X3D", true, false },
                new object[] { "AMD Ryzen 5 3500X", false, false },
                new object[] { "AMD Ryzen 5 4500U", false, false },
                new object[] { "AMD Ryzen 3 3200G", false, false },
            };
            // SMT and E-cores are both expected per name; the detail shows what came back.
            foreach (var c in cpus)
                Check("CPU features: " + c[0], SystemInfo.HasSmt((string)c[0]) == (bool)c[1] && SystemInfo.HasEcores((string)c[0]) == (bool)c[2],
                    "smt=" + SystemInfo.HasSmt((string)c[0]) + " ecores=" + SystemInfo.HasEcores((string)c[0]));
        }

        /// <summary>
        /// First throws if the id is missing, so a renamed tweak fails loudly.
        /// </summary>
        private static Tweak Find(List<Tweak> list, string id) => list.First(t => t.Id == id);

        // Minimal hardware descriptions for the simulated-PC checks below. The CPU name alone
        // is what the trait checks key on; everything else is only here to feed Audit.Run.
        private static SystemInfo Pc(string cpu, int build, bool laptop, params GpuInfo[] gpus)
        {
            // Eight cores and 16 threads as a baseline; callers override as needed.
            var pc = new SystemInfo { CpuName = cpu, Cores = 8, Threads = 16, OsBuild = build, Laptop = laptop };
            pc.Gpus.AddRange(gpus);
            return pc;
        }
        /// <summary>
        /// Discrete comes from the same IsDiscrete that Classification checks; the PnpId is a fixed
        /// test value and the driver is 30 days old.
        /// </summary>
        private static GpuInfo Gpu(string vendor, string name) => new GpuInfo
        {
            Vendor = vendor, Name = name, Discrete = GpuInfo.IsDiscrete(vendor, name), PnpId = @"PCI\VEN_0000&DEV_0000\TEST", Driver = "1.0", DriverDate = DateTime.Now.AddDays(-30),
        };

        // A desktop PC with deliberately wrong hardware and firmware settings.
        public static SystemInfo BadPc()
        {
            // A hybrid desktop with one discrete and one integrated GPU.
            var pc = Pc("Intel Core i9-13900K", 26100, false, Gpu("NVIDIA", "NVIDIA GeForce RTX 4090"), Gpu("Intel", "Intel(R) UHD Graphics 770"));
            pc.RaptorLakeDesktop = true;
            pc.Hybrid = true;
            pc.PCores = 16;
            pc.ECores = 16;
            pc.EfficiencyClasses = 2;
            pc.Microcode = 0x104;
            // Connected to the integrated adapter at 60 Hz of a possible 165, the setup behind the
            // refresh-rate and monitor-connection findings.
            pc.Displays.Add(new DisplayInfo { Device = @"\\.\DISPLAY1", Adapter = "Intel(R) UHD Graphics 770", Width = 2560, Height = 1440, Hz = 60, MaxHz = 165, Primary = true });
            // A single stick whose rated and configured speeds match, which the audit has to read
            // as XMP off from the part number.
            pc.Sticks.Add(new RamStick { Locator = "DIMM_A1", Bank = "BANK 0", Part = "F5-6000J3038F16G", Rated = 4800, Configured = 4800, Bytes = 16L << 30 });
            // An x8 link on an x16 slot.
            pc.LinkWidth = 8;
            pc.LinkWidthMax = 16;
            pc.BarMb = 256;
            pc.NetType = System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211;
            pc.PagefileEnabled = false;
            // Cores equal to threads on a CPU that can run SMT.
            pc.Cores = pc.Threads = 24;
            pc.BoardMaker = "ASUSTeK COMPUTER INC.";
            pc.BoardModel = "Example Z790 board";
            pc.BiosVendor = "American Megatrends Inc.";
            pc.BiosVersion = "0812";
            pc.BiosDate = new DateTime(2023, 3, 1);
            // UEFI with Secure Boot, TPM and virtualization off and MaxIdleState 1, the firmware
            // values the BIOS checks are expected to flag.
            pc.Uefi = true;
            pc.SecureBoot = false;
            pc.TpmReady = false;
            pc.VtEnabled = false;
            pc.MaxIdleState = 1;
            // Capabilities derived from the CPU name with the same functions Classification tests.
            pc.SmtCapable = SystemInfo.HasSmt(pc.CpuName);
            pc.EcoresCapable = SystemInfo.HasEcores(pc.CpuName);
            return pc;
        }

        // Hardware description checks that need no WMI: simulated PCs from several vendors
        // run read-only on this one PC.
        private static void SimulatedPcs()
        {
            Line("");
            Line("Simulated PCs");

            // AMD Ryzen 9 7950X3D with dual CCDs: the CPU power tweaks are blocked.
            var x3d = Pc("AMD Ryzen 9 7950X3D", 26100, false, Gpu("AMD", "AMD Radeon RX 7900 XTX"), Gpu("AMD", "AMD Radeon(TM) Graphics"));
            // Two CCDs with V-Cache, plus HAGS support so only the CPU rule can block.
            x3d.DualCcdX3D = true;
            x3d.HagsSupported = true;
            // Built without hardware access.
            var xt = Catalog.Build(x3d);
            Check("Dual-CCD X3D blocks CPU power tweaks", Find(xt, "cpu-response").Blocked != null && Find(xt, "min-state").Blocked != null && Find(xt, "core-parking").Blocked != null);
            Check("Dual-CCD X3D keeps Game Bar out of one-click", !Find(xt, "game-dvr").Recommended && Find(xt, "game-dvr").Caution != null);
            Check("AMD GPU hides the NVIDIA tweak", Find(xt, "nv-low-latency").Hidden);
            Check("AMD discrete GPU gets HAGS and MSI", Find(xt, "hags").Blocked == null && Find(xt, "gpu-msi").Blocked == null);
            // No in-game tip title may mention that latency feature on this GPU.
            Check("Other tips replace Reflex on AMD", Audit.InGameTips(x3d).All(t => t.Title.IndexOf("Reflex", StringComparison.Ordinal) < 0));

            // Windows 10 with a GTX 1060 and no HAGS support.
            var w10 = Pc("AMD Ryzen 7 5800X3D", 19045, false, Gpu("NVIDIA", "NVIDIA GeForce GTX 1060 6GB"));
            w10.HagsSupported = false;
            var w10c = Catalog.Build(w10);
            // Build 19045 has to block the windowed-flip tweak.
            Check("Windows 10 blocks the Windows 11 tweak", Find(w10c, "windowed-flip").Blocked != null);
            Check("Single-CCD X3D keeps CPU tweaks", Find(w10c, "cpu-response").Blocked == null);
            Check("A GPU without HAGS never fakes it", Find(w10c, "hags").Blocked != null);

            // Intel Core Ultra on Windows 11: three core classes.
            var ultra = Pc("Intel Core Ultra 7 155H", 26200, true, Gpu("Intel", "Intel(R) Arc(TM) Graphics"));
            ultra.Hybrid = true;
            ultra.EfficiencyClasses = 3;
            var uc = Catalog.Build(ultra);
            Check("Integrated GPU blocks HAGS and MSI", Find(uc, "hags").Blocked != null && Find(uc, "gpu-msi").Blocked != null);
            // Three core classes have to give 4 ops.
            Check("Three core classes all get the EPP write", Find(uc, "cpu-response").Ops.Count == 4, Find(uc, "cpu-response").Ops.Count + " ops");
            Check("Hybrid parking targets P-cores", Find(uc, "core-parking").Title.Contains("P-Cores"));

            // i5-12600K: two core classes and no Intel stability warning.
            var raptor = Pc("Intel Core i5-12600K", 22631, false, Gpu("NVIDIA", "NVIDIA GeForce RTX 3060"));
            raptor.Hybrid = true;
            raptor.EfficiencyClasses = 2;
            var rc = Catalog.Build(raptor);
            // Two core classes have to give 3 ops.
            Check("Two core classes both get the EPP write", Find(rc, "cpu-response").Ops.Count == 3);
            Check("Non-Raptor Lake CPU gets no Intel warning", Find(rc, "min-state").Caution == null);

            // APO is offered only on the CPUs that support it.
            foreach (var cpu in new[] { "Intel Core i9-14900KF", "Intel Core i5-14600K", "Intel Core Ultra 9 285K" })
                Check("APO supported: " + cpu, SystemInfo.SupportsApo(cpu));
            foreach (var cpu in new[] { "Intel Core i9-13900K", "Intel Core i7-14700", "AMD Ryzen 7 7800X3D" })
                Check("APO not offered: " + cpu, !SystemInfo.SupportsApo(cpu));

            // The Edge tweaks simply don't appear on a machine without Edge, so there's nothing to break.
            var noEdge = Catalog.Build(Pc("Intel Core i5-12400", 22631, false, Gpu("NVIDIA", "NVIDIA GeForce RTX 3060")));
            Check("Edge tweak is hidden without Edge", Find(noEdge, "edge-background").Hidden);
            Check("Windows 10 hides Widgets", Find(w10c, "widgets").Hidden);

            // A GPU that can't take a message-signalled interrupt is a real hardware limit.
            var noMsi = Pc("Intel Core i7-8700K", 19045, false, Gpu("AMD", "AMD Radeon R9 390"));
            noMsi.MsiCapable = false;
            Check("A GPU without MSI is blocked", Find(Catalog.Build(noMsi), "gpu-msi").Blocked != null);

            // Every unblocked tweak in the four catalogs needs ops, each describing itself with
            // non-empty text.
            foreach (var c in new[] { xt, w10c, uc, rc })
                foreach (var tweak in c.Where(t => t.Blocked == null))
                    Check("Every available tweak can describe itself: " + tweak.Id, tweak.Ops.Count > 0 && tweak.Ops.All(o => o.Describe().Length > 0));

            // The seeded hardware and BIOS faults, and which page they land on.
            var report = Audit.Run(BadPc());
            // s returns the status of the first item whose title starts with the prefix, or null
            // when none does; null never equals a status, so a missing item fails.
            Func<string, AuditStatus?> s = title => { var item = report.FirstOrDefault(r => r.Title.StartsWith(title, StringComparison.Ordinal)); return item == null ? (AuditStatus?)null : item.Status; };
            Check("Audit flags a monitor below its refresh rate", s("Refresh rate") == AuditStatus.Fail);
            Check("That finding offers a one-click fix", report.First(r => r.Title.StartsWith("Refresh", StringComparison.Ordinal)).Fix != null);
            Check("Audit flags a monitor on the integrated GPU", s("Monitor connection") == AuditStatus.Fail);
            Check("Audit flags XMP off, from the part number", s("Memory speed") == AuditStatus.Warn);
            Check("Audit flags a single stick", s("Memory channels") == AuditStatus.Fail);
            Check("Audit flags a reduced PCIe link", s("GPU PCIe") == AuditStatus.Warn);
            Check("Audit flags Resizable BAR off", s("Resizable BAR") == AuditStatus.Warn);
            Check("Audit flags Wi-Fi", s("Network path") == AuditStatus.Warn);
            Check("Audit flags old Intel microcode", s("Intel stability") == AuditStatus.Fail);
            Check("Audit flags a missing page file", s("Page file") == AuditStatus.Fail);

            Check("BIOS: Secure Boot off is flagged", s("Secure Boot") == AuditStatus.Warn);
            Check("BIOS: missing TPM is flagged", s("TPM") == AuditStatus.Warn);
            Check("BIOS: virtualization off is only a note", s("CPU virtualization") == AuditStatus.Info);
            Check("BIOS: C-states off is a warning on Raptor Lake", s("CPU C-states") == AuditStatus.Warn);
            Check("BIOS: Hyper-Threading off is only a note", s("Hyper-Threading") == AuditStatus.Info);
            Check("BIOS: E-cores that are on pass", s("E-cores") == AuditStatus.Pass);
            var memory = report.First(r => r.Title.StartsWith("Memory speed", StringComparison.Ordinal));
            // The memory item has to sit on the BIOS page, and every BIOS item in one of the three
            // groups.
            Check("BIOS items move off Hardware Check", memory.Bios && report.Where(r => r.Bios).All(r => r.Group == Audit.WorthIt || r.Group == Audit.LeaveOn || r.Group == Audit.NoGain));
            Check("ASUS boards get ASUS menu hints", memory.Where != null && memory.Where.Contains("Ai Tweaker"), memory.Where ?? "");

            // An unfamiliar board gets a vendor-neutral hint rather than a guess that doesn't exist on it.
            var anyBoard = BadPc();
            // Only the board maker changes.
            anyBoard.BoardMaker = "Some Vendor";
            var secureBoot = Audit.Run(anyBoard).First(r => r.Title == "Secure Boot");
            // Where has to exist but must not be the board-specific hint text.
            Check("Unknown boards get a generic hint, not a guess", secureBoot.Where != null && !secureBoot.Where.StartsWith("Usually: Boot > Secure Boot, OS Type", StringComparison.Ordinal), secureBoot.Where ?? "");

            // On an AMD part the same question is called SMT, not "Hyper-Threading".
            var amd = Pc("AMD Ryzen 7 7800X3D", 26100, false, Gpu("AMD", "AMD Radeon RX 7900 XTX"));
            // Capability from the name, with 16 threads on 8 cores, so SMT reads as on.
            amd.SmtCapable = SystemInfo.HasSmt(amd.CpuName);
            amd.Cores = 8;
            amd.Threads = 16;
            var amdReport = Audit.Run(amd);
            Check("AMD names it SMT, and it passes when on", amdReport.Any(r => r.Title == "SMT" && r.Status == AuditStatus.Pass));
            Check("No E-core check on a CPU without them", amdReport.All(r => r.Title != "E-cores"));

            // A laptop on battery, with soldered LPDDR memory reported as a single stick.
            var laptop = Pc("Intel Core i7-1360P", 26100, true, Gpu("Intel", "Intel(R) Iris(R) Xe Graphics"));
            laptop.OnBattery = true;
            // One soldered stick; the MemoryType value marks it, and the channel check has to stay
            // silent.
            laptop.Sticks.Add(new RamStick { Locator = "Controller0-ChannelA", Bank = "BANK 0", Part = "", Rated = 6400, Configured = 6400, Bytes = 16L << 30, MemoryType = 35 });
            var lap = Audit.Run(laptop);
            Check("Soldered LPDDR isn't called single channel", lap.All(r => r.Title != "Memory channels"));
            // First throws if the audit has no power source item.
            Check("Laptop on battery is flagged", lap.First(r => r.Title == "Power source").Status == AuditStatus.Fail);
            Check("Laptops skip the monitor cable check", lap.All(r => r.Title != "Monitor connection"));
        }
    }
}
