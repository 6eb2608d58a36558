/*
 * Scans for cleanable items on a background task, lets the user pick which ones to clear, and runs
 * the deletion behind a confirmation overlay. CleanerPage keeps its scan result in items, where
 * null means not yet scanned or a rescan was requested. The scanning flag stops Build from
 * starting a second scan while one is running. Clean selected hands CleanDialog the chosen
 * non-empty items; the dialog shows a plan, runs Cleaner.Clean for each item off the UI thread,
 * then reports, and its Done button calls Rescan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Tachyon
{
    public sealed class CleanerPage : Page
    {
        private List<CleanItem> items;
        private bool scanning;

        public CleanerPage(MainWindow win) : base(win) { }

        /// <summary>
        /// Converts bytes to binary megabytes of 1,048,576 bytes each and picks a format:
        /// 5,368,709,120 bytes is 5120 MB and shows as 5.0 GB, 15 MB shows as 15 MB, and anything
        /// under 10 MB keeps one decimal, so 0 shows as 0.0 MB. Formatting follows the current
        /// culture.
        /// </summary>
        public static string Size(long bytes)
        {
            double mb = bytes / 1048576.0;
            if (mb >= 1024) return (mb / 1024).ToString("0.0") + " GB";
            if (mb >= 10) return mb.ToString("0") + " MB";
            return mb.ToString("0.0") + " MB";
        }

        public override void Build()
        {
            Body.Children.Clear();
            // Scan is async void and returns at its first await, so Build carries on and draws the
            // scanning placeholder; Scan calls Win.Rebuild once items is filled.
            if (items == null && !scanning) Scan();

            UIElement action = null;
            if (items != null)
            {
                // Clearing items while scanning is false makes the next Build start a new scan.
                var scan = K.Ghost("Scan again", Glyph.Refresh, delegate { items = null; Win.Rebuild(); });
                scan.Padding = new Thickness(13, 8, 13, 8);
                scan.FontSize = 13;
                action = scan;
            }

            Header("System Cleaner",
                "Frees disk space and shows exactly what it found. It won't raise your FPS, and it never deletes the shader caches that stop stutter.", action);

            if (items == null)
            {
                Body.Children.Add(K.Card(K.Text("Scanning your drive. Nothing is deleted.", 14, "Text2", false), 16));
                return;
            }

            Body.Children.Add(Totals());

            var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 14, 0, 0) };
            foreach (var i in items) grid.Children.Add(Card(i));
            Body.Children.Add(grid);

            // Lists what is never touched, so nobody has to wonder what is being deleted.
            var never = K.Text(
                "Shader caches, Prefetch, saved passwords, cookies, browsing history, " +
                "game files, saves, Documents, Downloads, and anything less than a day " +
                "old in temp folders. Folder links are never followed.", 13.5, "Text2", true);
            Body.Children.Add(K.Margin(K.Card(K.Col(
                K.Bold("Never touched", 14, "Text"),
                K.Margin(never, top: 4)), 16), top: 4, right: 10));
        }

        private async void Scan()
        {
            scanning = true;
            // Building the item list and scanning each item's size both run on a worker thread;
            // items is assigned after the await, back on the calling context.
            items = await Task.Run(delegate
            {
                var list = Cleaner.Build();
                foreach (var i in list) Cleaner.Scan(i);
                return list;
            });
            scanning = false;
            Win.Rebuild();
        }

        private UIElement Totals()
        {
            // Only selected items count toward this total and toward enabling the clean button.
            long total = items.Where(i => i.Selected).Sum(i => i.Bytes);
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            // Free space is measured on the drive that holds the system directory. Shifting by 30
            // below turns bytes into whole gibibytes, truncated, so 50.5 GiB free shows as 50 GB.
            // At exactly 20% free, for example 100 of 500 GB, the first message is chosen.
            double pct = 100.0 * drive.AvailableFreeSpace / drive.TotalSize;

            // For an SSD the sensible advice is never "clean it because it's full". 15 to 25%
            // free is normal and healthy on a modern drive, so say that and move on.
            string context = pct >= 20
                ? (drive.AvailableFreeSpace >> 30) + " GB free. You have plenty of room, so cleaning won't change how your PC performs."
                : (drive.AvailableFreeSpace >> 30) + " GB free, which is " + pct.ToString("0") + "% of your drive. Keeping 10 to 20% free helps SSDs stay fast.";

            var left = K.Col(
                K.Title(Size(total), 28),
                K.Margin(K.Text("selected to clean", 13.5, "Text2", false), top: 1, bottom: 4),
                K.Text(context, 13, "Text3", true));

            // The dialog receives only selected items with Bytes above zero, so it never lists an
            // empty item; the button is disabled while the selected total is zero.
            var btn = K.Primary("Clean selected", "\uE74D",
                delegate { Win.ShowOverlay(new CleanDialog(Win, this, items.Where(i => i.Selected && i.Bytes > 0).ToList())); });
            btn.IsEnabled = total > 0;
            btn.VerticalAlignment = VerticalAlignment.Center;

            var grid = K.Columns("*", "auto");
            grid.Children.Add(left);
            grid.Children.Add(K.Cell(btn, 1));
            return K.Margin(K.Card(grid, 18), right: 10);
        }

        private UIElement Card(CleanItem i)
        {
            // The switch starts on only when the item is both selected and non-empty, and it is
            // disabled when the scan found nothing, so an empty item can't be toggled.
            var sw = new ToggleButton { Style = K.St("Switch"), IsChecked = i.Selected && i.Bytes > 0, IsEnabled = i.Bytes > 0,
                VerticalAlignment = VerticalAlignment.Center };
            sw.Click += async delegate
            {
                // The rebuild after the toggle redraws the page so Totals reflects the new
                // selection; it first awaits Words.LetSlideFinish with a freshly started
                // stopwatch.
                i.Selected = sw.IsChecked == true;
                await Words.LetSlideFinish(Stopwatch.StartNew());
                Win.Rebuild();
            };

            var title = K.Bold(i.Title, 14, "Text");
            title.Margin = new Thickness(0, 0, 8, 3);

            var badges = K.Wrap(title,
                K.Pill(i.Caution ? "Caution" : "Safe", i.Caution ? "Warn" : "Good"),
                K.Pill(i.Bytes > 0 ? Size(i.Bytes) : "Nothing found", i.Bytes > 0 ? "Sky" : "Text3"));

            var text = K.Col(badges, K.Text(i.Summary, 12.5, "Text2", true));
            if (i.Note != null) text.Children.Add(K.Margin(K.Text(i.Note, 12, "Warn", true), top: 3));

            var paths = i.Roots.Select(r => r.Path).Concat(i.ExactFiles).ToList();
            var info = K.Mini(Glyph.Info, delegate { Win.ShowOverlay(new InfoDialog(Win, i.Title, i.Summary, i.TradeOff, paths)); });
            info.ToolTip = "What this removes";
            info.VerticalAlignment = VerticalAlignment.Center;
            info.Margin = new Thickness(8, 0, 6, 0);

            var grid = K.Columns("*", "auto", "auto");
            grid.Children.Add(text);
            grid.Children.Add(K.Cell(info, 1));
            grid.Children.Add(K.Cell(sw, 2));

            var card = K.Card(grid, 14);
            card.Margin = new Thickness(0, 0, 10, 10);
            if (i.Caution) card.BorderBrush = new SolidColorBrush(K.Soft("Warn", 90));
            return K.Lift(card);
        }

        /// <summary>
        /// Only clears the cached scan and does not rebuild, so the new scan starts on the next
        /// Build.
        /// </summary>
        public void Rescan() { items = null; }
    }

    // ----------------------------------------------------------------
    // Confirmation is a separate step on purpose. "Delete 11 GB" should be read, not
    // skipped past.

    public sealed class CleanDialog : Grid
    {
        private readonly MainWindow win;
        private readonly CleanerPage page;
        private readonly List<CleanItem> items;
        /// <summary>
        /// Holds the dialog's whole content, which is cleared and refilled for each stage: plan,
        /// progress, then results.
        /// </summary>
        private readonly StackPanel body = new StackPanel();
        /// <summary>
        /// Completed in Report through TrySetResult, so Finished completes only once the results
        /// are on screen, and a second completion attempt is ignored.
        /// </summary>
        private readonly TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>();

        public CleanDialog(MainWindow win, CleanerPage page, List<CleanItem> items)
        {
            this.win = win; this.page = page; this.items = items;

            var scroll = new ScrollViewer { Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 640 };

            var card = K.Card(scroll, 24);
            card.Width = 600;
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Center;
            card.Background = K.Br("Well");
            card.BorderBrush = K.Br("LineHi");
            Children.Add(card);

            Plan();
        }

        // Completes once the results are shown.
        public Task Finished { get { return finished.Task; } }

        /// <summary>
        /// Starts the same cleaning run as the Delete button.
        /// </summary>
        public void Confirm() { Run(); }

        private void Plan()
        {
            // The sum of scanned sizes, also shown on the Delete button; Cancel closes the overlay
            // without deleting anything.
            long total = items.Sum(i => i.Bytes);
            body.Children.Add(K.Title("Clean " + CleanerPage.Size(total) + "?", 23));
            body.Children.Add(K.Margin(K.Text("This permanently deletes these files. Unlike a " +
                "tweak, it can't be undone.", 14, "Warn", true), top: 4, bottom: 14));

            foreach (var i in items) Row(i.Title, CleanerPage.Size(i.Bytes));

            var actions = K.Row(K.Ghost("Cancel", null, win.CloseOverlay),
                K.Margin(K.Primary("Delete " + CleanerPage.Size(total), "\uE74D", Run), left: 10));
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(actions);
        }

        private void Row(string title, string size)
        {
            var grid = K.Columns("*", "auto");
            grid.Children.Add(K.Text(title, 14, "Text", false));
            grid.Children.Add(K.Cell(K.Bold(size, 13.5, "Text"), 1));
            grid.Margin = new Thickness(0, 3, 0, 3);
            body.Children.Add(grid);
        }

        private async void Run()
        {
            body.Children.Clear();
            body.Children.Add(K.Title("Cleaning", 23));
            var status = K.Text("Starting", 14, "Text2", false);
            status.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(status);

            // The dispatcher is captured because status is a UI element and may only be changed on
            // its own thread; BeginInvoke queues each update without waiting, so the text can lag
            // behind the loop.
            var ui = Dispatcher;
            var results = new List<CleanResult>();

            await Task.Run(delegate
            {
                // One Guard.Arm() scope covers every item and is disposed when the loop ends.
                using (Guard.Arm())
                {
                    foreach (var i in items)
                    {
                        string name = i.Title;
                        ui.BeginInvoke(new Action(delegate { status.Text = "Cleaning " + name; }));
                        // A failing item is recorded with its exception message instead of
                        // stopping the run, so the remaining items are still cleaned. The results
                        // list is filled only on the worker and is read only after the await.
                        try { results.Add(Cleaner.Clean(i)); }
                        catch (Exception ex) { results.Add(new CleanResult { Item = i, Error = ex.Message }); }
                    }
                }
            });

            Report(results);
        }

        private void Report(List<CleanResult> results)
        {
            body.Children.Clear();
            long freed = results.Sum(r => r.Freed);
            int skipped = results.Sum(r => r.Skipped);

            body.Children.Add(K.Title("Freed " + CleanerPage.Size(freed), 23));

            // "Freed 0 bytes" gets read as failure. On a clean machine it usually isn't.
            // A failed item is listed below, so the summary never claims that everything went.
            string note = skipped > 0
                ? skipped + (skipped == 1 ? " file was" : " files were") + " in use and left alone. That's normal."
                : results.Any(r => r.Error != null) ? "Some items couldn't be cleaned. They are listed below."
                : "Every selected file was removed.";
            // Skipped files take precedence in the note even when some items failed. The failure
            // note appears only when nothing was skipped, and the all-removed note only when there
            // were neither. With one skipped file the note reads "1 file was in use and left
            // alone".
            body.Children.Add(K.Margin(K.Text(note, 14, "Text2", true), top: 4, bottom: 14));

            // Each item gets a row showing Failed or its freed size, and the failures are then
            // repeated below with their error text.
            foreach (var r in results)
                Row(r.Item.Title, r.Error != null ? "Failed" : CleanerPage.Size(r.Freed));

            foreach (var r in results.Where(x => x.Error != null))
                body.Children.Add(K.Margin(K.Text(r.Item.Title + ": " + r.Error, 13, "Bad", true), top: 6));

            // Done marks the page for a rescan before closing, so the next Build scans the drive
            // again.
            var done = K.Primary("Done", null, delegate { page.Rescan(); win.CloseOverlay(); });
            done.HorizontalAlignment = HorizontalAlignment.Right;
            done.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(done);
            finished.TrySetResult(true);
        }
    }
}
