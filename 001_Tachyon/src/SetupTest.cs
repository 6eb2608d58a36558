/*
 * Runs Setup's steps end to end against a scratch folder under temp and writes a PASS/FAIL report.
 * Sandbox mode and the three Install root overrides send every path and the uninstall entry away
 * from the real system. The sequence is install, verify, rerun, uninstall, install without the
 * desktop option, damage, repair, and finally a check that clearing a root is refused. Every check
 * goes through one shared callback that counts failures and logs a line, and the finally block
 * clears the overrides, the sandbox registry key and the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Tachyon
{
    public static class SetupTest
    {
        /// <summary>Installs only into a folder under temp and writes a report.</summary>
        public static int Run(string report)
        {
            var log = new StringBuilder();
            var failed = 0;
            // Records one result: a false check adds to the failure count, and the detail is
            // appended only when it isn't empty.
            Action<string, bool, string> expect = (name, ok, detail) =>
            {
                if (!ok) failed++;
                log.AppendLine((ok ? "PASS  " : "FAIL  ") + name
                    + (string.IsNullOrEmpty(detail) ? "" : "  -- " + detail));
            };

            // In sandbox mode the uninstall entry goes under the current user's sandbox key, and
            // any Install path read while its root is null throws instead of falling back to the
            // real folders.
            Guard.Sandbox = true;
            var root = Path.Combine(Path.GetTempPath(), "Tachyon-setup-test");
            try
            {
                // A folder left by an earlier run would make the first install look like an
                // update, so it is cleared first.
                if (Directory.Exists(root)) Directory.Delete(root, true);
                Install.ProgramRoot = Path.Combine(root, "Program Files");
                Install.StartRoot = Path.Combine(root, "Start Menu");
                Install.DesktopRoot = Path.Combine(root, "Desktop");

                var payload = SetupProgram.Payload();
                expect("The optimizer is built into Setup",
                    payload != null && payload.Length > 100000 && payload[0] == 0x4D && payload[1] == 0x5A,
                    payload == null ? "missing" : payload.Length + " bytes");
                expect("It's a real program with a build time",
                    Install.LinkTime(payload) > new DateTime(2025, 1, 1), Install.LinkTime(payload).ToString("u"));
                var terms = SetupProgram.Terms();
                expect("The agreement is built in, with the app's name filled in",
                    terms.Length > 500 && terms.Contains("Tachyon") && !terms.Contains("{Name}"),
                    terms.Length + " characters");

                foreach (var step in SetupProgram.Steps(payload, installDesktop: true)) step.Run();
                expect("Setup's steps produce everything it promises",
                    SetupProgram.Verify(payload, installDesktop: true) == null,
                    SetupProgram.Verify(payload, true));
                expect("The installed copy is the program inside Setup",
                    File.ReadAllBytes(Install.Exe).SequenceEqual(payload), null);

                // The rerun leaves the file alone because PlaceCopy skips a copy whose link time
                // is not newer than the installed one.
                expect("Running Setup again changes nothing and still checks out",
                    RunAgain(payload) && SetupProgram.Verify(payload, installDesktop: true) == null, null);

                // This path is not Exe, so Uninstall deletes the file directly instead of
                // scheduling a delayed delete after exit.
                Install.Uninstall(Path.Combine(root, "elsewhere.exe"));
                expect("Uninstall removes everything Setup added",
                    !File.Exists(Install.Exe) && !File.Exists(Install.Shortcut)
                    && !File.Exists(Install.DesktopShortcut) && !Install.Listed, null);

                foreach (var step in SetupProgram.Steps(payload, installDesktop: false)) step.Run();
                expect("Without the desktop option, no desktop shortcut",
                    SetupProgram.Verify(payload, installDesktop: false) == null
                    && !File.Exists(Install.DesktopShortcut), null);

                // Only bytes 4096 to 8191 are zeroed. LinkTime reads the header near the start, so
                // if that header lies in the first 4096 bytes, the damaged file keeps the
                // payload's link time.
                var changed = (byte[])payload.Clone();
                for (var i = 4096; i < 8192; i++) changed[i] = 0;
                File.WriteAllBytes(Install.Exe, changed);
                File.Delete(Install.Shortcut);
                // With equal link times, the non-forced comparison is `<=`, so PlaceCopy returns
                // false and the damage stays.
                expect("A normal install leaves a same-build file alone",
                    Install.PlaceCopy(payload) == false, null);

                // Repair is the safety net for "setup said nothing left to do".
                foreach (var step in SetupProgram.Steps(payload, installDesktop: false, repair: true)) step.Run();
                expect("Repair restores a damaged program and a missing Start entry",
                    File.ReadAllBytes(Install.Exe).SequenceEqual(payload)
                    && SetupProgram.Verify(payload, installDesktop: false) == null, null);

                Install.Uninstall(Path.Combine(root, "elsewhere.exe"));

                // Sandbox is still on, so reading Install.Dir now throws. The check passes only if
                // the first step throws InvalidOperationException.
                Install.ProgramRoot = null;
                var refused = false;
                try { SetupProgram.Steps(payload, installDesktop: false)[0].Run(); }
                catch (InvalidOperationException) { refused = true; }
                expect("Test mode can't reach the real Program Files", refused, null);
            }
            catch (Exception e)
            {
                expect("Setup test finished without an exception", false, e.ToString());
            }
            finally
            {
                Install.DesktopRoot = null;
                Install.StartRoot = null;
                Install.ProgramRoot = null;
                // Deleting the parent Uninstall key also removes the Tachyon entry beneath it.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\TachyonSandbox\Uninstall", false);
                try { if (Directory.Exists(root)) Directory.Delete(root, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            log.AppendLine("RESULT: " + (failed == 0 ? "all passed" : failed + " failed"));
            File.WriteAllText(report, log.ToString());
            // Returns 0 when every check passed and 1 otherwise.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>True if the program file wasn't rewritten the second time.</summary>
        static bool RunAgain(byte[] payload)
        {
            // The last-write time acts as the witness: it is unchanged only if no step rewrote the
            // file.
            var time = File.GetLastWriteTimeUtc(Install.Exe);
            foreach (var step in SetupProgram.Steps(payload, installDesktop: true)) step.Run();
            return File.GetLastWriteTimeUtc(Install.Exe) == time;
        }
    }
}
