/*
 * Plain data holders for a build tool: detected environment facts, a config-file backup record,
 * cache statistics, a per-build history record and a live progress sample. The only logic is
 * read-only properties that derive percentages and display text from the stored numbers, so each
 * type can be filled field by field in any order.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Esp32Offline
{
    // =========================================================================
    //  数据模型
    // =========================================================================
    public class FbEnv
    {
        public bool IdeOk, CliOk, CoreOk, Supported, Verified;
        public string IdeExe = "", IdeVer = "";
        public string CliExe = "", CliVer = "";
        public string CoreVer = "", CoreDir = "";
        public string PlatformTxt = "", PlatformLocal = "";
        public string VerifyNote = "", Verdict = "";
        public int Cores;
        public long RamMB;
    }

    public class ConfigBackup
    {
        public string Path { get; set; }
        public bool Existed { get; set; }
        public string BackupFile { get; set; }
        public string OriginalSha256 { get; set; }
        public string WrittenSha256 { get; set; }
        public long OriginalSize { get; set; }
        public string OriginalMTime { get; set; }
        public string Time { get; set; }
        public string CoreVersion { get; set; }
    }

    public class FbStats
    {
        public long Hits, Misses, CacheMB, MaxMB, Files;
        public double HitRate
        {
            // Returns a percentage as a double, or 0 when there were no hits or misses, which also
            // avoids dividing by zero; for example, 3 hits and 1 miss give 75.0.
            get { long t = Hits + Misses; return t != 0 ? Hits * 100.0 / t : 0; }
        }
    }

    // ===== 编译记录 =====
    public class BuildRecord
    {
        public string Time    { get; set; }
        public string Fqbn    { get; set; }
        public string Sketch  { get; set; }
        public double Seconds { get; set; }
        public long   Hits    { get; set; }
        public long   Misses  { get; set; }
        public double PeakCpu { get; set; }
        public int    PeakProcs { get; set; }
        public string Result  { get; set; }

        /// <summary>
        /// Zero or negative durations show "-", and anything positive is shown to one decimal
        /// place, so 12.34 becomes "12.3 秒".
        /// </summary>
        public string TimeText  { get { return !(Seconds <= 0) ? Seconds.ToString("0.0") + " 秒" : "-"; } }
        public string FqbnText  { get { return string.IsNullOrEmpty(Fqbn)   ? "未知板型" : Fqbn; } }
        public string NameText  { get { return string.IsNullOrEmpty(Sketch) ? "(未识别工程)" : Sketch; } }

        public string CacheText
        {
            get
            {
                long total = Hits + Misses;
                if (total == 0) return "无编译单元";
                // Integer division truncates the percentage, so 2 hits out of 3 shows "2/3 命中
                // (66%)" rather than rounding up to 67.
                return Hits + "/" + total + " 命中 (" + (Hits * 100 / total) + "%)";
            }
        }
    }

    public class LiveSample
    {
        public bool   Building;
        public string Phase = "空闲";
        public string Sketch = "";
        public string Fqbn = "";
        public double Elapsed;
        public int    Compilers, Linkers, Esptool, Ccache, Cli;
        public double ProcCpu, SysCpu;
        public long   MemMB;

        /// <summary>
        /// Just reports the Building flag, so setting Building is the only way to change it.
        /// </summary>
        public bool Busy { get { return Building; } }
    }
}
