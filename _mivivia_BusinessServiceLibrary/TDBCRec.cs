/*
 * Holds the connection record that is read from and written to the XML DBC file. IISUrl falls back
 * to the default endpoint when it is unset or matches that default. The save subclass keeps
 * whatever value is assigned.
 */
using System.ComponentModel;
using System;

namespace _mivivia_BusinessServiceLibrary
{
	public class TDBCRec
	{
		public virtual string Identifier { get; set; }
		public virtual string SourceIdent { get; set; }
		public virtual string SourceType { get; set; }
		public virtual string UserName { get; set; }
		public virtual string Password { get; set; }
		public virtual string ServerName { get; set; }
		public virtual string DataBaseName { get; set; }
		public virtual string AdminEmail { get; set; }

		private string _iisUrl = null;
		[DefaultValue(ConfigurationEntries.cnIISUrl)]
		public virtual string IISUrl
		{
			get
			{
				// Empty, null, or equal to the default in any letter case returns the constant;
				// any other value is returned as set.
				if (!string.IsNullOrEmpty(_iisUrl) &&
					!_iisUrl.Equals(ConfigurationEntries.cnIISUrl, StringComparison.OrdinalIgnoreCase))
				{ return _iisUrl; }
				else { return ConfigurationEntries.cnIISUrl; }
			} //get
			set
			{
				_iisUrl = value;
			} //set
		} //IISUrl
	} //TDBCRec

	public class TDBCRecToSave : TDBCRec
	{
		/// <summary>
		/// This is a plain auto-property with no fallback, so null stays null.
		/// </summary>
		public override string IISUrl { get; set; }
	} //TDBCRecToSave
} //_mivivia_BusinessServiceLibrary
