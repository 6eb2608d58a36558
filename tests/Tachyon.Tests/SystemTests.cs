/*
 * Each test runs on the empty sandbox registry and reset store that SandboxTest provides, and
 * makes its registry writes inside a Guard.Arm() scope. The first test applies a tweak with
 * Engine.Apply and reverts it with Engine.Revert, checking both the registry values and the backup
 * that Store keeps between the two calls. The other tests check that the guard refuses unarmed
 * writes, that sandbox reads stay apart from real values, that a broken state.json is set aside,
 * that Sys.Run handles a missing or overrunning program, and that Cleaner deletes files by age.
 */
using System;
using System.IO;
using System.Linq;
using Tachyon;
using Xunit;

namespace Tachyon.Tests
{
    // The system and data layer through the app's own code: Engine over the sandbox registry, the
    // guard on Reg, the store's damaged-file handling, Sys.Run and the cleaner.
    [Collection("Tachyon")]
    public class SystemTests : SandboxTest
    {
        const string DvrKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR";
        const string ConfigKey = @"HKCU\System\GameConfigStore";

        [Fact]
        public void CatalogTweakAppliesWithBackupAndRevertsExactly()
        {
            // The catalog's game-dvr tweak, built from the same ops: Catalog.Build itself can't run
            // under Mono (PowerModeOp.Supported reaches powrprof.dll).
            var t = new Tweak
            {
                Id = "game-dvr", Title = "Background Recording Off", Risk = Risk.Safe,
                Ops =
                {
                    new RegOp(DvrKey, "AppCaptureEnabled", 0, hasDefault: true),
                    new RegOp(ConfigKey, "GameDVR_Enabled", 0, 1, hasDefault: true)
                }
            };
            // One value was there before (1), the other was absent.
            using (Guard.Arm()) Reg.SetDword(DvrKey, "AppCaptureEnabled", 1);

            var on = Engine.Apply(t);
            Assert.True(on.Ok, on.Message);
            Assert.Equal(TweakState.Active, t.State);
            Assert.Equal(0u, Reg.GetDword(DvrKey, "AppCaptureEnabled"));
            Assert.Equal(0u, Reg.GetDword(ConfigKey, "GameDVR_Enabled"));
            var backup = Store.Find("game-dvr");
            Assert.NotNull(backup);
            // Priors holds one entry per op, in op order: "1" is the value AppCaptureEnabled had
            // before, and "~" records that GameDVR_Enabled was absent.
            Assert.Equal(new[] { "1", "~" }, backup.Priors);
            // The backup is on disk, not only in memory.
            Store.Reload();
            Assert.NotNull(Store.Find("game-dvr"));

            var off = Engine.Revert(t);
            Assert.True(off.Ok, off.Message);
            Assert.Equal(1u, Reg.GetDword(DvrKey, "AppCaptureEnabled"));
            // Because its prior was "~", revert leaves GameDVR_Enabled absent instead of writing a
            // value, and then drops the backup.
            Assert.Null(Reg.Get(ConfigKey, "GameDVR_Enabled"));
            Assert.Null(Store.Find("game-dvr"));
        }

        [Fact]
        public void RegWriteOutsideArmIsRefusedAndWritesNothing()
        {
            // No Guard.Arm() scope is open, so the write throws. The next two checks prove that
            // neither the value nor the SelfTest key was created.
            Assert.Throws<InvalidOperationException>(() => Reg.SetDword(@"HKCU\Software\SelfTest", "x", 1));
            Assert.Null(Reg.Get(@"HKCU\Software\SelfTest", "x"));
            Assert.DoesNotContain("SelfTest", Reg.SubKeys(@"HKCU\Software"));
        }

