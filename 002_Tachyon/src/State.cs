using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Security.Principal;

namespace Tachyon
{
    // MMAGENT: MEMORY COMPRESSION

    public sealed class MmAgentOp : Op
    {
        private const string Scope = @"root\Microsoft\Windows\PS_MMAgent";

        /// <summary>
        /// This is static and shared by every MmAgentOp, so a sandbox Set through one instance is
        /// what every later On() reports.
        /// </summary>
        public static bool SandboxValue = true;

        static ManagementClass Agent()
        {
            return new ManagementClass(Scope, "PS_MMAgent", null);
        }

        // The setting comes back inside the CmdletOutput child of Get's result;
        // if that child is missing, this bails rather than guessing.

        static bool On()
        {
            if (Guard.Sandbox) return SandboxValue;
            using (var agent = Agent())
            using (var result = agent.InvokeMethod("Get", null, null))
            {
                var output = result["CmdletOutput"] as ManagementBaseObject;
                if (output == null)
                    throw new InvalidOperationException(
                        "Windows didn't report the memory compression setting.");
                // Convert.ToBoolean turns a null property into false, so a missing value reads as
                // "off".
                return Convert.ToBoolean(output["MemoryCompression"]);
            }
        }

        // Enable/Disable are static methods, and the form has to be fetched first
        // so InvokeMethod gets the class's required parameter set back.
        static void Set(bool on)
        {
            Guard.Require();
            // Guard.Require runs before the sandbox check, so a sandbox run still has to pass the
            // same guard as a real one.
            if (Guard.Sandbox) { SandboxValue = on; return; }
            using (var agent = Agent())
            {
                using (var p = agent.GetMethodParameters(on ? "Enable" : "Disable"))
                {
                    // The flag only names which feature to switch, so it is true for both
                    // directions; the Enable or Disable method name alone decides whether
                    // compression goes on or off.
                    p["MemoryCompression"] = true;
                    agent.InvokeMethod(on ? "Enable" : "Disable", p, null);
                }
            }
        }

        public override bool? IsSet() { return On(); }
        public override string Describe() { return "Enable-MMAgent -MemoryCompression (takes effect after a restart)"; }
        public override string Found() { return "Memory compression is off"; }
        public override string Capture() { return On() ? "on" : "off"; }
        public override void Apply() { Set(true); }
        /// <summary>
        /// Any snapshot other than exactly "on", including null or empty, restores compression to
        /// off.
        /// </summary>
        public override void Restore(string prior) { Set(prior == "on"); }
    }

    // SYSTEM RESTORE POINT

    public static class RestorePoint
    {
        private const double RefreshWindowHours = 24;
        private const string RestorePointDescription = "Before Tachyon changes";
        private const uint ModifySettings = 12u;
        private const uint BeginSystemChange = 100u;

        // The newest restore point this machine has, or null if there are none
        // or System Restore isn't reachable from here.

