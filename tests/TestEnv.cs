using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

// The installer and FastBuild keep their state in fixed profile folders, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Esp32Offline.Tests
{
    /// <summary>
    /// Base for tests that touch the profile: each test starts with the folders the program owns
    /// emptied, and gets a fresh work folder of its own.
    /// </summary>
    public abstract class ProfileTest : IDisposable
    {
        protected static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        protected static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        protected static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        protected static readonly string StubCli = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "arduino-cli.exe");
        protected readonly string Work;

        protected ProfileTest()
        {
            // Emptying these folders in a real profile would lose the user's IDE settings.
            if (!Home.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
                throw new InvalidOperationException("HOME must be a temporary folder: run the tests as the README says");
            foreach (var d in new[] { Path.Combine(Local, "Arduino15"), Path.Combine(Local, "Esp32Offline"), Path.Combine(Local, "Esp32FastBuild"),
                                      Path.Combine(Local, "Programs"), Path.Combine(Roaming, "ccache"), Path.Combine(Home, ".arduinoIDE"), Path.Combine(Home, "Arduino") })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Work = Path.Combine(Path.GetTempPath(), "esp32-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Work);
        }

        public void Dispose()
        {
            try { Directory.Delete(Work, true); } catch { }
        }

        /// <summary>An Arduino IDE 2.x folder: an empty exe and, if wanted, the arduino-cli stand-in where 2.x keeps it.</summary>
        protected static string MakeIde(string dir, bool withCli)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Arduino IDE.exe"), "");
            if (withCli)
            {
                string cli = Path.Combine(dir, "resources", "app", "lib", "backend", "resources", "arduino-cli.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(cli));
                File.Copy(StubCli, cli);
            }
            return dir;
        }

        protected const string PlatformTxt =
            "name=ESP32 Arduino\n" +
            "recipe.c.o.pattern=\"{compiler.path}{compiler.c.cmd}\" {compiler.c.flags} \"{source_file}\" -o \"{object_file}\"\n" +
            "recipe.cpp.o.pattern=\"{compiler.path}{compiler.cpp.cmd}\" {compiler.cpp.flags} \"{source_file}\" -o \"{object_file}\"\n" +
            "recipe.S.o.pattern=\"{compiler.path}{compiler.c.cmd}\" {compiler.S.flags} \"{source_file}\" -o \"{object_file}\"\n" +
            "recipe.ar.pattern=\"{compiler.path}{compiler.ar.cmd}\" {compiler.ar.flags} \"{archive_file_path}\" \"{object_file}\"\n";

        /// <summary>An esp32 core of the given version under a data folder, with a tool folder if wanted.</summary>
        protected static string MakeCore(string arduinoData, string version, bool withTools)
        {
            string core = Path.Combine(arduinoData, "packages", "esp32", "hardware", "esp32", version);
            Directory.CreateDirectory(core);
            File.WriteAllText(Path.Combine(core, "platform.txt"), PlatformTxt);
            File.WriteAllText(Path.Combine(core, "boards.txt"), "esp32doit-devkit-v1.name=DOIT ESP32 DEVKIT V1\nesp32doit-devkit-v1.build.mcu=esp32\n");
            if (withTools) Directory.CreateDirectory(Path.Combine(arduinoData, "packages", "esp32", "tools", "esp-x32", "2411"));
            return core;
        }

        /// <summary>A zip of text entries given as name, content, name, content, …</summary>
        protected static string MakeZip(string path, params string[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var z = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (var w = new StreamWriter(z.CreateEntry(entries[i]).Open(), new UTF8Encoding(false)))
                        w.Write(entries[i + 1]);
            return path;
        }
    }
}
