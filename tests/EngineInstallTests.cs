/*
 * Drives Engine.InstallAsync end to end: from a local folder, from a loopback HTTP server with
 * cache reuse, on a digest mismatch and on a mid-download cancel. It also runs VerifyCompileAsync
 * against the CLI that MakeIde provides. Archives come from the ProfileTest helper MakeZip, which
 * takes pairs of entry path and content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Esp32Offline.Tests
{
    public class EngineInstallTests : ProfileTest
    {
        static Manifest NewManifest(params FileEntry[] files)
        {
            return new Manifest
            {
                core = new CoreInfo { packager = "esp32", architecture = "esp32", platform = "3.3.12" },
                files = files.ToList(),
                libraryGroups = new List<LibraryGroup>(),
                libraries = new List<LibEntry>()
            };
        }

        static List<Selectable> Items(Manifest man, params string[] selected)
        {
            // One Selectable per manifest file, checked only when its id is among the selected
            // ones.
            return man.files.Select(f => new Selectable { Key = f.id, IsSelected = selected.Contains(f.id) }).ToList();
        }

        static List<Selectable> Groups(Manifest man, params string[] selected)
        {
            return man.libraryGroups.Select(g => new Selectable { Key = g.id, IsSelected = selected.Contains(g.id) }).ToList();
        }

        static string CoreZip(string path)
        {
            // A core 3.3.12 with platform.txt, a boards.txt defining esp32doit-devkit-v1, and one
            // toolchain file, so both InstalledCoreVersion and CoreToolsReady succeed once it is
            // unpacked.
            return MakeZip(path,
                "packages/esp32/hardware/esp32/3.3.12/platform.txt", PlatformTxt,
                "packages/esp32/hardware/esp32/3.3.12/boards.txt", "esp32doit-devkit-v1.name=DOIT ESP32 DEVKIT V1\n",
                "packages/esp32/tools/esp-x32/2411/bin/readme.txt", "toolchain");
        }

        /// <summary>Serves the files of a folder on a loopback port until disposed.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener _http = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Request paths in arrival order; the tests count them to prove cache hits made no
            /// request.
            /// </summary>
            public readonly List<string> Asked = new List<string>();

            public Server(string root)
            {
                // Binding port 0 lets the system pick a free loopback port, which is released and
                // then given to HttpListener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _http.Prefixes.Add(Url);
                _http.Start();
                Task.Run(delegate
                {
                    while (_http.IsListening)
                    {
                        HttpListenerContext c;
                        // GetContext throws once Dispose closes the listener, which ends the loop.
                        try { c = _http.GetContext(); } catch { return; }
                        // Locked because the test thread reads the list while this loop adds to
                        // it.
                        lock (Asked) Asked.Add(c.Request.Url.AbsolutePath);
                        // Unescaping maps core%203.3.12.zip back to the file name with a space.
                        string f = Path.Combine(root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/')));
                        if (File.Exists(f))
                        {
                            byte[] data = File.ReadAllBytes(f);
                            // Setting the length sends Content-Length, which lets Obtain compute
                            // real percentages.
                            c.Response.ContentLength64 = data.Length;
                            c.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                });
            }

            public void Dispose() { _http.Close(); }
        }

        [Fact]
        public async Task Install_FromLocalFolder_PutsCoreAndLibrariesInPlace()
        {
            string src = Path.Combine(Work, "offline");
            string coreZip = CoreZip(Path.Combine(src, "core.zip"));
            MakeZip(Path.Combine(src, "libs.zip"),
                "libraries/Foo/Foo.h", "foo", "libraries/Foo/src/Foo.cpp", "foo", "libraries/Bar/Bar.h", "bar");
            MakeZip(Path.Combine(src, "libs2.zip"), "more/Baz/Baz.h", "baz");
            // An upper-case digest checks that the comparison ignores case. The ide entry has
            // neither local file nor URL, but it is left unselected.
            var man = NewManifest(
                new FileEntry { id = "esp32-core", name = "core", file = "core.zip", group = "core", sha256 = FastBuild.Sha256(coreZip).ToUpperInvariant() },
                new FileEntry { id = "arduino-ide", name = "ide", file = "ide.zip", group = "ide" });
            man.libraryBundle = new BundleInfo { file = "libs.zip", prefix = "libraries/" };
            man.libraryBundle2 = new BundleInfo { file = "libs2.zip", prefix = "more/" };
            // Groups a and b both name Foo, so Distinct must install it once; group c is not
            // selected, so Bar must stay absent.
            man.libraryGroups.Add(new LibraryGroup { id = "a", folders = new List<string> { "Foo", "Baz" } });
            man.libraryGroups.Add(new LibraryGroup { id = "b", folders = new List<string> { "Foo" } });
            man.libraryGroups.Add(new LibraryGroup { id = "c", folders = new List<string> { "Bar" } });
            man.libraries.Add(new LibEntry { folder = "Foo", bundle = "libs.zip" });
            // Baz's entry points to libs2.zip, so it is read from the second bundle under prefix
            // more/.
            man.libraries.Add(new LibEntry { folder = "Baz", bundle = "libs2.zip" });

            string libs = Path.Combine(Home, "Arduino", "libraries");
            Directory.CreateDirectory(Path.Combine(libs, "Foo"));
            // A stale file in an existing Foo folder must vanish, since the folder is deleted
            // before unpacking.
            File.WriteAllText(Path.Combine(libs, "Foo", "old.h"), "older copy");

            var engine = new Engine(man) { LocalSourceDir = src };
            var log = new List<string>();
            engine.Log += s => { lock (log) log.Add(s); };
            await engine.InstallAsync(Items(man, "esp32-core"), Groups(man, "a", "b"), true, "", null, CancellationToken.None);

            Assert.Equal("3.3.12", engine.InstalledCoreVersion());
            Assert.True(engine.CoreToolsReady());
            Assert.True(File.Exists(Path.Combine(libs, "Foo", "Foo.h")));
            Assert.True(File.Exists(Path.Combine(libs, "Foo", "src", "Foo.cpp")));
            Assert.False(File.Exists(Path.Combine(libs, "Foo", "old.h")));
            Assert.Equal("baz", File.ReadAllText(Path.Combine(libs, "Baz", "Baz.h")));
            Assert.False(Directory.Exists(Path.Combine(libs, "Bar")));
            Assert.False(Directory.Exists(Path.Combine(Local, "Programs")));
            // Local packages are used in place, so no cache folder appears.
            Assert.False(Directory.Exists(engine.CacheDir));
            Assert.NotEmpty(log);
        }

        [Fact]
        public async Task Install_Downloads_ThroughBaseUrlAndUrlOverride_ThenReusesTheCache()
        {
            string site = Path.Combine(Work, "site");
            // The IDE archive has its exe at the root, so it unpacks straight into
            // Local\Programs\Arduino IDE.
            MakeZip(Path.Combine(site, "pkg", "ide.zip"), "Arduino IDE.exe", "");
            CoreZip(Path.Combine(site, "mirror", "core 3.3.12.zip"));
            using (var server = new Server(site))
            {
                var man = NewManifest(
                    new FileEntry { id = "arduino-ide", name = "ide", file = "ide.zip", group = "ide" },
                    new FileEntry { id = "esp32-core", name = "core", file = "core 3.3.12.zip", group = "core", url = server.Url + "mirror/core%203.3.12.zip" });
                var engine = new Engine(man);
                var reports = new List<ProgressInfo>();
                await engine.InstallAsync(Items(man, "arduino-ide", "esp32-core"), Groups(man), false, server.Url + "pkg/",
                    new SyncProgress(p => reports.Add(p)), CancellationToken.None);

                Assert.True(File.Exists(Path.Combine(Local, "Programs", "Arduino IDE", "Arduino IDE.exe")));
                Assert.True(new FastBuild(engine.ArduinoData).Detect().IdeOk);
                Assert.Equal("3.3.12", engine.InstalledCoreVersion());
                // Both downloads stay in the cache under their manifest file names, spaces
                // included.
                Assert.Equal(new[] { "core 3.3.12.zip", "ide.zip" }, Directory.GetFiles(engine.CacheDir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
                // Since the server sends Content-Length, at least one determinate report must
                // reach exactly 100.
                Assert.Contains(reports, p => !p.Indeterminate && p.Percent == 100);
                // One request per package proves each was fetched once.
                Assert.Equal(2, server.Asked.Count);

                Directory.Delete(Path.Combine(engine.ArduinoData, "packages"), true);
                await engine.InstallAsync(Items(man, "esp32-core"), Groups(man), false, server.Url + "pkg/", null, CancellationToken.None);
                Assert.Equal("3.3.12", engine.InstalledCoreVersion());
                // With no digest and no size, an existing cache file is accepted, so the reinstall
                // makes no new request.
                Assert.Equal(2, server.Asked.Count);
            }
        }

        [Fact]
        public async Task Install_StopsOnShaMismatch_AndKeepsNoBadDownload()
        {
            string site = Path.Combine(Work, "site");
            CoreZip(Path.Combine(site, "core.zip"));
            using (var server = new Server(site))
            {
                // A manifest digest the served file does not have.
                var man = NewManifest(new FileEntry { id = "esp32-core", name = "core", file = "core.zip", group = "core", sha256 = new string('0', 64) });
                var engine = new Engine(man);
                var ex = await Assert.ThrowsAsync<Exception>(() =>
                    engine.InstallAsync(Items(man, "esp32-core"), Groups(man), false, server.Url, null, CancellationToken.None));
                Assert.Contains("core.zip", ex.Message);
                // The failed .part is removed in the finally block and nothing is moved into the
                // cache.
                Assert.Empty(Directory.GetFiles(engine.CacheDir));
                Assert.Null(engine.InstalledCoreVersion());
            }
        }

        [Fact]
        public async Task Install_CancelledMidDownload_EndsInOperationCanceled()
        {
            string site = Directory.CreateDirectory(Path.Combine(Work, "site")).FullName;
            // 600000 bytes span several read buffers, so cancellation falls between reads; the
            // content is never unpacked.
            File.WriteAllBytes(Path.Combine(site, "core.zip"), Enumerable.Range(0, 600000).Select(i => (byte)(i * 7919 >> 3)).ToArray());
            using (var server = new Server(site))
            using (var cts = new CancellationTokenSource())
            {
                var man = NewManifest(new FileEntry { id = "esp32-core", name = "core", file = "core.zip", group = "core" });
                var engine = new Engine(man);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    engine.InstallAsync(Items(man, "esp32-core"), Groups(man), false, server.Url,
                        new SyncProgress(p => cts.Cancel()), cts.Token));
                // Cancelling must also leave no partial file behind.
                Assert.Empty(Directory.GetFiles(engine.CacheDir));
            }
        }

        [Fact]
        public async Task VerifyCompile_PassesOnlyForABoardTheCoreDefines()
        {
            var engine = new Engine(NewManifest());
            // Before Detect, CliExe is null, so the failure text names arduino-cli.
            Assert.Contains("arduino-cli", await engine.VerifyCompileAsync("esp32:esp32:esp32doit-devkit-v1"));

            engine.ManualIdeDir = MakeIde(Path.Combine(Work, "Arduino IDE"), true);
            string reason;
            Assert.True(engine.Detect(out reason), reason);
            MakeCore(engine.ArduinoData, "3.3.12", true);

            // esp32doit-devkit-v1 is defined in the core's boards.txt, so the compile succeeds and
            // returns null.
            Assert.Null(await engine.VerifyCompileAsync("esp32:esp32:esp32doit-devkit-v1"));
            string err = await engine.VerifyCompileAsync("esp32:esp32:esp32s3");
            Assert.NotNull(err);
            // The board is not in the core, so the output returned for display must name it.
            Assert.Contains("esp32s3", err);
        }

        /// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
        sealed class SyncProgress : IProgress<ProgressInfo>
        {
            readonly Action<ProgressInfo> _on;
            public SyncProgress(Action<ProgressInfo> on) { _on = on; }
            /// <summary>
            /// Reports run synchronously on the reporting thread, which lets the cancel test stop
            /// the loop at a known point.
            /// </summary>
            public void Report(ProgressInfo p) { _on(p); }
        }
    }
}
