using System.Collections.Generic;

namespace Tachyon
{
    /// <summary>
    /// One measured figure of a run: the median over its rounds, and how far the rounds spread.
    /// </summary>
    public sealed class Metric
    {
        public string Key;
        public string Name;
        /// <summary>"Frame rate", "Latency" or "System": the section it is listed under.</summary>
        public string Group;
        public string Unit;
        public double Value;
        /// <summary>Highest minus lowest round, the run-to-run noise Compare allows for.</summary>
        public double Spread;
        public bool LowerIsBetter;
        /// <summary>Digits shown after the decimal point.</summary>
        public int Decimals;
    }

    /// <summary>
    /// One Proof Lab capture, kept in Store.Data.Runs so later runs can be compared with it.
    /// </summary>
    public sealed class BenchRun
    {
        public string Id;
        /// <summary>Local time, "yyyy-MM-dd HH:mm:ss".</summary>
        public string When;
        public bool HasGpu;
        /// <summary>The adapter name, or why the FPS test could not run.</summary>
        public string Notes;
        /// <summary>The tweaks that were on when it was measured; may be null.</summary>
        public List<string> ActiveTweaks;
        /// <summary>The last round's CPU-limited frame times in ms; null when no frames were drawn.</summary>
        public List<double> FrameTimes;
        public List<Metric> Metrics = new List<Metric>();

        /// <summary>The metric with this key, or null when the run doesn't have it.</summary>
        public Metric Get(string key)
        {
            return Metrics.Find(m => m.Key == key);
        }
    }
}
