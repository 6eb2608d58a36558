/*
 * Drives a five-page setup wizard (Welcome, License agreement, Options, Install, Finish) inside
 * one WPF window, swapping the right-hand content with Show while the left panel's step list
 * follows along. Shared fields carry the user's choices and the run state from page to page: page,
 * accepted, desktop, launch, mode, failed, error, welcomeError and confirmRemove. The Next button
 * has no fixed job: each page registers an action through SetNext, which either moves to another
 * page or starts RunInstall or RunUninstall. Those two run the work from SetupProgram and Install
 * off the UI thread and set installing, which blocks closing until they end. When a screenshot
 * folder is given, Screenshots steps through every page by setting fields directly, saves each one
 * as a PNG, then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Tachyon
{
    // Our own installer, in the same shell as the app: no menus, no chrome strip, our own
    // pages from Welcome to Finish. The work itself is in SetupProgram and runs off the UI thread.
    public sealed class SetupWindow : Window
    {
        // Segoe MDL2 glyphs, by codepoint: folder, magnifier, trash can.
        private const string Folder = "\uE8B7";
        private const string Search = "\uE721";
        private const string Trash = "\uE74D";

        /// <summary>
        /// The index in this array is the page number Show works with, from 0 for Welcome to 4 for
        /// Finish. Show clamps every target into that range, and UpdateSteps draws one dot per
        /// name.
        /// </summary>
        private static readonly string[] StepNames =
        { "Welcome", "License agreement", "Options", "Install", "Finish" };

        /// <summary>
        /// When set, Finish does not launch the installed program, and the constructor schedules
        /// Screenshots to run once the window has loaded.
        /// </summary>
        private readonly string shots;            // null: normal run; a folder: also write PNGs
        /// <summary>
        /// Loaded once in the constructor. Null means a Setup built without the program inside:
        /// that forces the failed Install page, keeps Try again disabled and makes RunInstall
        /// return at once. Its length gives the KB figure on Welcome, and it is passed to the
        /// install steps and to Verify.
        /// </summary>
        private readonly byte[] payload;
        private readonly Streaks streaks;
        private readonly Grid content;
        private readonly StackPanel stepList;
        /// <summary>
        /// Created once and reused on every page; Show changes only their visibility and enabled
        /// state, and SetNext changes Next's label and action.
        /// </summary>
        private readonly Button back, next, cancel;
        /// <summary>
        /// The last TextBlock inside Next's content, so SetNext can relabel the button without
        /// rebuilding it.
        /// </summary>
        private readonly TextBlock nextLabel;

        /// <summary>
        /// After Show has clamped it, this is always between 0 and 4.
        /// </summary>
        private int page;
        /// <summary>
        /// Kept outside the page so that going Back to the agreement and forward again keeps the
        /// box ticked and Next enabled.
        /// </summary>
        private bool accepted;
        /// <summary>
        /// Read by Options, the install steps, Verify and the Finished text. A repair overwrites it
        /// with whether the installed copy already has a desktop shortcut.
        /// </summary>
        private bool desktop = true;
        /// <summary>
        /// Whether Finish opens the installed program; RunUninstall clears it.
        /// </summary>
        private bool launch = true;
        /// <summary>
        /// True only while RunInstall or RunUninstall is doing its work; while set, it blocks
        /// closing the window and starting a second run.
        /// </summary>
        private bool installing;
        /// <summary>
        /// On page 3 this chooses the failure view instead of the progress view, and it also
        /// decides whether the last step counts as done in the step list.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Chooses the headings on the Installing and Finished pages, what page 4 shows, and what
        /// Try again runs again.
        /// </summary>
        private string mode = "install";          // install | repair | uninstall
        private bool confirmRemove;               // asking "are you sure?" on the Welcome page
        /// <summary>
        /// Shown under the Welcome card; it is set when Repair or Uninstall finds the program open.
        /// </summary>
        private string welcomeError;
        /// <summary>
        /// Shown on Options when the program was open, and on the Failed page when a step threw or
        /// Verify reported a problem.
        /// </summary>
        private string error;
        /// <summary>
        /// The action the current page registered through SetNext; the Next click handler calls it
        /// if one is set.
        /// </summary>
        private Action nextAction;

        /// <summary>
        /// Refilled by Installing with one entry per install step, in order, so MarkStep can find a
        /// step's row by its index.
        /// </summary>
        private readonly List<TextBlock> stepIcons = new List<TextBlock>();
        private readonly List<TextBlock> stepLabels = new List<TextBlock>();
        /// <summary>
        /// Recreated each time the Installing view is built; SetProgress measures its parent, the
        /// track, to size it.
        /// </summary>
        private Border bar;                        // the progress fill
        private TextBlock percent;

        /// <summary>
        /// Builds the whole layout once, then shows the first page. If the payload is missing it
        /// goes straight to the failure page and explains why.
        /// </summary>
        public SetupWindow(string shots)
        {
            this.shots = shots;
            payload = SetupProgram.Payload();
            streaks = new Streaks();
            content = new Grid();
            stepList = new StackPanel();

            Title = "Tachyon Setup";
            Width = 900; Height = 600;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = K.Br("Bg");
            FontFamily = K.Ui;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            K.Chrome(this, 44);

            // Moving streaks on the left panel: they stop while the window is in the background.
            Activated += (s, e) => streaks.Start();
            Deactivated += (s, e) => streaks.Stop();
            Closing += (s, e) => { if (installing) e.Cancel = true; }; // no closing mid-write

            var root = new Grid { Background = K.Br("Bg") };
            // A fixed 290-pixel left column holds the streaks panel and the step list; the right
            // column takes the rest.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(Side());

            var right = new Grid();
            Grid.SetColumn(right, 1);
            right.RowDefinitions.Add(new RowDefinition());
            // The first row holds the page content and takes the free space; the Auto row below it
            // holds the button bar.
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // One halo centred behind the whole cell (both rows), so every page shares
            // it and nothing changes when the buttons appear or leave.
            var cosmos = new Cosmos(0.9);
            Grid.SetRowSpan(cosmos, 2);
            right.Children.Add(cosmos);

            content.Margin = new Thickness(48, 52, 48, 16);
            right.Children.Add(content);

            // The caption buttons sit in the top-right corner of the content area. Close goes
            // through TryClose, so it does nothing while installing.
            var caption = K.Row(
                K.Caption("Caption", Glyph.Min, () => WindowState = WindowState.Minimized),
                K.Caption("CaptionClose", Glyph.Close, TryClose));
            caption.HorizontalAlignment = HorizontalAlignment.Right;
            caption.VerticalAlignment = VerticalAlignment.Top;
            right.Children.Add(caption);

            // Back is visible only on pages 1 and 2, so page - 1 always lands on Welcome or on the
            // agreement.
            back = K.Ghost("Back", onClick: () => Show(page - 1));
            cancel = K.Ghost("Cancel", onClick: TryClose);
            // Calls whatever the current page set: for example Show(1) on Welcome, or RunInstall
            // on Options.
            next = K.Primary("Next", onClick: () => { if (nextAction != null) nextAction(); });
            nextLabel = ((StackPanel)next.Content).Children.OfType<TextBlock>().Last();
            next.MinWidth = 110;

            var actions = K.Row(back, K.Margin(next, 10, 0, 0, 0), K.Margin(cancel, 10, 0, 0, 0));
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            // A translucent dark bar with a 1-pixel top line, so the buttons stay readable over
            // the halo painted behind both rows.
            var bottom = new Border
            {
                BorderBrush = K.Br("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(48, 16, 32, 18),
                Child = actions,
                Background = new SolidColorBrush(Color.FromArgb(150, 10, 11, 14)),
            };
            Grid.SetRow(bottom, 1);
            right.Children.Add(bottom);

            root.Children.Add(right);
            Content = root;

            // Without a payload the Welcome page is never shown. failed is set first so that
            // Show(3) builds the Failed view, and Show keeps Try again disabled because payload is
            // null.
            if (payload == null)
            {
                error = "This Setup was built without Tachyon inside it. Run build.ps1 again.";
                failed = true;
            }
            Show(failed ? 3 : 0);

            // Waits for Loaded so the first page has been laid out and drawn before anything is
            // captured.
            if (shots != null) Loaded += async (s, e) => await Screenshots();
        }

        /// <summary>
        /// Shared by the caption close button and Cancel. While installing it does nothing, in line
        /// with the Closing handler that cancels any other way of closing.
        /// </summary>
        private void TryClose()
        {
            if (!installing) Close();
        }

        // ----- the left panel: the same streaks the app has ----------------------

        private UIElement Side()
        {
            var side = new Grid { Background = K.Br("HeroFill") };
            side.Children.Add(streaks);
            side.Children.Add(new Border { BorderBrush = K.Br("Line"), BorderThickness = new Thickness(0, 0, 1, 0) });

            var logo = K.Halo(K.LogoTile(52), -3, 0.6);
            logo.HorizontalAlignment = HorizontalAlignment.Left;
            K.Float(logo, 3);

            var heading = K.Title("Tachyon", 28);
            heading.Margin = new Thickness(0, 18, 0, 2);

            var stack = K.Col(logo, heading, K.Text("Setup", 14.5, "Text2", false));
            stepList.Margin = new Thickness(0, 34, 0, 0);
            stack.Children.Add(stepList);
            stack.Margin = new Thickness(36, 64, 28, 0);
            side.Children.Add(stack);

            var version = K.Text("Version 1.0.0", 12, "Text3", false);
            version.Margin = new Thickness(36, 0, 0, 22);
            version.VerticalAlignment = VerticalAlignment.Bottom;
            side.Children.Add(version);

            return side;
        }

        /// <summary>
        /// Rebuilds all five step rows for the current page. Earlier steps get a check, the current
        /// step gets a filled, numbered dot, and later steps get an outlined number.
        /// </summary>
        private void UpdateSteps()
        {
            stepList.Children.Clear();
            for (int i = 0; i < StepNames.Length; i++)
            {
                // The last step also counts as done when it is the current page and nothing
                // failed. So on a successful Finish all five dots show checks: with page 4 and
                // failed false, i = 4 is done.
                bool done = i < page || (i == page && page == 4 && !failed);
                bool current = i == page;

                var dot = new Border
                {
                    Width = 24, Height = 24,
                    CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(1),
                };
                TextBlock mark;
                // done is tested before current, so on a successful Finish page the last dot shows
                // the check while its label still gets the current-step style and the pop.
                if (done)
                {
                    dot.Background = new SolidColorBrush(K.Soft("Good", 0x28));
                    dot.BorderBrush = new SolidColorBrush(K.Soft("Good", 0x8C));
                    mark = K.Icon(Glyph.Check, 11, "Good");
                }
                else if (current)
                {
                    dot.Background = K.Br("Accent");
                    dot.BorderBrush = K.Br("Sky");
                    mark = K.Bold((i + 1).ToString(), 12, "Text");
                }
                else
                {
                    dot.Background = Brushes.Transparent;
                    dot.BorderBrush = K.Br("LineHi");
                    mark = K.Bold((i + 1).ToString(), 12, "Text3");
                }
                mark.HorizontalAlignment = HorizontalAlignment.Center;
                mark.VerticalAlignment = VerticalAlignment.Center;
                dot.Child = mark;

                var name = K.Bold(StepNames[i], 13.5, current ? "Text" : (done ? "Text2" : "Text3"));
                name.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
                name.VerticalAlignment = VerticalAlignment.Center;

                var row = K.Row(K.Margin(dot, 0, 0, 12, 0), name);
                row.Margin = new Thickness(0, 0, 0, 14);
                stepList.Children.Add(row);

                // The current step's dot pops in.
                if (current && K.Motion) K.Pop(dot, 0.7);
            }
        }

        // ----- pages --------------------------------------------------------------

        private void Show(int target)
        {
            // For example, Show(-1) gives page 0 and Show(7) gives page 4.
            page = Math.Max(0, Math.Min(StepNames.Length - 1, target));
            content.Children.Clear();

            // Back only on the License and Options pages, Cancel up to Options; from
            // Install on, only Finish and, if something went wrong, Try again / Close.
            back.Visibility = (page >= 1 && page <= 2) ? Visibility.Visible : Visibility.Collapsed;
            cancel.Visibility = page <= 2 ? Visibility.Visible : Visibility.Collapsed;
            // Hidden, not collapsed, so the button row keeps its layout while installing.
            next.Visibility = (page == 3 && !failed) ? Visibility.Hidden : Visibility.Visible;
            // Reset here because pages 1 and 3 turn it off; each of those cases turns it off again
            // below.
            next.IsEnabled = true;

            UIElement body;
            switch (page)
            {
                case 0:
                    body = Welcome();
                    SetNext("Next", () => Show(1));
                    break;
                case 1:
                    body = Agreement();
                    SetNext("Next", () => Show(2));
                    // Next stays disabled until the box is ticked; the checkbox handler in
                    // Agreement then enables it directly.
                    next.IsEnabled = accepted;
                    break;
                case 2:
                    body = Options();
                    SetNext("Install", () => RunInstall("install"));
                    break;
                case 3:
                    // Page 3 is either the live progress view or the failure view. Try again
                    // reruns whatever ran last: an uninstall, or RunInstall with the current mode
                    // (install or repair).
                    body = failed ? Failed() : Installing();
                    SetNext(failed ? "Try again" : "Next",
                        () => { if (mode == "uninstall") RunUninstall(); else RunInstall(mode); });
                    next.IsEnabled = failed && payload != null;  // a half-built Setup can only be closed
                    // Cancel comes back only on failure, so the user can leave instead of trying
                    // again.
                    cancel.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
                    break;
                default:
                    // Page 4 doubles as the end of an uninstall: mode picks between the Removed
                    // view, with a Close label, and the Finished view.
                    body = mode == "uninstall" ? Removed() : Finished();
                    SetNext(mode == "uninstall" ? "Close" : "Finish", Finish);
                    break;
            }
            content.Children.Add(body);
            UpdateSteps();
            // The page's parts come in one after another.
            if (body is Panel panel)
                K.Stagger(panel.Children.Cast<UIElement>(), 40, 10);
        }

        /// <summary>
        /// Only the label and the delegate change; the button and its click handler stay the same.
        /// </summary>
        private void SetNext(string label, Action action)
        {
            nextLabel.Text = label;
            nextAction = action;
        }

        /// <summary>
        /// Adds the small eyebrow line and the large title to the given stack. It returns the
        /// title, though the callers shown here don't use it.
        /// </summary>
        private static TextBlock Heading(string eyebrow, string title, StackPanel into)
        {
            into.Children.Add(K.Margin(K.Eyebrow(eyebrow, "Sky"), 0, 0, 0, 6));
            var heading = K.Title(title, 28);
            heading.Foreground = K.Br("TitleFill");   // the stroke-and-fill gradient the hero title uses
            into.Children.Add(heading);
            return heading;
        }

        // Rows stacked together for one card. The last one contributes no
        // bottom margin of its own: the card's padding alone gives it as much space
        // below its text as above it, instead of twice as much.
        private static StackPanel Facts(params FrameworkElement[] rows)
        {
            // Every caller passes at least one row. This overrides the 12-pixel bottom margin that
            // Fact gave the last row.
            rows[rows.Length - 1].Margin = new Thickness(0);
            return K.Col(rows);
        }

        // A short explanation beside a glyph.
        private static FrameworkElement Fact(string glyph, string title, string detail)
        {
            var row = K.Columns(new[] { "34", "*" });
            var icon = K.Icon(glyph, 15, "Sky");
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 2, 0, 0);
            row.Children.Add(icon);
            row.Children.Add(K.Cell(K.Col(K.Bold(title, 14, "Text"), K.Text(detail, 13, "Text2", true)), 1));
            row.Margin = new Thickness(0, 0, 0, 12);
            return row;
        }

        /// <summary>
        /// Two variants. When the program's exe already exists, it offers to install over it,
        /// Repair or Uninstall (or the removal confirmation while confirmRemove is set), plus any
        /// welcomeError. Otherwise it describes what Setup will do.
        /// </summary>
        private FrameworkElement Welcome()
        {
            var stack = K.Col();

            if (File.Exists(Install.Exe))
            {
                Heading("Welcome", "Tachyon is already installed", stack);
                stack.Children.Add(K.Margin(
                    K.Text("Press Next to install this version over it, or repair or remove the copy that's there. Your settings, backups and license stay either way.", 14.5, "Text2", true),
                    0, 8, 0, 20));
                // The build line compares the link time of the installed exe with that of the
                // payload. When the installed one is older, the line adds that this Setup is
                // newer; otherwise it just ends with a period.
                var details = Fact(Folder, "Installed in " + Install.Dir,
                        "Built " + Install.LinkTime(Install.Exe).ToLocalTime().ToString("MMM d, yyyy h:mm tt")
                        + (Install.LinkTime(Install.Exe) < Install.LinkTime(payload) ? ". This Setup has a newer build." : "."));

                // While removal is being confirmed, the Repair and Uninstall descriptions are
                // dropped; only the location row stays above the confirmation panel.
                var card = confirmRemove
                    ? Facts(details)
                    : Facts(details,
                        Fact(Glyph.Refresh, "Repair", "Writes the program again and puts back its Start entry and Apps entry, in case something was damaged or deleted."),
                        Fact(Trash, "Uninstall", "Removes the program, its shortcuts and its Apps entry."));
                stack.Children.Add(K.Card(K.Col(card, confirmRemove ? RemoveConfirm() : Maintenance()), 20));
                if (welcomeError != null)
                {
                    var note = K.Row(K.Margin(K.Icon(Glyph.Error, 13, "Bad"), 0, 2, 8, 0), K.Text(welcomeError, 13, "Bad", true));
                    note.Margin = new Thickness(2, 12, 0, 0);
                    stack.Children.Add(note);
                }
                return stack;
            }

            Heading("Welcome", "Install Tachyon", stack);
            stack.Children.Add(K.Margin(
                K.Text("Setup puts Tachyon on this PC so you can open it from Start like any other app. It takes a few seconds.", 14.5, "Text2", true),
                0, 8, 0, 22));
            stack.Children.Add(K.Card(Facts(
                Fact(Folder, "Installs to " + Install.Dir,
                    "A single program, about " + Math.Max(1, (payload == null ? 0 : payload.Length) / 1024) + " KB. Nothing runs in the background."),
                Fact(Search, "Adds it to Start and search", "Type Tachyon in Start search to open it."),
                Fact("\uE9E9", "Lists it in Settings > Apps", "So it uninstalls cleanly, like any other app."),
                Fact("\uEA18", "Asks for your license key", "The first time you open it. Activating needs internet once.")), 20));
            return stack;
        }

        // Repair and Uninstall, shown once a copy of Tachyon is already on this PC.
        private FrameworkElement Maintenance()
        {
            var repairButton = K.Ghost("Repair", Glyph.Refresh, () => RunInstall("repair"));
            var removeButton = K.Ghost("Uninstall", Trash, () => { confirmRemove = true; welcomeError = null; Show(0); });
            // Both buttons get smaller padding and type so they fit inside the card under the fact
            // rows.
            foreach (var b in new[] { repairButton, removeButton })
            {
                b.Padding = new Thickness(13, 7, 14, 7);
                b.FontSize = 13;
            }
            var row = K.Row(repairButton, K.Margin(removeButton, 8, 0, 0, 0));
            row.Margin = new Thickness(2, 14, 0, 0);
            return row;
        }

        // Removing Tachyon takes a second, deliberate click: the usual "are you sure?" step.
        private FrameworkElement RemoveConfirm()
        {
            var panel = K.Col(
                K.Bold("Remove Tachyon from this PC?", 14, "Bad"),
                K.Margin(K.Text("Settings you changed with it stay as they are. To put them back first, open it and use Undo everything on the Safety page.", 13, "Text2", true), 0, 4, 0, 12));
            var remove = K.Primary("Uninstall", onClick: () => RunUninstall());
            var keep = K.Ghost("Keep it", onClick: () => { confirmRemove = false; Show(0); });
            panel.Children.Add(K.Row(remove, K.Margin(keep, 8, 0, 0, 0)));
            return new Border
            {
                BorderBrush = K.Br("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(0, 14, 0, 0),
                Child = panel,
            };
        }

        /// <summary>
        /// Renders the terms as paragraphs in a fixed-height scroll area, then the accept checkbox
        /// that decides whether Next is enabled.
        /// </summary>
        private FrameworkElement Agreement()
        {
            var stack = K.Col();
            Heading("Step 2 of 4", "License agreement", stack);
            stack.Children.Add(K.Margin(K.Text("Please read it. You need to accept it to install Tachyon.", 14, "Text2", true), 0, 6, 0, 14));

            var text = K.Col();
            bool first = true;
            // Paragraphs are split on blank lines after CRLF is turned into LF. For example,
            // "A\r\n\r\nB" becomes "A\n\nB" and splits into "A" and "B"; a separator line holding
            // only spaces also counts as blank because of \s*.
            foreach (var piece in Regex.Split(SetupProgram.Terms().Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
            {
                var paragraph = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = K.Br("Text2"),
                    Margin = new Thickness(0, 0, 0, 10),
                    LineHeight = 19,
                };
                string line = piece.Trim();
                // The title (the first paragraph) then each clause's own number and heading,
                // bolded, the way a real agreement is laid out; body text stays gray.
                var numbered = Regex.Match(line, @"^(\d+\.\s+[^.]+\.)\s*(.*)$", RegexOptions.Singleline);
                // The first paragraph is always styled as the title, even if it also matches the
                // numbered pattern.
                if (first)
                {
                    paragraph.Inlines.Add(new Run(line) { FontWeight = FontWeights.SemiBold, Foreground = K.Br("Text"), FontSize = 14 });
                    first = false;
                }
                else if (numbered.Success)
                {
                    paragraph.Inlines.Add(new Run(numbered.Groups[1].Value + " ") { FontWeight = FontWeights.SemiBold, Foreground = K.Br("Text") });
                    paragraph.Inlines.Add(new Run(numbered.Groups[2].Value));
                }
                else
                {
                    paragraph.Inlines.Add(new Run(line));
                }
                text.Children.Add(paragraph);
            }
            // Sized so the title and the Accept row stay on screen at 900x600.
            var scroll = new ScrollViewer
            {
                Content = text,
                Height = 236,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(18, 14, 12, 4),
            };
            stack.Children.Add(new Border
            {
                Background = K.Br("Well"),
                BorderBrush = K.Br("LineHi"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = scroll,
            });

            // Starts from accepted, so the tick survives leaving the page and coming back.
            var agree = new CheckBox
            {
                Style = K.St("Check"),
                Content = "I accept the license agreement",
                IsChecked = accepted,
                Margin = new Thickness(2, 16, 0, 0),
            };
            // Click is raised by user clicks, not by the IsChecked assignment above. The handler
            // enables Next itself because Show sets Next's state only when the page is built.
            agree.Click += (s, e) => { accepted = agree.IsChecked == true; next.IsEnabled = accepted; };
            stack.Children.Add(agree);
            return stack;
        }

        private FrameworkElement Options()
        {
            var stack = K.Col();
            Heading("Step 3 of 4", "Choose options", stack);
            stack.Children.Add(K.Margin(K.Text("Setup is ready. Press Install to put Tachyon on this PC.", 14, "Text2", true), 0, 6, 0, 18));

            // Where it goes isn't a choice: it always installs to the same folder,
            // shown here for information only.
            var pathCard = K.Col(K.Margin(K.Eyebrow("Install location", "Text3"), 0, 0, 0, 6));
            // The folder is shown in the monospaced font; there is no control to change it.
            var pathText = K.Text(Install.Dir, 14.5, "Text", false);
            pathText.FontFamily = K.Mono;
            pathCard.Children.Add(pathText);
            pathCard.Children.Add(K.Margin(K.Text("Tachyon always installs here, so updates and uninstalling can find it.", 12.5, "Text3", true), 0, 6, 0, 0));
            stack.Children.Add(K.Card(pathCard, 18));

            // The Start entry is checked and disabled (on, and not something you can
            // untick).
            var start = new CheckBox
            {
                Style = K.St("Check"),
                Content = "Add to Start and search",
                IsChecked = true,
                IsEnabled = false,
                Margin = new Thickness(2, 18, 0, 0),
            };
            var shortcut = new CheckBox
            {
                Style = K.St("Check"),
                Content = "Add a desktop shortcut",
                IsChecked = desktop,
                Margin = new Thickness(2, 14, 0, 0),
            };
            // Saved in desktop, which the install steps, Verify and the Finished text read later.
            shortcut.Click += (s, e) => desktop = shortcut.IsChecked == true;
            stack.Children.Add(start);
            // Without this the second box sits only 14px below the disabled one,
            // close enough that it reads as one checkbox that won't reveal its hint.
            stack.Children.Add(K.Margin(K.Text("Always added, so you can find it by typing its name.", 12.5, "Text3", false), 33, 3, 0, 0));
            stack.Children.Add(shortcut);

            // Here error comes from RunInstall when the program was open. It is cleared when an
            // install actually starts.
            if (error != null)
            {
                var note = K.Row(K.Margin(K.Icon(Glyph.Error, 13, "Bad"), 0, 2, 8, 0), K.Text(error, 13, "Bad", true));
                note.Margin = new Thickness(2, 18, 0, 0);
                stack.Children.Add(note);
            }
            return stack;
        }

        /// <summary>
        /// Builds the progress view: a percentage label, an 8-pixel track with a zero-width fill,
        /// and one dimmed row per step. The rows come from SetupProgram.Steps with the same
        /// arguments RunInstall passes, so row i matches step i. The icon and label lists are
        /// cleared and refilled each time this view is built.
        /// </summary>
        private FrameworkElement Installing()
        {
            var stack = K.Col();
            Heading(mode == "repair" ? "Repair" : "Step 4 of 4", (mode == "repair" ? "Repairing " : "Installing ") + "Tachyon", stack);
            stack.Children.Add(K.Margin(K.Text("This only takes a moment.", 14, "Text2", true), 0, 6, 0, 22));

            var track = new Grid { Height = 8 };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(0x16, 0x20, 0x3A)) });
            bar = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = K.Br("Accent"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
            };
            track.Children.Add(bar);

            percent = K.Bold("0%", 13, "Text2");
            percent.HorizontalAlignment = HorizontalAlignment.Right;
            percent.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(percent);
            stack.Children.Add(track);

            var steps = K.Col();
            steps.Margin = new Thickness(0, 24, 0, 0);
            stepIcons.Clear();
            stepLabels.Clear();
            foreach (var step in SetupProgram.Steps(payload, desktop, mode == "repair"))
            {
                var mark = K.Icon(Glyph.Check, 13, "Text3");   // filled in once this step runs
                mark.Opacity = 0.35;       // waiting, not done yet
                mark.Width = 26;           // one width for every step, so the labels don't shift
                var label = K.Text(step.Label, 14, "Text3", false);
                var row = K.Row(mark, label);
                row.Margin = new Thickness(0, 0, 0, 12);
                stepIcons.Add(mark);
                stepLabels.Add(label);
                steps.Children.Add(row);
            }
            stack.Children.Add(steps);
            return stack;
        }

        // Ticks one step off and redraws the bar to match how far through we are.
        private void MarkStep(int i, int total, bool running)
        {
            // Indexes beyond the rows that the last Installing build created are ignored.
            if (i >= stepIcons.Count) return;
            stepLabels[i].Foreground = K.Br(running ? "Text" : "Text2");
            stepIcons[i].Foreground = K.Br(running ? "Sky" : "Good");
            stepIcons[i].Text = running ? Glyph.Arrow : Glyph.Check;
            stepIcons[i].Opacity = 1;
            if (!running) K.Pop(stepIcons[i], 0.5);     // the tick lands, it doesn't just appear
            // The conditional's type is double, so this is never integer division, even when
            // running is false.
            double share = (i + (running ? 0.5 : 1)) / total;   // step in progress counts as half
            SetProgress(share);
        }

        /// <summary>
        /// The width is the track's actual width times share, falling back to 520 before the track
        /// has been laid out; a 560-pixel track at 0.5 gives 280. Without motion, any running
        /// animation is removed first, because an animation on Width would override a plain
        /// assignment.
        /// </summary>
        private void SetProgress(double share)
        {
            var track = (FrameworkElement)bar.Parent;
            double width = Math.Max(0, track.ActualWidth > 0 ? track.ActualWidth : 520) * share;
            if (K.Motion)
            {
                bar.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(width, TimeSpan.FromMilliseconds(260))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
            }
            else { bar.BeginAnimation(FrameworkElement.WidthProperty, null); bar.Width = width; }
            percent.Text = (int)Math.Round(share * 100) + "%";
        }

        // ----- doing it -----------------------------------------------------------

        private async Task RunInstall(string how)
        {
            if (installing || payload == null) return;
            if (SetupProgram.AppRunning())
            {
                // The write itself would fail anyway, but saying so before doing any
                // of it is the difference between a message and a ruined install.
                if (how == "repair") { welcomeError = "Tachyon is open. Close it, then press Repair again."; Show(0); }
                else { error = "Tachyon is open. Close it, then press Install again."; failed = false; Show(2); }
                return;
            }
            mode = how;
            if (how == "repair") desktop = Install.OnDesktop;   // keep the shortcut a copy already has
            error = welcomeError = null;
            failed = false;
            installing = true;
            Show(3);
            next.IsEnabled = false;
            // Keeps every button out of reach while the steps run.
            back.Visibility = cancel.Visibility = Visibility.Collapsed;

            await Task.Delay(120);   // let the page paint before the file write begins
            // Called with the same arguments Installing used to draw the rows, so step i here is
            // row i there.
            var steps = SetupProgram.Steps(payload, desktop, how == "repair");
            try
            {
                for (int i = 0; i < steps.Count; i++)
                {
                    MarkStep(i, steps.Count, true);
                    var ticker = Stopwatch.StartNew();
                    // Each step runs on the thread pool. Awaiting it comes back to the UI thread,
                    // where MarkStep can touch the controls.
                    await Task.Run(steps[i].Run);
                    // Even a step that finishes instantly stays on screen for a
                    // moment, or the user never sees that progress was being shown.
                    int hold = 320 - (int)ticker.ElapsedMilliseconds;
                    // For example, a 50 ms step waits another 270 ms, while a 500 ms step gives a
                    // negative hold and no wait.
                    if (hold > 0) await Task.Delay(hold);
                    MarkStep(i, steps.Count, false);
                }
                // Verify returns null when everything checks out; otherwise its message becomes
                // error.
                error = await Task.Run(() => SetupProgram.Verify(payload, desktop));
            }
            catch (Exception e) { error = e.Message; }
            installing = false;
            if (error != null)
            {
                failed = true;
                Show(3);
                return;
            }

            // Let the finished bar register for a beat before moving on.
            await Task.Delay(350);
            Show(4);
        }

        // Removes the program with Install.Uninstall, run off the UI thread.
        private async Task RunUninstall()
        {
            // Unlike RunInstall, it shows no progress page: the current page stays up until
            // Install.Uninstall returns, then the window jumps to Removed or Failed.
            if (installing) return;
            if (SetupProgram.AppRunning())
            {
                welcomeError = "Tachyon is open. Close it, then press Uninstall again.";
                confirmRemove = false;
                Show(0);
                return;
            }
            mode = "uninstall";
            installing = true;

            // error is cleared only on success, so a message from an earlier failed run doesn't
            // survive a successful removal.
            try { await Task.Run(() => Install.Uninstall(Install.Self)); error = null; }
            catch (Exception e) { error = e.Message; }

            installing = false;
            launch = false;          // a finished Setup shouldn't reopen what it removed
            confirmRemove = false;
            // A failure lands on page 3 with mode set to "uninstall", so Try again there calls
            // RunUninstall again.
            failed = error != null;
            Show(failed ? 3 : 4);
        }

        /// <summary>
        /// The end page after a successful uninstall: a sky-coloured check, a heading, and a card
        /// saying what was kept. It has no launch checkbox.
        /// </summary>
        private FrameworkElement Removed()
        {
            var stack = K.Col();
            var check = new Border
            {
                Width = 64, Height = 64,
                CornerRadius = new CornerRadius(32),
                Background = new SolidColorBrush(K.Soft("Sky", 0x1E)),
                BorderBrush = new SolidColorBrush(K.Soft("Sky", 0x8C)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = Glyph.Check,
                    FontFamily = K.Icons,
                    FontSize = 26,
                    Foreground = K.Br("Sky"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            stack.Children.Add(K.Margin(check, 0, 4, 0, 22));
            if (K.Motion) K.Pop(check, 0.5);
            var heading = K.Title("Tachyon was removed", 28);
            heading.Foreground = K.Br("TitleFill");
            stack.Children.Add(heading);
            stack.Children.Add(K.Margin(K.Text("The program, its Start entry, its desktop shortcut and its Settings > Apps entry are gone.", 14.5, "Text2", true), 0, 8, 0, 22));
            stack.Children.Add(K.Card(Facts(
                Fact(Glyph.Undo, "Changed settings stay", "Anything you applied with Tachyon is still in place."),
                Fact("\uEA18", "Backups and license kept", "Install it again and it picks up where you left off.")), 18));
            return stack;
        }

        /// <summary>
        /// Falls back to a general message when no error text was recorded.
        /// </summary>
        private FrameworkElement Failed()
        {
            var stack = K.Col();
            var mark = K.Icon(Glyph.Error, 30, "Bad");
            mark.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(K.Margin(mark, 0, 10, 0, 16));
            stack.Children.Add(K.Title("Setup couldn't finish", 28));
            stack.Children.Add(K.Margin(K.Text(error ?? "Something went wrong.", 14, "Bad", true), 0, 10, 0, 10));
            stack.Children.Add(K.Text("Press Try again. If it keeps failing, restart the PC and run Setup again. Antivirus software can also block writing to Program Files for a moment.", 13.5, "Text2", true));
            return stack;
        }

        /// <summary>
        /// The end page for install and repair. The heading follows mode, and the hint mentions the
        /// desktop shortcut only when desktop is set.
        /// </summary>
        private FrameworkElement Finished()
        {
            var stack = K.Col();
            // The check pops in with a faint halo behind it.
            var check = new Border
            {
                Width = 64, Height = 64,
                CornerRadius = new CornerRadius(32),
                Background = new SolidColorBrush(K.Soft("Good", 0x24)),
                BorderBrush = new SolidColorBrush(K.Soft("Good", 0x96)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = Glyph.Check,
                    FontFamily = K.Icons,
                    FontSize = 26,
                    Foreground = K.Br("Good"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var halo = K.Halo(check, -6, 0.5);
            halo.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(K.Margin(halo, 0, 4, 0, 22));

            if (K.Motion) K.Pop(check, 0.5);   // settles, doesn't spin
            var heading = K.Title("Tachyon" + (mode == "repair" ? " is repaired" : " is installed"), 28);
            heading.Foreground = K.Br("TitleFill");
            stack.Children.Add(heading);
            stack.Children.Add(K.Margin(K.Text("Open it any time by typing Tachyon in Start search" + (desktop ? ", or from the shortcut on your desktop." : "."), 14.5, "Text2", true), 0, 8, 0, 22));

            stack.Children.Add(K.Card(Facts(
                Fact("\uEA18", "Have your license key ready", "You'll enter it the first time it opens."),
                Fact("\uE9E9", "To remove it", "Use Settings > Apps > Tachyon > Uninstall.")), 18));

            // Starts from launch. After an uninstall that value is false, but this page isn't
            // shown then.
            var open = new CheckBox
            {
                Style = K.St("Check"),
                Content = "Open Tachyon now",
                IsChecked = launch,
                Margin = new Thickness(2, 18, 0, 0),
            };
            open.Click += (s, e) => launch = open.IsChecked == true;
            stack.Children.Add(open);
            return stack;
        }

        /// <summary>
        /// Opens the installed exe only when launch is set, no screenshot folder was given, and the
        /// exe exists. The started process's handle is disposed at once, without waiting for it.
        /// The window closes in every case.
        /// </summary>
        private void Finish()
        {
            if (launch && shots == null && File.Exists(Install.Exe))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Install.Exe)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Install.Dir,
                    }).Dispose();
                }
                catch (Win32Exception) { /* the user declined elevation; just finish */ }
            }
            Close();
        }

        // ----- screenshots: every page this window can show, into the given folder ---

        private async Task Screenshots()
        {
            Directory.CreateDirectory(shots);

            // Each page is drawn and left to settle before it's saved.
            await Settle();
            Save("setup-1-welcome.png");
            Show(1);
            await Settle();
            Save("setup-2-agreement.png");
            accepted = true;
            Show(1);
            await Settle();
            Save("setup-2b-accepted.png");
            Show(2);
            await Settle();
            Save("setup-3-options.png");
            Show(3);
            await Settle();
            // Fakes progress with no install running: step 0 is shown done and step 1 in progress,
            // measured against the rows of the page just built.
            MarkStep(0, stepIcons.Count, false);
            MarkStep(1, stepIcons.Count, true);
            await Settle();
            Save("setup-4-installing.png");
            Show(4);
            await Settle();
            Save("setup-5-finished.png");

            // The maintenance controls and their confirmation aren't reachable by
            // clicking around in normal order (they only exist once something is
            // installed, and need a state the other screenshots never put us in),
            // so they're shown here on purpose.
            if (File.Exists(Install.Exe))
            {
                Show(0);
                await Settle();
                Save("setup-7-maintenance.png");
                confirmRemove = true;
                Show(0);
                await Settle();
                Save("setup-8-confirm-remove.png");
                confirmRemove = false;
            }
            // With mode set to uninstall, page 4 shows Removed. mode is put back before the
            // failure shot.
            mode = "uninstall";
            Show(4);
            await Settle();
            Save("setup-9-removed.png");
            mode = "install";
            // A sample message, used only to fill the failure page for its screenshot.
            error = @"Access to the path 'C:\Program Files\Tachyon\Tachyon.exe' is denied.";
            failed = true;
            Show(3);
            await Settle();
            Save("setup-6-failed.png");
            // Ends the program once the last image is saved.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Waits for the entrance animation, then queues an empty callback at ApplicationIdle
        /// priority. Pending layout and render work runs at higher priorities, so it runs before
        /// that callback is reached.
        /// </summary>
        private static async Task Settle()
        {
            await Task.Delay(350);   // let the new page do its entrance animation
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Renders the window's root element at the monitor's scale. For example, a 900x600 layout
        /// at 1.5 pixels per DIP becomes a 1350x900 bitmap at 144 DPI, which still maps to the same
        /// logical size. A file of the same name is overwritten.
        /// </summary>
        private void Save(string name)
        {
            var root = (FrameworkElement)Content;
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var bitmap = new RenderTargetBitmap((int)(root.ActualWidth * dpi),
                (int)(root.ActualHeight * dpi), 96 * dpi, 96 * dpi, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(shots, name))) encoder.Save(stream);
        }
    }
}
