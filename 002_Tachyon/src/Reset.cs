/*
 * Defines ops that put a changed setting back to its Windows or driver default: registry DWORDs
 * and strings, an NVIDIA global setting, the page file, TCP auto-tuning and three
 * process-mitigation fields. Each follows one cycle: IsSet reports whether the setting is already
 * acceptable, Capture turns the present state into a string, Apply resets it, and Restore takes
 * the captured string back. Most ops capture "~" for an absent value, and Restore deletes or
 * resets the value on seeing it. Three ops also have a Seed method that writes a fixed non-default
 * value directly.
 */
using System;
using System.Linq;
using System.Management;

namespace Tachyon
{
    /// <summary>A registry value that should be back at its Windows default: either
    /// one number, or absent.</summary>
    public sealed class RegResetOp : Op
    {
        private readonly string path, name;
        /// <summary>null means the value should not be there at all.</summary>
        private readonly uint? normal;
        /// <summary>null means switch to `normal` whatever is set now; a value means only
        /// change it when the machine still has THIS one. Anything else was chosen by
        /// someone and is left alone.</summary>
        private readonly uint? onlyIf;
        public string Label;
        public RegResetOp(string path, string name, uint? normal, uint? onlyIf = null)
        { this.path = path; this.name = name; this.normal = normal; this.onlyIf = onlyIf; }

        /// <summary>
        /// Three cases, in order: an absent value always passes; with onlyIf, any value other than
        /// onlyIf passes; otherwise the value must equal normal, so any present value fails when
        /// normal is null. Example: normal 0, no onlyIf, stored 1 gives false, and Apply then
        /// writes 0.
        /// </summary>
        public override bool? IsSet()
        {
            var v = Reg.GetDword(path, name);
            if (v == null) return true;          // already where Windows keeps it
            if (onlyIf != null) return v != onlyIf; // someone else's value, not ours to change
            return normal != null && v == normal;
        }
        public override string Describe() => $"{path}\\{name}" + (normal == null ? " (remove)" : $" = {normal}");
        public override string Found()
        {
            if (Label != null) return Label;
            var v = Reg.GetDword(path, name) ?? 0;
            // Values above 0xFFFF print in hex and smaller ones in decimal; an absent value prints
            // as 0.
            return v > 0xFFFF ? $"{name} = 0x{v:X}" : $"{name} = {v}";
        }
        /// <summary>
        /// "~" records that the value was absent, so Restore deletes it instead of writing a
        /// number.
        /// </summary>
        public override string Capture() => Reg.GetDword(path, name) is uint v ? v.ToString() : "~";

        public override void Apply()
        {
            if (normal != null) Reg.SetDword(path, name, normal.Value);
            else Reg.Delete(path, name);
        }
        public override void Restore(string prior)
        {
            if (prior == "~") Reg.Delete(path, name);
            else Reg.SetDword(path, name, uint.Parse(prior));
        }

        /// <summary>
        /// ?? binds looser than +, so this writes onlyIf when it is given, and otherwise normal
        /// plus one, with an absent normal counted as 0; either way IsSet then reports false.
        /// Example: normal 0 writes 1, onlyIf 5 writes 5.
        /// </summary>
        public void Seed() => Reg.SetDword(path, name, onlyIf ?? (normal ?? 0) + 1);

        /// <summary>
        /// Fields are joined with '|' in constructor order, and a null normal, onlyIf or Label
        /// becomes an empty field that FromTarget reads back as null. Example: normal 0 with no
        /// onlyIf or Label gives path|name|0||.
        /// </summary>
        public override string Target => $"{path}|{name}|{normal}|{onlyIf}|{Label}";
        public static RegResetOp FromTarget(string target)
        {
            var f = target.Split('|');
            var op = new RegResetOp(f[0], f[1], f[2].Length == 0 ? (uint?)null : uint.Parse(f[2]),
                f[3].Length == 0 ? (uint?)null : uint.Parse(f[3]));
            // The length check also accepts a four-field string that has no Label.
            if (f.Length > 4 && f[4].Length > 0) op.Label = f[4];
            return op;
        }
    }

    /// <summary>Same idea for a string: absent or equal to the normal value.</summary>
    public sealed class RegStrResetOp : Op
    {
        private readonly string path, name, normal;
        public RegStrResetOp(string path, string name, string normal) { this.path = path; this.name = name; this.normal = normal; }

