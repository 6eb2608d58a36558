/*
 * Lists the apps set to launch at sign-in and, below them, scheduled tasks that start at sign-in,
 * each as a two-column grid of cards with an on/off switch. Both lists are read again on every
 * Build. Flipping a switch writes the new state through Startup.Set or LogonTasks.Set, reports the
 * outcome in a toast, waits on Words.LetSlideFinish and then rebuilds the window, so every card
 * shows the state read back and not just the switch that was clicked.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Tachyon
{
    public sealed class StartupPage : Page
    {
        public StartupPage(MainWindow win) : base(win) { }

        public override void Build()
        {
            Body.Children.Clear();
            var items = Startup.Read();
            int on = items.Count(i => i.Enabled);
            // Memory counts only enabled apps, and the sentence about it is dropped when the total
            // is under 1 MB.
            double inUseMb = items.Where(i => i.Enabled).Sum(i => i.RunningMb);
            Header("Startup",
                on + " of " + items.Count + " apps launch when you sign in." +
                (inUseMb >= 1 ? " Together they're using " + Size(inUseMb) + " right now." : "") +
                " Turning one off here is the same as Task Manager's Startup tab, and you can still open the app yourself.");

            if (items.Count == 0)
            {
                Body.Children.Add(K.Card(K.Text("No startup apps found.", 14, "Text2")));
            }
            else
            {
                var grid = new UniformGrid { Columns = 2 };
                foreach (var item in items) grid.Children.Add(Card(item));
                Body.Children.Add(grid);
            }

            var tasks = LogonTasks.Read();
            // With no logon tasks the page ends here, so the section heading and its explanation
            // are skipped too.
            if (tasks.Count == 0) return;

            Body.Children.Add(K.Margin(K.Eyebrow("Scheduled tasks at sign-in", "Text3"), 2, 14, 0, 4));
            Body.Children.Add(K.Margin(K.Text(
                "Apps can also start through Task Scheduler, where Task Manager's Startup tab can't see them. " +
                "Windows' own tasks aren't shown. Turning one off takes effect at your next sign-in.",
                13, "Text2", true), 2, 0, 0, 10));

            var taskGrid = new UniformGrid { Columns = 2 };
            foreach (var t in tasks) taskGrid.Children.Add(TaskCard(t));
            Body.Children.Add(taskGrid);
        }

        UIElement TaskCard(LogonTask task)
        {
            var sw = new ToggleButton
            {
                Style = K.St("Switch"),
                IsChecked = task.Enabled,
                VerticalAlignment = VerticalAlignment.Center
            };
            // ToggleButton has already flipped IsChecked when Click fires, so IsChecked holds the
            // state being asked for.
            sw.Click += async (s, e) =>
            {
                bool want = sw.IsChecked == true;
                // The timer starts before the change, so LetSlideFinish is given the time that Set
                // took.
                var timer  = Stopwatch.StartNew();

                try
                {
                    using (Guard.Arm()) LogonTasks.Set(task, want);
                    Win.Toast(task.Name + (want ? " will run at sign-in again." : " won't run at your next sign-in."));
                }
                catch (Exception ex) { Win.Toast("Couldn't change " + task.Name + ": " + ex.Message, false); }

                // The rebuild runs whether Set succeeded or threw, and it replaces this card with
                // one built from a fresh read of the tasks.
                await Words.LetSlideFinish(timer);
                Win.Rebuild();
            };

            var name = K.Bold(task.Name, 14, "Text");
            name.Margin = new Thickness(0, 0, 8, 3);

            var badges = K.Wrap(name);
            if (task.Running) badges.Children.Add(K.Pill("Running now", "Sky"));

            // A null or empty author adds nothing; otherwise an "Added by" sentence follows the
            // summary.
            string by = string.IsNullOrEmpty(task.Author) ? "" : " Added by " + task.Author + ".";
            var text = K.Col(badges, K.Text(LogonTasks.Summary(task) + by, 12.5, "Text2", true));

            var grid = K.Columns("*", "auto");
            grid.Children.Add(text);
            grid.Children.Add(K.Cell(K.Margin(sw, 10, 0, 0, 0), 1));

            var card = K.Card(grid);
            card.Margin = new Thickness(0, 0, 10, 10);
            return K.Lift(card);
        }

        /// <summary>
        /// Switches to gigabytes from 1024 MB up, with one decimal place: 1536 gives "1.5 GB" and
        /// 512.4 gives "512 MB".
        /// </summary>
        static string Size(double mb) => mb >= 1024 ? (mb / 1024).ToString("0.0") + " GB" : mb.ToString("0") + " MB";

        UIElement Card(StartupItem item)
        {
            var sw = new ToggleButton
            {
                Style = K.St("Switch"),
                IsChecked = item.Enabled,
                VerticalAlignment = VerticalAlignment.Center
            };
            sw.Click += async (s, e) =>
            {
                bool want = sw.IsChecked == true;
                var timer  = Stopwatch.StartNew();

                try
                {
                    // As with the task switch, a failure is shown as a toast and the rebuild below
                    // puts the switch back to the state read fresh.
                    using (Guard.Arm()) Startup.Set(item, want);
                    Win.Toast(item.Name + (want ? " will start with Windows." : " won't start with Windows."));
                }
                catch (Exception ex) { Win.Toast("Couldn't change " + item.Name + ": " + ex.Message, false); }

                await Words.LetSlideFinish(timer);
                Win.Rebuild();
            };

            var name = K.Bold(item.Name, 14, "Text");
            name.Margin = new Thickness(0, 0, 8, 3);

            var badges = K.Wrap(name);
            // The memory pill appears only from 1 MB up, the same threshold the header uses.
            if (item.RunningMb >= 1)
                badges.Children.Add(K.Pill(Size(item.RunningMb) + " in use", "Sky"));

            // Falls back from the note to the publisher, and then to a generic line when both are
            // null.
            string sub = item.Note ?? item.Publisher ?? "Starts when you sign in.";

            var text = K.Col(badges, K.Text(sub, 12.5, "Text2", true));

            var grid = K.Columns("*", "auto");
            grid.Children.Add(text);
            grid.Children.Add(K.Cell(K.Margin(sw, 10, 0, 0, 0), 1));

            var card = K.Card(grid);
            card.Margin = new Thickness(0, 0, 10, 10);
            return K.Lift(card);
        }
    }
}
