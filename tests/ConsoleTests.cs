/*
 * Drives the business console executable under mono in a fresh Installation, feeding answers to
 * its prompts through standard input and checking both its printed messages and the DBC.xml it
 * leaves under __DBCS__. The first test walks cre, dec and a second dec. The second runs enc twice
 * on a plain file. The third covers an unknown operation and cre without the __DBCS__ folder.
 * Decrypted XML is also copied to the path ConfigurationManager reads, so the library's own loader
 * checks the parsed fields.
 */
using System.IO;
using _mivivia_BusinessServiceLibrary;
using Xunit;

namespace Tests
{
    /// <summary>The console's cre, enc and dec, run as a user would, with answers at its prompts.</summary>
    public class ConsoleTests
    {
        /// <summary>
        /// Starts with "&lt;?xml", the prefix the enc test checks is gone once the file is
        /// encrypted.
        /// </summary>
        const string PlainDbc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TDBCRec>\n  <Identifier>SITE-1</Identifier>\n</TDBCRec>";

        [Fact]
        public void CreatedDbcIsEncryptedAndDecryptsToItsXml()
        {
            using (var installation = new Installation())
            {
                // cre writes into this folder, and the third test shows it ends in
                // DirectoryNotFoundException when the folder is absent.
                Directory.CreateDirectory(Path.Combine(installation.Folder, "__DBCS__"));

                // Each line answers one prompt in turn: server, database, user, password,
                // identifier, source ident and source type, then six empty answers. The password
                // holds & and < so that escaping in the XML and restoring on load are both tested.
                string created = installation.Run("mono", "_mivivia_BusinessConsole.exe cre", "localhost,14330\nshop\nibusiness\np&ss<word\nSITE-1\nSHOP-1\nWP\n\n\n\n\n\n");

                Assert.Contains("DBC.XML has been succesfully created.", created);
                string encrypted = File.ReadAllText(installation.DbcFile);
                // No "<" at all means no XML markup is left readable.
                Assert.DoesNotContain("<", encrypted);

                Assert.Contains("DBC.XML has been succesfully decrypted.", installation.Run("mono", "_mivivia_BusinessConsole.exe dec"));
                // dec keeps the encrypted content as a .orig copy beside the decrypted file.
                Assert.Equal(encrypted, File.ReadAllText(installation.DbcFile + ".orig"));
                string xml = File.ReadAllText(installation.DbcFile);
                // Checks both the entity escaping and the empty line written between Password and
                // Identifier.
                Assert.Contains("  <Password>p&amp;ss&lt;word</Password>\n\n  <Identifier>SITE-1</Identifier>", xml);
                Assert.DoesNotContain("SourceDescription", xml);
                // The decrypted XML is placed at the library's DBC path and loaded with
                // forceReload, so the values come from this file.
                Directory.CreateDirectory(ConfigurationManager.GetDbcDirectoryPath());
                File.WriteAllText(ConfigurationManager.GetDbcFilePath(), xml);
                TDBCRec dbc = ConfigurationManager.LoadDbcRec(forceReload: true);
                Assert.Equal(new[] { "localhost,14330", "p&ss<word", "WP" }, new[] { dbc.ServerName, dbc.Password, dbc.SourceType });

                // A second dec leaves the already plain file byte for byte the same.
                Assert.Contains("DBC.XML is already decrypted.", installation.Run("mono", "_mivivia_BusinessConsole.exe dec"));
                Assert.Equal(xml, File.ReadAllText(installation.DbcFile));
            }
        }

        [Fact]
        public void PlainDbcIsEncryptedOnce()
        {
            using (var installation = new Installation())
            {
                Directory.CreateDirectory(Path.Combine(installation.Folder, "__DBCS__"));
                File.WriteAllText(installation.DbcFile, PlainDbc);

                Assert.Contains("DBC.XML has been succesfully ancrypted.", installation.Run("mono", "_mivivia_BusinessConsole.exe enc"));
                // No plain copy with the credentials is left beside the encrypted file.
                Assert.False(File.Exists(installation.DbcFile + ".orig"));
                string encrypted = File.ReadAllText(installation.DbcFile);
                // ToLower makes the check hold whatever the case of the declaration.
                Assert.False(encrypted.ToLower().StartsWith("<?xml"));

                // enc on an encrypted file reports so and rewrites nothing.
                Assert.Contains("DBC.XML is already ancrypted.", installation.Run("mono", "_mivivia_BusinessConsole.exe enc"));
                Assert.Equal(encrypted, File.ReadAllText(installation.DbcFile));
            }
        }

        [Fact]
        public void UnknownOperationShowsHelpAndMissingFolderItsError()
        {
            using (var installation = new Installation())
            {
                // An unrecognised operation prints the help listing.
                Assert.Contains("cre - create configuration file,", installation.Run("mono", "_mivivia_BusinessConsole.exe xyz"));

                // No __DBCS__ folder is made here, so cre fails after the single answer.
                string created = installation.Run("mono", "_mivivia_BusinessConsole.exe cre", "localhost\n");

                Assert.Contains("DirectoryNotFoundException", created);
                // Carriage returns are stripped so the check holds for either line ending; the
                // program still ends on its exit prompt after the error.
                Assert.EndsWith("Press any key to exit...\n\n", created.Replace("\r", ""));
            }
        }
    }
}
