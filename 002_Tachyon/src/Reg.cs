using System;
using Microsoft.Win32;

namespace Tachyon
{
    /// <summary>
    /// Registry access by "HKLM\..." / "HKCU\..." path. Writes call Guard.Require() first. With the sandbox
    /// on, every read and write goes under HKCU\Software\TachyonSandbox (the root Install uses too), with
    /// the hive as the first sub-key, and never falls through to the real value.
    /// </summary>
    public static class Reg
    {
        const string SandboxRoot = @"Software\TachyonSandbox";

        // Splits a path into its base key and the sub-key below it. HKLM is opened in the 64-bit view so
        // a 32-bit process could never be sent to WOW6432Node.
        static RegistryKey Base(string path, out string sub)
        {
            int cut = path.IndexOf('\\');
            string hive = cut < 0 ? path : path.Substring(0, cut);
            string rest = cut < 0 ? "" : path.Substring(cut + 1);
            if (Guard.Sandbox)
            {
                sub = SandboxRoot + "\\" + hive.ToUpperInvariant() + (rest.Length > 0 ? "\\" + rest : "");
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            }
            sub = rest;
            switch (hive.ToUpperInvariant())
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE":
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                case "HKCU": case "HKEY_CURRENT_USER":
                    return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                default:
                    throw new ArgumentException("Unknown registry hive in " + path);
            }
        }

        static RegistryKey Open(string path, bool write)
        {
            using (var root = Base(path, out string sub))
                return write ? root.CreateSubKey(sub, true) : root.OpenSubKey(sub, false);
        }

        /// <summary>The raw value, or null when the key or the value is missing.</summary>
        public static object Get(string path, string name)
        {
            using (var k = Open(path, false))
                return k?.GetValue(name);
        }

        /// <summary>A REG_DWORD as uint, or null when it is missing or of another type.</summary>
        public static uint? GetDword(string path, string name)
        {
            using (var k = Open(path, false))
            {
                if (k == null) return null;
                object v = k.GetValue(name, null);
                if (v == null || k.GetValueKind(name) != RegistryValueKind.DWord) return null;
                return unchecked((uint)(int)v);
            }
        }

        public static void SetDword(string path, string name, uint value)
        {
            Set(path, name, unchecked((int)value), RegistryValueKind.DWord);
        }

        public static void SetString(string path, string name, string value)
        {
            Set(path, name, value, RegistryValueKind.String);
        }

        public static void SetBinary(string path, string name, byte[] value)
        {
            Set(path, name, value, RegistryValueKind.Binary);
        }

        // Missing keys are created on the way.
        static void Set(string path, string name, object value, RegistryValueKind kind)
        {
            Guard.Require();
            using (var k = Open(path, true))
                k.SetValue(name, value, kind);
        }

        /// <summary>Deletes a value. A missing key or value is not an error; keys stay.</summary>
        public static void Delete(string path, string name)
        {
            Guard.Require();
            using (var root = Base(path, out string sub))
            using (var k = root.OpenSubKey(sub, true))
                k?.DeleteValue(name, false);
        }

        /// <summary>The key's value names, or none when the key is missing.</summary>
        public static string[] ValueNames(string path)
        {
            using (var k = Open(path, false))
                return k?.GetValueNames() ?? new string[0];
        }

        /// <summary>The key's sub-key names, or none when the key is missing.</summary>
        public static string[] SubKeys(string path)
        {
            using (var k = Open(path, false))
                return k?.GetSubKeyNames() ?? new string[0];
        }

        /// <summary>
        /// Removes the whole sandbox tree. Runs unarmed (it only ever touches the sandbox root), so it
        /// can clean up in a finally.
        /// </summary>
        public static void WipeSandbox()
        {
            using (var cu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                cu.DeleteSubKeyTree(SandboxRoot, false);
        }
    }
}
