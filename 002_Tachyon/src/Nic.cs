using System;
using System.Collections.Generic;
using System.Linq;

namespace Tachyon
{
    /// <summary>One advanced property of one network adapter, as its driver stores it.</summary>
    public sealed class NicProperty
    {
        public string Adapter;
        /// <summary>The registry keyword, e.g. "*EEE".</summary>
        public string Keyword;
        /// <summary>The raw registry value, e.g. "0" or "1".</summary>
        public string Value;
    }

    /// <summary>
    /// Network adapter advanced properties (the driver's Advanced tab), through the NetAdapter
    /// PowerShell cmdlets. Changing one restarts that adapter.
    /// </summary>
    public static class Nic
    {
        // PowerShell takes a single-quoted string literally; a quote inside one is doubled.
        static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

        // -RegistryKeyword takes wildcards, so the "*" of "*EEE" is escaped with a backtick to match only itself.
        static string Keyword(string k) => Quote(k.Replace("*", "`*"));

        static RunResult PowerShell(string command, int timeoutMs) =>
            Sys.Run("powershell.exe", "-NoProfile -NonInteractive -Command \"" + command + "\"", timeoutMs);

        /// <summary>
        /// Every adapter property whose keyword is one of these. Empty when no adapter has any of
        /// them, or when the cmdlets can't be run at all.
        /// </summary>
        public static List<NicProperty> Read(string[] keywords)
        {
            // One line per property: adapter, keyword and value separated by tabs ([char]9).
            var r = PowerShell("Get-NetAdapterAdvancedProperty -RegistryKeyword " + string.Join(",", keywords.Select(Keyword))
                + " -ErrorAction SilentlyContinue | ForEach-Object { $_.Name + [char]9 + $_.RegistryKeyword + [char]9 + ($_.RegistryValue -join ',') }",
                30000);
            // Read whatever the exit code: each keyword that no adapter has writes an error, and
            // any error makes powershell exit with 1.
            var list = new List<NicProperty>();
            foreach (string line in r.Out.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.Split('\t');
                if (f.Length == 3) list.Add(new NicProperty { Adapter = f[0], Keyword = f[1], Value = f[2] });
            }
            return list;
        }

        /// <summary>
        /// Sets one property on one adapter. In sandbox mode the same command runs with -WhatIf,
        /// so PowerShell checks it and changes nothing.
        /// </summary>
        public static void Set(string adapter, string keyword, string value)
        {
            Guard.Require();
            var r = PowerShell("Set-NetAdapterAdvancedProperty -Name " + Quote(adapter) + " -RegistryKeyword " + Keyword(keyword)
                + " -RegistryValue " + Quote(value) + " -ErrorAction Stop" + (Guard.Sandbox ? " -WhatIf" : ""), 60000);
            if (r.ExitCode != 0)
                throw new InvalidOperationException("Couldn't set " + keyword + " on " + adapter + ": " + (r.Err.Trim().Length > 0 ? r.Err.Trim() : "exit code " + r.ExitCode));
        }
    }
}
