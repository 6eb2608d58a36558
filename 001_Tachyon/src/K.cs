using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Tachyon
{
    // Shared design helpers for every surface of the suite. The resources
    // themselves (colors, control styles) are looked up from the application;
    // this gives code a way to reach them without string soup at every element.
    public static class K
    {
        // The family's fonts. Every surface uses these rather than naming a
        // family, so a missing face falls through cleanly instead of every call
        // site repeating the fallback list.
        public static readonly FontFamily Ui = new FontFamily("Segoe UI Variable Text, Segoe UI");
        public static readonly FontFamily Display = new FontFamily("Segoe UI Variable Display, Segoe UI");
        public static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");
        // Segoe Fluent Icons where present, Segoe MDL2 Assets (same glyph
        // points) on older Windows.
        public static readonly FontFamily Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        public static Brush Br(string key)
        {
            // FindResource throws when the key is missing. The cast also throws if the resource is
            // not a Brush.
            return (Brush)Application.Current.FindResource(key);
        }

        public static Style St(string key)
        {
            return (Style)Application.Current.FindResource(key);
        }

        public static TextBlock Text(string text, double size = 14, string color = "Text2", bool wrap = false, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Br(color),
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                LineHeight = wrap ? size * 1.45 : double.NaN
            };
        }

        public static TextBlock Bold(string text, double size = 14, string color = "Text")
        {
            TextBlock t = Text(text, size, color);
            t.FontWeight = FontWeights.SemiBold;
            return t;
        }

        public static TextBlock Title(string text, double size = 28)
        {
            TextBlock t = Text(text, size, "Text");
            t.FontFamily = Display;
            t.FontWeight = FontWeights.SemiBold;
            return t;
        }

        public static TextBlock Eyebrow(string text, string color = "Sky")
        {
            // Eyebrows are upper-cased with the invariant culture, so the result does not depend
            // on the user's locale.
            TextBlock t = Text(text.ToUpperInvariant(), 11, color);
            t.FontWeight = FontWeights.Bold;
            return t;
        }

        public static TextBlock Code(string text)
        {
            TextBlock t = Text(text, 12, "Text2", true);
            t.FontFamily = Mono;
            return t;
        }

        public static TextBlock Icon(string glyph, double size, string color)
        {
            return new TextBlock { Text = glyph, FontFamily = Icons, FontSize = size, Foreground = Br(color), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        }

        public static Border Card(UIElement child, double pad = 18)
        {
            return new Border { Background = Br("CardFill"), BorderBrush = Br("CardEdge"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(pad), Child = child };
        }

        // Compact square icon button, for close rows and version strips.
        public static Button Mini(string glyph, Action click)
        {
            Button b = new Button { Style = St("Mini"), Content = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 13 } };
            // The handler ignores the event arguments and calls the action, so a null action
            // throws only when the button is clicked.
            b.Click += delegate { click(); };
            return b;
        }

        // Translucent tint of a named color, for layered fills (pill interiors).
        public static Color Soft(string key, byte alpha)
        {
            return Tint(key, alpha);
        }

        static Color Tint(string key, byte alpha)
        {
            // Only solid-color resources can be tinted. A gradient resource under this key fails
            // the cast.
            Color c = ((SolidColorBrush)Br(key)).Color;
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        // A tinted tag: colored type at small size over a soft fill of the
        // same hue. Used wherever a status needs one word of meaning.
        public static Border Pill(string text, string color)
        {
            TextBlock t = Text(text, 11, color);
            t.FontWeight = FontWeights.SemiBold;
            return new Border
            {
                Background = new SolidColorBrush(Tint(color, 0x1A)),
                BorderBrush = new SolidColorBrush(Tint(color, 0x46)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 6, 3),
                Child = t,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        static object Label(string text, string glyph)
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal };
            if (glyph != null)
            {
                p.Children.Add(new TextBlock
                {
                    Text = glyph,
                    FontFamily = Icons,
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return p;
        }

        public static Button Primary(string text, string glyph, Action click)
        {
            Button b = new Button { Style = St("Primary"), Content = Label(text, glyph) };
            b.Click += delegate { click(); };
            return b;
        }
        public static Button Ghost(string text, string glyph, Action click)
        {
            Button b = new Button { Style = St("Ghost"), Content = Label(text, glyph) };
            b.Click += delegate { click(); };
            return b;
        }
        public static Button Primary(string text, Action onClick) { return Primary(text, null, onClick); }
        public static Button Ghost(string text, Action onClick) { return Ghost(text, null, onClick); }
        public static Button Link(string text, Action click)
        {
            // One panel, two labels: the link text followed by a small arrow glyph.
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = text, FontSize = 13 });
            content.Children.Add(new TextBlock
            {
                Text = Glyph.Open,
                FontFamily = Icons,
                FontSize = 11,
                Margin = new Thickness(6, 2, 0, 0)
            });
            Button b = new Button { Style = St("Link"), Content = content, HorizontalAlignment = HorizontalAlignment.Left };
            b.Click += delegate { click(); };
            return b;
        }

        public static T Margin<T>(T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
        {
            e.Margin = new Thickness(left, top, right, bottom);
            return e;
        }

        public static StackPanel Col(params UIElement[] children)
        {
            StackPanel p = new StackPanel();
            // Null children are skipped, so callers can pass a conditional element inline.
            foreach (UIElement c in children) if (c != null) p.Children.Add(c);
            return p;
        }
        public static StackPanel Row(params UIElement[] children)
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (UIElement c in children) if (c != null) p.Children.Add(c);
            return p;
        }
        public static WrapPanel Wrap(params UIElement[] children)
        {
            WrapPanel p = new WrapPanel();
            foreach (UIElement c in children) if (c != null) p.Children.Add(c);
            return p;
        }

        // Column grid: widths are "*", "n*", "auto" or a pixel number.
        public static Grid Columns(params string[] widths)
        {
            Grid g = new Grid();
            foreach (string w in widths)
            {
                GridLength len;
                // Only the exact string "auto" is recognized. "2*" parses the number before the
                // star. Plain numbers are pixel widths parsed with the current culture, and an
                // unparsable string throws FormatException.
                if (w == "*") len = new GridLength(1, GridUnitType.Star);
                else if (w.EndsWith("*")) len = new GridLength(double.Parse(w.TrimEnd('*')), GridUnitType.Star);
                else if (w == "auto") len = GridLength.Auto;
                else len = new GridLength(double.Parse(w));
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = len });
            }
            return g;
        }

        public static T Cell<T>(T e, int column) where T : UIElement
        {
            Grid.SetColumn(e, column);
            return e;
        }

        // Animation is on unless it was switched off for this process
        // ("noanim" application property) or held still at runtime.
        public static bool Motion
        {
            // Still is read on every call, so setting it stops new animations from starting.
            // Animations that are already running or looping are left alone.
            get { return !Still && !Application.Current.Properties.Contains("noanim"); }
        }

        // Set to stop all motion from here on.
        public static bool Still;

        static TimeSpan Ms(double ms)
        {
            return TimeSpan.FromMilliseconds(ms);
        }

        static Color Mix(Color a, Color b, double t)
        {
            // Alpha is raised to at least 0xD2 so a faint resting border still reads once warmed.
            // A resting alpha of 0x40 animates toward 0xD2, while 0xFF stays 0xFF. The channel
            // math stays inside 0..255 for t between 0 and 1.
            return Color.FromArgb(Math.Max(a.A, (byte)0xD2),
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        // Rows that get revealed together (feature cards on a page load)
        // rise with a small stagger instead of materializing as one block.
        // The stagger is capped so a long list finishes promptly.
        public static void Stagger(IEnumerable<UIElement> items, int stepMs = 26, int maxSteps = 14)
        {
            if (!Motion) return;
            int i = 0;
            // Each item waits min(i, maxSteps) × stepMs. With the defaults, item 20 waits 14 × 26
            // = 364 ms, the same as item 14, so a long list never waits more than that.
            foreach (UIElement e in items) FadeIn(e, offset: 12, delayMs: Math.Min(i++, maxSteps) * stepMs);
        }

        static Color[] ColorsOf(Brush b)
        {
            SolidColorBrush s = b as SolidColorBrush;
            if (s != null) return new[] { s.Color };
            GradientBrush g = b as GradientBrush;
            if (g != null) return g.GradientStops.Select(x => x.Color).ToArray();
            return null;
        }

        static void AnimateColors(Brush live, Color[] to, TimeSpan time, TimeSpan begin, Action done)
        {
            SolidColorBrush s = live as SolidColorBrush;
            if (s != null)
            {
                ColorAnimation a = new ColorAnimation(to[0], time) { BeginTime = begin, EasingFunction = Out };
                if (done != null) a.Completed += (sender, e) => done();
                s.BeginAnimation(SolidColorBrush.ColorProperty, a);
                return;
            }
            // Anything that is not solid is treated as a gradient here. Callers pass only brushes
            // for which ColorsOf returned colors, which are solid or gradient.
            GradientStopCollection stops = ((GradientBrush)live).GradientStops;
            for (int i = 0; i < stops.Count && i < to.Length; i++)
            {
                ColorAnimation a = new ColorAnimation(to[i], time) { BeginTime = begin, EasingFunction = Out };
                // Only the last stop's animation reports completion. All stops share the same
                // duration and begin time, so that is when the whole brush has settled. If the
                // brush has fewer stops than colors, the extra colors are ignored.
                if (i == stops.Count - 1 && done != null) a.Completed += (sender, e) => done();
                stops[i].BeginAnimation(GradientStop.ColorProperty, a);
            }
        }

        // Hover lift shared by the feature cards and the action panel: a small
        // rise with the border warming toward sky. A private brush makes the
        // warm-up local to this card — the shared resting brush is never
        // touched, so nothing else in the window can inherit a leftover tint.
        // A private transform does the same for the rise. On leaving, the
        // border settles back and is handed the resting brush again.
        public static T Lift<T>(T card) where T : Border
        {
            if (!Motion) return card;
            Brush resting = card.BorderBrush;
            Brush live = null;
            Color[] colors = ColorsOf(resting);
            TimeSpan rise = Ms(180), fall = Ms(260), warm = Ms(200), settle = Ms(300);

            card.MouseEnter += (sender, e) =>
            {
                TranslateTransform t = card.RenderTransform as TranslateTransform;
                // An existing transform is reused so the rise and fall keep animating the same
                // object. A frozen one cannot be animated, so it is replaced.
                if (t == null || t.IsFrozen) card.RenderTransform = t = new TranslateTransform();
                t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-2, rise) { EasingFunction = Out });
                // With a border brush that is neither solid nor gradient (or none), there are no
                // colors to warm. The card still rises but its border stays as it is.
                if (colors == null) return;
                // A new private copy is made on the first hover, and again whenever the card's
                // border brush is no longer the copy made here. That covers the settle having
                // already handed back the resting brush, or other code having set a new one.
                if (live == null || card.BorderBrush != live)
                {
                    // CloneCurrentValue gives an unfrozen copy that can be animated. Shared
                    // resource brushes are typically frozen and cannot be animated in place.
                    live = resting.CloneCurrentValue();
                    card.BorderBrush = live;
                }
                Color sky = ((SolidColorBrush)Br("Sky")).Color;
                // Each resting color moves 45% of the way toward sky. For example, a red channel
                // of 40 mixed toward 200 gives 40 + 160 × 0.45 = 112.
                Color[] to = colors.Select(c => Mix(c, sky, 0.45)).ToArray();
                AnimateColors(live, to, warm, TimeSpan.Zero, null);
            };

            card.MouseLeave += (sender, e) =>
            {
                TranslateTransform t = card.RenderTransform as TranslateTransform;
                if (t != null && !t.IsFrozen) t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, fall) { EasingFunction = Out });
                // Only a brush this handler installed is settled back. If something else has since
                // replaced the border brush, leaving touches nothing, so a brush set elsewhere is
                // never overwritten with the resting one.
                if (live == null || card.BorderBrush != live) return;
                Brush mine = live;
                AnimateColors(mine, colors, settle, TimeSpan.Zero, delegate
                {
                    // The check runs when the settle finishes. If another hover put a different
                    // brush on the card meanwhile, that brush is left alone. Otherwise the card
                    // goes back to sharing the resting brush.
                    if (card.BorderBrush == mine) card.BorderBrush = resting;
                });
            };
            return card;
        }

        // One-shot arrival highlight on a card's own border: it jumps to a
        // named color and, after a short pause, fades back over ~1.4 s. Like
        // Lift it colors a private brush and releases back to the shared
        // resting one.
        public static void Flash(Border card, string color)
        {
            if (!Motion) return;
            Brush resting = card.BorderBrush;
            Color[] colors = ColorsOf(resting);
            if (colors == null) return;
            // The copy's colors are set to the target before it goes on the card, so the highlight
            // appears at full strength on the first frame. The 250 ms BeginTime then holds it
            // there before the 1.4 s fade back.
            Brush live = resting.CloneCurrentValue();
            Color target = ((SolidColorBrush)Br(color)).Color;
            SolidColorBrush s = live as SolidColorBrush;
            if (s != null) s.Color = target;
            else foreach (GradientStop st in ((GradientBrush)live).GradientStops) st.Color = target;
            card.BorderBrush = live;
            AnimateColors(live, colors, Ms(1400), Ms(250), delegate
            {
                // The resting brush is restored only if the card still wears this flash's copy. A
                // later Flash or Lift that swapped in its own brush keeps it.
                if (card.BorderBrush == live) card.BorderBrush = resting;
            });
        }

        // Brief scale-in for a panel taking another's place: the new face
        // settles from ~0.6 with a slight overshoot instead of cross-fading
        // flat on top of the old one.
        public static void Pop(FrameworkElement e, double from = 0.6)
        {
            if (!Motion) return;
            ScaleTransform t = new ScaleTransform(from, from);
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            e.RenderTransform = t;
            // BackEase with amplitude 0.6 overshoots past 1 briefly before settling, which gives
            // the pop.
            DoubleAnimation a = new DoubleAnimation(from, 1, Ms(420)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 } };
            t.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            t.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        // Every Switch in the family slides its knob between the on and off
        // ends and fades the accent fill in when checked. The handler is
        // registered for all toggle buttons; only loaded ones styled as
        // Switch animate.
        public static void AnimateSwitches()
        {
            RoutedEventHandler h = delegate (object s, RoutedEventArgs e)
            {
                ToggleButton t = s as ToggleButton;
                // Class handlers see every ToggleButton in the process. Unloaded toggles are
                // skipped, which leaves initial IsChecked values set before load unanimated, and
                // only the Switch style is targeted.
                if (t == null || !t.IsLoaded || !Motion || t.Template == null || t.Style != St("Switch")) return;
                FrameworkElement knob = t.Template.FindName("Knob", t) as FrameworkElement;
                UIElement fill = t.Template.FindName("Fill", t) as UIElement;
                if (knob == null) return;
                TranslateTransform tt = knob.RenderTransform as TranslateTransform;
                if (tt == null || tt.IsFrozen) knob.RenderTransform = tt = new TranslateTransform();
                bool on = t.IsChecked == true;
                // The knob's final position comes from the template. The animation starts 20 DIPs
                // back from where it ends and slides to 0. When checking it starts at -20, when
                // unchecking at +20.
                tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(on ? -20 : 20, 0, Ms(260)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 } });
                // FillBehavior.Stop hands opacity back to the template's own value once the fade
                // ends, so the animation never pins the fill's opacity.
                if (fill != null) fill.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(on ? 0 : 1, on ? 1 : 0, Ms(220)) { FillBehavior = FillBehavior.Stop });
            };
            // Class handlers cannot be removed, so this is meant to be called once. Calling it
            // again would register the handler a second time and start each animation twice.
            EventManager.RegisterClassHandler(typeof(ToggleButton), ToggleButton.CheckedEvent, h);
            EventManager.RegisterClassHandler(typeof(ToggleButton), ToggleButton.UncheckedEvent, h);
        }

        // Gentle zoom-and-fade raising content as a page comes in; the
        // scale starts at 0.96.
        public static void Zoom(FrameworkElement e)
        {
            if (!Motion) return;
            ScaleTransform t = new ScaleTransform(0.96, 0.96);
            e.RenderTransformOrigin = new Point(0.5, 0.5);
            e.RenderTransform = t;
            DoubleAnimation a = new DoubleAnimation(0.96, 1, Ms(240)) { EasingFunction = Out };
            t.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            t.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            // The fade is shorter than the scale, at 180 ms against 240 ms, so the content is
            // fully opaque while it is still settling in size.
            e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Ms(180)));
        }

        // Cubic-eased count-up on a result number; with motion off it just
        // shows the final text.
        public static void CountUp(TextBlock text, double value, string format, int ms = 900)
        {
            text.Text = value.ToString(format);
            // The final text is written first, so with motion off, or a value of zero, nothing
            // animates and the correct number is already shown.
            if (!Motion || value == 0) return;
            Stopwatch clock = Stopwatch.StartNew();
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = Ms(16) };
            timer.Tick += delegate
            {
                // Progress comes from a stopwatch rather than from counting ticks, so a slow or
                // skipped timer tick cannot stretch the duration. It is clamped to 1 so the last
                // tick shows exactly the value.
                double t = Math.Min(1, clock.Elapsed.TotalMilliseconds / ms);
                // This is cubic ease-out. At a quarter of the time, 1 − 0.75³ ≈ 0.58, so the
                // number is already past half.
                double eased = 1 - Math.Pow(1 - t, 3);
                text.Text = (value * eased).ToString(format);
                if (t >= 1) timer.Stop();
            };
            // The display is reset to zero just before the timer starts. The first tick then
            // counts up from zero rather than jumping down from the final value.
            text.Text = (0.0).ToString(format);
            timer.Start();
        }

        // Runs `start` while `owner`'s window is in front and `stop` when it
        // goes to the background or the element unloads. The window is found
        // once the element is loaded, since several elements here aren't
        // attached when these are called.
        public static void Loop(FrameworkElement owner, Action start, Action stop)
        {
            if (!Motion) return;
            Window window = null;
            bool running = false;
            // The running flag makes start and stop idempotent. Repeated Activated events, or an
            // Unloaded after a Deactivated, never start a second animation or stop one twice.
            EventHandler on = delegate { if (!running) { running = true; start(); } };
            EventHandler off = delegate { if (running) { running = false; stop(); } };
            owner.Loaded += delegate
            {
                // The window is looked up on every Loaded. An element moved to another window
                // rebinds there, and the handlers from the old window were removed on Unloaded.
                window = Window.GetWindow(owner);
                if (window == null) return;
                window.Activated += on;
                window.Deactivated += off;
                // Activated has already fired for a window that was in front before this element
                // loaded, so the loop is started directly.
                if (window.IsActive) on(null, null);
            };
            owner.Unloaded += delegate
            {
                // Stopping comes before unhooking, so an element that unloads while its window is
                // active does not keep animating.
                off(null, null);
                if (window == null) return;
                window.Activated -= on;
                window.Deactivated -= off;
            };
        }

        // The accent button idles with a soft brightening glow, clocked as a
        // 30 Hz looping animation that only runs while the window is in front.
        public static FrameworkElement Breathe(Button button)
        {
            Border halo = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = Br("Accent"),
                Opacity = 0,
                Margin = new Thickness(-3, 0, -3, -4),
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 24 },
                IsHitTestVisible = false
            };
            Grid g = new Grid();
            g.Children.Add(halo);
            g.Children.Add(button);
            Loop(g, delegate
            {
                DoubleAnimation a = new DoubleAnimation(0.05, 0.5, TimeSpan.FromSeconds(1.7)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                // Thirty frames a second is enough for a slow glow and halves the render work of
                // the looping animation.
                Timeline.SetDesiredFrameRate(a, 30);
                halo.BeginAnimation(UIElement.OpacityProperty, a);
            }, delegate { halo.BeginAnimation(UIElement.OpacityProperty, null); });
            return g;
        }

        // Small pulsing ring on the pipeline LED: a ripple expanding from
        // the dot at low opacity, looping while the element is shown.
        public static FrameworkElement LiveDot(string color, double size = 8)
        {
            Color c = ((SolidColorBrush)Br(color)).Color;
            Ellipse dot = new Ellipse { Width = size, Height = size, Fill = new SolidColorBrush(c) };
            Ellipse ring = new Ellipse
            {
                Width = size,
                Height = size,
                Stroke = new SolidColorBrush(c),
                StrokeThickness = 1.5,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            ScaleTransform scale = new ScaleTransform();
            ring.RenderTransform = scale;
            // The grid is three times the dot's size so the ring, scaled up to 2.8×, stays inside
            // the element's own bounds.
            Grid g = new Grid { Width = size * 3, Height = size * 3, VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(ring);
            g.Children.Add(dot);
            Loop(g, delegate
            {
                DoubleAnimation grow = new DoubleAnimation(1, 2.8, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = Out };
                DoubleAnimation fade = new DoubleAnimation(0.7, 0, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
                Timeline.SetDesiredFrameRate(grow, 30);
                Timeline.SetDesiredFrameRate(fade, 30);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                ring.BeginAnimation(UIElement.OpacityProperty, fade);
            }, delegate
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ring.BeginAnimation(UIElement.OpacityProperty, null);
            });
            return g;
        }

        // Slow vertical drift the whole time this element is shown: the
        // payoff mark gently rising and falling so the page reads as alive
        // rather than presenting a frozen render.
        public static void Float(FrameworkElement e, double pixels = 3)
        {
            TranslateTransform t = new TranslateTransform();
            // The transform is installed even when motion is off. Loop returns early then and no
            // drift starts.
            e.RenderTransform = t;
            Loop(e, delegate
            {
                DoubleAnimation a = new DoubleAnimation(-pixels, pixels, TimeSpan.FromSeconds(2.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                Timeline.SetDesiredFrameRate(a, 30);
                t.BeginAnimation(TranslateTransform.YProperty, a);
            }, delegate { t.BeginAnimation(TranslateTransform.YProperty, null); });
        }

        public static void FadeIn(UIElement e, double offset = 10, int delayMs = 0)
        {
            if (!Motion) return;
            TranslateTransform t = new TranslateTransform(0, offset);
            // This replaces any RenderTransform the element had. An element animated here and also
            // given Lift or Float shares only what the last caller installed.
            e.RenderTransform = t;
            e.Opacity = 0;
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            TimeSpan begin = TimeSpan.FromMilliseconds(delayMs);
            e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { BeginTime = begin });
            t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offset, 0, TimeSpan.FromMilliseconds(260)) { BeginTime = begin, EasingFunction = ease });
        }

        // The brand mark, authored on a 24x24 design surface. One definition,
        // shared by every surface that wears the mark.
        public static Geometry LogoGeometry()
        {
            // The path coordinates are on the 24×24 design surface. Logo sets the Path to that
            // size so the Viewbox scales the whole surface, not just the shape's bounding box.
            return Geometry.Parse("M6,3 L23,3 L21.2,8 L4.2,8 Z M11.8,8 L17.4,8 L13.4,21 L7.8,21 Z M1.4,11 L9,11 L8.3,13.2 L0.7,13.2 Z M2.6,15.2 L7.8,15.2 L7.1,17.4 L1.9,17.4 Z");
        }

        // The mark scaled into a square of the given size.
        public static FrameworkElement Logo(double size)
        {
            return new Viewbox
            {
                Width = size,
                Height = size,
                Child = new System.Windows.Shapes.Path { Data = LogoGeometry(), Fill = Br("LogoFill"), Width = 24, Height = 24 }
            };
        }

        // Blurred accent color behind content, for icon tiles.
        public static Grid Halo(FrameworkElement e, double inset = 4, double opacity = 0.45)
        {
            Border h = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Br("Accent"),
                Opacity = opacity,
                Margin = new Thickness(inset),
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 16 },
                IsHitTestVisible = false
            };
            Grid g = new Grid();
            g.Children.Add(h);
            g.Children.Add(e);
            return g;
        }

        // Static soft radial glow: a fading disc that gives a flat tile
        // visible depth. No animation, so no per-frame GPU cost.
        public static Ellipse Glow(string color, double size, double opacity)
        {
            Color c = ((SolidColorBrush)Br(color)).Color;
            RadialGradientBrush br = new RadialGradientBrush();
            // The stops fade from full color at the center, through alpha 70 at half radius, to
            // transparent at the edge. The opacity argument then scales the whole disc.
            br.GradientStops.Add(new GradientStop(Color.FromArgb(255, c.R, c.G, c.B), 0));
            br.GradientStops.Add(new GradientStop(Color.FromArgb(70, c.R, c.G, c.B), 0.5));
            br.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            return new Ellipse
            {
                Width = size,
                Height = size,
                Fill = br,
                Opacity = opacity,
                IsHitTestVisible = false
            };
        }

        // The mark contained in a rounded tile, for surfaces that want one.
        public static Border LogoTile(double size)
        {
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size * 0.24),
                Background = Br("NavOn"),
                BorderBrush = Br("LineHi"),
                BorderThickness = new Thickness(1),
                Child = Logo(size * 0.58)
            };
        }

        // ------------------------------------------------------------------
        // Window chrome — applied to every window in the family: dark
        // frameless, custom caption.
        //   - WindowChrome for caption drag/double-click and resize borders
        //     (resize borders only on resizable windows)
        //   - no glass frame and no chrome corner radius
        //   - UseAeroCaptionButtons=false so WindowChrome never reserves hit
        //     regions for caption buttons that don't exist
        //   - DWM hints once the handle exists: dark mode title bar
        //     (attribute 20) and rounded window corners (attribute 33)
        // ------------------------------------------------------------------

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Apply the family chrome. captionHeight is the drag strip in DIPs.
        public static void Chrome(Window w, double captionHeight)
        {
            WindowChrome.SetWindowChrome(w, new WindowChrome
            {
                CaptionHeight = captionHeight,
                ResizeBorderThickness = new Thickness(w.ResizeMode == ResizeMode.CanResize ? 6 : 0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            // The DWM calls need a window handle, which exists only from SourceInitialized on.
            // Calling them earlier would have no window to apply to.
            w.SourceInitialized += delegate
            {
                IntPtr h = new WindowInteropHelper(w).Handle;
                int dark = 1, round = 2;
                // The return codes are ignored. On Windows builds that lack an attribute, the call
                // fails and the window keeps its default frame.
                DwmSetWindowAttribute(h, 20, ref dark, 4);
                DwmSetWindowAttribute(h, 33, ref round, 4);
            };
        }

        // Caption button showing an icon glyph, clickable inside the chrome's
        // caption strip.
        public static Button Caption(string style, string glyph, Action click)
        {
            Button b = new Button
            {
                Style = St(style),
                Content = new TextBlock { FontFamily = Icons, FontSize = 10, Text = glyph }
            };
            // Without this, clicks on a button inside the caption strip would be taken by the
            // chrome as a drag of the window.
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            b.Click += delegate { click(); };
            return b;
        }

        // Clipboard write that rides out transient contention. SetText throws
        // CLIPBRD_E_CANT_OPEN (a COMException) when another process holds the
        // clipboard at that instant. Retry a few times, then report failure
        // rather than crash.
        public static bool Copy(string text)
        {
            for (int i = 0; i < 5; i++)
            {
                // Each failure waits 60 ms. Five attempts give up after about 300 ms of waiting
                // and return false. Exceptions other than COMException are not caught.
                try { Clipboard.SetText(text); return true; }
                catch (COMException) { Thread.Sleep(60); }
            }
            return false;
        }

        // The curve the whole interface eases along.
        static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };
    }
}
