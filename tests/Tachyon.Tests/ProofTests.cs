using System;
using System.Collections.Generic;
using System.Linq;
using Tachyon;
using Xunit;

namespace Tachyon.Tests
{
    [Collection("Tachyon")]
    public class ProofTests : SandboxTest
    {
        // A run the way App.AddSampleRuns builds its pair: cpuFps, cpuLow and wake50 move with
        // scale, everything else stays put.
        static BenchRun SampleRun(double scale)
        {
            return new BenchRun
            {
                Id = Guid.NewGuid().ToString("N"), When = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                HasGpu = true,
                ActiveTweaks = new List<string>(),
                FrameTimes = Enumerable.Range(0, 400)
                    .Select(i => (3.2 + Math.Sin(i * 0.3) * 0.3 + (i % 61 == 0 ? 2.1 : 0)) / scale).ToList(),
                Metrics = new List<Metric>
                {
                    new Metric { Key = "cpuFps", Name = "Average FPS, CPU-limited scene", Group = "Frame rate", Unit = "FPS", Value = 314 * scale, Spread = 2 },
                    new Metric { Key = "cpuLow", Name = "1% low FPS, CPU-limited scene", Group = "Frame rate", Unit = "FPS", Value = 265 * scale, Spread = 5 },
                    new Metric { Key = "gpuFps", Name = "Average FPS, GPU-limited scene", Group = "Frame rate", Unit = "FPS", Value = 1380, Spread = 4 },
                    new Metric { Key = "wake50", Name = "Thread wake latency, typical", Group = "Latency", Unit = "µs", LowerIsBetter = true, Decimals = 1, Value = 3.1 / scale, Spread = 0.1 },
                    new Metric { Key = "wake99", Name = "Thread wake latency, worst 1%", Group = "Latency", Unit = "µs", LowerIsBetter = true, Decimals = 1, Value = 308, Spread = 90 },
                    new Metric { Key = "mem", Name = "Memory latency", Group = "System", Unit = "ns", LowerIsBetter = true, Decimals = 1, Value = 78, Spread = 2 },
                    new Metric { Key = "single", Name = "Single-core speed", Group = "System", Unit = "Mops/s", Value = 132, Spread = 3 }
                }
            };
        }

        static Dictionary<string, Verdict> Verdicts(BenchRun baseline, BenchRun latest)
        {
            return Bench.Compare(baseline, latest).ToDictionary(c => c.Baseline.Key, c => c.Verdict);
        }

        [Fact]
        public void FasterRunImprovesCpuBoundMetricsAndLeavesTheRest()
        {
            var v = Verdicts(SampleRun(1), SampleRun(1.08));
            Assert.Equal(7, v.Count);
            // wake50 falls, and lower is better for it, so the fall is the improvement.
            foreach (var key in new[] { "cpuFps", "cpuLow", "wake50" }) Assert.Equal(Verdict.Improved, v[key]);
            foreach (var key in new[] { "gpuFps", "wake99", "mem", "single" }) Assert.Equal(Verdict.NoChange, v[key]);
        }

        [Fact]
        public void SlowerRunIsWorseBeyondTheSpread()
        {
            var rows = Bench.Compare(SampleRun(1.08), SampleRun(1));
            var v = rows.ToDictionary(c => c.Baseline.Key, c => c.Verdict);
            // A frame-rate fall and a wake-latency rise are both worse; Worse and Regressed are one value.
            foreach (var key in new[] { "cpuFps", "cpuLow", "wake50" }) Assert.Equal(Verdict.Worse, v[key]);
            Assert.True(rows.Single(c => c.Baseline.Key == "cpuFps").Percent < -7);
            Assert.Equal(Verdict.NoChange, v["mem"]);
        }

        [Fact]
        public void MetricMissingFromLatestRunIsLeftOut()
        {
            var latest = SampleRun(1);
            latest.Metrics.RemoveAll(m => m.Key == "mem");
            var v = Verdicts(SampleRun(1), latest);
            Assert.False(v.ContainsKey("mem"));
            Assert.Null(latest.Get("mem"));
        }

        [Fact]
        public void SavedRunKeepsMetricsAndFrameTimes()
        {
            var run = SampleRun(1.08);
            Store.Data.Runs.Add(run);
            Store.Data.BaselineId = run.Id;
            Store.Save();
            Store.Reload();

            var back = Store.Data.Runs.Single();
            Assert.Equal(run.Id, Store.Data.BaselineId);
            Assert.Equal(run.When, back.When);
            Assert.True(back.HasGpu);
            // The serializer may round the last bit of a double, so values are compared closely, not exactly.
            Assert.Equal(run.FrameTimes.Count, back.FrameTimes.Count);
            Assert.All(run.FrameTimes.Zip(back.FrameTimes, (a, b) => a - b), d => Assert.True(Math.Abs(d) < 1e-12));
            Assert.Equal(run.Metrics.Count, back.Metrics.Count);
            var wake = back.Get("wake50");
            Assert.Equal(3.1 / 1.08, wake.Value, 9);
            Assert.Equal(0.1, wake.Spread, 9);
            Assert.True(wake.LowerIsBetter);
            Assert.Equal(1, wake.Decimals);
            Assert.Equal("µs", wake.Unit);
            Assert.Equal("Latency", wake.Group);
            // The same pair compares the same way after the round trip.
            Assert.Equal(Verdict.Improved, Verdicts(SampleRun(1), back)["wake50"]);
        }
    }
}
