/*
 * Dispatches on the first command-line argument to a self-test, a benchmark smoke run, a
 * license-check harness, uninstall, or the GUI by default. The license harness sets Guard.Sandbox,
 * performs one action on license.json under Sys.DataDir, then runs License.Check and writes report
 * lines to the path given as the last argument. The bench smoke run calls Bench.Run with
 * positional overrides and writes a JSON summary to args[1].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace Tachyon
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // With no arguments, first is empty, so no branch matches and the GUI starts.
            string first = args.Length > 0 ? args[0] : "";
            // Each non-GUI mode reads args[1] with no length check, so a missing second argument
            // throws.
            if (first == "--selftest") return SelfTest.Run(args[1]);
            if (first == "--bench-smoke") return BenchSmoke(args);
            if (first == "--license-check") return LicenseCheck(args);
            if (first == "--uninstall") return App.Uninstall();
            return App.RunGui(args);
        }

        private static int LicenseCheck(string[] args)
        {
            Guard.Sandbox = true;
            List<string> lines = new List<string>();
            string licensePath = Path.Combine(Sys.DataDir, "license.json");
            string action = args[1];

            if (action == "clear")
            {
                if (File.Exists(licensePath)) File.Delete(licensePath);
                // Clear returns before any report is written, so no output file is produced.
                return 0;
            }
            if (action == "activate")
            {
                // Deleting first makes activation start from a state with no license file.
                if (File.Exists(licensePath)) File.Delete(licensePath);
                lines.Add("machine code: " + License.MachineCode());
                lines.Add("before activation: " + License.Check().Result);
                LicenseStatus status = License.Activate(args[2]);
                lines.Add("activate: " + status.Result + " | " + License.Message(status));
            }
            else if (action == "recheck")
            {
                License.Recheck();
            }
            else if (action == "rollback" && File.Exists(licensePath))
            {
                System.Web.Script.Serialization.JavaScriptSerializer ser =
                    new System.Web.Script.Serialization.JavaScriptSerializer();
                LicenseFile file = ser.Deserialize<LicenseFile>(File.ReadAllText(licensePath));
                file.LastSeen = DateTime.UtcNow.AddDays(1).ToString("o"); // clock rolled back
                File.WriteAllText(licensePath, ser.Serialize(file));
            }

            // Every action other than clear reaches this check, including unknown actions and
            // rollback when no file exists.
            LicenseStatus final = License.Check();
            lines.Add(action + " then check: " + final.Result + " | " + License.Message(final) +
                (final.Info != null ? " | plan=" + final.Info.Plan + " | expires=" + License.Expires(final.Info) : ""));
            lines.Add("sandbox license file: " + File.Exists(licensePath));
            File.WriteAllLines(args[args.Length - 1], lines);
            return 0;
        }

        private static int BenchSmoke(string[] args)
        {
            string outFile = args[1];
            // Defaults are 2 rounds, 3.0-second scenes and a 960x540 window; int.Parse and
            // double.Parse throw on malformed values.
            BenchRun run = Bench.Run(new BenchOptions
            {
                Gpu = true,
                Rounds = args.Length > 2 ? int.Parse(args[2]) : 2,
                SceneSeconds = args.Length > 3 ? double.Parse(args[3]) : 3.0,
                WindowWidth = args.Length > 4 ? int.Parse(args[4]) : 960,
                WindowHeight = args.Length > 5 ? int.Parse(args[5]) : 540
            });
            // The raised MaxJsonLength lets a large result serialize. Frames records only the
            // count of frame times, or 0 when FrameTimes is null.
            File.WriteAllText(outFile, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new
            {
                run.Notes,
                run.HasGpu,
                Metrics = run.Metrics.Select(m => new { m.Name, m.Value, m.Spread, m.Unit }),
                Frames = run.FrameTimes == null ? 0 : run.FrameTimes.Count
            }));
            return 0;
        }
    }
}
