/*
 * Synthesizes short click sounds, wraps them as mono 16-bit PCM WAV bytes and plays them through
 * the winmm PlaySound call with SND_MEMORY. On first use, Tick builds the four takes and copies
 * each into unmanaged memory held in takes. It then picks a take that differs from the last one
 * played. If winmm or its entry point cannot be loaded, Tick sets Off, so later calls return at
 * once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Tachyon
{
    /// <summary>
    /// Four slightly different synthesized click sounds, prepared once as in-memory WAVs
    /// and played asynchronously.
    /// </summary>
    public static class Sound
    {
        /// <summary>
        /// With SND_MEMORY, the first argument points at a whole WAV image in memory rather than at
        /// a file name.
        /// </summary>
        [DllImport("winmm.dll")]
        static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

        const uint SND_ASYNC = 0x1;
        const uint SND_NODEFAULT = 0x2;
        const uint SND_MEMORY = 0x4;

        /// <summary>
        /// When true, Tick returns at once; Tick also sets it when winmm cannot be loaded.
        /// </summary>
        public static bool Off = false;

        public const int Rate = 44100;
        public const double Peak = 0.12;
        public const int Takes = 4;

        /// <summary>
        /// Index of the last take played, or -1 before the first Tick.
        /// </summary>
        static int last = -1;
        static IntPtr[] takes;
        static readonly Random pick = new Random();

        /// <summary>
        /// Plays a click, never the same take twice in a row.
        /// </summary>
        public static void Tick()
        {
            if (Off) return;
            try
            {
                if (takes == null) Prepare();

                // Draws from the takes other than the last one. With last = 2, Next(3) gives 0, 1
                // or 2, and the increment turns 2 into 3, leaving 0, 1 or 3.
                var next = pick.Next(last < 0 ? Takes : Takes - 1);
                if (last >= 0 && next >= last) next++;
                last = next;

                // SND_ASYNC returns before playback ends, so the buffer must stay valid
                // afterwards, which the unmanaged copies from Prepare do.
                PlaySound(takes[next], IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT);
            }
            catch (DllNotFoundException) { Off = true; }
            catch (EntryPointNotFoundException) { Off = true; }
        }

        /// <summary>
        /// Plays ten milliseconds of silence synchronously and reports whether the call succeeded.
        /// </summary>
        public static bool PlaysSilently()
        {
            var wav = Wav(new short[441]);
            // Pinned so the garbage collector cannot move the array while the synchronous call
            // reads it; the handle is freed once PlaySound returns.
            var gc = GCHandle.Alloc(wav, GCHandleType.Pinned);
            try { return PlaySound(gc.AddrOfPinnedObject(), IntPtr.Zero, SND_NODEFAULT | SND_MEMORY); }
            finally { gc.Free(); }
        }

        static void Prepare()
        {
            var ptrs = new IntPtr[Takes];
            for (var i = 0; i < Takes; i++)
            {
                var wav = Wav(Click(i));
                // Copied to unmanaged memory because asynchronous playback keeps reading after
                // Tick returns, and by then a managed array could have moved.
                ptrs[i] = Marshal.AllocHGlobal(wav.Length);
                Marshal.Copy(wav, 0, ptrs[i], wav.Length);
            }
            // Assigned only after the loop completes, so a non-null takes holds every take.
            takes = ptrs;
        }

        /// <summary>
        /// Synthesizes one take: two damped tones and a short noise burst, normalized to
        /// <see cref="Peak"/> and faded out at the end.
        /// </summary>
        public static short[] Click(int take)
        {
            // Scales both tone frequencies for each take: take 0 gives 0.955 and take 3 gives
            // 1.045.
            var fundamental = 1.0 + (take - 1.5) * 0.030;

            // 2116 samples at 44100 Hz last about 48 ms.
            var n = 2116;
            var raw = new double[n];
            // A fixed seed per take makes each take sound the same every time it is built.
            var rng = new Random(1009 + take * 31);
            var low = 0.0;
            var peak = 0.0;
            for (var i = 0; i < n; i++)
            {
                var t = i / (double)Rate;
                // Linear attack from 0 to 1 over the first 0.4 ms, about 18 samples.
                var edge = Math.Min(1.0, t / 0.0004);
                var strike = Math.Sin(7414.158662471912 * fundamental * t) * Math.Exp(-t / 0.0042);
                var shell = Math.Sin(1445.132620651305 * fundamental * t) * Math.Exp(-t / 0.0095);

                // Smoothed noise for the burst itself.
                low += ((rng.NextDouble() * 2 - 1) - low) * 0.35;
                // The burst decays much faster than either tone, so it shapes only the attack.
                var burst = low * Math.Exp(-t / 0.0008);

                raw[i] = edge * (0.55 * strike + 0.42 * shell + 0.9 * burst);
                peak = Math.Max(peak, Math.Abs(raw[i]));
            }

            // Over the last 264 samples the weight falls linearly, reaching 1/264 at the final
            // sample.
            var fade = 264;
            var outSamples = new short[n];
            for (var i = 0; i < n; i++)
            {
                // Fade out over the last samples.
                var w = i > n - fade ? (n - i) / (double)fade : 1.0;
                // Scales the loudest raw sample to Peak of full scale: 0.12 × 32767 gives about
                // 3932.
                outSamples[i] = (short)Math.Round(raw[i] / peak * Peak * w * 32767);
            }
            return outSamples;
        }

        public static byte[] Wav(short[] samples)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                var dataSize = samples.Length * 2;
                w.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size counts the rest of the file: 36 header bytes after this field plus
                // the sample data.
                w.Write(36 + dataSize);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                w.Write(16);
                // Format 1 is PCM, then one channel, the sample rate, a byte rate of Rate × 2 =
                // 88200 and a block align of 2 for 16-bit mono.
                w.Write((short)1);
                w.Write((short)1);
                w.Write(Rate);
                w.Write(Rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(new[] { 'd', 'a', 't', 'a' });
                w.Write(dataSize);
                foreach (var s in samples) w.Write(s);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
