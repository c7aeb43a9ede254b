// Stand-in for the arduino-cli.exe that ships inside Arduino IDE 2.x
// (resources\app\lib\backend\resources\arduino-cli.exe). It answers the two calls the installer
// makes: "version --format json" and "compile --fqbn P:A:B <sketch folder>".
using System;
using System.IO;
using System.Linq;

namespace Esp32Offline.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "version")
            {
                Console.WriteLine("{\"Application\":\"arduino-cli\",\"VersionString\":\"" + typeof(Program).Assembly.GetName().Version.ToString(3) + "\"}");
                return 0;
            }
            if (args.Length == 4 && args[0] == "compile" && args[1] == "--fqbn")
                return Compile(args[2], args[3]);
            Console.Error.WriteLine("unsupported command: " + string.Join(" ", args));
            return 1;
        }

        static int Compile(string fqbn, string sketch)
        {
            string[] parts = fqbn.Split(':');
            if (parts.Length != 3)
            {
                Console.Error.WriteLine("Error: invalid FQBN: " + fqbn);
                return 1;
            }
            sketch = sketch.TrimEnd('/', '\\');
            string ino = Path.Combine(sketch, Path.GetFileName(sketch) + ".ino");
            if (!File.Exists(ino))
            {
                Console.Error.WriteLine("Error: main file missing from sketch: " + ino);
                return 1;
            }
            string hardware = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Arduino15", "packages", parts[0], "hardware", parts[1]);
            if (!Directory.Exists(hardware))
            {
                Console.Error.WriteLine("Error: platform not installed: " + parts[0] + ":" + parts[1]);
                return 1;
            }
            string prefix = parts[2] + ".";
            bool found = Directory.GetDirectories(hardware)
                .Select(d => Path.Combine(d, "boards.txt"))
                .Where(File.Exists)
                .Any(b => File.ReadLines(b).Any(l => l.StartsWith(prefix, StringComparison.Ordinal)));
            if (!found)
            {
                Console.Error.WriteLine("Error: board " + parts[2] + " not found in " + parts[0] + ":" + parts[1]);
                return 1;
            }
            // Nothing is compiled here. The real arduino-cli builds the sketch, whereas this stub
            // succeeds once the board id starts a line in some boards.txt under
            // LocalAppData\Arduino15, without reading any data directory set in arduino-cli.yaml.
            return 0;
        }
    }
}
