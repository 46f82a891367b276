/*
 * Holds fixed settings for the connector service: its name and description, the technical database
 * user names, the default endpoint, the source type code and the executable name. It also offers
 * helpers that test a source type and rebuild the technical database password. The password is
 * stored as a hex string and recovered by XOR with a repeating UTF-8 key.
 */
using System;
using System.Text;

namespace _mivivia_BusinessServiceLibrary
{
	public class ConfigurationEntries
	{
		public const string cnServiceName = "iBusiness Connector Service";
		public const string cnServiceDescription = "Handles communication between iBusiness mobile application and client site stored MS SQL Server database.";
		public const string cnDataBaseTechUser = "waproking";
		public const string cnDataBaseTechUserPrivador = "ibusiness";
		public const string cnSDataBaseDefaultPassword = "<DEFAULT_DATABASE_PASSWORD>";
		public const string cnDataBaseTechPassword = "<DATABASE_TECH_PASSWORD_HEX>";
		public const string cnIISUrl = "https://appdns.example/_mivivia_DNS.svc?DBC=DNS";
		public const string cnSourceTypeRALSAVEL = "WP";
		public const string cnIBusinessConnectorServiceExecutableFile = "galbeRa.exe";
	} //ConfigurationEntries

	public class ConfigurationUtils
	{
		public static bool IsRalsavel(string sourceType)
		{
			// The comparison is ordinal and case-sensitive, and a null sourceType throws.
			return sourceType.Equals(ConfigurationEntries.cnSourceTypeRALSAVEL);
		} //IsRalsavel

		public static string GetDataBaseTechPassword()
		{
			string key = @"<DATABASE_TECH_PASSWORD_KEY>";
			string s = "";

			// Every two hex characters become one byte, so the constant must have an even length.
			byte[] key_array = new byte[ConfigurationEntries.cnDataBaseTechPassword.Length / 2];
			byte[] key_array_to_encrypt = new byte[ConfigurationEntries.cnDataBaseTechPassword.Length / 2];
			int i = 0;
			while (i < ConfigurationEntries.cnDataBaseTechPassword.Length)
			{
				string tmp = ConfigurationEntries.cnDataBaseTechPassword.Substring(i, 2);
				// Non-hex characters make Convert.ToByte throw a FormatException.
				key_array[i / 2] = Convert.ToByte(tmp, 16);
				i = i + 2;
			}

			System.Text.Encoding enc_utf8 = System.Text.Encoding.GetEncoding("utf-8");
			byte[] bytes = enc_utf8.GetBytes(key);
			int j = 0;
			for (int k = 0; k < key_array.Length; k++)
			{

				// This wraps the key index so the key repeats. With a 3-byte key and 5 data bytes,
				// the key indices used are 0, 1, 2, 0, 1.
				if (j == bytes.Length)
				{
					j = 0;
				}
				key_array_to_encrypt[k] = (byte)(key_array[k] ^ bytes[j]);
				j++;

			}

			// The XORed bytes are read back as UTF-8. XOR with the same key reverses itself, so
			// this routine also produces the stored form.
			s = enc_utf8.GetString(key_array_to_encrypt, 0, key_array_to_encrypt.Length);

			return s;
		} //GetDataBaseTechPassword
	} //ConfigurationUtils
} //_mivivia_BusinessServiceLibrary