        public static DateTime? Latest()
        {
            try
            {
                var scope = new ManagementScope(@"\\.\root\default");
                using (var q = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT CreationTime FROM SystemRestore")))
                using (var all = q.Get())
                {
                    var stamps = all.Cast<ManagementObject>()
                        .Select(o => ManagementDateTimeConverter.ToDateTime((string)o["CreationTime"]))
                        .ToList();
                    // Max is only called when the list is non-empty, since Max on an empty
                    // sequence throws.
                    return stamps.Count > 0 ? (DateTime?)stamps.Max() : null;
                }
            }
            // No service, not in WMI, or not ours to read - warn rather than
            // block, and never fail the create step over a read it couldn't make.
            catch (ManagementException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (FormatException) { return null; }
        }

        // System Restore ignores consecutive points: it stores only the most
        // recent one within the frequency window (24 hours by default), and
        // CreateRestorePoint still returns success for the point it declined.
        // A second apply in the same day would therefore appear to get a fresh
        // anchor - so this checks first and says so rather than lying.

        public static string Create()
        {
            Guard.Require();
            if (Guard.Sandbox) return "Sandbox run, so no restore point was created.";

            var recent = Latest();
            // A restore point newer than 24 hours is reused instead of asking Windows for one it
            // would silently drop. For example, a point made 23.5 hours ago gives 23.5 < 24, so it
            // is reused. A timestamp ahead of the clock gives a negative span and also counts as
            // recent.
            if (recent.HasValue && (DateTime.Now - recent.Value).TotalHours < RefreshWindowHours)
                return "Using the restore point from " + recent.Value.ToString("MMM d, h:mm tt") +
                    ". Windows allows one every 24 hours.";

            try
            {
                using (var cls = new ManagementClass(
                    new ManagementScope(@"\\.\root\default"),
                    new ManagementPath("SystemRestore"), null))
                using (var method = cls.GetMethodParameters("CreateRestorePoint"))
                {
                    method["Description"] = RestorePointDescription;
                    method["RestorePointType"] = ModifySettings;
                    method["EventType"] = BeginSystemChange;
                    using (var result = cls.InvokeMethod("CreateRestorePoint", method, null))
                    {
                        // Any nonzero ReturnValue is reported as a message, not thrown, so the
                        // caller goes ahead with its changes without a new point.
                        var code = Convert.ToUInt32(result["ReturnValue"]);
                        if (code != 0)
                            return "Could not create a restore point (code " + code + "). System Protection may be off.";
                    }
                }
            }
            // No restore-point capability here (service missing, or not an admin
            // process) - not fatal, so it is reported instead of thrown.
            catch (ManagementException m) { return "Could not create a restore point: " + m.Message; }
            catch (UnauthorizedAccessException u) { return "Could not create a restore point: " + u.Message; }

            return "Restore point created.";
        }
    }

    // LIVE SYSTEM STATE
    //
    // Everything the UI reads is (re)computed from the machine on each scan.

    public static class State
    {
        public static SystemInfo Info = new SystemInfo();
        public static List<Tweak> Tweaks = new List<Tweak>();
        public static List<AuditItem> Checks = new List<AuditItem>();
        public static List<Myth> MythList = new List<Myth>();

        // When set, a scan uses this machine description instead of probing.
        public static SystemInfo Simulated;

        // The action a control exists for: the catalog's own tweak when there is
        // one, otherwise a repair a broken statement offers.
        public static Tweak FindAction(string id)
        {
            // Catalog tweaks are searched first, so if a repair shares an id with a catalog tweak,
            // the catalog one is returned.
            return Tweaks.FirstOrDefault(t => t.Id == id)
                ?? MythList.Where(m => m.Repair != null).Select(m => m.Repair).FirstOrDefault(t => t.Id == id);
        }

        public static void Scan()
        {
            // A simulated description always wins over probing. All four lists are rebuilt from
            // that one Info, so they stay consistent with each other.
            Info = Simulated ?? SystemInfo.Probe();
            Tweaks = Catalog.Build(Info);
            Checks = Audit.Run(Info);
            MythList = Myths.Build(Info);
        }

        // Re-reads the "Is it on?" answer of every tweak.

        public static void RefreshTweaks()
        {
            foreach (var t in Tweaks) t.Refresh();
        }

        public static List<Tweak> Visible { get { return Tweaks.Where(t => !t.Hidden).ToList(); } }

        public static List<Tweak> Usable
        {
            // Tweaks whose state couldn't be read are left out, as are blocked ones, so nothing is
            // offered that can't be checked afterwards.
            get { return Visible.Where(t => t.Blocked == null && t.State != TweakState.Unknown).ToList(); }
        }

        public static List<Tweak> Ready
        {
            get
            {
                // Ready is the subset of Usable that is recommended, carries no caution and isn't
                // already active.
                return Usable.Where(t => t.Recommended && t.Caution == null
                    && t.State != TweakState.Active).ToList();
            }
        }

        public static List<string> ActiveIds
        {
            get { return Tweaks.Where(t => t.State == TweakState.Active).Select(t => t.Id).ToList(); }
        }

        public static BenchRun Baseline
        {
            get
            {
                var s = Store.Data;
                // If the stored baseline id matches no run, the first run stands in for it. With
                // no runs at all, this is null.
                return s.Runs.FirstOrDefault(r => r.Id == s.BaselineId) ?? s.Runs.FirstOrDefault();
            }
        }

        /// <summary>
        /// This is null when no benchmark has been run yet.
        /// </summary>
        public static BenchRun Latest { get { return Store.Data.Runs.LastOrDefault(); } }
    }
}
