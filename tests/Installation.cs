/*
 * Gives each test its own temporary folder holding a copy of the built out/ files, and runs
 * programs there as child processes with redirected input and output. Start launches a program and
 * records it, Run also waits for it to end, and WaitFor polls a reader, such as Reader over a live
 * buffer or Read over a file, until expected text appears. On Dispose every recorded process still
 * running and every process named in a .pid or .lock file in the folder is killed before the
 * folder is deleted, so Dispose must run even when a test fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A copy of the built out/ folder in a temporary folder, laid out as installed, whose programs
    /// the tests run under mono as a user would; whatever it started is stopped on Dispose.
    /// </summary>
    sealed class Installation : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the one holding mivivia.sln; being static,
        /// this happens once per test run.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The Guid in "N" form is 32 hex digits, so installations made at the same time never
        /// share a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mivivia-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();

        public Installation()
        {
            Directory.CreateDirectory(Folder);
            // Leaves out logs, pid files and .db files from earlier runs in out/, so each
            // installation starts without them; only top-level files are copied.
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "out")).Where(f => !new[] { ".log", ".pid", ".db" }.Contains(Path.GetExtension(f))))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        }

        static string FindRoot(string folder)
        {
            // TrimEnd('/') makes a folder given with a trailing slash step to its parent instead
            // of returning itself.
            return File.Exists(Path.Combine(folder, "mivivia.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public string DbcFile { get { return Path.Combine(Folder, "__DBCS__", "DBC.xml"); } }

        public string Read(string name)
        {
            string path = Path.Combine(Folder, name);
            // A missing file reads as empty, so WaitFor can poll a log before the program has
            // created it.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>Starts a program in the folder; its output goes on into the returned buffer.</summary>
        public StringBuilder Start(string program, string arguments, string input = "", string eventLog = null)
        {
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Makes mono resolve paths without regard to case and with backslashes as separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends mono's event log to files under the given folder, which ServiceTests reads.
            if (eventLog != null) info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            var output = new StringBuilder();
            var process = new Process { StartInfo = info };
            // Lines arrive on other threads; locking the builder keeps appends and Reader's reads
            // from overlapping. Null Data marks the end of a stream.
            DataReceivedEventHandler collect = (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.Write(input);
            // Closing input after writing gives the program end of input once the supplied answers
            // run out.
            process.StandardInput.Close();
            started.Add(process);
            return output;
        }

        /// <summary>Runs a program in the folder to its end and returns its output.</summary>
        public string Run(string program, string arguments, string input = "", string eventLog = null)
        {
            StringBuilder output = Start(program, arguments, input, eventLog);
            // The timed wait fails the test after 60 seconds; the untimed wait that follows also
            // waits for the redirected output to be drained, so the buffer is complete before it
            // is read.
            Assert(started.Last().WaitForExit(60000), program + " did not end");
            started.Last().WaitForExit();
            lock (output) return output.ToString();
        }

        /// <summary>Starts the stand-ins of SQL Server and the directory service with stubs/start.sh.</summary>
        public void StartStandIns(int sqlPort, int dnsPort, params string[] operations)
        {
            File.WriteAllLines(Path.Combine(Folder, "operations.txt"), operations);
            // env sets OUT and the two ports for the script; operations.txt is found because the
            // folder is the working directory.
            string output = Run("env", "OUT=" + Folder + " SQL_PORT=" + sqlPort + " DNS_PORT=" + dnsPort + " bash " + Path.Combine(Root, "stubs", "start.sh") + " operations.txt");
            Assert(started.Last().ExitCode == 0, output);
        }

        /// <summary>Waits up to a minute until what read returns holds text, and returns it.</summary>
        public static string WaitFor(Func<string> read, string text)
        {
            // At most 600 tries 100 ms apart, about one minute.
            for (int i = 0; i < 600 && !read().Contains(text); i++) Thread.Sleep(100);
            string found = read();
            Assert(found.Contains(text), "\"" + text + "\" did not come in:\n" + found);
            return found;
        }

        public static Func<string> Reader(StringBuilder output)
        {
            return () => { lock (output) return output.ToString(); };
        }

        static void Assert(bool condition, string message)
        {
            if (!condition) throw new Xunit.Sdk.XunitException(message);
        }

        public void Dispose()
        {
            // Only processes still running are killed.
            foreach (Process process in started.Where(p => !p.HasExited)) process.Kill();
            // Daemons such as the one mono-service starts are not among the recorded children, so
            // their ids are taken from these files.
            foreach (string pidFile in Directory.GetFiles(Folder).Where(f => f.EndsWith(".pid") || f.EndsWith(".lock")))
                Process.Start("kill", "-9 " + File.ReadAllText(pidFile).Trim()).WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
