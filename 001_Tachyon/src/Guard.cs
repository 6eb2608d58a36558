using System;
using System.Threading;

namespace Tachyon
{
    /// <summary>
    /// A backstop around every system write.
    ///
    /// The preview is only trustworthy if nothing can write except through the
    /// apply path — so the apply path arms this guard, and every write first calls
    /// Require(). A bug elsewhere can't touch the system, because it never armed
    /// the guard. It's a hard fail, not a silent skip: it can only fire if the
    /// planning/writing separation is already broken.
    ///
    /// Sandbox mode is the other half: in it, installing refuses to leave the
    /// test folders it was given.
    /// </summary>
    public static class Guard
    {
        public static bool Sandbox;
        static int armed;

        public static IDisposable Arm()
        {
            // A counter rather than a flag, so nested Arm calls stay armed until the outermost is
            // disposed.
            Interlocked.Increment(ref armed);
            return new Disarm();
        }

        public static void Require()
        {
            // Volatile read so a decrement on another thread is seen without a stale cached value.
            if (Volatile.Read(ref armed) <= 0)
                throw new InvalidOperationException("Blocked a system write outside a confirmed action.");
        }

        sealed class Disarm : IDisposable
        {
            /// <summary>
            /// Disposing the same handle twice decrements twice and can disarm another holder.
            /// </summary>
            public void Dispose() { Interlocked.Decrement(ref armed); }
        }
    }
}
