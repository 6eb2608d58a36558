/*
 * A fixed-size start window and an in-app licence panel, both built around ActivationForm.
 * LoginWindow has a 400-pixel branded column on the left and the activation form on the right. Its
 * streak animation runs only while the window is active. When the form raises Unlocked, the window
 * sets its own Unlocked flag and closes, after a 650 ms pause when K.Motion is true. LicenseDialog
 * reads License.Current once to show the plan, expiry and time left. Its compact form, once it
 * accepts a key, calls the MainWindow's CloseOverlay, UpdateLicense and Toast in that order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tachyon
{
    /// <summary>
    /// The window shown before the tuner itself. It stays until a key has been accepted.
    /// </summary>
    public sealed class LoginWindow : Window
    {
        /// <summary>
        /// Created before Hero is called, because Hero places it in the layout, while the Activated
        /// and Deactivated handlers start and stop it.
        /// </summary>
        private readonly Streaks streaks;
        /// <summary>
        /// Hero fills this with the name, the tagline and each point row. The Loaded handler
        /// appends them after the form's elements in the staggered sequence.
        /// </summary>
        private readonly System.Collections.Generic.List<UIElement> heroItems = new System.Collections.Generic.List<UIElement>();

        /// <summary>True once a key has been accepted. Decides whether the caller opens the main window.</summary>
        public bool Unlocked { get; private set; }

        /// <summary>The activation form shown in the window.</summary>
        public ActivationForm Form { get; private set; }

        /// <summary>
        /// status may be null. Only an Expired result changes the heading, and the same status is
        /// handed to the form so an earlier failure shows immediately.
        /// </summary>
        public LoginWindow(LicenseStatus status)
        {
            Title = "Tachyon";
            Width = 980;
            Height = 620;
            // The window can be minimised but not resized or maximised, which keeps the 980 by 620
            // layout intact.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = K.Br("Bg");
            FontFamily = K.Ui;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            K.Chrome(this, 44);
            streaks = new Streaks();
            // Starting and stopping with activation means the animation pauses whenever another
            // window has focus.
            Activated += delegate { streaks.Start(); };
            Deactivated += delegate { streaks.Stop(); };

            var root = new Grid { Background = K.Br("Bg") };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(Hero());

            var auth = new Grid();
            K.Cell(auth, 1);
            auth.Children.Add(new Cosmos(0.90));
            // Closing through this button leaves Unlocked false.
            var bar = K.Row(K.Caption("Caption", Glyph.Min, delegate { WindowState = WindowState.Minimized; }), K.Caption("CaptionClose", Glyph.Close, Close));
            bar.HorizontalAlignment = HorizontalAlignment.Right;
            bar.VerticalAlignment = VerticalAlignment.Top;
            auth.Children.Add(bar);

            // A null status counts as not expired and gets the "Activate Tachyon" heading.
            bool expired = status != null && status.Result == KeyResult.Expired;
            TextBlock title = K.Title(expired ? "Your key has expired" : "Activate Tachyon", 27);
            title.Foreground = K.Br("TitleFill");
            var sub = K.Text("Paste your license key. It locks to this PC the first time it's used, so activating needs internet once.", 14, "Text2", true);
            sub.Margin = new Thickness(0, 6, 0, 24);

            Form = new ActivationForm(status, compact: false);
            Form.Unlocked += async delegate (LicenseStatus s)
            {
                // The flag is set before the pause, so it is already true if the window closes
                // some other way during the delay.
                Unlocked = true;
                if (K.Motion)
                    await System.Threading.Tasks.Task.Delay(650); // let the unlock read for a beat before the window gives way
                Close();
            };
            var body = K.Col(title, sub, Form);
            body.Margin = new Thickness(56, 0, 56, 0);
            body.VerticalAlignment = VerticalAlignment.Center;
            auth.Children.Add(body);

            root.Children.Add(auth);
            Content = root;

            // The stagger order is title, subtitle, the form's three children (field cell, status
            // row, button), then the hero items in the order Hero added them.
            Loaded += delegate { K.Stagger(new UIElement[] { title, sub }.Concat(Form.Children.Cast<UIElement>()).Concat(heroItems), 40, 16); };
        }

        /// <summary>The branded half of the window.</summary>
        private UIElement Hero()
        {
            // Children later in the list draw on top, so the streaks sit beneath the right-hand
            // border line and the text column.
            var hero = new Grid { Background = K.Br("HeroFill") };
            hero.Children.Add(streaks);
            hero.Children.Add(new Border
            {
                BorderBrush = K.Br("Line"),
                BorderThickness = new Thickness(0, 0, 1, 0),
            });

            TextBlock name = K.Title("Tachyon", 32);
            name.Margin = new Thickness(0, 22, 0, 4);
            var tile = K.Halo(K.LogoTile(64), -3, 0.6);
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            K.Float(tile, 3);
            var tag = K.Text("Proof-based PC tuning", 14.5, "Text2", false);
            var col = K.Col(tile, name, tag);
            // The logo tile is not added here, so it is left out of the staggered sequence.
            heroItems.Add(name);
            heroItems.Add(tag);
            col.Margin = new Thickness(40, 0, 36, 0);
            col.VerticalAlignment = VerticalAlignment.Center;

            var points = K.Col();
            points.Margin = new Thickness(0, 30, 0, 0);
            // Each pair holds a bold heading and its wrapped description text. Each finished row
            // is also queued in heroItems.
            foreach (string[] pair in new[]
            {
                new[] { "Only tweaks with evidence", "Every one cites a vendor document or an independent test." },
                new[] { "Verified and reversible", "Each change is read back after it's made, and can be undone." },
                new[] { "Measured, not promised", "Proof Lab shows what actually changed on your PC." },
            })
            {
                // A 26-pixel first column holds the check icon, and the text takes the rest of the
                // row.
                var row = K.Columns("26", "*");
                TextBlock check = K.Icon(Glyph.Check, 13, "Cyan");
                check.VerticalAlignment = VerticalAlignment.Top;
                check.Margin = new Thickness(0, 3, 0, 0);
                row.Children.Add(check);
                row.Children.Add(K.Cell(K.Col(K.Bold(pair[0], 14, "Text"), K.Text(pair[1], 13, "Text2", true)), 1));
                row.Margin = new Thickness(0, 0, 0, 14);
                points.Children.Add(row);
                heroItems.Add(row);
            }
            col.Children.Add(points);
            hero.Children.Add(col);

            var ver = K.Text("Version 1.0.0", 12, "Text3", false);
            ver.Margin = new Thickness(40, 0, 0, 22);
            ver.VerticalAlignment = VerticalAlignment.Bottom;
            hero.Children.Add(ver);
            return hero;
        }
    }

    /// <summary>
    /// A licence panel shown over the tuner, for seeing the current plan and swapping keys without leaving.
    /// </summary>
    public sealed class LicenseDialog : Grid
    {
        /// <summary>
        /// The facts reflect License.Current at construction and are not refreshed while the panel
        /// stays open.
        /// </summary>
        public LicenseDialog(MainWindow win)
        {
            LicenseStatus s = License.Current;
            var panel = K.Col();
            var head = K.Columns("*", "auto");
            head.Children.Add(K.Title("License", 22));
            // The pill appears only for an Ok status. It shows the plan name when there is an
            // expiry and "Lifetime" when there is none.
            if (s != null && s.Ok) head.Children.Add(K.Cell(K.Pill(s.Info.ExpiresUtc.HasValue ? Keys.PlanName(s.Info.Plan) : "Lifetime", "Good"), 1));
            panel.Children.Add(head);

            var facts = K.Columns("*", "*", "*");
            facts.Margin = new Thickness(0, 14, 0, 18);
            facts.Children.Add(Fact("Plan", s != null && s.Ok ? Keys.PlanName(s.Info.Plan) : "Not activated"));
            facts.Children.Add(K.Cell(Fact("Expires", s != null && s.Ok ? License.Expires(s.Info) : "-"), 1));
            // The remaining time is measured from DateTime.UtcNow when the panel is built; an
            // expiry three days away passes a TimeSpan of about three days to License.Left. No
            // expiry gives "Unlimited", and an inactive licence gives "-".
            facts.Children.Add(K.Cell(Fact("Time left", s != null && s.Ok ? (s.Info.ExpiresUtc.HasValue ? License.Left(s.Info.ExpiresUtc.Value - DateTime.UtcNow) : "Unlimited") : "-"), 2));
            panel.Children.Add(facts);

            panel.Children.Add(K.Margin(K.Bold("Use a different key", 14, "Text"), 0, 0, 0, 8));
            // A null initial status means no earlier error appears in this form.
            var form = new ActivationForm(null, compact: true);
            form.Unlocked += delegate (LicenseStatus st)
            {
                // The overlay is closed first, then UpdateLicense is called and a toast with the
                // same summary text the form shows is posted.
                win.CloseOverlay();
                win.UpdateLicense();
                win.Toast("Activated. " + License.Summary(st.Info) + ".", true);
            };
            panel.Children.Add(form);

            // This button only closes the overlay and does not change the current licence.
            var close = K.Ghost("Close", null, win.CloseOverlay);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(close);

            Border box = K.Card(panel, 24);
            box.Width = 600;
            box.HorizontalAlignment = HorizontalAlignment.Center;
            box.VerticalAlignment = VerticalAlignment.Center;
            box.Background = K.Br("Well");
            box.BorderBrush = K.Br("LineHi");
            Children.Add(box);
        }

        /// <summary>
        /// Builds a small label stacked over a bold value, used for each of the three fact columns.
        /// </summary>
        private static UIElement Fact(string label, string value)
        {
            return K.Col(K.Text(label, 12, "Text3", false), K.Bold(value, 14, "Text"));
        }
    }
}
