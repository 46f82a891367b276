/*
 * Cuts an error message down to its first line.
 */
using System;

namespace _mivivia_BusinessServiceLibrary
{
	public class CommonUtils
	{
		public static string GetErrorMessageFirstLine(string ErrorMessage)
		{
			// Null or empty input gives an empty string, and text with no CRLF comes back whole;
			// for example "A\r\nB" gives "A". A lone "\n" is not treated as a line break.
			return ((!String.IsNullOrEmpty(ErrorMessage)) ? ErrorMessage.Substring(0, (ErrorMessage.IndexOf("\r\n") > -1) ? ErrorMessage.IndexOf("\r\n") : ErrorMessage.Length) : String.Empty);
		} //GetErrorMessageFirstLine
	} //CommonUtils
} //_mivivia_BusinessServiceLibrary
