/*
 * Installs the app by building an ordered list of labelled setup steps and checks the result
 * afterwards, reading the payload and the licence text from resources embedded in this assembly.
 * Steps and Verify cover the same four items in the same order, so Verify reports the first
 * missing item. Main handles the self-test mode first and starts the WPF window only for any other
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace Tachyon
{
    public static class SetupProgram
    {
        public static List<Step> Steps(byte[] payload, bool installDesktop, bool repair = false)
        {
            // The copy step comes first because the shortcut and listing steps follow it; with
            // repair set, only its label changes and the flag passes through to PlaceCopy.
            var s = new List<Step>
            {
                new Step { Label = repair ? "Restore Tachyon in Program Files" : "Copy Tachyon in Program Files",
                           Run = () => Install.PlaceCopy(payload, repair) },
                new Step { Label = "Add it to Start and search", Run = () => Install.AddToStart() },
            };
            if (installDesktop)
                s.Add(new Step { Label = "Add a desktop shortcut", Run = Install.AddToDesktop });
            s.Add(new Step { Label = "List it in Settings > Apps", Run = Install.WriteEntry });
            return s;
        }
        public sealed class Step { public string Label; public Action Run; }

        public static string Verify(byte[] payload, bool installDesktop)
        {
            if (!File.Exists(Install.Exe)) return "The copy in Program Files is missing.";
            // An installed copy whose link time is earlier than the embedded payload's counts as
            // outdated.
            if (Install.LinkTime(Install.Exe) < Install.LinkTime(payload))
                return "The copy in Program Files is older than this Setup.";
            if (!Install.InStart) return "The Start entry is missing.";
            if (installDesktop && !Install.OnDesktop) return "The desktop shortcut is missing.";
            if (!Install.Listed) return "The Settings > Apps entry is missing.";
            // Null means every check passed; otherwise the caller gets the first failure message.
            return null;
        }

        static byte[] Resource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                // Reads until the buffer is full or Read returns 0, because one Read call may
                // return fewer bytes than requested.
                var b = new byte[s.Length];
                int at = 0, n;
                while (at < b.Length && (n = s.Read(b, at, b.Length - at)) > 0) at += n;
                return b;
            }
        }

        public static byte[] Payload() { return Resource("Setup.Payload"); }

        public static string Terms()
        {
            byte[] tb = Resource("Setup.Terms.txt");
            // A missing resource gives an empty string; otherwise a leading byte-order mark is
            // stripped and "{Name}" becomes "Tachyon".
            return tb == null ? "" : Encoding.UTF8.GetString(tb).TrimStart('\uFEFF').Replace("{Name}", "Tachyon");
        }

        public static bool AppRunning()
        {
            Mutex m;
            // Another process holding this named mutex means the app is running; the handle is
            // disposed at once so Setup keeps no hold on it.
            if (!Mutex.TryOpenExisting("Local\\TachyonSingleInstance", out m)) return false;
            m.Dispose();
            return true;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            var first = args.Length > 0 ? args[0] : "";
            if (first == "--selftest") return SetupTest.Run(args[1]);
            return RunGui(first, args);
        }

        // Kept apart from Main so the command-line modes never load WPF (Mono has none).
        static int RunGui(string first, string[] args)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            using (var x = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tachyon.Theme.xaml"))
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(x));
            app.DispatcherUnhandledException += (o, e) =>
            {
                // Marking the exception handled keeps Setup running after the warning box closes.
                e.Handled = true;
                MessageBox.Show(e.Exception.Message, "Tachyon Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            // "--shot" plus a value passes that value to the window and turns animations off
            // through the "noanim" property.
            var shot = first == "--shot" && args.Length > 1 ? args[1] : null;
            if (shot != null) app.Properties["noanim"] = true;
            app.Run(new SetupWindow(shot));
            return 0;
        }
    }
}
