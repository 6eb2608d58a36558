using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tachyon
{
    /// <summary>One app that starts when the user signs in, as Task Manager's Startup tab lists it.</summary>
    public sealed class StartupItem
    {
        /// <summary>The Run value name, or the shortcut's name for a Startup folder entry.</summary>
        public string Name;
        /// <summary>What it starts: the Run value's command line, or the Startup folder file.</summary>
        public string Command;
        /// <summary>The company in the program's version information; null when it can't be read.</summary>
        public string Publisher;
        public bool Enabled;
        /// <summary>A warning about switching it off, or null.</summary>
        public string Note;
        /// <summary>Memory in use right now by running copies of the program, in MB.</summary>
        public double RunningMb;
        /// <summary>The Reg path of the StartupApproved key that holds its on/off switch.</summary>
        public string ApprovedKey;
        /// <summary>Its value name in ApprovedKey: the Run value name, or the file name for a folder entry.</summary>
        public string ApprovedName;
    }

    /// <summary>
    /// Sign-in startup apps and their switches. Like Task Manager, switching one off never touches
    /// its Run entry or shortcut: Windows skips it while its StartupApproved value says so.
    /// Everything goes through Reg, so sandbox mode reads and writes the sandbox key.
    /// </summary>
    public static class Startup
    {
        const string Run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string Approved = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\";

        public static List<StartupItem> Read()
        {
            var list = new List<StartupItem>();
            FromRun(list, "HKCU\\" + Run, "HKCU\\" + Approved + "Run");
            FromRun(list, "HKLM\\" + Run, "HKLM\\" + Approved + "Run");
            // 32-bit apps on 64-bit Windows register here, and Windows keeps their switches apart.
            FromRun(list, "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", "HKLM\\" + Approved + "Run32");
            FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "HKCU\\" + Approved + "StartupFolder");
            FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "HKLM\\" + Approved + "StartupFolder");
            return list.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void FromRun(List<StartupItem> list, string key, string approved)
        {
            foreach (string name in Reg.ValueNames(key))
            {
                // The key's unnamed default value is no startup entry.
                if (name.Length == 0 || !(Reg.Get(key, name) is string command)) continue;
                list.Add(Describe(name, command, approved, name));
            }
        }

        static void FromFolder(List<StartupItem> list, string folder, string approved)
        {
            // Not every system has these folders (off Windows the path is empty).
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder))
            {
                string fileName = Path.GetFileName(file);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(Describe(Path.GetFileNameWithoutExtension(file), file, approved, fileName));
            }
        }

        static StartupItem Describe(string name, string command, string approved, string approvedName)
        {
            string exe = ExeOf(command);
            // Task Manager's format: bit 0 of the first byte set means off (03 or 07), clear means on.
            var state = Reg.Get(approved, approvedName) as byte[];
            return new StartupItem
            {
                Name = name,
                Command = command,
                Publisher = PublisherOf(exe),
                Enabled = state == null || state.Length == 0 || (state[0] & 1) == 0,
                Note = NoteFor(name, exe),
                RunningMb = RunningMb(exe),
                ApprovedKey = approved,
                ApprovedName = approvedName
            };
        }

        /// <summary>
        /// Switches an app on or off the way Task Manager does: 02 and eleven zero bytes for on,
        /// 03 00 00 00 and the time it was switched off (a FILETIME) for off.
        /// </summary>
        public static void Set(StartupItem item, bool on)
        {
            var value = new byte[12];
            if (on) value[0] = 0x02;
            else
            {
                value[0] = 0x03;
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
            }
            Reg.SetBinary(item.ApprovedKey, item.ApprovedName, value);
        }

        // The program a command line starts: the quoted path, or the text up to ".exe"; with
        // neither, the whole command (a Startup folder file).
        static string ExeOf(string command)
        {
            string c = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
            if (c.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = c.IndexOf('"', 1);
                return end > 1 ? c.Substring(1, end - 1) : null;
            }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe < 0 ? c : c.Substring(0, exe + 4);
        }

        static string PublisherOf(string exe)
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
            string company = FileVersionInfo.GetVersionInfo(exe).CompanyName;
            return string.IsNullOrWhiteSpace(company) ? null : company.Trim();
        }

        // Audio helpers (Realtek's among them) drive headset jacks, mic controls and sound
        // effects, so turning one off can quietly break sound. Named the way Booster spots them.
        static string NoteFor(string name, string exe)
        {
            string text = (name + " " + Path.GetFileName(exe ?? "")).ToLowerInvariant();
            return text.Contains("rtk") || text.Contains("realtek")
                ? "Audio helper. Turning it off can stop headset jacks, mic controls or sound effects from working."
                : null;
        }

        // Only processes with the program's own name are opened to compare paths, so a startup
        // list never has to read every process on the PC.
        static double RunningMb(string exe)
        {
            if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return 0;
            double mb = 0;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                using (p)
                {
                    try
                    {
                        if (string.Equals(Booster.PathOf(p.Id), exe, StringComparison.OrdinalIgnoreCase))
                            mb += p.WorkingSet64 / 1048576.0;
                    }
                    catch (InvalidOperationException) { }   // exited while being read
                }
            return mb;
        }
    }
}
