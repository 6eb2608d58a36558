using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;

#pragma warning disable 1591
namespace Tachyon {
    // The data model. Everything the catalog is built from lives here: what a tweak
    // is, how it is applied, what it remembers, and how its state is worked out.
    //
    // Nothing here touches the screen. The interface builds these objects and reads
    // them back.

    //
    // === One tweak ===============================================
    //   a name, what it does, and the individual changes it is made of.
    //
    public sealed class Tweak {
        public string Id;
        public string Title;
        public string Summary;       // what it does
        public string Category;
        public string Effect;        // what you actually gain or lose
        public string TradeOff;
        public string SourceName;
        public string SourceUrl;
        public Impact Impact;
        public Risk Risk;
        public bool Recommended = true;
        public bool Reboot;
        public bool Hidden;
        public string Blocked;       // why it cannot be applied here, if anything
        public string Caution;       // extra warning for this machine
        public List<Op> Ops = new List<Op>();

        // Where it stands right now.
        public TweakState State = TweakState.Unknown;

        // True when this setup wrote it and still remembers what it found, so it can
        // put it back.
        public bool Ours { get { return Store.Find(Id) != null; } }

        // It can only be switched off when every one of its changes has a
        // well-defined "off" - otherwise the button stays inactive.
        public bool CanTurnOff { get { return Ops.Count > 0 && Ops.All(o => o.HasDefault); } }

        // Anything that does something real asks first. Only a setting that is plainly
        // marked as safe can be switched without asking.
        public bool NeedsConfirm { get { return Risk != Risk.Safe || Ops.Any(o => o is NicOp); } }

        // Reads the live state into it.
        public void Refresh() {
            // A blocked tweak is never read, so its ops are not queried on a machine where they do
            // not apply.
            if (Blocked != null) { State = TweakState.Blocked; return; }
            try {
                // IsSet returns null when an op's state cannot be read. One null makes the whole
                // tweak Unknown.
                var states = Ops.Select(o => o.IsSet()).ToList();
                // A tweak with no ops is Unknown rather than Active, since All() over an empty
                // list would be true.
                if (states.Count == 0 || states.Any(s => s == null)) State = TweakState.Unknown;
                else if (states.All(s => s == true)) State = TweakState.Active;
                else if (states.Any(s => s == true)) State = TweakState.Partial;
                else State = TweakState.Off;
            } catch (Exception) {
                State = TweakState.Unknown;
            }
        }
    }

    // The outcome of applying, turning off or undoing a tweak.
    public sealed class ApplyResult {
        public Tweak Tweak;
        public bool Ok;
        public bool Undo;
        public string Message;
    }

    // === Making changes ==========================================
    //
    // Saving what was there first, writing, reading back, and putting back what
    // was already written when a write fails.
    //
    public static class Engine {
        // What is remembered in order to snap back to it later.
        static BackupEntry Entry(Tweak t, List<string> priors, bool off) {
            return new BackupEntry {
                Id = t.Id, Title = t.Title, AppliedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Reboot = t.Reboot, Off = off, Priors = priors,
                Targets = t.Ops.Any(o => o.Target != null) ? t.Ops.Select(o => o.Target).ToList() : null
            };
        }

        // Records the present value first, so the change can be undone.
        // Returns null on success, otherwise the reason it failed. A change that
        // fails in the middle puts back what it had already written.
        static string Change(Tweak t, bool toDefault) {
            var priors = new List<string>();
            int done = 0;
            bool stored = false;
            using (Guard.Arm()) {
                try {
                    // Everything is captured before anything is written. priors[i] then always
                    // pairs with Ops[i], which the rollback and Undo index by.
                    foreach (var o in t.Ops) priors.Add(o.Capture());
                    // The first change keeps the backup. A later apply or turn-off must not
                    // overwrite it, or Undo would return to an intermediate value instead of the
                    // original.
                    if (Store.Find(t.Id) == null) { Store.Put(Entry(t, priors, toDefault)); stored = true; }
                    foreach (var o in t.Ops) {
                        if (toDefault) o.ApplyDefault(); else o.Apply();
                        done++;
                    }
                    return null;
                } catch (Exception ex) {
                    // Undo only the ops that finished, newest first, each back to the value
                    // captured before any write. A failing restore is swallowed so the rest still
                    // get their turn.
                    for (int i = done - 1; i >= 0; i--) {
                        try { t.Ops[i].Restore(priors[i]); } catch (Exception) { }
                    }
                    // Drop the backup only if this call created it. A backup that already existed
                    // belongs to an earlier change and must survive a failed retry.
                    if (stored) Store.Remove(t.Id);
                    t.Refresh();
                    return ex.Message;
                }
            }
        }

