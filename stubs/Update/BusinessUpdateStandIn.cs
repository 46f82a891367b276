// Stand-in for _mivivia_BusinessUpdate.exe, the maker's updater that the connector's update check
// starts with the DBC's SourceType, SourceIdent and the connector's version; it can't be had here.
// It writes the arguments it was started with to _mivivia_BusinessUpdate.log beside it and exits.
using System;
using System.IO;

namespace BusinessUpdateStandIn
{
    class BusinessUpdateStandIn
    {
        static void Main(string[] args)
        {
            // The connector starts it by a path with a backslash before its name, which stays in
            // Location under Mono.
            string folder = Path.GetDirectoryName(typeof(BusinessUpdateStandIn).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar));
            File.AppendAllText(Path.Combine(folder, "_mivivia_BusinessUpdate.log"),
                DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
