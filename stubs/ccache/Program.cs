// Stand-in for the Windows ccache.exe that FastBuild unpacks from the embedded ccache.zip.
// It hands every call on to the machine's own ccache with the same arguments and passes back
// its output and exit code.
using System.Diagnostics;
using System.Linq;

namespace Esp32Offline.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            var psi = new ProcessStartInfo("ccache", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string Quote(string a)
        {
            return "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
