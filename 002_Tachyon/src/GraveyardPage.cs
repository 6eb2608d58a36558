using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon
{
    /// <summary>
    /// Every common "gaming tweak" that can't show a benchmark, with its verdict and the reason,
    /// what was found on this PC, and a reset where one exists.
    /// </summary>
    public sealed class GraveyardPage : Page
    {
        public GraveyardPage(MainWindow win) : base(win) { }

        public override void Build()
        {
            Body.Children.Clear();
            // Rendered from the entries as the last scan left them: Myths.Refresh runs WMI and
            // bcdedit, which must not happen on the UI thread.
            var list = State.MythList;
            // Counted as the rows below show them: found and not reset, and of those the ones with a reset.
            int found = list.Count(m => m.Found != null && !m.Fixed);
            int left = list.Count(m => m.CanFix && !m.Fixed);
            Header("Graveyard",
                "Popular tweaks that were left out, and why. " + (found == 0
                    ? "None of them is set on this PC."
                    : found + (found == 1 ? " of them is" : " of them are") + " set on this PC" + (left == 0 ? "."
                    : left == found ? " and can be reset to the Windows default."
                    : ", " + left + " of which can be reset to the Windows default.")));
            foreach (var m in list) Body.Children.Add(Row(m));
        }

        UIElement Row(Myth m)
        {
            var title = K.Bold(m.Claim, 14.5);
            title.Margin = new Thickness(0, 0, 8, 3);
            var tags = K.Wrap(title, K.Pill(m.Verdict, Tone(m.Verdict)));
            if (m.Repair != null && m.Repair.Reboot && !m.Fixed) tags.Children.Add(K.Pill("Restart", "Text3"));
            var text = K.Col(tags, K.Text(m.Why, 13, "Text2", true));

            // The reset is shown ahead of Found, because Found is not read again after a reset.
            string status = null, tone = "Text3";
            if (m.Fixed) { status = "Reset to the Windows default by Tachyon."; tone = "Good"; }
            else if (m.Found != null) { status = "Found on this PC: " + m.Found; tone = "Warn"; }
            else if (m.Stored) status = "Not found on this PC.";
            if (status != null) text.Children.Add(K.Margin(K.Text(status, 12.5, tone, true), 0, 5, 0, 0));

            Button action = null;
            if (m.Fixed)
                action = K.Ghost("Undo", Glyph.Undo, () => Win.ShowReview(new List<Tweak>(), new List<Tweak> { m.Repair }));
            else if (m.CanFix)
                action = K.Primary("Reset", Glyph.Refresh, () => Win.ShowReview(new List<Tweak> { m.Repair }, new List<Tweak>()));
            else if (m.Page != null && m.Found != null)
                action = K.Ghost("Open " + (m.Page == "bios" ? "BIOS" : "Startup"), null, () => Win.Go(m.Page));

            var line = K.Columns("*", "auto");
            line.Children.Add(text);
            if (action != null)
            {
                action.VerticalAlignment = VerticalAlignment.Center;
                action.Margin = new Thickness(16, 0, 0, 0);
                line.Children.Add(K.Cell(action, 1));
            }
            var card = K.Card(line, 16);
            card.Margin = new Thickness(0, 0, 0, 10);
            return card;
        }

        static string Tone(string verdict)
        {
            switch (verdict)
            {
                case Myths.Harmful: return "Bad";
                case Myths.NotWorthIt: return "Warn";
                default: return "Sky";
            }
        }
    }
}
