/*
 * Builds the overview dashboard from State each time Build runs. A hero card has a ring showing
 * how many usable tweaks are active and a button that reviews every ready tweak. Below it sit four
 * measured metrics from the latest baseline, or a prompt when there is none. The bottom row pairs
 * a short list of next actions with a hardware summary. Each Hero call creates a new Streaks
 * background, which the handlers registered in the constructor start and stop as the window is
 * activated, deactivated or the page unloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Tachyon
{
    /// <summary>
    ///     A centred ring with the active-tweak count inside, what's worth doing next beside it, and
    ///     which PC this is.
    /// </summary>
    public sealed class OverviewPage : Page
    {
        /// <summary>
        /// Replaced on every Hero call; the constructor's handlers always act on whichever instance
        /// is current.
        /// </summary>
        Streaks streaks;

        public OverviewPage(MainWindow win) : base(win)
        {
            // The null checks cover events arriving before Build has created any streaks.
            Unloaded += delegate { if (streaks != null) streaks.Stop(); };
            win.Deactivated += delegate { if (streaks != null) streaks.Stop(); };
            // IsLoaded keeps the animation stopped when the window regains focus while this page
            // is not shown.
            win.Activated += delegate { if (streaks != null && IsLoaded) streaks.Start(); };
        }

        public override void Build()
        {
            Body.Children.Clear();
            Body.Children.Add(Hero());
            Body.Children.Add(Metrics());

            // Three columns at 3:2 with a fixed 14 px gap in column 1; next moves go in column 0
            // and the PC summary in column 2.
            var bottom = K.Columns("3*", "14", "2*");
            bottom.Margin = new Thickness(0, 14, 0, 0);
            bottom.Children.Add(K.Cell(NextMoves(), 0));
            bottom.Children.Add(K.Cell(ThisPc(), 2));
            Body.Children.Add(bottom);
        }

        UIElement Hero()
        {
            var usable = State.Usable.Count;
            var active = State.Usable.Count(t => t.State == TweakState.Active);
            var ready = State.Ready.Count;
            // The zero check avoids dividing by zero when nothing is usable; e.g. 9 active of 12
            // usable gives 0.75.
            var fraction = usable == 0 ? 0 : (double)active / usable;

            var ring = new Ring { Width = 190, Height = 190 };
            // With motion on, the ring fills from 0 to the fraction over 1100 ms, the same
            // duration as the count-up below; otherwise it is set directly.
            if (K.Motion)
                ring.BeginAnimation(Ring.ValueProperty,
                    new DoubleAnimation(0, fraction, TimeSpan.FromMilliseconds(1100))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            else ring.Value = fraction;

            var count = K.Title("", 46);
            K.CountUp(count, active, "0", 1100);
            count.HorizontalAlignment = HorizontalAlignment.Center;
            var of = K.Text("of " + usable + " active", 13, "Text2");
            of.HorizontalAlignment = HorizontalAlignment.Center;
            var inside = K.Col(count, of);
            inside.VerticalAlignment = VerticalAlignment.Center;
            inside.Margin = new Thickness(0, 0, 0, 6);

            // Later children draw on top: glow, then ring, then the count. The -55 margin lets the
            // glow spread beyond the 190 px stage.
            var stage = new Grid { Width = 190, Height = 190 };
            var glow = K.Glow("Blue", 300, 0.22);
            glow.Margin = new Thickness(-55);
            stage.Children.Add(glow);
            stage.Children.Add(ring);
            stage.Children.Add(inside);

            // E.g. 1 gives "1 tweak is ready", 4 gives "4 tweaks are ready", and 0 switches to the
            // tuned message.
            var heading = ready > 0 ? (ready == 1 ? "1 tweak is ready" : ready + " tweaks are ready") : "This PC is tuned";
            var detail = ready == 0
                ? "Every recommended tweak that applies here is already active. Check Hardware Check and Proof Lab for what's left."
                : "Only tweaks with a documented effect that apply to this hardware. Each one is read back after it's set, and each one can be undone.";

            var title = K.Title(heading, 29);
            title.TextWrapping = TextWrapping.Wrap;
            var body = K.Text(detail, 14.5, "Text2", true);
            body.Margin = new Thickness(0, 8, 0, 18);
            body.MaxWidth = 560;
            body.HorizontalAlignment = HorizontalAlignment.Left;

            var optimize = K.Primary(ready == 0 ? "Nothing to apply" : "Optimize this PC", Glyph.Bolt,
                delegate { Win.ShowReview(State.Ready, new System.Collections.Generic.List<Tweak>()); });
            // With nothing ready the button stays visible but disabled, and it is wrapped in the
            // breathing effect only when something is ready.
            optimize.IsEnabled = ready > 0;
            var actions = K.Row(
                ready > 0 ? K.Breathe(optimize) : optimize,
                K.Margin(K.Ghost(State.Latest == null ? "Run a baseline" : "Open Proof Lab", Glyph.Flask, delegate { Win.Go("proof"); }), 12, 0, 0, 0));

            var text = K.Col(
                K.Margin(K.Eyebrow(State.Info.CpuName + "  /  " + GpuName(), "Sky"), 0, 0, 0, 8),
                title, body, actions);
            text.VerticalAlignment = VerticalAlignment.Center;

            var row = K.Columns("auto", "*");
            row.Children.Add(K.Margin(stage, 0, 0, 28, 0));
            row.Children.Add(K.Cell(text, 1));
            row.Margin = new Thickness(26, 20, 26, 20);

            // Streaks is added before the content row, so it renders behind the text and ring.
            streaks = new Streaks();
            var stack = new Grid();
            stack.Children.Add(streaks);
            stack.Children.Add(row);

            var card = new Border
            {
                Background = K.Br("HeroFill"), BorderBrush = K.Br("LineHi"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Child = stack
            };
            // The streaks sit behind the card's rounded corners, so they have to be clipped to them.
            stack.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                // The border is 1 px thick with a 14 px corner radius, so the inner edge that the
                // content meets has a 13 px radius.
                stack.Clip = new RectangleGeometry(new Rect(e.NewSize), 13, 13);
            };
            return card;
        }

        static string GpuName()
        {
            var g = State.Info.MainGpu;
            return g == null ? "No GPU found" : g.Name;
        }

        /// <summary>A thin, unboxed stat: a big number on the page, with a small unit beside it.</summary>
        UIElement Tile(string label, Metric m, string unit, string note)
        {
            // A dash stays as the placeholder when the baseline has no such metric; otherwise it
            // counts up using "N" plus the metric's decimals, e.g. 1 gives "N1".
            var value = K.Title("-", 25);
            if (m != null) K.CountUp(value, m.Value, "N" + m.Decimals, 1000);
            var line = K.Row(value, K.Margin(K.Text(unit, 13, "Text3"), 6, 11, 0, 0));
            return K.Card(K.Col(
                K.Text(label, 13, "Text2"),
                K.Margin(line, 0, 2, 0, 1),
                K.Text(note, 12, "Text3")), 14);
        }

        UIElement Metrics()
        {
            var b = State.Latest;
            // Without a baseline the tiles are replaced by a single prompt card linking to the
            // Proof Lab.
            if (b == null)
            {
                var empty = K.Columns("auto", "*", "auto");
                empty.Children.Add(K.Margin(K.Icon(Glyph.Flask, 20, "Sky"), 0, 0, 14, 0));
                var message = K.Col(K.Bold("No baseline yet", 14.5), K.Text("Measure this PC before changing anything, so you can prove what actually helped.", 13.5, "Text2"));
                message.VerticalAlignment = VerticalAlignment.Center;
                empty.Children.Add(K.Cell(message, 1));
                empty.Children.Add(K.Cell(K.Ghost("Open Proof Lab", null, delegate { Win.Go("proof"); }), 2));
                return K.Margin(K.Card(empty, 14), 0, 14, 0, 0);
            }

            // The stored timestamp string is parsed only so the 1% low tile can show it as "MMM
            // d".
            var when = DateTime.Parse(b.When);
            // Seven columns: tiles at 0, 2, 4 and 6 with 12 px gaps between them.
            var grid = K.Columns("*", "12", "*", "12", "*", "12", "*");
            grid.Margin = new Thickness(0, 14, 0, 0);
            grid.Children.Add(K.Cell(Tile("Frame rate", b.Get("cpuFps"), "FPS", "CPU-limited scene"), 0));
            grid.Children.Add(K.Cell(Tile("1% low", b.Get("cpuLow"), "FPS", "Last test " + when.ToString("MMM d")), 2));
            grid.Children.Add(K.Cell(Tile("Thread wake", b.Get("wake50"), "µs", "Typical"), 4));
            grid.Children.Add(K.Cell(Tile("Memory latency", b.Get("mem"), "ns", "Pointer chase"), 6));
            return grid;
        }

        UIElement NextMoves()
        {
            var stack = K.Col(K.Margin(K.Bold("Worth doing next", 15), 0, 0, 0, 8));

            // Failed checks come first, then warnings, capped at three rows in total.
            var issues = State.Checks
                .Where(c => c.Status == AuditStatus.Fail).Concat(State.Checks.Where(c => c.Status == AuditStatus.Warn))
                .Take(3).ToList();
            foreach (var c in issues)
                stack.Children.Add(Row(c.Status == AuditStatus.Fail ? Glyph.Error : Glyph.Warn,
                                       c.Status == AuditStatus.Fail ? "Bad" : "Warn",
                                       c.Title, c.Value, c.Bios ? "bios" : "hardware"));

            // Counts myths that can be fixed but have not been, shown as one row linking to the
            // graveyard page.
            int leftover = State.MythList.Count(m => m.CanFix && !m.Fixed);
            if (leftover > 0)
                stack.Children.Add(Row(Glyph.Grave, "Warn", leftover + (leftover == 1 ? " leftover tweak to review" : " leftover tweaks to review"), "Graveyard", "graveyard"));

            // The stack already holds the heading, so this allows up to five rows below it. E.g. 3
            // issues plus the leftover row gives 5 children and takes 1 tweak; with no issues it
            // takes 5. Tweaks are taken in ascending Impact value.
            foreach (var t in State.Ready.OrderBy(t => t.Impact).Take(5 - stack.Children.Count + 1))
                stack.Children.Add(Row(Glyph.Bolt, "Sky", t.Title, Words.Impact(t.Impact), Words.PageOf(t.Category)));

            // Only the heading present means no issue, leftover or ready tweak was added.
            if (stack.Children.Count == 1)
                stack.Children.Add(K.Text("Nothing is waiting. Your hardware checks pass and every recommended tweak is active.", 13.5, "Text2", true));

            return K.Card(stack, 18);
        }

        UIElement Row(string glyph, string color, string title, string detail, string page)
        {
            var line = K.Columns("28", "*", "auto");
            line.Children.Add(K.Icon(glyph, 15, color));
            line.Children.Add(K.Cell(K.Bold(title, 13.5), 1));
            var d = K.Text(detail, 12.5, "Text3"); d.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(K.Cell(d, 2));
            // The transparent background makes the whole row hit-testable, so clicks between the
            // texts still reach the handler.
            var wrap = new Border
            {
                Background = Brushes.Transparent, Padding = new Thickness(0, 7, 0, 7), Cursor = System.Windows.Input.Cursors.Hand,
                Child = line
            };
            // The page key is passed to Win.Go as given; check rows use "bios" or "hardware",
            // tweak rows use the page named for their category.
            wrap.MouseLeftButtonUp += delegate { Win.Go(page); };
            return wrap;
        }

        UIElement ThisPc()
        {
            var i = State.Info;
            var stack = K.Col(K.Margin(K.Bold("This PC", 15), 0, 0, 0, 10));
            // Hybrid CPUs show separate P and E counts; the others show total cores and threads.
            string cores = i.Hybrid ? (i.PCores + " P + " + i.ECores + " E threads") : (i.Cores + " cores, " + i.Threads + " threads");
            stack.Children.Add(Spec("Processor", i.CpuName, cores));
            var gpu = i.MainGpu;
            if (gpu != null) stack.Children.Add(Spec("Graphics", gpu.Name, gpu.Vendor + " driver " + gpu.Driver));
            // Shifting by 30 gives whole gibibytes with the remainder dropped, e.g. 17179869184
            // bytes shows as 16 GB. The speed comes from the first module only: its configured
            // rate if above zero, else its rated one.
            if (i.Sticks.Count > 0) stack.Children.Add(Spec("Memory", (i.RamBytes >> 30) + " GB",
                i.Sticks.Count + (i.Sticks.Count == 1 ? " module" : " modules") + " at " + (i.Sticks[0].Configured > 0 ? i.Sticks[0].Configured : i.Sticks[0].Rated) + " MT/s"));
            // Uses the primary display if one is flagged, otherwise the first listed; no row
            // appears when the list is empty.
            var screen = i.Displays.FirstOrDefault(x => x.Primary) ?? i.Displays.FirstOrDefault();
            if (screen != null) stack.Children.Add(Spec("Display", screen.Width + " x " + screen.Height + " at " + screen.Hz + " Hz",
                i.Displays.Count > 1 ? i.Displays.Count + " monitors" : "Primary monitor"));
            stack.Children.Add(Spec("Windows", i.Os, "Build " + i.OsBuild));
            return K.Card(stack, 18);
        }

        static UIElement Spec(string label, string value, string detail)
        {
            // Each spec stacks label, value and detail with 8 px of space below.
            return K.Margin(K.Col(K.Text(label, 12, "Text3"), K.Bold(value, 13.5), K.Text(detail, 12.5, "Text2")), 0, 0, 0, 8);
        }
    }
}
