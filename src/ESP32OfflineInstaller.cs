/*
 * Starts the WPF app, finds an Arduino IDE install on the machine, and supplies small binding
 * helpers. OnStartup lets only one instance per session run, sets process-wide path and TLS
 * switches, installs a last-chance error handler, and can instead run a headless self-test that
 * writes its results to a log file. ArduinoLocator works through ordered tiers of candidate paths:
 * manual or environment, registry, Start-menu shortcuts, common folders, then a time-limited drive
 * scan. Every candidate passes through TryAccept, which fills one shared IdeLocation and stops the
 * search at the first hit. The converters and ProgressInfo are stateless or plain-data helpers for
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Esp32Offline
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced for as long as the app runs;
        /// the initially owned handle is what marks this instance as the running one.
        /// </summary>
        static System.Threading.Mutex _single;
        protected override void OnStartup(StartupEventArgs e)
        {
            bool created;
            // The "Local\" prefix scopes the name to the current logon session. created comes back
            // false when another process in the session already holds the name.
            _single = new Mutex(true, @"Local\ESP32-DevTool-SingleInstance", out created);
            // A second instance returns before base.OnStartup, so the Startup event is never
            // raised for it and it only shows the notice before exiting.
            if (!created) { System.Windows.MessageBox.Show("ESP32-开发辅助工具已经在运行了，请切到已打开的那个窗口。", "已在运行", MessageBoxButton.OK, MessageBoxImage.Information); Shutdown(); return; }
            // 让 .NET 识别长路径（超过 260 字符的路径）。
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false); AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            // This replaces the process-wide protocol set for later ServicePointManager-based
            // connections, so it has to run before any download starts.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Catches exceptions thrown on the UI dispatcher thread for the rest of the app's
            // life.
            DispatcherUnhandledException += OnUnhandled;
            // The flag must appear as an exact, case-sensitive argument. With it the app runs
            // detection headlessly and exits without showing any window.
            if (e.Args != null && Array.IndexOf(e.Args, "--selftest") >= 0) { RunSelfTest(); Shutdown(); return; }
            base.OnStartup(e);
        }

        /// <summary>不开窗口跑一遍环境检测并把结果写进日志，方便回归验证。</summary>
        void RunSelfTest()
        {
            // Collects the whole report in memory. Even if detection throws partway, the outer
            // catch adds an ERROR line and the report is still written below.
            var sb = new System.Text.StringBuilder();
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The Arduino data directory is taken as Arduino15 under the local
                // application-data folder.
                var fb = new FastBuild(System.IO.Path.Combine(appData, "Arduino15"));
                var env = fb.Detect();
                sb.AppendLine("selftest " + DateTime.Now.ToString("s"));
                sb.AppendLine("ide=" + env.IdeExe + " ver=" + env.IdeVer);
                sb.AppendLine("cli=" + env.CliExe + " ver=" + env.CliVer);
                sb.AppendLine("core=" + env.CoreVer + " dir=" + env.CoreDir);
                sb.AppendLine("supported=" + env.Supported + " verified=" + env.Verified);
                sb.AppendLine("verdict=" + env.Verdict);
                sb.AppendLine("ccache=" + (File.Exists(fb.CcacheExe) ? "present" : "missing"));
                // Enable is followed by Disable, with a check after each of whether
                // env.PlatformLocal exists, so the log shows whether that file appeared and then
                // went away. If Enable throws, Disable is skipped and the message has CR/LF
                // replaced so the reason stays on one log line.
                try { fb.Enable(true, true, null, false); sb.AppendLine("enable=OK hook=" + (File.Exists(env.PlatformLocal) ? "written" : "not-written")); fb.Disable(true, false); sb.AppendLine("disable=OK hook=" + (File.Exists(env.PlatformLocal) ? "still-present" : "removed")); }
                catch (Exception ex) { sb.AppendLine("enable=REFUSED reason=" + ex.Message.Replace("\r", " ").Replace("\n", " ")); }
            }
            catch (Exception ex) { sb.AppendLine("selftest=ERROR " + ex.Message); }
            // Writing is in its own try so a failure here is swallowed silently. The file is
            // overwritten on each run and saved as UTF-8 without a BOM.
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Esp32FastBuild");
                Directory.CreateDirectory(dir);
                File.WriteAllText(System.IO.Path.Combine(dir, "selftest.log"), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Only the exception message is shown to the user; no stack trace is displayed or logged
        /// here.
        /// </summary>
        void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show("程序遇到未预期的错误：\n\n" + e.Exception.Message,
                "ESP32 离线环境安装器", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running instead of letting WPF
            // terminate it.
            e.Handled = true;
        }
    }

    /// <summary>Arduino IDE 定位结果</summary>
    public class IdeLocation
    {
        public string IdeExe;      // Arduino IDE.exe 的完整路径
        public string IdeDir;      // 它所在目录（同时作为候选 BackendDir）
        public string CliExe;      // 找到的 arduino-cli.exe（可能为 null）
        public string Version;     // 版本号（可能为 null）
        public bool Legacy;        // 1.8.x / IDE1
        public string Source;      // 命中来源描述
        /// <summary>
        /// DirsScanned and ScanSeconds are written only by ScanDrives, so they stay 0 when an
        /// earlier tier finds the IDE.
        /// </summary>
        public int DirsScanned;
        public double ScanSeconds;
    }

    /// <summary>
    /// 分层探测 Arduino IDE 安装位置。覆盖：非 C 盘、自定义安装目录、1.8.x 与 2.x 两代版本。
    /// 顺序：手动指定/记忆 → 注册表 → 开始菜单快捷方式 → 常见目录 → 全盘扫描；
    /// 只有前面的层级都没命中才做全扫描（它要好几秒）。
    /// </summary>
    public static class ArduinoLocator
    {
        public const string IdeExeName = "Arduino IDE.exe";
        /// <summary>
        /// Used only as a marker for the Legacy flag. TryAccept accepts a directory only when it
        /// contains IdeExeName.
        /// </summary>
        public const string LegacyExeName = "arduino_debug.exe";
        public const string CliName = "arduino-cli.exe";

        /// <summary>扫描每个根目录最深只到 4 层。</summary>
        const int ScanMaxDepth = 4;
        /// <summary>全盘扫描的总时间预算（毫秒）：扫不到就算了，别让用户干等。
        /// 装在这一档之外的请用「手动选择 IDE」。</summary>
        const int ScanBudgetMs = 7000;

        // 这些目录的下面不可能有 Arduino：系统/回收站/卷影副本/应用数据一类的。
        // 不做这一层过滤的话，海量的无权限/无意义小目录会把 7 秒预算烧光，
        // 轮到真正装着 Arduino 的目录时时间已经用完了。
        static readonly HashSet<string> SkipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "windows", "$recycle.bin", "system volume information", "recovery", "perflogs",
            "msocache", "programdata", "appdata", "node_modules", ".git", ".svn", "temp", "tmp",
            "cache", "windowsapps", "installer", "packages", "bin", "obj", ".vs", ".nuget",
            // 本工具自己的目录与 Arduino 数据目录
            "esp32offline", "esp32fastbuild", "arduino15",
        };

        /// <summary>
        /// Checked in order and the first existing file wins. The last entry looks in the IDE root
        /// itself.
        /// </summary>
        static readonly string[] CliRelatives =
        {
            @"resources\app\lib\backend\resources\arduino-cli.exe",   // 2.x 真实布局
            @"resources\app\node_modules\arduino-ide-extension\build\arduino-cli.exe",
            @"resources\arduino-cli.exe",
            @"arduino-cli.exe",
        };

        /// <param name="manualDir">用户通过「手动选择 IDE」给出的路径（文件夹或 .exe），非空时优先</param>
        /// <param name="forceScan">已有记录但最终被判定无效时传 true：跳过前 4 层快速查找，直接全量扫描</param>
        public static IdeLocation Locate(string manualDir, Action<string> log, bool forceScan)
        {
            // A null log is replaced with a no-op, so every later log(...) call can skip null
            // checks.
            if (log == null) log = delegate { };
            // Only the exact value "1" forces the scan; any other value is ignored.
            if (Environment.GetEnvironmentVariable("ESP32OFFLINE_FORCE_SCAN") == "1") forceScan = true;

            var loc = new IdeLocation();
            var tried = new List<string>();

            // --- 第 0 层：手动指定（文件夹 / .exe 均可）；再不济读环境变量 ---
            string env = Environment.GetEnvironmentVariable("ESP32OFFLINE_IDE_DIR");
            // The manual path is tried before the environment variable. Both are tried even when
            // forceScan is true.
            foreach (var cand in new[] { manualDir, env })
            {
                if (string.IsNullOrWhiteSpace(cand)) continue;
                if (TryAccept(cand, "手动指定 / 已记住的位置", loc, log)) return loc;
                tried.Add(cand);
            }

            // forceScan skips only tiers 1–3 and goes straight to the drive scan.
            if (!forceScan)
            {
                // --- 第 1 层：注册表 App Paths 与卸载项（64/32 位视图、HKLM/HKCU 都看）---
                foreach (var p in RegistryAppPaths(log))
                    if (TryAccept(p, "注册表 App Paths", loc, log)) return loc; else tried.Add(p);
                foreach (var p in RegistryUninstall(log))
                    if (TryAccept(p, "注册表卸载项", loc, log)) return loc; else tried.Add(p);

                // --- 第 2 层：开始菜单快捷方式 ---
                foreach (var p in ShortcutTargets(log))
                    if (TryAccept(p, "开始菜单快捷方式", loc, log)) return loc; else tried.Add(p);

                // --- 第 3 层：常见目录（各盘，不止 C 盘）---
                foreach (var p in CommonDirs())
                    if (TryAccept(p, "常见安装目录", loc, log)) return loc; else tried.Add(p);
            }

            // --- 第 4 层：全盘扫描（有时间预算）---
            log("[环境] 前 4 层未命中，开始扫描各磁盘寻找 Arduino IDE.exe …");
            // ScanDrives returns the directory that holds the exe. TryAccept checks it again and
            // fills in the version and CLI path.
            string hit = ScanDrives(loc, log);
            if (hit != null && TryAccept(hit, "磁盘扫描", loc, log)) return loc;

            // tried counts only candidates rejected in tiers 0–3; a scan hit that TryAccept
            // rejects is not counted.
            log("[环境] 探测结束：未找到 Arduino IDE。已检查 " + tried.Count + " 个候选路径、扫描 "
                + loc.DirsScanned + " 个目录（" + loc.ScanSeconds.ToString("0.0") + " 秒）。");
            // Always returns a non-null object; a miss shows up as IdeExe and IdeDir left null.
            return loc;
        }

        // ------------------------------------------------------------------

        static bool TryAccept(string raw, string source, IdeLocation loc, Action<string> log)
        {
            // loc is written only after the exe is confirmed to exist, so a rejected candidate
            // leaves it untouched.
            string ideDir = NormalizeToIdeDir(raw);
            if (ideDir == null) return false;
            string exe = Path.Combine(ideDir, IdeExeName);
            if (!File.Exists(exe)) return false;

            loc.IdeDir = ideDir;
            loc.IdeExe = exe;
            loc.Source = source;
            FillVersion(loc);
            loc.CliExe = FindCli(ideDir);
            log("[环境] 已定位 Arduino IDE：" + exe + "（来源：" + source + (loc.Version == null ? "" : " · 版本 " + loc.Version) + "）");
            if (loc.CliExe != null) log("[环境] 已定位 arduino-cli：" + loc.CliExe);
            else log("[环境] 警告：未在该 IDE 目录内找到 arduino-cli.exe，将尝试同目录 / PATH / 备份副本");
            return true;
        }

        /// <summary>把用户给的路径（文件夹 / .exe / 快捷方式目标 / 注册表父目录）归一化为「IDE 根目录」。</summary>
        static string NormalizeToIdeDir(string raw)
        {
            try
            {
                // Works on a copy that has been trimmed and stripped of surrounding quotes. Blank
                // input yields null.
                if (string.IsNullOrWhiteSpace(raw)) return null;
                string p = raw.Trim().Trim('"');
                // 去掉 DisplayIcon 里的 ",0" 之类的尾巴
                int comma = p.LastIndexOf(',');
                // Strips a trailing icon index of 1–4 digits, and only when the comma comes after
                // index 2. Example: `"C:\Arduino IDE\Arduino IDE.exe",0` loses its leading quote
                // on the first trim, then ",0", then the trailing quote, leaving C:\Arduino
                // IDE\Arduino IDE.exe.
                if (comma > 2 && p.Substring(comma + 1).Trim().Length > 0 && p.Substring(comma + 1).Trim().Length <= 4 && p.Substring(comma + 1).Trim().All(char.IsDigit))
                    p = p.Substring(0, comma).Trim().Trim('"');

                // A file path is accepted when it is the IDE exe itself, or when its folder also
                // contains the IDE exe, for example another exe sitting next to it.
                if (File.Exists(p))
                {
                    if (
                        string.Equals(Path.GetFileName(p), IdeExeName, StringComparison.OrdinalIgnoreCase)) return Path.GetDirectoryName(p);
                    // 指到了目录里别的 exe：看同目录里有没有 IDE exe
                    string dir = Path.GetDirectoryName(p);
                    if (dir != null && File.Exists(Path.Combine(dir, IdeExeName))) return dir;
                    return null;
                }
                // A path that is neither an existing file nor an existing folder is rejected.
                if (!Directory.Exists(p)) return null;
                if (File.Exists(Path.Combine(p, IdeExeName))) return p;
                // 选它的上级目录也允许：往下最多 2 层找一找
                string hit = FindShallow(p, IdeExeName, 2, 400);
                return hit == null ? null : Path.GetDirectoryName(hit);
            }
            catch { return null; }
        }

        /// <summary>小范围浅层查找（广度优先）。</summary>
        static string FindShallow(string root, string fileName, int maxDepth, int maxDirs)
        {
            // Breadth-first queue of (folder, depth) pairs, with the root at depth 0.
            var q = new Queue<KeyValuePair<string, int>>();
            q.Enqueue(new KeyValuePair<string, int>(root, 0));
            int visited = 0;
            // visited counts folders taken off the queue, so no more than maxDirs folders are
            // checked even if more are queued.
            while (q.Count > 0 && visited < maxDirs)
            {
                var cur = q.Dequeue();
                visited++;
                try
                {
                    string f = Path.Combine(cur.Key, fileName);
                    if (File.Exists(f)) return f;
                    // A folder at maxDepth is still checked for the file, but its children are not
                    // queued. With maxDepth 2, grandchildren of root are checked and their
                    // children are not.
                    if (cur.Value >= maxDepth) continue;
                    foreach (var d in SafeDirs(cur.Key))
                        if (!SkipDirs.Contains(Path.GetFileName(d)))
                            q.Enqueue(new KeyValuePair<string, int>(d, cur.Value + 1));
                }
                catch { }
            }
            return null;
        }

        static void FillVersion(IdeLocation loc)
        {
            try
            {
                // ProductVersion is preferred and FileVersion is the fallback. If both are empty,
                // Version stays null.
                var vi = FileVersionInfo.GetVersionInfo(loc.IdeExe);
                string v = (vi.ProductVersion ?? "").Trim();
                if (v.Length == 0) v = (vi.FileVersion ?? "").Trim();
                if (v.Length > 0) loc.Version = v;
            }
            catch { }
            if (loc.Version == null)
            {
                // 没有版本资源时，读 package.json 里的版本号
                try
                {
                    string pj = Path.Combine(loc.IdeDir, @"resources\app\package.json");
                    if (File.Exists(pj))
                    {
                        // Takes the first "version" key in package.json whose value starts with a
                        // digit, for example "version": "2.0.0" gives 2.0.0.
                        var m = Regex.Match(File.ReadAllText(pj, Encoding.UTF8), "\"version\"\\s*:\\s*\"([0-9][^\"]*)\"");
                        if (m.Success) loc.Version = m.Groups[1].Value;
                    }
                }
                catch { }
            }
            // Legacy is set when the version starts with "1." or when either 1.x marker file
            // exists. A version such as "10.0" does not match the "1." prefix.
            loc.Legacy = (loc.Version != null && loc.Version.StartsWith("1.", StringComparison.Ordinal))
                         || File.Exists(Path.Combine(loc.IdeDir, LegacyExeName))
                         || File.Exists(Path.Combine(loc.IdeDir, "arduino-builder.exe"));
        }

        /// <summary>在 IDE 目录内定位 arduino-cli（常量相对路径优先，再兜一次深搜）。</summary>
        static string FindCli(string ideDir)
        {
            foreach (var rel in CliRelatives)
                try { string c = Path.Combine(ideDir, rel); if (File.Exists(c)) return c; }
                catch { }

            // A deeper fallback search: up to 6 levels and 3000 folders. SkipDirs still applies,
            // so folders named node_modules or bin are never searched; the second CliRelatives
            // entry is found only through its fixed path.
            string hit = FindShallow(ideDir, CliName, 6, 3000);
            if (hit != null) return hit;

            // 本程序同目录下的 arduino-cli
            try
            {
                // Looks in the folder this program runs from.
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string sibling = Path.Combine(appDir, CliName);
                if (File.Exists(sibling)) return sibling;
            }
            catch { }

            // PATH
            string onPath = FindOnPath(CliName);
            // Searched only after every IDE-local option has failed.
            if (onPath != null) return onPath;

            // 备份区里留下的副本（最后手段）
            try
            {
                string bak = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Esp32FastBuild\cli-backup");
                if (Directory.Exists(bak))
                {
                    // Several backup copies are possible. The one whose path sorts last in
                    // descending string order is chosen.
                    var cand = Directory.GetFiles(bak, "arduino-cli*.exe")
                        .OrderByDescending(x => x).FirstOrDefault();
                    if (cand != null) return cand;
                }
            }
            catch { }
            return null;
        }

        static string FindOnPath(string fileName)
        {
            try
            {
                // PATH is split on ';', empty entries are dropped, and each entry is trimmed. The
                // first folder that holds the file wins, and malformed entries are skipped by the
                // inner catch.
                string pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
                foreach (var dir in pathVar.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        string f = Path.Combine(dir.Trim(), fileName);
                        if (File.Exists(f)) return f;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>注册表「应用程序路径」——安装器通常会写它。64/32、HKLM/HKCU 都试。</summary>
        static IEnumerable<string> RegistryAppPaths(Action<string> log)
        {
            // The default (unnamed) value of an App Paths key holds the exe's full path. The
            // arduino-cli entry only helps if NormalizeToIdeDir finds the IDE exe in the same
            // folder.
            var keys = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Arduino IDE.exe",
                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\arduino-cli.exe" };
            // 2 views × 2 hives × 2 keys gives 8 probes. This is a lazy iterator, so probing stops
            // as soon as Locate accepts a value.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var key in keys)
            {
                string val = null;
                try
                {
                    using (var bk = RegistryKey.OpenBaseKey(hive, view))
                    using (var sk = bk.OpenSubKey(key))
                        if (sk != null) val = sk.GetValue(null) as string;
                }
                catch { }
                // The yield sits outside the try, which is what lets the catch swallow registry
                // errors per probe.
                if (!string.IsNullOrWhiteSpace(val)) yield return val;
            }
        }

        /// <summary>注册表卸载项里搜 DisplayName 含 Arduino IDE 的条目。</summary>
        static IEnumerable<string> RegistryUninstall(Action<string> log)
        {
            // Unlike RegistryAppPaths, this collects every match before Locate tries any of them,
            // so all matching entries are logged.
            var results = new List<string>();
            // The same uninstall entry can be reached through more than one view or path, so
            // duplicates may appear; Locate simply tries them again.
            var subKeys = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                  @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var subKey in subKeys)
            {
                try
                {
                    using (var bk = RegistryKey.OpenBaseKey(hive, view))
                    using (var root = bk.OpenSubKey(subKey))
                    {
                        if (root == null) continue;
                        foreach (var name in root.GetSubKeyNames())
                        {
                            try
                            {
                                using (var k = root.OpenSubKey(name))
                                {
                                    if (k == null) continue;
                                    string disp = k.GetValue("DisplayName") as string ?? "";
                                    // Matches any DisplayName that contains "Arduino IDE",
                                    // ignoring case.
                                    if (disp.IndexOf("Arduino IDE", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    // InstallLocation is added before DisplayIcon, so the folder
                                    // is tried before the icon path.
                                    string loc = k.GetValue("InstallLocation") as string ?? "";
                                    if (!string.IsNullOrWhiteSpace(loc)) results.Add(loc);
                                    string icon = k.GetValue("DisplayIcon") as string ?? "";
                                    if (!string.IsNullOrWhiteSpace(icon)) results.Add(icon);
                                    log("[环境] 注册表卸载项命中：" + disp + " → " + (string.IsNullOrWhiteSpace(loc) ? icon : loc));
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            return results;
        }

        /// <summary>开始菜单快捷方式指向的目标。</summary>
        static IEnumerable<string> ShortcutTargets(Action<string> log)
        {
            var results = new List<string>();
            var roots = new List<string>();
            // Covers the current user's Start-menu Programs folder and then the all-users one.
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.Programs)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)); } catch { }

            // Late-bound COM lookup. If the ProgID is not registered, shellType is null and every
            // shortcut resolves to null.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                IEnumerable<string> files;
                // Searches recursively. If one subfolder cannot be read, GetFiles throws and that
                // whole root is skipped.
                try { files = Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories); }
                catch { continue; }
                foreach (var lnk in files)
                {
                    string name = Path.GetFileNameWithoutExtension(lnk) ?? "";
                    // Only shortcuts whose file name contains "Arduino" are resolved.
                    if (name.IndexOf("Arduino", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string target = ResolveShortcut(shellType, lnk);
                    if (string.IsNullOrWhiteSpace(target)) continue;
                    results.Add(target);
                    log("[环境] 快捷方式命中：" + name + " → " + target);
                }
            }
            return results;
        }

        static string ResolveShortcut(Type shellType, string lnk)
        {
            if (shellType == null) return null;
            object shell = null;
            try
            {
                // A new shell object is created for each shortcut and released in finally.
                shell = Activator.CreateInstance(shellType);
                // CreateShortcut on an existing .lnk loads it, and TargetPath is then read through
                // reflection.
                object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                    null, shell, new object[] { lnk });
                if (sc == null) return null;
                object target = sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty,
                    null, sc, null);
                return target as string;
            }
            catch { return null; }
            finally
            {
                try { if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell); } catch { }
            }
        }

        /// <summary>常见安装目录（各盘 + 离线/便携安装常用名）。</summary>
        static IEnumerable<string> CommonDirs()
        {
            // Most candidates are added without an existence check. NormalizeToIdeDir later drops
            // the ones that are missing.
            var results = new List<string>();
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // 1) 用户目录下的常规安装：<本地AppData>\Programs\... 等（带 Arduino 的子目录名）
            try
            {
                string programs = Path.Combine(localApp, "Programs");
                if (Directory.Exists(programs))
                {
                    results.Add(Path.Combine(programs, "Arduino IDE"));
                    foreach (var d in Directory.GetDirectories(programs))
                        if ((Path.GetFileName(d) ?? "").IndexOf("arduino", StringComparison.OrdinalIgnoreCase) >= 0)
                            results.Add(d);
                }
            }
            catch { }

            // 2) Program Files / Program Files (x86) 下的 Arduino 目录
            foreach (var pf in new[] { progFiles, progFilesX86 })
            {
                if (string.IsNullOrWhiteSpace(pf)) continue;
                results.Add(Path.Combine(pf, "Arduino IDE"));
                try
                {
                    foreach (var d in Directory.GetDirectories(pf))
                        if ((Path.GetFileName(d) ?? "").IndexOf("arduino", StringComparison.OrdinalIgnoreCase) >= 0)
                            results.Add(d);
                }
                catch { }
            }

            // 3) 各盘根目录下的常见名字（arduino / Arduino / Arduino IDE / Program Files / software …）
            var drives = new List<string>();
            // Only fixed drives that report ready are included; removable and network drives are
            // left out.
            try { drives.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)); } catch { }
            foreach (var root in drives)
            {
                // Each drive gives 12 candidates: 6 names plus "Arduino IDE" under each. A hit on
                // a broad folder such as Program Files is resolved by NormalizeToIdeDir's 2-level
                // search.
                foreach (var name in new[] { "arduino", "Arduino", "Arduino IDE", "Program Files", "software", "软件" })
                {
                    string p = Path.Combine(root, name);
                    results.Add(p);
                    results.Add(Path.Combine(p, "Arduino IDE"));
                }
            }
            return results;
        }

        /// <summary>全盘扫描：广度优先，跳过系统/应用数据目录，受时间预算约束。</summary>
        static string ScanDrives(IdeLocation loc, Action<string> log)
        {
            // One stopwatch covers all drives, so the 7000 ms budget is a total and not per drive.
            var sw = Stopwatch.StartNew();
            var roots = new List<string>();
            try { roots.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)); } catch { }

            int dirs = 0;
            try
            {
                foreach (var root in roots)
                {
                    // Each drive gets a fresh breadth-first queue, so drives are finished one
                    // after another in GetDrives order.
                    var q = new Queue<KeyValuePair<string, int>>();   // dir, depth
                    q.Enqueue(new KeyValuePair<string, int>(root, 0));
                    while (q.Count > 0)
                    {
                        // The budget is checked before each dequeue. When it runs out the scan
                        // returns null, and finally still records the counts and logs.
                        if (sw.ElapsedMilliseconds > ScanBudgetMs) return null;
                        var cur = q.Dequeue();
                        dirs++;

                        string exe = null;
                        try { exe = Path.Combine(cur.Key, IdeExeName); } catch { }
                        // On a hit the counts are set and the folder is returned. finally then
                        // runs as well and sets them again to its own readings.
                        if (exe != null && File.Exists(exe)) { loc.DirsScanned = dirs; loc.ScanSeconds = sw.Elapsed.TotalSeconds; return cur.Key; }

                        // With ScanMaxDepth 4 the drive root is depth 0, so a folder like
                        // D:\a\b\c\d is checked but its children are not.
                        if (cur.Value >= ScanMaxDepth) continue;
                        foreach (var d in SafeDirs(cur.Key))
                        {
                            string nm = Path.GetFileName(d) ?? "";
                            // Skips by leaf name only, so a folder named bin or cache is pruned at
                            // any depth.
                            if (SkipDirs.Contains(nm)) continue;
                            q.Enqueue(new KeyValuePair<string, int>(d, cur.Value + 1));
                        }
                    }
                }
            }
            finally
            {
                // Runs on a hit, on timeout and when all drives are exhausted, so the summary line
                // is always logged.
                loc.DirsScanned = dirs;
                loc.ScanSeconds = sw.Elapsed.TotalSeconds;
                log("[环境] 磁盘扫描结束：扫描 " + dirs + " 个目录，用时 " + loc.ScanSeconds.ToString("0.0") + " 秒");
            }
            return null;
        }

        /// <summary>
        /// A folder that cannot be listed yields no children, so one denied folder does not stop
        /// the search around it.
        /// </summary>
        static IEnumerable<string> SafeDirs(string path)
        {
            try { return Directory.GetDirectories(path); }
            catch { return new string[0]; }
        }
    }

    /// <summary>把 bool 取反，给 IsEnabled / Visibility 用</summary>
    public class NotConverter : IValueConverter
    {
        /// <summary>
        /// A null or non-bool value counts as false, so Convert returns true for it. ConvertBack
        /// applies the same inversion.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) { return !(value is bool && (bool)value); }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) { return !(value is bool && (bool)value); }
    }
    public class BoolToVisConverter : IValueConverter
    {
        /// <summary>
        /// Collapsed, unlike Hidden, also removes the element from layout.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
        { return (value is bool && (bool)value) ? Visibility.Visible : Visibility.Collapsed; }
        /// <summary>
        /// One-way only; a TwoWay binding that writes back through this converter throws.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) { throw new NotSupportedException(); }
    }
    /// <summary>
    /// Shared instances of the two converters. Neither holds state, so one instance can serve every
    /// binding.
    /// </summary>
    public static class Conv
    {
        public static readonly NotConverter Not = new NotConverter();
        public static readonly BoolToVisConverter BoolToVis = new BoolToVisConverter();
    }

    /// <summary>
    /// Plain holder for one progress update; nothing here limits Percent or links it to
    /// Indeterminate.
    /// </summary>
    public class ProgressInfo
    {
        public double Percent;
        public string Head;
        public string Detail;
        public bool Indeterminate;
    }
}
