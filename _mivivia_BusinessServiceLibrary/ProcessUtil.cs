using System;
using System.Diagnostics;

namespace _mivivia_BusinessServiceLibrary
{
	public class ProcessUtil
	{
		/// <summary>
		/// Starts the program named at the front of commandLine, up to and including ".exe", and
		/// hands it the rest of the line as its arguments.
		/// </summary>
		public void createProcess(string commandLine)
		{
			int fileEnd = commandLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + ".exe".Length;
			Process.Start(new ProcessStartInfo(commandLine.Substring(0, fileEnd), commandLine.Substring(fileEnd).Trim()) { UseShellExecute = false });
		} //createProcess
	} //ProcessUtil
} //_mivivia_BusinessServiceLibrary
