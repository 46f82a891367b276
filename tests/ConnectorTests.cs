using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Registration and the tunnel, through the console host (the console with no argument)
    /// against the stand-ins that stubs/start.sh starts.
    /// </summary>
    public class ConnectorTests
    {
        [Fact]
        public void ConnectorRegistersWithTheDatabaseVersion()
        {
            using (var installation = new Installation())
            {
                installation.StartStandIns(14342, 8452);

                var console = Installation.Reader(installation.Start("mono", "_mivivia_BusinessConsole.exe"));

                string output = Installation.WaitFor(console, "First invoke of DNS service [MakeOprTunelCheck] method completed succesfully");
                // Carriage returns are removed so the expected text matches whether lines end in
                // CR LF or LF.
                Assert.Contains("ServerName: localhost,14342\nUserName: ibusiness\nPassword: ********\nDataBaseName: shop\n", output.Replace("\r", ""));
                Assert.Contains("RegisterIBusinessConnector: ServerName=localhost,14342, DataBaseName=shop, SourceType=WP, SourceIdentifier=SHOP-1, Identifier=SITE-1,",
                    installation.Read("directory.log"));
                Assert.Contains(", aVersion=3.2.0", installation.Read("directory.log"));
            }
        }

        [Fact]
        public void RefusedRegistrationIsPrintedByItsFirstLine()
        {
            using (var installation = new Installation())
            {
                installation.StartStandIns(14343, 8453);
                File.WriteAllText(installation.DbcFile, File.ReadAllText(installation.DbcFile).Replace("<DataBaseName>shop</DataBaseName>", ""));

                string output = installation.Run("mono", "_mivivia_BusinessConsole.exe").Replace("\r", "");

                // Only the first line of the refusal becomes the exception's message, so the
                // second line never appears after "System.Exception:".
                Assert.Contains("ERROR: \nRegistration refused: DataBaseName is empty.\nSystem.Exception: Registration refused: DataBaseName is empty.\n", output);
                Assert.Contains("Press any key to exit...", output);
            }
        }

        [Fact]
        public void TunnelRunsEachOperationOnTheDatabase()
        {
            using (var installation = new Installation())
            {
                // Each operation is a name, a tab and an input, handed out in this order;
                // __GETVERSION__ has an empty input.
                installation.StartStandIns(14344, 8454, "__SQL__\tSELECT name FROM customers WHERE city = 'Gdansk'", "__GETVERSION__\t", "Customers\tKrakow");

                installation.Start("mono", "_mivivia_BusinessConsole.exe");

                // Waiting for the last operation's header means the results of the two earlier
                // operations are already in the log.
                string log = Installation.WaitFor(() => installation.Read("directory.log"), "Result of Customers:").Replace("\r", "");
                Assert.Contains("Result of __SQL__:\n<NewDataSet>", log);
                // The __SQL__ result appears before "Handing out __GETVERSION__", which shows each
                // result comes back before the next operation is handed out.
                Assert.Contains("<temp>\n    <name>Alfa Sp. z o.o.</name>\n  </temp>\n  <temp>\n    <name>Gamma</name>\n  </temp>\n</NewDataSet>\nHanding out __GETVERSION__", log);
                Assert.Contains("<IBUSINESS_CONFIGURATION>3.2.0</IBUSINESS_CONFIGURATION>", log);
                Installation.WaitFor(() => installation.Read("directory.log"), "<Customers city=\"Krakow\"><Customer id=\"2\">Beta S.A.</Customer></Customers>");
            }
        }
    }
}
