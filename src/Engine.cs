/*
 * Engine finds an installed Arduino IDE 2.x through ArduinoLocator, reads and edits the locale in
 * the IDE's arduino-cli.yaml, and installs the manifest's selected packages and library folders.
 * It then checks the result by compiling an empty sketch. Detect must run before
 * VerifyCompileAsync, because CliExe is only set there. Install passes each selected file entry
 * through Obtain (local folder, then download cache, then HTTP) and then Unzip. It does the same
 * for each library folder, fetching each bundle once. Progress goes through IProgress and text
 * through the Log event, both raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Esp32Offline
{
    /// <summary>
    /// 安装引擎：环境检测、界面语言、下载 / 解压组件包、装完编译验证。
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Supplies the core's packager and architecture for paths, plus the file entries, library
        /// groups, library entries and bundles that Install reads.
        /// </summary>
        private readonly Manifest _man;
        private readonly string _workDir;                   // 编译验证用的工程目录

        /// <summary>
        /// Set once in the constructor from the local application data folder; the core, its tools
        /// and every package outside the ide group unpack under it.
        /// </summary>
        public string ArduinoData { get; private set; }     // LocalAppData\Arduino15
        public string CacheDir { get; private set; }        // LocalAppData\Esp32Offline\downloads
        /// <summary>
        /// When set, Obtain looks here first for each package by its manifest file name; null or
        /// empty skips this source.
        /// </summary>
        public string LocalSourceDir { get; set; }
        /// <summary>
        /// Handed to ArduinoLocator by Detect, which decides how it affects the search.
        /// </summary>
        public string ManualIdeDir { get; set; }

        /// <summary>
        /// IdeExe through CliExe are filled only by Detect and stay null until it runs.
        /// </summary>
        public string IdeExe { get; private set; }
        public string IdeDir { get; private set; }
        public string IdeVersion { get; private set; }
        public string DetectSource { get; private set; }
        public string CliExe { get; private set; }

        /// <summary>
        /// Raised on whichever thread does the work, including the Task.Run threads of Install and
        /// VerifyCompileAsync, so handlers must marshal to a UI thread themselves.
        /// </summary>
        public event Action<string> Log;
        void L(string s) { if (Log != null) Log(s); }

        public Engine(Manifest man)
        {
            _man = man;
            // Only paths are computed here; no folder is created until a download or a
            // verification needs it.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            ArduinoData = Path.Combine(local, "Arduino15");
            CacheDir = Path.Combine(local, "Esp32Offline", "downloads");
            _workDir = Path.Combine(local, "Esp32Offline", "verify");
        }

        // ---------------- 环境检测 ----------------

        public bool Detect(out string reason)
        {
            // Every located value is copied into the properties even when detection fails, so
            // callers can show what was found beside the reason.
            var loc = ArduinoLocator.Locate(ManualIdeDir, L, false);
            IdeExe = loc.IdeExe;
            IdeDir = loc.IdeDir;
            IdeVersion = loc.Version;
            DetectSource = loc.Source;
            CliExe = loc.CliExe;

            reason = null;
            // The first failing check wins: missing IDE, then a 1.x IDE, then a missing
            // arduino-cli.exe.
            if (IdeExe == null) reason = "未检测到 Arduino IDE 2.x，请勾选「Arduino IDE 本体」由工具安装，或手动指定 IDE 目录";
            else if (loc.Legacy) reason = "检测到的是旧版 Arduino IDE " + (IdeVersion ?? "1.8.x") + "，本工具需要 Arduino IDE 2.x";
            else if (CliExe == null) reason = "Arduino IDE 目录内未找到 arduino-cli.exe，IDE 可能不完整，请重新安装";
            return reason == null;
        }

        string CoreRoot()
        {
            // Example: packager esp32 and architecture esp32 give
            // Arduino15\packages\esp32\hardware\esp32, whose subfolders are named by core version.
            return Path.Combine(ArduinoData, "packages", _man.core.packager, "hardware", _man.core.architecture);
        }

        /// <summary>已装核心的最高版本（x.y.z 目录且含 platform.txt）；没有返回 null。</summary>
        public string InstalledCoreVersion()
        {
            string root = CoreRoot();
            if (!Directory.Exists(root)) return null;
            // Folders not named as three dot-separated numbers, or lacking platform.txt, are
            // skipped. Sorting by Version ranks 3.3.12 above 3.3.9, which a string sort would not.
            return Directory.GetDirectories(root).Select(Path.GetFileName)
                .Where(v => Regex.IsMatch(v ?? "", @"^\d+\.\d+\.\d+$") && File.Exists(Path.Combine(root, v, "platform.txt")))
                .OrderByDescending(v => new Version(v)).FirstOrDefault();
        }

        /// <summary>核心与它的工具链都在。</summary>
        public bool CoreToolsReady()
        {
            // Tools only count once a usable core exists; any subfolder of the packager's tools
            // folder counts, and an unreadable folder reads as not ready.
            if (InstalledCoreVersion() == null) return false;
            string tools = Path.Combine(ArduinoData, "packages", _man.core.packager, "tools");
            try { return Directory.Exists(tools) && Directory.GetDirectories(tools).Length > 0; }
            catch { return false; }
        }

        public double FreeSpaceGB()
        {
            try
            {
                // Measures the drive that will hold Arduino15; any failure returns -1.
                var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ArduinoData)));
                // Bytes divided by 1024 three times, so 5368709120 free bytes read as 5.0.
                return d.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
            }
            catch { return -1; }
        }

        public static bool IdeRunning()
        {
            try
            {
                var ps = Process.GetProcessesByName("Arduino IDE");
                // Only the count is needed, so each handle is released at once; any error while
                // listing counts as not running.
                foreach (var p in ps) p.Dispose();
                return ps.Length > 0;
            }
            catch { return false; }
        }

        // ---------------- 界面语言 ----------------

        static string CliYaml()
        {
            // The IDE keeps its CLI settings under the user profile, not under Arduino15.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".arduinoIDE", "arduino-cli.yaml");
        }

        /// <summary>
        /// Multiline lets ^ match at every line start, so only a locale key at column one matches.
        /// The match stops before the line break, so replacing it keeps the file's line endings.
        /// </summary>
        static readonly Regex LocaleLine = new Regex(@"^locale:[^\r\n]*", RegexOptions.Multiline);

        public bool ChineseEnabled()
        {
            try
            {
                // A missing or unreadable file throws inside the try and counts as not enabled.
                var m = LocaleLine.Match(File.ReadAllText(CliYaml(), Encoding.UTF8));
                // Spaces and quotes around the value are stripped, so locale: "zh-cn" counts; the
                // comparison is case-sensitive.
                return m.Success && m.Value.Substring("locale:".Length).Trim().Trim('"', '\'') == "zh-cn";
            }
            catch { return false; }
        }

        /// <summary>把 IDE 语言设为简体中文；先备份原文件，返回备份路径。</summary>
        public string SetChinese()
        {
            string yaml = CliYaml();
            // The IDE creates this file on its first start; nothing is written while it is absent.
            if (!File.Exists(yaml))
                throw new Exception("未找到 Arduino IDE 的配置文件（" + yaml + "）。请先打开一次 Arduino IDE 再关闭，然后重试。");
            // The backup name carries a local time stamp to the second, so two calls within one
            // second share and overwrite a single backup.
            string bak = yaml + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(yaml, bak, true);
            string txt = File.ReadAllText(yaml, Encoding.UTF8);
            // Only the first locale line is replaced. Without one, the key is appended after
            // trimming trailing whitespace so it sits on a line of its own.
            if (LocaleLine.IsMatch(txt)) txt = LocaleLine.Replace(txt, "locale: zh-cn", 1);
            else txt = txt.TrimEnd() + Environment.NewLine + "locale: zh-cn" + Environment.NewLine;
            File.WriteAllText(yaml, txt, new UTF8Encoding(false));
            L("已将 Arduino IDE 语言设为 zh-cn，原配置备份：" + bak);
            return bak;
        }

        // ---------------- 安装 ----------------

        public Task InstallAsync(List<Selectable> files, List<Selectable> libs, bool verify, string baseUrl,
                                 IProgress<ProgressInfo> prog, CancellationToken ct)
        {
            // A cancel on the token, observed by the checks inside Install, ends the returned task
            // as cancelled.
            return Task.Run(delegate { Install(files, libs, baseUrl, prog, ct); }, ct);
        }

        void Install(List<Selectable> files, List<Selectable> libs, string baseUrl, IProgress<ProgressInfo> prog, CancellationToken ct)
        {
            // Only checked keys equal to a manifest file id are installed, and they run in
            // manifest order, not selection order.
            var keys = new HashSet<string>(files.Where(i => i.IsSelected).Select(i => i.Key));
            var picked = _man.files.Where(f => keys.Contains(f.id)).ToList();
            // The per-user install folder of IDE 2.x; only entries in the ide group unpack here.
            string ideDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Arduino IDE");

            for (int i = 0; i < picked.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = picked[i];
                string head = "(" + (i + 1) + "/" + picked.Count + ") " + f.name;
                string zip = Obtain(f.file, f.size, f.sha256, f.ResolveUrl(baseUrl), head, prog, ct);
                // A package with no local copy, cache or URL is skipped rather than failing the
                // run.
                if (zip == null) continue;
                string dest = f.group == "ide" ? ideDir : ArduinoData;
                Report(prog, head, "正在解压到 " + dest, 0, true);
                L("解压 " + f.file + " → " + dest);
                // An empty prefix unpacks the whole archive over dest, overwriting same-named
                // files and leaving other files in place.
                Unzip(zip, "", dest, ct);
                L("已安装：" + f.name);
            }

            var libKeys = new HashSet<string>(libs.Where(i => i.IsSelected).Select(i => i.Key));
            // A folder named by several selected groups is installed once, thanks to Distinct; a
            // null group list means no libraries.
            var folders = (_man.libraryGroups ?? new List<LibraryGroup>())
                .Where(g => libKeys.Contains(g.id)).SelectMany(g => g.folders).Distinct().ToList();
            if (folders.Count == 0) return;

            string libRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Arduino", "libraries");
            // Keeps each bundle's path, or null, so a bundle is obtained and checked once however
            // many folders it serves.
            var bundles = new Dictionary<BundleInfo, string>();
            for (int i = 0; i < folders.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                string folder = folders[i];
                var lib = (_man.libraries ?? new List<LibEntry>()).FirstOrDefault(x => x.folder == folder);
                // A folder uses the second bundle only when its library entry names that bundle's
                // file; every other folder, including one with no entry, comes from the first
                // bundle.
                var b = (lib != null && _man.libraryBundle2 != null && lib.bundle == _man.libraryBundle2.file)
                    ? _man.libraryBundle2 : _man.libraryBundle;
                string zip;
                if (!bundles.TryGetValue(b, out zip))
                {
                    zip = Obtain(b.file, b.size, b.sha256, b.ResolveUrl(baseUrl), "库合集 " + b.file, prog, ct);
                    bundles[b] = zip;
                }
                // A null stored above also skips every later folder of the same bundle without
                // retrying.
                if (zip == null) continue;
                string head = "(" + (i + 1) + "/" + folders.Count + ") 库 " + folder;
                string dest = Path.Combine(libRoot, folder);
                Report(prog, head, "正在解压到 " + dest, 0, true);
                // The old folder goes first, so files dropped from the new version do not linger.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                // Example: prefix libraries/ and folder Foo select entries under libraries/Foo/,
                // so libraries/Foo/src/Foo.cpp becomes dest\src\Foo.cpp.
                Unzip(zip, (b.prefix ?? "") + folder + "/", dest, ct);
                L("已安装库：" + folder);
            }
        }

        /// <summary>取得组件包：本地目录 → 下载缓存 → 下载。没有来源时返回 null。</summary>
        string Obtain(string file, long size, string sha256, string url, string head, IProgress<ProgressInfo> prog, CancellationToken ct)
        {
            bool hasSha = !string.IsNullOrWhiteSpace(sha256);
            // A local copy is used in place, never copied into the cache; a digest mismatch here
            // stops the install instead of falling back to a download.
            if (!string.IsNullOrEmpty(LocalSourceDir))
            {
                string local = Path.Combine(LocalSourceDir, file);
                if (File.Exists(local))
                {
                    L("使用本地离线包：" + local);
                    Report(prog, head, "正在校验本地离线包", 0, true);
                    if (hasSha && !ShaMatches(local, sha256))
                        throw new Exception("校验失败：" + file + " 与清单中的 SHA256 不一致，文件可能已损坏");
                    return local;
                }
            }

            string cached = Path.Combine(CacheDir, file);
            // A cached file is accepted by digest when the manifest has one, otherwise by exact
            // size when the size is positive, otherwise merely because it exists.
            if (File.Exists(cached) && (hasSha ? ShaMatches(cached, sha256) : (size <= 0 || new FileInfo(cached).Length == size)))
            {
                L("使用已下载的缓存：" + cached);
                return cached;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                L("跳过 " + file + "：没有本地离线包，也没有下载地址");
                return null;
            }

            Directory.CreateDirectory(CacheDir);
            // The transfer lands in a .part file and replaces the cache entry only after the
            // digest check, so a failed or cancelled download leaves no cache file.
            string part = cached + ".part";
            L("开始下载：" + url);
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                using (var resp = req.GetResponse())
                using (var src = resp.GetResponseStream())
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write))
                {
                    // Percent uses the server's Content-Length, falling back to the manifest size;
                    // with neither it stays 0.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : size;
                    long got = 0;
                    var buf = new byte[81920];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Checked after each read, so a cancel takes effect within one 81920-byte
                        // buffer.
                        ct.ThrowIfCancellationRequested();
                        fs.Write(buf, 0, n);
                        got += n;
                        // Example: 40960000 of 81920000 bytes shows 39.1 MB at 50 percent.
                        Report(prog, head, "已下载 " + (got / 1048576.0).ToString("0.0") + " MB", total > 0 ? got * 100.0 / total : 0, false);
                    }
                }
                if (hasSha && !ShaMatches(part, sha256))
                    throw new Exception("校验失败：" + file + " 下载内容与清单中的 SHA256 不一致");
                // File.Move does not overwrite, so a stale copy that failed the cache check is
                // removed first.
                if (File.Exists(cached)) File.Delete(cached);
                File.Move(part, cached);
            }
            finally
            {
                // After a successful move nothing remains to delete; a failing delete is swallowed
                // so it cannot hide the original exception.
                try { if (File.Exists(part)) File.Delete(part); } catch { }
            }
            L("下载完成：" + file);
            return cached;
        }

        static bool ShaMatches(string path, string sha256)
        {
            // Case is ignored and the manifest value is trimmed, so an upper-case digest still
            // matches.
            return string.Equals(FastBuild.Sha256(path), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>把 zip 中 prefix 下的内容解压到 dest，保留其中的目录结构。</summary>
        static void Unzip(string zip, string prefix, string dest, CancellationToken ct)
        {
            using (var z = new ZipArchive(File.OpenRead(zip), ZipArchiveMode.Read))
            {
                foreach (var ent in z.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Separators are normalised to / so the prefix test also works for archives
                    // written with backslashes.
                    string name = ent.FullName.Replace('\\', '/');
                    if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    string rel = name.Substring(prefix.Length);
                    // The entry for the prefix folder itself maps to dest and is skipped.
                    if (rel.Length == 0) continue;
                    string target = Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (rel.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    // Parent folders are created for each file because an archive need not list
                    // its folder entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var src = ent.Open())
                    using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                        src.CopyTo(fs);
                }
            }
        }

        static void Report(IProgress<ProgressInfo> prog, string head, string detail, double percent, bool indeterminate)
        {
            if (prog != null) prog.Report(new ProgressInfo { Head = head, Detail = detail, Percent = percent, Indeterminate = indeterminate });
        }

        // ---------------- 编译验证 ----------------

        /// <summary>用 IDE 自带的 arduino-cli 编译一个空工程；通过返回 null，否则返回输出。</summary>
        public Task<string> VerifyCompileAsync(string fqbn)
        {
            // The CLI path is taken at call time, before the task starts.
            string cli = CliExe;
            return Task.Run(delegate
            {
                // A missing CLI is returned as failure text, like a failed compile, rather than
                // thrown.
                if (string.IsNullOrEmpty(cli) || !File.Exists(cli)) return "未找到 arduino-cli，无法编译验证";
                string sketch = Path.Combine(_workDir, "esp32_verify");
                Directory.CreateDirectory(sketch);
                // arduino-cli requires the main .ino to carry the sketch folder's name; the file
                // is rewritten on every run.
                File.WriteAllText(Path.Combine(sketch, "esp32_verify.ino"), "void setup() {\n}\n\nvoid loop() {\n}\n", new UTF8Encoding(false));
                L("编译验证：arduino-cli compile --fqbn " + fqbn);
                var psi = new ProcessStartInfo(cli, "compile --fqbn " + fqbn + " \"" + sketch + "\"")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi))
                {
                    // Standard error is drained asynchronously while standard output is read, so
                    // neither pipe can fill and stall the child process.
                    var err = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Exit code 0 gives null; otherwise stdout followed by stderr, trimmed, is
                    // returned for display.
                    return p.ExitCode == 0 ? null : (output + err.Result).Trim();
                }
            });
        }
    }
}
