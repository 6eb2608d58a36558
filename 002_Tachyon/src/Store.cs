using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Tachyon
{
    /// <summary>What Engine remembers about a change, so it can be put back exactly.</summary>
    public sealed class BackupEntry
    {
        public string Id;
        public string Title;
        public string AppliedAt;
        public bool Reboot;
        // True when the change was a turn-off to the defaults rather than an apply.
        public bool Off;
        // One captured value per op, by position.
        public List<string> Priors = new List<string>();
        // The ops' targets, by position; null when no op has one.
        public List<string> Targets;
    }

    /// <summary>Everything the app keeps between runs, in state.json.</summary>
    public sealed class StoreData
    {
        public List<BackupEntry> Backups = new List<BackupEntry>();
        public List<BenchRun> Runs = new List<BenchRun>();
        public string BaselineId;
        // Null while no boost is running.
        public BoostSession Session;
        public BoostPrefs Boost = new BoostPrefs();
        public bool NoStartMenu;
        public bool NoAnimations;
        public bool NoClickSound;
    }

    /// <summary>
    /// The persistent store: state.json in Sys.DataDir (so the sandbox has its own). Loaded on first
    /// use, saved atomically. A file that can't be read is set aside as state.json.damaged-* and an
    /// empty store is used instead.
    /// </summary>
    public static class Store
    {
        static readonly object gate = new object();
        static StoreData data;
        static int damaged;

        public static StoreData Data
        {
            get { lock (gate) { if (data == null) data = Load(); return data; } }
        }

        static string FilePath { get { return Path.Combine(Sys.DataDir, "state.json"); } }

        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        static StoreData Load()
        {
            string path = FilePath;
            if (!File.Exists(path)) return new StoreData();
            string json = File.ReadAllText(path);
            StoreData d = null;
            try { d = Serializer().Deserialize<StoreData>(json); }
            // The serializer throws different exception types for bad JSON and wrong-typed fields
            // (and they differ between runtimes), so any of them counts as a damaged file.
            catch (Exception) { }
            if (d == null)
            {
                // The stamp has a counter so two damaged files in the same second both survive.
                string aside = path + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + (++damaged);
                File.Move(path, aside);
                return new StoreData();
            }
            // Lists and objects written as null come back as null: replace them with empty ones.
            if (d.Backups == null) d.Backups = new List<BackupEntry>();
            if (d.Runs == null) d.Runs = new List<BenchRun>();
            if (d.Boost == null) d.Boost = new BoostPrefs();
            foreach (var b in d.Backups) if (b != null && b.Priors == null) b.Priors = new List<string>();
            d.Backups.RemoveAll(b => b == null);
            return d;
        }

        /// <summary>
        /// Writes state.json through a temporary file and a replace, so a crash mid-save leaves either
        /// the old or the new file whole.
        /// </summary>
        public static void Save()
        {
            lock (gate)
            {
                string path = FilePath, tmp = path + ".tmp";
                File.WriteAllText(tmp, Serializer().Serialize(Data));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
        }

        /// <summary>Reads state.json again, for instance after something else wrote it.</summary>
        public static void Reload()
        {
            lock (gate) data = Load();
        }

        /// <summary>Starts over with an empty store in the current data folder.</summary>
        public static void Reset()
        {
            lock (gate) { data = new StoreData(); Save(); }
        }

        public static BackupEntry Find(string id)
        {
            lock (gate) return Data.Backups.Find(b => b.Id == id);
        }

        /// <summary>Adds the entry, or replaces the one with the same Id, and saves at once.</summary>
        public static void Put(BackupEntry e)
        {
            lock (gate)
            {
                int i = Data.Backups.FindIndex(b => b.Id == e.Id);
                if (i >= 0) Data.Backups[i] = e; else Data.Backups.Add(e);
                Save();
            }
        }

        public static void Remove(string id)
        {
            lock (gate)
            {
                Data.Backups.RemoveAll(b => b.Id == id);
                Save();
            }
        }
    }
}
