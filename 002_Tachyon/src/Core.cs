/*
 * Plain data holders with public fields and no logic: AuditItem groups one audit entry's text,
 * status and fix; Tip pairs a title with detail.
 */
using System;

namespace Tachyon
{
    public sealed class AuditItem
    {
        public string Title;
        public string Value;
        public string Detail;
        public string Group;
        public AuditStatus Status;
        public string FixLabel;
        /// <summary>
        /// Defaults to null like every field here, so callers must check it before invoking.
        /// </summary>
        public Func<string> Fix;
        public bool Bios;
        public string Where;
    }

    public sealed class Tip
    {
        public string Title;
        public string Detail;
    }
}
