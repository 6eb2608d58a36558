using System;
using System.Linq;
using Tachyon;
using Xunit;

namespace Tachyon.Tests
{
    // What the Graveyard, Safety, latency and hardware pages show and do, through the data they read
    // (State.MythList, Store.Data.Backups, DriverLatency, Audit.Run) and the calls their reviews make
    // (State.FindAction, Engine). No window is opened.
    [Collection("Tachyon")]
    public class UiDataTests : SandboxTest
    {
        public UiDataTests()
        {
            // A described PC instead of a WMI probe, as the "bad" screenshot mode does. A Windows 10
            // build keeps the catalog from asking powrprof.dll for the Windows 11 power mode.
            State.Simulated = new SystemInfo { OsBuild = 19045 };
            State.Scan();
        }

        public override void Dispose()
        {
            State.Simulated = null;
            base.Dispose();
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

        // The driver-latency card's dots and headline: both guides and the severe mark are inclusive.
        [Fact]
        public void DriverLatencyTurnsOverTheGuideAndSevereAtTheirEdges()
        {
            Func<double, double, DriverLatency> d = (dpc, isr) => new DriverLatency { DpcMaxUs = dpc, IsrMaxUs = isr };
            Assert.False(d(Latency.DpcGuideUs - 0.1, Latency.IsrGuideUs - 0.1).OverGuide);
            Assert.True(d(Latency.DpcGuideUs, 0).OverGuide);
            Assert.True(d(0, Latency.IsrGuideUs).OverGuide);
            Assert.False(d(Latency.SevereUs - 0.1, 0).Severe);
            Assert.True(d(0, Latency.SevereUs).Severe);
        }

        // The Hardware and BIOS pages' audit on the simulated bad PC, as SelfTest and "--shot bad" use it.
        [Fact]
        public void AuditRaisesTheBadPcsHardwareAndBiosFindings()
        {
            var report = Audit.Run(SelfTest.BadPc());
            Func<string, AuditStatus?> s = title => report.FirstOrDefault(r => r.Title.StartsWith(title, StringComparison.Ordinal))?.Status;
            Assert.Equal(AuditStatus.Fail, s("Refresh rate"));
            Assert.Equal(AuditStatus.Fail, s("Memory channels"));
            Assert.Equal(AuditStatus.Warn, s("Resizable BAR"));
            Assert.Equal(AuditStatus.Warn, s("Secure Boot"));
            Assert.Equal(AuditStatus.Info, s("Hyper-Threading"));
            Assert.Equal(AuditStatus.Pass, s("E-cores"));
            Assert.True(report.First(r => r.Title.StartsWith("Memory speed", StringComparison.Ordinal)).Bios);
        }
    }
}
