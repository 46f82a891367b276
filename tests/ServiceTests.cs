/*
 * Runs galbeRa.exe under mono-service in an Installation, with the SQL and directory servers
 * started by the stubs script, and checks the service through the event log that mono writes as
 * files in the installation folder. EventLog joins those files in numeric order into "[type]
 * message" lines that WaitFor polls. Each test uses its own pair of ports.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>galbeRa.exe under mono-service, with its event log in the installation's folder.</summary>
    public class ServiceTests
    {
        /// <summary>The entries so far, in order, each as its type and message.</summary>
        static string EventLog(Installation installation)
        {
            string folder = Path.Combine(installation.Folder, "eventlog", "Application");
            if (!Directory.Exists(folder)) return "";
            // Entry files are named by number and sorted as numbers, so 10 follows 9 rather than
            // 1.
            return string.Concat(Directory.GetFiles(folder, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(f =>
            {
                string[] lines = File.ReadAllLines(f);
                // An entry still being written is read on the next look.
                if (lines.Length < 7) return "";
                // The second line holds "EntryType: " and the type; the message runs from the
                // seventh line, with trailing NULs, spaces and newlines trimmed, giving for
                // example "[4] Service succesufully started".
                return "[" + lines[1].Substring("EntryType: ".Length) + "] " + string.Join("\n", lines.Skip(6)).Trim('\0', ' ', '\n') + "\n";
            }));
        }

        static void StartService(Installation installation)
        {
            // The -l lock file receives the service's process id, used to stop it and killed on
            // Dispose; -d makes the installation folder its working directory.
            installation.Run("mono-service", "-l:galbeRa.lock -d:" + installation.Folder + " galbeRa.exe", "", Path.Combine(installation.Folder, "eventlog"));
        }

        [Fact]
        public void StartRegistersChecksForUpdateAndRunsTheTunnel()
        {
            using (var installation = new Installation())
            {
                // One operation line, a name and its data separated by a tab, for the directory
                // server to hand to the tunnel.
                installation.StartStandIns(14345, 8455, "Customers\tGdansk");

                StartService(installation);

                string log = Installation.WaitFor(() => EventLog(installation), "First invoke of DNS service [MakeOprTunelCheck] method completed succesfully");
                // (.|\n)* spans the lines between the header and IISUrl, since . alone does not
                // match a newline.
                Assert.Matches(@"^\[4\] Attempt to start service\n\[4\] === iBusiness Connector service information ===\n(.|\n)*IISUrl: https://localhost:8455/_mivivia_DNS.svc\?DBC=DNS\n"
                    + @"\[4\] Update check\n\[4\] .*_mivivia_BusinessUpdate.exe WP SHOP-1 1.0.0.0\n\[4\] start\n\[4\] Service succesufully started\n", log);
                // The update program logs the arguments it was started with.
                Assert.EndsWith(" WP SHOP-1 1.0.0.0\n", Installation.WaitFor(() => installation.Read("_mivivia_BusinessUpdate.log"), "WP"));
                Installation.WaitFor(() => installation.Read("directory.log"), "<Customers city=\"Gdansk\"><Customer id=\"1\">Alfa Sp. z o.o.</Customer><Customer id=\"3\">Gamma</Customer></Customers>");
            }
        }

        [Fact]
        public void StopClosesTheService()
        {
            using (var installation = new Installation())
            {
                installation.StartStandIns(14346, 8456);
                StartService(installation);
                Installation.WaitFor(() => EventLog(installation), "Service succesufully started");

                // kill sends its default signal to the service's process id from the lock file,
                // which the service handles as a stop.
                installation.Run("kill", installation.Read("galbeRa.lock").Trim());

                Assert.Contains("[4] Attempt to stop service\n[4] Service succesufully stopped\n", Installation.WaitFor(() => EventLog(installation), "Service succesufully stopped"));
            }
        }

        [Fact]
        public void StartWithoutDbcStopsTheService()
        {
            using (var installation = new Installation())
            {
                StartService(installation);

                string log = Installation.WaitFor(() => EventLog(installation), "Service succesufully stopped");

                // Without __DBCS__\DBC.xml the start logs a type 1 entry naming the path, built
                // from the folder with backslashes, and the service stops.
                Assert.StartsWith("[4] Attempt to start service\n[1] Dbc o nazwie " + installation.Folder + "\\__DBCS__\\DBC.xml nie istnieje!\n[4] Attempt to stop service\n", log);
            }
        }
    }
}
