using System;
using System.IO;
using System.Text;
using Xunit;

namespace Esp32Offline.Tests
{
    public class EngineDetectTests : ProfileTest
    {
        static Engine NewEngine()
        {
            // Only the core is needed here; the paths come from packager and architecture, and no
            // files or libraries are listed.
            return new Engine(new Manifest { core = new CoreInfo { packager = "esp32", architecture = "esp32", platform = "3.3.12" } });
        }

        [Fact]
        public void Detect_FindsIdeAndItsCliInTheChosenFolder()
        {
            // The second argument of MakeIde decides whether arduino-cli is placed; the next test
            // passes false and gets the missing-CLI reason.
            string ide = MakeIde(Path.Combine(Work, "Arduino IDE"), true);
            var engine = NewEngine();
            engine.ManualIdeDir = ide;

            string reason;
            // The reason is passed as the failure message so a failed run shows why.
            Assert.True(engine.Detect(out reason), reason);
            Assert.Equal(Path.Combine(ide, "Arduino IDE.exe"), engine.IdeExe);
            Assert.Equal(ide, engine.IdeDir);
            Assert.Equal("手动指定 / 已记住的位置", engine.DetectSource);
            Assert.True(File.Exists(engine.CliExe));
            Assert.Equal(Path.Combine(Local, "Arduino15"), engine.ArduinoData);
        }

        [Fact]
        public void Detect_SaysWhatIsMissing()
        {
            string ide = MakeIde(Path.Combine(Work, "no-cli"), false);
            var engine = NewEngine();
            engine.ManualIdeDir = ide;
            string reason;
            Assert.False(engine.Detect(out reason));
            // IdeExe is set even though Detect fails, because the located values are copied before
            // the verdict.
            Assert.NotNull(engine.IdeExe);
            Assert.Contains("arduino-cli", reason);

            // A 1.8.x IDE keeps arduino_debug.exe beside it.
            File.WriteAllText(Path.Combine(ide, "arduino_debug.exe"), "");
            // The legacy check precedes the CLI check, so the reason switches from missing CLI to
            // old IDE.
            Assert.False(engine.Detect(out reason));
            Assert.Contains("旧版", reason);
        }

        [Fact]
        public void CoreVersionAndTools_ComeFromTheDataFolder()
        {
            var engine = NewEngine();
            Assert.Null(engine.InstalledCoreVersion());
            Assert.False(engine.CoreToolsReady());

            // 3.3.9 and 3.3.12 test numeric ordering, 3.4.0 lacks platform.txt, and backup is not
            // a version name, so 3.3.12 must win.
            MakeCore(engine.ArduinoData, "3.3.9", false);
            MakeCore(engine.ArduinoData, "3.3.12", false);
            string hw = Path.Combine(engine.ArduinoData, "packages", "esp32", "hardware", "esp32");
            Directory.CreateDirectory(Path.Combine(hw, "3.4.0"));          // no platform.txt
            Directory.CreateDirectory(Path.Combine(hw, "backup"));
            Assert.Equal("3.3.12", engine.InstalledCoreVersion());
            // MakeCore with false leaves the tools folder empty, so the core alone is not enough.
            Assert.False(engine.CoreToolsReady());

            MakeCore(engine.ArduinoData, "3.3.12", true);
            Assert.True(engine.CoreToolsReady());
        }

        [Fact]
        public void SetChinese_BacksUpAndWritesTheLocale()
        {
            var engine = NewEngine();
            // With no yaml yet, SetChinese throws and asks for the IDE to be opened once.
            var ex = Assert.Throws<Exception>(() => engine.SetChinese());
            Assert.Contains("打开一次 Arduino IDE", ex.Message);

            string yaml = Path.Combine(Home, ".arduinoIDE", "arduino-cli.yaml");
            Directory.CreateDirectory(Path.GetDirectoryName(yaml));
            string old = "board_manager:\n  additional_urls: []\nlocale: en\nnetwork:\n  proxy: \"\"\n";
            File.WriteAllText(yaml, old);
            Assert.False(engine.ChineseEnabled());

            string bak = engine.SetChinese();
            Assert.Equal(old, File.ReadAllText(bak));
            // Only the locale line changes, and the \n endings survive because the replace stops
            // before the line break.
            Assert.Equal(old.Replace("locale: en", "locale: zh-cn"), File.ReadAllText(yaml));
            Assert.True(engine.ChineseEnabled());

            File.WriteAllText(yaml, "board_manager:\n  additional_urls: []\n");
            engine.SetChinese();
            // With no locale line the key is appended; the check on \nlocale holds whether NewLine
            // is \r\n or \n.
            Assert.Contains("\nlocale: zh-cn", File.ReadAllText(yaml));
            Assert.True(engine.ChineseEnabled());
        }
    }
}