        // Turns the tweak on, then reads back what was actually applied so what is
        // shown can be trusted.
        public static ApplyResult Apply(Tweak t) {
            var r = new ApplyResult { Tweak = t };
            if (t.Blocked != null) { r.Message = t.Blocked; return r; }
            r.Message = Change(t, false);
            if (r.Message != null) return r;
            t.Refresh();
            // A write that throws nothing is not enough. The tweak must read back fully Active, so
            // Partial or Unknown reports as not verified.
            r.Ok = t.State == TweakState.Active;
            r.Message = r.Ok ? "Verified: the setting reads back as changed."
                             : "Written, but the setting did not read back as changed. Windows or a policy may be overriding it.";
            return r;
        }

        // Turns it off: back to the Windows default rather than whatever was there before.
        public static ApplyResult ToDefault(Tweak t) {
            var r = new ApplyResult { Tweak = t, Undo = true };
            if (!t.CanTurnOff) { r.Message = "This setting has no default to return to."; return r; }
            r.Message = Change(t, true);
            if (r.Message != null) return r;
            t.Refresh();
            // Off and Partial both count as success here. A tweak still reading fully active has
            // failed to turn off, and one that can't be read back (Unknown) is not verified.
            r.Ok = t.State == TweakState.Off || t.State == TweakState.Partial;
            r.Message = r.Ok ? "Verified: back to the Windows default."
                             : "Written, but the setting did not read back as changed. Windows or a policy may be overriding it.";
            return r;
        }

        // Puts back what was there before for a setting this setup had applied, and
        // checks it stuck. The backup is only removed once it is confirmed, so a
        // failure here can simply be tried again.
        public static ApplyResult Undo(Tweak t) {
            var r = new ApplyResult { Tweak = t, Undo = true };
            var entry = Store.Find(t.Id);
            if (entry == null) { r.Message = "No backup exists for this change."; return r; }
            // Priors line up with Ops by position. If the op count changed since the backup was
            // saved, restoring by index would put values in the wrong places.
            if (entry.Priors == null || entry.Priors.Count != t.Ops.Count) {
                r.Message = "This backup doesn't match the settings it was made for, so it wasn't used. It is still saved in the backup folder.";
                return r;
            }
            using (Guard.Arm()) {
                try {
                    // Restores run in reverse op order, the same order a failed Change uses to
                    // roll back.
                    for (int i = t.Ops.Count - 1; i >= 0; i--) t.Ops[i].Restore(entry.Priors[i]);
                } catch (Exception ex) {
                    t.Refresh();
                    r.Message = ex.Message;
                    return r;
                }
            }
            t.Refresh();
            // Undo is verified per op against the saved value, not by State. A prior that was
            // itself only partly applied still counts as restored.
            for (int i = 0; i < t.Ops.Count; i++)
                if (!t.Ops[i].Restored(entry.Priors[i])) {
                    r.Message = "Restored, but the setting did not read back as its earlier value. Windows or a policy may be overriding it.";
                    return r;
                }
            // The backup is removed only after every op reads back correctly. A failed or
            // unverified undo leaves it in place to retry.
            Store.Remove(t.Id);
            r.Ok = true;
            r.Message = "Verified: back to the value it had before.";
            return r;
        }

        // The main action for a setting. If it was turned off rather than restored
        // to something, turning it back on means putting that backup back.
        public static ApplyResult TurnOn(Tweak t) {
            var entry = Store.Find(t.Id);
            // Off marks a backup made by turning to the default. Turning on then restores the
            // value from before that, instead of writing the tweak's own value.
            if (entry != null && entry.Off) return Undo(t);
            return Apply(t);
        }

        // Takes the setting out again. A setting this setup changed goes back to
        // what was there before; any other goes to the Windows default.
        public static ApplyResult Revert(Tweak t) {
            // With no backup there is nothing of ours to undo, so the only way out is the Windows
            // default.
            if (Store.Find(t.Id) == null) return ToDefault(t);
            return Undo(t);
        }
    }

    //
    // === A common tuning claim ===================================
    //   checked against this machine, with a repair where one exists.
    //
    public sealed class Myth {
        public string Claim;         // what is claimed
        public string Verdict;       // what it really is
        public string Why;            // the measured reasons
        public bool Stored;
        public Tweak Repair;          // how to make it right
        public string Found;          // what was found on this machine
        public Func<string> Detect;   // the way this machine is decided

        public string Page;           // the app page where this can be acted on, if there is one

        public bool Fixed {
            // Fixed means the repair's backup exists, so it stays true even after that repair is
            // turned off.
            get { return Repair != null && Repair.Ours; }
        }

        public bool CanFix {
            get { return Repair != null && Found != null; }
        }
    }
}
