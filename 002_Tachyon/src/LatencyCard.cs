/*
 * Two WPF views are built from K helpers. RestartDialog asks for confirmation and runs
 * shutdown.exe with firmware-restart switches. If the command exits non-zero, it shows Windows'
 * output and turns its button back on. LatencyCard runs a fixed-length driver latency trace on a
 * worker thread and sends progress back to the UI through the dispatcher. It rebuilds its whole
 * content with Render whenever its state changes, and Scan sets the running and static fresh flags
 * before each render it triggers, because Render and Results read them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Tachyon
{

/// <summary>
/// A full-window grid holding one centered card. Cancel and the sandbox path both close it through
/// MainWindow.CloseOverlay.
/// </summary>
public sealed class RestartDialog : Grid
{
    readonly MainWindow win;
    readonly TextBlock status;
    readonly Button go;

    public RestartDialog(MainWindow win)
    {
        this.win = win;
        StackPanel col = K.Col();

        col.Children.Add(K.Title("Restart into the BIOS?", 22));
        col.Children.Add(K.Margin(K.Text(
            "Windows restarts straight into your motherboard's setup screen. Save your work and close any games first. Nothing in Windows is changed.",
            14, "Text2", true), 0, 6, 0, 12));
        // The error line stays collapsed until a failed restart fills it in.
        status = K.Text("", 13, "Bad", true);
        status.Visibility = Visibility.Collapsed;
        col.Children.Add(K.Margin(status, 0, 0, 0, 10));

        go = K.Primary("Restart now", Glyph.Power, Restart);
        Button cancel = K.Ghost("Cancel", null, win.CloseOverlay);
        StackPanel row = K.Row(cancel, K.Margin(go, 10, 0, 0, 0));
        row.HorizontalAlignment = HorizontalAlignment.Right;
        col.Children.Add(row);

        Border card = K.Card(col, 24);
        card.Width = 520;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Background = K.Br("Well");
        card.BorderBrush = K.Br("LineHi");
        Children.Add(card);
    }

    void Restart()
    {
        // Turning the button off first stops a second click from starting another shutdown while
        // this one runs. Only the failure branch turns it back on.
        go.IsEnabled = false;
        using (Guard.Arm())
        {
            Guard.Require();
            // In sandbox mode the dialog just closes without running anything.
            if (Guard.Sandbox) { win.CloseOverlay(); return; }
            // /r restarts, /fw boots into the firmware setup screen, and /t 0 skips the countdown.
            RunResult r = Sys.Run("shutdown.exe", "/r /fw /t 0", 15000);
            // A non-zero exit code means Windows did not start the restart. Its trimmed output
            // goes in front of the fallback advice about the setup key.
            if (r.ExitCode != 0)
            {
                status.Text = "Windows couldn't restart into the BIOS: " + r.Out.Trim() +
                    " Use your board's setup key (often Delete or F2) while the PC starts.";
                status.Visibility = Visibility.Visible;
                go.IsEnabled = true;
            }
        }
    }
}

// The latency scan. It is the double-DPC problem in one number: how long each driver holds a CPU
// core per event, and how often. A driver that keeps a core for a millisecond stalls every thread
// queued behind it, which shows up as frame-time spikes and audio crackle.

public sealed class LatencyCard : Border
{
    /// <summary>
    /// The trace length in seconds. It also feeds the description text and the countdown in
    /// Progress.
    /// </summary>
    const int Seconds = 10;
    readonly MainWindow win;
    /// <summary>
    /// True while a scan is in flight. Render reads it to show the progress bar and turn off the
    /// button.
    /// </summary>
    bool running;
    /// <summary>
    /// Static, and true only during the render that follows a finished scan, so Results animates
    /// new results once and not on later Loaded re-renders.
    /// </summary>
    static bool fresh;
    /// <summary>
    /// bar and barText exist only after a render with running set, and Progress writes to them.
    /// </summary>
    Border bar;
    TextBlock barText;

    public LatencyCard(MainWindow win)
    {
        this.win = win;
        Background = K.Br("CardFill");
        BorderBrush = K.Br("LineHi");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(20, 18, 20, 18);
        Margin = new Thickness(0, 0, 10, 14);
        Render();
        // A result persists across tool renders, so coming back shows it at once.
        Loaded += delegate { if (!running) Render(); };
    }

    public Task LastRun { get; private set; }

    /// <summary>
    /// Rebuilds the card content from scratch each time: the header with its button, then the
    /// progress track, the last stored result, or nothing.
    /// </summary>
    void Render()
    {
        Grid head = K.Columns("auto", "*", "auto");
        TextBlock icon = K.Icon(Glyph.Scan, 20, "Sky");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 14, 0);
        head.Children.Add(icon);
        head.Children.Add(K.Cell(K.Col(
            K.Bold("Driver Latency Scan", 16),
            K.Margin(K.Text(
                "Measures how long each driver holds a CPU core in DPCs and interrupts, the " +
                "stalls behind frame-time spikes and audio crackle. It only reads, for " + Seconds +
                " seconds. Run it while a game or video plays to catch the drivers that matter.",
                13, "Text2", true), 0, 3, 20, 0)),
            1));
        // The label follows the state: "Scanning" while running, "Scan drivers" before any result
        // exists, and "Scan again" after one does.
        Button again = K.Primary(running
            ? "Scanning"
            : (Latency.Last == null ? "Scan drivers" : "Scan again"),
            Glyph.Play, () => LastRun = Scan());
        again.IsEnabled = !running;
        again.VerticalAlignment = VerticalAlignment.Top;
        head.Children.Add(K.Cell(again, 2));
        StackPanel col = K.Col(head);

        if (running)
        {
            // The bar starts at zero width inside the track, and Progress widens it to the track's
            // measured width times the progress.
            bar = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = K.Br("Sky"),
                               HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            Border track = new Border { Height = 6, CornerRadius = new CornerRadius(3),
                Background = K.Br("Line"), Child = bar, Margin = new Thickness(0, 16, 0, 6) };
            col.Children.Add(track);
            barText = K.Text("Tracing DPCs and interrupts", 12.5, "Text3");
            barText.VerticalAlignment = VerticalAlignment.Center;
            col.Children.Add(K.Row(
                K.Margin(K.LiveDot("Sky", 6), -5, 0, 2, 0), barText));
        }
        else if (Latency.Last != null)
        {
            col.Children.Add(Results(Latency.Last));
        }

        Child = col;
    }

    async Task Scan()
    {
        // The render before the await switches the card into progress mode. A thrown exception
        // becomes an error scan stamped with the current time, so both paths reach the final
        // render.
        running = true;
        Render();
        LatencyScan scan;
        try
        {
            // The scan runs off the UI thread.
            scan = await Task.Run(ScanNow);
        }
        catch (Exception ex)
        {
            scan = new LatencyScan { Error = ex.Message, When = DateTime.Now };
        }
        // An error result is stored as Latency.Last so the results view shows its message in place
        // of the previous scan.
        if (scan.Error != null && Latency.Last != scan) Latency.Last = scan;
        running = false;
        // fresh is set for just this render, and clearing it right after keeps later renders
        // static.
        fresh = true;
        Render();
        fresh = false;
    }

    LatencyScan ScanNow()
    {
        // Latency.Run reports from the worker thread, so each progress value is posted to the UI
        // dispatcher before it touches any control.
        return Latency.Run(Seconds, p => Dispatcher.BeginInvoke(new Action(() => Progress(p))));
    }

    void Progress(double p)
    {
        // Nothing to update when no progress bar has been built.
        if (bar == null || !(bar.Parent is Border)) return;
        // Progress is a fraction of the track. For example, a 400 px track at p = 0.25 gives a 100
        // px bar.
        double w = Math.Max(0, ((Border)bar.Parent).ActualWidth * p);
        // With motion on, each step animates over 140 ms. Otherwise the width jumps straight to
        // the new value.
        if (K.Motion) bar.BeginAnimation(FrameworkElement.WidthProperty,
            new DoubleAnimation(w, TimeSpan.FromMilliseconds(140)));
        else bar.Width = w;
        // Rounded up, so the countdown reads 8 s at p = 0.25 (10 × 0.75 = 7.5). It reaches 0 only
        // at p = 1, which switches the text to "Reading results".
        int left = (int)Math.Ceiling(Seconds * (1 - p));
        barText.Text = left > 0
            ? "Tracing DPCs and interrupts, " + left + " s left"
            : "Reading results";
    }

    /// <summary>
    /// Zero or negative shows "-". From 100 up the decimals are dropped (250.3 gives "250 µs"), and
    /// below 100 one is kept (42.37 gives "42.4 µs").
    /// </summary>
    static string Us(double v) { return v <= 0 ? "-" : (v >= 100 ? v.ToString("N0") : v.ToString("0.0")) + " µs"; }

    static UIElement Results(LatencyScan scan)
    {
        StackPanel col = K.Col();
        col.Margin = new Thickness(0, 16, 0, 0);

        if (scan.Error != null)
        {
            col.Children.Add(K.Text(scan.Error, 13.5, "Warn", true));
            return col;
        }

        // The first driver in the list is taken as the worst. The headline is chosen by its
        // severity first, then by how many drivers went over the guideline.
        DriverLatency worst = scan.Drivers.FirstOrDefault();
        int over = scan.Drivers.Count(d => d.OverGuide);
        string headline; string tone; string icon;
        if (worst != null && worst.Severe)
        {
            // A driver can be fine across 99 events and take one long stall on the hundredth,
            // and that one is what a game or call hears. Naming it matters more than averaging it away.
            headline = worst.Name + " held a core for " + Us(worst.WorstUs);
            tone = "Bad"; icon = Glyph.Error;
        }
        else if (over > 0)
        {
            headline = over + (over == 1 ? " driver ran" : " drivers ran") + " past Microsoft's guideline, none badly";
            tone = "Warn"; icon = Glyph.Warn;
        }
        else
        {
            headline = "Every driver stayed within Microsoft's guideline";
            tone = "Good"; icon = Glyph.Check;
        }

        StackPanel head = K.Row(K.Margin(K.Icon(icon, 15, tone), 0, 1, 9, 0), K.Bold(headline, 14.5, tone));
        col.Children.Add(head);
        col.Children.Add(K.Margin(K.Text(
            scan.Events.ToString("N0") + " events from " + scan.Drivers.Count + " drivers in " +
            scan.Seconds + " seconds, " + scan.When.ToString("h:mm tt") + ".", 12.5, "Text3"), 26, 2, 0, 12));

        StackPanel table = K.Col();
        table.Children.Add(Row("Driver", "Longest DPC", "Longest interrupt", "Calls", null, true));
        // Only the first eight drivers get rows, each after a one-pixel divider. The dot colour is
        // Bad for Severe, then Warn for OverGuide, and Good otherwise.
        foreach (DriverLatency d in scan.Drivers.Take(8))
        {
            string dot = d.Severe ? "Bad" : (d.OverGuide ? "Warn" : "Good");
            table.Children.Add(new Border { Height = 1, Background = K.Br("Line") });
            // The name and file travel as one string joined by '|' and are split apart again in
            // Row.
            table.Children.Add(Row(d.Name + "|" + d.File, Us(d.DpcMaxUs), Us(d.IsrMaxUs),
                (d.DpcCount + d.IsrCount).ToString("N0"), dot, false));
        }
        col.Children.Add(new Border { BorderBrush = K.Br("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 4, 12, 4), Child = table });

        if (fresh)
        {
            K.Pop(head, 0.85);
            K.Stagger(table.Children.Cast<UIElement>(), 35, 18);
        }

        // The advice prefers a non-kernel driver over the guideline and falls back to any driver
        // over it. With no driver over, no advice line appears.
        DriverLatency offender = scan.Drivers.FirstOrDefault(d => d.OverGuide && d.Kind != "kernel")
            ?? scan.Drivers.FirstOrDefault(d => d.OverGuide);
        if (offender != null)
            col.Children.Add(K.Margin(K.Text("What to try for " + offender.Name + ": " + offender.Advice, 13, "Text", true), 0, 12, 0, 0));
        col.Children.Add(K.Margin(K.Text(
            "Microsoft's driver guidance is under 100 µs for a DPC and 25 µs for an interrupt. Brief spikes past it are common. Spikes over 1 ms are long enough to delay a frame at high refresh rates.",
            12.5, "Text3", true), 0, 8, 0, 0));
        return col;
    }

    /// <summary>
    /// Builds one five-column table row. The header row uses smaller, dimmer text and has no state
    /// dot.
    /// </summary>
    static UIElement Row(string driver, string dpc, string isr, string calls, string state, bool header)
    {
        Grid g = K.Columns("*", "120", "130", "90", "24");
        g.Margin = new Thickness(0, header ? 6 : 7, 0, header ? 6 : 7);
        string tone = header ? "Text3" : "Text";
        if (header)
        {
            g.Children.Add(K.Text(driver, 12, "Text3"));
        }
        else
        {
            // split[0] is the driver name, shown in bold, and split[1] is the file shown beneath
            // it.
            string[] split = driver.Split('|');
            g.Children.Add(K.Col(K.Bold(split[0], 13, "Text"), K.Text(split[1], 11.5, "Text3")));
        }
        TextBlock d1 = header ? K.Text(dpc, 12, "Text3") : K.Bold(dpc, 13, tone);
        TextBlock d2 = header ? K.Text(isr, 12, "Text3") : K.Bold(isr, 13, tone);
        TextBlock d3 = header ? K.Text(calls, 12, "Text3") : K.Text(calls, 12.5, "Text2");
        foreach (TextBlock c in new[] { d1, d2, d3 })
        {
            c.VerticalAlignment = VerticalAlignment.Center;
            c.HorizontalAlignment = HorizontalAlignment.Right;
        }
        g.Children.Add(K.Cell(d1, 1));
        g.Children.Add(K.Cell(d2, 2));
        g.Children.Add(K.Cell(d3, 3));
        if (state != null)
        {
            Border dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = K.Br(state), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(K.Cell(dot, 4));
        }
        return g;
    }
}
}
