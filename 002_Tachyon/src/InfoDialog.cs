/*
 * Builds a read-only details card, either for a tweak or for an item described by a title,
 * summary, trade-off and path list. Both constructors add rows to the shared body panel, partly
 * through Section, and each must call Finish last. Finish adds the Close button at the bottom,
 * wraps the body in a scroll viewer, and puts the card in this grid. Close calls the window's
 * CloseOverlay, which removes the dialog and rebuilds the current page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon
{
    /// <summary>
    /// The details behind a card: what it does, what it costs and exactly what it changes. Read
    /// only; the switch on the card is what applies it.
    /// </summary>
    public sealed class InfoDialog : Grid
    {
        /// <summary>
        /// Whichever constructor runs fills this panel; anything added after Finish would appear
        /// below the Close button.
        /// </summary>
        readonly StackPanel body = K.Col();

        public InfoDialog(MainWindow win, Tweak t)
        {
            // The same risk words and colours as the card.
            string risk = t.Risk == Risk.None ? "Safe" : t.Risk == Risk.Moderate ? "Caution" : "Trade-off";
            // Risk.None maps to Good, Moderate to Warn, and any other level to Bad, so each colour
            // matches its word on the line above.
            string color = t.Risk == Risk.None ? "Good" : t.Risk == Risk.Moderate ? "Warn" : "Bad";
            var tags = K.Wrap(K.Pill(risk, color), K.Pill(Words.Impact(t.Impact), Words.ImpactColor(t.Impact)));
            if (t.Reboot) tags.Children.Add(K.Pill("Restart", "Text3"));
            // Partial is the only tweak state that gets a tag here.
            if (t.State == TweakState.Partial) tags.Children.Add(K.Pill("Partly set", "Warn"));
            body.Children.Add(K.Title(t.Title, 22));
            body.Children.Add(K.Margin(tags, 0, 8, 0, 8));

            // Blocked and Caution notes go above the sections, each in its own colour, only when
            // set.
            if (t.Blocked != null) body.Children.Add(K.Margin(K.Text(t.Blocked, 13.5, "Text3", true), 0, 0, 0, 10));
            if (t.Caution != null) body.Children.Add(K.Margin(K.Text(t.Caution, 13.5, "Warn", true), 0, 0, 0, 10));
            Section("What it does", t.Summary);
            Section("What you gain", t.Effect);
            Section("Trade-off", t.TradeOff);

            if (t.Ops.Count > 0)
            {
                body.Children.Add(K.Margin(K.Eyebrow("What it changes", "Text3"), 0, 4, 0, 6));
                // One code line per op, in the words its Describe method gives.
                foreach (var op in t.Ops) body.Children.Add(K.Margin(K.Code(op.Describe()), 0, 0, 0, 2));
            }
            if (t.Ours)
                body.Children.Add(K.Margin(K.Text("Changed by Tachyon. Undo puts back the value from before.", 13, "Good", true), 0, 10, 0, 0));
            if (t.SourceUrl != null)
                body.Children.Add(K.Margin(K.Link(t.SourceName ?? t.SourceUrl, () => Sys.OpenUrl(t.SourceUrl)), 0, 10, 0, 0));
            Finish(win);
        }

        public InfoDialog(MainWindow win, string title, string summary, string tradeOff, List<string> paths)
        {
            body.Children.Add(K.Margin(K.Title(title, 22), 0, 0, 0, 10));
            Section("What it is", summary);
            Section("Trade-off", tradeOff);
            // Items cleared through Windows itself (the Recycle Bin, the update cache) have no
            // folder list.
            if (paths.Count > 0)
            {
                body.Children.Add(K.Margin(K.Eyebrow("What this removes", "Text3"), 0, 4, 0, 6));
                foreach (var p in paths) body.Children.Add(K.Margin(K.Code(p), 0, 0, 0, 2));
            }
            Finish(win);
        }

        void Section(string label, string text)
        {
            // Null or empty text skips both the heading and the paragraph, so an unset field
            // leaves no bare label.
            if (string.IsNullOrEmpty(text)) return;
            body.Children.Add(K.Eyebrow(label, "Text3"));
            body.Children.Add(K.Margin(K.Text(text, 14, "Text2", true), 0, 3, 0, 12));
        }

        void Finish(MainWindow win)
        {
            // CloseOverlay returns at once when the overlay is already empty.
            var close = K.Ghost("Close", null, win.CloseOverlay);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 16, 0, 0);
            body.Children.Add(close);

            // Disabling horizontal scrolling makes text wrap to the card's width, and the 660 cap
            // keeps long details scrolling inside the card.
            var scroll = new ScrollViewer
            {
                Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 660
            };
            Border card = K.Card(scroll, 24);
            card.Width = 600;
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Center;
            card.Background = K.Br("Well");
            card.BorderBrush = K.Br("LineHi");
            Children.Add(card);
        }
    }
}
