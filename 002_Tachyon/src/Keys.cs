using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Tachyon
{
    // What a key turns on. A key can do all of these, one, or none.
    [Flags]
    public enum Plan
    {
        None     = 0,
        Optimize = 1 << 0,
        Doctor   = 1 << 1,
        Latency  = 1 << 2,
        /// <summary>
        /// Premium is exactly the three single plans together, not a separate bit.
        /// </summary>
        Premium  = Optimize | Doctor | Latency
    }

    public sealed class KeyInfo
    {
        public Plan Plan;
        public DateTime IssuedUtc;
        /// <summary>
        /// Null means the key has no expiry.
        /// </summary>
        public DateTime? ExpiresUtc;
    }
}
