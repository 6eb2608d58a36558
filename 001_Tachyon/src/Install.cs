using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Tachyon
{
    /// <summary>
    /// Installs Tachyon as a copy of itself in Program Files, with a Start Menu
    /// shortcut and a programs-and-features entry.
    /// </summary>
    public static class Install
    {
        // Overridable in tests, so they never write into the real Program Files.
        public static string ProgramRoot;
        public static string StartRoot;
        public static string DesktopRoot;
        public static string LastError;

        static string Programs
        {
            get
            {
                // In sandbox mode an unset root throws instead of falling back to the real folder.
                if (Guard.Sandbox && ProgramRoot == null)
                    throw new InvalidOperationException("Install outside its test folder in sandbox mode.");
                return ProgramRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }
        static string Start
        {
            get
            {
                if (Guard.Sandbox && StartRoot == null)
                    throw new InvalidOperationException("Install outside its test folder in sandbox mode.");
                return StartRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            }
        }
        static string Desktop
        {
            get
            {
                if (Guard.Sandbox && DesktopRoot == null)
                    throw new InvalidOperationException("Install outside its test folder in sandbox mode.");
                return DesktopRoot ?? Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonDesktopDirectory);
            }
        }

        public static string Dir { get { return Path.Combine(Programs, "Tachyon"); } }
        public static string Exe { get { return Path.Combine(Dir, "Tachyon.exe"); } }
        public static string Shortcut
        {
            get { return Path.Combine(Start, "Tachyon.lnk"); }
        }
        public static string DesktopShortcut
        {
            get { return Path.Combine(Desktop, "Tachyon.lnk"); }
        }

        public static string Self { get { return Assembly.GetExecutingAssembly().Location; } }

        static Microsoft.Win32.RegistryKey Hive
        {
            // Sandbox entries go under a harmless, labelled key in the current
            // user's hive. They can never describe a real Tachyon installation.
            get { return Guard.Sandbox ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine; }
        }
        static string EntryKey
        {
            get
            {
                return Guard.Sandbox
                    ? @"Software\TachyonSandbox\Uninstall\Tachyon"
                    : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tachyon";
            }
        }

        /// <summary>Safe to ask even when Tachyon isn't installed — false, not an error.</summary>
        public static bool InStart
        {
            get { try { return File.Exists(Shortcut); } catch (InvalidOperationException) { return false; } }
        }
        public static bool Listed
        {
            get
            {
                using (var key = Hive.OpenSubKey(EntryKey))
                    return key != null;
            }
        }

        /// <summary>
        /// Keeps the installed copy in step with the one being run. A copy being
        /// run from Program Files has nothing to update from, so this leaves the
        /// file alone there — and an older copy never downgrades an installed one.
        /// </summary>
        public static InstallResult Ensure(string source)
        {
            try
            {
                var changed = false;
                // Copies only when running from elsewhere and the installed file is missing or
                // older by link time; a copy run from Program Files never overwrites itself.
                if (!SamePath(source, Exe) && (!File.Exists(Exe) || LinkTime(source) > LinkTime(Exe)))
                {
                    var existed = File.Exists(Exe);
                    PlaceCopy(File.ReadAllBytes(source));
                    // Updated is reported only when a file already existed; a first copy is
                    // reported through the new shortcut as Added.
                    changed = existed;
                }

                if (!File.Exists(Exe)) throw new IOException("The copy in Program Files is missing.");

                var added = AddToStart();
                WriteEntry();
                LastError = null;
                // A new Start shortcut outranks an update, so a first install reads as Added.
                return added ? InstallResult.Added : (changed ? InstallResult.Updated : InstallResult.Nothing);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return InstallResult.Failed;
            }
        }

        /// <summary>
        /// Puts one copy of the program's bytes in Program Files. An existing copy
        /// is only replaced when it's actually older — a repair after a rollback
        /// has to be forceable.
        /// </summary>
        public static bool PlaceCopy(byte[] exe, bool force = false)
        {
            Directory.CreateDirectory(Dir);
            var fresh = !File.Exists(Exe);
            // Normally an equal link time counts as up to date; with force only a strictly newer
            // installed file is kept, so repair rewrites a same-build copy.
            if (!fresh && (force ? LinkTime(exe) < LinkTime(Exe) : LinkTime(exe) <= LinkTime(Exe))) return false;

            var stage = Exe + ".new";
            try
            {
                File.WriteAllBytes(stage, exe);
                // Replace needs an existing target, so a first install moves the staged file
                // instead.
                if (fresh) File.Move(stage, Exe);
                else File.Replace(stage, Exe, null);  // atomic: the old file survives a crash
                // Nulling stage marks success so the finally block leaves the placed file alone.
                stage = null;
                return true;
            }
            finally
            {
                // On any failure the half-written .new file is removed; delete errors are ignored
                // so the original exception surfaces.
                if (stage != null)
                    try { File.Delete(stage); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>True if a new shortcut was written.</summary>
        public static bool AddToStart()
        {
            // A shortcut already pointing at Exe is left as is, so a rerun returns false and
            // reports nothing added.
            if (File.Exists(Shortcut) && SamePath(ShortcutTarget(Shortcut), Exe)) return false;
            MakeShortcut(Shortcut, Exe);
            return true;
        }

        /// <summary>Re-pointed at Exe if the path has changed.</summary>
        public static void AddToDesktop()
        {
            if (File.Exists(DesktopShortcut) && SamePath(ShortcutTarget(DesktopShortcut), Exe)) return;
            MakeShortcut(DesktopShortcut, Exe);
        }

        public static bool OnDesktop
        {
            get { try { return File.Exists(DesktopShortcut); } catch (InvalidOperationException) { return false; } }
        }

        public static void RemoveShortcut()
        {
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
        }

        /// <summary>
        /// Takes the installer back off: shortcut, registry entry and the program's
        /// own file. It never touches optimisations, rollbacks or profiles.
        /// </summary>
        public static void Uninstall(string running)
        {
            RemoveShortcut();
            // A desktop shortcut is deleted only if it targets Exe, so a same-named link made by
            // someone else survives.
            if (File.Exists(DesktopShortcut) && SamePath(ShortcutTarget(DesktopShortcut), Exe))
                File.Delete(DesktopShortcut);
            // The false argument makes a missing entry no error, so uninstall can run twice.
            Hive.DeleteSubKeyTree(EntryKey, false);

            // Shortcuts and the entry are removed first, so they go even when the exe is already
            // gone.
            if (!File.Exists(Exe)) return;
            if (SamePath(running, Exe))
            {
                // Windows won't let a running file be deleted. After this process
                // exits, a hidden one removes it and then its now-empty folder.
                DeleteAfterExit(Exe, Dir);
            }
            else
            {
                File.Delete(Exe);
                RemoveIfEmpty(Dir);
            }
        }

        public static void DeleteAfterExit(string exe, string dir)
        {
            // ping is the delay: it's present everywhere, needs no network, and
            // doesn't block on input the way timeout can. rmdir without /s only
            // removes the folder if it's already empty — never anything else.
            var args = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + exe
                       + "\" & rmdir \"" + dir + "\"";
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath()
            };
            Process.Start(psi).Dispose();
        }

        /// <summary>
        /// Removes the folder if nothing else is in it. Never removes anything a
        /// person or another app put there — the worst case is a folder left behind.
        /// </summary>
        static void RemoveIfEmpty(string dir)
        {
            // Directory.Delete without recursion also fails on a non-empty folder, so a race never
            // removes foreign files.
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                Directory.Delete(dir);
        }

        public static void WriteEntry()
        {
            using (var key = Hive.CreateSubKey(EntryKey))
            {
                key.SetValue("DisplayName", "Tachyon");
                key.SetValue("DisplayIcon", Exe);
                key.SetValue("DisplayVersion", "1.0.0");
                key.SetValue("Publisher", "Tachyon");
                key.SetValue("InstallLocation", Dir);
                key.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // Size in KB, at least 1; for example a 250,000-byte exe gives 244.
                key.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(Exe).Length / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                // InstallDate is written only once, so updates and repairs keep the first install
                // day.
                if (key.GetValue("InstallDate") == null)
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        public static string EntryValue(string name)
        {
            using (var key = Hive.OpenSubKey(EntryKey))
                return key == null ? null : key.GetValue(name) as string;
        }

        /// <summary>
        /// The PE header's link timestamp, in UTC. MinValue when there isn't one.
        ///
        /// This is how an update is told from a downgrade.
        /// </summary>
        public static DateTime LinkTime(string path)
        {
            try
            {
                using (var f = File.OpenRead(path))
                    return LinkTime(f);
            }
            catch (IOException) { return DateTime.MinValue; }
            catch (UnauthorizedAccessException) { return DateTime.MinValue; }
        }

        public static DateTime LinkTime(byte[] exe)
        {
            using (var m = new MemoryStream(exe, false)) return LinkTime(m);
        }

        static DateTime LinkTime(Stream f)
        {
            // Under 64 bytes there is no DOS header holding the e_lfanew field at 0x3C.
            if (f.Length < 64) return DateTime.MinValue;
            var r = new BinaryReader(f);
            f.Position = 0x3C;                 // e_lfanew → PE header
            int pe = r.ReadInt32();
            // The offset must leave room for the 4-byte signature, 4 bytes of machine and section
            // count, and the 4-byte timestamp.
            if (pe <= 0 || pe > f.Length - 12) return DateTime.MinValue;
            f.Position = pe;
            if (r.ReadUInt32() != 0x00004550) return DateTime.MinValue;  // "PE\0\0"
            r.ReadUInt32();                    // machine + section count
            // The timestamp is seconds since 1970-01-01 UTC; for example 1,700,000,000 gives
            // 2023-11-14 22:13:20.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds(r.ReadUInt32());
        }

        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Full paths compared case-insensitively without trailing backslashes, as Windows
            // paths are.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }

        static void MakeShortcut(string lnk, string target)
        {
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(target);
                link.SetWorkingDirectory(Path.GetDirectoryName(target));
                link.SetIconLocation(target, 0);
                link.SetDescription("Proof-based PC tuning");
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }

        public static string ShortcutTarget(string lnk)
        {
            var link = (IShellLinkW)new ShellLink();
            try
            {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0 /* STGM_READ */);
                var buffer = new StringBuilder(1024);
                link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0);
                return buffer.ToString();
            }
            catch (Exception) { return null; }
            finally { Marshal.ReleaseComObject(link); }
        }

        // The Shell's link object. CLSID 00021401-0000-0000-C000-000000000046.
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, int flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key);
            void SetHotkey(short key);
            void GetShowCmd(out int show);
            void SetShowCmd(int show);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size,
                out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
