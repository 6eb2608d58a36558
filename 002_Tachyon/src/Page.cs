/*
 * Holds a shared layout for tool pages: the constructor makes Body the scrolled content,
 * subclasses fill Body in Build, and Header appends a title row to it. Enter collects Body's
 * current children and hands them to K.Stagger, so it should run after Build has filled Body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Tachyon {
    // Base for the tool pages: a vertically scrolling body column with a staggered entrance.
    public abstract class Page : ScrollViewer {
        protected readonly MainWindow Win;

        public abstract void Build();

        protected readonly StackPanel Body = new StackPanel() { Margin = new Thickness(26, 6, 26, 36), MaxWidth = 1240 };

        protected Page(MainWindow win) {
            Win = win;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With horizontal scrolling disabled, Body is measured against the viewport width, so
            // its MaxWidth and margins take effect.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Content = Body;
        }

        public void Enter() {
            var items = new List<UIElement>();
            foreach (UIElement child in Body.Children) {
                // A UniformGrid contributes its own children one by one instead of itself; only
                // direct children of Body are expanded this way.
                if (child is UniformGrid grid) items.AddRange(grid.Children.Cast<UIElement>());
                else items.Add(child);
            }
            K.Stagger(items, 26, 14);
        }

        protected void Header(string title, string subtitle, UIElement action = null) {
            TextBlock sub = K.Text(subtitle, 14, "Text2", true);
            sub.Margin = new Thickness(0, 4, 24, 0);
            TextBlock heading = K.Title(title, 25);
            heading.Foreground = K.Br("TitleFill");
            StackPanel texts = K.Col(new UIElement[] { heading, sub });
            Grid row = K.Columns(new string[] { "*", "auto" });
            row.Margin = new Thickness(0, 0, 0, 20);
            row.Children.Add(texts);
            // The action goes into the auto-sized second column and must be a FrameworkElement, or
            // the cast below throws.
            if (action != null) {
                row.Children.Add(K.Cell(action, 1));
                ((FrameworkElement)action).VerticalAlignment = VerticalAlignment.Center;
            }
            Body.Children.Add(row);
        }
    }
}
