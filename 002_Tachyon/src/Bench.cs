/*
 * Measures how quickly and how fast a machine runs, and compares two measured runs. Run first
 * reads the counter frequency and pins the calling thread to the top-ranked CPU sets. For each
 * round it then runs wake latency, timer overshoot, memory latency, kernel and counter-read cost,
 * and single- and all-core speed, followed by optional render scenes, adding every sample to a
 * per-key list. Summarize turns each list into a Metric holding the median and the max-minus-min
 * spread, and Compare uses that spread to judge whether a later run really moved. The static freq
 * and fastCores are shared by every timing method and are set at the start of Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Tachyon
{
    /// <summary>Settings for one benchmark run.</summary>
    public sealed class BenchOptions
    {
        /// <summary>
        /// When false, Run skips the render scenes and the CPU block fills the whole progress bar.
        /// </summary>
        public bool Gpu = true;
        /// <summary>
        /// Number of times each test repeats; every metric is the median over these rounds. With
        /// zero rounds the loops never run, and only the interrupt metric can appear, if its
        /// counters opened.
        /// </summary>
        public int Rounds = 3;
        /// <summary>Length of each render scene, in seconds.</summary>
        public double SceneSeconds = 6;
        /// <summary>
        /// Passed with WindowHeight to GpuBench as the render window size.
        /// </summary>
        public int WindowWidth;
        public int WindowHeight;
        /// <summary>
        /// Receives a step message and the fraction of the run already done, from 0 up to just
        /// under 1.
        /// </summary>
        public Action<string, double> Progress;
        /// <summary>
        /// Polled at every progress step and handed to the render scenes; returning true makes Run
        /// stop by throwing BenchCancelled.
        /// </summary>
        public Func<bool> Cancelled;
    }

    /// <summary>
    /// Thrown by Tick on cancellation; Run rethrows it past the render-scene catch, so a cancel is
    /// not reported as a failed render test.
    /// </summary>
    public sealed class BenchCancelled : Exception
    {
        public BenchCancelled() { }
    }

    /// <summary>
    /// Result of one render scene; Run files Fps and Low1 under the metrics labelled average and 1%
    /// low FPS, and downsamples FrameMs into the run's FrameTimes.
    /// </summary>
    public sealed class SceneResult
    {
        public double Fps;
        public double Low1;
        public double[] FrameMs;
    }

    /// <summary>One metric measured across two runs, with whether anything moved beyond run-to-run spread.</summary>
    public sealed class Comparison
    {
        public Metric Baseline;
        public Metric Latest;
        /// <summary>
        /// Change from baseline to latest as a percentage of the baseline value, signed like the
        /// raw change.
        /// </summary>
        public double Percent;
        /// <summary>
        /// NoChange whenever the change sits inside the noise band, even if Percent is not zero.
        /// </summary>
        public Verdict Verdict;
    }

    /// <summary>
    /// The measurement core. The memory test is a pointer-chasing walk (each load feeds the next) over
    /// memory larger than any cache, the standard way to expose real DRAM latency.
    /// </summary>
    public static class Bench
    {
        /// <summary>
        /// Ids of the CPU sets that FastCpuSets ranked highest; when empty, no pinning happens.
        /// </summary>
        static uint[] fastCores = new uint[0];
        /// <summary>
        /// Counter ticks per second; every tick-to-time conversion divides by it, so Run sets it
        /// before any test.
        /// </summary>
        static long freq;

        /// <summary>
        /// Cancellation is only noticed here and inside the render scenes, so a test already
        /// running finishes before a cancel takes effect.
        /// </summary>
        static void Tick(BenchOptions o, string message, double fraction)
        {
            if (o.Cancelled != null && o.Cancelled()) throw new BenchCancelled();
            if (o.Progress != null) o.Progress(message, fraction);
        }

        static long Now() { long t; Native.QueryPerformanceCounter(out t); return t; }

        // ---- topology --------------------------------------------------

        static uint[] FastCpuSets()
        {
            // Finds the CPU sets sharing the highest value in the byte at offset 18 of each
            // record; the first call only asks for the buffer size.
            uint len;
            Native.GetSystemCpuSetInformation(IntPtr.Zero, 0, out len, IntPtr.Zero, 0);
            if (len == 0) return new uint[0];
            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!Native.GetSystemCpuSetInformation(buf, len, out len, IntPtr.Zero, 0)) return new uint[0];
                var cores = new List<KeyValuePair<uint, int>>();
                int off = 0;
                while (off < len)
                {
                    // The 32-bit value at offset 8 is the id later passed to
                    // SetThreadSelectedCpuSets; the byte at offset 18 is what the sets are ranked
                    // by.
                    cores.Add(new KeyValuePair<uint, int>((uint)Marshal.ReadInt32(buf, off + 8), Marshal.ReadByte(buf, off + 18)));
                    // Each record begins with its own size, so adding it steps to the next record.
                    off += Marshal.ReadInt32(buf, off);
                }
                // Keeps every set tied at the maximum, so a machine where all sets share one value
                // keeps all of them.
                int best = cores.Max(s => s.Value);
                return cores.Where(s => s.Value == best).Select(s => s.Key).ToArray();
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Restricts the calling thread only, so each thread that should stay on these sets must
        /// call it; WakeRound's receiver does, SpinAll's threads do not.
        /// </summary>
        static void PinToFastCores()
        {
            if (fastCores.Length > 0)
                Native.SetThreadSelectedCpuSets(Native.GetCurrentThread(), fastCores, (uint)fastCores.Length);
        }

        // ---- CPU and latency measurements -------------------------------

        static double Percentile(double[] sorted, double p) { return sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * p))]; }

        /// <summary>
        /// Middle value of a sorted copy, or the mean of the two middle values: {3,1,2} gives 2,
        /// {4,1,3,2} gives 2.5. An empty list must not reach it; Summarize checks for that.
        /// </summary>
        static double Median(List<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            return sorted.Count % 2 == 1
                ? sorted[sorted.Count / 2]
                : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        }

        /// <summary>
        /// Wake latency: how long after a signal the receiving thread actually runs.
        /// </summary>
        const int WakeSamples = 1200;

        /// <summary>
        /// Fills us with one wake latency per slot, in microseconds. The main thread stamps the
        /// time and signals, and the woken receiver subtracts that stamp from its own clock read.
        /// Both events are auto-reset, so each SetEvent releases exactly one wait.
        /// </summary>
        static void WakeRound(double[] us)
        {
            IntPtr signal = Native.CreateEventW(IntPtr.Zero, false, false, IntPtr.Zero);
            IntPtr done = Native.CreateEventW(IntPtr.Zero, false, false, IntPtr.Zero);
            IntPtr timer = Native.CreateWaitableTimerExW(IntPtr.Zero, IntPtr.Zero, Native.CREATE_HIGH_RES, Native.TIMER_ALL_ACCESS);

            long stamp = 0;
            // The receiver loops the same count as the sender, so the two stay in step and the
            // Join below returns.
            var receiver = new Thread(() =>
            {
                PinToFastCores();
                for (int i = 0; i < us.Length; i++)
                {
                    Native.WaitForSingleObject(signal, uint.MaxValue);
                    long now; Native.QueryPerformanceCounter(out now);
                    // This Volatile read pairs with the Volatile.Write made before SetEvent, so
                    // the receiver sees the stamp for this signal.
                    us[i] = (now - Volatile.Read(ref stamp)) * 1e6 / freq;
                    Native.SetEvent(done);
                }
            });
            receiver.IsBackground = true;
            receiver.Start();

            for (int i = 0; i < us.Length; i++)
            {
                long gap = -8000; // 0.8ms, in 100-ns units and negative for relative time
                // Sleeping between samples lets the receiver settle back into its wait, so each
                // sample times a real wake rather than a thread that is already running.
                Native.SetWaitableTimer(timer, ref gap, 0, IntPtr.Zero, IntPtr.Zero, false);
                Native.WaitForSingleObject(timer, uint.MaxValue);

                long now; Native.QueryPerformanceCounter(out now);
                Volatile.Write(ref stamp, now);
                Native.SetEvent(signal);
                // Waiting for done keeps the next stamp from being written before the receiver has
                // read the current one.
                Native.WaitForSingleObject(done, uint.MaxValue);
            }
            receiver.Join();
            Native.CloseHandle(signal);
            Native.CloseHandle(done);
            Native.CloseHandle(timer);
        }

        /// <summary>
        /// Timer accuracy: how far a 1ms high-resolution timer oversleeps.
        /// </summary>
        const int TimerSamples = 800;

        /// <summary>
        /// Fills us with how many microseconds past 1 ms each timer wait took.
        /// </summary>
        static void TimerRound(double[] us)
        {
            IntPtr timer = Native.CreateWaitableTimerExW(IntPtr.Zero, IntPtr.Zero, Native.CREATE_HIGH_RES, Native.TIMER_ALL_ACCESS);
            for (int i = 0; i < us.Length; i++)
            {
                // -10000 is 1 ms relative, in 100-ns units.
                long due = -10000;
                long begin; Native.QueryPerformanceCounter(out begin);
                Native.SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false);
                Native.WaitForSingleObject(timer, uint.MaxValue);
                long late; Native.QueryPerformanceCounter(out late);
                // Elapsed ticks become microseconds minus the 1000 asked for, and an early wake
                // clamps to 0. Example: 1,180 µs elapsed records 180.
                us[i] = Math.Max(0, (late - begin) * 1e6 / freq - 1000);
            }
            Native.CloseHandle(timer);
        }

        /// <summary>
        /// Memory latency. The chain is 256 MiB, larger than the cache hierarchy, so the loads land on DRAM.
        /// </summary>
        const long ChainBytes = 256L << 20;

        /// <summary>
        /// Lays out one pointer per 64-byte node in an aligned block and returns the first node's
        /// address; the caller owns block and must free it. 256 MiB gives 4,194,304 nodes.
        /// </summary>
        static long BuildChain(long bytes, out IntPtr block)
        {
            // The extra 64 bytes leave room to round the start up to a 64-byte boundary.
            block = Marshal.AllocHGlobal(new IntPtr(bytes + 64));
            long from = (block.ToInt64() + 63) & ~63L;
            int nodes = (int)(bytes / 64);

            int[] order = new int[nodes];
            for (int i = 0; i < nodes; i++) order[i] = i;

            // Sattolo: a single cycle through everything, so the walk cannot settle into a short loop.
            ulong rng = 0xdeadbeefcafebabeUL;
            // Shuffles the visiting order with a xorshift generator from a fixed seed, so every
            // run walks the same chain.
            for (int i = nodes - 1; i > 0; i--)
            {
                rng ^= rng << 13; rng ^= rng >> 7; rng ^= rng << 17;
                int j = (int)(rng % (ulong)(i + 1));
                int swap = order[i]; order[i] = order[j]; order[j] = swap;
            }

            unsafe
            {
                long* node = (long*)from;
                // node indexes longs, so order[i] * 8 is the start of 64-byte node order[i]. That
                // node points to the next entry in order, and the last entry wraps to the first,
                // giving one loop through every node whatever the shuffle produced.
                for (int i = 0; i < nodes; i++) node[order[i] * 8] = from + order[(i + 1) % nodes] * 64;
            }
            return from;
        }

        static long sink; // keeps the chase from looking like dead code to the optimiser

        /// <summary>
        /// Returns the average nanoseconds per load. Loads run 16 per iteration, so the count
        /// rounds down to a multiple of 16; Run's 8,000,000 gives 500,000 iterations. Each address
        /// is the previous load's result, so the loads cannot overlap.
        /// </summary>
        static unsafe double ChaseNs(long start, int loads)
        {
            long node = start;
            int outer = loads / 16;
            long t0 = Now();
            for (int i = 0; i < outer; i++)
            {
                node = *(long*)node; node = *(long*)node; node = *(long*)node; node = *(long*)node;
                node = *(long*)node; node = *(long*)node; node = *(long*)node; node = *(long*)node;
                node = *(long*)node; node = *(long*)node; node = *(long*)node; node = *(long*)node;
                node = *(long*)node; node = *(long*)node; node = *(long*)node; node = *(long*)node;
            }
            long t1 = Now();
            sink = node;
            return (t1 - t0) * 1e9 / freq / (outer * 16);
        }

        /// <summary>
        /// Average nanoseconds per NtQueryPerformanceCounter call; loop overhead is included in the
        /// figure.
        /// </summary>
        static double SyscallNs(int calls)
        {
            long now;
            long t0 = Now();
            for (int i = 0; i < calls; i++) Native.NtQueryPerformanceCounter(out now, IntPtr.Zero);
            long t1 = Now();
            return (t1 - t0) * 1e9 / freq / calls;
        }

        /// <summary>
        /// Same timing as SyscallNs but for QueryPerformanceCounter, giving a counter-read cost to
        /// set against the kernel call.
        /// </summary>
        static double QpcNs(int calls)
        {
            long now;
            long t0 = Now();
            for (int i = 0; i < calls; i++) Native.QueryPerformanceCounter(out now);
            long t1 = Now();
            return (t1 - t0) * 1e9 / freq / calls;
        }

        /// <summary>
        /// CPU speed: a branchy, data-dependent integer walk over an L1-resident array, so it moves with
        /// frequency, thermals and power limits. Returns throughput in millions of steps per second.
        /// </summary>
        static unsafe double Spin(ulong seed, double seconds)
        {
            // Masking with 32767 keeps every read and write inside this 32,768-entry array. Each
            // step's branch depends on loaded data, and the value it writes feeds later loads.
            var mem = new ulong[32768];
            for (int i = 0; i < mem.Length; i++) mem[i] = (ulong)i * 0x9E3779B97F4A7C15UL;
            ulong x = seed | 1;
            // The deadline is checked once per 4,096 steps, so a run can overshoot by one batch;
            // the score divides by the requested seconds.
            long until = Now() + (long)(seconds * freq);
            long steps = 0;
            fixed (ulong* m = mem)
            {
                do
                {
                    for (int i = 0; i < 4096; i++)
                    {
                        x ^= x << 13; x ^= x >> 7; x ^= x << 17;
                        ulong v = m[x & 32767];
                        if ((v & 1) != 0) x += v * 0x2545F4914F6CDD1DUL;
                        else x = x ^ (v >> 3);
                        m[(x >> 8) & 32767] = x;
                    }
                    steps += 4096;
                } while (Now() < until);
            }
            return steps / seconds / 1e6;
        }

        /// <summary>The whole chip, with one thread per logical processor, all released together.</summary>
        static double SpinAll(double seconds)
        {
            // One thread per logical processor. The Barrier holds each thread until all n arrive,
            // so they spin together. Each thread gets a different seed, and the result is the sum
            // of the per-thread Mops/s.
            int n = Environment.ProcessorCount;
            var scores = new double[n];
            using (var gate = new Barrier(n))
            {
                var threads = new Thread[n];
                for (int i = 0; i < n; i++)
                {
                    int index = i;
                    threads[i] = new Thread(() => { gate.SignalAndWait(); scores[index] = Spin((ulong)(index + 1) * 0x1234567UL, seconds); });
                    threads[i].IsBackground = true;
                    threads[i].Start();
                }
                foreach (var t in threads) t.Join();
            }
            return scores.Sum();
        }

        // ---- orchestration ----------------------------------------------

        static void Add(Dictionary<string, List<double>> rounds, string key, double value)
        {
            // Creates the list on a key's first use, so each key collects one value per round.
            List<double> list; if (!rounds.TryGetValue(key, out list)) rounds[key] = list = new List<double>();
            list.Add(value);
        }

        /// <summary>
        /// Spread, the max minus the min across rounds, is what Compare treats as the noise band.
        /// </summary>
        static Metric Summarize(Dictionary<string, List<double>> rounds, string key, string name, string group, string unit, bool lowerIsBetter, int decimals)
        {
            // Null when a key has no samples, such as the render keys without a GPU; Run drops the
            // nulls from Metrics.
            List<double> list; if (!rounds.TryGetValue(key, out list) || list.Count == 0) return null;
            return new Metric
            {
                Key = key,
                Name = name,
                Group = group,
                Unit = unit,
                LowerIsBetter = lowerIsBetter,
                Decimals = decimals,
                Value = Median(list),
                Spread = list.Max() - list.Min()
            };
        }

        public static BenchRun Run(BenchOptions o)
        {
            // These three steps come first because every later timing divides by freq and the main
            // thread runs most tests pinned.
            Native.QueryPerformanceFrequency(out freq);
            fastCores = FastCpuSets();
            PinToFastCores();

            var rounds = new Dictionary<string, List<double>>();
            var run = new BenchRun
            {
                Id = Guid.NewGuid().ToString("N"),
                When = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                HasGpu = o.Gpu
            };

            // Share of the progress bar taken by the CPU block; the render scenes take the rest.
            double cpuFraction = o.Gpu ? 0.38 : 1.00;

            var wake = new double[WakeSamples];
            var tim = new double[TimerSamples];

            // If the counters cannot open, dpc stays null and the interrupt metric is left out.
            PerformanceCounter dpc = null, irq = null;
            try
            {
                dpc = new PerformanceCounter("Processor Information", "% DPC Time", "_Total");
                irq = new PerformanceCounter("Processor Information", "% Interrupt Time", "_Total");
                // The first NextValue only primes the counters; the read after the CPU block gives
                // the average over that whole block.
                dpc.NextValue(); irq.NextValue();
            }
            catch (InvalidOperationException) { dpc = null; }
            catch (UnauthorizedAccessException) { dpc = null; }

            Tick(o, "Preparing memory test", 0);
            IntPtr chainBlock;
            // Built once and reused by every round, then freed in the finally block even on
            // cancel.
            long chainStart = BuildChain(ChainBytes, out chainBlock);
            try
            {
                for (int round = 0; round < o.Rounds; round++)
                {
                    // With three rounds and a GPU, each round covers 0.38 / 3 ≈ 0.127 of the bar,
                    // and each step starts at a fixed share of that slice, for example memory at
                    // 40%.
                    double baseFraction = (double)round / o.Rounds * cpuFraction;
                    double slice = cpuFraction / o.Rounds;
                    string tag = "  (round " + (round + 1) + " of " + o.Rounds + ")";

                    Tick(o, "Thread wake latency" + tag, baseFraction);
                    WakeRound(wake);
                    // Percentile reads index floor(n × p), capped at n - 1. With 1,200 samples, p
                    // 0.50 reads index 600 and p 0.99 reads index 1188, the 12th largest.
                    var ws = wake.OrderBy(v => v).ToArray();
                    Add(rounds, "wake50", Percentile(ws, 0.50));
                    Add(rounds, "wake99", Percentile(ws, 0.99));

                    Tick(o, "Timer accuracy" + tag, baseFraction + slice * 0.20);
                    TimerRound(tim);
                    var ts = tim.OrderBy(v => v).ToArray();
                    Add(rounds, "timer50", Percentile(ts, 0.50));
                    Add(rounds, "timer99", Percentile(ts, 0.99));

                    Tick(o, "Memory latency" + tag, baseFraction + slice * 0.40);
                    Add(rounds, "mem", ChaseNs(chainStart, 8000000));
                    Tick(o, "Kernel call cost" + tag, baseFraction + slice * 0.55);
                    Add(rounds, "syscall", SyscallNs(1500000));
                    Add(rounds, "qpc", QpcNs(6000000));

                    Tick(o, "Single-core speed" + tag, baseFraction + slice * 0.65);
                    Add(rounds, "single", Spin(0xDEADBEEF, 1.0));

                    Tick(o, "All-core speed" + tag, baseFraction + slice * 0.80);
                    Add(rounds, "multi", SpinAll(1.2));
                }
            }
            // A cancel or a failed measurement skips the dispose below, so the counters go here.
            catch { if (dpc != null) { dpc.Dispose(); irq.Dispose(); } throw; }
            finally { Marshal.FreeHGlobal(chainBlock); }

            if (dpc != null)
            {
                // A single sample, not one per round: the sum of the two percentages averaged over
                // the CPU block.
                Add(rounds, "irq", dpc.NextValue() + irq.NextValue());
                dpc.Dispose(); irq.Dispose();
            }

            if (o.Gpu)
            {
                try
                {
                    // One window is reused across all render rounds.
                    using (var gpu = new GpuBench(o.WindowWidth, o.WindowHeight))
                    {
                        run.Notes = gpu.AdapterName;
                        for (int round = 0; round < o.Rounds; round++)
                        {
                            // The render part of the bar is split into two slots per round. With
                            // three rounds each slot is 0.62 / 6 ≈ 0.103, and round two starts at
                            // 0.38 + 2 × 0.103 ≈ 0.587.
                            double slice = (1.0 - cpuFraction) / (o.Rounds * 2);
                            double baseFraction = cpuFraction + round * 2 * slice;
                            string tag = "  (round " + (round + 1) + " of " + o.Rounds + ")";

                            Tick(o, "Rendering CPU-limited scene" + tag, baseFraction);
                            var draw = gpu.RunDrawScene(o.SceneSeconds, o.Cancelled);
                            Add(rounds, "cpuFps", draw.Fps);
                            Add(rounds, "cpuLow", draw.Low1);
                            // Overwritten each round, so the run keeps the frame times of the last
                            // CPU-limited scene.
                            run.FrameTimes = Downsample(draw.FrameMs, 480);

                            Tick(o, "Rendering GPU-limited scene" + tag, baseFraction + slice);
                            var shade = gpu.RunShaderScene(o.SceneSeconds, o.Cancelled);
                            Add(rounds, "gpuFps", shade.Fps);
                            Add(rounds, "gpuLow", shade.Low1);
                        }
                    }
                }
                catch (BenchCancelled) { throw; }
                catch (Exception ex)
                {
                    // Any other failure keeps the CPU results, marks the run as having no GPU data
                    // and replaces the adapter name in Notes with the error.
                    run.HasGpu = false;
                    run.Notes = "The FPS test could not run: " + ex.Message;
                }
            }

            // Metrics with no samples come back null and are filtered out, so the list holds only
            // what was measured, in this order.
            run.Metrics = new[]
            {
                Summarize(rounds, "cpuFps", "Average FPS, CPU-limited scene", "Frame rate", "FPS", false, 0),
                Summarize(rounds, "cpuLow", "1% low FPS, CPU-limited scene", "Frame rate", "FPS", false, 0),
                Summarize(rounds, "gpuFps", "Average FPS, GPU-limited scene", "Frame rate", "FPS", false, 0),
                Summarize(rounds, "gpuLow", "1% low FPS, GPU-limited scene", "Frame rate", "FPS", false, 0),
                Summarize(rounds, "wake50", "Thread wake latency, typical", "Latency", "µs", true, 1),
                Summarize(rounds, "wake99", "Thread wake latency, worst 1%", "Latency", "µs", true, 1),
                Summarize(rounds, "timer50", "Timer overshoot, typical", "Latency", "µs", true, 1),
                Summarize(rounds, "timer99", "Timer overshoot, worst 1%", "Latency", "µs", true, 1),
                Summarize(rounds, "mem", "Memory latency", "System", "ns", true, 1),
                Summarize(rounds, "syscall", "Kernel call cost", "System", "ns", true, 0),
                Summarize(rounds, "qpc", "Timer read cost", "System", "ns", true, 1),
                Summarize(rounds, "single", "Single-core speed", "System", "Mops/s", false, 0),
                Summarize(rounds, "multi", "All-core speed", "System", "Mops/s", false, 0),
                Summarize(rounds, "irq", "Interrupt and DPC load", "System", "%", true, 2)
            }.Where(m => m != null).ToList();

            return run;
        }

        /// <summary>
        /// Reduces frame times to about count points, keeping the worst of each bucket so spikes
        /// survive. stride rounds down, so 1,000 values at count 480 give stride 2 and 500 points;
        /// with fewer values than count, each value is kept.
        /// </summary>
        static List<double> Downsample(double[] values, int count)
        {
            var result = new List<double>();
            if (values.Length == 0) return result;
            int stride = Math.Max(1, values.Length / count);
            for (int i = 0; i < values.Length; i += stride)
            {
                double worst = 0;
                for (int j = i; j < Math.Min(values.Length, i + stride); j++) worst = Math.Max(worst, values[j]);
                result.Add(Math.Round(worst, 3));
            }
            return result;
        }

        /// <summary>
        /// Walks the baseline's metrics. A metric missing from latest is skipped, and so is a
        /// baseline value of zero, which would divide by zero.
        /// </summary>
        public static List<Comparison> Compare(BenchRun baseline, BenchRun latest)
        {
            var list = new List<Comparison>();
            foreach (var was in baseline.Metrics)
            {
                var now = latest.Get(was.Key);
                if (now == null || was.Value == 0) continue;
                double delta = now.Value - was.Value;
                // Anything inside either run's own spread is run-to-run noise rather than a change.
                double band = Math.Max(Math.Max(was.Spread, now.Spread), Math.Abs(was.Value) * 0.02);

                // Example: memory latency of 80 ns with spread 1 against 82 ns with spread 0.5
                // gives band max(1, 0.5, 1.6) = 1.6. The change of 2 exceeds it, and lower is
                // better, so the verdict is Regressed with Percent 2.5.
                var c = new Comparison { Baseline = was, Latest = now, Percent = delta / was.Value * 100 };
                if (Math.Abs(delta) <= band) c.Verdict = Verdict.NoChange;
                else
                {
                    // A fall counts as an improvement only for lower-is-better metrics, and a rise
                    // only for the rest.
                    bool improved = (delta < 0) == was.LowerIsBetter;
                    c.Verdict = improved ? Verdict.Improved : Verdict.Regressed;
                }
                list.Add(c);
            }
            return list;
        }
    }
}
