using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace _mivivia_BusinessServiceLibrary
{
	public class ConfigurationManager
	{
		/// <summary>
		/// Resolved next to this assembly, not the working directory, which for a service is
		/// usually elsewhere.
		/// </summary>
		public static string GetDbcFilePath()
		{
			return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\__DBCS__\DBC.xml";
		} //GetDbcFilePath

		public static string GetDbcDirectoryPath()
		{
			return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\__DBCS__\";
		} //GetDbcDirectoryPath

		/// <summary>
		/// Process-wide cache filled by LoadDbcRec; GetDiagnosticInformation reads it directly, so
		/// a load must come first.
		/// </summary>
		private static TDBCRec DBCRec = null;
		/// <summary>
		/// Reads the file once and afterwards returns the cached record, whatever flags are passed,
		/// unless forceReload is set. A missing file with CheckIfExists false returns the previous
		/// cache, which may be null.
		/// </summary>
		public static TDBCRec LoadDbcRec(bool forceReload = false, bool PerformValidation = true, bool CheckIfExists = true)
		{
			//if DBC file was not loaded before ... 
			if (DBCRec == null || forceReload)
			{
				bool DbcFileExists = false;
				string DbcFilePath = GetDbcFilePath();

				//Check if DBC file exists
				DbcFileExists = System.IO.File.Exists(DbcFilePath);
				if (!DbcFileExists && CheckIfExists)
				{
					throw new Exception("Dbc o nazwie " + DbcFilePath + " nie istnieje!");
				} //if (!DbcFileExists)
				else if (!DbcFileExists)
				{ return DBCRec; }

				//Deserialize DBC record, cached in private DBCRec field once validated
				TDBCRec LoadedDbcRec = (TDBCRec)DeserializeObject(DbcFilePath, typeof(TDBCRec));

				//Perform validations on attributes
				if (PerformValidation)
				{
					// A record that fails a check is not cached, so a later call reads the file again.
					if (string.IsNullOrEmpty(LoadedDbcRec.Identifier))
					{
						throw new Exception("Nie zdefiniowano atrybutu Identifier w pliku Dbc!");
					} //if (string.IsNullOrEmpty(LoadedDbcRec.Identifier))
					if (string.IsNullOrEmpty(LoadedDbcRec.SourceIdent))
					{
						throw new Exception("Nie zdefiniowano atrybutu SourceIdent w pliku Dbc!");
					} //if (string.IsNullOrEmpty(LoadedDbcRec.SourceIdent))
					if (string.IsNullOrEmpty(LoadedDbcRec.SourceType))
					{
						throw new Exception("Nie zdefiniowano atrybutu SourceType w pliku Dbc!");
					} //if (string.IsNullOrEmpty(LoadedDbcRec.SourceType))
				} //if (PerformValidation)
				DBCRec = LoadedDbcRec;
			} //if (DBCRec == null)

			return DBCRec;
		} //LoadDbcRec

		private static object DeserializeObject(string FilePath, Type Type)
		{
			object Object = null;

			//Create serializer with given Type
			XmlSerializer Xser = new XmlSerializer(Type);
			//Create stream (MemoryStream) from given path
			using (var stream = File2Stream(FilePath))
			{
				//Deserialize stream with serializer in XmlTextReader
				using (var Xreader = new XmlTextReader(stream))
				{
					// No external resources are resolved while parsing the file.
					Xreader.XmlResolver = null;
					Object = Xser.Deserialize(Xreader);
				} //using (XmlReader reader = new XmlTextReader(stream))
			} //using (var stream =  File2Stream(FilePath))

			//Return created object
			return Object;
		} //DeserializeObject

		/// <summary>
		/// Reads the whole file as text, decoded by its BOM or as UTF-8, and re-encodes it as UTF-8
		/// bytes for the XML reader.
		/// </summary>
		private static MemoryStream File2Stream(string DbcFilePath)
		{
			string FileContent = null;
			StreamReader inputStreamReader = null;
			try
			{
				inputStreamReader = new StreamReader(DbcFilePath);
				FileContent = inputStreamReader.ReadToEnd();
			}
			finally
			{
				if (inputStreamReader != null)
				{
					inputStreamReader.Close();
					inputStreamReader.Dispose();
				}
			}
			return new MemoryStream(Encoding.UTF8.GetBytes(FileContent));
		} //File2Stream

		/// <summary>
		/// Saves DBC record to file
		/// </summary>
		public static void SaveDbcRec(TDBCRec DbcRec)
		{
			string DbcDirectoryPath = GetDbcDirectoryPath();
			string DbcFilePath = GetDbcFilePath();

			//Try to create if directory does not exists
			if (!System.IO.Directory.Exists(DbcDirectoryPath))
			{
				System.IO.Directory.CreateDirectory(DbcDirectoryPath);
			}

			SerializeObject(DbcRec, DbcFilePath);
		} //SaveDbcRec

		private static void SerializeObject(object Object2Serialize, string FilePath)
		{
			XmlSerializer Xser = new XmlSerializer(Object2Serialize.GetType());
			// An empty path writes nothing and raises no error.
			if (!String.IsNullOrEmpty(FilePath))
			{
				StreamWriter Writer = null;
				try
				{
					// Creates or overwrites the file.
					Writer = new StreamWriter(FilePath);
					Xser.Serialize(Writer, Object2Serialize);
				}
				finally
				{
					if (Writer != null)
					{
						Writer.Close();
						Writer.Dispose();
					}
				}
			}
		} //SerializeObject

		public static string GetDiagnosticInformation()
		{
			StringBuilder DiagnosticText = new StringBuilder();

			DiagnosticText.AppendLine("=== iBusiness Connector service information ===");
			DiagnosticText.AppendLine(String.Format("ServiceName: {0}", ConfigurationEntries.cnServiceName));
			DiagnosticText.AppendLine("ServiceStatus: Registered on DNS server, now running");
			DiagnosticText.AppendLine();
			DiagnosticText.AppendLine("=== DBC file stored data ===");
			DiagnosticText.AppendLine(String.Format("ServerName: {0}", DBCRec.ServerName));
			DiagnosticText.AppendLine(String.Format("UserName: {0}", DBCRec.UserName));
			// Only a set password is masked; an empty one prints blank.
			DiagnosticText.AppendLine(String.Format("Password: {0}", String.IsNullOrEmpty(DBCRec.Password) ? String.Empty : "********"));
			DiagnosticText.AppendLine(String.Format("DataBaseName: {0}", DBCRec.DataBaseName));
			DiagnosticText.AppendLine(String.Format("Identyfier: {0}", DBCRec.Identifier));
			DiagnosticText.AppendLine(String.Format("SourceIdent: {0}", DBCRec.SourceIdent));
			DiagnosticText.AppendLine(String.Format("AdminEmial: {0}", DBCRec.AdminEmail));
			DiagnosticText.AppendLine(String.Format("IISUrl: {0}", DBCRec.IISUrl));

			return DiagnosticText.ToString();
		} //GetDiagnosticInformation
	} //ConfigurationManager
} //_mivivia_BusinessServiceLibrary
