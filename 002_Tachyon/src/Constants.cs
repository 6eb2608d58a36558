using System;

namespace Tachyon
{
    public enum Impact
    {
        Major,
        Moderate,
        Minor,
        Micro,
        Enabler,
        Consistency
    }

    public static class Cat
    {
        public const string Latency = "Latency";
        public const string Fps = "FPS Boost";
        public const string Kernel = "Kernel";
        public const string Network = "Network";
        public const string Windows = "Windows";
    }

    /// <summary>
    /// Glyph code points for an icon font. Each one is a single character, used as the icon for its
    /// name.
    /// </summary>
    public static class Glyph
    {
        public const string Home = "\uE80F";
        public const string Tune = "\uE9E9";
        public const string Chip = "\uE950";
        public const string Flask = "\uE9D9";
        public const string Grave = "\uE74D";
        public const string Shield = "\uEA18";
        public const string Bolt = "\uE945";
        public const string Check = "\uE73E";
        public const string Warn = "\uE7BA";
        public const string Error = "\uEA39";
        public const string Info = "\uE946";
        public const string Down = "\uE70D";
        public const string Up = "\uE70E";
        public const string Undo = "\uE7A7";
        public const string Play = "\uE768";
        public const string Open = "\uE8A7";
        public const string Close = "\uE8BB";
        public const string Min = "\uE921";
        public const string Max = "\uE922";
        public const string Restore = "\uE923";
        public const string Arrow = "\uE72A";
        public const string Refresh = "\uE72C";
        public const string Timer = "\uE916";
        public const string Network = "\uE839";
        public const string Windows = "\uE770";
        public const string Power = "\uE7E8";
        public const string Right = "\uE76C";
        public const string Game = "\uE7FC";
        public const string Clean = "\uEA99";
        public const string Kernel = "\uE943";
        public const string Bios = "\uE90F";
        public const string Task = "\uE823";
        public const string Scan = "\uE721";
    }

    /// <summary>
    /// Fixed product name, tagline and version string, kept in one place.
    /// </summary>
    public static class Brand
    {
        public const string Name = "Tachyon";
        public const string Tagline = "Proof-based PC tuning";
        public const string Version = "1.0.0";
    }

    public enum AuditStatus
    {
        Pass,
        Warn,
        Fail,
        Info,
        // Audit.cs writes these names; the pages read Pass and Fail.
        Ok = Pass,
        Bad = Fail
    }

    /// <summary>
    /// How much a tweak can cost. Safe is the default (0), so a tweak that never sets Risk is safe.
    /// </summary>
    public enum Risk
    {
        Safe,
        Moderate,
        Intrusive,
        // Other names the pages use for the lowest level.
        None = Safe,
        Recommended = Safe
    }

    /// <summary>The live state of a tweak, as Tweak.Refresh reads it.</summary>
    public enum TweakState
    {
        Unknown,
        Blocked,
        Active,
        Partial,
        Off,
        // Other names callers use for a tweak whose changes are all in place.
        On = Active,
        Absent = Active
    }
}
