/*
 * Builds a read-only BIOS page from State. Build clears Body, then adds a header, a four-column
 * card of firmware facts, one card per audit group listing the matching BIOS checks, and a closing
 * caution card. The header carries a restart-to-firmware button only when State.Info.Uefi is true.
 * Because Build starts by clearing Body, calling it again redraws the page without duplicating
 * anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon
{
    // The BIOS can't be changed from Windows, so this page reads the firmware
    // details Windows reports, lists the checks that concern BIOS settings,
    // and offers a restart straight into firmware setup on UEFI systems.
    public sealed class BiosPage : Page
    {
        public BiosPage(MainWindow win) : base(win) { }

        public override void Build()
        {
            Body.Children.Clear();

            var info = State.Info;
            // Stays null on Legacy BIOS systems, so Header is given no action there.
            UIElement action = null;

            // Action: restart into firmware setup
            if (info.Uefi)
            {
                // The click only shows a RestartDialog overlay on the window; no restart happens
                // in this class.
                var restart = K.Ghost("Restart into BIOS", Glyph.Power, delegate
                {
                    Win.ShowOverlay(new RestartDialog(Win));
                });
                restart.Padding = new Thickness(14, 8, 14, 8);
                restart.FontSize = 13;
                action = restart;
            }

            Header("BIOS",
                "Settings stored in your motherboard's firmware. Windows can't change them, " +
                "so each one is read here, sorted by whether it matters for games, with where " +
                "it usually is in your BIOS.", action);

            Body.Children.Add(Firmware(info));

            // Each entry is a pair of strings: index 0 is the group name compared with each
            // check's Group, and index 1 is the caption printed under it. The array's order is the
            // order the groups are shown in.
            var groups = new[]
            {
                new[] { Audit.WorthIt, "Each of these has a measured effect on frame rate or stutter." },
                new[] { Audit.LeaveOn, "Tweak guides often say to turn these off. None of them costs frames, and some games won't start without them." },
                new[] { Audit.NoGain, "Popular BIOS tweaks without a reliable FPS gain. If you changed one on purpose, treat this as a note." }
            };

            foreach (var g in groups)
            {
                string name = g[0];
                // Only checks with Bios set and an exact Group match are shown; a group with no
                // matches is skipped whole, heading and caption included.
                var list = State.Checks.Where(c => c.Bios && c.Group == name).ToList();
                if (list.Count == 0) continue;

                Body.Children.Add(K.Margin(K.Eyebrow(name, "Text3"), left: 2, top: 8, bottom: 2));
                Body.Children.Add(K.Margin(K.Text(g[1], 13, "Text2", true), left: 2, bottom: 8));

                var panel = K.Col();
                for (int i = 0; i < list.Count; i++)
                {
                    panel.Children.Add(HardwarePage.CheckRow(list[i], delegate { }, false));
                    // Separators go between rows, not after the last one: three checks give three
                    // rows and two lines, each indented 46 from the left.
                    if (i < list.Count - 1)
                        panel.Children.Add(new Border { Height = 1, Background = K.Br("Line"), Margin = new Thickness(46, 0, 0, 0) });
                }
                var card = K.Card(panel, 4);
                card.Margin = new Thickness(0, 0, 0, 12);
                Body.Children.Add(card);
            }

            // Closing note
            var caution = K.Col(
                K.Bold("Before you change anything", 14, "Text"),
                K.Margin(K.Text(
                    "Change one setting at a time, then run Proof Lab to see what it did. " +
                    "If the PC won't start after a change, clearing CMOS (a button or jumper on " +
                    "most boards, described in its manual) puts every BIOS setting back to default.",
                    13, "Text2", true), top: 4));
            Body.Children.Add(K.Margin(K.Card(caution, 16), top: 4));
        }

        private static UIElement Spec(string label, string value, string detail)
        {
            // Stacks label, value and detail; the right margin of 16 keeps neighbouring columns
            // apart.
            var col = K.Col(K.Text(label, 12, "Text3", false), K.Bold(value, 13.5, "Text"), K.Text(detail, 12.5, "Text2", false));
            col.Margin = new Thickness(0, 0, 16, 0);
            return col;
        }

        private static UIElement Firmware(SystemInfo s)
        {
            // Four equal star columns; the first Spec is added without a column index and the
            // others pass 1, 2 and 3.
            var grid = K.Columns("*", "*", "*", "*");

            // Board / model / vendor
            string vendor = s.BoardMaker.Replace("ASUSTeK COMPUTER INC.", "ASUS")
                .Replace("Micro-Star International Co., Ltd.", "MSI")
                .Replace("Gigabyte Technology Co., Ltd.", "Gigabyte");
            grid.Children.Add(Spec("Motherboard",
                s.BoardModel.Length > 0 ? s.BoardModel : "Unknown", vendor));

            // The detail prefers the release date, formatted as abbreviated month, day and
            // four-digit year in the current culture, and falls back to BiosVendor when no date
            // was reported.
            grid.Children.Add(K.Cell(Spec("BIOS version",
                s.BiosVersion.Length > 0 ? s.BiosVersion : "Unknown",
                s.BiosDate.HasValue
                    ? "Released " + s.BiosDate.Value.ToString("MMM d, yyyy")
                    : s.BiosVendor), 1));

            grid.Children.Add(K.Cell(Spec("Firmware mode",
                s.Uefi ? "UEFI" : "Legacy BIOS",
                s.Uefi ? "Needed for Secure Boot" : "Secure Boot needs UEFI"), 2));

            // Microcode revision
            string mc = s.Microcode > 0 ? "0x" + s.Microcode.ToString("X") : "Not reported";
            // Microcode is shown in uppercase hex without padding, so 244 becomes 0xF4; zero or
            // below reads Not reported.
            grid.Children.Add(K.Cell(Spec("CPU microcode", mc, "Updated with the BIOS"), 3));

            return K.Margin(K.Card(grid, 16), bottom: 14);
        }
    }
}
