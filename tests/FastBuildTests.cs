/*
 * Exercises FastBuild through the files it leaves behind: detection verdicts, the ccache hook in
 * platform.local, the backup and restore of the user's own files, cache stats, build folder
 * cleanup and build history. Each test builds an IDE and a core through the ProfileTest helpers,
 * then calls Detect before anything that depends on its result. The flags passed to Enable are
 * read from the tests' own expectations: the second one turns the object cache on or off.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Esp32Offline.Tests
{
    public class FastBuildTests : ProfileTest
    {
        /// <summary>
        /// The data folder sits under Work rather than Local, so FastBuild is given it explicitly
        /// instead of finding it.
        /// </summary>
        readonly string Data;
        /// <summary>
        /// IdeDir is the location Ready expects FastBuild to search first.
        /// </summary>
        readonly string IdeDir = Path.Combine(Local, "Programs", "Arduino IDE");
        /// <summary>
        /// The three compile recipes the hook must route through ccache; the archive recipe must
        /// stay untouched.
        /// </summary>
        static readonly string[] Recipes = { "recipe.c.o.pattern", "recipe.cpp.o.pattern", "recipe.S.o.pattern" };

        public FastBuildTests()
        {
            Data = Path.Combine(Work, "Arduino15");
        }

        /// <summary>IDE 2.x with its arduino-cli where FastBuild looks first, and a core of the given version.</summary>
        FastBuild Ready(string coreVersion)
        {
            MakeIde(IdeDir, true);
            MakeCore(Data, coreVersion, true);
            var fb = new FastBuild(Data);
            fb.Detect();
            return fb;
        }

        [Fact]
        public void Detect_GivesTheVerdictForEachSetUp()
        {
            var fb = Ready("3.3.12");
            var e = fb.Detect();
            Assert.True(e.Supported);
            Assert.True(e.Verified);
            // The CLI version comes from the arduino-cli that MakeIde placed.
            Assert.Equal("1.0.0", e.CliVer);
            Assert.StartsWith("环境匹配", e.Verdict);

            // Each removal must switch the verdict to the newest missing piece. The IDE is
            // therefore checked before the CLI, and the CLI before the core.
            Directory.Delete(e.CoreDir, true);
            Assert.Equal("未检测到 ESP32 开发板包，加速不可用", fb.Detect().Verdict);
            File.Delete(e.CliExe);
            Assert.Equal("未找到 IDE 内置的编译引擎，加速不可用", fb.Detect().Verdict);
            Directory.Delete(IdeDir, true);
            Assert.Equal("未检测到 Arduino IDE 2.x，加速不可用", fb.Detect().Verdict);
            Assert.False(fb.Detect().Supported);
        }

        [Fact]
        public void Enable_RefusesTheObjectCacheOutside33x()
        {
            var fb = Ready("3.4.0");
            Assert.False(fb.Detect().Verified);
            // Outside 3.3.x, asking for the object cache throws and writes no platform.local at
            // all.
            Assert.Throws<Exception>(() => fb.Enable(true, true, null, true));
            Assert.False(File.Exists(fb.Env.PlatformLocal));

            // Acceleration without the object cache is still allowed on the unverified core.
            fb.Enable(true, false, null, true);
            Assert.True(fb.IsEnabled());
            Assert.False(fb.ObjectCacheActive());
        }

        [Fact]
        public void Enable_WithObjectCache_WritesToolConfigHookAndMarkers()
        {
            var fb = Ready("3.3.12");
            fb.Enable(true, true, null, true);

            Assert.True(File.Exists(fb.CcacheExe));
            string conf = File.ReadAllText(fb.CcacheConf);
            // The cache path appears with forward slashes in ccache's config.
            Assert.Contains("cache_dir = " + fb.CcacheDir.Replace('\\', '/'), conf);
            Assert.Contains("max_size = 8.0G", conf);
            var hook = File.ReadAllLines(fb.Env.PlatformLocal);
            Assert.StartsWith("# ESP32 FastBuild", hook[0]);
            foreach (var key in Recipes)
                Assert.Contains(hook, l => l.StartsWith(key + "=\"" + fb.CcacheExe + "\" \"{compiler.path}", StringComparison.Ordinal));
            Assert.DoesNotContain(hook, l => l.StartsWith("recipe.ar.pattern", StringComparison.Ordinal));
            Assert.True(fb.IsEnabled());
            Assert.True(fb.ObjectCacheActive());
            Assert.True(fb.WantsAcceleration());
            Assert.True(fb.WantsObjectCache());
        }

        [Fact]
        public void Disable_KeepsAnEditedHook_AndPutsBackTheUsersOwnFile()
        {
            var fb = Ready("3.3.12");
            string local = fb.Env.PlatformLocal;
            string myConf = "max_size = 1.0G\n";
            Directory.CreateDirectory(Path.GetDirectoryName(fb.CcacheConf));
            // A user-owned ccache config exists before the first enable and must survive the final
            // disable.
            File.WriteAllText(fb.CcacheConf, myConf);
            // Turned on twice with no file of the user's: the second backup must not take the hook for theirs.
            fb.Enable(true, true, null, true);
            fb.Enable(true, true, null, true);
            fb.Disable(true);
            // With no user file ever present, disabling must delete platform.local rather than
            // restore the hook from the second backup.
            Assert.False(File.Exists(local));

            fb.Enable(true, true, null, true);
            File.AppendAllText(local, "compiler.optimization_flags=-O2\n");
            fb.Disable(true);
            // A hook the user has edited must be kept, while the marker and the wish to accelerate
            // are dropped.
            Assert.Contains("-O2", File.ReadAllText(local));
            Assert.False(File.Exists(fb.MarkerPath));
            Assert.False(fb.WantsAcceleration());

            string mine = "# my own tuning\ncompiler.warning_flags.all=-Wall\n";
            File.WriteAllText(local, mine);
            fb.Enable(true, true, null, true);
            Assert.NotEqual(mine, File.ReadAllText(local));
            fb.Enable(true, false, null, true);
            // Switching the object cache off gives back the user's own platform.local in place of
            // the hook.
            Assert.Equal(mine, File.ReadAllText(local));
            fb.Enable(true, true, null, true);
            fb.Disable(false);
            Assert.Equal(mine, File.ReadAllText(local));
            // Disable(false) restores the user's file, removes the backup and the cache folder,
            // and keeps the user's ccache config.
            Assert.False(File.Exists(local + ".esp32fb-backup"));
            Assert.False(Directory.Exists(fb.CcacheDir));
            Assert.Equal(myConf, File.ReadAllText(fb.CcacheConf));
        }

        [Fact]
        public void DisarmOnExit_SelfHealOnStart_AndGuard_PutBackTheUsersOwnFile()
        {
            var fb = Ready("3.3.12");
            string mine = "compiler.warning_flags.all=-Wall\n";
            File.WriteAllText(fb.Env.PlatformLocal, mine);
            fb.Enable(true, true, null, true);
            fb.Disarm();
            Assert.Equal(mine, File.ReadAllText(fb.Env.PlatformLocal));
            Assert.False(File.Exists(fb.MarkerPath));
            // Disarm puts the user's file back and removes the marker, but keeps both wishes so
            // the next start can turn acceleration back on.
            Assert.True(fb.WantsAcceleration());
            Assert.True(fb.WantsObjectCache());

            // The next start turns it back on as MainWindow does, then finds ccache.exe gone.
            fb.Enable(true, fb.WantsObjectCache(), null, false);
            File.Delete(fb.CcacheExe);
            // With ccache.exe gone, SelfHeal must give back the user's platform.local, while the
            // marker stays.
            fb.SelfHeal();
            Assert.Equal(mine, File.ReadAllText(fb.Env.PlatformLocal));
            Assert.True(File.Exists(fb.MarkerPath));

            // The monitor's guard does the same while the window is open.
            fb.Enable(true, true, null, false);
            File.Delete(fb.CcacheExe);
            fb.Guard();
            Assert.Equal(mine, File.ReadAllText(fb.Env.PlatformLocal));
        }

        [Fact]
        public void RestoreOriginalEnvironment_AlsoPutsBackTheCliYaml()
        {
            string yaml = Path.Combine(Home, ".arduinoIDE", "arduino-cli.yaml");
            string original = "board_manager:\n  additional_urls: []\nlocale: en\n";
            Directory.CreateDirectory(Path.GetDirectoryName(yaml));
            File.WriteAllText(yaml, original);
            var fb = Ready("3.3.12");
            fb.Enable(true, true, null, true);
            // Enabling is expected to add a build_cache section to the IDE's CLI yaml.
            Assert.Contains("build_cache:", File.ReadAllText(yaml));

            fb.RestoreOriginalEnvironment();
            // The yaml must come back byte for byte, its backup must be gone, and every FastBuild
            // file must be removed.
            Assert.Equal(original, File.ReadAllText(yaml));
            Assert.False(File.Exists(yaml + ".esp32fb-backup"));
            Assert.False(File.Exists(fb.Env.PlatformLocal));
            Assert.False(File.Exists(fb.BackupPath));
            Assert.False(File.Exists(fb.CcacheConf));
            Assert.False(fb.WantsAcceleration());
        }

        [Fact]
        public void Stats_ReadsRealFigures_AndClearCacheEmptiesThem()
        {
            var fb = Ready("3.3.12");
            fb.Enable(true, true, null, true);
            string c = Path.Combine(Work, "hello.c");
            File.WriteAllText(c, "int main(void) { return 0; }\n");
            for (int i = 0; i < 2; i++)
                FastBuild.RunCapture(fb.CcacheExe, "gcc -c \"" + c + "\" -o \"" + Path.Combine(Work, "hello.o") + "\"", 60000);

            var st = fb.Stats();
            Assert.Equal(1, st.Hits);
            Assert.Equal(1, st.Misses);
            // 8.0G in the config reads back as 8 * 1024 MB.
            Assert.Equal(8 * 1024, st.MaxMB);

            fb.ClearCache();
            st = fb.Stats();
            Assert.Equal(0, st.Hits + st.Misses);
        }

        [Fact]
        public void CleanBuildDirs_RemovesOnlyFoldersOlderThanTheCutOff()
        {
            var fb = new FastBuild(Data);
            string sketches = Path.Combine(Work, "arduino", "sketches");
            string old = Directory.CreateDirectory(Path.Combine(sketches, "0AB1")).FullName;
            string fresh = Directory.CreateDirectory(Path.Combine(sketches, "9CD2")).FullName;
            File.WriteAllBytes(Path.Combine(old, "sketch.o"), new byte[2048]);
            File.WriteAllBytes(Path.Combine(fresh, "sketch.o"), new byte[2048]);
            // Only this folder is aged past the 7-day cut-off used below.
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-10));

            int count;
            // The return value is the bytes freed, 2048 from the one removed folder, and count is
            // the number of folders removed.
            Assert.Equal(2048, fb.CleanBuildDirs(7, out count));
            Assert.Equal(1, count);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(fresh));
        }

        [Fact]
        public void History_KeepsTheNewest30InOrder()
        {
            var fb = new FastBuild(Data);
            Assert.Empty(fb.LoadHistory());
            // 35 records with Hits equal to their index, so the round trip of each field can be
            // checked.
            var list = Enumerable.Range(0, 35).Select(i => new BuildRecord { Sketch = "s" + i, Seconds = i, Hits = i }).ToList();
            fb.SaveHistory(list);

            var back = fb.LoadHistory();
            // Only the first 30 of the saved list come back, in their saved order.
            Assert.Equal(list.Take(30).Select(r => r.Sketch), back.Select(r => r.Sketch));
            Assert.Equal(29, back[29].Hits);
        }
    }
}
