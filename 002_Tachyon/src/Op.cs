using System;

namespace Tachyon
{
    /// <summary>
    /// One reversible operation: a setting you can look at, change, and put back.
    /// </summary>
    public abstract class Op
    {
        /// <summary>True if a setting is on, false if off, null if this machine does not expose it.</summary>
        public abstract bool? IsSet();

        public abstract string Describe();

        /// <summary>Read the current value as an opaque string you can later pass to Restore.</summary>
        public abstract string Capture();

        /// <summary>Set this operation's own wanted state.</summary>
        public abstract void Apply();

        /// <summary>Put back exactly what Capture returned, in exactly the form Capture returned it.</summary>
        public abstract void Restore(string prior);

        /// <summary>
        /// By default, a restore counts as done when a fresh Capture matches the earlier one
        /// exactly as a string. This depends on Capture returning the same format every time.
        /// </summary>
        public virtual bool Restored(string prior) { return Capture() == prior; }

        /// <summary>
        /// Where the setting lives right now and how it is being set. By default this is the description.
        /// </summary>
        public virtual string Found() { return Describe(); }

        /// <summary>The exact thing this operation changes, or null.</summary>
        public virtual string Target { get { return null; } }

        /// <summary>True when this operation has its own built-in safe defaults to return to.</summary>
        public virtual bool HasDefault { get { return false; } }

        /// <summary>
        /// Write the state this operation considers safe.
        /// Only meaningful when HasDefault is true; other operations are reversed by Restore alone.
        /// </summary>
        public virtual void ApplyDefault() { throw new InvalidOperationException("This setting has no default to return to."); }
    }
}
