/*
 * A licence key entry panel with a text field, a placeholder overlay, a status row that starts
 * hidden, and an Activate button. Pressing Enter or clicking the button runs Activate. Activate
 * reads the field on the UI thread, then runs License.Activate on a thread-pool task while the
 * button is disabled. Afterwards it either shows the failure message or shows a success line and
 * raises Unlocked with the accepted status. The busy flag prevents a second activation from
 * starting while one is running.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tachyon
{
    /// <summary>The license entry form, used by both the login window and the mid-session switch dialog.</summary>
    public sealed class ActivationForm : StackPanel
    {
        private readonly TextBox box;
        private readonly TextBlock hint;
        private readonly TextBlock status;
        private readonly TextBlock statusIcon;
        private readonly Grid statusRow;
        private readonly Button go;
        /// <summary>
        /// True only while an Activate call is awaiting its check, so a repeated Enter or click in
        /// that window does nothing.
        /// </summary>
        private bool busy;

        /// <summary>Raised with the new status once a key is accepted.</summary>
        public event Action<LicenseStatus> Unlocked;

        /// <summary>Builds the key field, its status line and the activate button.</summary>
        public ActivationForm(LicenseStatus initial, bool compact)
        {
            box = new TextBox
            {
                Style = K.St("Field"),
                FontFamily = K.Mono,
                FontSize = compact ? 16 : 18,
                MaxLength = 60,
                CharacterCasing = CharacterCasing.Upper,
                Padding = new Thickness(14, 12, 14, 12),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            hint = K.Text("XXXXX-XXXXX-XXXXX-XXXXX", compact ? 16 : 18, "Text3", false);
            hint.FontFamily = K.Mono;
            hint.Opacity = 0.55;
            hint.Margin = new Thickness(17, 0, 0, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            // Hit testing is off so clicks on the placeholder reach the text box underneath it.
            hint.IsHitTestVisible = false;
            // The placeholder is made visible when the length is zero and collapsed otherwise, so
            // it disappears with the first character and returns when the field is cleared.
            box.TextChanged += delegate { hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            box.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Return is marked handled before activating, so the key press goes no further
                // than this handler.
                if (e.Key == Key.Return) { e.Handled = true; Activate(); }
            };
            // The box and hint share one Grid cell, which puts the hint on top of the field.
            var cell = new Grid();
            cell.Children.Add(box);
            cell.Children.Add(hint);
            Children.Add(cell);

            statusRow = K.Columns("auto", "*");
            statusIcon = K.Icon("\uEA39", 13, "Bad");
            statusIcon.Margin = new Thickness(0, 2, 8, 0);
            statusIcon.VerticalAlignment = VerticalAlignment.Top;
            status = K.Text("", 13, "Bad", true);
            statusRow.Children.Add(statusIcon);
            statusRow.Children.Add(K.Cell(status, 1));
            statusRow.Margin = new Thickness(2, 10, 0, 0);
            // The row stays collapsed until Show is first called, either from the constructor or
            // after an activation.
            statusRow.Visibility = Visibility.Collapsed;
            Children.Add(statusRow);

            // Only a real earlier failure is shown up front. A null status, a None result or an Ok
            // status leaves the row hidden.
            if (initial != null && initial.Result != KeyResult.None && !initial.Ok)
                Show(License.Message(initial), false);

            go = K.Primary("Activate", "\uE73E", Activate);
            go.HorizontalAlignment = HorizontalAlignment.Left;
            go.Margin = new Thickness(0, 16, 0, 0);
            Children.Add(go);
        }

        /// <summary>
        /// Message, colour and icon are set together, so switching from a failure to a success
        /// replaces all three; only the good case also runs K.Pop on the icon.
        /// </summary>
        private void Show(string message, bool good)
        {
            status.Text = message;
            status.Foreground = K.Br(good ? "Good" : "Bad");
            statusIcon.Text = good ? "\uE73E" : "\uEA39";
            statusIcon.Foreground = K.Br(good ? "Good" : "Bad");
            statusRow.Visibility = Visibility.Visible;
            K.FadeIn(statusRow, 4, 0);
            if (good) K.Pop(statusIcon, 0.3);
        }

        /// <summary>Fills the field from outside.</summary>
        public void Fill(string key) { box.Text = key; }

        /// <summary>Validates and saves the key. The check itself runs off the UI thread, so the button can animate.</summary>
        public async void Activate()
        {
            if (busy) return;
            busy = true;
            go.IsEnabled = false;
            ((TextBlock)((StackPanel)go.Content).Children.OfType<TextBlock>().Last()).Text = "Activating";
            // The text is copied here because a WPF TextBox cannot be read from the worker thread
            // that runs the check.
            string text = box.Text;
            LicenseStatus s;
            // The finally block clears busy and restores the button and its label whether the
            // check returns or throws.
            try { s = await System.Threading.Tasks.Task.Run(() => License.Activate(text)); }
            finally
            {
                busy = false;
                go.IsEnabled = true;
                ((TextBlock)((StackPanel)go.Content).Children.OfType<TextBlock>().Last()).Text = "Activate";
            }
            // On failure the typed key stays in the field for correction. Unlocked is raised only
            // after the success line is already showing.
            if (!s.Ok) { Show(License.Message(s), false); return; }
            Show("Activated. " + License.Summary(s.Info) + ".", true);
            if (Unlocked != null) Unlocked(s);
        }
    }
}
