using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Tachyon
{
    /// <summary>Product identity shown to the user.</summary>
    public static class Brand
    {
        /// <summary>
        /// These values are constants, so they are copied into any assembly that compiles against
        /// them. Changing them means rebuilding those assemblies too.
        /// </summary>
        public const string Name = "Tachyon", Tagline = "Proof-based PC tuning", Version = "1.0.0";
    }

    /// <summary>Segoe MDL2 Assets codepoints used by the UI.</summary>
    public static class Glyph
    {
        // Navigation groups
        public const string Home = "\uE80F", Tune = "\uE9E9", Chip = "\uE950", Flask = "\uE9D9", Grave = "\uE74D", Shield = "\uEA18";
        // Feedback
        public const string Bolt = "\uE945", Check = "\uE73E", Warn = "\uE7BA", Error = "\uEA39", Info = "\uE946";
        // Interaction
        public const string Down = "\uE70D", Up = "\uE70E", Undo = "\uE7A7", Play = "\uE768", Open = "\uE8A7";
        // Window chrome
        public const string Close = "\uE8BB", Min = "\uE921", Max = "\uE922", Restore = "\uE923";
        // Arrows / flow
        public const string Arrow = "\uE72A", Refresh = "\uE72C", Timer = "\uE916", Network = "\uE839",
            Windows = "\uE770", Power = "\uE7E8", Right = "\uE76C", Game = "\uE7FC", Clean = "\uEA99",
            Kernel = "\uE943", Bios = "\uE90F", Task = "\uE823", Scan = "\uE721";
    }

    /// <summary>Outcome of an install step.</summary>
    public enum InstallResult
    {
        /// <summary>
        /// Explicit values keep the numbers stable if they are stored or passed outside the
        /// process. Don't renumber them.
        /// </summary>
        Nothing = 0,
        Added = 1,
        Updated = 2,
        Failed = 3
    }
}
