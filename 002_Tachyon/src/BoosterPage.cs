/*
 * A WPF page for running a game boost: a banner with a start or stop button, a summary of the
 * current session, preference switches, a list of measured background apps and the detected games.
 * Every state change clears the fields it affects and asks the window to rebuild, and Build then
 * recreates the whole page from those fields. A null app list means not yet measured, so Build
 * starts a measurement on a worker thread. Starting and stopping run Booster on a worker thread
 * and post progress text back through the Dispatcher into busy. A game start also launches the
 * game, and a GameWatcher stops Boost when the game ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Tachyon
{
    public sealed class BoosterPage : Page
    {
        /// <summary>
        /// Null means not measured or invalidated; closing an app, "Measure again" and stopping
        /// Boost all reset it to null so the next Build measures afresh.
        /// </summary>
        List<BackgroundApp> apps;
        /// <summary>
        /// Found once, on the first Build, and kept for the life of the page.
        /// </summary>
        List<GameEntry> games;
        /// <summary>
        /// The watcher for the current game session; callbacks compare against it so a replaced or
        /// cancelled watcher is ignored.
        /// </summary>
        GameWatcher watcher;
        /// <summary>
        /// Progress text during start or stop; while non-null it replaces the banner button and
        /// disables every "Boost and play" button.
        /// </summary>
        string busy;
        /// <summary>
        /// Set while a snapshot runs, so repeated Builds don't start overlapping measurements and
        /// "Measure again" stays disabled.
        /// </summary>
        bool measuring;

        public BoosterPage(MainWindow win) : base(win) { }

        /// <summary>
        /// Values of 1024 MB or more switch to GB with one decimal: 1536 gives "1.5 GB", while
        /// 512.4 gives "512 MB".
        /// </summary>
        public static string Size(double mb)
        {
            return mb >= 1024 ? (mb / 1024).ToString("0.0") + " GB" : mb.ToString("0") + " MB";
        }

        /// <summary>
        /// Rebuilds every child from scratch, so control states always reflect Booster.Active at
        /// the moment of the call.
        /// </summary>
        public override void Build()
        {
            Body.Children.Clear();
            if (games == null) games = Games.Find();
            if (apps == null && !measuring) Measure();
            // While Boost is active, the option and app switches are locked so settings can't
            // change mid-session.
            bool on = Booster.Active;
            Body.Children.Add(Hero(on));
            if (on) Body.Children.Add(K.Margin(Summary(), 0, 14, 0, 0));
            Body.Children.Add(K.Margin(K.Eyebrow("What Boost does", "Text3"), 2, 18, 0, 8));
            Body.Children.Add(Options(on));
            var head = K.Columns("*", "auto");
            TextBlock eyebrow = K.Eyebrow("Background apps right now", "Text3");
            eyebrow.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(eyebrow);
            // Clearing the list makes the Build run by Rebuild start a fresh measurement.
            Button again = K.Ghost("Measure again", Glyph.Refresh, delegate { apps = null; Rebuild(); });
            again.Padding = new Thickness(12, 6, 12, 6); again.FontSize = 12.5; again.IsEnabled = !measuring && !on;
            head.Children.Add(K.Cell(again, 1));
            head.Margin = new Thickness(2, 12, 10, 8);
            Body.Children.Add(head);
            Body.Children.Add(AppList(on));
            Body.Children.Add(K.Margin(K.Eyebrow("Your games", "Text3"), 2, 12, 0, 8));
            Body.Children.Add(GameList(on));
        }

        void Rebuild()
        {
            Win.Rebuild();
        }

        /// <summary>
        /// Runs fire-and-forget from Build; the page shows the measuring placeholder until the
        /// snapshot returns.
        /// </summary>
        async void Measure()
        {
            measuring = true;
            // Preferences are read on the UI thread before handing them to the worker.
            BoostPrefs prefs = Store.Data.Boost;
            apps = await Task.Run(delegate { return Booster.Snapshot(prefs, 1000); });
            measuring = false;
            Rebuild();
        }

        /// <summary>
        /// The action shown follows a fixed priority: progress text if busy, otherwise Stop when
        /// on, otherwise Start.
        /// </summary>
        UIElement Hero(bool on)
        {
            TextBlock eyebrow = K.Eyebrow(on ? "Boost is on" : "Game Booster", on ? "Good" : "Sky");
            TextBlock title = K.Title(on ? (Store.Data.Session.Game ?? "Your game has the fast cores") : "Clear the way for your game", 27);
            TextBlock body = K.Text(on
                ? "Keep this app open while you play. Stop Boost, or close this app, and everything goes back the way it was."
                : "Moves background apps off the cores your game needs, without closing anything. Independent tests of game boosters found roughly 0 to 5% more FPS, mostly on CPU-limited or low-memory PCs. On a quiet PC, expect little change.", 14, "Text2", true);
            body.Margin = new Thickness(0, 6, 24, 0);
            FrameworkElement tag = eyebrow;
            if (on)
            {
                eyebrow.VerticalAlignment = VerticalAlignment.Center;
                tag = K.Row(K.Margin(K.LiveDot("Good", 8), -6, 0, 2, 0), eyebrow);
            }
            StackPanel left = K.Col(K.Margin(tag, 0, 0, 0, 6), title, body);
            // A non-null name from OtherManager adds a warning under the text.
            string rival = Booster.OtherManager();
            if (rival != null)
                left.Children.Add(K.Margin(K.Text(rival + " is running. It sets process priorities by its own rules, so it can override Boost. Pause it, or exclude your apps there, for Boost to take full effect.", 13, "Warn", true), 0, 8, 24, 0));
            left.VerticalAlignment = VerticalAlignment.Center;
            UIElement action;
            if (busy != null)
                action = K.Text(busy, 13.5, "Text2", false);
            else if (on)
                action = K.Ghost("Stop Boost", null, delegate { Stop(null); });
            else
                action = K.Primary("Start Boost", Glyph.Bolt, delegate { Begin(null); });
            ((FrameworkElement)action).VerticalAlignment = VerticalAlignment.Center;
            Grid row = K.Columns("*", "auto");
            row.Children.Add(left);
            row.Children.Add(K.Cell(action, 1));
            row.Margin = new Thickness(24, 20, 24, 20);
            Grid stack = new Grid();
            if (on) stack.Children.Add(new Streaks());
            stack.Children.Add(row);
            // The clip is recreated at each new size so the Streaks layer shown during a session
            // stays inside the rounded corners.
            stack.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                stack.Clip = new RectangleGeometry(new Rect(e.NewSize), 13, 13);
            };
            return new Border { Background = K.Br("HeroFill"), BorderBrush = K.Br(on ? "Blue" : "LineHi"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Child = stack };
        }

        /// <summary>
        /// Reads the counts stored in the current session; one Efficiency Mode process reads "1 app
        /// process", any other count "app processes".
        /// </summary>
        FrameworkElement Summary()
        {
            BoostSession s = Store.Data.Session;
            StackPanel rows = K.Col();
            Line(rows, s.Eco.Count + (s.Eco.Count == 1 ? " app process" : " app processes") + " in Efficiency Mode");
            Line(rows, s.Services.Count > 0 ? s.Services.Count + " background services paused" : "No background services were running, so none needed pausing");
            Line(rows, s.Tweaks.Count > 0 ? s.Tweaks.Count + " temporary CPU and storage settings active" : "No temporary settings were needed");
            if (s.Game != null)
                Line(rows, "Boost ends by itself when you quit " + s.Game);
            return K.Card(rows, 14);
        }

        static void Line(StackPanel into, string text)
        {
            into.Children.Add(K.Margin(K.Row(K.Margin(K.Icon(Glyph.Check, 13, "Good"), 0, 0, 10, 0), K.Text(text, 13.5, "Text", false)), 0, 2, 0, 2));
        }

        /// <summary>
        /// Each switch writes straight into the stored Boost preferences; on a hybrid CPU only the
        /// first description changes.
        /// </summary>
        UIElement Options(bool on)
        {
            BoostPrefs prefs = Store.Data.Boost;
            bool hybrid = State.Info.Hybrid;
            UniformGrid grid = new UniformGrid { Columns = 2 };
            grid.Children.Add(Option("Efficiency Mode for Apps", hybrid
                ? "Moves the apps you choose below onto efficiency cores. Measured on this type of CPU: 100% to under 1% on P-cores."
                : "Lowers the priority and CPU speed of the apps you choose below.",
                "Microsoft says to use this only for work that doesn't affect what you're doing, so voice chat is left alone by default.",
                prefs.Eco, delegate(bool v) { prefs.Eco = v; }, on));
            grid.Children.Add(Option("Pause Windows Update", "Stops update and background download services until you stop Boost.",
                "Only helps if something was downloading. Windows can restart these on its own if it needs to.",
                prefs.PauseUpdates, delegate(bool v) { prefs.PauseUpdates = v; }, on));
            grid.Children.Add(Option("Pause Search Indexing", "Stops Windows Search scanning your files while you play.",
                "Only helps if indexing was running. Search works normally again when Boost stops.",
                prefs.PauseSearch, delegate(bool v) { prefs.PauseSearch = v; }, on));
            grid.Children.Add(Option("Temporary CPU Settings", "Turns on Instant CPU Boost, Keep Cores Unparked and Storage Power Saving Off for this session only.",
                "Uses more power while Boost is on. Anything you've already set yourself is left as it is.",
                prefs.CpuBoost, delegate(bool v) { prefs.CpuBoost = v; }, on));
            grid.Children.Add(Option("Keep PC Awake", "Stops the screen sleeping or the PC dozing off during a session.",
                "Useful with a controller, since Windows may not count it as activity.",
                prefs.KeepAwake, delegate(bool v) { prefs.KeepAwake = v; }, on));
            return grid;
        }

        /// <summary>
        /// A click passes the new checked state to the setter, then saves the whole store; locked
        /// disables the switch while Boost runs.
        /// </summary>
        UIElement Option(string title, string summary, string note, bool value, Action<bool> @set, bool locked)
        {
            ToggleButton sw = new ToggleButton { Style = K.St("Switch"), IsChecked = value, IsEnabled = !locked, VerticalAlignment = VerticalAlignment.Center };
            sw.Click += delegate { @set(sw.IsChecked == true); Store.Save(); };
            StackPanel text = K.Col(
                K.Margin(K.Bold(title, 14), 0, 0, 0, 3),
                K.Text(summary, 12.5, "Text2", true),
                K.Margin(K.Text(note, 12, "Text3", true), 0, 3, 0, 0));
            Grid row = K.Columns("*", "auto");
            row.Children.Add(text);
            row.Children.Add(K.Cell(K.Margin(sw, 10, 0, 0, 0), 1));
            Border card = K.Card(row, 14);
            card.Margin = new Thickness(0, 0, 10, 10);
            return K.Lift(card);
        }

        /// <summary>
        /// A null list shows the measuring placeholder and an empty one a "nothing to move" card;
        /// either way no grid is built.
        /// </summary>
        UIElement AppList(bool on)
        {
            if (apps == null)
                return K.Margin(K.Card(K.Text("Measuring what's running. This takes a second.", 13.5, "Text2"), 14), 0, 0, 10, 0);
            if (apps.Count == 0)
                return K.Margin(K.Card(K.Text("Nothing is running in the background worth moving.", 13.5, "Text2"), 14), 0, 0, 10, 0);
            UniformGrid grid = new UniformGrid { Columns = 2 };
            foreach (BackgroundApp a in apps)
                grid.Children.Add(AppCard(a, on));
            return grid;
        }

        /// <summary>
        /// The switch is locked while Boost is on, and the CPU pill turns to the warning colour at
        /// 1% or more.
        /// </summary>
        UIElement AppCard(BackgroundApp a, bool on)
        {
            ToggleButton sw = new ToggleButton { Style = K.St("Switch"), IsChecked = a.Selected, IsEnabled = !on, VerticalAlignment = VerticalAlignment.Center };
            sw.Click += delegate
            {
                a.Selected = sw.IsChecked == true;
                // Choices are stored under the lower-cased name, so "Discord" is saved as
                // "discord".
                Store.Data.Boost.Apps[a.Name.ToLowerInvariant()] = a.Selected;
                Store.Save();
            };
            TextBlock name = K.Bold(a.Name, 14); name.Margin = new Thickness(0, 0, 8, 3);
            WrapPanel head = K.Wrap(name,
                K.Pill(a.CpuPercent.ToString("0.0") + "% CPU", a.CpuPercent >= 1 ? "Warn" : "Text2"),
                K.Pill(Size(a.MemoryMb), "Sky"));
            // A GPU pill appears only at or above the Booster.GpuBusyPercent threshold.
            if (a.GpuPercent >= Booster.GpuBusyPercent)
                head.Children.Add(K.Pill(a.GpuPercent.ToString("0") + "% GPU", "Violet"));
            StackPanel text = K.Col(head, K.Text(a.Note ?? "Moves to Efficiency Mode during Boost.", 12.5, "Text2", true));
            Grid row = K.Columns("*", "auto", "auto");
            row.Children.Add(text);
            Button close = K.Mini(Glyph.Close, delegate { CloseApp(a); });
            close.ToolTip = "Close this app";
            close.Margin = new Thickness(8, 0, 6, 0);
            row.Children.Add(K.Cell(close, 1));
            row.Children.Add(K.Cell(sw, 2));
            Border card = K.Card(row, 14);
            card.Margin = new Thickness(0, 0, 10, 10);
            return K.Lift(card);
        }

        /// <summary>
        /// The toast depends on whether Booster.CloseApp returned true; the list is then dropped so
        /// the next Build measures again.
        /// </summary>
        void CloseApp(BackgroundApp a)
        {
            Win.Toast(Booster.CloseApp(a) ? "Asked " + a.Name + " to close." : a.Name + " has no window to close. Use its tray icon.", true);
            apps = null;
            Rebuild();
        }

        UIElement GameList(bool on)
        {
            if (games.Count == 0)
                return K.Margin(K.Card(K.Text("No Steam or Epic games found. Start Boost above before opening any game.", 13.5, "Text2"), 14), 0, 0, 10, 0);
            UniformGrid grid = new UniformGrid { Columns = 2 };
            foreach (GameEntry g in games)
                grid.Children.Add(GameCard(g, on));
            return grid;
        }

        UIElement GameCard(GameEntry g, bool on)
        {
            StackPanel text = K.Col(K.Margin(K.Bold(g.Name, 14), 0, 0, 0, 2), K.Text(g.Source, 12.5, "Text3", false));
            text.VerticalAlignment = VerticalAlignment.Center;
            Button go = K.Primary("Boost and play", Glyph.Play, delegate { Begin(g); });
            // Enabled only when Boost is off and no start or stop is in progress.
            go.Padding = new Thickness(13, 7, 13, 7); go.FontSize = 12.5; go.IsEnabled = !on && busy == null;
            Grid row = K.Columns("*", "auto");
            row.Children.Add(text);
            row.Children.Add(K.Cell(go, 1));
            Border card = K.Card(row, 12);
            card.Margin = new Thickness(0, 0, 10, 10);
            return card;
        }

        /// <summary>
        /// Async void wrappers let button handlers await the Task-returning start and stop methods.
        /// </summary>
        async void Begin(GameEntry game)
        {
            await StartBoost(game);
        }

        async void Stop(string message)
        {
            await StopBoost(message);
        }

        /// <summary>
        /// Supplying a list here skips measurement, since Build only measures when apps is null.
        /// </summary>
        public void UseApps(List<BackgroundApp> list)
        {
            apps = list;
        }

        public async Task StartBoost(GameEntry game)
        {
            // Boost needs a measured list; with none, it only shows a toast.
            if (apps == null) { Win.Toast("Still measuring your apps. Try again in a second.", false); return; }
            Dispatcher ui = Dispatcher;
            BoostPrefs prefs = Store.Data.Boost;
            // Copies the list so the worker keeps its own list even after apps is set to null.
            List<BackgroundApp> chosen = apps.ToList();
            busy = "Starting"; Rebuild();
            string error = null;
            try
            {
                // The progress callback runs on the worker; BeginInvoke posts each message to the
                // UI thread to update busy and rebuild.
                await Task.Run(delegate { Booster.Start(prefs, chosen, game == null ? null : game.Name, delegate(string s) { ui.BeginInvoke(new Action(delegate { busy = s; Rebuild(); })); }); });
            }
            catch (Exception ex) { error = ex.Message; }
            busy = null;
            if (error != null)
            {
                // The message starting "Boost couldn't" makes StopBoost show its toast with false
                // as the second argument.
                await StopBoost("Boost couldn't start, so nothing was left changed: " + error);
                return;
            }
            // Keep-awake turns on only after a successful start, and StopBoost always turns it
            // off.
            if (prefs.KeepAwake) Booster.KeepAwake(true);
            Win.Toast("Boost is on.", true);
            State.RefreshTweaks(); Rebuild();
            if (game != null)
            {
                Games.Launch(game);
                // The callback arrives off the UI thread and is posted back. ran is false when the
                // game never appeared, and GameEnded then stops Boost with the "didn't start"
                // message. A call already queued when a manual stop dropped this watcher is ignored.
                GameWatcher mine = null;
                // mine holds this exact watcher, so a callback from a watcher StopBoost has since
                // cancelled and cleared fails the comparison and does nothing.
                mine = watcher = new GameWatcher(game.Folder, delegate(bool ran) { ui.BeginInvoke(new Action(delegate { if (watcher == mine) GameEnded(game, ran); })); }, 3000, 300000);
                watcher.Start();
            }
        }

        void GameEnded(GameEntry game, bool ran)
        {
            // Both outcomes stop Boost; only the wording differs by whether the game ran.
            Stop(ran ? game.Name + " closed. Boost is off and everything is restored." : game.Name + " didn't start. Boost is off and everything is restored.");
        }

        public async Task StopBoost(string message)
        {
            // Cancelling and clearing the watcher first means any callback still queued finds
            // watcher no longer equal to its own and is dropped.
            if (watcher != null) { watcher.Cancel(); watcher = null; }
            Dispatcher ui = Dispatcher;
            busy = "Stopping"; Rebuild();
            // Progress text is posted back to the UI thread exactly as during start.
            await Task.Run(delegate { Booster.Stop(delegate(string s) { ui.BeginInvoke(new Action(delegate { busy = s; Rebuild(); })); }); });
            Booster.KeepAwake(false);
            busy = null;
            State.RefreshTweaks();
            // Only messages starting "Boost couldn't" pass false as the toast's second argument; a
            // null message uses the default text with true.
            Win.Toast(message ?? "Boost is off. Everything is restored.", message == null || !message.StartsWith("Boost couldn't", StringComparison.Ordinal));
            // Clearing apps makes the next Build remeasure now that the machine is back to its
            // normal state.
            apps = null; Rebuild();
        }
    }
}
