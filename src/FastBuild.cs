/*
 * Manages an opt-in compile speed-up for ESP32 Arduino builds. It locates the Arduino IDE, its
 * bundled arduino-cli and the newest installed ESP32 core. If that core is on the verified list,
 * it writes a platform.local.txt that puts an extracted ccache.exe in front of the three per-file
 * compile recipes. Each change can be undone: a marker file says the hook is armed, a separate
 * preference file keeps what the user asked for, the user's own platform.local.txt is copied aside
 * with its SHA-256, and an append-only journal logs each step. A timer-driven monitor samples CPU
 * of compiler-related processes, infers when a build starts and ends, and raises BuildFinished
 * with per-build ccache hit and miss counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Esp32Offline
{
    public class FastBuild
    {
        public const string ToolTitle = "编译加速";

        public string Root { get; private set; }          // LocalAppData\Esp32FastBuild
        public string ToolsDir { get; private set; }      // ...\tools   (ccache.exe)
        public string CcacheExe { get; private set; }
        public string CcacheDir { get; private set; }     // ...\ccache  (对象缓存)
        /// <summary>
        /// Lives in roaming AppData, outside Root, so it is the per-user ccache config;
        /// WriteCcacheConf saves any existing one once beside it and Disable moves that copy back.
        /// </summary>
        public string CcacheConf { get; private set; }    // %APPDATA%\ccache\ccache.conf
        public string HistoryPath { get; private set; }
        /// <summary>
        /// Only the existence of this file is tested in this class; IsEnabled, Disarm, SelfHeal and
        /// Guard all do nothing useful without it.
        /// </summary>
        public string MarkerPath { get; private set; }
        public string WantPath { get; private set; }      // 用户期望加速（不受清理影响），供自愈/重装按原意恢复
        /// <summary>
        /// Holds the serialized ConfigBackup record (hashes and metadata), not the user's file
        /// itself; the copy of the file sits next to platform.local.txt with the .esp32fb-backup
        /// suffix.
        /// </summary>
        public string BackupPath { get; private set; }
        public string JournalPath { get; private set; }
        public string ArduinoData { get; private set; }
        /// <summary>
        /// Set only by Detect. Guard reads it without rescanning, so it is null until Detect has
        /// run once and otherwise reflects the most recent scan.
        /// </summary>
        public FbEnv Env { get; private set; }

        public event Action<string> Log;
        /// <summary>
        /// Raises Log only when someone is subscribed; messages are user-facing text.
        /// </summary>
        void L(string s) { if (Log != null) Log(s); }

        /// <summary>
        /// Only computes paths and creates nothing on disk. arduinoData is the folder that holds
        /// packages; its sibling arduino\sketches is where CleanBuildDirs and ReadBuildInfo look
        /// for build folders.
        /// </summary>
        public FastBuild(string arduinoData)
        {
            ArduinoData = arduinoData;
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Esp32FastBuild");
            ToolsDir = Path.Combine(Root, "tools");
            CcacheExe = Path.Combine(ToolsDir, "ccache.exe");
            CcacheDir = Path.Combine(Root, "ccache");
            CcacheConf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ccache", "ccache.conf");
            HistoryPath = Path.Combine(Root, "history.json");
            MarkerPath = Path.Combine(Root, "enabled.json");
            WantPath = Path.Combine(Root, "prefer.json");
            BackupPath = Path.Combine(Root, "config-backup.json");
            JournalPath = Path.Combine(Root, "config-journal.log");
        }

        // ---------------- 环境探测 ----------------

        public FbEnv Detect()
        {
            // Rescans the disk on every call, and IsEnabled, ObjectCacheActive, Enable, Disable,
            // Disarm and SelfHeal each call it, so their decisions always reflect the current
            // install rather than an earlier scan.
            var e = new FbEnv();
            e.Cores = Environment.ProcessorCount;
            e.RamMB = TotalRamMB();

            // IDE 2.x
            var cands = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Arduino IDE\\Arduino IDE.exe"),
                @"C:\Program Files\Arduino IDE\Arduino IDE.exe",
                @"C:\Program Files (x86)\Arduino IDE\Arduino IDE.exe"
            };
            // The first existing candidate wins, in order: per-user install, then Program Files,
            // then Program Files (x86).
            foreach (var c in cands) if (File.Exists(c)) { e.IdeExe = c; break; }
            // IdeOk follows from finding the exe alone; a failure reading its version info leaves
            // IdeVer untouched and does not clear IdeOk.
            if (e.IdeExe.Length > 0)
            {
                e.IdeOk = true;
                try { e.IdeVer = FileVersionInfo.GetVersionInfo(e.IdeExe).ProductVersion ?? ""; } catch { }
            }

            // IDE 自带引擎（只用它自带的那份，不动系统 PATH 里可能存在的其他 arduino-cli）
            if (e.IdeExe.Length > 0)
            {
                // The engine is only looked for relative to the found IDE folder, so a cli on PATH
                // is never picked up and no IDE means no engine.
                var cli = Path.Combine(Path.GetDirectoryName(e.IdeExe), "resources\\app\\lib\\backend\\resources\\arduino-cli.exe");
                if (File.Exists(cli)) e.CliExe = cli;
            }
            if (e.CliExe.Length > 0)
            {
                // CliOk is set before the version query, so a failed or timed-out query only
                // leaves CliVer unset; the regex pulls the VersionString value out of the JSON
                // output.
                e.CliOk = true;
                try
                {
                    var txt = RunCapture(e.CliExe, "version --format json", 8000);
                    var m = Regex.Match(txt, "\"VersionString\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) e.CliVer = m.Groups[1].Value;
                }
                catch { }
            }

            // ESP32 核心（取最新）
            string core = Path.Combine(ArduinoData, "packages", "esp32", "hardware", "esp32");
            if (Directory.Exists(core))
            {
                // Only folder names of exactly three dotted numbers are kept, sorted as Version
                // rather than as text. Example: 3.3.9, 3.3.12 and 3.3.12-rc1 give 3.3.12; rc1 is
                // dropped, and a string sort would have put 3.3.9 first.
                var vs = Directory.GetDirectories(core).Select(Path.GetFileName)
                    .Where(v => Regex.IsMatch(v ?? "", @"^\d+\.\d+\.\d+$"))
                    .OrderByDescending(v => new Version(v)).ToList();
                if (vs.Count > 0)
                {
                    e.CoreVer = vs[0];
                    e.CoreDir = Path.Combine(core, vs[0]);
                    e.PlatformTxt = Path.Combine(e.CoreDir, "platform.txt");
                    e.PlatformLocal = Path.Combine(e.CoreDir, "platform.local.txt");
                    // Only the newest version folder is checked; if it lacks platform.txt, CoreOk
                    // is false even when an older version folder is complete.
                    e.CoreOk = File.Exists(e.PlatformTxt);
                }
            }

            // 本轮只在有限核心上验证过：3.3.12 已实机跑通；3.3.x 系列大概率兼容但未单独跑。
            // 其它主版本（2.x / 4.x）注入方式不同，未验证 —— 为免编出错误固件，直接拒绝并给出提示。
            e.Supported = e.IdeOk && e.CliOk && e.CoreOk;
            // Supported ignores verification, while Verified gates object caching in Enable; a
            // supported but unverified core can still be enabled without the cache.
            e.Verified = e.CoreOk && IsVerifiedCore(e.CoreVer);
            if (e.CoreOk)
            {
                if (e.CoreVer == "3.3.12") e.VerifyNote = "核心 " + e.CoreVer + " 为本机实测通过版本";
                else if (e.CoreVer.StartsWith("3.3.")) e.VerifyNote = "核心 " + e.CoreVer + " 属实测系列（3.3.x），未单独实测";
                else e.VerifyNote = "核心 " + e.CoreVer + " 不在实测范围（实测版本 3.3.12）";
            }

            // The first failing check decides the verdict, in order IDE, engine, core, then
            // verification.
            if (!e.IdeOk) e.Verdict = "未检测到 Arduino IDE 2.x，加速不可用";
            else if (!e.CliOk) e.Verdict = "未找到 IDE 内置的编译引擎，加速不可用";
            else if (!e.CoreOk) e.Verdict = "未检测到 ESP32 开发板包，加速不可用";
            else if (!e.Verified) e.Verdict = e.VerifyNote + " —— 为免编出错误固件，已跳过深度加速，Arduino 照常原生编译";
            else e.Verdict = "环境匹配：" + e.VerifyNote;

            // Cached for Guard, which runs on the timer and deliberately avoids a full rescan.
            Env = e;
            return e;
        }

        /// <summary>只有在这些核心版本上验证过的，才允许写入编译挂钩。</summary>
        public static bool IsVerifiedCore(string ver)
        {
            // Null or empty means no core was found, which is never verified.
            if (string.IsNullOrEmpty(ver)) return false;
            if (ver == "3.3.12") return true;
            // This also covers 3.3.12, so the result is true for any version text starting with
            // 3.3 and a dot; 3.30.1 is false because the character after 3.3 is a digit, not a
            // dot.
            if (ver.StartsWith("3.3.")) return true;   // 3.3.x 系列（未单独实机跑通）
            return false;
        }

        /// <summary>
        /// True when the marker exists and a core is present; it does not check whether the hook
        /// file or ccache.exe is there.
        /// </summary>
        public bool IsEnabled()
        {
            if (!File.Exists(MarkerPath)) return false;
            var e = Detect();
            return e.CoreOk;
        }

        // ---------------- 启用 / 关闭 ----------------

        public bool ObjectCacheActive()
        {
            // True only when the hook file exists, carries this tool's tag on its first line, and
            // ccache.exe is in place.
            var e = Detect();
            if (!e.CoreOk) return false;
            return File.Exists(e.PlatformLocal) && IsOurFile(e.PlatformLocal) && File.Exists(CcacheExe);
        }

        /// <summary>
        /// Ownership is decided solely by the tag on the first line that BuildLocalTxt writes,
        /// matched case-insensitively. An unreadable file counts as not ours, so errors lead to
        /// keeping a file rather than deleting it.
        /// </summary>
        bool IsOurFile(string path)
        {
            try
            {
                using (var r = new StreamReader(path, Encoding.UTF8))
                {
                    var first = r.ReadLine() ?? "";
                    return first.IndexOf("ESP32 FastBuild", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Shorthand that enables without object caching and stores the preference.
        /// </summary>
        public void Enable(bool tuneCoreCache, Action<string> progress)
        {
            Enable(tuneCoreCache, false, progress, true);
        }

        /// <summary>
        /// Order matters. ccache is extracted and configured before the hook is written, so the
        /// hook never points at a missing exe. The backup is taken before the overwrite, and its
        /// record is saved only after the written hook's hash is known, which Disable later
        /// compares against.
        /// </summary>
        public void Enable(bool tuneCoreCache, bool objectCache, Action<string> progress, bool persist)
        {
            var e = Detect();
            if (!e.CoreOk) throw new Exception("未检测到 ESP32 开发板包，无法开启");
            if (!File.Exists(e.PlatformTxt)) throw new Exception("找不到 platform.txt：" + e.PlatformTxt);
            // Only object caching is refused on an unverified core; enabling without the cache
            // still proceeds.
            if (objectCache && !e.Verified)
                throw new Exception(e.VerifyNote + "。\n\n为避免用未经验证的编译规则编出错误固件，本版本跳过深度加速；Arduino 原生编译不受影响，仍可正常使用。");

            Directory.CreateDirectory(Root);

            if (objectCache)
            {
                Directory.CreateDirectory(ToolsDir);
                Directory.CreateDirectory(CcacheDir);
                if (progress != null) progress("正在准备缓存组件…");
                // Throws when the embedded archive is missing or no ccache.exe results, before any
                // hook is written.
                ExtractCcache();
                WriteCcacheConf(tuneCoreCache);

                if (progress != null) progress("正在写入编译挂钩…");
                var bk = TakeBackup(e);                                                   // 先留下原貌
                AtomicWrite(e.PlatformLocal, BuildLocalTxt(e.PlatformTxt), new UTF8Encoding(false));   // 写挂钩
                bk.WrittenSha256 = Sha256(e.PlatformLocal);                               // 记下“它应有的样子”
                SaveBackup(bk);
                Journal("enable core=" + e.CoreVer + " hook=" + e.PlatformLocal + " sha=" + bk.WrittenSha256 + " originalSha=" + (bk.OriginalSha256 ?? "-"));
            }
            else
            {
                // 没要求接管对象缓存：万一以前留着挂钩，就地撤掉（只认自己写的，不碰用户原有文件）
                if (File.Exists(e.PlatformLocal) && IsOurFile(e.PlatformLocal))
                {
                    // Only a tagged hook is removed here, after which any backed-up user file is
                    // put back.
                    File.Delete(e.PlatformLocal);
                    Journal("enable(no-cache) removed stale hook");
                    RestoreUserLocal(e.PlatformLocal);
                }
            }

            // The contents are informational; this class only ever tests whether the marker
            // exists. It is overwritten on every enable.
            var marker = new Dictionary<string, object>
            {
                { "enabledAt", DateTime.Now.ToString("s") },
                { "coreVersion", e.CoreVer },
                { "coreDir", e.CoreDir },
                { "ccache", CcacheExe },
                { "tuneCoreCache", tuneCoreCache },
                { "objectCache", objectCache }
            };
            File.WriteAllText(MarkerPath, new JavaScriptSerializer().Serialize(marker), new UTF8Encoding(false));

            // 期望状态记录在独立文件里：删掉 ccache 或 platform.local.txt（比如清理构建目录）
            // 不会把这个记录一起删掉，所以形态切换和拆掉卸载包后都能按用户原意恢复。
            if (persist) try
            {
                // Written only when persist is set. Errors are swallowed, so enabling still
                // succeeds if the preference cannot be stored.
                var want = new Dictionary<string, object>
                {
                    { "want", true },
                    { "objectCache", objectCache },
                    { "tuneCoreCache", tuneCoreCache },
                    { "at", DateTime.Now.ToString("s") }
                };
                File.WriteAllText(WantPath, new JavaScriptSerializer().Serialize(want), new UTF8Encoding(false));
            } catch { }

            L(objectCache ? ("已开启性能模式（含对象缓存）：" + e.PlatformLocal) : "已开启性能模式");
            if (objectCache) L("对象缓存目录：" + CcacheDir);
            // The yaml change is only made when requested and is undone only by
            // RestoreOriginalEnvironment, not by Disable.
            if (tuneCoreCache) { TuneCliYaml(true); L("已调大核心缓存保留（重启 Arduino IDE 后生效）"); }
        }

        /// <summary>关闭编译加速，恢复 Arduino 原生编译。keepCache=true 时不删对象缓存（下次打开更快）。</summary>
        public void Disable(bool keepCache)
        {
            // Also drops the stored preference, unlike the two-argument form with keepPreference
            // set.
            Disable(keepCache, false);
        }

        /// <summary>keepPreference=true 时保留“用户期望加速”记录 —— 换形态（去掉对象缓存）或卸载包时用，
        /// 确保拆掉非核心安装件后还能按原意恢复。</summary>
        public void Disable(bool keepCache, bool keepPreference)
        {
            // LoadBackup yields null when the record is missing or unreadable, which the hash
            // check below treats as permission to delete.
            var e = Detect();
            var bk = LoadBackup();

            if (e.CoreOk)
            {
                string local = e.PlatformLocal;

                bool localExists = File.Exists(local);
                bool ours = localExists && IsOurFile(local);

                // 绝不误删用户的 platform.local.txt
                if (localExists && ours)
                {
                    string sha = Sha256(local);
                    // A tagged hook is deleted when no written hash was recorded or the current
                    // hash matches it. Sha256 returns an empty string on read failure, which never
                    // equals a recorded hash, so an unreadable hook is kept.
                    if (bk != null && !string.IsNullOrEmpty(bk.WrittenSha256) && !string.Equals(sha, bk.WrittenSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // 文件被外部改过（比如用户自己新加了别的优化）—— 不删
                        L("platform.local.txt 已被外部修改，已保留你的版本（未删除、未覆盖）");
                        Journal("disable: hook modified externally, kept. cur=" + sha);
                    }
                    else
                    {
                        File.Delete(local);
                        L("已移除 " + local);
                        Journal("disable: hook removed");
                    }
                }
                else if (localExists && !ours)
                {
                    L("platform.local.txt 不是本工具写入的，已原样保留");
                    Journal("disable: hook not ours, kept");
                }

                // 还原工具出生前那一刻的旧文件（它装之前用户自己留下的，比如另一个优化工具）
                RestoreUserLocal(local);
            }

            // Runs even when no core is found, so the marker never outlives a disable.
            try { if (File.Exists(MarkerPath)) File.Delete(MarkerPath); } catch { }
            if (!keepPreference) try { if (File.Exists(WantPath)) File.Delete(WantPath); } catch { }
            // Deletes the object cache and the generated config, then moves back the config saved
            // by WriteCcacheConf. The delete must come first because File.Move fails when the
            // target exists.
            if (!keepCache)
            {
                try { if (Directory.Exists(CcacheDir)) Directory.Delete(CcacheDir, true); } catch { }
                try { if (File.Exists(CcacheConf)) File.Delete(CcacheConf); } catch { }
                try { if (File.Exists(CcacheConf + ".esp32fb-backup")) File.Move(CcacheConf + ".esp32fb-backup", CcacheConf); } catch { }
            }
            L("已关闭编译加速，Arduino 恢复原生编译");
        }

        /// <summary>删除特殊文件，恢复软件使用之前的环境。</summary>
        public void RestoreOriginalEnvironment()
        {
            // Disable runs first so that RestoreUserLocal can still load the backup record for its
            // hash check; deleting BackupPath first would make it restore an unchecked backup. The
            // yaml is then restored and the record removed.
            Disable(false, false);
            TuneCliYaml(false);
            try { if (File.Exists(BackupPath)) File.Delete(BackupPath); } catch { }
            Journal("restore-original: done");
            L("已还原到加速前的原始环境");
        }

        /// <summary>用户当初开过加速（即使后来因形态切换/文件被清而暂时撤掉，本意也是开的）</summary>
        public bool WantsAcceleration()
        {
            // Only the file's existence counts; its contents are read by WantsObjectCache.
            return File.Exists(WantPath);
        }

        /// <summary>打开加速时期望的形态；读不到就按不含对象缓存处理</summary>
        public bool WantsObjectCache()
        {
            try
            {
                if (!File.Exists(WantPath)) return false;
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(WantPath, Encoding.UTF8));
                object o;
                // A missing key, a null value or any read or parse error all give false.
                return d.TryGetValue("objectCache", out o) && o != null && Convert.ToBoolean(o);
            }
            catch { return false; }
        }

        /// <summary>撤除编译挂钩并删除标记，保留用户期望（软件退出时用）。
        /// Arduino 是外部进程，只要编译发生在软件后台监控期间就会走到挂钩；
        /// 软件一退出就把挂钩摘掉，保证“关闭后不注入”。</summary>
        public void Disarm()
        {
            // Called on exit. Without a marker nothing is touched. Otherwise a tagged hook is
            // removed and the user's file restored, the marker is deleted even if no hook was
            // found, and the preference and cache stay. All errors are swallowed so shutdown is
            // never blocked.
            try
            {
                if (!File.Exists(MarkerPath)) return;      // 没开过：不动文件
                var e = Detect();
                if (e.CoreOk && File.Exists(e.PlatformLocal) && IsOurFile(e.PlatformLocal))
                {
                    File.Delete(e.PlatformLocal);
                    L("程序退出：已撤除编译挂钩，Arduino 恢复原生编译");
                    Journal("disarm: hook removed on exit");
                    RestoreUserLocal(e.PlatformLocal);
                }
                File.Delete(MarkerPath);
            }
            catch { }
        }

        /// <summary>启动时自愈：核心没了就清掉标记；挂钩在但缓存组件不在就撤掉挂钩。</summary>
        public void SelfHeal()
        {
            // Without a marker, nothing is done and no scan runs.
            if (!File.Exists(MarkerPath)) return;
            var e = Detect();
            // With no core left, only the marker is cleared; the preference file survives.
            if (!e.CoreOk)
            {
                // 核心没了，清掉标记
                try { File.Delete(MarkerPath); } catch { }
                return;
            }
            // A hook whose ccache.exe is gone would break every compile, so it is removed while
            // the marker and cache stay.
            if (File.Exists(e.PlatformLocal) && IsOurFile(e.PlatformLocal) && !File.Exists(CcacheExe))
            {
                // 挂钩在但组件不在 → IDE 会编译失败。撤掉挂钩（缓存/标记保留，可恢复）
                try { File.Delete(e.PlatformLocal); L("对象缓存组件缺失，已自动撤除挂钩（其余功能保留），Arduino 不会编译失败"); RestoreUserLocal(e.PlatformLocal); } catch { }
            }
        }

        // ---------------- 可还原性：备份 / 哈希 / 日志 / 原子写 ----------------

        ConfigBackup TakeBackup(FbEnv e)
        {
            // The record always names the live path and the suffixed backup path; Existed and the
            // original fields are filled only when a file is present.
            var b = new ConfigBackup {
                Path = e.PlatformLocal,
                BackupFile = e.PlatformLocal + ".esp32fb-backup",
                Time = DateTime.Now.ToString("s"),
                CoreVersion = e.CoreVer
            };
            string backup = b.BackupFile;

            if (File.Exists(e.PlatformLocal))
            {
                b.Existed = true;
                var fi = new FileInfo(e.PlatformLocal);
                b.OriginalSize = fi.Length;
                b.OriginalMTime = fi.LastWriteTime.ToString("s");
                // On a repeat enable the live file is our own hook, so the original hash is taken
                // from the backup made the first time and the backup is not touched. Example: user
                // file A, first enable copies A and hashes A; the second enable hashes the same
                // copy again.
                if (IsOurFile(e.PlatformLocal) && File.Exists(backup))
                {
                    // 再次开启：原貌还是第一次留下的那份（我们自己的文件哪怕字节一样也不算“用户原有”）
                    b.OriginalSha256 = Sha256(backup);
                }
                else if (!IsOurFile(e.PlatformLocal))
                {
                    // A foreign file is copied over any older backup and hashed. A tagged file
                    // with no backup leaves OriginalSha256 unset, meaning there was no user file
                    // to restore.
                    File.Copy(e.PlatformLocal, backup, true);
                    b.OriginalSha256 = Sha256(e.PlatformLocal);
                }
            }
            return b;
        }

        /// <summary>挂钩撤掉后放回用户原有的 platform.local.txt（Disable、Disarm、自愈与守护共用）</summary>
        void RestoreUserLocal(string local)
        {
            // Acts only when the live file is absent and a backup exists, so it never overwrites a
            // file placed there in the meantime.
            string backup = local + ".esp32fb-backup";
            if (!File.Exists(local) && File.Exists(backup))
            {
                var bk = LoadBackup();
                string bsha = Sha256(backup);
                // The backup is restored when there is no record, no recorded hash, or the hashes
                // match. On a mismatch the backup stays where it is for the user to inspect.
                if (bk == null || string.IsNullOrEmpty(bk.OriginalSha256) || string.Equals(bsha, bk.OriginalSha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(backup, local, true);
                    File.Delete(backup);
                    L("已还原原有 platform.local.txt");
                    Journal("disable: original restored sha=" + bsha);
                }
                else
                {
                    L("备份文件校验不一致，未自动还原（备份保留：" + backup + "）");
                    Journal("disable: backup sha mismatch, not restored");
                }
            }
        }

        /// <summary>
        /// Failure is logged, not thrown, so Enable carries on; a later Disable then finds no
        /// written hash and deletes any tagged hook.
        /// </summary>
        void SaveBackup(ConfigBackup bk)
        {
            try
            {
                Directory.CreateDirectory(Root);
                AtomicWrite(BackupPath, new JavaScriptSerializer().Serialize(bk), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                L("备份记录写入失败：" + ex.Message);
            }
        }

        public ConfigBackup LoadBackup()
        {
            try
            {
                if (!File.Exists(BackupPath)) return null;
                return new JavaScriptSerializer().Deserialize<ConfigBackup>(File.ReadAllText(BackupPath, Encoding.UTF8));
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, or an empty string on any error.
        /// FileShare.ReadWrite lets it hash a file another process still has open; callers compare
        /// hashes with OrdinalIgnoreCase.
        /// </summary>
        public static string Sha256(string path)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var h = sha.ComputeHash(fs);
                    var sb = new StringBuilder(h.Length * 2);
                    foreach (var b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>先写临时文件，再原子替换 —— Arduino 正在读配置时不会读到半截内容。</summary>
        public static void AtomicWrite(string path, string text, Encoding enc)
        {
            // The temporary file has a fixed name beside the target. An existing target is swapped
            // in with File.Replace and no backup. If that fails, Move also fails because the
            // target exists, so the fallback copy overwrites the target in place. A missing target
            // is simply moved into place.
            string tmp = path + ".esp32fb-tmp";
            File.WriteAllText(tmp, text, enc ?? new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, null); return; }
                catch { /* 目标被占用时退回普通替换 */ }
            }
            try { File.Move(tmp, path); }
            catch
            {
                File.Copy(tmp, path, true);
                try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>改动日志（只追加）。失败路径也记，方便用户贴给作者。</summary>
        public void Journal(string line)
        {
            // Appends one timestamped line per call and swallows errors, so logging never
            // interrupts the operation being logged.
            try
            {
                Directory.CreateDirectory(Root);
                File.AppendAllText(JournalPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        // ---------------- 挂钩守护（运行期自动 回退） ----------------

        DateTime _lastGuard = DateTime.MinValue;

        /// <summary>监控期间定期调用：挂钩在 + 组件不在 → 立刻撤掉挂钩（编译绝不失败）。</summary>
        public void Guard()
        {
            // Uses the cached Env instead of Detect to stay cheap on the timer thread, so it does
            // nothing until Detect has run. The marker stays, so a later Enable can rearm the
            // hook.
            try
            {
                if (!File.Exists(MarkerPath)) return;
                var e = Env; if (e == null || !e.CoreOk) return;
                if (!File.Exists(e.PlatformLocal) || !IsOurFile(e.PlatformLocal)) return;
                if (File.Exists(CcacheExe)) return;                       // 一切正常
                File.Delete(e.PlatformLocal);
                L("检测到加速组件缺失，已自动撤除编译挂钩 —— Arduino 恢复正常编译");
                Journal("guard: ccache missing, hook removed");
                RestoreUserLocal(e.PlatformLocal);
            }
            catch { }
        }

        // ---------------- 缓存组件 / 配置 ----------------

        void ExtractCcache()
        {
            // Reads the embedded resource named ccache.zip. Each entry is written to ToolsDir
            // under its bare file name, so folder structure inside the archive is flattened.
            using (var s = typeof(FastBuild).Assembly.GetManifestResourceStream("ccache.zip"))
            {
                if (s == null) throw new Exception("加速组件缺失（ccache.zip 未内嵌）");
                using (var z = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    foreach (var ent in z.Entries)
                    {
                        string dest = Path.Combine(ToolsDir, Path.GetFileName(ent.FullName));
                        // size check so re-runs are quick
                        if (!File.Exists(dest) || new FileInfo(dest).Length != ent.Length)
                        {
                            using (var src = ent.Open())
                            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                                src.CopyTo(fs);
                        }
                    }
                }
            }
            if (!File.Exists(CcacheExe)) throw new Exception("加速组件释放失败");
        }

        /// <summary>
        /// Overwrites the config on each call, but copies a pre-existing one aside only when no
        /// copy exists yet, so a later call never replaces the user's original with our generated
        /// file.
        /// </summary>
        void WriteCcacheConf(bool bigCache)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CcacheConf));
            string backup = CcacheConf + ".esp32fb-backup";
            if (File.Exists(CcacheConf) && !File.Exists(backup))
                File.Copy(CcacheConf, backup, true);

            var sb = new StringBuilder();
            sb.AppendLine("# 由 ESP32-开发辅助工具 生成（编译加速）");
            // Backslashes are turned into forward slashes for the config's path value; bigCache
            // chooses 8 GB over 5 GB as max_size.
            sb.AppendLine("cache_dir = " + CcacheDir.Replace('\\', '/'));
            sb.AppendLine("depend_mode = true");
            sb.AppendLine("max_size = " + (bigCache ? "8.0G" : "5.0G"));
            sb.AppendLine("compression = true");
            sb.AppendLine("compression_level = 1");
            File.WriteAllText(CcacheConf, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Emits two header lines, the first carrying the tag IsOurFile looks for, then one
        /// override per matching recipe; every other setting is left to platform.txt.
        /// </summary>
        string BuildLocalTxt(string platformTxt)
        {
            // 只改三条“编译单个文件”的规则，其余都不动
            string[] keys = { "recipe.c.o.pattern", "recipe.cpp.o.pattern", "recipe.S.o.pattern" };
            var outSb = new StringBuilder();
            outSb.AppendLine("# ESP32 FastBuild injection - delete this file to restore native build");
            outSb.AppendLine("# generated " + DateTime.Now.ToString("s"));

            var lines = File.ReadAllLines(platformTxt, Encoding.UTF8);
            foreach (var line in lines)
            {
                foreach (var key in keys)
                {
                    // A line matches only when it begins exactly with the key and an equals sign,
                    // so indented lines or spaces before the equals sign are not matched;
                    // duplicate matching lines are each emitted.
                    if (line.StartsWith(key + "=", StringComparison.Ordinal))
                    {
                        string recipe = line.Substring(key.Length + 1).Trim();
                        if (!recipe.StartsWith("\"")) break;           // 异常格式：跳过这一条
                        // The ccache path is placed as a quoted program in front of the original
                        // quoted recipe. Example: recipe.c.o.pattern="{compiler}" -c x becomes
                        // recipe.c.o.pattern="...\tools\ccache.exe" "{compiler}" -c x.
                        outSb.AppendLine(key + "=\"" + CcacheExe + "\" " + recipe);
                        break;
                    }
                }
            }
            return outSb.ToString();
        }

        // ---------------- 缓存状态 / 清理 ----------------

        public FbStats Stats()
        {
            // Starts from a 5 GB limit expressed in MB and returns zero counts when ccache.exe is
            // absent or fails to run.
            var s = new FbStats();
            s.MaxMB = 5 * 1024;
            if (!File.Exists(CcacheExe)) return s;
            string txt;
            try { txt = RunCapture(CcacheExe, "-s", 8000); } catch { return s; }

            // Only the first number after Hits and after Misses is taken from the ccache -s text.
            var hm = Regex.Match(txt, @"Hits:\s+(\d+)\s*/\s*(\d+)");
            if (hm.Success) s.Hits = long.Parse(hm.Groups[1].Value);
            var mm = Regex.Match(txt, @"Misses:\s+(\d+)\s*/\s*(\d+)");
            if (mm.Success) s.Misses = long.Parse(mm.Groups[1].Value);
            // Example: Cache size (GB): 1.25 / 5.00 gives CacheMB 1280 and MaxMB 5120. Without
            // that line, the cache folder is measured on disk instead.
            var sm = Regex.Match(txt, @"Cache size \(GB\):\s*([\d.]+)\s*/\s*([\d.]+)");
            if (sm.Success)
            {
                double used; if (double.TryParse(sm.Groups[1].Value, out used)) s.CacheMB = (long)(used * 1024);
                double max; if (double.TryParse(sm.Groups[2].Value, out max)) s.MaxMB = (long)(max * 1024);
            }
            else
            {
                s.CacheMB = DirSizeMB(CcacheDir);
            }
            return s;
        }

        /// <summary>
        /// Sums every file under the folder, skips unreadable files, and truncates to whole MB; a
        /// missing folder or an error gives 0.
        /// </summary>
        long DirSizeMB(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0;
                long sum = 0;
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { sum += new FileInfo(f).Length; } catch { }
                }
                return sum / 1048576;
            }
            catch { return 0; }
        }

        public void ClearCache()
        {
            // ccache -C empties the cache, then -z zeroes the counters so the hit rate restarts.
            // Errors are ignored and the message is logged regardless.
            try { if (File.Exists(CcacheExe)) RunCapture(CcacheExe, "-C", 60000); } catch { }       // 逐条清、可跨设备
            try { if (File.Exists(CcacheExe)) RunCapture(CcacheExe, "-z", 15000); } catch { }      // 命中率一起清零（否则显示累计值）
            L("对象缓存已清空");
        }

        /// <summary>清理久未使用的构建目录（sketches 下以构建路径命名的子目录）</summary>
        public long CleanBuildDirs(int olderThanDays, out int count)
        {
            // Returns bytes freed and the folder count; a folder whose delete fails is counted in
            // neither.
            count = 0;
            long freed = 0;
            string root = Path.Combine(ArduinoData, "..", "arduino", "sketches");
            root = Path.GetFullPath(root);
            if (!Directory.Exists(root)) return 0;
            // Example: olderThanDays 7 keeps any folder whose own last-write time falls within the
            // past seven days; older folders are sized and then deleted.
            var cutoff = DateTime.Now.AddDays(-olderThanDays);
            foreach (var d in Directory.GetDirectories(root))
            {
                try
                {
                    if (Directory.GetLastWriteTime(d) > cutoff) continue;
                    long sz = 0;
                    foreach (var f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    { try { sz += new FileInfo(f).Length; } catch { } }
                    Directory.Delete(d, true);
                    count++; freed += sz;
                }
                catch { }
            }
            L("已清理 " + count + " 个陈旧构建目录，释放 " + (freed / 1048576) + " MB");
            return freed;
        }

        // ---------------- 核心缓存（arduino-cli 自身的构建缓存） ----------------

        public void TuneCliYaml(bool on)
        {
            // Does nothing if the IDE's arduino-cli.yaml does not exist. Failures are logged, not
            // thrown.
            string yaml = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".arduinoIDE", "arduino-cli.yaml");
            if (!File.Exists(yaml)) return;
            string backup = yaml + ".esp32fb-backup";
            try
            {
                if (on)
                {
                    // The backup is made only once, and before the build_cache check, so a yaml
                    // that already had the section is still saved and later restored unchanged.
                    if (!File.Exists(backup)) File.Copy(yaml, backup, true);
                    string txt = File.ReadAllText(yaml, Encoding.UTF8);
                    if (txt.IndexOf("build_cache:", StringComparison.Ordinal) >= 0) return;   // 已经有了
                    txt = txt.TrimEnd() + Environment.NewLine
                        + "build_cache:" + Environment.NewLine
                        + "    compilations_before_purge: 80" + Environment.NewLine
                        + "    ttl: 8760h0m0s" + Environment.NewLine;
                    File.WriteAllText(yaml, txt, new UTF8Encoding(false));
                }
                else
                {
                    // Restores and removes the backup; with no backup the yaml is left as it is.
                    if (File.Exists(backup)) { File.Copy(backup, yaml, true); File.Delete(backup); }
                }
            }
            catch (Exception ex) { L("核心缓存调优失败：" + ex.Message); }
        }

        // ---------------- 历史 ----------------

        public List<BuildRecord> LoadHistory()
        {
            // A missing or unreadable file, or a null result, all give an empty list.
            try
            {
                if (!File.Exists(HistoryPath)) return new List<BuildRecord>();
                string txt = File.ReadAllText(HistoryPath, Encoding.UTF8);
                var js = new JavaScriptSerializer();
                return js.Deserialize<List<BuildRecord>>(txt) ?? new List<BuildRecord>();
            }
            catch { return new List<BuildRecord>(); }
        }

        public void SaveHistory(List<BuildRecord> list)
        {
            try
            {
                Directory.CreateDirectory(Root);
                // Keeps the first 30 entries in list order; the trim rebinds the local variable,
                // so the caller's list keeps its length.
                if (list.Count > 30) list = list.GetRange(0, 30);
                File.WriteAllText(HistoryPath, new JavaScriptSerializer().Serialize(list), new UTF8Encoding(false));
            }
            catch { }
        }

        // ---------------- 资源监控与构建会话识别 ----------------

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Declared as a class so the marshaller passes it by reference with [In, Out]; dwLength
        /// must be set to the structure size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            public uint dwLength; public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
            public MEMORYSTATUSEX() { }
        }

        /// <summary>
        /// Returns total physical memory in whole MB, or 0 when the call fails.
        /// </summary>
        public static long TotalRamMB()
        {
            try
            {
                var m = new MEMORYSTATUSEX();
                m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(m)) return (long)(m.ullTotalPhys / 1048576UL);
            }
            catch { }
            return 0;
        }

        public static string RunCapture(string exe, string args, int timeoutMs)
        {
            // Returns stdout followed by stderr as one string. A missing exe makes Process.Start
            // throw, which every caller catches.
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                // 同时读两路必须各开线程，否则子进程向 stdout 写满时它自己写不进、自己等不到退出
                var so = new StringBuilder();
                var t1 = new Thread(() => { try { so.Append(p.StandardOutput.ReadToEnd()); } catch { } });
                t1.IsBackground = true; t1.Start();
                string se = "";
                var t2 = new Thread(() => { try { se = p.StandardError.ReadToEnd(); } catch { } });
                t2.IsBackground = true; t2.Start();
                // On timeout the process is killed and each reader gets up to 1.5 s to finish, so
                // the text may be partial.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                t1.Join(1500); t2.Join(1500);
                return so.ToString() + se;
            }
        }

        // ============================================================
        //  实时监控（定时器周期调用）
        // ============================================================

        readonly object _lock = new object();
        /// <summary>
        /// Filled by ReadBuildInfo when a build starts, then copied into every sample and into the
        /// finished record.
        /// </summary>
        string _lastSketch = "";
        string _lastFqbn = "";
        /// <summary>
        /// A System.Threading.Timer, so Tick, Sampled and BuildFinished run on thread-pool threads
        /// under _lock; subscribers must marshal to a UI thread themselves.
        /// </summary>
        Timer _timer;

        public event Action<LiveSample> Sampled;
        public event Action<BuildRecord> BuildFinished;
        LiveSample _last = new LiveSample();

        // ---- 系统总 CPU（任务管理器同款） ----
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

        /// <summary>
        /// Cumulative counters from the previous call; all zero means the baseline has not been
        /// taken yet.
        /// </summary>
        ulong _prevIdle, _prevKernel, _prevUser;
        /// <summary>
        /// Kernel time includes idle time, so busy equals (kernel + user − idle) over (kernel +
        /// user). Example: dk 800, du 200, di 600 gives 40%. The first call only stores the
        /// baseline and returns 0.
        /// </summary>
        double SystemCpu()
        {
            ulong idle, kernel, user;
            if (!GetSystemTimes(out idle, out kernel, out user)) return 0;
            if (_prevKernel == 0 && _prevUser == 0) { _prevIdle = idle; _prevKernel = kernel; _prevUser = user; return 0; }
            ulong di = idle - _prevIdle, dk = kernel - _prevKernel, du = user - _prevUser;
            _prevIdle = idle; _prevKernel = kernel; _prevUser = user;
            ulong total = dk + du;                       // 内核时间已含空闲
            if (total == 0) return 0;
            double busy = (double)(total - di) / total * 100.0;
            if (busy < 0) busy = 0; if (busy > 100) busy = 100;
            return busy;
        }

        // ---- 进程 CPU：本轮与上一轮差值 ----
        DateTime _lastTick = DateTime.MinValue;
        /// <summary>
        /// Maps process id to cumulative CPU seconds seen on the previous tick, and is rebuilt with
        /// only the processes tracked this tick.
        /// </summary>
        Dictionary<int, double> _cpuMap = new Dictionary<int, double>();

        /// <summary>
        /// The first tick comes after 200 ms; a second call while running is ignored.
        /// </summary>
        public void StartMonitor(int intervalMs = 700)
        {
            if (_timer != null) return;
            _timer = new Timer(Tick, null, 200, intervalMs);
        }

        public void StopMonitor()
        {
            // Dispose does not wait for a tick already in progress.
            if (_timer != null) { _timer.Dispose(); _timer = null; }
        }

        void Tick(object state)
        {
            try
            {
                // Ticks can overlap when one runs long, such as while ccache -s runs, so the lock
                // serializes them and all the monitor state below.
                lock (_lock)
                {
                    // 监控期间兜底：ccache 组件被删时立刻撤掉挂钩，编译绝不会因此失败
                    if ((DateTime.Now - _lastGuard).TotalSeconds > 2)
                    {
                        _lastGuard = DateTime.Now;
                        Guard();
                    }

                    var sample = new LiveSample();
                    sample.SysCpu = SystemCpu();

                    DateTime now = DateTime.Now;
                    // The first tick assumes 0.7 s; later ticks use real elapsed time with a 0.2 s
                    // floor so a burst of close ticks cannot inflate the percentage.
                    double dt = (_lastTick == DateTime.MinValue) ? 0.7 : Math.Max(0.2, (now - _lastTick).TotalSeconds);
                    _lastTick = now;

                    var newMap = new Dictionary<int, double>();
                    double dSum = 0;
                    long mem = 0;
                    double cliDelta = 0;

                    foreach (var p in Process.GetProcesses())
                    {
                        try
                        {
                            string n = p.ProcessName.ToLowerInvariant();
                            bool tracked = false;
                            if (n == "cc1plus" || n == "cc1") { sample.Compilers++; tracked = true; }
                            else if (n.StartsWith("xtensa-") && n.EndsWith("-g++")) { sample.Compilers++; tracked = true; }
                            else if (n.StartsWith("xtensa-") && n.EndsWith("-ld")) { sample.Linkers++; tracked = true; }
                            else if (n == "ld") { sample.Linkers++; tracked = true; }
                            else if (n == "esptool" || n == "esptool_py") { sample.Esptool++; tracked = true; }
                            else if (n == "ccache") { sample.Ccache++; tracked = true; }
                            else if (n == "arduino-cli") { sample.Cli++; tracked = true; }

                            if (tracked)
                            {
                                double cur = p.TotalProcessorTime.TotalSeconds;
                                newMap[p.Id] = cur;
                                double prev;
                                // A process seen for the first time adds no delta; the cur >= prev
                                // check skips a reused id whose counter went backwards.
                                if (_cpuMap.TryGetValue(p.Id, out prev) && cur >= prev)
                                {
                                    double dd = cur - prev;
                                    dSum += dd;
                                    if (n == "arduino-cli") cliDelta += dd;   // 引擎自身 CPU = 包扫描/缓存比较的耗时
                                }
                                mem += p.WorkingSet64;
                            }
                        }
                        catch { }
                        finally { try { p.Dispose(); } catch { } }
                    }
                    _cpuMap = newMap;

                    int cores = Math.Max(1, Environment.ProcessorCount);
                    // Normalizes to whole-machine percent. Example: 4 cores, dt 0.7 s, 1.4 s of
                    // CPU gives 1.4 / 0.7 / 4 × 100 = 50%, capped at 100.
                    sample.ProcCpu = Math.Max(0, dSum) / dt / cores * 100.0;
                    if (sample.ProcCpu > 100) sample.ProcCpu = 100;
                    sample.MemMB = mem / 1048576;

                    // Measured in cores. Example: 0.14 s of cli CPU over 0.7 s is 0.2 cores, above
                    // the 0.15 threshold, so the tick counts as busy.
                    double cliCpu = (cliDelta) / dt;          // 引擎自身占用
                    bool workers = (sample.Compilers + sample.Linkers + sample.Esptool + sample.Ccache) > 0;
                    // gcc / ld / esptool / ccache 是明确的“正在编译”信号；
                    // cli 只在自身占用超过 0.15 核时才算。
                    // 光有 cli 进程在也可能只是守护进程待机，不能单凭进程名就判定为“正在编译”。
                    bool busy = workers || cliCpu > 0.15;

                    // A build starts on the first busy tick. Peaks are reset and ccache counters
                    // snapshotted for later deltas; Stats runs ccache -s synchronously, so this
                    // tick can take up to its 8 s timeout.
                    if (busy && !_building)
                    {
                        _building = true;
                        _start = DateTime.Now;
                        _peakProcs = 0;
                        _peakCpu = 0;
                        var stats = Stats();
                        _hits0 = stats.Hits;
                        _misses0 = stats.Misses;
                        ReadBuildInfo();
                    }
                    if (busy) _lastActivity = DateTime.Now;

                    if (_building)
                    {
                        sample.Building = true;
                        sample.Elapsed = (DateTime.Now - _start).TotalSeconds;
                        int pc = sample.Compilers + sample.Linkers + sample.Esptool + sample.Ccache;
                        if (pc > _peakProcs) _peakProcs = pc;
                        if (sample.ProcCpu > _peakCpu) _peakCpu = sample.ProcCpu;

                        // Phase priority is compile, then link, then firmware packing, and
                        // otherwise scanning.
                        if (sample.Compilers > 0 || sample.Ccache > 0) sample.Phase = "编译";
                        else if (sample.Linkers > 0) sample.Phase = "链接";
                        else if (sample.Esptool > 0) sample.Phase = "打包固件";
                        else sample.Phase = "库扫描 / 预处理";

                        // 结束判定：进程消失后继续采样 4 秒确认不再出现，
                        // 期间仍有新进程冒出就不收尾，避免分段编译被误判为两次
                        if (!busy)
                        {
                            // Duration is measured to the last busy tick, so the 4 s quiet tail is
                            // excluded. Example: start 10:00:00, last activity 10:00:30.5, giving
                            // 30.5 s.
                            if ((DateTime.Now - _lastActivity).TotalSeconds > 4)
                            {
                                _building = false;
                                var rec = new BuildRecord
                                {
                                    Time = _start.ToString("MM-dd HH:mm"),
                                    Seconds = Math.Round((_lastActivity - _start).TotalSeconds, 1),
                                    Fqbn = _lastFqbn, Sketch = _lastSketch,
                                    PeakCpu = Math.Round(_peakCpu, 0),
                                    PeakProcs = _peakProcs
                                };

                                var stats = Stats();
                                // Deltas are clamped at zero, since counters zeroed mid-build
                                // (ClearCache) would otherwise go negative.
                                rec.Hits = Math.Max(0, stats.Hits - _hits0);
                                rec.Misses = Math.Max(0, stats.Misses - _misses0);
                                rec.Result = "完成";

                                // Builds shorter than 2 s are dropped without being reported;
                                // subscriber exceptions are swallowed.
                                if (rec.Seconds >= 2 && BuildFinished != null)
                                {
                                    try { BuildFinished(rec); } catch { }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside a build, a cli process alone shows as preparing, otherwise idle.
                        sample.Phase = (sample.Cli > 0) ? "准备" : "空闲";
                    }

                    sample.Sketch = _lastSketch;
                    sample.Fqbn = _lastFqbn;
                    // Each tick replaces the sample object rather than mutating the previous one,
                    // so LastSample readers hold a complete snapshot.
                    _last = sample;

                    if (Sampled != null)
                    {
                        try { Sampled(sample); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Build-session state read and written only inside Tick under _lock.
        /// </summary>
        bool _building;
        DateTime _start;
        DateTime _lastActivity;
        int _peakProcs;
        double _peakCpu;
        long _hits0, _misses0;

        /// <summary>
        /// Picks the sketches subfolder with the newest write time at build start and reads its
        /// build.options.json. Missing keys, missing files or errors leave the previous values in
        /// place.
        /// </summary>
        void ReadBuildInfo()
        {
            try
            {
                string sketchRoot = Path.GetFullPath(Path.Combine(ArduinoData, "..", "arduino", "sketches"));
                if (!Directory.Exists(sketchRoot)) return;
                var latest = Directory.GetDirectories(sketchRoot)
                    .Select(d => new { d, t = Directory.GetLastWriteTime(d) })
                    .OrderByDescending(x => x.t).FirstOrDefault();
                if (latest == null) return;

                string opts = Path.Combine(latest.d, "build.options.json");
                if (!File.Exists(opts)) return;
                string txt = File.ReadAllText(opts, Encoding.UTF8);
                var js = new JavaScriptSerializer();
                var dict = js.Deserialize<Dictionary<string, object>>(txt);
                if (dict.ContainsKey("fqbn")) _lastFqbn = Convert.ToString(dict["fqbn"]);
                if (dict.ContainsKey("sketchLocation"))
                {
                    string loc = Convert.ToString(dict["sketchLocation"]);
                    // Example: a sketchLocation of D:\proj\Blink\ yields Blink after the trailing
                    // slash is trimmed.
                    _lastSketch = string.IsNullOrEmpty(loc) ? "" : Path.GetFileName(loc.TrimEnd('\\', '/'));
                }
            }
            catch { }
        }

        /// <summary>
        /// Initially an empty LiveSample, so it is never null.
        /// </summary>
        public LiveSample LastSample { get { return _last; } }
    }
}
