using System.Threading;

namespace Tachyon
{
    /// <summary>
    /// Writes are only allowed inside a confirmed action. Anything that
    /// changes the machine calls <see cref="Require"/> first, so an action
    /// with no guard behind it fails fast instead of fiddling with the PC.
    /// </summary>
    public static class Guard
    {
        public static bool Sandbox;
        /// <summary>
        /// Counter of open Arm scopes. Every access goes through Interlocked so checks from other
        /// threads see the current value.
        /// </summary>
        static int armed;

        /// <summary>Opens the gate for this scope. Nests, so composite actions work.</summary>
        public static System.IDisposable Arm()
        {
            Interlocked.Increment(ref armed);
            // Forgetting to dispose the handle leaves the gate open for the rest of the process.
            return new Disarm();
        }

        public static void Require()
        {
            // CompareExchange with equal values is an atomic read that never changes the counter.
            if (Interlocked.CompareExchange(ref armed, 0, 0) <= 0)
                throw new System.InvalidOperationException("Blocked a system write outside a confirmed action.");
        }

        sealed class Disarm : System.IDisposable
        {
            public void Dispose() => Interlocked.Decrement(ref armed);
        }
    }
}
