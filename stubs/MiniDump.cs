// Stand-in for QuareFen.Diagnostics.MiniDump, from the maker's diagnostics library, which no
// registry serves. It hands on to Microsoft.Diagnostics.NETCore.Client.
using System.Diagnostics;
using System.IO;
using Microsoft.Diagnostics.NETCore.Client;

namespace QuareFen.Diagnostics
{
    public static class MiniDump
    {
        /// <summary>
        /// Writes a mini dump of a .NET process to path; true when the file was written. Throws when
        /// the process can't be reached.
        /// </summary>
        public static bool CaptureMiniDump(Process process, string path)
        {
            new DiagnosticsClient(process.Id).WriteDump(DumpType.Normal, path);
            return File.Exists(path);
        }
    }
}
