/*
 * Calls MakeOprXml.MakeOprXmlMethode inside the test process, packing the name and data with
 * PackerUtil.SerializeRespond and unpacking results with DeserializeRespond, against a SQL server
 * process started once per class by the SqlServer fixture. The fixture also saves a DBC record
 * pointing at that server, which the library uses for its connection; a test that changes the
 * record restores it. Results of __SQL__ and __GETVERSION__ are read as DataSet XML with an inline
 * schema, other names return the operation's XML text, and errors come back as text beginning with
 * [ERROR].
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using _mivivia_BusinessServiceLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tunnel's operations on the database, through MakeOprXml with their arguments packed as
    /// the tunnel hands them, against the SQL Server stand-in started from an installation.
    /// </summary>
    public class MakeOprXmlTests : IClassFixture<MakeOprXmlTests.SqlServer>
    {
        /// <summary>
        /// Kept apart from the ports the other test classes use, so the servers never clash.
        /// </summary>
        public const int Port = 14341;

        public sealed class SqlServer : IDisposable
        {
            readonly Installation installation = new Installation();

            public SqlServer()
            {
                // Blocks, for up to a minute, until the server prints "listening", so no test
                // connects before it is ready.
                Installation.WaitFor(Installation.Reader(installation.Start("mono", "SqlServerStandIn.exe " + Port + " site.db")), "listening");
                WriteDbc("localhost," + Port);
            }

            public void Dispose() { installation.Dispose(); }
        }

        static void WriteDbc(string serverName)
        {
            Directory.CreateDirectory(ConfigurationManager.GetDbcDirectoryPath());
            // Written to the library's DBC path and reloaded, so every test in the process shares
            // this record.
            ConfigurationManager.SaveDbcRec(new TDBCRec { Identifier = "SITE-1", SourceIdent = "SHOP-1", SourceType = "WP", UserName = "ibusiness", Password = "stand-in", ServerName = serverName, DataBaseName = "shop" });
            ConfigurationManager.LoadDbcRec(forceReload: true);
        }

        static string Run(string name, string data)
        {
            // The name is packed with false and the data with true; results are unpacked with true
            // as well.
            return new MakeOprXml().MakeOprXmlMethode(PackerUtil.SerializeRespond(name, false), PackerUtil.SerializeRespond(data, true));
        }

        static DataTable Table(string packed)
        {
            var set = new DataSet();
            // ReadSchema takes column names and types from the schema carried in the result.
            set.ReadXml(new StringReader(PackerUtil.DeserializeRespond(packed, true)), XmlReadMode.ReadSchema);
            return set.Tables[0];
        }

        [Fact]
        public void SqlReturnsTheRowsAskedFor()
        {
            DataTable all = Table(Run("__SQL__", "SELECT id, name, balance FROM customers ORDER BY id"));
            DataTable some = Table(Run("__SQL__", "SELECT name FROM customers WHERE city = 'Gdansk' ORDER BY id"));

            Assert.Equal(new[] { "id", "name", "balance" }, all.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Values arrive as strings, so the balance -15.75 is compared as "-15.75".
            Assert.Equal(new object[] { "4", "Delta i Syn", "-15.75" }, all.Rows[3].ItemArray);
            // The third customer's balance is NULL in the database and comes back as DBNull.
            Assert.Equal(DBNull.Value, all.Rows[2]["balance"]);
            Assert.Equal(4, all.Rows.Count);
            Assert.Equal(new[] { "Alfa Sp. z o.o.", "Gamma" }, some.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        [Fact]
        public void VersionComesFromTheSettingsRow()
        {
            // The same value comes from the __GETVERSION__ operation's IBUSINESS_CONFIGURATION
            // column and from GetiBusinessVersion.
            Assert.Equal("3.2.0", Table(Run("__GETVERSION__", "")).Rows[0]["IBUSINESS_CONFIGURATION"]);
            Assert.Equal("3.2.0", new MakeOprXml().GetiBusinessVersion());
        }

        [Fact]
        public void OtherOperationsRunTheBusinessOperation()
        {
            Assert.Equal("<Customers city=\"Krakow\"><Customer id=\"2\">Beta S.A.</Customer></Customers>",
                PackerUtil.DeserializeRespond(Run("Customers", "Krakow"), true));
            // Data over 4000 characters goes as nvarchar(max).
            string city = new string('x', 5000);
            Assert.Equal("<Customers city=\"" + city + "\"></Customers>", PackerUtil.DeserializeRespond(Run("Customers", city), true));

            // The tunnel and another caller at once: neither closes or replaces the other's connection.
            string[] results = new string[200];
            // Indexes 0 to 99 hold __SQL__ results and 100 to 199 Customers results, so each half
            // is checked against its own shape.
            Thread other = new Thread(() => { for (int i = 0; i < 100; i++) results[i] = Run("__SQL__", "SELECT name FROM customers WHERE id = 2"); });
            other.Start();
            for (int i = 100; i < 200; i++) results[i] = Run("Customers", "Krakow");
            other.Join();
            Assert.All(results.Take(100), r => Assert.Equal("Beta S.A.", Table(r).Rows[0]["name"]));
            Assert.All(results.Skip(100), r => Assert.Contains("Beta S.A.", PackerUtil.DeserializeRespond(r, true)));
        }

        [Fact]
        public void ErrorsAreReturnedAndTheNextOperationWorks()
        {
            string error = Run("__SQL__", "SELECT * FROM no_such_table");

            Assert.StartsWith("[ERROR]", error);
            // The server's own error text is carried through after the [ERROR] prefix.
            Assert.Contains("no such table: no_such_table", error);
            Assert.Equal(1, Table(Run("__SQL__", "SELECT name FROM customers WHERE id = 2")).Rows.Count);

            // The business operation closes the connection, so the next one opens it anew.
            Run("Customers", "Krakow");
            // Nothing listens on port 1, so this error shows the next operation opens its
            // connection from the reloaded record.
            WriteDbc("localhost,1");
            try
            {
                Assert.StartsWith("[ERROR]", Run("__SQL__", "SELECT 1"));
            }
            finally
            {
                // Restored in finally so later tests in the class reach the server again.
                WriteDbc("localhost," + Port);
            }
        }
    }
}
