using System;
using System.IO;
using Tachyon;
using Xunit;

namespace Setup.Tests
{
    // Runs Setup's own install steps with Guard.Sandbox on and Install's roots under a temp folder;
    // the registry entry goes to HKCU\Software\TachyonSandbox. The Start shortcut needs COM, which
    // Mono lacks, so those steps are left out.
    public class InstallTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "Tachyon-setup-tests-" + Guid.NewGuid().ToString("N"));

        public InstallTests()
        {
            Guard.Sandbox = true;
            Install.ProgramRoot = Path.Combine(root, "Program Files");
            Install.StartRoot = Path.Combine(root, "Start Menu");
            Install.DesktopRoot = Path.Combine(root, "Desktop");
        }

        public void Dispose()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TachyonSandbox\Uninstall", false);
            Install.ProgramRoot = Install.StartRoot = Install.DesktopRoot = null;
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        // A minimal PE image: the DOS header's e_lfanew points at "PE\0\0", followed by the
        // machine, the section count and the link time.
        static byte[] Exe(DateTime linked, byte fill = 0)
        {
            var b = new byte[8192];
            for (int i = 256; i < b.Length; i++) b[i] = fill;
            b[0] = 0x4D; b[1] = 0x5A;
            BitConverter.GetBytes(0x80).CopyTo(b, 0x3C);
            BitConverter.GetBytes(0x00004550u).CopyTo(b, 0x80);
            BitConverter.GetBytes((uint)(linked - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).CopyTo(b, 0x88);
            return b;
        }

        [Fact]
        public void CopyIsPlacedAndTheAppsEntryReadsBack()
        {
            var payload = Exe(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.True(Install.PlaceCopy(payload));
            Assert.Equal(payload, File.ReadAllBytes(Install.Exe));
            Assert.Equal(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), Install.LinkTime(Install.Exe));

            Install.WriteEntry();
            Assert.True(Install.Listed);
            Assert.Equal("\"" + Install.Exe + "\" --uninstall", Install.EntryValue("UninstallString"));

            Install.Uninstall(Path.Combine(root, "elsewhere.exe"));
            Assert.False(File.Exists(Install.Exe));
            Assert.False(Install.Listed);
        }

        [Fact]
        public void OlderPayloadNeverReplacesANewerCopy()
        {
            var newer = Exe(new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc), 1);
            var older = Exe(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), 2);
            Assert.True(Install.PlaceCopy(newer));
            Assert.False(Install.PlaceCopy(older));
            Assert.False(Install.PlaceCopy(older, force: true));
            Assert.Equal(newer, File.ReadAllBytes(Install.Exe));
            // Repair (force) rewrites a damaged copy of the same build; a normal run leaves it.
            var same = Exe(new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc), 3);
            Assert.False(Install.PlaceCopy(same));
            Assert.True(Install.PlaceCopy(same, force: true));
            Assert.Equal(same, File.ReadAllBytes(Install.Exe));
        }

        [Fact]
        public void VerifyReportsAMissingOrOlderCopyBeforeTheShortcuts()
        {
            var payload = Exe(new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc), 1);
            Assert.Equal("The copy in Program Files is missing.", SetupProgram.Verify(payload, installDesktop: false));
            Assert.True(Install.PlaceCopy(Exe(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), 2)));
            Assert.Equal("The copy in Program Files is older than this Setup.", SetupProgram.Verify(payload, installDesktop: false));
            // The same build passes the copy checks and stops at the Start entry, which isn't made here.
            Assert.True(Install.PlaceCopy(payload));
            Assert.Equal("The Start entry is missing.", SetupProgram.Verify(payload, installDesktop: false));
        }

        [Fact]
        public void SandboxWithoutATestFolderIsRefused()
        {
            Install.ProgramRoot = null;
            Assert.Throws<InvalidOperationException>(() => SetupProgram.Steps(Exe(DateTime.UtcNow), installDesktop: false)[0].Run());
        }

        [Fact]
        public void WriteOutsideArmIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => Guard.Require());
            using (Guard.Arm()) Guard.Require();
            Assert.Throws<InvalidOperationException>(() => Guard.Require());
        }
    }
}
