/*
 * Runs the window that controls and monitors a build accelerator; every operation goes through the
 * FastBuild instance passed to the constructor. OnLoaded reads the environment, switch state,
 * object-cache state, saved history and cache statistics, then subscribes to Sampled and
 * BuildFinished and starts the monitor and a 500 ms UI timer. Sampled only stores the latest
 * LiveSample in _pending, and the timer's Flush renders it on the UI thread. Switch, checkbox and
 * button handlers call Enable, Disable or restore operations and then bring _on, the switch
 * visuals and the checkbox back in line. Closing stops both the monitor and the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Esp32Offline
{
    /// <summary>
    /// 编译加速窗口：开关、环境体检、实时监测、缓存统计、编译历史与日志。
    /// </summary>
    public partial class FastBuildWindow : Window
    {
        private readonly FastBuild _fb;
        /// <summary>
        /// Filled by Detect in OnLoaded, so handlers that read it depend on the window having
        /// loaded first.
        /// </summary>
        private FbEnv _env;
        /// <summary>
        /// Local mirror of whether acceleration is on; Flush, RefreshStats and the checkbox handler
        /// read it instead of asking FastBuild each time.
        /// </summary>
        private bool _on;
        private readonly DispatcherTimer _ui;
        /// <summary>
        /// Latest sample from the monitor; it is never cleared, so Flush re-renders the same sample
        /// on every tick until a newer one arrives.
        /// </summary>
        private LiveSample _pending;
        /// <summary>
        /// While true, ChkObjCache_Changed returns immediately, so setting IsChecked from code does
        /// not call Enable again.
        /// </summary>
        private bool _suppressObj;
        /// <summary>
        /// Newest first, capped at 30 entries by the BuildFinished handler.
        /// </summary>
        private readonly List<BuildRecord> _history = new List<BuildRecord>();
        /// <summary>
        /// MinValue makes the first Flush-driven refresh due immediately, although OnLoaded already
        /// refreshes once.
        /// </summary>
        private DateTime _lastStatRefresh = DateTime.MinValue;

        public FastBuildWindow(FastBuild fb)
        {
            InitializeComponent();
            _fb = fb;
            _fb.Log += delegate (string s)
            {
                // BeginInvoke queues the append on this window's dispatcher, so Log can be raised
                // from a non-UI thread without touching the text box directly.
                Dispatcher.BeginInvoke(new Action(delegate { AppendLog(s); }));
            };

            _ui = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _ui.Tick += delegate { Flush(); };

            Loaded += OnLoaded;
            Closing += delegate
            {
                _fb.StopMonitor();
                _ui.Stop();
            };
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a new brush on every call.
        /// </summary>
        private static Brush Hex(string color)
        {
            return (Brush)new BrushConverter().ConvertFromString(color);
        }

        // ---------------------------------------------------------------- 初始化
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 窗口不超出工作区
            Rect area = SystemParameters.WorkArea;
            // Keeps a 40-pixel margin inside the work area; for example, an 800-pixel window on a
            // 760-pixel-high work area shrinks to 720.
            if (Height > area.Height - 40) Height = area.Height - 40;
            if (Width > area.Width - 40) Width = area.Width - 40;

            _env = _fb.Detect();
            RenderEnv();

            // The switch is set before and after SelfHeal, so it ends up showing whatever enabled
            // state SelfHeal leaves behind.
            _on = _fb.IsEnabled();
            SetSwitch(_on);
            _fb.SelfHeal();
            _on = _fb.IsEnabled();
            SetSwitch(_on);

            _suppressObj = true;
            ChkObjCache.IsChecked = _fb.ObjectCacheActive();
            _suppressObj = false;
            // The object-cache option can only be changed while acceleration is on.
            ChkObjCache.IsEnabled = _on;

            List<BuildRecord> saved = _fb.LoadHistory();
            _history.Clear();
            _history.AddRange(saved);
            HistoryList.ItemsSource = _history;
            TxtNoHistory.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_history.Count > 0)
            {
                // Index 0 is the most recent build, because new records are inserted at the front.
                UpdateLastTile(_history[0]);
            }
            RefreshStats(true);

            // This only stores the sample; nothing on screen changes until the next timer tick
            // calls Flush.
            _fb.Sampled += delegate (LiveSample s) { _pending = s; };
            _fb.BuildFinished += delegate (BuildRecord r)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    _history.Insert(0, r);
                    // With 30 entries already present, inserting the 31st drops the oldest record
                    // from the end.
                    if (_history.Count > 30)
                    {
                        _history.RemoveAt(_history.Count - 1);
                    }
                    _fb.SaveHistory(_history);
                    // A List<T> raises no change notifications, so ItemsSource is cleared and
                    // reassigned to make the list redraw.
                    HistoryList.ItemsSource = null;
                    HistoryList.ItemsSource = _history;
                    TxtNoHistory.Visibility = Visibility.Collapsed;
                    UpdateLastTile(r);
                    RefreshStats(true);
                    // The denominator is hits plus misses; for example, 12 hits and 3 misses log
                    // as 12/15.
                    AppendLog(string.Format("本次编译 {0:0.0} 秒 · 缓存命中 {1}/{2}", r.Seconds, r.Hits, r.Hits + r.Misses));
                }));
            };

            _fb.StartMonitor(700);
            _ui.Start();

            // An empty version string is shown as unknown rather than left blank.
            AppendLog("已加载：核心 " + (_env.CoreVer.Length == 0 ? "未知" : _env.CoreVer)
                + " · 引擎 " + (_env.CliVer.Length == 0 ? "未知" : _env.CliVer)
                + " · " + _env.Cores + " 线程");
            if (!_env.Supported)
            {
                AppendLog("环境不满足加速条件：" + _env.Verdict);
            }
        }

        private void RenderEnv()
        {
            V_Ide.Text = _env.IdeOk ? "2.x (" + SafeVer(_env.IdeVer) + ")" : "未检测到";
            V_Cli.Text = _env.CliOk ? (_env.CliVer.Length == 0 ? "已就绪" : _env.CliVer) : "未找到";
            V_Core.Text = _env.CoreOk ? "esp32 " + _env.CoreVer : "未安装";
            // RAM is shown in whole gigabytes by integer division, so 16300 MB shows as 15 GB; a
            // value of 0 shows as memory unknown.
            V_Hw.Text = _env.Cores + " 线程 · " + (_env.RamMB > 0 ? (_env.RamMB / 1024) + " GB" : "内存未知");
            V_Core.Foreground = _env.CoreOk ? Hex("#12894B") : Hex("#B42318");

            TxtVerdict.Text = _env.Verdict;
            if (_env.Supported)
            {
                BoxVerdict.Background = Hex("#EAF8F1");
                TxtVerdict.Foreground = Hex("#0F7A43");
                return;
            }
            BoxVerdict.Background = Hex("#FDECEC");
            TxtVerdict.Foreground = Hex("#B42318");
            // An unsupported environment only disables the switch; Switch_Click checks Supported
            // again in case it is clicked anyway.
            Switch.IsEnabled = false;
        }

        /// <summary>只取版本号的第一段（空格之前）</summary>
        private static string SafeVer(string v)
        {
            // Null or empty versions come back as "?".
            if (string.IsNullOrEmpty(v))
            {
                return "?";
            }
            int space = v.IndexOf(' ');
            // With no space, or a space at position 0, the whole string is returned; "2.3.2
            // nightly" becomes "2.3.2".
            if (space <= 0)
            {
                return v;
            }
            return v.Substring(0, space);
        }

        // ---------------------------------------------------------------- 开关
        private void SetSwitch(bool on)
        {
            // ApplyTemplate makes sure the template's named parts exist, so FindName works even
            // before the first layout pass.
            Switch.ApplyTemplate();
            Border track = Switch.Template.FindName("track", Switch) as Border;
            Border thumb = Switch.Template.FindName("thumb", Switch) as Border;
            // Each visual part is updated only if the template defines a Border with that name.
            if (track != null)
            {
                track.Background = Hex(on ? "#0E9A97" : "#D8DFE9");
            }
            if (thumb != null)
            {
                thumb.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                thumb.Margin = on ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0);
            }
            TxtSwitchHint.Text = on
                ? "已开启。现在去 Arduino IDE 点「验证」即可；关闭本程序会自动恢复原生编译。"
                : "开启后在 Arduino IDE 里正常点击编译即可生效";
        }

        private void SetStatePill(string text, string color, bool filled)
        {
            TxtState.Text = text;
            // filled picks the green text colour; otherwise the text is grey, and color always
            // sets the dot.
            TxtState.Foreground = Hex(filled ? "#0F7A43" : "#4A5A73");
            DotState.Fill = Hex(color);
        }

        private void Switch_Click(object sender, RoutedEventArgs e)
        {
            if (!_env.Supported)
            {
                MessageBox.Show("当前环境不满足加速条件：\n\n" + _env.Verdict, "无法开启",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_on)
            {
                // Confirmation is asked only when the IDE is running; if it is not running,
                // enabling goes ahead without a prompt.
                if (Engine.IdeRunning()
                    && MessageBox.Show("Arduino IDE 正在运行。\n\n开启加速会写入编译挂钩，正在进行的编译不受影响，\n下一次编译自动生效。是否继续？",
                        "开启编译加速", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The current checkbox state decides whether the object cache is included, and
                    // messages from Enable go to the log.
                    _fb.Enable(true, ChkObjCache.IsChecked.GetValueOrDefault(), delegate (string m) { AppendLog(m); }, true);
                    // State and visuals change only after Enable returns; if it throws, the switch
                    // stays off and the error is shown and logged.
                    _on = true;
                    SetSwitch(true);
                    ChkObjCache.IsEnabled = true;
                    AppendLog("性能模式已开启" + (ChkObjCache.IsChecked.GetValueOrDefault() ? "（含对象缓存）" : ""));
                    RefreshStats(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("开启失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    AppendLog("!! 开启失败：" + ex.Message);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
                return;
            }

            try
            {
                // Disable does not touch the object cache files, as the message that follows tells
                // the user.
                _fb.Disable(true);
                _on = false;
                SetSwitch(false);
                ChkObjCache.IsEnabled = false;
                MessageBox.Show("已关闭加速，Arduino 恢复原生编译。\n\n对象缓存文件已保留，可随时清空。", "已关闭",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("关闭失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------------------------------------------------------------- 监测
        private void Flush()
        {
            LiveSample s = _pending;
            if (s == null)
            {
                return;
            }

            // A building sample shows phase, elapsed time, sketch and board; the pill colour tells
            // apart an accelerated build and one seen while acceleration is off.
            if (s.Building)
            {
                L_Phase.Text = s.Phase;
                L_Elapsed.Text = s.Elapsed.ToString("0.0") + " 秒";
                L_Sketch.Text = (string.IsNullOrEmpty(s.Sketch) ? "正在编译…" : s.Sketch)
                    + (string.IsNullOrEmpty(s.Fqbn) ? "" : "  ·  " + s.Fqbn);
                if (_on)
                    SetStatePill("正在加速编译", "#0E9A97", false);
                else
                    SetStatePill("检测到编译（未加速）", "#D97706", false);
            }
            else
            {
                L_Phase.Text = _on ? "已开启，等待编译" : "空闲";
                L_Elapsed.Text = "";
                if (_on)
                {
                    // When acceleration is off, the sketch line is left at its previous text.
                    L_Sketch.Text = "现在去 Arduino IDE 点「验证」即可；第一次编译不会更快，缓存建立后开始加速。";
                }
                SetStatePill(_on ? "已开启" : "未开启", _on ? "#12894B" : "#9AA7BA", _on);
            }

            // The count is the sum of all tracked tool processes, for example 4 compilers plus 1
            // linker shows 5.
            K_Proc.Text = (s.Compilers + s.Linkers + s.Esptool).ToString();
            // The subtitle follows priority linker, then esptool, then compiler, so 4 compilers
            // with 1 linker reads as linking.
            K_ProcSub.Text = s.Linkers > 0 ? "链接中"
                : s.Esptool > 0 ? "生成固件"
                : s.Compilers > 0 ? "编译中"
                : "空闲";
            // The text shows the truncated raw value, while the bar is clamped to 0 to 100, so 130
            // shows "130%" with a full bar.
            TxtCpu.Text = (int)s.ProcCpu + "%";
            BarCpu.Value = Math.Max(0, Math.Min(100, s.ProcCpu));
            L_Mem.Text = s.MemMB > 0 ? "内存 " + s.MemMB + " MB · 全机 CPU " + (int)s.SysCpu + "%" : "";
            L_Fqbn.Text = string.IsNullOrEmpty(s.Fqbn) ? "" : s.Fqbn;

            // Cache statistics are re-read from the timer at most about every 8 seconds, because
            // every RefreshStats call resets the timestamp.
            if ((DateTime.Now - _lastStatRefresh).TotalSeconds > 8)
            {
                RefreshStats(false);
            }
        }

        private void UpdateLastTile(BuildRecord r)
        {
            K_Last.Text = r.Seconds.ToString("0.0") + " 秒";
            K_LastSub.Text = r.NameText + " · " + r.Time;
        }

        private void RefreshStats(bool force)
        {
            // The timestamp is set first so that Flush's 8-second throttle counts from every
            // refresh, including the ones that follow builds and button actions.
            _lastStatRefresh = DateTime.Now;
            FbStats st = _fb.Stats();
            long total = st.Hits + st.Misses;
            // No recorded units shows a dash instead of a rate, so there is no 0-of-0 percentage.
            if (total == 0)
            {
                K_Hit.Text = "—";
                K_HitSub.Text = _on ? "等待第一次编译" : "尚无编译记录";
            }
            else
            {
                // The hit rate is truncated, not rounded, so 87.9 shows 87%.
                K_Hit.Text = (int)st.HitRate + "%";
                K_HitSub.Text = "命中 " + st.Hits + " / " + total + " 单元";
            }
            // At 1024 MB or more the size is shown in GB with one decimal, so 1536 shows 1.5 GB.
            K_Size.Text = st.CacheMB >= 1024 ? (st.CacheMB / 1024d).ToString("0.0") + " GB" : st.CacheMB + " MB";
            // The limit uses integer division, so a limit of 1536 MB shows as 1 GB.
            K_SizeSub.Text = "上限 " + (st.MaxMB >= 1024 ? (st.MaxMB / 1024) + " GB" : st.MaxMB + " MB");
        }

        private void AppendLog(string line)
        {
            string time = DateTime.Now.ToString("HH:mm:ss");
            TxtLog.AppendText("[" + time + "] " + line + Environment.NewLine);
            // Trimming happens past 60000 characters and keeps the last 40000, so it does not run
            // on every line; the cut can fall in the middle of a line.
            if (TxtLog.Text.Length > 60000)
            {
                TxtLog.Text = TxtLog.Text.Substring(TxtLog.Text.Length - 40000);
            }
            LogScroll.ScrollToEnd();
        }

        // ---------------------------------------------------------------- 按钮
        private void BtnClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("清空对象缓存？\n\n清空后下一次编译需要重新建立缓存（会变慢），之后再变快。", "清空缓存",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The wait cursor is reset in finally, so an exception from ClearCache cannot leave it
            // stuck.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                _fb.ClearCache();
            }
            catch (Exception ex)
            {
                AppendLog("清空失败：" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // Stats are refreshed even if ClearCache throws: the failure is logged above.
            RefreshStats(true);
        }

        private void BtnCleanTemp_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                int count;
                // The 7 passed here must match the number of days shown in the message.
                long bytes = _fb.CleanBuildDirs(7, out count);
                // Freed bytes are shown in whole megabytes by integer division, so anything under
                // 1 MB shows as 0.
                MessageBox.Show("已清理 " + count + " 个 7 天前的临时构建目录，释放 " + (bytes / 1048576) + " MB。\n\n只删除 Arduino 自动生成的编译临时目录，不动你的工程和库。",
                    "清理完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppendLog("清理失败：" + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("一键还原会把 Arduino 恢复到未加速的原始状态：\n\n· 删除编译挂钩（platform.local.txt），若原文件存在则按哈希校验还原\n· 还原 arduino-cli.yaml 的核心缓存设置\n· 删除 ccache 配置与对象缓存\n\n是否继续？",
                    "一键还原", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                _fb.RestoreOriginalEnvironment();
                // Like the other paths, state is reset only after the restore call returns; a
                // failure leaves switch and checkbox as they were.
                _on = false;
                SetSwitch(false);
                ChkObjCache.IsEnabled = false;
                // The checkbox is unchecked under suppression so the change handler does not call
                // Enable again.
                _suppressObj = true;
                ChkObjCache.IsChecked = false;
                _suppressObj = false;
                SetStatePill("已还原", "#9AA7BA", false);
                AppendLog("已一键还原，Arduino 为原生编译状态");
                MessageBox.Show("已还原。Arduino IDE 不需要重装，直接编译即可。", "完成",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("还原失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDiagnose_Click(object sender, RoutedEventArgs e)
        {
            string guide = "Arduino IDE 报错时，按这个顺序判断（不要盲目关加速）：\n\n"
                + "1）报错里有你的文件名和行号\n   例：sketch.ino:23:5: error: expected ';'\n   → 是你代码本身的问题，加速器不参与语法检查，改代码即可。\n\n"
                + "2）报错里有 No such file or directory: xxx.h\n   → 是库没装或库名重复，去「库管理」补装或去重，与加速无关。\n\n"
                + "3）报错里出现 ccache: 开头、或「找不到编译器」\n   → 才可能是加速器的问题。点下面的按钮关掉加速，回 IDE 再点一次「验证」：\n"
                + "      · 关掉后能编译通过 → 把下面这段日志发我，我按日志修\n"
                + "      · 关掉后还是一样报错 → 不是加速器的问题，按 1）2）排查\n\n"
                + "只做这一次回退，不会反复自动重试，也不会掩盖原始报错。";
            if (MessageBox.Show(guide + "\n\n现在关闭加速并回到原生编译？", "编译报错分流",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // Unlike the restore path, this leaves the object-cache checkbox value alone, so
                // re-enabling later uses the earlier choice.
                _fb.Disable(true);
                _on = false;
                SetSwitch(false);
                ChkObjCache.IsEnabled = false;
                SetStatePill("已回退原生", "#9AA7BA", false);
                AppendLog("按诊断建议关闭加速，Arduino 已回到原生编译");
                MessageBox.Show("已关闭加速。现在回 Arduino IDE 再点一次「验证」。\n\n如果这次能编过，说明是加速器的问题，请把诊断日志发我；\n如果还是同样的错，说明与加速无关，按代码/库的方向排查。",
                    "已回退到原生编译", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("关闭失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOpenCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The directory is created first so that Explorer opens a real folder even before
                // any build has filled the cache.
                Directory.CreateDirectory(_fb.CcacheDir);
                // The path is quoted so that folder names with spaces reach Explorer as one
                // argument.
                Process.Start("explorer.exe", "\"" + _fb.CcacheDir + "\"");
            }
            catch (Exception ex)
            {
                AppendLog("打开目录失败：" + ex.Message);
            }
        }

        private void ChkObjCache_Changed(object sender, RoutedEventArgs e)
        {
            // Changes are ignored while acceleration is off; the new value is applied by the next
            // Switch_Click, which passes the checkbox state to Enable.
            if (_suppressObj || !_on)
            {
                return;
            }
            try
            {
                bool objectCache = ChkObjCache.IsChecked.GetValueOrDefault();
                // Acceleration stays on and Enable runs again with the new object-cache flag; no
                // log callback is passed, and this handler writes its own log line.
                _fb.Enable(true, objectCache, null, true);
                AppendLog(objectCache ? "已启用对象缓存（实验）" : "已停用对象缓存，恢复原生编译");
                RefreshStats(true);
            }
            catch (Exception ex)
            {
                AppendLog("切换对象缓存失败：" + ex.Message);
                MessageBox.Show("切换对象缓存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
