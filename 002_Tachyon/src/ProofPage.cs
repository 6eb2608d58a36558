/*
 * Runs a benchmark, stores the result and shows either one run or a baseline-versus-latest
 * comparison. Start switches the page to its running layout, then calls Bench.Run on a background
 * thread. Progress and the final result come back to the UI thread through Dispatcher.BeginInvoke,
 * into Show and Finish. Finish saves the run into Store.Data, keeps at most twenty runs without
 * dropping the baseline, and makes the run the baseline when none is set. Build rebuilds the whole
 * body from State.Latest and State.Baseline on every call, and QuickTest lets a caller await the
 * end of a quick run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon
{
    /// <summary>
    /// The whole point of the app: measure, change, measure again. This page runs the same
    /// suite before and after, and uses real variance rather than hope to decide what counts.
    /// </summary>
    public sealed class ProofPage : Page
    {
        /// <summary>
        /// True while a bench run is in progress; Controls reads it to choose between the progress
        /// view and the start buttons.
        /// </summary>
        bool running;
        /// <summary>
        /// Written on the UI thread by the Cancel button and read from the worker thread through
        /// the Cancelled delegate handed to Bench.Run.
        /// </summary>
        bool cancel;
        /// <summary>
        /// Message from the last failed or cancelled run; Build shows it until the next Start
        /// clears it.
        /// </summary>
        string error;
        /// <summary>
        /// Set only by QuickTest and completed by Finish, whether the run succeeded, failed or was
        /// cancelled.
        /// </summary>
        TaskCompletionSource<bool> done;

        /// <summary>
        /// These progress elements exist only after a Build made while running; Show writes to them
        /// and checks stepText for null first.
        /// </summary>
        TextBlock stepText;
        Border progressFill;
        Grid progressTrack;

        public ProofPage(MainWindow win) : base(win) { }

        /// <summary>
        /// Clears and recreates the whole body on every call, so lasting state has to live in the
        /// fields or in State and Store, not in the controls.
        /// </summary>
        public override void Build()
        {
            Body.Children.Clear();
            Header("Proof Lab", "Real measurements from this PC. Run it before and after a change. A result only counts when it's bigger than the normal run-to-run variation, so nothing here can be a placebo.");

            Body.Children.Add(Controls());

            if (error != null)
                Body.Children.Add(K.Margin(K.Text(error, 13.5, "Warn", true), 2, 12, 0, 0));

            var a = State.Latest;
            var b = State.Baseline;

            // With no runs yet, only the header, the controls and any error appear.
            if (a == null) return;

            // Finish makes the first saved run the baseline, so baseline and latest share an Id
            // until a second run exists; that case shows the single-run view.
            if (b != null && b.Id != a.Id)
                Comparison(b, a);
            else
                Single(a);
        }

        UIElement Controls()
        {
            var col = K.Col();
            if (running)
            {
                stepText = K.Bold("Starting", 14);
                // The fill starts at zero width, and Show widens it to a fraction of the track's
                // actual width.
                progressFill = new Border { Background = K.Br("Accent"), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
                progressTrack = new Grid { Height = 8, Margin = new Thickness(0, 10, 0, 12) };
                progressTrack.Children.Add(new Border { Background = K.Br("Well"), CornerRadius = new CornerRadius(4) });
                progressTrack.Children.Add(progressFill);

                col.Children.Add(stepText);
                col.Children.Add(progressTrack);

                var bottom = K.Columns("*", "auto");
                var hint = K.Text("Leave the PC alone until this finishes. Press Esc in the FPS test to stop it.", 13, "Text2");
                hint.VerticalAlignment = VerticalAlignment.Center;
                bottom.Children.Add(hint);
                // Only raises the flag; the run stops when Bench checks Cancelled, and a
                // BenchCancelled thrown from it becomes the cancelled message.
                bottom.Children.Add(K.Cell(K.Ghost("Cancel", null, () => { cancel = true; }), 1));
                col.Children.Add(bottom);
            }
            else
            {
                var row = K.Columns("*", "auto", "auto");
                var text = K.Col(
                    K.Bold(State.Latest == null ? "Run your baseline" : "Run it again", 15),
                    K.Margin(K.Text("Close other apps first. The full test takes about a minute and goes fullscreen for the FPS part.", 13.5, "Text2", true), 0, 3, 20, 0));
                row.Children.Add(text);

                // Quick test passes false for gpu and the full test passes true; the flag goes
                // straight into BenchOptions.Gpu.
                var quick = K.Ghost("Quick test", null, () => Start(false));
                quick.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(K.Cell(K.Margin(quick, 0, 0, 10, 0), 1));

                var run = K.Primary("Run full test", Glyph.Play, () => Start(true));
                run.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(K.Cell(run, 2));
                col.Children.Add(row);
            }
            return K.Card(col, 18);
        }

        /// <summary>
        /// Replaces done on each call and starts a quick run. The returned task completes with true
        /// when Finish runs, even if the test failed or was cancelled, so callers learn only that
        /// it ended.
        /// </summary>
        public Task QuickTest()
        {
            done = new TaskCompletionSource<bool>();
            Start(false);
            return done.Task;
        }

        void Start(bool gpu)
        {
            // The state is set and Build is called before the thread starts, so the progress
            // elements exist before the first Progress callback can reach Show.
            running = true;
            cancel = false;
            error = null;
            Build();

            // Captured on the UI thread because the worker may not touch WPF elements; every
            // update goes back through this dispatcher.
            var ui = Dispatcher;

            // Marked as a background thread so an unfinished run does not keep the process alive
            // after the window closes.
            new Thread(delegate ()
            {
                BenchRun run = null;
                string failure = null;
                try
                {
                    run = Bench.Run(new BenchOptions
                    {
                        Gpu = gpu,
                        Cancelled = delegate () { return cancel; },
                        Progress = delegate (string message, double fraction)
                        {
                            // BeginInvoke queues the update and returns at once, so the benchmark
                            // is not held up waiting for the UI.
                            ui.BeginInvoke(new Action(delegate () { Show(message, fraction); }));
                        }
                    });
                }
                catch (BenchCancelled)
                {
                    failure = "Test cancelled. Nothing was saved.";
                }
                catch (Exception x)
                {
                    failure = "The test stopped: " + x.Message;
                }

                // Queued behind the progress updates this thread has already posted, so Finish
                // comes after them; run stays null whenever a failure message is set.
                ui.BeginInvoke(new Action(delegate () { Finish(run, failure); }));
            }) { IsBackground = true }.Start();
        }

        void Show(string message, double fraction)
        {
            if (stepText == null) return;
            stepText.Text = message;
            // The fill width is the track's rendered width times fraction: a 600-pixel track at
            // 0.25 gives 150, and Math.Max keeps a negative fraction at zero.
            progressFill.Width = Math.Max(0, progressTrack.ActualWidth * fraction);
        }

        void Finish(BenchRun run, string failure)
        {
            running = false;
            error = failure;

            if (run != null)
            {
                // Records the tweaks active when the run ends, so Comparison can list what changed
                // between two runs.
                run.ActiveTweaks = State.ActiveIds;
                var data = Store.Data;
                data.Runs.Add(run);
                // Caps the history at twenty by deleting the earliest run that is not the
                // baseline. With 21 runs and the baseline at index 0, index 1 is removed, so the
                // baseline is not trimmed.
                while (data.Runs.Count > 20)
                    data.Runs.RemoveAt(data.Runs.FindIndex(delegate (BenchRun r) { return r.Id != data.BaselineId; }));
                // The first run saved while no baseline is set becomes the baseline.
                if (data.BaselineId == null) data.BaselineId = run.Id;
                Store.Save();
            }

            Win.Activate();
            Win.Rebuild();

            // Set only after QuickTest has been called; TrySetResult does nothing on a task that
            // is already complete.
            if (done != null) done.TrySetResult(true);
        }

        // ---- results -------------------------------------------------------

        static string Value(Metric m)
        {
            // Formats with the metric's own number of decimals plus its unit; a Value of 1234.5
            // with Decimals 1 gives 1,234.5 and then the unit under an English culture.
            return m.Value.ToString("N" + m.Decimals) + " " + m.Unit;
        }

        /// <summary>
        /// Counts the verdicts from Bench.Compare, then adds the tweak diff, an optional frame-time
        /// chart and a grouped table of every compared metric.
        /// </summary>
        void Comparison(BenchRun baseline, BenchRun latest)
        {
            var rows = Bench.Compare(baseline, latest);
            var better = rows.Count(delegate (Comparison r) { return r.Verdict == Verdict.Improved; });
            var worse = rows.Count(delegate (Comparison r) { return r.Verdict == Verdict.Worse; });
            // Everything that is neither Improved nor Worse counts as no measurable change.
            var same = rows.Count - better - worse;

            var counts = K.Columns("*", "14", "*", "14", "*");
            counts.Margin = new Thickness(0, 16, 0, 0);
            counts.Children.Add(K.Cell(Count(better, "Real improvements", "Good"), 0));
            counts.Children.Add(K.Cell(Count(same, "No measurable change", "Text2"), 2));
            counts.Children.Add(K.Cell(Count(worse, "Worse", worse > 0 ? "Bad" : "Text2"), 4));
            Body.Children.Add(counts);

            // A missing tweak list counts as empty. With baseline {a, b} and latest {b, c}, added
            // is {c} and removed is {a}.
            var added = (latest.ActiveTweaks ?? new List<string>()).Except(baseline.ActiveTweaks ?? new List<string>()).ToList();
            var removed = (baseline.ActiveTweaks ?? new List<string>()).Except(latest.ActiveTweaks ?? new List<string>()).ToList();
            if (added.Count + removed.Count > 0)
            {
                var parts = added.Select(delegate (string id) { return "+ " + TweakName(id); })
                    .Concat(removed.Select(delegate (string id) { return "- " + TweakName(id); }));
                Body.Children.Add(K.Margin(K.Text("Changed between these runs:  " + string.Join("   ", parts), 13.5, "Text2", true), 2, 14, 0, 0));
            }

            // The chart appears when either run has frame times; the run without them passes null
            // to the chart.
            if (latest.FrameTimes != null || baseline.FrameTimes != null)
            {
                var chart = new FrameChart { Baseline = baseline.FrameTimes, Latest = latest.FrameTimes, Height = 170 };
                var legend = K.Row(Dot("Violet"), K.Text("Baseline", 12.5, "Text2"),
                    K.Margin(Dot("Cyan"), 16, 0, 0, 0), K.Text("Latest", 12.5, "Text2"));
                var head = K.Columns("*", "auto");
                head.Children.Add(K.Bold("Frame time, CPU-limited scene", 14.5));
                head.Children.Add(K.Cell(legend, 1));
                var panel = K.Card(K.Col(head, K.Margin(chart, 0, 12, 0, 0)), 18);
                Body.Children.Add(K.Margin(panel, 0, 16, 0, 0));
            }

            var table = K.Col();
            // Groups follow the baseline metric's group in first-seen order, since GroupBy keeps
            // source order.
            foreach (var group in rows.GroupBy(delegate (Comparison r) { return r.Baseline.Group; }))
            {
                // The first heading gets no top margin; later ones get 16 to separate the groups.
                table.Children.Add(K.Margin(K.Eyebrow(group.Key, "Text3"), 0, table.Children.Count == 0 ? 0 : 16, 0, 6));
                foreach (var r in group)
                    table.Children.Add(ResultRow(r));
            }

            var heading = K.Columns("*", "auto");
            // When is stored as text and parsed with the current culture to build the heading.
            heading.Children.Add(K.Bold("Baseline from " + DateTime.Parse(baseline.When).ToString("MMM d, h:mm tt") + " against latest", 14.5));
            heading.Children.Add(K.Cell(K.Ghost("Use latest as baseline", null, delegate ()
            {
                // Only BaselineId moves; no runs are removed.
                Store.Data.BaselineId = latest.Id;
                Store.Save();
                Build();
            }), 1));

            Body.Children.Add(K.Margin(K.Card(K.Col(K.Margin(heading, 0, 0, 0, 14), table), 18), 0, 16, 0, 0));
        }

        /// <summary>
        /// Falls back to the raw id when no loaded tweak has that Id.
        /// </summary>
        static string TweakName(string id)
        {
            var t = State.Tweaks.FirstOrDefault(delegate (Tweak x) { return x.Id == id; });
            return t != null ? t.Title : id;
        }

        static FrameworkElement Dot(string color)
        {
            return new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = K.Br(color), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        }

        static UIElement Count(int n, string label, string color)
        {
            return K.Card(K.Col(K.Title(n.ToString(), 30), K.Text(label, 13, color)), 16);
        }

        static UIElement ResultRow(Comparison r)
        {
            var row = K.Columns("*", "130", "130", "80", "110");
            row.Margin = new Thickness(0, 5, 0, 5);

            row.Children.Add(K.Text(r.Baseline.Name, 13.5, "Text"));

            var before = K.Text(Value(r.Baseline), 13.5, "Text3");
            var after = K.Text(Value(r.Latest), 13.5, "Text");
            // Zero and positive changes get a plus sign: 3.456 shows as +3.5% and -2 as -2.0%.
            var change = K.Text((r.Percent >= 0 ? "+" : "") + r.Percent.ToString("0.0") + "%", 13.5, "Text2");

            row.Children.Add(K.Cell(before, 1));
            row.Children.Add(K.Cell(after, 2));
            row.Children.Add(K.Cell(change, 3));

            // Any verdict other than Improved or Worse shows as Within noise, in the neutral
            // color.
            var text = r.Verdict == Verdict.Improved ? "Improved" : r.Verdict == Verdict.Worse ? "Worse" : "Within noise";
            var color = r.Verdict == Verdict.Improved ? "Good" : r.Verdict == Verdict.Worse ? "Bad" : "Text3";
            var pill = K.Pill(text, color);
            pill.Margin = new Thickness(0);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(K.Cell(pill, 4));

            return row;
        }

        /// <summary>
        /// Lists every metric of one run by group, with its spread; this is the view shown before a
        /// second run exists.
        /// </summary>
        void Single(BenchRun run)
        {
            var list = K.Col();
            foreach (var group in run.Metrics.GroupBy(delegate (Metric m) { return m.Group; }))
            {
                list.Children.Add(K.Margin(K.Eyebrow(group.Key, "Text3"), 0, list.Children.Count == 0 ? 0 : 16, 0, 6));
                foreach (var m in group)
                {
                    var row = K.Columns("*", "150", "130");
                    row.Margin = new Thickness(0, 5, 0, 5);
                    row.Children.Add(K.Text(m.Name, 13.5, "Text"));
                    row.Children.Add(K.Cell(K.Bold(Value(m), 13.5), 1));
                    // The spread uses the same decimals as the value, so the two figures line up.
                    row.Children.Add(K.Cell(K.Text("Varied by " + m.Spread.ToString("N" + m.Decimals), 12.5, "Text3"), 2));
                    list.Children.Add(row);
                }
            }

            var when = DateTime.Parse(run.When).ToString("MMM d, h:mm tt");
            var note = K.Col(K.Bold("Baseline saved, " + when, 14.5),
                K.Margin(K.Text("Now apply your tweaks, restart if any ask for it, and run this again to see what really changed. The gray figures show how much each result moved between rounds.", 13.5, "Text2", true), 0, 3, 0, 14));

            Body.Children.Add(K.Margin(K.Card(K.Col(note, list), 18), 0, 16, 0, 0));

            // Notes are shown only for runs without a GPU result.
            if (run.Notes != null && !run.HasGpu)
                Body.Children.Add(K.Margin(K.Text(run.Notes, 13.5, "Warn", true), 2, 12, 0, 0));
        }
    }
}
