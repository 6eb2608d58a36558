/*
 * Reads and switches the plugged-in power mode through the two powrprof.dll exports, as an Op
 * whose Capture returns the current mode GUID as text and whose Restore parses that text back.
 * Apply, Restore and ApplyDefault all go through Write, which calls Guard.Require first. Under
 * Guard.Sandbox, Write stores the mode in SandboxValue instead of calling Windows, and Read
 * returns that stored mode, so a sandboxed Apply followed by IsSet sees the change.
 */
using System;
using System.Runtime.InteropServices;

namespace Tachyon
{
    /// <summary>The power mode while plugged in, as switched in Settings, System,
    /// Power.</summary>
    public sealed class PowerModeOp : Op
    {
        public static readonly Guid BestPerformance = new Guid("ded574b5-45a0-4f42-8737-46345c09c238");
        public static readonly Guid Balanced = Guid.Empty;

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetUserConfiguredACPowerMode(out Guid mode);
        [DllImport("powrprof.dll")]
        private static extern uint PowerSetUserConfiguredACPowerMode(ref Guid mode);

        /// <summary>False on builds that don't export the power-mode pair, or when
        /// Windows can't report the mode.</summary>
        public static bool Supported
        {
            get { try { return PowerGetUserConfiguredACPowerMode(out _) == 0; } catch (EntryPointNotFoundException) { return false; } }
        }

        /// <summary>
        /// Null until a sandboxed Write stores a mode; while it is null, Read asks Windows even in
        /// sandbox mode.
        /// </summary>
        public static Guid? SandboxValue;

        private static Guid Read()
        {
            if (Guard.Sandbox && SandboxValue.HasValue) return SandboxValue.Value;
            var g = Guid.Empty;
            var err = PowerGetUserConfiguredACPowerMode(out g);
            // A nonzero return is raised as an exception, so IsSet and Capture throw rather than
            // report a mode.
            if (err != 0) throw new InvalidOperationException("Windows couldn't report the power mode (error " + err + ").");
            return g;
        }

        private static void Write(Guid g)
        {
            Guard.Require();
            if (Guard.Sandbox) { SandboxValue = g; return; }
            var err = PowerSetUserConfiguredACPowerMode(ref g);
            if (err != 0) throw new InvalidOperationException("Windows refused the power mode change (error " + err + ").");
        }

        public override bool? IsSet() => Read() == BestPerformance;
        public override string Describe() => "Power mode while plugged in: Best performance (Settings, System, Power)";
        public override string Capture() => Read().ToString();
        public override void Apply() => Write(BestPerformance);
        /// <summary>
        /// prior must be the Guid text that Capture produced; new Guid throws FormatException on
        /// anything else.
        /// </summary>
        public override void Restore(string prior) => Write(new Guid(prior));

        public override bool HasDefault => true;
        public override void ApplyDefault() => Write(Balanced);
    }
}
