/*
 * Four WPF elements that draw themselves: a progress dial, two animated backdrops and a frame-time
 * chart. Ring and FrameChart draw everything in OnRender from their current values and keep no
 * drawn state. Streaks and Cosmos create their shapes only once their size is known, using fixed
 * random seeds so the layout is the same on every run. Each keeps start and stop actions for its
 * animations and passes them to K.Loop. FrameChart plots two lists of milliseconds on a shared
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Tachyon
{
    /// <summary>The hero dial: quiet track, aurora gradient sweep.</summary>
    public sealed class Ring : FrameworkElement
    {
        /// <summary>
        /// Registered with AffectsRender, so every change to Value runs OnRender again; the default
        /// of 0 draws only the track.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(Ring), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }

        static readonly Color[] Stops = { Color.FromRgb(56, 225, 255), Color.FromRgb(47, 123, 255), Color.FromRgb(139, 116, 255) };

        /// <summary>
        /// Maps t onto the three stops: o = t*2, and i is capped at 1 so t = 1 gives i = 1, f = 1
        /// (the last stop) instead of reading past the array. For t = 0.75: o = 1.5, i = 1, f =
        /// 0.5, so red = 47 + (139-47)*0.5 = 93.
        /// </summary>
        static Color At(double t)
        {
            double o = t * (Stops.Length - 1);
            int i = Math.Min((int)o, Stops.Length - 2);
            double f = o - i;
            return Color.FromRgb((byte)(Stops[i].R + (Stops[i + 1].R - Stops[i].R) * f),
                                 (byte)(Stops[i].G + (Stops[i + 1].G - Stops[i].G) * f),
                                 (byte)(Stops[i].B + (Stops[i + 1].B - Stops[i].B) * f));
        }

        /// <summary>
        /// The angle starts at -π/2, so t = 0 is the top of the circle. Because screen y grows
        /// downward, rising t moves clockwise, and t = 0.25 is the right-hand side.
        /// </summary>
        static Point On(Point c, double r, double t)
        {
            double a = -Math.PI / 2 + t * Math.PI * 2;
            return new Point(c.X + Math.Cos(a) * r, c.Y + Math.Sin(a) * r);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            // The radius is half the smaller side less the stroke width and 6 more; a 200×200
            // element gives r = 100 - 19 = 81.
            double r = Math.Min(ActualWidth, ActualHeight) / 2 - 13 - 6;
            const double stroke = 13;
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(46, 120, 150, 220)), stroke), c, r, r);
            // Values outside 0..1 are clamped, and at zero or below only the track is drawn.
            double v = Math.Max(0, Math.Min(1, Value));
            if (v <= 0) return;
            // About 180 segments for a full turn, scaled by v and never fewer than 2; v = 0.5
            // gives 90 segments.
            int steps = Math.Max(2, (int)(180 * v));
            for (int i = 0; i < steps; i++)
            {
                // Each segment spans 1.4 steps, so it overlaps the next one by 0.4 step and hides
                // seams between the separately stroked arcs. The end b is capped at v on the next
                // lines so the last segment stops at the value.
                double a = v * i / steps, b = v * (i + 1.4) / steps;
                var g = new StreamGeometry();
                using (var g2 = g.Open())
                {
                    g2.BeginFigure(On(c, r, a), false, false);
                    g2.ArcTo(On(c, r, Math.Min(b, v)), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
                }
                // Each segment's colour comes from its start fraction of a full turn, so a partial
                // arc only reaches colour At(v), not the last stop.
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(At(a)), stroke), g);
            }
            // The dot at the start of the arc uses the first stop's colour.
            dc.DrawEllipse(new SolidColorBrush(At(0)), null, On(c, r, 0), 6.5, 6.5);
            var tip = On(c, r, v);
            var col = At(Math.Min(v, .999));
            // One soft radial glow and a small lit center at the tip.
            var radial = new RadialGradientBrush(Color.FromArgb(150, col.R, col.G, col.B), Color.FromArgb(0, col.R, col.G, col.B));
            // The glow fades from alpha 150 at the tip to transparent at radius 22.1.
            dc.DrawEllipse(radial, null, tip, 22.1, 22.1);
            dc.DrawEllipse(Brushes.White, null, tip, 5, 5);
        }
    }

    /// <summary>A few streaks drifting across the hero — sparse luminous motion, not noise.</summary>
    public sealed class Streaks : Canvas
    {
        /// <summary>
        /// Holds every drift animation so all streaks start and stop together.
        /// </summary>
        readonly Storyboard board = new Storyboard();
        /// <summary>
        /// Build runs only once, the first time the width is positive; later resizes keep the
        /// extents computed from that first size.
        /// </summary>
        bool built;
        bool running;

        public Streaks()
        {
            IsHitTestVisible = false;
            ClipToBounds = true;
            SizeChanged += (s, e) => { if (!built && ActualWidth > 0) Build(); };
            // Stop the drift when the control leaves the tree.
            Unloaded += (s, e) => Stop();
            K.Loop(this, Start, Stop);
        }

        void Build()
        {
            built = true;
            // Ambient motion runs at 30 fps.
            Timeline.SetDesiredFrameRate(board, 30);
            // The fixed seed makes the same 14 streaks on every run.
            var rnd = new Random(7);
            for (int i = 0; i < 14; i++)
            {
                double w = 90 + rnd.NextDouble() * 200;
                double h = 1 + rnd.NextDouble() * 1.4;   // Hairlines, not plumes — always thinner than they are long.
                var edge = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                edge.GradientStops.Add(new GradientStop(Color.FromArgb(0, 56, 225, 255), 0));
                // The peak alpha is between 60 and 149 and sits 85% along the streak, so the
                // bright end leads as the streak moves right.
                edge.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(60 + rnd.Next(90)), 90, 190, 255), 0.85));
                edge.GradientStops.Add(new GradientStop(Color.FromArgb(0, 200, 240, 255), 1));
                var streak = new Rectangle { Width = w, Height = h, Fill = edge };
                var move = new TranslateTransform();
                // The rotation comes before the translation in the group, so the animated X offset
                // moves the streak straight across the screen rather than along its tilt.
                var tilt = new RotateTransform(-14);
                var group = new TransformGroup();
                group.Children.Add(tilt);
                group.Children.Add(move);
                streak.RenderTransform = group;
                // Tops range up to 1.3 times the height, so some streaks lie below the visible
                // area and are clipped.
                SetTop(streak, rnd.NextDouble() * ActualHeight * 1.3);
                Children.Add(streak);
                // Runs from fully off the left edge (-w-80) to past the right edge (width+120),
                // over 5 to 12 seconds.
                var drift = new DoubleAnimation(-w - 80, ActualWidth + 120, TimeSpan.FromSeconds(5 + rnd.NextDouble() * 7))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromSeconds(-rnd.NextDouble() * 10)
                };
                Storyboard.SetTarget(drift, streak);
                Storyboard.SetTargetProperty(drift, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.X)"));
                board.Children.Add(drift);
            }
            var window = Window.GetWindow(this);
            // Starts at once only when K.Motion is true and the hosting window is active;
            // otherwise Start has to be called later.
            if (K.Motion && window != null && window.IsActive) Start();
        }

        /// <summary>Start the drift once the streaks are built.</summary>
        public void Start()
        {
            // Calls made before Build are ignored. Begin is controllable (true), which lets
            // Stop(this) halt it later.
            if (running || !built) return;
            board.Begin(this, true);
            running = true;
        }
        public void Stop()
        {
            if (!running) return;
            board.Stop(this);
            running = false;
        }
    }

    /// <summary>A quiet cosmos behind a page: three slowly drifting glows and a sparse star field in which some stars twinkle.
    /// All animations run at 20 fps and are started and stopped together.</summary>
    public sealed class Cosmos : Grid
    {
        readonly Canvas stars = new Canvas { ClipToBounds = true };
        /// <summary>
        /// The glow start and stop actions are added once by the constructor; the twinkle lists are
        /// rebuilt on every Scatter.
        /// </summary>
        readonly List<Action> starts = new List<Action>(), stops = new List<Action>();
        readonly List<Action> twinkleStarts = new List<Action>(), twinkleStops = new List<Action>();
        /// <summary>
        /// Multiplies the opacity of every glow and star.
        /// </summary>
        readonly double strength;
        /// <summary>
        /// The size of the current star field, never smaller than 1600×1000.
        /// </summary>
        Size built;
        bool running;

        public Cosmos(double strength = 1)
        {
            this.strength = strength;
            IsHitTestVisible = false;
            ClipToBounds = true;
            // Negative margins push each glow partly past the edges.
            Children.Add(Glow("Blue", .36, 980, 620, HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, -330, -260, 0), 60, 36, 34));
            Children.Add(Glow("Violet", .24, 760, 520, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-260, -260, 0, 0), -50, 40, 41));
            Children.Add(Glow("Cyan", .17, 900, 560, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, -340, -320), -40, -30, 47));
            Children.Add(stars);
            // Stars are rescattered only when the size grows by more than 1 px beyond the field;
            // shrinking keeps the old stars. The first positive size always passes, because built
            // starts at 0×0.
            SizeChanged += (s, e) => { if (e.NewSize.Width > built.Width + 1 || e.NewSize.Height > built.Height + 1) Scatter(e.NewSize); };
            // The running flag tells Scatter whether new twinkles must start straight away.
            K.Loop(this, () => { running = true; foreach (var x in starts.Concat(twinkleStarts)) x(); },
                         () => { running = false; foreach (var x in stops.Concat(twinkleStops)) x(); });
        }

        Ellipse Glow(string key, double opacity, double w, double h,
                     HorizontalAlignment ha, VerticalAlignment va, Thickness margin, double dx, double dy, double seconds)
        {
            // The resource must be a SolidColorBrush or this cast throws.
            var c = ((SolidColorBrush)K.Br(key)).Color;
            var fill = new RadialGradientBrush();
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(255, c.R, c.G, c.B), 0));
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(90, c.R, c.G, c.B), .45));
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            var move = new TranslateTransform();
            var e = new Ellipse { Width = w, Height = h, Fill = fill, Opacity = opacity * strength,
                HorizontalAlignment = ha, VerticalAlignment = va, Margin = margin, RenderTransform = move };
            // Each start builds new animations from 0 to the offset that auto-reverse, so one full
            // sway takes twice the given seconds.
            starts.Add(() =>
            {
                foreach (var p in new[] {
                    new { P = TranslateTransform.XProperty, D = dx },
                    new { P = TranslateTransform.YProperty, D = dy } })
                {
                    var d = new DoubleAnimation(0, p.D, TimeSpan.FromSeconds(seconds))
                    {
                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    Timeline.SetDesiredFrameRate(d, 20);
                    move.BeginAnimation(p.P, d);
                }
            });
            // Passing null removes the animation, and the offsets return to their base value of 0.
            stops.Add(() => { move.BeginAnimation(TranslateTransform.XProperty, null); move.BeginAnimation(TranslateTransform.YProperty, null); });
            return e;
        }

        void Scatter(Size size)
        {
            built = new Size(Math.Max(size.Width, 1600), Math.Max(size.Height, 1000));
            foreach (var x in twinkleStops) x();   // Stop the old twinkles before the stars are replaced.
            twinkleStarts.Clear(); twinkleStops.Clear();
            stars.Children.Clear();
            // The fixed seed gives the same sky on each scatter of a given size.
            var rnd = new Random(11);
            // Roughly one star per 9000 square pixels; the minimum field of 1600×1000 gives 177
            // stars.
            int count = (int)(built.Width * built.Height / 9000.0);
            for (int i = 0; i < count; i++)
            {
                // About 12% of stars are 2 px; the rest are 1.2 px.
                double z = rnd.NextDouble() < .12 ? 2 : 1.2;
                var star = new Ellipse
                {
                    Width = z, Height = z,
                    Fill = new SolidColorBrush(rnd.NextDouble() < .25 ? Color.FromRgb(170, 205, 255) : Colors.White),
                    Opacity = (.08 + rnd.NextDouble() * .32) * strength
                };
                Canvas.SetLeft(star, rnd.NextDouble() * built.Width);
                Canvas.SetTop(star, rnd.NextDouble() * built.Height);
                stars.Children.Add(star);
                // Every ninth star twinkles.
                if (i % 9 != 0) continue;
                // These values are captured per star. A twinkle rises from rest to at most 0.9 or
                // 3.2 times rest, so a rest of 0.2 peaks at 0.64.
                double rest = star.Opacity, period = 2.2 + rnd.NextDouble() * 3.5, delay = rnd.NextDouble() * 4;
                Action on = () =>
                {
                    var twinkle = new DoubleAnimation(rest, Math.Min(.9, rest * 3.2), TimeSpan.FromSeconds(period))
                    {
                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(delay),
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    Timeline.SetDesiredFrameRate(twinkle, 20);
                    star.BeginAnimation(OpacityProperty, twinkle);
                };
                twinkleStarts.Add(on);
                twinkleStops.Add(() => star.BeginAnimation(OpacityProperty, null));
                // Twinkles made while running must start here, because the loop's start action has
                // already run.
                if (running) on();
            }
        }
    }

    /// <summary>Frame-time chart: a baseline run and the latest run, in milliseconds.</summary>
    public sealed class FrameChart : FrameworkElement
    {
        /// <summary>
        /// Plain fields, so assigning them does not by itself trigger a redraw.
        /// </summary>
        public List<double> Baseline, Latest;

        /// <summary>
        /// Points are spread evenly across the width, and values above max are pinned to the top;
        /// fewer than two points draw nothing.
        /// </summary>
        void Line(DrawingContext dc, List<double> data, double top, double bottom, double max, Pen pen)
        {
            if (data == null || data.Count < 2) return;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                double w = ActualWidth;
                // With 5 points and a width of 400, x runs 0, 100, 200, 300, 400.
                Func<int, Point> pt = i => new Point(i * w / (data.Count - 1),
                    bottom - Math.Min(data[i], max) / max * (bottom - top));
                c.BeginFigure(pt(0), false, false);
                for (int i = 1; i < data.Count; i++) c.LineTo(pt(i), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double bottom = ActualHeight - 20;
            // All samples are sorted together so both lines share one scale. With 1000 samples the
            // index is 995; that value times 1.25 leaves headroom, and the scale is never below 1
            // ms.
            var all = (Baseline ?? new List<double>()).Concat(Latest ?? new List<double>()).OrderBy(v => v).ToList();
            if (all.Count == 0) return;
            // Scale to the 99.5th percentile, not the worst spike, so one hitch cannot flatten the whole chart.
            double max = Math.Max(all[Math.Min(all.Count - 1, (int)(all.Count * .995))] * 1.25, 1);
            var line = new Pen(K.Br("Line"), 1);
            var tf = new Typeface(K.Ui, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Four gridlines run from the bottom up to y = 8, labelled 0, max/3, 2max/3 and max.
            for (int i = 0; i <= 3; i++)
            {
                double y = bottom - (bottom - 8) * i / 3;
                dc.DrawLine(line, new Point(0, y), new Point(ActualWidth, y));
                var t = new FormattedText((max * i / 3).ToString("0.0") + " ms", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, tf, 10.5, K.Br("Text3"), dpi);
                // Each label sits above its line unless that would go above 0; the top line at y =
                // 8 is labelled below it instead.
                dc.DrawText(t, new Point(4, y - 14 < 0 ? y + 2 : y - 14));
            }
            Line(dc, Baseline, 8, bottom, max, new Pen(new SolidColorBrush(Color.FromArgb(170, 139, 116, 255)), 1.2));
            Line(dc, Latest, 8, bottom, max, new Pen(K.Br("Cyan"), 1.4));
        }
    }
}
