/*
 * Defines ops that push a setting to a tuned value: registry DWORDs and strings, a flag bit and a
 * token inside a string, an AC power-plan index, BCD elements, network adapter properties and
 * NVIDIA global settings. Each op reports through IsSet whether the target is in place and
 * captures the current state as a string, and Restore turns that string back into the earlier
 * state. In most ops "~" stands for a value that was absent. Where HasDefault is true,
 * ApplyDefault moves the setting to Windows' or the driver's own value rather than the captured
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace Tachyon
{
    /// <summary>A registry value set to a fixed number.</summary>
    public sealed class RegOp : Op
    {
        private readonly string path, name;
        private readonly uint target;
        /// <summary>What to write when going back to the Windows default; null means
        /// remove the value.</summary>
        private readonly uint? normal;
        private readonly bool hasDefault;
        // hasDefault marks a value whose default is known, so the op can be turned off. Left out
        // (gpu-msi), the tweak has no safe default and stays locked.
        public RegOp(string path, string name, uint target, uint? normal = null, bool hasDefault = false)
        {
            this.path = path; this.name = name; this.target = target;
            this.normal = normal; this.hasDefault = hasDefault;
        }

        /// <summary>
        /// An absent value never matches, so IsSet stays false until Apply writes target.
        /// </summary>
        public override bool? IsSet() { var v = Reg.GetDword(path, name); return v == target && v != null; }
        public override string Describe() => $"{path}\\{name} = {target}";
        public override string Capture() => Reg.GetDword(path, name) is uint v ? v.ToString() : "~";

        public override void Apply() => Reg.SetDword(path, name, target);

        /// <summary>
        /// Returns to the captured state, which may differ from normal; "~" deletes the value.
        /// </summary>
        public override void Restore(string prior)
        {
            if (prior == "~") Reg.Delete(path, name);
            else Reg.SetDword(path, name, uint.Parse(prior));
        }

        public override bool HasDefault => hasDefault;
        /// <summary>
        /// Unlike Restore, this ignores what was captured, and a null normal deletes the value.
        /// </summary>
        public override void ApplyDefault()
        {
            if (normal != null) Reg.SetDword(path, name, normal.Value);
            else Reg.Delete(path, name);
        }
    }

    /// <summary>The same, for a REG_SZ value.</summary>
    public sealed class RegStrOp : Op
    {
        private readonly string path, name, target, normal;
        public RegStrOp(string path, string name, string target, string normal)
        { this.path = path; this.name = name; this.target = target; this.normal = normal; }

        /// <summary>
        /// An absent or non-string value reads as null, so it fails unless target is null.
        /// </summary>
        public override bool? IsSet() => Reg.Get(path, name) as string == target;
        public override string Describe() => $"{path}\\{name} = \"{target}\"";
        public override string Capture() => Reg.Get(path, name) as string ?? "~";
        public override void Apply() => Reg.SetString(path, name, target);
        public override void Restore(string prior)
        {
            if (prior == "~") Reg.Delete(path, name); else Reg.SetString(path, name, prior);
        }
        public override bool HasDefault => true;
        public override void ApplyDefault() => Reg.SetString(path, name, normal);
    }

    /// <summary>A number stored as a string, with one bit that should be clear.</summary>
    public sealed class FlagBitOp : Op
    {
        private readonly string path, name;
        private readonly int mask, normal;
        public FlagBitOp(string path, string name, int mask, int normal)
        { this.path = path; this.name = name; this.mask = mask; this.normal = normal; }

        /// <summary>
        /// Null when the value is absent, not a string or not a valid int; IsSet then fails, and
        /// Apply and ApplyDefault start from normal.
        /// </summary>
        private int? Flags() => int.TryParse(Reg.Get(path, name) as string, out var f) ? (int?)f : null;

        public override bool? IsSet() { var f = Flags(); return f != null && (f & mask) == 0; }
        public override string Describe() => $"{path}\\{name} : clears the shortcut bit";
        public override string Capture() => Reg.Get(path, name) as string ?? "~";
        /// <summary>
        /// Keeps every other bit. Example: stored "7" with mask 4 becomes "3"; an absent or
        /// unparseable value starts from normal.
        /// </summary>
        public override void Apply() => Reg.SetString(path, name, ((Flags() ?? normal) & ~mask).ToString());
        public override void Restore(string prior)
        {
            if (prior == "~") Reg.Delete(path, name);
            else Reg.SetString(path, name, prior);
        }

        public override bool HasDefault => true;
        /// <summary>
        /// Sets the mask bits again, so stored "3" with mask 4 becomes "7".
        /// </summary>
        public override void ApplyDefault() => Reg.SetString(path, name, ((Flags() ?? normal) | mask).ToString());
    }

    /// <summary>One token inside a semicolon string like "key=value;key2=value2;".</summary>
    public sealed class RegTokenOp : Op
    {
        private readonly string path, name, token, target;
        public RegTokenOp(string path, string name, string token, string target)
        { this.path = path; this.name = name; this.token = token; this.target = target; }

        /// <summary>
        /// Splits on ';' and drops empty parts. A part is kept only if it has '=' after its first
        /// character, and only the first '=' splits it, so a value may contain more. Example:
        /// "a=1;b=x=y;;c;" yields a=1 and b=x=y.
        /// </summary>
        private static List<KeyValuePair<string, string>> Parse(string raw)
        {
            var tokens = new List<KeyValuePair<string, string>>();
            foreach (var part in (raw ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = part.IndexOf('=');
                if (i > 0) tokens.Add(new KeyValuePair<string, string>(part.Substring(0, i), part.Substring(i + 1)));
            }
            return tokens;
        }

        private static string Join(IEnumerable<KeyValuePair<string, string>> tokens) =>
            string.Concat(tokens.Select(t => $"{t.Key}={t.Value};"));

        private string Current()
        {
            // Returns the first matching key's value, or null when the token or the whole registry
            // value is absent.
            foreach (var t in Parse(Reg.Get(path, name) as string))
                if (t.Key == token) return t.Value;
            return null;
        }

        /// <summary>
        /// Rewrites the whole string from the parsed tokens, dropping every entry with this key and
        /// appending the new one last; parts that Parse skipped are not written back. Example:
        /// "a=1;b=2;" with token a and value 5 becomes "b=2;a=5;". A null value only removes the
        /// token, and an absent registry value is then written as an empty string.
        /// </summary>
        private void Write(string value)
        {
            var tokens = Parse(Reg.Get(path, name) as string).Where(t => t.Key != token).ToList();
            if (value != null) tokens.Add(new KeyValuePair<string, string>(token, value));
            Reg.SetString(path, name, Join(tokens));
        }

        public override bool? IsSet() => Current() == target;
        public override string Describe() => $"{path}\\{name} : {token}={target}";
        public override string Capture() => Current() ?? "~";
        public override void Apply() => Write(target);
        public override void Restore(string prior) => Write(prior == "~" ? null : prior);

        // Windows' own value for this is the token being absent.
        public override bool HasDefault => true;
        public override void ApplyDefault() => Write(null);
    }

    /// <summary>A power-plan index for the AC supply.</summary>
    public sealed class PowerOp : Op
    {
        private readonly string label;
        private readonly Guid sub, setting;
        private readonly uint target;
        public PowerOp(string label, Guid sub, Guid setting, uint target)
        { this.label = label; this.sub = sub; this.setting = setting; this.target = target; }

        /// <summary>
        /// Null when the active plan has no such setting, so the op reports neither set nor unset.
        /// </summary>
        public override bool? IsSet() { var v = Power.Read(Power.ActiveScheme(), sub, setting); return v == null ? (bool?)null : v == target; }
        public override string Describe() => $"Active power plan (plugged in): {label} = {target}";
        public override string Found() => $"{label} = {Power.Read(Power.ActiveScheme(), sub, setting)}";
        public override string Capture()
        {
            var scheme = Power.ActiveScheme();
            var v = Power.Read(scheme, sub, setting);
            if (v == null) throw new InvalidOperationException($"This PC has no {label} setting.");
            // The scheme GUID is stored with the value, so Restore and Restored go back to the
            // plan that was active at capture even if another plan is active later.
            return $"{scheme}|{v}";
        }
        public override void Apply() => Power.Write(Power.ActiveScheme(), sub, setting, target);
        public override void Restore(string prior)
        {
            var p = prior.Split('|');
            Power.Write(new Guid(p[0]), sub, setting, uint.Parse(p[1]));
        }
        public override bool Restored(string prior)
        {
            var p = prior.Split('|');
            return Power.Read(new Guid(p[0]), sub, setting) == uint.Parse(p[1]);
        }

        // Balanced's value is Windows-managed and machine-specific, so there's no
        // number to hard-code.
        public override bool HasDefault => Power.Read(Power.Balanced, sub, setting) != null;
        public override void ApplyDefault()
        {
            // Copies Balanced's value into the active plan; .Value throws when Balanced lacks the
            // setting, which is the case where HasDefault reports false.
            Power.Write(Power.ActiveScheme(), sub, setting, Power.Read(Power.Balanced, sub, setting).Value);
        }
    }

    /// <summary>A BCD element, set on {current}. Changes nothing until the next
    /// restart.</summary>
    public sealed class BcdSetOp : Op
    {
        private readonly string element, target;
        private readonly Func<bool> alreadyEffective;
        public BcdSetOp(string element, string target, Func<bool> alreadyEffective)
        { this.element = element; this.target = target; this.alreadyEffective = alreadyEffective; }

        public override bool? IsSet()
        {
            // The callback may be null; when it returns true, IsSet passes without reading BCD.
            if (alreadyEffective != null && alreadyEffective()) return true;
            // Compared ignoring case, so "Yes" matches "yes".
            return string.Equals(Bcd.Read(element), target, StringComparison.OrdinalIgnoreCase);
        }
        public override string Describe() => $"bcdedit /set {{current}} {element} {target}";
        public override string Capture() => Bcd.Read(element) ?? "~";
        public override void Apply() => Bcd.Set(element, target);
        public override void Restore(string prior)
        {
            // Deletes only when the element exists, because it was absent at capture.
            if (prior == "~") { if (Bcd.Read(element) != null) Bcd.Delete(element); }
            else Bcd.Set(element, prior);
        }

        // An element that isn't set already uses Windows' own value, so there is
        // nothing to reset then.
        public override bool HasDefault
        {
            // An InvalidOperationException from Bcd.Read means no default is offered.
            get { try { return Bcd.Read(element) != null; } catch (InvalidOperationException) { return false; } }
        }
        public override void ApplyDefault() => Bcd.Delete(element);
    }

    /// <summary>A BCD element that should not be set at all. Restore puts back what
    /// was there.</summary>
    public sealed class BcdDeleteOp : Op
    {
        private readonly string element;
        public BcdDeleteOp(string element) => this.element = element;

        public override bool? IsSet() => Bcd.Read(element) == null;
        public override string Describe() => $"bcdedit /deletevalue {{current}} {element}";
        public override string Found() => $"{element} is set";
        public override string Capture() => Bcd.Read(element) ?? "~";
        public override void Apply() { if (Bcd.Read(element) != null) Bcd.Delete(element); }
        /// <summary>
        /// With "~" the element was absent at capture, so nothing is written back.
        /// </summary>
        public override void Restore(string prior) { if (prior != "~") Bcd.Set(element, prior); }
        /// <summary>
        /// tscsyncpolicy takes the value enhanced, and every other element gets yes.
        /// </summary>
        public void Seed() => Bcd.Set(element, element == "tscsyncpolicy" ? "enhanced" : "yes");
    }

    /// <summary>An advanced driver property on the installed network adapters.</summary>
    public sealed class NicOp : Op
    {
        private readonly string label, target, normal;
        private readonly string[] keywords;
        /// <summary>What the panel shows in place of the default wording.</summary>
        public string FoundText;

        public NicOp(string label, string[] keywords, string target, string normal = "1")
        { this.label = label; this.keywords = keywords; this.target = target; this.normal = normal; }

        public override bool? IsSet()
        {
            var props = Nic.Read(keywords);
            // Null when no adapter exposes any of the keywords; otherwise every property found
            // must already equal target.
            return props.Count == 0 ? (bool?)null : props.All(p => p.Value == target);
        }

        public override string Describe() => $"Network driver property: {label} = {target} (adapter restarts briefly)";
        public override string Found() => FoundText ?? $"{label} is off";
        /// <summary>
        /// One line per adapter property, holding adapter, keyword and value separated by tabs.
        /// </summary>
        public override string Capture() => string.Join("\n", Nic.Read(keywords).Select(p => p.Adapter + "\t" + p.Keyword + "\t" + p.Value));
        public override void Apply()
        {
            foreach (var p in Nic.Read(keywords))
                if (p.Value != target) Nic.Set(p.Adapter, p.Keyword, target);
        }
        public override void Restore(string prior)
        {
            foreach (var line in prior.Split('\n'))
            {
                var f = line.Split('\t');
                // Lines without exactly three fields are skipped, so an empty capture restores
                // nothing.
                if (f.Length == 3) Nic.Set(f[0], f[1], f[2]);
            }
        }
        public override bool HasDefault => true;
        public override void ApplyDefault()
        {
            foreach (var p in Nic.Read(keywords))
                if (p.Value != normal) Nic.Set(p.Adapter, p.Keyword, normal);
        }
    }

    /// <summary>A DWORD in an NVIDIA global profile. `id` is the setting id exactly as
    /// nvapi64 expects it.</summary>
    public sealed class NvOp : Op
    {
        private readonly string label;
        private readonly uint id, target;
        public NvOp(string label, uint id, uint target) { this.label = label; this.id = id; this.target = target; }

        /// <summary>
        /// An absent setting never matches target.
        /// </summary>
        public override bool? IsSet() { var v = NvDrs.Read(id); return v == target && v != null; }
        public override string Describe() => $"NVIDIA global driver setting: {label} = 0x{target:X}";
        public override string Capture() => NvDrs.Read(id) is uint v ? v.ToString() : "~";
        public override void Apply() => NvDrs.Write(id, target);
        public override void Restore(string prior)
        {
            if (prior == "~") NvDrs.RestoreDefault(id);
            else NvDrs.Write(id, uint.Parse(prior));
        }
        /// <summary>
        /// With "~" Restore asked for the driver default, so there is no number to compare and true
        /// is returned.
        /// </summary>
        public override bool Restored(string prior) => prior == "~" ? true : NvDrs.Read(id) == uint.Parse(prior);
        public override bool HasDefault => true;
        public override void ApplyDefault() => NvDrs.RestoreDefault(id);
    }
}
