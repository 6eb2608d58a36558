using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tachyon
{
    /// <summary>
    /// Every change Tachyon has made and still holds a backup for, each with its undo, and one
    /// button that puts all of them back.
    /// </summary>
    public sealed class SafetyPage : Page
    {
        public SafetyPage(MainWindow win) : base(win) { }

        public override void Build()
        {
            Body.Children.Clear();
            var backups = Store.Data.Backups.ToList();
            // Every backup's own undo. A backup whose tweak or repair isn't built on this PC has no
            // action, and ShowReview leaves it out.
            var all = K.Ghost("Undo everything", Glyph.Undo, () => Win.ShowReview(new List<Tweak>(),
                Store.Data.Backups.Select(b => State.FindAction(b.Id)).ToList()));
            all.Padding = new Thickness(14, 8, 14, 8);
            all.FontSize = 13;
            all.IsEnabled = backups.Count > 0;
            Header("Safety",
                "Before each change, Tachyon saves the value it replaces. Undo puts that value back and reads it to check.",
                all);

            if (backups.Count == 0)
            {
                var empty = K.Row(K.Margin(K.Icon(Glyph.Shield, 20, "Good"), 0, 0, 14, 0),
                    K.Col(K.Bold("Nothing to undo", 14.5), K.Text("Tachyon hasn't changed any setting on this PC.", 13, "Text2")));
                Body.Children.Add(K.Card(empty, 18));
                return;
            }
            foreach (var b in backups) Body.Children.Add(Row(b));
        }

        UIElement Row(BackupEntry b)
        {
            var title = K.Bold(b.Title, 14.5);
            title.Margin = new Thickness(0, 0, 8, 3);
            var tags = K.Wrap(title);
            if (b.Off) tags.Children.Add(K.Pill("Set to the Windows default", "Text2"));
            if (b.Reboot) tags.Children.Add(K.Pill("Restart", "Text3"));
            var text = K.Col(tags, K.Text("Changed " + b.AppliedAt + ". Undo puts back the value from before.", 12.5, "Text3", true));

            var line = K.Columns("*", "auto");
            line.Children.Add(text);
            var t = State.FindAction(b.Id);
            if (t != null)
            {
                var undo = K.Ghost("Undo", Glyph.Undo, () => Win.ShowReview(new List<Tweak>(), new List<Tweak> { t }));
                undo.VerticalAlignment = VerticalAlignment.Center;
                undo.Margin = new Thickness(16, 0, 0, 0);
                line.Children.Add(K.Cell(undo, 1));
            }
            var card = K.Card(line, 16);
            card.Margin = new Thickness(0, 0, 0, 10);
            return card;
        }
    }
}