        /// <summary>
        /// An absent value, or one that is not a string, counts as already at the default.
        /// </summary>
        public override bool? IsSet() { var v = Reg.Get(path, name) as string; return v == null || v == normal; }
        public override string Describe() => $"{path}\\{name} = \"{normal}\"";
        public override string Found() => $"{name} = {Reg.Get(path, name)}";
        public override string Capture() => Reg.Get(path, name) as string ?? "~";
        public override void Apply() => Reg.SetString(path, name, normal);
        public override void Restore(string prior)
        {
            if (prior == "~") Reg.Delete(path, name); else Reg.SetString(path, name, prior);
        }
        /// <summary>
        /// Writes a fixed string, so IsSet reports false unless normal is that same string.
        /// </summary>
        public void Seed() => Reg.SetString(path, name, "Changed");
    }

    /// <summary>An NVIDIA global value that goes back to the driver default when it
    /// holds one known bad value.</summary>
    public sealed class NvResetOp : Op
    {
        private readonly string label;
        private readonly uint id, bad;
        public NvResetOp(string label, uint id, uint bad) { this.label = label; this.id = id; this.bad = bad; }

        /// <summary>
        /// Only the one bad value fails; null from NvDrs.Read, or any other number, counts as
        /// reset.
        /// </summary>
        public override bool? IsSet() { var v = NvDrs.Read(id); return v != bad || v == null; }
        public override string Describe() => $"NVIDIA global driver setting: {label} back to the driver default";
        public override string Found() => label;
        public override string Capture() => NvDrs.Read(id) is uint v ? v.ToString() : "~";
        public override void Apply() => NvDrs.RestoreDefault(id);
        public override void Restore(string prior)
        {
            if (prior == "~") NvDrs.RestoreDefault(id); else NvDrs.Write(id, uint.Parse(prior));
        }
        /// <summary>
        /// A "~" capture counts as restored without reading back, because Restore only asked the
        /// driver for its default.
        /// </summary>
        public override bool Restored(string prior) => prior == "~" ? true : NvDrs.Read(id) == uint.Parse(prior);
    }

    /// <summary>A page file that was turned off goes back to being managed by
    /// Windows.</summary>
    public sealed class PagefileOp : Op
    {
        /// <summary>
        /// Binds to the local root\cimv2 namespace with privileges enabled and returns the first
        /// Win32_ComputerSystem instance; First throws if the query returns none.
        /// </summary>
        private static ManagementObject System()
        {
            var scope = new ManagementScope(@"\\.\root\cimv2", new ConnectionOptions { EnablePrivileges = true });
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_ComputerSystem")))
            using (var found = searcher.Get())
                return found.Cast<ManagementObject>().First();
        }

        private static bool Automatic() => Convert.ToBoolean(System()["AutomaticManagedPagefile"]);

        /// <summary>
        /// Automatic management passes outright; otherwise the op still passes if
        /// Win32_PageFileUsage lists any file, so only manual management with no page file in use
        /// fails.
        /// </summary>
        public override bool? IsSet()
        {
            if (Automatic()) return true;
            using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PageFileUsage"))
            using (var found = searcher.Get())
                return found.Count > 0;
        }
        public override string Describe() => "Let Windows manage the page file automatically";
        public override string Found() => "The page file is off";
        public override string Capture() => Automatic() ? "auto" : "manual";

        private static void Set(bool automatic)
        {
            Guard.Require();
            if (Guard.Sandbox) return;
            var sys = System(); sys["AutomaticManagedPagefile"] = automatic; sys.Put();
        }
        public override void Apply() => Set(true);
        public override void Restore(string prior) => Set(prior == "auto");
        /// <summary>
        /// In sandbox mode Set changes nothing, so Restored reports true without comparing.
        /// </summary>
        public override bool Restored(string prior) => Guard.Sandbox || Capture() == prior;
    }

    /// <summary>Receive Window Auto-Tuning, back to normal when it is disabled.</summary>
    public sealed class AutoTuneOp : Op
    {
        /// <summary>
        /// Indexed by the number Level returns. Restore maps a captured number through this array,
        /// so its order must match that numbering; index 3 is normal.
        /// </summary>
        private static readonly string[] Levels = { "disabled", "highlyrestricted", "restricted", "normal", "experimental" };

