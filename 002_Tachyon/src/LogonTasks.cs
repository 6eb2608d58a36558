using System;
using System.Collections.Generic;
using System.Linq;

namespace Tachyon
{
    /// <summary>
    /// Tasks that start a program when Windows starts or when someone signs in.
    /// Startup speed happens before the program is open, so this is where laggy boots
    /// usually come from. Reading is always safe; the one power is turning a task
    /// off or on, and even that is guarded and refused for Windows' own tasks.
    /// </summary>
    public static class LogonTasks
    {
        // TASK_TRIGGER_LOGON = 9, TASK_TRIGGER_BOOT = 8, TASK_ACTION_EXEC = 0, TASK_STATE_RUNNING = 4
        const int LogonTrigger = 9;
        const int BootTrigger = 8;
        const int ExecAction = 0;
        const int Running = 4;

        // Sandbox mode confines this power to a task the program made itself.
        public static string SandboxFolder { get { return "\\TachyonSelfTest"; } }

        public static object Service()
        {
            dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            s.Connect();
            return s;
        }

        public static List<LogonTask> Read()
        {
            var list = new List<LogonTask>();
            try
            {
                dynamic s = Service();
                Walk(s.GetFolder("\\"), list, 0);
            }
            catch (Exception)
            {
            }
            // Any failure reaching the scheduler yields an empty list rather than an error, since
            // reading is advisory.
            return list.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void Walk(dynamic folder, List<LogonTask> list, int depth)
        {
            string path = folder.Path;
            // Windows' own machinery; listing it helps no one and noise hides the
            // third-party tasks that are actually slow.
            if (path.StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase) || depth > 4) return;

            // A single failing task is skipped so that one unreadable definition does not empty
            // the whole list.
            foreach (dynamic task in folder.GetTasks(1))
            {
                try
                {
                    LogonTask entry = Describe(task);
                    if (entry != null) list.Add(entry);
                }
                catch (Exception)
                {
                }
            }

            foreach (dynamic child in folder.GetFolders(0))
            {
                try { Walk(child, list, depth + 1); }
                catch (Exception) { }
            }
        }

        static LogonTask Describe(dynamic task)
        {
            dynamic def = task.Definition;
            bool atSignIn = false;
            bool atBoot = false;
            foreach (dynamic trigger in def.Triggers)
            {
                int kind = trigger.Type;
                if (kind == LogonTrigger) atSignIn = true;
                if (kind == BootTrigger) atBoot = true;
            }
            // Tasks with neither a sign-in nor a boot trigger are left out by returning null,
            // which Walk skips.
            if (!atSignIn && !atBoot) return null;

            string command = "";
            foreach (dynamic action in def.Actions)
            {
                if ((int)action.Type == ExecAction)
                {
                    // Quotes around the path are trimmed so the command reads as plain text; a
                    // missing path becomes an empty string instead of failing the concatenation.
                    string exe = ((string)action.Path ?? "").Trim('"');
                    string args = (string)action.Arguments ?? "";
                    command = (exe + " " + args).Trim();
                    break;
                }
            }

            return new LogonTask {
                Path = (string)task.Path,
                Name = (string)task.Name,
                Command = command,
                Author = (string)def.RegistrationInfo.Author,
                Enabled = (bool)task.Enabled,
                Running = (int)task.State == Running,
                AtBoot = atBoot && !atSignIn
            };
        }

        /// <summary>
        /// One sentence on what a task actually starts, for listings that tools
        /// otherwise dump as raw paths. Calls out script interpreters, since their
        /// own names mislead people.
        /// </summary>
        public static string Summary(LogonTask t)
        {
            string command = t.Command ?? "";
            int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Everything up to and including the first ".exe" is taken as the program, so
            // arguments after it drop out; with no ".exe" the whole command is used.
            string program = exe < 0 ? command : command.Substring(0, exe + 4);
            int slash = program.LastIndexOfAny(new char[] {'\\', '/'});
            string file = (slash < 0 ? program : program.Substring(slash + 1)).ToLowerInvariant();

            string when = t.AtBoot ? "At startup" : "At sign-in";

            // A script or interpreter is what usually actually runs; its own name
            // tells the reader nothing about what it does.
            if (file == "powershell.exe" || file == "pwsh.exe" || file == "cmd.exe" || file == "wscript.exe" || file == "cscript.exe")
            {
                return when + " it runs a script: " + Short(command, 90);
            }
            if (file.Length == 0) return when + ". Runs a non-program action.";
            return when + " it runs " + Short(program, 90);
        }

        /// <summary>
        /// The cut keeps max - 1 characters plus the ellipsis, so the result never exceeds max; a
        /// 100-character path with max 90 becomes 89 characters plus "…".
        /// </summary>
        static string Short(string s, int max) { return s.Length <= max ? s : s.Substring(0, max - 1) + "…"; }

        /// <summary>Turns a startup task off or back on. Tasks are never deleted.</summary>
        public static void Set(LogonTask t, bool on)
        {
            // The guard checks come before any scheduler access, so a refused change touches
            // nothing.
            Guard.Require();
            // The trailing backslash keeps a sibling folder whose name merely begins with the
            // sandbox folder name from matching.
            if (Guard.Sandbox && !t.Path.StartsWith(SandboxFolder + "\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sandbox mode only changes the self-test task.");
            if (t.Path.StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Windows' own tasks are left alone.");

            int cut = t.Path.LastIndexOf('\\');
            // A task directly in the root has its only backslash at index 0, so cut is 0 and the
            // folder becomes the root itself; e.g. "\A\B" gives folder "\A" and name "B".
            string folder = cut <= 0 ? "\\" : t.Path.Substring(0, cut);
            dynamic task = ((dynamic)Service()).GetFolder(folder).GetTask(t.Path.Substring(cut + 1));
            task.Enabled = on;
        }
    }

    /// <summary>One startup task as LogonTasks reads it.</summary>
    public sealed class LogonTask
    {
        /// <summary>Full scheduler path, e.g. "\Vendor\Updater".</summary>
        public string Path;
        public string Name;
        /// <summary>The program and its arguments, or "" when the action runs no program.</summary>
        public string Command;
        public string Author;
        public bool Enabled;
        public bool Running;
        /// <summary>True when it starts with Windows rather than at sign-in.</summary>
        public bool AtBoot;
    }
}
