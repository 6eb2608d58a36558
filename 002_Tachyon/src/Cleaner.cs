/*
 * Measures and deletes whitelisted clutter on a Windows machine. Build assembles the CleanItem
 * list, Scan fills in each item's size without deleting anything, and Clean removes the same files
 * and reports a CleanResult. Scan and Clean both pass roots through Usable, which drops roots that
 * fail SafeRoot, don't exist, or belong to a running process. They then use Walk, which visits
 * only matching files older than the root's age cutoff and never enters reparse points or
 * protected folders. Items with SpecialSize and SpecialClear skip the walk and use their own
 * delegates. Clean refuses to run unless Guard is armed, and in sandbox mode it refuses any path
 * outside SandboxRoot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Tachyon
{
    /// <summary>Something on disk we know how to remove.</summary>
    public sealed class CleanItem
    {
        public string Id;
        public string Title;
        public string Summary;
        public string TradeOff;
        /// <summary>
        /// In Build, every item with Caution set leaves Selected at its default of false, while the
        /// other items start selected.
        /// </summary>
        public bool Caution;
        public bool Selected;

        /// <summary>Folders searched for matching files.</summary>
        public List<CleanRoot> Roots = new List<CleanRoot>();

        /// <summary>Single files to remove directly (dumps, logs).</summary>
        public List<string> ExactFiles = new List<string>();

        /// <summary>Uses its own cleaning command, e.g. the recycle bin.</summary>
        public Func<long> SpecialSize;
        /// <summary>
        /// Clean calls SpecialSize before and after SpecialClear to work out Freed, so an item that
        /// sets SpecialClear must also set SpecialSize. When SpecialSize is set, Scan ignores Roots
        /// and ExactFiles.
        /// </summary>
        public Action SpecialClear;

        /// <summary>Filled in by Scan.</summary>
        public long Bytes;
        /// <summary>
        /// Stays at zero for special items, whose size comes only from SpecialSize.
        /// </summary>
        public int Files;
        /// <summary>
        /// Scan sets this to a message naming running apps whose roots were skipped; otherwise it
        /// is null.
        /// </summary>
        public string Note;
    }

    /// <summary>
    /// Outcome of one Clean call. Freed and Deleted count files actually removed, Skipped counts
    /// files whose deletion threw, and Error holds the message when a SpecialClear delegate fails.
    /// </summary>
    public sealed class CleanResult
    {
        public CleanItem Item;
        public long Freed;
        public int Deleted;
        public int Skipped;
        public string Error;
    }

    /// <summary>
    /// The whitelist cleaner. Refuses protected directories and never
    /// follows a junction into somewhere else.
    /// </summary>
    public static class Cleaner
    {
        /// <summary>
        /// When non-null, Build returns this list unchanged instead of the real items.
        /// </summary>
        public static List<CleanItem> TestItems;
        /// <summary>
        /// In sandbox mode, Clean requires every root and exact file to lie strictly inside this
        /// folder; while it is null, any item with roots or exact files is refused.
        /// </summary>
        public static string SandboxRoot;

        /// <summary>
        /// GPU shader and driver caches, plus Prefetch. Cleaning them costs
        /// framerate and hitching while they rebuild.
        /// </summary>
        static readonly string[] Protected =
        {
            "d3dscache", "dxcache", "glcache", "nv_cache", "vkcache", "shadercache",
            "shader cache", "gpucache", "grshadercache", "dawncache", "prefetch"
        };

        /// <summary>
        /// A plain case-insensitive substring test on the whole path, so a folder named "Old
        /// Prefetch Backup" is refused just like C:\Windows\Prefetch.
        /// </summary>
        public static bool IsProtected(string path)
        {
            var p = path.ToLowerInvariant();
            return Protected.Any(word => p.Contains(word));
        }

        /// <summary>
        /// Produces an absolute path with no trailing separator so that paths compare equal however
        /// they were typed: "C:\Temp\" becomes "C:\Temp", and "C:\" becomes "C:".
        /// </summary>
        static string Trim(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>False for empty or protected paths, drive roots and well-known folders.</summary>
        public static bool SafeRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || IsProtected(root)) return false;
            var target = Trim(root);
            // After Trim, "C:\" is only two characters long, so this test rejects it along with
            // any path of three characters or fewer.
            if (target.Length <= 3) return false; // never a drive root

            // Never a well-known folder: not Windows, not a profile,
            // not the Desktop, not Documents, not Downloads.
            Environment.SpecialFolder[] sacred =
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.Personal,
                Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos,
                Environment.SpecialFolder.MyMusic
            };
            foreach (var f in sacred)
            {
                // GetFolderPath returns an empty string for folders this machine lacks, and Trim
                // on an empty string would throw from GetFullPath, so those entries are skipped.
                var path = Environment.GetFolderPath(f);
                if (path.Length > 0 && string.Equals(target, Trim(path), StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Nor the folder holding all user profiles.
            var profile = Path.GetDirectoryName(Trim(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            // The parent of the current profile, such as C:\Users, is refused here because no
            // SpecialFolder value names it.
            if (string.Equals(target, profile, StringComparison.OrdinalIgnoreCase)) return false;

            // Downloads has no SpecialFolder value, so it is built as the folder named Downloads
            // under the profile.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return !string.Equals(target, Trim(downloads), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Running, so its files may be open. Closed instances are safe to clear.</summary>
        static bool Running(string name)
        {
            // Names are executable names without the extension, such as "chrome". The Process
            // objects are disposed at once because only the count is needed.
            var ps = Process.GetProcessesByName(name);
            foreach (var p in ps) p.Dispose();
            return ps.Length > 0;
        }

        /// <summary>Only the * wildcard is understood.</summary>
        static bool Matches(string name, string pattern)
        {
            if (pattern == "*") return true;
            // Escapes the pattern, turns each escaped * back into .*, and anchors both ends. For
            // example, "thumbcache_*.db" becomes ^thumbcache_.*\.db$, which matches
            // thumbcache_1024.db (ignoring case) but not thumbcache_1024.db.bak.
            var rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(name, rx, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Both timestamps must be earlier than the cutoff, so a file copied in recently keeps a
        /// fresh creation time and is spared even when its last write time is old.
        /// </summary>
        static bool OldEnough(FileSystemInfo e, DateTime cutoff) =>
            e.LastWriteTimeUtc < cutoff && e.CreationTimeUtc < cutoff;

        static void Walk(DirectoryInfo dir, CleanRoot root, DateTime cutoff,
            Action<FileInfo> onFile, Action<DirectoryInfo> afterDir)
        {
            FileSystemInfo[] entries;
            // An unreadable folder is skipped quietly instead of ending the whole walk.
            try { entries = dir.GetFileSystemInfos(); }
            catch (UnauthorizedAccessException) { return; }
            catch (IOException) { return; }
            catch (System.Security.SecurityException) { return; }

            foreach (var entry in entries)
            {
                // Errors on a single entry, such as a file vanishing mid-walk, skip only that
                // entry and the loop carries on.
                try
                {
                    // Junctions and symbolic links are skipped before anything else, so the walk
                    // can never leave the root through a link.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (IsProtected(entry.FullName)) continue;

                    // Subfolders are walked depth first, and afterDir runs only after a
                    // subfolder's contents are done. This lets Clean delete a child that became
                    // empty before its parent is examined. The starting folder itself never
                    // reaches afterDir.
                    if (entry is DirectoryInfo sub)
                    {
                        if (!root.Recursive) continue;
                        Walk(sub, root, cutoff, onFile, afterDir);
                        afterDir?.Invoke(sub);
                        continue;
                    }
                    // Pattern and age filter only files, never directories; each file that passes
                    // both goes to onFile.
                    if (!Matches(entry.Name, root.Pattern)) continue;
                    if (!OldEnough(entry, cutoff)) continue;
                    onFile((FileInfo)entry);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// The safe roots for this item, skipping any held by a running app.
        /// </summary>
        static IEnumerable<CleanRoot> Usable(CleanItem item, List<string> closed)
        {
            // Usable is an iterator, so closed fills up only as the caller enumerates it, and
            // callers read closed after their loop ends.
            foreach (var root in item.Roots)
            {
                if (!SafeRoot(root.Path) || !Directory.Exists(root.Path)) continue;
                // A root whose Owner process is running is skipped entirely. The owner's name is
                // recorded once even when several roots share it, as browser profiles do.
                if (root.Owner != null && Running(root.Owner))
                {
                    if (!closed.Contains(root.Owner)) closed.Add(root.Owner);
                    continue;
                }
                yield return root;
            }
        }

        /// <summary>
        /// Display names for Scan's note; names not listed, such as "Discord", pass through
        /// unchanged.
        /// </summary>
        static string Pretty(string process) => process switch
        {
            "chrome" => "Chrome", "msedge" => "Edge", "brave" => "Brave",
            "thorium" => "Thorium", "vivaldi" => "Vivaldi", "firefox" => "Firefox",
            "opera" => "Opera", "steam" => "Steam", "EpicGamesLauncher" => "Epic Games Launcher",
            _ => process
        };

        /// <summary>Measures an item and fills its size. Deletes nothing.</summary>
        public static void Scan(CleanItem item)
        {
            // Totals are reset first so that rescanning never adds onto the previous result.
            item.Bytes = 0;
            item.Files = 0;
            item.Note = null;

            if (item.SpecialSize != null) { item.Bytes = item.SpecialSize(); return; }

            var closed = new List<string>();
            foreach (var root in Usable(item, closed))
            {
                // Each root has its own cutoff: with MinAgeHours of 24, only files whose write and
                // creation times are both more than a day old are counted.
                var cutoff = DateTime.UtcNow.AddHours(-root.MinAgeHours);
                Walk(new DirectoryInfo(root.Path), root, cutoff, f => { item.Bytes += f.Length; item.Files++; }, null);
            }

            foreach (var f in item.ExactFiles)
            {
                var fi = new FileInfo(f);
                if (!fi.Exists || IsProtected(f)) continue;
                item.Bytes += fi.Length;
                item.Files++;
            }

            // For example, with chrome and firefox running the note reads "Close Chrome, Firefox
            // to include them."; with only steam running it reads "Close Steam to include it."
            if (closed.Count > 0)
                item.Note = $"Close {string.Join(", ", closed.Select(Pretty))} to include {(closed.Count == 1 ? "it." : "them.")}";
        }

        /// <summary>Removes what the item covers.</summary>
        public static CleanResult Clean(CleanItem item)
        {
            // Throws unless the caller is inside a Guard.Arm scope, so nothing is deleted outside
            // a confirmed action.
            Guard.Require();
            // Exact files are wrapped as CleanRoot values so one check covers both lists.
            // Appending the separator before StartsWith means a sandbox of C:\box does not admit
            // C:\box2, and the sandbox folder itself is not accepted.
            if (Guard.Sandbox && item.Roots.Concat(item.ExactFiles.Select(f => new CleanRoot { Path = f }))
                .Any(r => SandboxRoot == null || !Trim(r.Path).StartsWith(Trim(SandboxRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Refusing to delete outside the test folder.");
            // Special clears act on system-wide state with no path to confine, so sandbox mode
            // refuses them outright.
            if (Guard.Sandbox && item.SpecialClear != null)
                throw new InvalidOperationException("Refusing to run a system cleanup in sandbox mode.");

            var result = new CleanResult { Item = item };

            // A failing clear is recorded in Error instead of being thrown. Freed is still
            // computed from the change in size, clamped at zero in case the size grew in the
            // meantime. Deleted and Skipped stay at zero on this path.
            if (item.SpecialClear != null)
            {
                var before = item.SpecialSize();
                try { item.SpecialClear(); }
                catch (Exception ex) { result.Error = ex.Message; }
                result.Freed = Math.Max(0, before - item.SpecialSize());
                return result;
            }

            var closed = new List<string>();
            // Uses the same Usable filter as Scan, so Clean works on the roots Scan measured,
            // minus any whose owner has started since.
            foreach (var root in Usable(item, closed))
            {
                var cutoff = DateTime.UtcNow.AddHours(-root.MinAgeHours);

                Walk(new DirectoryInfo(root.Path), root, cutoff,
                    f => Remove(f, result),
                    dir =>
                    {
                        // Drop directories the pattern emptied, but only once
                        // they're old enough: an app may want them this instant.
                        if (!OldEnough(dir, cutoff)) return;
                        // Delete is attempted only once the listing is empty; if it fails, for
                        // example because an app created a file in between, the folder stays.
                        try
                        {
                            // Non-recursive: anything still inside, wanted or
                            // not, must keep its own folder.
                            if (dir.GetFileSystemInfos().Length == 0) dir.Delete(false);
                        }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                    });
            }

            // Exact files bypass Pattern, age and SafeRoot; only the existence check and the
            // protected-word test come before Remove.
            foreach (var f in item.ExactFiles)
            {
                var fi = new FileInfo(f);
                if (!fi.Exists || IsProtected(f)) continue;
                Remove(fi, result);
            }
            return result;
        }

        static void Remove(FileInfo file, CleanResult result)
        {
            try
            {
                // The size is read before deleting, and Freed and Deleted grow only once Delete
                // returns; a locked or denied file counts as Skipped instead.
                var size = file.Length;
                // A read-only file would otherwise make Delete throw UnauthorizedAccessException.
                if (file.IsReadOnly) file.IsReadOnly = false;
                file.Delete();
                result.Freed += size;
                result.Deleted++;
            }
            catch (IOException) { result.Skipped++; }
            catch (UnauthorizedAccessException) { result.Skipped++; }
        }

        // --- recycle bin --------------------------------------------------
        static long RecycleBinSize()
        {
            // cbSize must hold the structure's size before the call. A null root path asks for the
            // total across all drives, and any non-zero return is reported as an empty bin.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
            return Native.SHQueryRecycleBinW(null, ref info) == 0 ? info.i64Size : 0;
        }

        static long FolderSize(string path)
        {
            if (!Directory.Exists(path)) return 0;
            long total = 0;
            // A cutoff one minute in the future makes every file old enough, so the walk sums
            // every file the CleanRoot defaults admit while still skipping links and protected
            // folders.
            Walk(new DirectoryInfo(path), new CleanRoot { Path = path },
                DateTime.UtcNow.AddMinutes(1), f => total += f.Length, null);
            return total;
        }

        /// <summary>
        /// Every profile's cache folders, for browsers that share Chrome's
        /// on-disk layout under different roots.
        /// </summary>
        static void AddChromium(CleanItem item, string userData, string owner)
        {
            // Every subfolder of the user data folder is tried as a profile. Only those holding
            // Cache\Cache_Data or Code Cache add roots, and each root is tagged with the browser's
            // process name so Usable skips it while that browser runs.
            if (!Directory.Exists(userData)) return;
            string[] dirs;
            try { dirs = Directory.GetDirectories(userData); }
            catch (UnauthorizedAccessException) { return; }

            foreach (var profile in dirs)
                foreach (var sub in new[] { "Cache\\Cache_Data", "Code Cache" })
                {
                    var path = Path.Combine(profile, sub);
                    if (Directory.Exists(path)) item.Roots.Add(new CleanRoot { Path = path, Owner = owner });
                }
        }

        // --- the items themselves -----------------------------------------
        public static List<CleanItem> Build()
        {
            // Tests set TestItems to swap in their own items; the same list instance is then
            // returned on every call.
            if (TestItems != null) return TestItems;

            var local    = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var winDir   = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The root keeps its trailing separator, as in "C:\", so Path.Combine(driveRoot,
            // "AMD") gives "C:\AMD", which passes SafeRoot's length test.
            var driveRoot = Path.GetPathRoot(winDir); // the real system drive, whatever it's lettered

            var temp = new CleanItem
            {
                Id = "temp", Title = "Temporary Files", Selected = true,
                Summary = "Windows and app temp files more than a day old.",
                TradeOff = "None. Newer files are left alone in case an app is using them.",
            };
            // Neither temp root has an Owner, so neither is skipped for a running app; the 24-hour
            // age is what spares files still in use.
            temp.Roots.Add(new CleanRoot { Path = Path.GetTempPath(), MinAgeHours = 24 });
            temp.Roots.Add(new CleanRoot { Path = Path.Combine(winDir, "Temp"), MinAgeHours = 24 });

            // Update payloads Windows keeps to share with other PCs.
            var doCache = Path.Combine(winDir, "ServiceProfiles\\NetworkService\\AppData\\Local\\Microsoft\\Windows\\DeliveryOptimization\\Cache");
            var delivery = new CleanItem
            {
                Id = "delivery", Title = "Windows Update Sharing Cache", Selected = true,
                Summary = "Update files Windows keeps to share with other PCs.",
                TradeOff = "None for your PC. Windows also clears this on its own. Uses Microsoft's own cleanup command.",
                SpecialSize = () => FolderSize(doCache),
                SpecialClear = () =>
                {
                    // A non-zero exit code becomes an exception, which Clean stores in
                    // result.Error instead of letting it escape.
                    var r = Sys.Run("powershell.exe", "-NoProfile -NonInteractive -Command \"Delete-DeliveryOptimizationCache -Force\"", 60_000);
                    if (r.ExitCode != 0) throw new InvalidOperationException("Windows could not clear this cache.");
                },
            };

            var thumbs = new CleanItem
            {
                Id = "thumbs", Title = "Thumbnail Cache", Selected = true,
                Summary = "Saved picture and video previews for File Explorer.",
                TradeOff = "File Explorer rebuilds thumbnails the next time you open a folder. Files in use are skipped.",
            };
            // Only the top-level thumbcache_*.db files in the Explorer folder are taken; other
            // files and subfolders there are left alone.
            thumbs.Roots.Add(new CleanRoot
            {
                Path = Path.Combine(local, "Microsoft\\Windows\\Explorer"),
                Pattern = "thumbcache_*.db", Recursive = false,
            });

            var browsers = new CleanItem
            {
                Id = "browsers", Title = "Browser Caches", Selected = true,
                Summary = "Saved website files for your browsers.",
                TradeOff = "Sites load a little slower the first time you revisit them. Passwords, cookies and history are never touched.",
            };
            AddChromium(browsers, Path.Combine(local, "Google\\Chrome\\User Data"), "chrome");
            AddChromium(browsers, Path.Combine(local, "Microsoft\\Edge\\User Data"), "msedge");
            AddChromium(browsers, Path.Combine(local, "BraveSoftware\\Brave-Browser\\User Data"), "brave");
            AddChromium(browsers, Path.Combine(local, "Thorium\\User Data"), "thorium");
            AddChromium(browsers, Path.Combine(local, "Vivaldi\\User Data"), "vivaldi");
            // Opera roots are added without checking that they exist; Usable drops missing ones at
            // scan and clean time.
            foreach (var variant in new[] { "Opera Stable", "Opera GX Stable" })
                foreach (var sub in new[] { "Cache\\Cache_Data", "Code Cache" })
                    browsers.Roots.Add(new CleanRoot
                    {
                        Path = Path.Combine(local, "Opera Software", variant, sub), Owner = "opera",
                    });

            var ff = Path.Combine(local, "Mozilla\\Firefox\\Profiles");
            // Each Firefox profile keeps its disk cache in a cache2 subfolder, and only profiles
            // that have one add a root.
            if (Directory.Exists(ff))
                foreach (var profile in Directory.GetDirectories(ff))
                {
                    var cache = Path.Combine(profile, "cache2");
                    if (Directory.Exists(cache))
                        browsers.Roots.Add(new CleanRoot { Path = cache, Owner = "firefox" });
                }

            var apps = new CleanItem
            {
                Id = "apps", Title = "App Web Caches", Selected = true,
                Summary = "Saved web content for Discord, Steam and Epic.",
                TradeOff = "These apps re-download images and pages as needed. Games, saves and shader caches are never touched.",
            };
            // The owner "Discord" has no Pretty entry, so the note shows the process name as
            // written.
            foreach (var sub in new[] { "discord\\Cache\\Cache_Data", "discord\\Code Cache" })
                apps.Roots.Add(new CleanRoot { Path = Path.Combine(roaming, sub), Owner = "Discord" });
            foreach (var sub in new[] { "Steam\\htmlcache\\Cache\\Cache_Data", "Steam\\htmlcache\\Code Cache" })
                apps.Roots.Add(new CleanRoot { Path = Path.Combine(local, sub), Owner = "steam" });
            var epic = Path.Combine(local, "EpicGamesLauncher\\Saved");
            // Each folder under Saved whose name starts with webcache becomes a separate root.
            if (Directory.Exists(epic))
                foreach (var wc in Directory.GetDirectories(epic, "webcache*"))
                    apps.Roots.Add(new CleanRoot { Path = wc, Owner = "EpicGamesLauncher" });

            var crashes = new CleanItem
            {
                Id = "crashes", Title = "Crash Dumps and Error Reports", Caution = true,
                Summary = "Saved records of past app and Windows crashes.",
                TradeOff = "You lose the evidence for diagnosing past crashes. Leave this off if your PC has been unstable.",
            };
            crashes.Roots.Add(new CleanRoot { Path = Path.Combine(local, "CrashDumps") });
            crashes.Roots.Add(new CleanRoot { Path = Path.Combine(winDir, "Minidump") });
            // Covers both the machine-wide and the per-user error report folders, with an archive
            // and a queue root for each.
            foreach (var pool in new[] { programs, local })
                foreach (var queue in new[] { "ReportArchive", "ReportQueue" })
                    crashes.Roots.Add(new CleanRoot { Path = Path.Combine(pool, "Microsoft\\Windows\\WER", queue) });
            // MEMORY.DMP is the only exact file; it is still skipped when missing or when its path
            // contains a protected word.
            crashes.ExactFiles.Add(Path.Combine(winDir, "MEMORY.DMP"));

            var gpu = new CleanItem
            {
                Id = "drivers", Title = "Old GPU Driver Installers", Caution = true,
                Summary = "Unpacked AMD and NVIDIA installer files left on your drive.",
                TradeOff = "Installed drivers aren't affected, but reinstalling means downloading the driver again.",
            };
            // The 72-hour age keeps an installer that is unpacking right now from being removed
            // mid-way.
            gpu.Roots.Add(new CleanRoot { Path = Path.Combine(driveRoot, "AMD"), MinAgeHours = 72 });
            gpu.Roots.Add(new CleanRoot { Path = Path.Combine(driveRoot, "NVIDIA"), MinAgeHours = 72 });
            gpu.Roots.Add(new CleanRoot { Path = Path.Combine(programs, "NVIDIA Corporation\\Downloader"), MinAgeHours = 72 });

            // Both size and Freed for this item come from RecycleBinSize, so Freed is the drop in
            // the bin's reported total.
            var recycle = new CleanItem
            {
                Id = "recycle", Title = "Recycle Bin", Caution = true,
                Summary = "Everything you've already deleted.",
                TradeOff = "These files can't be recovered afterward. Check the bin first.",
                SpecialSize = RecycleBinSize,
                SpecialClear = () => Native.SHEmptyRecycleBinW(IntPtr.Zero, null, 0x7),
            };

            // Items are returned in this order, with the three Caution items last.
            return new List<CleanItem> { temp, delivery, thumbs, browsers, apps, gpu, crashes, recycle };
        }
    }
}
