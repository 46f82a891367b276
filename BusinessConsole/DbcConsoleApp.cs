/*
 * Runs either as a console host for the connector service or as a tool that creates, encrypts or
 * decrypts the DBC configuration file, chosen by the first command-line argument. The file tools
 * read and write the whole file as one string at the path from ConfigurationManager.GetDbcFilePath
 * and pass it through the native Encrypt and Decrypt functions. Whether the file counts as plain
 * or encrypted depends only on whether its text begins with "<?xml", ignoring case.
 */
using System;
using System.IO;
using System.Security;
using System.ServiceModel;
using _mivivia_BusinessServiceLibrary;
using System.Runtime.InteropServices;

namespace BusinessConsole
{
    class DbcConsoleApp
    {
        /// <summary>
        /// Both imports pass the whole file text as a wide string and receive the transformed text
        /// the same way; the transformation itself happens inside the native library.
        /// </summary>
        [DllImport("_mivivia_BusinessWin32Library.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string Encrypt([MarshalAs(UnmanagedType.LPWStr)] string s);

        [DllImport("_mivivia_BusinessWin32Library.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string Decrypt([MarshalAs(UnmanagedType.LPWStr)] string s);

        static void Main(string[] args)
        {
            try
            {
                // Only the first argument is examined. Any value other than the three operation
                // names prints the usage text, and further arguments are ignored.
                if (args.Length > 0)
                {
                    switch (args[0])
                    {
                        case "enc":
                            EncryptDBC();
                            break;
                        case "dec":
                            DecryptDBC();
                            break;
                        case "cre":
                            CreateDBC();
                            break;
                        default:
                            ShowHelp();
                            break;
                    }
                }
                else
                {
                    // With no arguments the process hosts the service, reporting through
                    // ConsoleLogger, until StartConnectorService returns or throws.
                    ServiceManager.Logger logger = new ConsoleLogger();
                    ServiceManager connectorService = new ServiceManager(logger);
                    connectorService.StartConnectorService(false);
                }
            }
            catch(Exception ex)
            {
                // Any failure is printed here, including a missing DBC file reported by ReadDBC,
                // and the program still reaches the key prompt below.
                Console.WriteLine(ex);
            }

            // Waiting for a key keeps the console window open so the output can be read before the
            // process exits.
            Console.WriteLine("Press any key to exit...");
            Console.WriteLine();
            Console.ReadKey();
        }

        private static void ShowHelp()
        {
            string help = "Provides WCF Service Host for communication between client database and TorroTec ERP IIS application server.\n"
            + "\n_mivivia_BUsinessConsole [operation]"
            + "\n"
            + "\noperation  Specifies the operation to perform:"
            + "\n             cre - create configuration file,"
            + "\n             enc - encrypt configuration file,"
            + "\n             dec - decrypt configuration file."
            + "\n"
            + "\nFile (name: DBC.XML) to perform must be in folder ./__DBCS__.";
            Console.WriteLine(help);
        }

        private static void EncryptDBC()
        {
            string dbc = ReadDBC(ConfigurationManager.GetDbcFilePath());
            // Text starting with "<?xml" is taken as plain, so running enc twice leaves the file
            // untouched the second time.
            if (dbc.ToLower().StartsWith("<?xml"))
            {
                // The current plain text is copied to ".orig" before the file is overwritten, so a
                // failed encryption leaves a readable copy; once the encrypted file is saved, the
                // plain copy with its credentials is deleted.
                SaveDBC(ConfigurationManager.GetDbcFilePath() + ".orig", dbc);
                dbc = Encrypt(dbc);
                SaveDBC(ConfigurationManager.GetDbcFilePath(), dbc);
                File.Delete(ConfigurationManager.GetDbcFilePath() + ".orig");

                Console.WriteLine("DBC.XML has been succesfully ancrypted.");
            }
            else
            {
                Console.WriteLine("DBC.XML is already ancrypted.");
            }
        }

        private static void DecryptDBC()
        {
            string dbc = ReadDBC(ConfigurationManager.GetDbcFilePath());
            // This is the same test as in EncryptDBC, so only text that does not start with
            // "<?xml" is passed to Decrypt.
            if (dbc.ToLower().StartsWith("<?xml"))
            {
                Console.WriteLine("DBC.XML is already decrypted.");
            }
            else
            {
                // The encrypted text is backed up to ".orig" before decrypting.
                SaveDBC(ConfigurationManager.GetDbcFilePath() + ".orig", dbc);
                dbc = Decrypt(dbc);
                SaveDBC(ConfigurationManager.GetDbcFilePath(), dbc);

                Console.WriteLine("DBC.XML has been succesfully decrypted.");
            }
        }

        private static void CreateDBC()
        {
            Console.WriteLine("Provide data for DBC.XML...");
            // The XML is built by hand from prompted answers in a fixed order. A blank answer
            // drops its element entirely, so the file may lack some fields.
            string dbc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            dbc += "<TDBCRec xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n";
            dbc += GetXMLElem("ServerName");
            dbc += GetXMLElem("DataBaseName");
            dbc += GetXMLElem("UserName");
            dbc += GetXMLElem("Password");
            dbc += "\n";
            dbc += GetXMLElem("Identifier");
            dbc += GetXMLElem("SourceIdent");
            dbc += GetXMLElem("SourceType");
            dbc += GetXMLElem("SourceDescription");
            dbc += "\n";
            dbc += GetXMLElem("IISUrl");
            dbc += GetXMLElem("HostName");
            dbc += GetXMLElem("Port");
            dbc += GetXMLElem("IPCheckInterval");
            dbc += "</TDBCRec>";

            // A newly created file is encrypted straight away and written over any existing DBC
            // file, with no .orig copy kept.
            dbc = Encrypt(dbc);
            SaveDBC(ConfigurationManager.GetDbcFilePath(), dbc);
            Console.WriteLine("DBC.XML has been succesfully created.");
        }

        /// <summary>
        /// Prompts for one value and wraps it as an indented element line. For example, Port with
        /// input 8080 gives "  &lt;Port&gt;8080&lt;/Port&gt;\n", and input a&lt;b is escaped to
        /// a&amp;lt;b. An empty answer is returned as "" unchanged.
        /// </summary>
        private static string GetXMLElem(string eName)
        {
            Console.Write(eName + ": ");
            string val = Console.ReadLine();
            if (!"".Equals(val))
                val = "  <" + eName + ">" + SecurityElement.Escape(val) + "</" + eName + ">\n";
            return (val);
        }

        /// <summary>
        /// Returns the whole file as one string. Open or read errors are rethrown to the caller
        /// after the finally block closes the reader.
        /// </summary>
        private static string ReadDBC(string dbcPath)
        {
            string dbc = null;
            StreamReader dbcReader = null;
            try
            {
                dbcReader = new StreamReader(dbcPath);
                dbc = dbcReader.ReadToEnd();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (dbcReader != null)
                {
                    dbcReader.Close();
                    dbcReader.Dispose();
                }
            }
            return (dbc);
        }

        /// <summary>
        /// Creates the file at dbcPath or overwrites it with the given text, and closes the writer
        /// even when writing throws.
        /// </summary>
        private static void SaveDBC(string dbcPath, string dbc)
        {
            StreamWriter dbcWriter = null;
            try
            {
                dbcWriter = new StreamWriter(dbcPath);
                dbcWriter.Write(dbc);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (dbcWriter != null)
                {
                    dbcWriter.Close();
                    dbcWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Adapts the service's Logger callback to the console; an error gets an "ERROR:" prefix on
        /// its own line before the message.
        /// </summary>
        class ConsoleLogger: ServiceManager.Logger
        {
            public void Log(bool error, string message)
            {
                 Console.WriteLine((error ? "ERROR: \n" : "") + message);
            }
        }
    }
}
