/*
 * Hosts the WPF entry points: an uninstall prompt, and RunGui, which either starts the normal
 * interactive app or, when the first argument is "--shot", drives a MainWindow through a scripted
 * capture run. Uninstall and the normal GUI use the same named local mutex to tell whether a GUI
 * copy is already running. In normal mode the license check picks the login or the main window,
 * and the Closed handlers swap between them under explicit shutdown, with the locking flag telling
 * the main window's handler not to end the app during Lock. In shot mode all user input is
 * swallowed and, once the window loads, one of three scripts runs: a click-through of the apply,
 * undo, clean and boost paths, timed animation frames, or one screenshot per page. The scripts
 * pace themselves with Settle, render the window content to PNG files with Save, and shut the app
 * down when they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Tachyon;

public static class App
{
    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for as long as the GUI runs, and
    /// a later launch finds it already created.
    /// </summary>
    static Mutex single;
    /// <summary>
    /// The background start menu task started by RunGui; it stays null in shot mode or when
    /// NoStartMenu is set.
    /// </summary>
    public static Task<InstallResult> Installing;
    /// <summary>
    /// Set by Lock just before it closes the main window; the main window's Closed handler reads
    /// it, resets it to false and skips the shutdown.
    /// </summary>
    static bool locking;

    /// <summary>
    /// Returns a process exit code: 0 after removal, 1 when a GUI copy is running, the user
    /// declines, or removal throws.
    /// </summary>
    public static int Uninstall()
    {
        bool first;
        using (new Mutex(true, @"Local\TachyonSingleInstance", out first))
        {
            // first is false when another process already created the mutex, which means a GUI
            // copy is running.
            if (!first)
            {
                MessageBox.Show("Close Tachyon first, then uninstall it again.",
                    "Tachyon", MessageBoxButton.OK, MessageBoxImage.Information);
                return 1;
            }
            // No is the default button, so pressing Enter keeps the app installed.
            var answer = MessageBox.Show(
                "Remove Tachyon from this PC?\n\nSettings you changed with it stay as they are. To put them back first, choose No, open Tachyon and use Undo everything on the Safety page.\n\nYour backups and license are kept, so adding it again picks up where you left off.",
                "Uninstall Tachyon", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return 1;
            try
            {
                // Keep a later start from putting the start menu shortcut back.
                Store.Data.NoStartMenu = true;
                // Saved before removal starts, so the flag is stored even when Install.Uninstall
                // throws partway through.
                Store.Save();
                Install.Uninstall(Install.Self);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure is reported with its message and turned into exit code 1 instead of
                // escaping.
                MessageBox.Show("Couldn't remove everything: " + ex.Message,
                    "Tachyon", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 1;
            }
        }
    }

    // A second launch while one runs brings the running window to the front
    // instead of starting another copy.
    public static int RunGui(string[] args)
    {
        // Shot mode needs a second argument, the output folder in args[1]; args[2] may be "flow",
        // "motion" or "bad", and any other value gives plain screenshots. Shot runs skip the
        // mutex, so they start even while a normal copy runs.
        bool shot = args.Length > 1 && args[0] == "--shot";
        if (!shot)
        {
            single = new Mutex(true, @"Local\TachyonSingleInstance", out bool first);
            if (!first) { BringOtherToFront(); return 0; }
        }

        // OnMainWindowClose is what shot mode keeps; the normal path switches to explicit shutdown
        // further down.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // The theme is merged into the application resources before any window is created, so
        // every window built later can resolve it.
        using (var xaml = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Tachyon.Theme.xaml"))
            app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(xaml));
        // User preferences for animation and click sound are applied once, before any window
        // exists.
        K.AnimateSwitches();
        K.Still = Store.Data.NoAnimations;
        Sound.Off = Store.Data.NoClickSound;

        if (!shot && !Store.Data.NoStartMenu)
            Installing = Task.Run(() => Install.Ensure(Install.Self));

        // Unhandled UI-thread exceptions are marked handled so the app keeps running; each is
        // appended with a timestamp to error.log in the data folder, and a failed log write is
        // ignored so the message box still appears.
        app.DispatcherUnhandledException += (o, e) =>
        {
            e.Handled = true;
            try
            {
                File.AppendAllText(Path.Combine(Sys.DataDir, "error.log"),
                    DateTime.Now + "\r\n" + e.Exception + "\r\n\r\n");
            }
            catch (IOException) { }
            MessageBox.Show(e.Exception.Message, "Tachyon", MessageBoxButton.OK, MessageBoxImage.Warning);
        };

        if (!shot)
        {
            // Explicit shutdown because windows replace each other: closing the login or the main
            // window must not end the app by itself, so the Closed handlers call Shutdown when it
            // should end.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.Startup += (o, e) =>
            {
                // The license check runs synchronously inside Startup, before any window is shown.
                var status = License.Check();
                if (status.Ok)
                {
                    ShowMain(app);
                    // Recheck the key in the background so startup doesn't wait on it.
                    Task.Run(() => License.Recheck());
                }
                else ShowLogin(app, status);
            };
            app.Run();
            return 0;
        }

        // Without "motion" the app property "noanim" is set, so the captures show finished layouts
        // instead of animation frames.
        bool motion = args.Length > 2 && args[2] == "motion";
        if (!motion) app.Properties["noanim"] = true;
        // A bad PC can't be set up on demand, so the red state is simulated.
        if (args.Length > 2 && args[2] == "bad") State.Simulated = SelfTest.BadPc();
        var window = new MainWindow();
        // Preview events tunnel from the window down, so marking them handled here keeps mouse,
        // wheel, key and text input from reaching any control during the scripted run.
        MouseButtonEventHandler onClick = (o, e) => e.Handled = true;
        window.PreviewMouseDown += onClick;
        window.PreviewMouseUp += onClick;
        window.PreviewMouseWheel += (o, e) => e.Handled = true;
        window.PreviewKeyDown += (o, e) => e.Handled = true;
        window.PreviewTextInput += (o, e) => e.Handled = true;

        // Each script starts once the window has loaded and writes its files into args[1].
        if (args.Length > 2 && args[2] == "flow") window.Loaded += async (o, e) => await ClickThrough(window, args[1]);
        else if (motion) window.Loaded += async (o, e) => await MotionFrames(window, args[1]);
        else window.Loaded += async (o, e) => await Screenshots(window, args[1]);
        // Run(window) makes this window the main window; the scripts end the app by calling
        // Shutdown themselves.
        app.Run(window);
        return 0;
    }

    /// <summary>
    /// Closing the main window ends the app, except once right after Lock, when the locking flag is
    /// consumed instead.
    /// </summary>
    static void ShowMain(Application app)
    {
        var window = new MainWindow();
        app.MainWindow = window;
        window.Closed += (s, e) =>
        {
            if (locking) { locking = false; return; } // going back to the login below
            app.Shutdown();
        };
        window.Show();
    }

    /// <summary>
    /// The login becomes the application's main window; its Closed handler either opens the main
    /// window or shuts the app down.
    /// </summary>
    static void ShowLogin(Application app, LicenseStatus status)
    {
        var login = new LoginWindow(status);
        app.MainWindow = login;
        login.Closed += (s, e) =>
        {
            // An unlocked login hands over to the main window; otherwise
            // closing it ends the app.
            if (login.Unlocked) ShowMain(app);
            else app.Shutdown();
        };
        login.Show();
    }

    /// <summary>
    /// Order matters: locking is set and the login is shown before the main window closes, so its
    /// Closed handler sees locking true, resets it and returns, and under explicit shutdown the app
    /// keeps running with the login open.
    /// </summary>
    public static void Lock(MainWindow main, LicenseStatus status)
    {
        locking = true;
        ShowLogin(Application.Current, status);
        main.Close();
    }

    /// <summary>
    /// Looks through processes with this process's name, skipping itself and any without a main
    /// window handle; a minimized window is restored before being brought to the foreground, and
    /// each Process object is disposed.
    /// </summary>
    static void BringOtherToFront()
    {
        var me = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(me.ProcessName))
        {
            using (p)
            {
                if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                if (Native.IsIconic(p.MainWindowHandle)) Native.ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                Native.SetForegroundWindow(p.MainWindowHandle);
            }
        }
    }

    /// <summary>
    /// Writes screenshots and a flow.txt summary into folder. Any exception ends the run with a
    /// FAILED report, and the finally block always wipes the sandbox registry, resets the store and
    /// shuts the app down.
    /// </summary>
    static async Task ClickThrough(MainWindow window, string folder)
    {
        Directory.CreateDirectory(folder);
        // Waits for the window to report ready before driving it.
        await window.Ready;

        // Registry writes go to the sandbox, and the run starts from an empty store.
        Guard.Sandbox = true;
        Store.Reset();
        State.RefreshTweaks();
        try
        {
            // Three tweaks that walk the apply paths.
            var batch = State.Tweaks.Where(t =>
                t.Id == "windowed-flip" || t.Id == "game-mode" || t.Id == "game-dvr").ToList();
            // The first list holds actions to apply and the second actions to undo; the returned
            // review is confirmed and its Finished task awaited before the next capture.
            var confirm = window.ShowReview(batch, new());
            await Settle();
            Save(window, Path.Combine(folder, "1-review.png"));
            confirm.Confirm();
            await confirm.Finished;
            await Settle();
            Save(window, Path.Combine(folder, "2-applied.png"));
            window.CloseOverlay();

            // Seed the value a myth's repair resets, so the graveyard has one to fix.
            var myth = State.MythList.First(m => m.Repair != null && m.Repair.Id == "fix-mmcss");
            // The seed write runs inside the armed guard scope, which is disposed right after it.
            using (Guard.Arm()) myth.Repair.Ops.OfType<RegResetOp>().First().Seed();
            Myths.Refresh(State.MythList);
            window.Go("graveyard");
            await Settle();
            Save(window, Path.Combine(folder, "2a-graveyard.png"));
            var repaired = window.ShowReview(new() { myth.Repair }, new());
            repaired.Confirm();
            await repaired.Finished;
            window.CloseOverlay();
            await Settle();
            Save(window, Path.Combine(folder, "2b-fixed.png"));

            window.Go("safety");
            await Settle();
            Save(window, Path.Combine(folder, "3-safety.png"));
            window.Go("proof");
            await Settle();
            await window.QuickProof();
            await Settle();
            Save(window, Path.Combine(folder, "4-proof.png"));

            // An undo review built from every stored backup, each backup id mapped back to its
            // action through FindAction.
            var undo = window.ShowReview(new(), Store.Data.Backups.Select(b => State.FindAction(b.Id)).ToList());
            undo.Confirm();
            await undo.Finished;
            await Settle();
            Save(window, Path.Combine(folder, "5-undone.png"));
            window.CloseOverlay();

            // A throwaway file in Tachyon's own folder, aged past the minimum
            // age, then removed through the dialog.
            var sample = Path.Combine(Sys.DataDir, "cleanflow");
            Directory.CreateDirectory(sample);
            var junk = Path.Combine(sample, "old.tmp");
            // A 1 MiB file dated three days back, 72 hours, clears the 24 hour MinAgeHours on its
            // root, so the cleaner treats it as removable.
            File.WriteAllBytes(junk, new byte[1024 * 1024]);
            File.SetLastWriteTimeUtc(junk, DateTime.UtcNow.AddDays(-3));
            File.SetCreationTimeUtc(junk, DateTime.UtcNow.AddDays(-3));

            // Sandboxed into Tachyon's own folder, so the test never touches
            // the machine's real temp files.
            Cleaner.SandboxRoot = Sys.DataDir;
            Cleaner.TestItems = new() { new CleanItem {
                Id = "flow", Title = "Sample temp files",
                Summary = "A sandbox folder for this test.",
                TradeOff = "None.", Selected = true,
                Roots = { new CleanRoot { Path = sample, MinAgeHours = 24 } }
            } };
            window.Go("cleaner");
            // The delay lets the cleaner page finish its first load before the dialog is built
            // over it.
            await Task.Delay(1500);
            await Settle();
            var dialog = new CleanDialog(window, (CleanerPage)window.PageNamed("cleaner"),
                Cleaner.TestItems.ToList());
            window.ShowOverlay(dialog);
            await Settle();
            Save(window, Path.Combine(folder, "6-clean.png"));
            dialog.Confirm();
            await dialog.Finished;
            await Settle();
            Save(window, Path.Combine(folder, "7-cleaned.png"));
            // Checked after the dialog's Finished task, so it reflects the cleaner's actual
            // removal.
            bool removed = !File.Exists(junk);
            window.CloseOverlay();

            // A process started for the test, so Boost has an app of its own
            // to put into Efficiency Mode and take back out of it.
            bool engaged = false, released = false;
            // ping with -n 60 sends 60 echoes, enough to keep the process alive through both boost
            // steps.
            var info = new ProcessStartInfo("ping.exe", "-n 60 127.0.0.1")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
            };
            using (var ping = Process.Start(info))
            {
                // Registering the pid in SandboxPids lets Booster act on this process; the set is
                // cleared before the process is killed.
                Booster.SandboxPids.Add(ping.Id);
                var app = new BackgroundApp
                {
                    Name = "Sample app", Path = "ping.exe",
                    Selected = true, MemoryMb = 42, CpuPercent = 0.4
                };
                app.Pids.Add(ping.Id);
                window.Go("booster");
                var booster = (BoosterPage)window.PageNamed("booster");
                await Task.Delay(1500);
                booster.UseApps(new() { app });
                await booster.StartBoost(null);
                // Read right after StartBoost completes, and released right after StopBoost, so
                // each flag reports one button's effect.
                engaged = Booster.IsEco(ping.Id);
                await Settle();
                Save(window, Path.Combine(folder, "8-boost-on.png"));
                booster.UseApps(new() { app });
                await booster.StopBoost(null);
                released = !Booster.IsEco(ping.Id);
                Booster.SandboxPids.Clear();
                ping.Kill();
            }

            // The store was reset at the start, so these counts cover only this run; Runs[0]
            // throws when no run was stored, and the catch then writes FAILED.
            File.WriteAllText(Path.Combine(folder, "flow.txt"),
                "backups left: " + Store.Data.Backups.Count + "\r\n" +
                "runs saved: " + Store.Data.Runs.Count + "\r\n" +
                "metrics: " + Store.Data.Runs[0].Metrics.Count + "\r\n" +
                "sample file cleaned: " + removed + "\r\n" +
                "boost button engaged Efficiency Mode: " + engaged + "\r\n" +
                "stop button released it: " + released + "\r\n" +
                "session cleared: " + (Store.Data.Session == null) + "\r\n");
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(folder, "flow.txt"), "FAILED: " + ex);
        }
        finally
        {
            Reg.WipeSandbox();
            Store.Reset();
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Captures every page in a fixed order, plus end-of-scroll captures for startup, kernel and
    /// bios, then the info and review dialogs, a sample license and two login states. Sample runs
    /// and a latency scan come first so the proof and latency pages have data to show.
    /// </summary>
    static async Task Screenshots(MainWindow window, string folder)
    {
        Directory.CreateDirectory(folder);
        await window.Ready;

        // Sample runs for the proof page, and a latency scan first.
        AddSampleRuns();
        // The scan runs on a thread pool thread, keeping the dispatcher free to render while it
        // works.
        await Task.Run(() => Latency.Run(4, null));

        foreach (var page in new[] { "booster", "cleaner", "overview", "latency", "fps",
            "kernel", "bios", "network", "windows", "startup", "hardware", "proof", "graveyard", "safety" })
        {
            window.Go(page);
            await Settle();
            if (page == "booster") await Task.Delay(1600);  // let the process list load
            if (page == "cleaner") await Task.Delay(9000);  // and the first sizing group
            await Settle();
            Save(window, Path.Combine(folder, page + ".png"));
            if (page == "startup" || page == "kernel" || page == "bios")
            {
                window.PageNamed(page).ScrollToEnd();
                await Settle();
                Save(window, Path.Combine(folder, page + "-end.png"));
            }
        }
        window.Go("latency");
        await Settle();

        window.ShowOverlay(new InfoDialog(window,
            State.Visible.First(t => t.Caution != null || t.Risk == Risk.Moderate)));
        await Settle();
        Save(window, Path.Combine(folder, "info.png"));
        window.CloseOverlay();

        // The review lists the first three visible tweaks that are not blocked, with nothing to
        // undo.
        window.ShowReview(State.Visible.Where(t => t.Blocked == null).Take(3).ToList(), new());
        await Settle();
        Save(window, Path.Combine(folder, "review.png"));
        window.CloseOverlay();

        // a month plan four days in
        var issued = DateTime.UtcNow.AddDays(-4);
        // Set directly instead of checked: a one month plan issued four days ago leaves about four
        // weeks on the dialog.
        License.Current = new LicenseStatus
        {
            Result = KeyResult.Valid,
            Info = new KeyInfo { Plan = Plan.Month, IssuedUtc = issued, ExpiresUtc = issued.AddMonths(1) }
        };
        window.UpdateLicense();
        window.ShowOverlay(new LicenseDialog(window));
        await Settle();
        Save(window, Path.Combine(folder, "license.png"));
        window.CloseOverlay();

        // The expired sample is a week plan issued eleven days ago that ran out four days ago.
        foreach (var (status, name) in new[]
        {
            (new LicenseStatus { Result = KeyResult.None },
             "login.png"),
            (new LicenseStatus { Result = KeyResult.Expired,
                Info = new KeyInfo { Plan = Plan.Week, IssuedUtc = issued.AddDays(-7), ExpiresUtc = issued } },
             "login-expired.png")
        })
        {
            var login = new LoginWindow(status);
            login.Show();
            await Settle();
            Save(login, Path.Combine(folder, name));
            // Closing a login here leaves MainWindow as the main window, so the app keeps running
            // until the Shutdown below.
            login.Close();
        }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Depth-first over the visual tree, each parent before its children; only elements already in
    /// the visual tree are returned.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var below in Descendants(child)) yield return below;
        }
    }

    // Two runs the shape a real pair of captures would be: CPU-bound frame
    // rate and typical wake latency improve by 8%, and the rest stays put so
    // the "unchanged" count is honest.
    static void AddSampleRuns()
    {
        // Frame times are about 3.2 ms with a 0.3 ms sine ripple and a 2.1 ms spike on every 61st
        // frame, 7 spikes in 400, all divided by scale. At scale 1.08 a 3.2 ms frame becomes about
        // 2.96 ms, cpuFps 314 becomes 339.12 and wake50 3.1 becomes about 2.87.
        Func<double, BenchRun> run = scale => new BenchRun
        {
            Id = Guid.NewGuid().ToString("N"), When = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            HasGpu = true,
            ActiveTweaks = new(),
            FrameTimes = Enumerable.Range(0, 400)
                .Select(i => (3.2 + Math.Sin(i * 0.3) * 0.3 + (i % 61 == 0 ? 2.1 : 0)) / scale).ToList(),
            Metrics = new()
            {
                new() { Key = "cpuFps", Name = "Average FPS, CPU-limited scene", Group = "Frame rate", Unit = "FPS",
                    Value = 314 * scale, Spread = 2 },
                new() { Key = "cpuLow", Name = "1% low FPS, CPU-limited scene", Group = "Frame rate", Unit = "FPS",
                    Value = 265 * scale, Spread = 5 },
                new() { Key = "gpuFps", Name = "Average FPS, GPU-limited scene", Group = "Frame rate", Unit = "FPS",
                    Value = 1380, Spread = 4 },
                new() { Key = "wake50", Name = "Thread wake latency, typical", Group = "Latency", Unit = "µs",
                    LowerIsBetter = true, Decimals = 1, Value = 3.1 / scale, Spread = 0.1 },
                new() { Key = "wake99", Name = "Thread wake latency, worst 1%", Group = "Latency", Unit = "µs",
                    LowerIsBetter = true, Decimals = 1, Value = 308, Spread = 90 },
                new() { Key = "mem", Name = "Memory latency", Group = "System", Unit = "ns",
                    LowerIsBetter = true, Decimals = 1, Value = 78, Spread = 2 },
                new() { Key = "single", Name = "Single-core speed", Group = "System", Unit = "Mops/s", Value = 132, Spread = 3 }
            }
        };
        var data = Store.Data;
        data.Runs.Add(run(1));
        data.Runs.Add(run(1.08));
        // Count - 2 picks the first of the two runs just added, the scale 1 run, so the 1.08 run
        // compares against it as the improvement.
        data.BaselineId = data.Runs[data.Runs.Count - 2].Id;
    }

    /// <summary>
    /// After a fixed 350 ms, a no-op queued at ApplicationIdle priority completes only once the
    /// dispatcher has drained higher-priority work such as layout and rendering, so the next
    /// capture sees a drawn window.
    /// </summary>
    static async Task Settle()
    {
        await Task.Delay(350);
        await Dispatcher.CurrentDispatcher
            .InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    // Frames captured at fixed times into each animation, one file per frame,
    // then the process's CPU use with the window in front and hidden.
    static async Task MotionFrames(MainWindow window, string folder)
    {
        Directory.CreateDirectory(folder);
        await window.Ready;
        AddSampleRuns();
        var log = new List<string>();

        // Times are offsets in milliseconds from the call's start, and each wait covers only the
        // remainder, so a slow save delays the next frame without shifting the schedule. With {60,
        // 180}, a save that ends at 110 ms leads to a 70 ms wait; the actual time is logged for
        // each frame.
        async Task Frames(string name, int[] times)
        {
            var watch = Stopwatch.StartNew();
            foreach (int at in times)
            {
                int wait = at - (int)watch.ElapsedMilliseconds;
                if (wait > 0) await Task.Delay(wait);
                Save(window, Path.Combine(folder, name + "-" + at + "ms.png"));
                log.Add(name + " frame at " + at + " ms (actual " + watch.ElapsedMilliseconds + ")");
            }
        }

        window.Activate();
        log.Add("motion enabled: " + K.Motion);
        log.Add("window active: " + window.IsActive);

        window.Go("latency");
        await Frames("page-enter", new[] { 60, 180, 700 });
        var page = window.PageNamed("latency");
        // Cards are picked by shape, a Border holding a Grid with right and bottom margins of 10;
        // synthetic enter and leave events on the first one show its hover state.
        var cards = Descendants(page).OfType<Border>().Where(b =>
            b.Child is Grid && b.Margin.Right == 10 && b.Margin.Bottom == 10).ToList();
        if (cards.Count > 0)
        {
            var card = cards[0];
            card.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent });
            await Frames("card-hover", new[] { 260 });
            card.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseLeaveEvent });
        }
        // The first enabled unchecked switch is turned on for the captures and turned back off
        // afterwards.
        var toggle = Descendants(page).OfType<ToggleButton>()
            .FirstOrDefault(t => t.IsEnabled && t.IsChecked != true);
        if (toggle != null)
        {
            toggle.IsChecked = true;
            await Frames("switch-slide", new[] { 70, 400 });
            toggle.IsChecked = false;
            await Task.Delay(400);
        }

        window.Toast("Instant CPU Boost is on. Verified.", true);
        await Frames("toast", new[] { 70, 450 });

        window.ShowOverlay(new InfoDialog(window, State.Visible.First()));
        await Frames("dialog-open", new[] { 60, 400 });
        window.CloseOverlay();
        await Task.Delay(400);

        window.Go("overview");
        await Frames("overview", new[] { 120, 450, 1400 });

        var me = Process.GetCurrentProcess();
        // CPU time used over four seconds of wall clock, divided by elapsed time and core count;
        // Refresh updates the values the Process object caches. 160 ms of CPU over 4000 ms on 8
        // cores gives 0.04 / 8 * 100 = 0.5%.
        async Task<double> CpuShare()
        {
            me.Refresh();
            var cpu = me.TotalProcessorTime;
            var watch = Stopwatch.StartNew();
            await Task.Delay(4000);
            me.Refresh();
            return (me.TotalProcessorTime - cpu).TotalMilliseconds /
                watch.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100;
        }
        log.Add("CPU with the dashboard in front: " + (await CpuShare()).ToString("0.00") +
            "% of all cores (window active: " + window.IsActive + ")");
        // The 500 ms pause before the second sample lets the window finish hiding.
        window.Hide();
        await Task.Delay(500);
        log.Add("CPU with the window in the background: " + (await CpuShare()).ToString("0.00") + "% of all cores");
        File.WriteAllLines(Path.Combine(folder, "motion.txt"), log);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Renders the window's content to a PNG at the screen's DPI times an optional multiplier. At
    /// 150% scaling with a multiplier of 2 the scale is 3, so 1000 by 700 content becomes a 3000 by
    /// 2100 pixel image at 288 dpi; the pixel sizes are truncated to whole numbers.
    /// </summary>
    static void Save(Window window, string path)
    {
        var element = (FrameworkElement)window.Content;
        // a larger scale for sharper captures - a number in 1..4, default 1
        double multiplier = 1;
        // Parsed with the invariant culture so "1.5" reads the same in every locale; a missing,
        // unparsable or out-of-range value falls back to 1, since a failed TryParse leaves
        // multiplier at 0.
        if (!(double.TryParse(Environment.GetEnvironmentVariable("TACHYON_SHOT_SCALE"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier)
            && multiplier >= 1 && multiplier <= 4)) multiplier = 1;
        var scale = VisualTreeHelper.GetDpi(window).PixelsPerDip * multiplier;
        var bitmap = new RenderTargetBitmap(
            (int)(element.ActualWidth * scale), (int)(element.ActualHeight * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(path)) encoder.Save(file);
    }
}
