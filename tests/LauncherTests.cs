/*
 * End-to-end and unit tests for LauncherForm. The end-to-end tests serve folders over HTTP with
 * Server, run the form with Launcher, and then check status text and the files in the game folder.
 * Sample is the prepared site under stubs, and Site builds small temporary sites from path and
 * content pairs. Call invokes private static helpers directly, and the tests cover the version
 * check, version parsing, updates through a directory index or through filelist.txt, and starting
 * login.dll.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TelnoVo.Tests
{
    public class LauncherTests
    {
        private static readonly string Sample = Path.Combine(Launcher.Stubs, "site");

        /// <summary>A temp server root with the given files, as pairs of relative path and content.</summary>
        private static string Site(params string[] files)
        {
            string root = Path.Combine(Path.GetTempPath(), "telnovo-site-" + Guid.NewGuid().ToString("N"));
            // Arguments come in path and content pairs, so an odd count throws at files[i + 1].
            for (int i = 0; i < files.Length; i += 2)
            {
                string f = Path.Combine(root, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, files[i + 1]);
            }
            // The root is created even with no files, so Site() gives an empty served folder.
            Directory.CreateDirectory(root);
            return root;
        }

        private static T Call<T>(string method, params object[] args)
        {
            // Invokes a private static LauncherForm method by name, with no instance.
            return (T)typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void CheckOffersNewerVersionOnly()
        {
            using (var server = new Server(Sample))
            {
                using (var l = new Launcher(server.Url, "1.0"))
                {
                    // Local 1.0 is older than server 2.0, so the update button is shown and
                    // labelled with the new version.
                    l.WaitStatus("发现新版本 2.0");
                    Button update = l.Field<Button>("_btnUpdate");
                    l.OnUi(delegate { Assert.True(update.Visible); Assert.Equal("更新到 2.0", update.Text); });
                }
                // Equal versions offer nothing.
                using (var l = new Launcher(server.Url, "2.0"))
                    l.WaitStatus("没有新的文件需要更新");
            }
        }

        [Fact]
        public void CheckReportsUnreachableServerAndUnknownVersion()
        {
            // A free port with nothing listening stands for an unreachable server.
            using (var l = new Launcher("http://127.0.0.1:" + Launcher.FreePort() + "/", "1.0"))
                l.WaitStatus("暂时无法获取更新信息");
            // An updater.txt holding HTML gives an unrecognised version, and the detail line shows
            // the raw text.
            using (var server = new Server(Site("updater/updater.txt", "<html>not found</html>")))
            using (var l = new Launcher(server.Url, "1.0"))
                Assert.Contains("<html>not found</html>", l.WaitStatus("服务器版本无法识别"));
        }

        [Fact]
        public void VersionRules()
        {
            // The BOM, the leading "v" and the trailing CRLF are stripped, leaving "2.0".
            Assert.Equal("2.0", Call<string>("ExtractVersion", "\uFEFFv2.0\r\n"));
            // Parts are compared as numbers, so 10 beats 9, where a string comparison would give
            // the opposite.
            Assert.Equal(1, Call<int>("CompareVersion", "1.10", "1.9"));
            // A missing part counts as zero, so "2" equals "2.0".
            Assert.Equal(0, Call<int>("CompareVersion", "2", "2.0"));
        }

        [Fact]
        public void UpdateDownloadsIndexIntoAppDirAndPacks()
        {
            using (var server = new Server(Sample))
            using (var l = new Launcher(server.Url, "1.0"))
            {
                // A telnovo.exe is placed in the folder, and the assert below shows that the
                // update leaves it unchanged.
                File.WriteAllText(Path.Combine(l.Dir, "telnovo.exe"), "running launcher");
                File.Copy(Path.Combine(Launcher.Stubs, "eat.exe"), Path.Combine(l.Dir, "eat.exe"));
                l.WaitStatus("发现新版本 2.0");
                l.OnUi(delegate { l.Field<Button>("_btnUpdate").PerformClick(); });
                // The detail reports that eat.exe ran and exited with code 0.
                Assert.Contains("eat.exe 退出码 0", l.WaitStatus("更新完成\n"));
                string updater = Path.Combine(Sample, "updater");
                foreach (string rel in new[] { "login.dll", "data/notice.txt", "data/maps/map1.txt" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(updater, rel)), File.ReadAllBytes(Path.Combine(l.Dir, rel)));
                Assert.Equal("running launcher", l.Read("telnovo.exe"));
                // upver.txt may be written with a BOM, so the BOM is trimmed before checking that
                // it now holds the new version.
                Assert.Equal("2.0", l.Read("upver.txt").Trim('\uFEFF'));
                Assert.True(File.Exists(Path.Combine(l.Dir, "data.pak")));
            }
        }

        [Fact]
        public void UpdateFallsBackToFileListAndFailsWithoutEither()
        {
            // An index.html makes http.server serve that page instead of a listing, which forces
            // the filelist.txt fallback. The list has a comment line, a valid entry and an entry
            // that climbs out of updater, with evil.txt placed where that path would lead.
            string site = Site("updater/updater.txt", "2.0", "updater/index.html", "<html>no index</html>",
                               "updater/filelist.txt", "# files\r\ndata/a.txt\r\n../evil.txt\r\n",
                               "updater/data/a.txt", "A", "evil.txt", "E");
            using (var server = new Server(site))
            using (var l = new Launcher(server.Url, "1.0"))
            {
                l.WaitStatus("发现新版本 2.0");
                l.OnUi(delegate { l.Field<Button>("_btnUpdate").PerformClick(); });
                // Only one file is counted: the comment line is skipped and the ../ entry is not
                // fetched.
                Assert.Contains("已更新 1 个文件", l.WaitStatus("更新完成\n"));
                Assert.Equal("A", l.Read("data/a.txt"));
                // Nothing was written next to the game folder.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(l.Dir), "evil.txt")));
            }
            site = Site("updater/updater.txt", "2.0", "updater/index.html", "<html>no index</html>",
                        "updater/filelist.txt", "data/gone.txt\r\n");
            using (var server = new Server(site))
            using (var l = new Launcher(server.Url, "1.0"))
            {
                l.WaitStatus("发现新版本 2.0");
                l.OnUi(delegate { l.Field<Button>("_btnUpdate").PerformClick(); });
                l.WaitStatus("更新完成（有 1 个文件失败）");
                // After any failed file the stored version stays 1.0, so the update is offered
                // again.
                Assert.Equal("1.0", l.Read("upver.txt"));
            }
            // The empty site has no updater.txt, so the check fails and the update button stays
            // hidden. OnUpdateClick is therefore called directly through reflection.
            using (var server = new Server(Site()))
            using (var l = new Launcher(server.Url, "1.0"))
            {
                l.WaitStatus("暂时无法获取更新信息");
                MethodInfo click = typeof(LauncherForm).GetMethod("OnUpdateClick", BindingFlags.NonPublic | BindingFlags.Instance);
                l.OnUi(delegate { click.Invoke(l.Form, new object[] { null, EventArgs.Empty }); });
                Assert.Contains("上传 filelist.txt", l.WaitStatus("更新失败：服务器未开启目录索引，且没有 filelist.txt"));
            }
        }

        [Fact]
        public void StartRunsLoginDllThroughDllHostAndHides()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts the stub rundll32 first on PATH, and the finally block restores PATH. Its log
            // lands in l.Dir because StartLoginDll uses AppDir as the working directory.
            Environment.SetEnvironmentVariable("PATH", Launcher.Stubs + Path.PathSeparator + path);
            try
            {
                using (var l = new Launcher("http://127.0.0.1:" + Launcher.FreePort() + "/", "1.0"))
                {
                    string err;
                    // Run before login.dll exists, to hit the missing-file branch.
                    Assert.False(Program.StartLoginDll(out err));
                    Assert.Equal("未找到 login.dll", err);
                    // Only the file's existence matters, not its content.
                    File.WriteAllText(Path.Combine(l.Dir, "login.dll"), "dll");
                    l.WaitStatus("暂时无法获取更新信息");
                    bool visible = true;
                    // Visible is read in the same UI call as the click, so it shows the state
                    // right after the click, when the form has hidden.
                    l.OnUi(delegate { l.Field<Button>("_btnStart").PerformClick(); visible = l.Form.Visible; });
                    Assert.False(visible);
                    string log = Path.Combine(l.Dir, "rundll32.log");
                    // StartLoginDll does not wait for the process, so the test polls for up to
                    // about 10 seconds until the stub writes its log.
                    for (int i = 0; i < 100 && !File.Exists(log); i++)
                        System.Threading.Thread.Sleep(100);
                    Assert.Equal("started " + Path.Combine(l.Dir, "login.dll") + " entry Start", File.ReadAllText(log).Trim());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