        /// <summary>
        /// Reads the local auto-tuning level from the TCP setting row named Internet, skipping rows
        /// with any other name.
        /// </summary>
        private static int Level()
        {
            using (var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT SettingName, AutoTuningLevelLocal FROM MSFT_NetTCPSetting"))
            using (var found = searcher.Get())
                foreach (ManagementObject row in found)
                    if ((string)row["SettingName"] == "Internet") return Convert.ToInt32(row["AutoTuningLevelLocal"]);
            return 3; // Windows' own shipping state
        }

        private static void Set(string level)
        {
            Guard.Require();
            if (Guard.Sandbox) return;
            var r = Sys.Run("netsh.exe", "interface tcp set global autotuninglevel=" + level, 20000);
            if (r.ExitCode != 0) throw new InvalidOperationException("netsh could not set TCP auto-tuning: " + r.Out.Trim());
        }

        /// <summary>
        /// Only level 0, the first entry of Levels, fails.
        /// </summary>
        public override bool? IsSet() => Level() != 0;
        public override string Describe() => "netsh interface tcp set global autotuninglevel=normal";
        public override string Found() => "TCP auto-tuning is disabled";
        public override string Capture() => Level().ToString();
        public override void Apply() => Set("normal");
        public override void Restore(string prior)
        {
            var i = int.Parse(prior);
            // A number outside Levels falls back to normal, while a non-numeric prior throws from
            // int.Parse.
            Set(i >= 0 && i < Levels.Length ? Levels[i] : "normal");
        }
        public override bool Restored(string prior) => Guard.Sandbox || Capture() == prior;
    }

    /// <summary>ProcessMitigationOptions. Only the three two-bit fields below are
    /// changed; every other byte of the array is written back unchanged.
    /// Bit 16 bottom-up ASLR, bit 20 high-entropy ASLR, bit 40 CFG. State 2 forces one off.</summary>
    public sealed class MitigationOp : Op
    {
        private static readonly int[] Shifts = { 16, 20, 40 };
        private static readonly string[] Names = { "bottom-up ASLR", "high-entropy ASLR", "Control Flow Guard" };

        private const string Key = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
        private const string Name = "MitigationOptions";

        private static byte[] Read() => Reg.Get(Key, Name) as byte[];

        /// <summary>
        /// Each field is two bits, taken from byte shift/8 starting at bit shift%8. Example: shift
        /// 20 reads bits 4-5 of byte 2, and shift 40 reads bits 0-1 of byte 5. A missing array, or
        /// one too short to hold that byte, yields 0.
        /// </summary>
        private static int Field(byte[] b, int shift)
            => b == null || shift / 8 >= b.Length ? 0 : (b[shift / 8] >> (shift % 8)) & 3;

        public override bool? IsSet()
        {
            var b = Read();
            // A field in state 2 fails; states 0, 1 and 3 are accepted.
            return Shifts.All(s => Field(b, s) != 2);
        }
        public override string Describe() => $@"{Key}\{Name}: bottom-up ASLR, high-entropy ASLR and Control Flow Guard back to the Windows default (on)";
        public override string Found()
        {
            var b = Read();
            return string.Join(", ", Enumerable.Range(0, Shifts.Length).Where(i => Field(b, Shifts[i]) == 2).Select(i => Names[i])) + " forced off";
        }
        public override string Capture() => Read() is byte[] b ? Convert.ToBase64String(b) : "~";

        public override void Apply()
        {
            // A missing value has no field forced off, so there is nothing to change.
            var b = Read(); if (b == null) return;
            foreach (var shift in Shifts)
                if (Field(b, shift) == 2)
                    b[shift / 8] = (byte)(b[shift / 8] & ~(3 << (shift % 8)));
            Reg.SetBinary(Key, Name, b);
        }
        public override void Restore(string prior)
        {
            if (prior == "~") Reg.Delete(Key, Name); else Reg.SetBinary(Key, Name, Convert.FromBase64String(prior));
        }
        public void Seed() => Reg.SetBinary(Key, Name, new byte[] { 0, 0x02, 0x22, 0x00, 0x22, 0x02, 0x20, 0x00, 0, 2, 0, 0, 0, 0, 0, 0 });
    }
}
