/*
 * Builds the hardware audit page from the scan results in State.Checks. Only non-BIOS checks are
 * shown, grouped into cards, after a summary card that links to the BIOS page; a card of in-game
 * setting tips comes last. Rows come from CheckRow, and each fix button calls RunFix, which
 * applies the fix, rescans State on a worker thread and asks the window to rebuild.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon
{
    public sealed class HardwarePage : Page
    {
        /// <summary>
        /// Set only while RunFix is working; rows built in that window get disabled fix buttons.
        /// </summary>
        bool busy;

        public HardwarePage(MainWindow win) : base(win) { }

        public override void Build()
        {
            // Clears earlier content so that a repeated Build does not stack a second copy of the
            // page.
            Body.Children.Clear();

            var hw = State.Checks.Where(c => !c.Bios).ToList();
            int good = hw.Count(c => c.Status == AuditStatus.Pass);
            // Info checks are left out of the count of scored checks, so 3 Pass, 1 Warn and 1 Info
            // reads "3 of 4 checks passed".
            int scored = hw.Count(c => c.Status != AuditStatus.Info);

            Header("Hardware Check",
                good + " of " + scored + " checks passed. These often matter more than any tweak, " +
                "and most can only be changed on your desk or in Windows settings.");

            // Counts BIOS checks at Warn or Fail: 1 gives "1 BIOS setting needs attention." in the
            // Warn tone, and 0 gives the neutral "Nothing there needs attention."
            int biosIssues = State.Checks.Count(c => c.Bios && (c.Status == AuditStatus.Warn || c.Status == AuditStatus.Fail));
            var bios = K.Columns("auto", "*", "auto");
            bios.Children.Add(K.Margin(K.Icon(Glyph.Bios, 18, "Sky"), 0, 0, 14, 0));
            var text = K.Col(K.Bold("Memory speed, Resizable BAR and other BIOS settings are on the BIOS page", 14),
                             K.Text(biosIssues == 0 ? "Nothing there needs attention." : biosIssues + (biosIssues == 1 ? " BIOS setting needs" : " BIOS settings need") + " attention.",
                                    13, biosIssues == 0 ? "Text2" : "Warn"));
            text.VerticalAlignment = VerticalAlignment.Center;
            bios.Children.Add(K.Cell(text, 1));
            bios.Children.Add(K.Cell(K.Ghost("Open BIOS", null, () => Win.Go("bios")), 2));
            Body.Children.Add(K.Margin(K.Card(bios), 0, 0, 0, 12));

            foreach (var group in hw.Select(c => c.Group).Distinct())
            {
                Body.Children.Add(K.Margin(K.Eyebrow(group), 2, 6, 0, 8));
                var stack = K.Col();
                var items = hw.Where(c => c.Group == group).ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    stack.Children.Add(CheckRow(items[i], RunFix, busy));
                    // A divider goes between rows but not after the last one, indented so that it
                    // starts past the icon column.
                    if (i < items.Count - 1)
                        stack.Children.Add(new Border { Height = 1, Background = K.Br("Line"), Margin = new Thickness(46, 0, 0, 0) });
                }
                var card = K.Card(stack, 4);
                card.Margin = new Thickness(0, 0, 0, 12);
                Body.Children.Add(card);
            }

            Body.Children.Add(K.Margin(K.Eyebrow("Settings only you can change"), 2, 8, 0, 8));
            var g = K.Col();
            foreach (var tip in Audit.InGameTips(State.Info))
                g.Children.Add(K.Margin(K.Col(K.Bold(tip.Title, 14), K.Text(tip.Detail, 13, "Text2", true)), 0, 0, 0, 10));
            g.Children.Add(K.Link("Source: NVIDIA latency guide",
                () => Sys.OpenUrl("https://www.nvidia.com/en-us/geforce/guides/system-latency-optimization-guide/")));
            Body.Children.Add(K.Card(g));
        }

        /// <summary>
        /// Lays out one audit row in four columns: status icon, title and detail, measured value
        /// and an optional fix button. Any status other than Pass, Warn or Fail falls to the Info
        /// icon in the Sky tone.
        /// </summary>
        public static UIElement CheckRow(AuditItem c, Action<AuditItem> fixer, bool busy)
        {
            string icon, tone;
            switch (c.Status)
            {
                case AuditStatus.Pass: icon = Glyph.Check; tone = "Good"; break;
                case AuditStatus.Warn: icon = Glyph.Warn; tone = "Warn"; break;
                case AuditStatus.Fail: icon = Glyph.Error; tone = "Bad"; break;
                default:               icon = Glyph.Info; tone = "Sky";  break;
            }

            var grid = K.Columns("40", "*", "auto", "auto");
            var mark = K.Icon(icon, 16, tone);
            mark.VerticalAlignment = VerticalAlignment.Top;
            mark.Margin = new Thickness(0, 2, 0, 0);
            grid.Children.Add(mark);

            var body = K.Col(K.Bold(c.Title, 14), K.Margin(K.Text(c.Detail, 13, "Text2", true), 0, 2, 16, 0));
            // The location hint is shown only for checks that did not pass and that have Where
            // text.
            if (c.Where != null && c.Status != AuditStatus.Pass)
            {
                var loc = K.Columns("auto", "*");
                loc.Children.Add(K.Margin(K.Icon("\uE90F", 11, "Sky"), 0, 3, 7, 0));
                loc.Children.Add(K.Cell(K.Text(c.Where, 12.5, "Sky", true), 1));
                loc.Margin = new Thickness(0, 6, 16, 0);
                body.Children.Add(loc);
            }
            grid.Children.Add(K.Cell(body, 1));

            var val = K.Bold(c.Value, 13.5, "Text");
            val.Margin = new Thickness(0, 1, 6, 0);
            val.MaxWidth = 240;
            grid.Children.Add(K.Cell(val, 2));

            if (c.Fix != null)
            {
                var b = K.Primary(c.FixLabel, null, () => fixer(c));
                b.Padding = new Thickness(14, 7, 14, 7);
                b.Margin = new Thickness(10, 0, 0, 0);
                b.VerticalAlignment = VerticalAlignment.Center;
                // busy is passed in, so the button's enabled state is fixed when the row is built.
                b.IsEnabled = !busy;
                grid.Children.Add(K.Cell(b, 3));
            }

            return new Border { Padding = new Thickness(10, 11, 12, 11), Child = grid };
        }

        /// <summary>
        /// The fix runs on the UI thread and only the rescan moves to a worker. The page is rebuilt
        /// after the scan so it shows the new results, and then any non-null message from the fix
        /// appears as a warning.
        /// </summary>
        async void RunFix(AuditItem c)
        {
            busy = true;
            string msg = c.Fix();
            await Task.Run(() => State.Scan());
            busy = false;
            Win.Rebuild();
            if (msg != null) MessageBox.Show(msg, "Tachyon", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
