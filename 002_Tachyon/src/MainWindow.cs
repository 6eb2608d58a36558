using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Tachyon
{
    /// <summary>
    /// The tuner itself: the nav on the left, one page at a time on the right, and the overlay and
    /// toast layers above them. Both layers live inside Content, so screenshots capture them.
    /// </summary>
    public sealed class MainWindow : Window
    {
        // Pages are made once and kept for the life of the window: several hold state of their
        // own (the booster's session, the cleaner's scan, a running proof test).
        readonly Dictionary<string, Page> pages = new Dictionary<string, Page>();
        readonly Dictionary<string, Border> navItems = new Dictionary<string, Border>();
        readonly Border host = new Border { Margin = new Thickness(0, 40, 0, 0) };
        readonly Grid overlay = new Grid { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(170, 6, 7, 10)) };
        readonly Border toast = new Border();
        readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        readonly StackPanel licenseEntry = new StackPanel();
        Page current;
        bool ready, locked;

        /// <summary>Completes once the start-up scan has finished and the overview is shown.</summary>
        public Task Ready { get; }

        public MainWindow()
        {
            Title = Brand.Name;
            // Smaller screens get a window that fits their work area.
            Width = Math.Min(1320, SystemParameters.WorkArea.Width);
            Height = Math.Min(840, SystemParameters.WorkArea.Height);
            MinWidth = 1040; MinHeight = 640;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = K.Br("Bg");
            FontFamily = K.Ui;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            K.Chrome(this, 44);

            var root = new Grid { Background = K.Br("Bg") };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(Side());

            var right = new Grid();
            Grid.SetColumn(right, 1);
            right.Children.Add(new Cosmos(0.6));
            right.Children.Add(host);

            Button max = null;
            max = K.Caption("Caption", Glyph.Max, delegate
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            });
            StateChanged += delegate
            {
                bool maximized = WindowState == WindowState.Maximized;
                ((TextBlock)max.Content).Text = maximized ? Glyph.Restore : Glyph.Max;
                // A maximized chromeless window reaches past the screen by its resize border, so
                // the content is held in by that much.
                root.Margin = maximized ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
            };
            var caption = K.Row(K.Caption("Caption", Glyph.Min, delegate { WindowState = WindowState.Minimized; }), max,
                                K.Caption("CaptionClose", Glyph.Close, Close));
            caption.HorizontalAlignment = HorizontalAlignment.Right;
            caption.VerticalAlignment = VerticalAlignment.Top;
            right.Children.Add(caption);

            toast.HorizontalAlignment = HorizontalAlignment.Center;
            toast.VerticalAlignment = VerticalAlignment.Bottom;
            toast.Margin = new Thickness(0, 0, 0, 28);
            toast.Visibility = Visibility.Collapsed;
            toastTimer.Tick += delegate { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };
            right.Children.Add(toast);
            root.Children.Add(right);

            // The overlay spans the nav and the page, and its scrim takes every click under the
            // dialog.
            Grid.SetColumnSpan(overlay, 2);
            root.Children.Add(overlay);
            Content = root;

            // Shown until the start-up scan has finished.
            var wait = K.Row(K.LiveDot("Sky", 8), K.Margin(K.Text("Reading this PC", 15, "Text2"), 8, 0, 0, 0));
            wait.HorizontalAlignment = HorizontalAlignment.Center;
            wait.VerticalAlignment = VerticalAlignment.Center;
            host.Child = wait;

            // A licence that stops being valid while the app is open (a background recheck, or a
            // timed key running out) sends the user back to the login window.
            var licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            licenseTimer.Tick += delegate { if (ready) UpdateLicense(); };
            licenseTimer.Start();
            Activated += delegate { if (ready) UpdateLicense(); };

            // Closing the app ends a running Boost, so everything goes back the way it was.
            Closed += delegate
            {
                licenseTimer.Stop();
                toastTimer.Stop();
                if (Booster.Active)
                {
                    Booster.Stop(_ => { });
                    Booster.KeepAwake(false);
                }
            };

            // Started through the dispatcher, so the work after the scan always comes back to
            // the UI thread, even when the window is made before the application runs.
            Ready = Dispatcher.InvokeAsync(Start).Task.Unwrap();
        }

        async Task Start()
        {
            // The scan probes WMI and the registry, so it runs off the UI thread. Pages read
            // what it finds, so none is built before it ends.
            await Task.Run(() => State.Scan());
            bool recovered = Booster.Recover();
            ready = true;
            UpdateLicense();
            Go("overview");
            if (recovered) Toast("A Boost left on by a crash was ended. Everything is back the way it was.", true);
        }

        UIElement Side()
        {
            var side = new Grid { Background = K.Br("HeroFill") };
            side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            side.RowDefinitions.Add(new RowDefinition());
            side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var edge = new Border { BorderBrush = K.Br("Line"), BorderThickness = new Thickness(0, 0, 1, 0) };
            Grid.SetRowSpan(edge, 3);
            side.Children.Add(edge);

            var brand = K.Row(K.Halo(K.LogoTile(34), -2, 0.5),
                K.Margin(K.Col(K.Bold(Brand.Name, 16, "Text"), K.Text("Version " + Brand.Version, 11.5, "Text3")), 12, 0, 0, 0));
            ((FrameworkElement)brand.Children[1]).VerticalAlignment = VerticalAlignment.Center;
            brand.Margin = new Thickness(20, 22, 16, 22);
            side.Children.Add(brand);

            var list = K.Col();
            list.Margin = new Thickness(12, 0, 12, 12);
            list.Children.Add(NavItem("overview", Glyph.Home, "Overview"));
            list.Children.Add(Group("Tune"));
            list.Children.Add(NavItem("latency", Glyph.Timer, "Latency"));
            list.Children.Add(NavItem("fps", Glyph.Bolt, "FPS Boost"));
            list.Children.Add(NavItem("kernel", Glyph.Kernel, "Kernel"));
            list.Children.Add(NavItem("network", Glyph.Network, "Network"));
            list.Children.Add(NavItem("windows", Glyph.Windows, "Windows"));
            list.Children.Add(NavItem("startup", Glyph.Task, "Startup"));
            list.Children.Add(Group("Tools"));
            list.Children.Add(NavItem("booster", Glyph.Game, "Game Booster"));
            list.Children.Add(NavItem("cleaner", Glyph.Clean, "System Cleaner"));
            list.Children.Add(Group("Check"));
            list.Children.Add(NavItem("hardware", Glyph.Chip, "Hardware Check"));
            list.Children.Add(NavItem("bios", Glyph.Bios, "BIOS"));
            list.Children.Add(NavItem("proof", Glyph.Flask, "Proof Lab"));
            list.Children.Add(NavItem("graveyard", Glyph.Grave, "Graveyard"));
            list.Children.Add(NavItem("safety", Glyph.Shield, "Safety"));
            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(scroll, 1);
            side.Children.Add(scroll);

            // The licence entry opens the panel for seeing the plan and swapping keys.
            var entry = new Border
            {
                Child = licenseEntry, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(12, 0, 12, 16),
                CornerRadius = new CornerRadius(9), BorderBrush = K.Br("Line"), BorderThickness = new Thickness(1),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand
            };
            entry.MouseLeftButtonUp += delegate { Sound.Tick(); ShowOverlay(new LicenseDialog(this)); };
            Grid.SetRow(entry, 2);
            side.Children.Add(entry);
            return side;
        }

        static UIElement Group(string name)
        {
            return K.Margin(K.Eyebrow(name, "Text3"), 12, 16, 0, 6);
        }

        Border NavItem(string name, string glyph, string text)
        {
            var item = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                Child = K.Row(K.Margin(K.Icon(glyph, 15, "Text2"), 0, 0, 12, 0), K.Text(text, 13.5, "Text2"))
            };
            item.MouseEnter += delegate { if (item.Tag == null) item.Background = new SolidColorBrush(K.Soft("Sky", 0x12)); };
            item.MouseLeave += delegate { if (item.Tag == null) item.Background = Brushes.Transparent; };
            item.MouseLeftButtonUp += delegate { if (!ready) return; Sound.Tick(); Go(name); };
            navItems[name] = item;
            return item;
        }

        void Mark(string name)
        {
            foreach (var pair in navItems)
            {
                bool on = pair.Key == name;
                // Tag marks the selected item, so hovering never clears its fill.
                pair.Value.Tag = on ? "on" : null;
                pair.Value.Background = on ? K.Br("NavOn") : Brushes.Transparent;
                var row = (StackPanel)pair.Value.Child;
                ((TextBlock)row.Children[0]).Foreground = K.Br(on ? "Sky" : "Text2");
                ((TextBlock)row.Children[1]).Foreground = K.Br(on ? "Text" : "Text2");
            }
        }

        /// <summary>The one instance of a page, made the first time it is asked for.</summary>
        public Page PageNamed(string name)
        {
            if (pages.TryGetValue(name, out var page)) return page;
            switch (name)
            {
                case "overview": page = new OverviewPage(this); break;
                case "latency":
                    page = new CategoryPage(this, Cat.Latency, "Latency",
                        "Power saving, input and driver settings that add delay between your input and the frame that shows it. The scan below finds drivers that stall a core.",
                        top: new LatencyCard(this));
                    break;
                case "fps":
                    page = new CategoryPage(this, Cat.Fps, "FPS Boost",
                        "Windows and GPU settings that let games run at full speed instead of saving power or recording in the background.");
                    break;
                case "kernel":
                    page = new CategoryPage(this, Cat.Kernel, "Kernel",
                        "How Windows boots, handles interrupts and keeps time. The two largest gains weaken protection, and each card says what it costs.");
                    break;
                case "network":
                    page = new CategoryPage(this, Cat.Network, "Network",
                        "The few network settings with a measurable effect on games.");
                    break;
                case "windows":
                    page = new CategoryPage(this, Cat.Windows, "Windows",
                        "Windows features that run in the background, interrupt a game or replace your drivers.");
                    break;
                case "startup": page = new StartupPage(this); break;
                case "hardware": page = new HardwarePage(this); break;
                case "bios": page = new BiosPage(this); break;
                case "booster": page = new BoosterPage(this); break;
                case "cleaner": page = new CleanerPage(this); break;
                case "proof": page = new ProofPage(this); break;
                case "graveyard": page = new GraveyardPage(this); break;
                case "safety": page = new SafetyPage(this); break;
                default: throw new ArgumentException("No page named " + name, nameof(name));
            }
            pages[name] = page;
            return page;
        }

        /// <summary>
        /// Shows a page, built afresh so it reads the current state, and plays its entrance.
        /// </summary>
        public void Go(string name)
        {
            var page = PageNamed(name);
            current = page;
            page.Build();
            page.ScrollToTop();
            host.Child = page;
            Mark(name);
            K.Zoom(page);
            page.Enter();
        }

        /// <summary>
        /// Builds the current page again in place: same instance, same scroll offset, no entrance.
        /// A page that is not showing is built by its next Go instead.
        /// </summary>
        public void Rebuild()
        {
            if (!ready || current == null) return;
            current.Build();
        }

        /// <summary>Puts a dialog over the whole window. A new one replaces the one showing.</summary>
        public void ShowOverlay(UIElement dialog)
        {
            overlay.Children.Clear();
            overlay.Children.Add(dialog);
            overlay.Visibility = Visibility.Visible;
            if (!K.Motion) return;
            overlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            if (dialog is FrameworkElement e) K.Pop(e, 0.92);
        }

        /// <summary>
        /// Removes the dialog, then rebuilds the current page so it shows what the dialog changed.
        /// </summary>
        public void CloseOverlay()
        {
            if (overlay.Children.Count == 0) return;
            overlay.Children.Clear();
            overlay.Visibility = Visibility.Collapsed;
            Rebuild();
        }

        /// <summary>
        /// Opens the review of a set of changes. Actions not built on this PC (FindAction gives
        /// null for them) are left out.
        /// </summary>
        public ReviewDialog ShowReview(List<Tweak> apply, List<Tweak> undo)
        {
            var dialog = new ReviewDialog(this, apply.Where(t => t != null).ToList(), undo.Where(t => t != null).ToList());
            ShowOverlay(dialog);
            return dialog;
        }

        /// <summary>A short message under the page that hides itself after a few seconds.</summary>
        public void Toast(string message, bool ok = true)
        {
            var text = K.Text(message, 13.5, "Text", true);
            text.MaxWidth = 560;
            text.VerticalAlignment = VerticalAlignment.Center;
            toast.Child = K.Row(K.Margin(K.Icon(ok ? Glyph.Check : Glyph.Error, 15, ok ? "Good" : "Bad"), 0, 0, 10, 0), text);
            toast.Background = K.Br("Well");
            toast.BorderBrush = new SolidColorBrush(K.Soft(ok ? "Good" : "Bad", 0x70));
            toast.BorderThickness = new Thickness(1);
            toast.CornerRadius = new CornerRadius(10);
            toast.Padding = new Thickness(16, 10, 18, 10);
            toast.Visibility = Visibility.Visible;
            K.FadeIn(toast, 14);
            toastTimer.Stop();
            toastTimer.Start();
        }

        /// <summary>Runs the quick proof test and completes when its run is saved.</summary>
        public Task QuickProof()
        {
            return ((ProofPage)PageNamed("proof")).QuickTest();
        }

        /// <summary>
        /// Shows the plan and time left in the nav. A licence that is no longer valid locks the
        /// app; with no check made yet (screenshot modes) there is nothing to lock on.
        /// </summary>
        public void UpdateLicense()
        {
            var s = License.Current;
            if (locked) return;
            // A timed key that ran out while the app was open is checked again, which reports it
            // as expired.
            if (s != null && s.Ok && s.Info.ExpiresUtc.HasValue && s.Info.ExpiresUtc.Value <= DateTime.UtcNow)
                s = License.Check();
            if (s != null && !s.Ok)
            {
                locked = true;
                App.Lock(this, s);
                return;
            }
            licenseEntry.Children.Clear();
            if (s == null)
            {
                licenseEntry.Children.Add(K.Bold("License", 13, "Text"));
                licenseEntry.Children.Add(K.Text("Not checked", 12, "Text3"));
                return;
            }
            licenseEntry.Children.Add(K.Row(K.Margin(K.Icon(Glyph.Check, 12, "Good"), 0, 0, 8, 0),
                K.Bold(s.Info.ExpiresUtc.HasValue ? Keys.PlanName(s.Info.Plan) : "Lifetime", 13, "Text")));
            licenseEntry.Children.Add(K.Margin(K.Text(s.Info.ExpiresUtc.HasValue
                ? License.Left(s.Info.ExpiresUtc.Value - DateTime.UtcNow) + " left"
                : License.Summary(s.Info), 12, "Text3"), 20, 2, 0, 0));
        }
    }
}
