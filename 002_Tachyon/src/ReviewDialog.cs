/*
 * Shows a review overlay listing the tweaks to apply and to undo, runs them in the background, and
 * then reports a result for each one. The constructor wraps the shared `body` panel in a centered
 * card and fills it with `ShowPlan`. The Apply button or `Confirm` calls `Run`, which replaces the
 * plan with a progress view, optionally creates a restore point, reverts the `undo` list, then
 * applies the `apply` list. When that work is done, `ShowResults` rebuilds `body` and completes
 * `Finished`. `Words` maps impact levels and categories to labels, colour keys and page keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon {
  public sealed class ReviewDialog : Grid {
    readonly MainWindow win;
    readonly List<Tweak> apply, undo;
    readonly StackPanel body = new StackPanel();
    /// <summary>
    /// Set only at the end of `ShowResults`, so awaiting `Finished` waits for the whole run to
    /// complete. The Cancel button does not set it.
    /// </summary>
    readonly TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>();
    /// <summary>
    /// Starts as true, the switch in `ShowPlan` keeps it in step with the user's choice, and `Run`
    /// reads it once.
    /// </summary>
    bool restorePoint = true;

    public ReviewDialog(MainWindow win, List<Tweak> apply, List<Tweak> undo) {
      this.win = win; this.apply = apply; this.undo = undo;
      var scroll = new ScrollViewer {
        Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 660
      };
      var card = K.Card(scroll, 24);
      card.Width = 680;
      card.HorizontalAlignment = HorizontalAlignment.Center;
      card.VerticalAlignment = VerticalAlignment.Center;
      card.Background = K.Br("Well"); card.BorderBrush = K.Br("LineHi");
      Children.Add(card);
      ShowPlan();
    }

    public Task Finished => finished.Task;
    public void Confirm() { Run(); }

    void ShowPlan() {
      body.Children.Clear();
      // Counts both lists. For example, 2 applies plus 1 undo gives "Review 3 changes", and a
      // total of exactly 1 uses the singular wording.
      var total = apply.Count + undo.Count;
      body.Children.Add(K.Title(total == 1 ? "Review 1 change" : "Review " + total + " changes", 23));
      body.Children.Add(K.Margin(K.Text("Nothing has changed yet. This is exactly what will happen.",
                                        14, "Text2"), 0, 4, 0, 14));
      foreach (var t in apply) body.Children.Add(Item(t, false));
      foreach (var t in undo)  body.Children.Add(Item(t, true));

      // Only the `apply` list is checked, because `undo` entries are shown as reverts rather than
      // new trade-offs.
      if (apply.Any(t => t.Risk == Risk.Intrusive))
        body.Children.Add(K.Margin(K.Text("This includes a security trade-off. Read it before you continue.",
                                          13.5, "Bad", bold: true), 0, 4, 0, 10));
      // The baseline warning appears only when there is no `State.Latest` and something will be
      // applied, so an undo-only plan skips it.
      if (State.Latest == null && apply.Count > 0) {
        var warn = K.Columns("*", "auto");
        var wtext = K.Text("You have no baseline, so you won't be able to prove the result.", 13.5, "Warn", bold: true);
        wtext.VerticalAlignment = VerticalAlignment.Center;
        warn.Children.Add(wtext);
        warn.Children.Add(K.Cell(K.Link("Go to Proof Lab", () => { win.CloseOverlay(); win.Go("proof"); }), 1));
        body.Children.Add(K.Margin(warn, 0, 4, 0, 10));
      }
      var toggle = new System.Windows.Controls.Primitives.ToggleButton {
        Style = K.St("Switch"), IsChecked = restorePoint, Margin = new Thickness(0, 0, 12, 0)
      };
      // Because `IsChecked` is seeded from `restorePoint`, the user's choice survives if
      // `ShowPlan` builds the panel again.
      toggle.Click += (s, e) => restorePoint = toggle.IsChecked == true;
      var restoreRow = K.Row(toggle, K.Text("Create a system restore point first", 14));
      ((TextBlock)restoreRow.Children[1]).VerticalAlignment = VerticalAlignment.Center;
      // The row is added only when there are tweaks to apply, which matches the `wantRestore`
      // condition in `Run`.
      if (apply.Count > 0) body.Children.Add(K.Margin(restoreRow, 0, 6, 0, 16));

      var actions = K.Row(K.Ghost("Cancel", null, win.CloseOverlay),
                          K.Margin(K.Primary(total == 1 ? "Apply 1 change" : "Apply " + total + " changes",
                                             Glyph.Bolt, Run), 10, 0, 0, 0));
      actions.HorizontalAlignment = HorizontalAlignment.Right;
      actions.Margin = new Thickness(0, 4, 0, 0);
      body.Children.Add(actions);
    }

    /// <summary>
    /// For undo entries, `t.Ours` picks the wording: restoring the earlier value, or returning to
    /// the Windows default. Apply entries list each operation's `Describe()` text instead, plus the
    /// trade-off note when the risk is not Recommended.
    /// </summary>
    static UIElement Item(Tweak t, bool isUndo) {
      var head = K.Wrap(K.Margin(K.Bold(t.Title, 14), 0, 0, 10, 3));
      if (isUndo) head.Children.Add(K.Pill(t.Ours ? "Undo" : "Turn off", "Warn"));
      if (t.Reboot) head.Children.Add(K.Pill("Restart", "Text2"));
      var inner = K.Col(head);
      if (isUndo) {
        inner.Children.Add(K.Margin(K.Code(t.Ours ? "Restores the value from before this change." : "Returns this to the Windows default."), 0, 0, 0, 2));
      } else {
        foreach (var op in t.Ops) inner.Children.Add(K.Margin(K.Code(op.Describe()), 0, 0, 0, 2));
      }
      if (!isUndo && t.Risk != Risk.Recommended)
        inner.Children.Add(K.Margin(K.Text(t.TradeOff, 13, "Warn", bold: true), 0, 4, 0, 0));
      return new Border {
        Background = K.Br("CardFill"), BorderBrush = K.Br("Line"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 9, 13, 9),
        Margin = new Thickness(0, 0, 0, 8), Child = inner
      };
    }

    /// <summary>
    /// The work runs inside `Task.Run` so the UI thread stays free. Status text is posted back
    /// through the captured `Dispatcher` with `BeginInvoke`, because `status` belongs to the UI
    /// thread.
    /// </summary>
    async void Run() {
      body.Children.Clear();
      body.Children.Add(K.Title("Working", 23));
      var status = K.Text("Starting", 14, "Text2");
      status.Margin = new Thickness(0, 6, 0, 0);
      body.Children.Add(status);

      string restoreNote = null;
      var results = new List<ApplyResult>();
      var ui = Dispatcher;
      // Read on the UI thread before the background task starts, so the task uses a fixed value.
      var wantRestore = restorePoint && apply.Count > 0;
      await Task.Run(() => {
        if (wantRestore) {
          ui.BeginInvoke((Action)(() => status.Text = "Creating a restore point"));
          // The object from `Guard.Arm()` is disposed as soon as `RestorePoint.Create` returns.
          // The note it yields replaces the default subtitle on the results screen.
          using (Guard.Arm()) restoreNote = RestorePoint.Create();
        }
        // Reverts run before applies, so results list every revert first.
        foreach (var t in undo) {
          // Copied into a per-iteration local so each posted lambda shows its own title.
          var name = t.Title;
          ui.BeginInvoke((Action)(() => status.Text = "Reverting " + name));
          results.Add(Engine.Revert(t));
        }
        foreach (var t in apply) {
          var name = t.Title;
          ui.BeginInvoke((Action)(() => status.Text = "Applying " + name));
          results.Add(Engine.TurnOn(t));
        }
        // Runs after every change, while still on the background thread.
        State.RefreshTweaks();
      });
      // The continuation after `await` resumes on the context that called `Run`, so `ShowResults`
      // can touch `body`.
      ShowResults(results, restoreNote);
    }

    void ShowResults(List<ApplyResult> results, string restoreNote) {
      var ok = results.Count(r => r.Ok);
      var failed = results.Count - ok;
      // True only if at least one successful result's tweak needs a restart. Failed tweaks never
      // prompt a restart.
      var reboot = results.Any(r => r.Ok && r.Tweak.Reboot);

      body.Children.Clear();
      // With no failures, the headline reads "All changes undone" only when every result is an
      // undo. Otherwise a partial run reads like "3 of 4 changes worked".
      var headline = failed == 0 ? (results.All(r => r.Undo) ? "All changes undone" : "All changes verified")
                                 : (ok + " of " + results.Count + " changes worked");
      body.Children.Add(K.Title(headline, 23));
      body.Children.Add(K.Margin(K.Text(restoreNote ?? "Each result below comes from reading the setting back.",
                                        14, "Text2", wrap: true), 0, 4, 0, 14));
      foreach (var r in results) {
        var row = K.Columns("28", "*");
        var icon = K.Icon(r.Ok ? Glyph.Check : Glyph.Error, 15, r.Ok ? "Good" : "Bad");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        row.Children.Add(icon);
        row.Children.Add(K.Cell(K.Col(
          K.Bold((r.Undo ? "Reverted: " : "") + r.Tweak.Title, 14),
          K.Text(r.Message, 13, r.Ok ? "Text2" : "Bad", wrap: true)), 1));
        row.Margin = new Thickness(0, 0, 0, 10);
        body.Children.Add(row);
      }
      if (reboot)
        body.Children.Add(K.Margin(K.Text("Restart your PC for these changes to take effect. Run Proof Lab after that.",
                                          14, "Warn", bold: true), 0, 6, 0, 12));
      var actions = K.Row();
      actions.HorizontalAlignment = HorizontalAlignment.Right;
      actions.Margin = new Thickness(0, 6, 0, 0);
      actions.Children.Add(K.Ghost("Done", null, win.CloseOverlay));
      // When a restart is needed, the main button runs `shutdown.exe /r /t 0`, an immediate
      // reboot. Otherwise it closes the overlay and opens the proof page.
      actions.Children.Add(K.Margin(reboot
        ? K.Primary("Restart now", Glyph.Refresh, () => Process.Start("shutdown.exe", "/r /t 0"))
        : K.Primary("Open Proof Lab", Glyph.Flask, () => { win.CloseOverlay(); win.Go("proof"); }), 10, 0, 0, 0));
      body.Children.Add(actions);
      // `TrySetResult` avoids an exception if the task has already been completed.
      finished.TrySetResult(true);
    }
  }

  public static class Words {
    /// <summary>
    /// Pads to 280 ms from when the clock started. For example, 100 ms elapsed gives a 180 ms
    /// delay. It returns at once if motion is off or the time has passed.
    /// </summary>
    public static Task LetSlideFinish(Stopwatch clock) {
      var left = 280 - (int)clock.ElapsedMilliseconds;
      return (K.Motion && left > 0) ? Task.Delay(left) : Task.FromResult(0);
    }
    /// <summary>
    /// Any value without its own case, including `Enabler`, falls to "Unlocks a feature".
    /// </summary>
    public static string Impact(Impact i) {
      switch (i) {
        case Tachyon.Impact.Major: return "Large gain";
        case Tachyon.Impact.Moderate: return "Medium gain";
        case Tachyon.Impact.Minor: return "Small gain";
        case Tachyon.Impact.Micro: return "Microseconds";
        case Tachyon.Impact.Consistency: return "Consistency";
        default: return "Unlocks a feature";
      }
    }
    /// <summary>
    /// Only `Major`, `Moderate` and `Enabler` get an accent colour key; everything else uses
    /// "Text2".
    /// </summary>
    public static string ImpactColor(Impact i) {
      switch (i) {
        case Tachyon.Impact.Major: return "Cyan";
        case Tachyon.Impact.Moderate: return "Sky";
        case Tachyon.Impact.Enabler: return "Violet";
        default: return "Text2";
      }
    }
    /// <summary>
    /// Unrecognised categories are routed to the "windows" page.
    /// </summary>
    public static string PageOf(string category) {
      switch (category) {
        case Cat.Latency: return "latency";
        case Cat.Fps: return "fps";
        case Cat.Kernel: return "kernel";
        case Cat.Network: return "network";
        default: return "windows";
      }
    }
  }
}
