/*
 * Builds the page for one tweak category: a header with an optional bulk button, optional
 * caller-supplied elements above and below, and a two-column grid with one card and switch per
 * visible tweak. Cards read each tweak's state only when they are created, so the page reflects a
 * change only after Build runs again. A switch click either opens the review screen or runs the
 * engine on a worker thread. It then shows a toast, stores the tweak id in flash and asks the
 * window to rebuild. The next card built for that id consumes flash and plays a highlight once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Tachyon
{
    /// <summary>
    ///     One switch per tweak, in two columns. The switch is the whole interaction: it applies the
    ///     tweak, reads it back, and the toast under the grid says whether that worked.
    /// </summary>
    public sealed class CategoryPage : Page
    {
        readonly string category;
        readonly string title, subtitle;
        readonly UIElement top, bottom;
        /// <summary>
        /// Id of the tweak whose last flip succeeded; Flip sets it just before Win.Rebuild, and the
        /// first Card built for that id clears it, so the highlight plays a single time. Null means
        /// no card flashes.
        /// </summary>
        string flash;

        public CategoryPage(MainWindow win, string category, string title, string subtitle, UIElement top = null, UIElement bottom = null) : base(win)
        {
            this.category = category;
            this.title = title;
            this.subtitle = subtitle;
            this.top = top;
            this.bottom = bottom;
        }

        public override void Build()
        {
            // Clearing first lets Build be called repeatedly without stacking duplicate content.
            Body.Children.Clear();

            // Only this category's ready tweaks count, e.g. three ready gives "Turn on 3
            // recommended"; with none the header gets no button. The second list passed to
            // ShowReview is empty because nothing is being turned off.
            var ready = State.Ready.Where(t => t.Category == category).ToList();
            UIElement head = null;
            if (ready.Count > 0)
            {
                var btn = K.Ghost("Turn on " + ready.Count + " recommended", Glyph.Check,
                    delegate { Win.ShowReview(ready, new System.Collections.Generic.List<Tweak>()); });
                btn.Padding = new Thickness(14, 8, 14, 8);
                btn.FontSize = 13;
                head = btn;
            }
            Header(title, subtitle, head);

            if (top != null) Body.Children.Add(top);

            var grid = new UniformGrid { Columns = 2 };
            // The grid lists every visible tweak in the category, not just the ready ones, so
            // blocked, partial and already active tweaks get cards too.
            foreach (var t in State.Visible.Where(t => t.Category == category))
                grid.Children.Add(Card(t));
            Body.Children.Add(grid);
            if (bottom != null) Body.Children.Add(bottom);

            // Two tweaks on a whole page only looks finished if someone says why.
            if (category == Cat.Network)
            {
                var why = K.Text("Most network tweaks online are placebos. Your ping is set by the route to the server, so nothing on your PC can take off whole milliseconds. These two remove tiny real delays. A wired connection, covered in Hardware Check, is the biggest real fix.", 13.5, "Text2", true);
                var link = K.Link("See what was rejected in the Graveyard", delegate { Win.Go("graveyard"); });
                Body.Children.Add(K.Margin(K.Card(K.Col(K.Bold("Why there are only two", 14), K.Margin(why, 0, 4, 0, 8), link), 16), 0, 4, 10, 0));
            }
        }

        /// <summary>
        /// A switch is disabled when the tweak is blocked or its state is unknown. An Absent tweak
        /// is enabled only if Ours or CanTurnOff holds, e.g. Absent with both false returns false;
        /// any other known state is enabled.
        /// </summary>
        static bool CanToggle(Tweak t)
        {
            if (t.Blocked != null || t.State == TweakState.Unknown) return false;
            return t.State != TweakState.Absent || t.Ours || t.CanTurnOff;
        }

        async void Flip(Tweak t, ToggleButton sw)
        {
            // By the time Click fires, the ToggleButton has already flipped IsChecked, so this is
            // the state the user is asking for.
            bool on = sw.IsChecked == true;

            // Intrusive tweaks get a plain-English review page instead of flipping straight away.
            if (t.NeedsConfirm)
            {
                // The switch is put back because nothing has changed yet; the review screen gets
                // the tweak in its first list when turning on, or its second list when turning
                // off.
                sw.IsChecked = !on;
                Win.ShowReview(on ? new System.Collections.Generic.List<Tweak> { t } : new System.Collections.Generic.List<Tweak>(),
                               on ? new System.Collections.Generic.List<Tweak>() : new System.Collections.Generic.List<Tweak> { t });
                return;
            }

            // Disabled while the engine runs, so a second click cannot start an overlapping apply
            // or revert on the same tweak.
            sw.IsEnabled = false;
            var shown = Stopwatch.StartNew();
            // Task.Run keeps the engine work off the UI thread; the await resumes on it, so the
            // toast and rebuild below touch the UI safely.
            ApplyResult r = await Task.Run(() => on ? Engine.TurnOn(t) : Engine.Revert(t));
            // The stopwatch started before the work is handed over, so the wait can take into
            // account the time the work already used.
            await Words.LetSlideFinish(shown);

            // On success the message reads like "Title is on. Verified. Restart to finish."; on
            // failure the engine's own message is shown, and r.Ok picks the toast style.
            Win.Toast(r.Ok
                ? t.Title + (on ? " is on" : " is off") + ". Verified." + (t.Reboot ? " Restart to finish." : "")
                : r.Message, r.Ok);
            flash = r.Ok ? t.Id : null;
            Win.Rebuild();
        }

        UIElement Card(Tweak t)
        {
            var sw = new ToggleButton
            {
                Style = K.St("Switch"), IsChecked = t.State == TweakState.Active,
                IsEnabled = CanToggle(t), VerticalAlignment = VerticalAlignment.Center
            };
            sw.Click += delegate { Flip(t, sw); };

            // None maps to Safe/Good, Moderate to Caution/Warn, and every other risk level to
            // Trade-off/Bad; a blocked tweak overrides both with Not available in a muted colour.
            string risk  = t.Risk == Risk.None ? "Safe" : t.Risk == Risk.Moderate ? "Caution" : "Trade-off";
            string color = t.Risk == Risk.None ? "Good" : t.Risk == Risk.Moderate ? "Warn" : "Bad";
            if (t.Blocked != null) { risk = "Not available"; color = "Text3"; }

            var title = K.Bold(t.Title, 14);
            title.Margin = new Thickness(0, 0, 8, 3);
            var tags = K.Wrap(title, K.Pill(risk, color), K.Pill(Words.Impact(t.Impact), Words.ImpactColor(t.Impact)));
            if (t.State == TweakState.Partial) tags.Children.Add(K.Pill("Partly set", "Warn"));
            if (t.Reboot) tags.Children.Add(K.Pill("Restart", "Text3"));

            // A blocked tweak shows its block reason in place of the summary, in the muted colour.
            var text = K.Col(tags, K.Text(t.Blocked ?? t.Summary, 12.5, t.Blocked != null ? "Text3" : "Text2", true));
            if (t.Caution != null)
                text.Children.Add(K.Margin(K.Text("Check details before using this on this PC.", 12, "Warn", true), 0, 3, 0, 0));

            // Three columns: the text takes the remaining width, the info button and switch size
            // to content.
            var line = K.Columns("*", "auto", "auto");
            line.Children.Add(text);

            var info = K.Mini(Glyph.Info, delegate { Win.ShowOverlay(new InfoDialog(Win, t)); });
            info.VerticalAlignment = VerticalAlignment.Center;
            info.Margin = new Thickness(8, 0, 6, 0);
            line.Children.Add(K.Cell(info, 1));

            line.Children.Add(K.Cell(sw, 2));

            var wrap = K.Card(line, 14);
            wrap.Margin = new Thickness(0, 0, 10, 10);
            // Only unblocked Moderate or Intrusive tweaks get a tinted border, and only unblocked
            // cards get the lift effect.
            if (t.Blocked == null && t.Risk == Risk.Moderate) wrap.BorderBrush = new SolidColorBrush(K.Soft("Warn", 90));
            if (t.Blocked == null && t.Risk == Risk.Intrusive) wrap.BorderBrush = new SolidColorBrush(K.Soft("Bad", 90));
            if (t.Blocked == null) K.Lift(wrap);

            // Clearing flash here means a later rebuild without a new flip will not replay the
            // highlight.
            if (flash == t.Id) { flash = null; K.Flash(wrap, "Good"); }
            return wrap;
        }
    }
}
