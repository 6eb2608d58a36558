using System.Collections.Generic;

namespace Tachyon
{
    /// <summary>
    /// The Booster page's choices, kept in the store. Every part of a boost is on until the user
    /// turns it off; keeping the PC awake is the one extra that waits to be asked for.
    /// </summary>
    public sealed class BoostPrefs
    {
        public bool Eco = true;
        public bool PauseUpdates = true;
        public bool PauseSearch = true;
        public bool CpuBoost = true;
        public bool KeepAwake;
        /// <summary>Remembered ticks on the app list, keyed by the lower-cased app name.</summary>
        public Dictionary<string, bool> Apps = new Dictionary<string, bool>();
    }

    /// <summary>One process moved to Efficiency Mode, with what is needed to put it back.</summary>
    public sealed class BoostEco
    {
        public int Pid;
        public string Name;
        /// <summary>The priority class it had before the boost.</summary>
        public uint Priority;
        /// <summary>Creation time of the process, so a reused PID is never restored.</summary>
        public long StartTicks;
    }

    /// <summary>
    /// A running boost, saved as it goes so a crash still leaves a full record of what to undo.
    /// </summary>
    public sealed class BoostSession
    {
        /// <summary>"yyyy-MM-dd HH:mm:ss".</summary>
        public string Started;
        public string Game;
        public List<BoostEco> Eco = new List<BoostEco>();
        /// <summary>Services that were running and got paused.</summary>
        public List<string> Services = new List<string>();
        /// <summary>Ids of the session tweaks this boost applied.</summary>
        public List<string> Tweaks = new List<string>();
    }
}
