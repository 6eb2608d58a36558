using System;
using System.Linq;
using Tachyon;
using Xunit;

namespace Tachyon.Tests
{
    // What the Graveyard and Safety pages show and do, through the data they read (State.MythList,
    // Store.Data.Backups) and the calls their reviews make (State.FindAction, Engine). No window
    // is opened.
    [Collection("Tachyon")]
    public class UiDataTests : IDisposable
    {
        public UiDataTests()
        {
            Guard.Sandbox = true;
            Reg.WipeSandbox();
            Store.Reset();
            // A described PC instead of a WMI probe, as the "bad" screenshot mode does. A Windows 10
            // build keeps the catalog from asking powrprof.dll for the Windows 11 power mode.
            State.Simulated = new SystemInfo { OsBuild = 19045 };
            State.Scan();
        }

        public void Dispose()
        {
            State.Simulated = null;
            Guard.Sandbox = true;
            Reg.WipeSandbox();
            Store.Reset();
        }

        // The Graveyard's reset: a myth found on this PC offers its repair, and once the review
        // has run it the entry shows as reset and the Safety page lists its backup.
        static Myth SeededMmcss()
        {
            var myth = State.MythList.First(m => m.Repair != null && m.Repair.Id == "fix-mmcss");
            using (Guard.Arm()) myth.Repair.Ops.OfType<RegResetOp>().First().Seed();
            Myths.Refresh(State.MythList);
            return myth;
        }

        [Fact]
        public void GraveyardResetShowsFixedAndItsBackupIsListed()
        {
            var myth = SeededMmcss();
            Assert.True(myth.CanFix && !myth.Fixed);

            var r = Engine.TurnOn(myth.Repair);

            Assert.True(r.Ok, r.Message);
            Assert.True(myth.Fixed);
            Assert.Contains(Store.Data.Backups, b => b.Id == "fix-mmcss");
            // The Safety page finds the same repair for the backup's undo.
            Assert.Same(myth.Repair, State.FindAction("fix-mmcss"));
        }

        [Fact]
        public void UndoEverythingLeavesNoBackup()
        {
            foreach (var id in new[] { "game-mode", "game-dvr" })
            {
                var t = State.FindAction(id);
                Assert.True(Engine.TurnOn(t).Ok, id);
            }
            Assert.True(Engine.TurnOn(SeededMmcss().Repair).Ok);
            Assert.Equal(3, Store.Data.Backups.Count);

            // The Safety page's "Undo everything", run as the review runs its undo list.
            foreach (var t in Store.Data.Backups.Select(b => State.FindAction(b.Id)).ToList())
            {
                var r = Engine.Revert(t);
                Assert.True(r.Ok, r.Message);
            }

            Assert.Empty(Store.Data.Backups);
            Assert.False(State.MythList.First(m => m.Repair != null && m.Repair.Id == "fix-mmcss").Fixed);
        }
    }
}