        [Fact]
        public void SandboxReadsNeverFallThroughAndWipeRemovesThem()
        {
            // A real HKCU value (Mono's registry is a file store) is invisible with the sandbox on.
            const string real = @"HKCU\Software\TachyonRealProbe";
            Guard.Sandbox = false;
            try
            {
                using (Guard.Arm()) Reg.SetDword(real, "v", 5);
                Guard.Sandbox = true;
                Assert.Null(Reg.GetDword(real, "v"));
                using (Guard.Arm()) Reg.SetDword(real, "v", 6);
                Assert.Equal(6u, Reg.GetDword(real, "v"));
                // Wiping removes the sandboxed 6, and the read returns null, not the real 5. With
                // the sandbox off, the real 5 is still there.
                Reg.WipeSandbox();
                Assert.Null(Reg.GetDword(real, "v"));
                Guard.Sandbox = false;
                Assert.Equal(5u, Reg.GetDword(real, "v"));
            }
            finally
            {
                Guard.Sandbox = false;
                // Cleanup deletes the real key directly with the sandbox off. Passing false keeps
                // the call from throwing if the key is missing.
                using (var cu = Microsoft.Win32.Registry.CurrentUser) cu.DeleteSubKeyTree(@"Software\TachyonRealProbe", false);
                Guard.Sandbox = true;
            }
        }

        [Fact]
        public void DamagedStateFileIsSetAsideAndAnEmptyStoreLoads()
        {
            Store.Put(new BackupEntry { Id = "x", Priors = { "~" } });
            var path = Path.Combine(Sys.DataDir, "state.json");
            // Damaged copies left by earlier runs are deleted first, so Assert.Single counts only
            // the copy this reload makes.
            foreach (var old in Directory.GetFiles(Sys.DataDir, "state.json.damaged-*")) File.Delete(old);
            File.WriteAllText(path, "{ this is not json");

            Store.Reload();

            Assert.Empty(Store.Data.Backups);
            var aside = Directory.GetFiles(Sys.DataDir, "state.json.damaged-*");
            Assert.Single(aside);
            // The set-aside copy keeps the bad text exactly, and the store loads empty instead of
            // keeping the entry from Put.
            Assert.Equal("{ this is not json", File.ReadAllText(aside[0]));
            foreach (var old in aside) File.Delete(old);
        }

        [Fact]
        public void RunOnAMissingProgramReturnsNonZeroWithoutThrowing()
        {
            var r = Sys.Run("tachyon-no-such-program", "", 5000);
            Assert.NotEqual(0, r.ExitCode);
            Assert.NotEqual("", r.Err);
            Assert.Equal("", r.Out);
        }

        [Fact]
        public void RunKillsAProgramThatOverrunsItsTimeout()
        {
            // A 30-second sleep under a 300 ms limit is killed, and the result still has a
            // non-zero exit code and a non-null Out.
            var r = Sys.Run("sleep", "30", 300);
            Assert.NotEqual(0, r.ExitCode);
            Assert.NotNull(r.Out);
        }

        [Fact]
        public void CleanerRemovesAnAgedFileAndKeepsAFreshOne()
        {
            var root = Path.Combine(Sys.DataDir, "cleaner-test");
            var target = Path.Combine(root, "root");
            Directory.CreateDirectory(target);
            string old = Path.Combine(target, "old.tmp"), fresh = Path.Combine(target, "new.tmp");
            File.WriteAllBytes(old, new byte[1024]);
            File.WriteAllBytes(fresh, new byte[1024]);
            // Both timestamps go back 72 hours, past the 24-hour MinAgeHours, so the file counts
            // as aged whichever time the cleaner reads.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-72));
            File.SetCreationTimeUtc(old, DateTime.UtcNow.AddHours(-72));
            Cleaner.SandboxRoot = root;
            try
            {
                var item = new CleanItem { Id = "test", Title = "Test" };
                item.Roots.Add(new CleanRoot { Path = target, MinAgeHours = 24 });
                CleanResult result;
                using (Guard.Arm()) result = Cleaner.Clean(item);

                Assert.False(File.Exists(old));
                Assert.True(File.Exists(fresh));
                Assert.Equal(1, result.Deleted);
            }
            finally
            {
                // This is reset in finally so later tests run without the sandbox root, even after
                // a failed assertion.
                Cleaner.SandboxRoot = null;
                Directory.Delete(root, true);
            }
        }
    }
}
