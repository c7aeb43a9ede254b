/*
 * Runs the installer's main window. On load it reads the component manifest, builds an Engine
 * around it, restores saved settings, detects the local Arduino/ESP32 setup, and turns the
 * manifest into selectable groups whose order and defaults depend on that detection. Selections
 * live in two flat lists of Selectable items, and a grouped collection holding the same items
 * feeds the component list. RunInstall checks preconditions, hands the lists to
 * Engine.InstallAsync with a UI-thread progress reporter, and can then test-compile. Log lines
 * from the engine and from the FastBuild helper are moved onto the UI thread and also appended to
 * a size-capped file on disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Esp32Offline
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Component manifest. The settings overlay edits its baseUrl and SaveSettings persists it,
        /// so it also serves as live configuration.
        /// </summary>
        private Manifest _man;
        /// <summary>
        /// Created in OnLoaded right after the manifest loads. Most handlers below dereference it
        /// with no null check and rely on OnLoaded having set it.
        /// </summary>
        private Engine _engine;
        /// <summary>
        /// Result of the last Engine.Detect call. RunInstall refuses to start while it is false,
        /// unless the IDE package itself is ticked.
        /// </summary>
        private bool _envOk;
        /// <summary>
        /// One token source per install run. RunInstall creates it, and its finally block disposes
        /// and clears it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Re-entrancy guard, set only through SetBusy, so a second click cannot start a parallel
        /// install.
        /// </summary>
        private bool _busy;
        private string _settingsPath;
        /// <summary>
        /// Created in the deferred part of OnLoaded, or lazily by BtnFastBuild_Click if that has
        /// not happened. OnClosed disarms it.
        /// </summary>
        private FastBuild _fb;
        /// <summary>
        /// At most one open acceleration window. Its Closed handler resets this field to null.
        /// </summary>
        private FastBuildWindow _fbWin;

        // 不确定进度时驱动进度条来回走动
        private DispatcherTimer _pulse;

        /// <summary>
        /// One entry per manifest file, tagged "file". Totals, defaults and the install all read
        /// these flat lists, not _groups.
        /// </summary>
        private readonly List<Selectable> _fileItems = new List<Selectable>();
        /// <summary>
        /// One entry per manifest library group, tagged "libgroup". These start unticked in every
        /// mode.
        /// </summary>
        private readonly List<Selectable> _libItems = new List<Selectable>();
        /// <summary>
        /// Bound to CompList. Its collections hold the same Selectable instances as the flat lists,
        /// so a tick in the UI changes the objects that totals and the install read.
        /// </summary>
        private readonly ObservableCollection<ComponentGroup> _groups = new ObservableCollection<ComponentGroup>();

        public MainWindow()
        {
            InitializeComponent();
            // Settings live in the roaming application-data folder. Only SaveSettings ever creates
            // the file.
            _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         "Esp32Offline", "settings.json");
            // All real setup waits for Loaded, so the window exists before sizing runs or dialogs
            // appear.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 把尺寸/位置夹在工作区内，避免窗口超出屏幕
            Rect wa = SystemParameters.WorkArea;
            // Clamps the window to the work area with a 32-pixel margin, then centres it. For
            // example, a 1040-pixel-high work area and a requested height of 1100 gives Height
            // 1008 and Top 16 pixels below the work area's top.
            MaxWidth = wa.Width;
            MaxHeight = wa.Height;
            if (Width > wa.Width - 32) Width = wa.Width - 32;
            if (Height > wa.Height - 32) Height = wa.Height - 32;
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + (wa.Height - Height) / 2;

            // Nothing else can work without a manifest, so a read or parse failure is shown and
            // the window closes before Engine is built.
            try { _man = LoadManifest(); }
            catch (Exception ex)
            {
                MessageBox.Show("读取组件清单失败：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            _engine = new Engine(_man);
            // BeginInvoke lets Log be raised from any thread, while TxtLog itself is only touched
            // on the UI thread.
            _engine.Log += delegate(string s)
            {
                Dispatcher.BeginInvoke(new Action(delegate { AppendLog(s); }));
            };

            // Order matters here. LoadSettings only applies localDir and ideDir when _engine
            // exists, and BuildGroups reads the detection result through EnvMode.
            LoadSettings();
            DetectEnv();
            BuildGroups();
            CompList.ItemsSource = _groups;

            string mode = EnvMode();
            string note = mode == "lab" ? "机房模式（已有 Arduino + ESP32）"
                        : mode == "personal" ? "个人电脑（仅装 Arduino）"
                        : "全新电脑（都没装）";
            AppendLog("安装器已就绪 · 组件包版本 " + _man.version + " · 核心 " + _man.core.platform);
            AppendLog("识别为：" + note);

            // 主窗口先出来，慢活延后执行 —— 绝不让用户盯着空白窗口
            Dispatcher.BeginInvoke((Action)delegate
            {
                BtnChinese.IsEnabled = (_engine.IdeExe != null);
                try
                {
                    // Runs at Background priority after the window is up. It builds FastBuild on
                    // the detected Arduino data folder, runs SelfHeal, and re-enables acceleration
                    // only when the saved preference asks for it and Detect reports support.
                    _fb = new FastBuild(_engine.ArduinoData);
                    _fb.Log += delegate(string s)
                    {
                        Dispatcher.BeginInvoke(new Action(delegate { AppendLog("[加速] " + s); }));
                    };
                    _fb.SelfHeal();
                    if (_fb.WantsAcceleration() && _fb.Detect().Supported)
                    {
                        _fb.Enable(true, _fb.WantsObjectCache(), null, false);
                        AppendLog("[加速] 已按上次设置开启（关闭本程序后自动恢复原生编译）");
                    }
                }
                catch (Exception fex)
                {
                    // Any FastBuild failure is only logged, so installation stays usable without
                    // acceleration.
                    AppendLog("[加速] 初始化失败：" + fex.Message);
                }
                // 带 --fastbuild 参数启动时，顺手打开编译加速窗口
                if (Environment.GetCommandLineArgs().Any(a =>
                        string.Equals(a, "--fastbuild", StringComparison.OrdinalIgnoreCase)))
                {
                    // Passing null sender and args works because the handler uses neither.
                    BtnFastBuild_Click(null, null);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        #region 清单与设置

        /// <summary>
        /// A manifest.json beside the executable takes precedence. Otherwise the copy embedded as a
        /// resource under that exact name is used.
        /// </summary>
        private Manifest LoadManifest()
        {
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest.json");
            JavaScriptSerializer js = new JavaScriptSerializer();
            // JavaScriptSerializer rejects input longer than its default MaxJsonLength, so the
            // limit is raised for large manifests.
            js.MaxJsonLength = int.MaxValue;
            if (File.Exists(p))
                return js.Deserialize<Manifest>(File.ReadAllText(p, Encoding.UTF8));

            // 内嵌资源兜底
            using (var s = typeof(MainWindow).Assembly.GetManifestResourceStream("manifest.json"))
            {
                // If neither source exists this throws, and OnLoaded reports it and closes the
                // window.
                if (s == null) throw new Exception("内置清单缺失");
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return js.Deserialize<Manifest>(r.ReadToEnd());
            }
        }

        /// <summary>
        /// Reads the three keys SaveSettings writes. A missing file keeps the defaults, and any
        /// read or parse error is swallowed so bad settings never block startup.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(_settingsPath)) return;
                string json = File.ReadAllText(_settingsPath, Encoding.UTF8);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object v;
                // baseUrl is stored on the manifest object itself, overriding the value that came
                // from manifest.json.
                if (d.TryGetValue("baseUrl", out v) && v != null) _man.baseUrl = v.ToString();
                if (d.TryGetValue("localDir", out v) && v != null && _engine != null) _engine.LocalSourceDir = v.ToString();
                // An empty or whitespace ideDir becomes null. localDir is not normalised this way,
                // so an empty string comes back empty, which the IsNullOrEmpty checks elsewhere
                // treat like null.
                if (d.TryGetValue("ideDir", out v) && v != null && _engine != null)
                    _engine.ManualIdeDir = string.IsNullOrWhiteSpace(v.ToString()) ? null : v.ToString();
            }
            catch { }
        }

        /// <summary>
        /// Writes all three settings in one file. Null values are stored as empty strings, and
        /// failures are ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string dir = Path.GetDirectoryName(_settingsPath);
                Directory.CreateDirectory(dir);
                var d = new Dictionary<string, object>
                {
                    { "baseUrl", _man.baseUrl ?? "" },
                    { "localDir", _engine.LocalSourceDir ?? "" },
                    { "ideDir", _engine.ManualIdeDir ?? "" }
                };
                // UTF-8 without a byte-order mark.
                File.WriteAllText(_settingsPath, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
            }
            catch { }
        }

        #endregion

        #region 组件分组

        /// <summary>
        /// Classifies the machine from detection: IDE plus ready core tools is "lab", IDE alone is
        /// "personal", and anything else is "fresh". A null engine counts as fresh.
        /// </summary>
        private string EnvMode()
        {
            bool hasIde = _engine != null && _engine.IdeExe != null;
            bool hasCore = _engine != null && _engine.CoreToolsReady();
            if (hasIde && hasCore) return "lab";     // 机房：只管补库
            if (hasIde) return "personal";            // 个人电脑：补核心+库
            return "fresh";                           // 全新：全装
        }

        /// <summary>
        /// Builds the visible groups in a mode-specific order. The part most likely missing comes
        /// first, and "ide" moves to the end when an IDE is already present.
        /// </summary>
        private void BuildGroups()
        {
            string mode = EnvMode();

            // 分组顺序与中文名，按模式调整
            List<string> order;
            Dictionary<string, string> names = new Dictionary<string, string>();
            if (mode == "lab")
            {
                order = new List<string> { "lib", "board", "extra", "core", "ide" };
                names["lib"] = "常用库 · 想用什么勾什么";
                names["board"] = "板卡型号 · 已装可跳过";
                names["extra"] = "进阶工具 · 多数用不到";
                names["core"] = "ESP32 环境 · 本机已就绪";
                names["ide"] = "Arduino 编程软件 · 本机已装";
            }
            else if (mode == "personal")
            {
                order = new List<string> { "core", "board", "lib", "extra", "ide" };
                names["core"] = "ESP32 环境 · 本机缺这个";
                names["board"] = "板卡型号";
                names["lib"] = "常用库 · 想用什么勾什么";
                names["extra"] = "进阶工具 · 多数用不到";
                names["ide"] = "Arduino 编程软件 · 本机已装";
            }
            else
            {
                order = new List<string> { "ide", "core", "board", "lib", "extra" };
                names["ide"] = "第一步 · 装 Arduino 编程软件";
                names["core"] = "第二步 · ESP32 环境";
                names["board"] = "第三步 · 选板卡型号";
                names["lib"] = "第四步 · 常用库";
                names["extra"] = "进阶工具 · 多数用不到";
            }

            // 把整包和库清单都装进分组；分组里没项目的不显示
            Dictionary<string, List<Selectable>> map = new Dictionary<string, List<Selectable>>();

            // Each manifest file goes into the group named by its group field, and every library
            // group goes into "lib". Only ids in the order list that have at least one item become
            // a ComponentGroup.
            foreach (var f in _man.files)
            {
                // Required files show a badge except in lab mode, where nothing is pre-ticked. The
                // initial tick comes from DefaultOn.
                Selectable it = new Selectable
                {
                    Key = f.id,
                    Title = f.name,
                    Desc = f.desc,
                    Size = f.size,
                    IsRequired = f.required,
                    ShowBadge = (f.required && mode != "lab"),
                    IsSelected = DefaultOn(f, mode),
                    Tag = "file"
                };
                // Every item refreshes the summary through this callback when its selection
                // changes.
                it.SelectionChanged = delegate { UpdateTotals(); };
                _fileItems.Add(it);
                if (!map.ContainsKey(f.group)) map[f.group] = new List<Selectable>();
                map[f.group].Add(it);
            }

            if (_man.libraryGroups != null)
            {
                foreach (var g in _man.libraryGroups)
                {
                    // The title includes the folder count; a group with 12 folders reads "name（12
                    // 个库）".
                    Selectable it = new Selectable
                    {
                        Key = g.id,
                        Title = g.name + "（" + g.folders.Count + " 个库）",
                        Desc = g.desc,
                        Size = g.size,
                        IsRequired = false,
                        IsSelected = false,
                        Tag = "libgroup"
                    };
                    it.SelectionChanged = delegate { UpdateTotals(); };
                    _libItems.Add(it);
                    if (!map.ContainsKey("lib")) map["lib"] = new List<Selectable>();
                    map["lib"].Add(it);
                }
            }

            // Cleared before refilling. An id missing from names falls back to showing the raw id.
            _groups.Clear();
            foreach (string gid in order)
            {
                if (!map.ContainsKey(gid) || map[gid].Count == 0) continue;
                string gname = names.ContainsKey(gid) ? names[gid] : gid;
                _groups.Add(new ComponentGroup
                {
                    Name = gname,
                    Items = new ObservableCollection<Selectable>(map[gid])
                });
            }
            // Computes the summary once for the defaults just applied.
            UpdateTotals();
        }

        /// <summary>
        /// Default tick for a manifest file: nothing in lab mode, the IDE package only on a fresh
        /// machine, never libs-esp32s3 or anything in "extra", and everything else on. For example,
        /// in personal mode a core file is ticked while arduino-ide is not.
        /// </summary>
        private bool DefaultOn(FileEntry f, string mode)
        {
            if (mode == "lab") return false;     // 机房默认都不选，按需勾
            if (f.id == "arduino-ide") return mode == "fresh";
            if (f.id == "libs-esp32s3") return false;
            if (f.group == "extra") return false;
            return true;
        }

        /// <summary>
        /// Sums sizes and counts of ticked items from both flat lists, dividing bytes by 1,048,576.
        /// For example, 52,428,800 bytes across 3 files and 1 library shows 3 components, 1 library
        /// and 50.0 MB.
        /// </summary>
        private void UpdateTotals()
        {
            long size = _fileItems.Where(i => i.IsSelected).Sum(i => i.Size);
            int n1 = _fileItems.Count(i => i.IsSelected);
            int n2 = _libItems.Count(i => i.IsSelected);
            size += _libItems.Where(i => i.IsSelected).Sum(i => i.Size);
            // With nothing ticked, a prompt replaces the summary instead of showing zero counts.
            if (n1 == 0 && n2 == 0)
            {
                TxtTotal.Text = "还没勾选任何内容 —— 按上面分组勾需要装的东西";
                return;
            }
            TxtTotal.Text = string.Format("已选 {0} 个组件 + {1} 个库 · 合计 {2:0.0} MB", n1, n2, size / 1048576.0);
        }

        #endregion

        #region 环境检测

        /// <summary>
        /// Reruns Engine.Detect and refreshes the info labels, the readiness pill and the language
        /// button. It is called at load, after an install, and from the detect and IDE-folder
        /// buttons.
        /// </summary>
        private void DetectEnv()
        {
            string reason;
            _envOk = _engine.Detect(out reason);
            // The IDE version is appended in full-width brackets only when one was detected.
            string ideLine = _engine.IdeExe == null ? "未检测到" :
                             (_engine.IdeExe + (string.IsNullOrEmpty(_engine.IdeVersion)
                                                ? "" : "（" + _engine.IdeVersion + "）"));
            V_Ide.Text = ideLine;
            V_Ide.ToolTip = _engine.IdeExe == null
                ? "已自动检查注册表、开始菜单快捷方式与各磁盘，均未找到"
                : (_engine.IdeExe + "\n探测来源：" + (_engine.DetectSource ?? "未知"));
            V_Data.Text = _engine.ArduinoData;
            V_Data.ToolTip = _engine.ArduinoData;

            string core = _engine.InstalledCoreVersion();
            V_Core.Text = core == null ? "未安装（将全新安装）" : "esp32 " + core;
            V_Core.Foreground = core == null
                ? (Brush)new BrushConverter().ConvertFromString("#6B7A90")
                : (Brush)new BrushConverter().ConvertFromString("#12894B");

            // A negative FreeSpaceGB means the free space could not be read, and it is shown as
            // unknown.
            double free = _engine.FreeSpaceGB();
            V_Disk.Text = free < 0 ? "未知" : free.ToString("0.0") + " GB 可用";

            if (_envOk)
            {
                PillEnv.Background = (Brush)new BrushConverter().ConvertFromString("#E8F7EF");
                TxtEnv.Text = "环境就绪";
                TxtEnv.Foreground = (Brush)new BrushConverter().ConvertFromString("#0F7A43");
                DotEnv.Fill = (Brush)new BrushConverter().ConvertFromString("#12894B");
                // 自动探测到的目录也记下来，下次启动直接使用
                if (_engine.IdeExe != null
                    && !string.Equals(_engine.ManualIdeDir, _engine.IdeDir, StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison ignores case, so a path that differs only in letter case is
                    // not saved again.
                    _engine.ManualIdeDir = _engine.IdeDir;
                    SaveSettings();
                }
            }
            else
            {
                PillEnv.Background = (Brush)new BrushConverter().ConvertFromString("#FDECEC");
                TxtEnv.Text = "环境未就绪";
                TxtEnv.Foreground = (Brush)new BrushConverter().ConvertFromString("#B42318");
                DotEnv.Fill = (Brush)new BrushConverter().ConvertFromString("#DC2626");
                // Only the not-ready path logs the reason returned by Detect.
                AppendLog("[环境] " + reason);
            }

            // Enabled from the detected IDE alone. Once the language is set, only the button text
            // changes and the button stays clickable.
            BtnChinese.IsEnabled = _engine.IdeExe != null;
            if (_engine.ChineseEnabled()) BtnChinese.Content = "Arduino 已是中文";
        }

        #endregion

        #region 日志

        /// <summary>
        /// Timestamps the line, appends it to TxtLog, scrolls to the end, and mirrors the same text
        /// to disk.
        /// </summary>
        private void AppendLog(string line)
        {
            string stamp = DateTime.Now.ToString("HH:mm:ss");
            string full = "[" + stamp + "] " + line + Environment.NewLine;
            // Past 400,000 characters only the last 300,000 are kept. For example, 400,050
            // characters drop the oldest 100,050, so the next trim comes only after about another
            // 100,000 characters.
            TxtLog.AppendText(full);
            // 防止日志无限增长拖慢界面
            if (TxtLog.Text.Length > 400000)
                TxtLog.Text = TxtLog.Text.Substring(TxtLog.Text.Length - 300000);
            LogScroll.ScrollToEnd();
            PersistLog(full);
        }

        // 磁盘上也留一份：窗口一关内存里的日志就没了，出问题时靠这份文件用户自己就能看到原因
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Esp32Offline", "install.log");

        /// <summary>
        /// Writes to install.log under LocalApplicationData. Any IO error is ignored, so disk
        /// logging never interrupts the UI.
        /// </summary>
        private void PersistLog(string full)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                FileInfo fi = new FileInfo(LogFile);
                if (fi.Exists && fi.Length > 4L * 1024 * 1024)  // 超过 4 MB 删掉重新写
                    fi.Delete();
                File.AppendAllText(LogFile, full, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Clears only the on-screen copy; install.log on disk keeps everything written so far.
        /// </summary>
        private void BtnClearLog_Click(object sender, RoutedEventArgs e) { TxtLog.Clear(); }

        /// <summary>
        /// Copies the on-screen text, which may already be trimmed. Clipboard failures are ignored.
        /// </summary>
        private void BtnCopyLog_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(TxtLog.Text); AppendLog("日志已复制到剪贴板"); }
            catch { }
        }

        private void BtnDetect_Click(object sender, RoutedEventArgs e) { DetectEnv(); }

        /// <summary>
        /// Lets the user point at an IDE folder by hand. The choice becomes ManualIdeDir and is
        /// saved before DetectEnv re-checks, and _envOk then decides between a log line and a
        /// warning dialog.
        /// </summary>
        private void BtnPickIde_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = "选择 Arduino IDE 2.x 所在目录（目录内应有「Arduino IDE.exe」）";
            dlg.ShowNewFolderButton = false;
            // Preselects the current IDE folder. Errors from an unusable path are ignored so the
            // dialog still opens.
            try { if (!string.IsNullOrEmpty(_engine.IdeDir)) dlg.SelectedPath = _engine.IdeDir; }
            catch { }
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            // 记下来，下次启动用这次选的目录，不再依赖注册表
            _engine.ManualIdeDir = dlg.SelectedPath;
            SaveSettings();
            DetectEnv();
            if (_envOk)
            {
                AppendLog("[环境] 已手动指定 IDE 目录：" + _engine.IdeDir + "（已记住，下次启动直接使用）");
            }
            else
            {
                MessageBox.Show("这个目录里没有可用的 Arduino IDE 2.x。\n\n" +
                    "目录内应包含「Arduino IDE.exe」，并在 resources\\app\\lib\\backend\\resources 下有 arduino-cli.exe。\n\n" +
                    "当前目录：" + dlg.SelectedPath, "仍然无法识别",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Exceptions from Disarm are swallowed so closing always completes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 用户关掉安装器 = 可能接着打开 Arduino IDE，这里必须把加速撤干净
            try { if (_fb != null) _fb.Disarm(); } catch { }
            base.OnClosed(e);
        }

        /// <summary>
        /// Opens the acceleration window, creating FastBuild here if startup did not. A visible
        /// window is only activated, so at most one exists.
        /// </summary>
        private void BtnFastBuild_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_fb == null)
                    _fb = new FastBuild(_engine.ArduinoData);
                if (_fbWin != null && _fbWin.IsVisible) { _fbWin.Activate(); return; }
                _fbWin = new FastBuildWindow(_fb);
                _fbWin.Owner = this;
                // Clearing the field lets the next click build a fresh window.
                _fbWin.Closed += delegate
                {
                    _fbWin = null;
                    if (_fb != null) _fb.StopMonitor();   // 窗口关了就停止监视
                };
                _fbWin.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开编译加速失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 组件操作

        /// <summary>
        /// Ticks every file and library item, whether required or not.
        /// </summary>
        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (Selectable i in _fileItems) i.IsSelected = true;
            foreach (Selectable i in _libItems) i.IsSelected = true;
            UpdateTotals();
        }

        /// <summary>
        /// Restores defaults for the mode detected now, which can differ from the startup mode
        /// after an install or a manual IDE folder. Files with no matching manifest entry, and all
        /// library groups, end up unticked.
        /// </summary>
        private void BtnDefault_Click(object sender, RoutedEventArgs e)
        {
            string mode = EnvMode();
            foreach (Selectable i in _fileItems)
            {
                FileEntry f = _man.files.FirstOrDefault(x => x.id == i.Key);
                i.IsSelected = f != null && DefaultOn(f, mode);
            }
            foreach (Selectable i in _libItems) i.IsSelected = false;
            UpdateTotals();
        }

        #endregion

        #region 设置浮层

        /// <summary>
        /// Fills the overlay from the current values each time it opens, so cancelling discards any
        /// edits.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            TxtBaseUrl.Text = _man.baseUrl == null ? "" : _man.baseUrl;
            TxtLocal.Text = _engine.LocalSourceDir == null ? "" : _engine.LocalSourceDir;
            Overlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the overlay without touching settings.
        /// </summary>
        private void BtnOverlayCancel_Click(object sender, RoutedEventArgs e)
        {
            Overlay.Visibility = Visibility.Collapsed;
        }

        private void BtnOverlaySave_Click(object sender, RoutedEventArgs e)
        {
            // baseUrl is trimmed and may end up empty. A blank local folder is stored as null so
            // RunInstall treats it as unset.
            _man.baseUrl = TxtBaseUrl.Text.Trim();
            _engine.LocalSourceDir = string.IsNullOrWhiteSpace(TxtLocal.Text) ? null : TxtLocal.Text.Trim();
            SaveSettings();
            Overlay.Visibility = Visibility.Collapsed;
            AppendLog("下载设置已保存：baseUrl=" + (_man.baseUrl.Length == 0 ? "(空)" : _man.baseUrl) +
                      (string.IsNullOrEmpty(_engine.LocalSourceDir) ? "" : " · 本地目录=" + _engine.LocalSourceDir));
        }

        /// <summary>
        /// Only fills the text box; nothing is saved until the overlay's save button is clicked.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = "选择存放离线压缩包的目录";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TxtLocal.Text = dlg.SelectedPath;
        }

        #endregion

        #region 界面语言

        /// <summary>
        /// Refuses while the IDE is running. Otherwise SetChinese writes the language setting and
        /// returns the backup path shown to the user, and any exception is reported in a dialog.
        /// </summary>
        private void BtnChinese_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Engine.IdeRunning())
                {
                    MessageBox.Show("请先关闭 Arduino IDE，再切换语言，否则设置可能被 IDE 覆盖。",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string bak = _engine.SetChinese();
                BtnChinese.Content = "Arduino 已是中文";
                AppendLog("已写入 Arduino IDE 语言设置（zh-cn），备份：" + bak);
                MessageBox.Show("已将 Arduino IDE 界面语言设为简体中文。\n\n重新打开 Arduino IDE 即可生效。\n原配置已备份至：\n" + bak,
                    "完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("切换语言失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 安装

        /// <summary>
        /// Creates the cache folder first so Explorer can open it before any download. The path is
        /// quoted in case it contains spaces.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Directory.CreateDirectory(_engine.CacheDir);
                Process.Start("explorer.exe", "\"" + _engine.CacheDir + "\"");
            }
            catch (Exception ex) { AppendLog("打开目录失败：" + ex.Message); }
        }

        /// <summary>
        /// Ticks everything through BtnAll_Click, then takes the normal install path with all its
        /// checks.
        /// </summary>
        private void BtnInstallAll_Click(object sender, RoutedEventArgs e)
        {
            BtnAll_Click(sender, e);
            RunInstall();
        }

        private void BtnInstall_Click(object sender, RoutedEventArgs e) { RunInstall(); }

        /// <summary>
        /// This async void handler first runs every precondition, and each can abort without
        /// changing state. The install then runs inside try/finally, so the busy flag and token
        /// source are reset on success, cancel and failure alike.
        /// </summary>
        private async void RunInstall()
        {
            // Ignores clicks while an install is running.
            if (_busy) return;

            // Ticking the IDE package is the accepted way out of a not-ready environment.
            bool wantIde = _fileItems.Any(i => i.Key == "arduino-ide" && i.IsSelected);
            if (!_envOk && !wantIde)
            {
                MessageBox.Show("环境未就绪，请先解决顶部提示的问题。\n\n若本机尚未安装 Arduino IDE，请勾选「Arduino IDE 本体」，工具会自动安装。",
                    "无法开始", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_fileItems.Any(i => i.IsSelected) && !_libItems.Any(i => i.IsSelected))
            {
                MessageBox.Show("还没有勾选任何内容。\r\n\r\n在左侧分组里点一下需要安装的项目（例如某个常用库分组），再点开始安装。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Without a local package folder, each ticked file needs a download URL. ResolveUrl is
            // applied with the current baseUrl, and files with blank results are listed by name
            // before asking whether to go on.
            if (string.IsNullOrEmpty(_engine.LocalSourceDir))
            {
                var missing = _fileItems.Where(i => i.IsSelected)
                    .Select(i => _man.files.FirstOrDefault(f => f.id == i.Key))
                    .Where(f => f != null && string.IsNullOrWhiteSpace(f.ResolveUrl(_man.baseUrl)))
                    .Select(f => f.name).ToList();
                if (missing.Count > 0)
                {
                    if (MessageBox.Show("以下组件没有内置直链，也没有指定本地离线包目录：\n\n· " + string.Join("\n· ", missing) +
                        "\n\n是否继续安装其余组件？", "部分组件缺少直链", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }
            }

            // A running IDE only triggers a warning, which the user may override.
            if (Engine.IdeRunning())
            {
                if (MessageBox.Show("检测到 Arduino IDE 正在运行。\n安装过程需要写入其数据目录，请先完全退出 IDE。\n\n是否继续（可能导致部分文件写入失败）？",
                    "请关闭 Arduino IDE", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // Below 4 GB free a warning appears but installation continues, and a negative
            // (unknown) value skips the check. For example, 3.2 GB warns while 5.0 GB does not.
            double free = _engine.FreeSpaceGB();
            if (free >= 0 && free < 4)
            {
                MessageBox.Show(string.Format("磁盘剩余空间仅 {0:0.0} GB，安装约需 3.5 GB，空间可能不足。", free),
                    "空间不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            SetBusy(true);
            _cts = new CancellationTokenSource();

            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // controls are updated directly. Indeterminate reports start the pulse; determinate
            // ones stop it and show the percentage truncated, so 42.7 shows 42%.
            IProgress<ProgressInfo> prog = new Progress<ProgressInfo>(delegate(ProgressInfo p)
            {
                if (p.Indeterminate) StartPulse(); else { StopPulse(); Bar.Value = p.Percent; }
                // An empty Head or Detail leaves the previous text in place.
                if (!string.IsNullOrEmpty(p.Head)) TxtHead.Text = p.Head;
                if (!string.IsNullOrEmpty(p.Detail)) TxtDetail.Text = p.Detail;
                TxtPct.Text = p.Indeterminate ? "" : ((int)p.Percent) + "%";
            });

            Stopwatch swTotal = Stopwatch.StartNew();
            try
            {
                AppendLog("=== 开始安装 ===");
                AppendLog(string.Format("环境：数据目录={0} · cli={1} · 已装核心={2} · 工具齐全={3}",
                    _engine.ArduinoData, _engine.CliExe ?? "(空)",
                    _engine.InstalledCoreVersion() ?? "(无)",
                    _engine.CoreToolsReady()));
                // Snapshots of the full lists are handed over, not just the ticked items.
                List<Selectable> files = _fileItems.ToList();
                List<Selectable> libs = _libItems.ToList();

                // An OperationCanceledException from here is reported as a cancel, and any other
                // exception as a failure.
                await _engine.InstallAsync(files, libs, ChkVerify.IsChecked == true, _man.baseUrl, prog, _cts.Token);

                // Detection reruns so the labels and _envOk reflect the new installation before
                // the core version is logged.
                DetectEnv();
                string verAfter = _engine.InstalledCoreVersion();
                AppendLog("=== 核心安装完成：esp32 " + verAfter + " ===");

                // Compile checks only log their result; a failed check does not mark the run as
                // failed. The S3 board is tried only when the libs-esp32s3 package was ticked.
                if (ChkVerify.IsChecked == true)
                {
                    TxtHead.Text = "正在编译验证…";
                    Bar.IsIndeterminate = true;
                    AppendLog("开始编译验证（ESP32 经典版）…");
                    string err = await _engine.VerifyCompileAsync("esp32:esp32:esp32doit-devkit-v1");
                    if (err == null) AppendLog("编译验证通过：esp32:esp32:esp32doit-devkit-v1");
                    else AppendLog("编译验证失败：\n" + err);

                    if (_fileItems.Any(i => i.Key == "libs-esp32s3" && i.IsSelected))
                    {
                        AppendLog("开始编译验证（ESP32-S3）…");
                        string err2 = await _engine.VerifyCompileAsync("esp32:esp32:esp32s3");
                        if (err2 == null) AppendLog("编译验证通过：esp32:esp32:esp32s3");
                        else AppendLog("编译验证失败：\n" + err2);
                    }
                }

                // Forces the bar to 100% whatever the last progress report said.
                Bar.IsIndeterminate = false;
                Bar.Value = 100;
                TxtPct.Text = "100%";
                TxtHead.Text = "安装完成";
                swTotal.Stop();
                AppendLog(string.Format("=== 全部完成，总耗时 {0:0.0} 秒 ===", swTotal.Elapsed.TotalSeconds));
                TxtDetail.Text = "可在 Arduino IDE 中选择开发板开始使用";

                // The final dialog adds the library step only when library groups were ticked. It
                // warns to restart the IDE when the IDE is running now and libraries were added.
                bool addedLib = _libItems.Any(i => i.IsSelected);
                bool runningIde = Engine.IdeRunning();

                MessageBox.Show(
                    "安装完成，可以开始用了。\r\n" +
                    "\r\n" +
                    "下一步：\r\n" +
                    "1. 打开（或重启）Arduino IDE\r\n" +
                    "2. 工具 → 开发板 → esp32 → 选择你的板型\r\n" +
                    "3. 工具 → 端口 → 选择串口\r\n" +
                    (addedLib ? "4. 项目 → 加载库 → 能看到刚装的库\r\n" : "") +
                    "\r\n已装核心：esp32 " + _engine.InstalledCoreVersion() +
                    (runningIde && addedLib ? "\r\n\r\n注意：Arduino IDE 现在正开着。它只在启动时扫描库目录，\r\n请关闭 IDE 再重新打开，否则看不到新装的库。" : ""),
                    "安装成功", MessageBoxButton.OK,
                    (runningIde && addedLib) ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                AppendLog("用户已取消");
                TxtHead.Text = "已取消";
            }
            catch (Exception ex)
            {
                AppendLog("!! 安装失败：" + ex.Message);
                TxtHead.Text = "安装失败";
                TxtDetail.Text = ex.Message;
                MessageBox.Show("安装失败：\n\n" + ex.Message + "\n\n详细信息请查看运行日志。",
                    "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enables the buttons and stops the pulse on every exit path.
                SetBusy(false);
                if (_cts != null) { _cts.Dispose(); _cts = null; }
            }
        }

        /// <summary>
        /// Toggles the install buttons and the progress display. The language button stays disabled
        /// during a run, and afterwards it depends on whether an IDE was found.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            BtnInstall.IsEnabled = !busy;
            BtnInstallAll.IsEnabled = !busy;
            BtnChinese.IsEnabled = !busy && _engine != null && _engine.IdeExe != null;
            BtnInstall.Content = busy ? "安装中…" : "开始安装";
            if (!busy)
            {
                StopPulse();
            }
            else
            {
                // Entering the busy state resets the bar to 0, so the first pulse tick jumps to 6.
                Bar.Value = 0;
                TxtPct.Text = "";
                TxtHead.Text = "准备中…";
            }
        }

        /// <summary>
        /// Starts a 60 ms timer that moves the bar for indeterminate progress. A second call while
        /// the timer is running does nothing.
        /// </summary>
        private void StartPulse()
        {
            if (_pulse != null) return;
            _pulse = new DispatcherTimer();
            _pulse.Interval = TimeSpan.FromMilliseconds(60);
            _pulse.Tick += delegate
            {
                // 不确定进度：走到头就跳回起点，避免看起来冻结
                double v = Bar.Value + 1.8;
                // Each tick adds 1.8, and values above 96 or below 6 wrap to 6. Starting from 6,
                // one sweep takes 51 ticks, about 3 seconds.
                if (v > 96 || v < 6) v = 6;
                Bar.Value = v;
            };
            _pulse.Start();
        }

        /// <summary>
        /// Nulling the field lets StartPulse build a new timer next time; the bar keeps its current
        /// value.
        /// </summary>
        private void StopPulse()
        {
            if (_pulse == null) return;
            _pulse.Stop();
            _pulse = null;
        }

        #endregion
    }
}
