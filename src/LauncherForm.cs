/*
 * Runs a launcher window that compares a version string from the server with the local upver.txt,
 * downloads the server's updater directory into the application folder, runs eat.exe afterwards,
 * and finally calls Program.StartLoginDll. The constructor builds the controls, resolves the
 * updater base URL from url.txt, and starts the version check once the window is shown. Checking
 * and updating run on thread-pool threads and change controls only through Ui, while the shared
 * _busy flag keeps the check, the update and the start button from overlapping. Files are found by
 * crawling HTML directory listings, falling back to filelist.txt, and each is written through a
 * .part file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TelnoVo
{
    sealed class LauncherForm : Form
    {
        /// <summary>
        /// Limits for collecting files: Crawl stops descending past depth 32, and both Crawl and
        /// LoadFileList stop adding entries at 50000.
        /// </summary>
        private const int MaxDepth = 32;
        private const int MaxFiles = 50000;
        /// <summary>
        /// _status holds the main message and _detail the secondary line, which SetStatus may leave
        /// unchanged.
        /// </summary>
        private readonly Label _status = new Label();
        private readonly Label _detail = new Label();
        private readonly Button _btnUpdate = new Button();
        private readonly Button _btnStart = new Button();
        private readonly ProgressBar _bar = new ProgressBar();
        /// <summary>
        /// Directory URL ending in a slash, set only in the constructor; every request appends a
        /// relative name to it, so the trailing slash is required.
        /// </summary>
        private string _updaterBase;
        /// <summary>
        /// Last version parsed by the check; OnUpdateClick copies it before its worker starts and
        /// writes it to upver.txt only when every download succeeded.
        /// </summary>
        private string _remoteVersion = "";
        private string _localVersion = "";
        /// <summary>
        /// Set on the UI thread before work is queued and cleared only inside Ui callbacks, so it
        /// is read and written on the UI thread alone.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Group 1 captures a double-quoted href and group 2 a single-quoted one, so exactly one
        /// succeeds per match; unquoted href values are not matched at all.
        /// </summary>
        private static readonly Regex HrefRegex = new Regex(
            "<a\\s+href\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public LauncherForm()
        {
            BuildUi();
            _updaterBase = ResolveUpdaterBase();
            // The check waits for Shown so the window handle exists before the worker's Ui call
            // uses BeginInvoke.
            Shown += delegate { CheckUpdateAsync(); };
        }

        private void BuildUi()
        {
            Text = "御剑天堂登录器  v3.0.1";
            // A failed icon extraction is ignored and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(24, 24, 28);
            ForeColor = Color.FromArgb(230, 230, 235);
            Font = UiFont(9f, FontStyle.Regular);
            DoubleBuffered = true;

            var title = new Label();
            title.Text = "御剑天堂登录器";
            title.Font = UiFont(20f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(226, 196, 120);
            title.AutoSize = true;
            title.Location = new Point(24, 18);
            Controls.Add(title);

            _status.Text = "正在检查更新…";
            _status.Font = UiFont(10f, FontStyle.Regular);
            _status.ForeColor = Color.FromArgb(235, 235, 240);
            _status.AutoSize = false;
            _status.Location = new Point(26, 78);
            _status.Size = new Size(508, 26);
            Controls.Add(_status);

            _detail.Text = "";
            _detail.ForeColor = Color.FromArgb(150, 150, 158);
            _detail.AutoSize = false;
            _detail.Location = new Point(26, 108);
            _detail.Size = new Size(508, 46);
            Controls.Add(_detail);

            _bar.Location = new Point(26, 166);
            _bar.Size = new Size(508, 16);
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Maximum = 100;
            // The bar is visible only while an update runs.
            _bar.Visible = false;
            Controls.Add(_bar);

            StyleButton(_btnUpdate, "更新", 296, 222, 110, 42);
            // Stays hidden until the check finds a strictly newer server version.
            _btnUpdate.Visible = false;
            _btnUpdate.Click += OnUpdateClick;
            Controls.Add(_btnUpdate);

            StyleButton(_btnStart, "开始", 414, 222, 120, 42);
            _btnStart.Font = UiFont(11f, FontStyle.Bold);
            _btnStart.BackColor = Color.FromArgb(200, 162, 74);
            _btnStart.ForeColor = Color.FromArgb(28, 22, 8);
            _btnStart.Click += OnStartClick;
            Controls.Add(_btnStart);

            AcceptButton = _btnStart;
        }

        /// <summary>
        /// Returns the first candidate family whose created font reports that same name;
        /// System.Drawing substitutes another family for a missing one instead of throwing, and the
        /// name comparison detects that. Falls back to the generic sans-serif family.
        /// </summary>
        private static Font UiFont(float size, FontStyle style)
        {
            string[] candidates = new string[]
            {
                "Microsoft YaHei UI",
                "Microsoft YaHei",
                "SimHei",
                "Tahoma"
            };
            foreach (string name in candidates)
            {
                try
                {
                    Font f = new Font(name, size, style);
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                        return f;
                }
                catch { }
            }
            return new Font(FontFamily.GenericSansSerif, size, style);
        }

        private static void StyleButton(Button b, string text, int x, int y, int w, int h)
        {
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 100);
            b.BackColor = Color.FromArgb(44, 44, 50);
            b.ForeColor = Color.FromArgb(228, 228, 232);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Runs the action on the UI thread: queued with BeginInvoke from workers, run inline when
        /// already on the UI thread, and dropped once the form is disposed. BeginInvoke does not
        /// wait, so a worker continues before the action runs.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }

        private void SetStatus(string text, string detail)
        {
            Ui(delegate
            {
                _status.Text = text;
                // A null detail leaves the second line unchanged, while an empty string clears it.
                if (detail != null)
                    _detail.Text = detail;
            });
        }

        // ---------------- config ----------------

        /// <summary>从 url.txt 推导 updater 目录地址 (http://host:port/updater/)。</summary>
        private string ResolveUpdaterBase()
        {
            try
            {
                string urlFile = Path.Combine(Program.AppDir, "url.txt");
                if (!File.Exists(urlFile))
                    return "http://updates.example:18080/updater/";
                string u = File.ReadAllText(urlFile, Encoding.Default).Trim();
                if (u.Length == 0)
                    return "http://updates.example:18080/updater/";
                Uri uri = new Uri(u);
                string origin = uri.Scheme + "://" + uri.Authority;
                return origin + "/updater/";
            }
            catch
            {
                return "http://updates.example:18080/updater/";
            }
        }

        /// <summary>
        /// Reads upver.txt anew on each access; a missing or unreadable file gives an empty string,
        /// which CompareVersion treats as version 0.
        /// </summary>
        private string LocalVersion
        {
            get
            {
                try
                {
                    string f = Path.Combine(Program.AppDir, "upver.txt");
                    return File.Exists(f) ? File.ReadAllText(f, Encoding.Default).Trim() : "";
                }
                catch { return ""; }
            }
        }

        private void CheckUpdateAsync()
        {
            // Does nothing while an update or another check holds _busy.
            if (_busy) return;
            _busy = true;
            _localVersion = LocalVersion;
            SetStatus("正在检查更新…", "当前版本 " + (_localVersion.Length == 0 ? "(无 upver.txt)" : _localVersion));
            _btnUpdate.Visible = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string remote = "";
                string err = null;
                string rawContent = null;
                try
                {
                    // 12000 ms applies to both connecting and reading.
                    rawContent = HttpGetString(_updaterBase + "updater.txt", 12000);
                    remote = ExtractVersion(rawContent);
                }
                catch (Exception e) { err = e.Message; }
                // All result handling returns to the UI thread; the worker only fills remote, err
                // and rawContent.
                Ui(delegate
                {
                    _busy = false;
                    if (err != null)
                    {
                        // A network error only reports the server address; the update button stays
                        // hidden and starting remains possible.
                        SetStatus("暂时无法获取更新信息，可直接开始游戏", "更新服务器: " + _updaterBase);
                        return;
                    }
                    _remoteVersion = remote;
                    if (remote.Length == 0)
                    {
                        // Shows at most 80 characters of the raw reply on one line, so the detail
                        // label reveals what the server sent instead of a version.
                        string rawShort = (rawContent ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                        if (rawShort.Length > 80) rawShort = rawShort.Substring(0, 80) + "…";
                        SetStatus("服务器版本无法识别（应为纯文本，如 2.0）",
                                  "地址: " + _updaterBase + "updater.txt" + Environment.NewLine +
                                  "内容: " + (rawShort.Length == 0 ? "(空)" : rawShort));
                        return;
                    }
                    // Only a strictly newer remote version offers the update; equal or older falls
                    // through to the no-update message.
                    int cmp = CompareVersion(remote, _localVersion);
                    if (cmp > 0)
                    {
                        SetStatus("发现新版本 " + remote, "当前版本 " + _localVersion + "，点击“更新”下载并打包");
                        _btnUpdate.Text = "更新到 " + remote;
                        _btnUpdate.Visible = true;
                        return;
                    }
                    SetStatus("没有新的文件需要更新", "当前版本 " + _localVersion + "（服务器 " + remote + "）");
                });
            });
        }

        /// <summary>从 updater.txt 取出版本号（容忍 UTF-8 BOM、v 前缀）。</summary>
        private static string ExtractVersion(string raw)
        {
            string t = (raw ?? "").Trim();
            t = t.TrimStart('\uFEFF').Trim(); // UTF-8 BOM
            if (t.Length == 0) return "";
            // The whole trimmed text must be a dotted number: 'v2.0' gives '2.0', but '2.0 beta'
            // or two lines give an empty string, which the caller reports as unrecognized.
            Match whole = Regex.Match(t, @"^[vV]?(\d+(?:\.\d+)*)$");
            return whole.Success ? whole.Groups[1].Value : "";
        }

        /// <summary>
        /// Compares dot-separated parts numerically, treating missing or non-numeric parts as 0:
        /// '2.10' against '2.9' compares 10 with 9 and returns 1, '2.0' equals '2', and an empty
        /// local version equals '0', so any nonzero remote version is newer.
        /// </summary>
        private static int CompareVersion(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// Disables both buttons and shows the bar, then on a worker builds the file list,
        /// downloads each entry, records the version and runs eat.exe; the success and failure
        /// paths both clear _busy and re-enable buttons inside Ui.
        /// </summary>
        private void OnUpdateClick(object sender, EventArgs e)
        {
            if (_busy) return;
            _busy = true;
            _btnUpdate.Enabled = false;
            _btnStart.Enabled = false;
            _bar.Visible = true;
            _bar.Value = 0;
            SetStatus("正在扫描服务器目录…", "更新目录: " + _updaterBase);
            // Captured before queuing so the version written later is the one the button offered.
            string version = _remoteVersion;
            ThreadPool.QueueUserWorkItem(delegate
            {
                int okFiles = 0;
                int failFiles = 0;
                try
                {
                    List<RemoteFile> files = new List<RemoteFile>();
                    HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string listingError = null;
                    // listingError keeps the message of the first listing fetch that failed.
                    Crawl(_updaterBase, "", 0, files, visited, ref listingError);
                    // filelist.txt is read only when crawling produced nothing, such as an
                    // unreachable listing page or one without usable links.
                    if (files.Count == 0)
                        files = LoadFileList(_updaterBase);
                    if (files.Count == 0)
                    {
                        // The catch below searches this message for filelist.txt to pick its hint
                        // text.
                        if (listingError != null)
                            throw new Exception("服务器未开启目录索引，且没有 filelist.txt");
                        throw new Exception("服务器目录里没有可下载的文件");
                    }
                    int idx = 0;
                    foreach (RemoteFile rf in files)
                    {
                        idx++;
                        // pos and rel are copied per iteration because the delegate runs later on
                        // the UI thread. The bar shows files already handled: with 4 files it
                        // moves 0, 25, 50, 75, then 100 after the loop.
                        int pos = idx;
                        string rel = rf.RelPath;
                        Ui(delegate
                        {
                            SetStatus("正在更新 (" + pos + "/" + files.Count + ")", rel);
                            _bar.Value = Math.Min(100, (int)((pos - 1) * 100.0 / files.Count));
                        });
                        try
                        {
                            // A path that resolves outside the application directory throws here
                            // and counts as a failed file.
                            string dst = SafeLocalPath(rel);
                            string fileName = Path.GetFileName(dst);
                            // A file named telnovo.exe in any folder is skipped and counted
                            // neither as success nor failure.
                            if (string.Equals(fileName, "telnovo.exe", StringComparison.OrdinalIgnoreCase))
                                continue;
                            HttpDownload(rf.Url, dst, 300000);
                            okFiles++;
                        }
                        catch
                        {
                            // Any per-file error only increments failFiles, so the rest of the
                            // list still downloads.
                            failFiles++;
                        }
                    }
                    Ui(delegate { _bar.Value = 100; });
                    // upver.txt changes only when no file failed, so a partial update is still
                    // reported as newer on the next check.
                    if (failFiles == 0)
                        try { File.WriteAllText(Path.Combine(Program.AppDir, "upver.txt"), version, Encoding.Default); } catch { }
                    Ui(delegate { SetStatus("正在打包，请稍候（eat.exe）…", "把 data 里的图档/对话档压进 pak"); });
                    // eat.exe runs even when some files failed; its result text is appended to the
                    // final detail line.
                    string eatMsg = RunEat();
                    Ui(delegate
                    {
                        _busy = false;
                        _btnStart.Enabled = true;
                        _btnUpdate.Visible = false;
                        _btnUpdate.Enabled = true;
                        _bar.Visible = false;
                        if (failFiles == 0)
                            SetStatus("更新完成", "已更新 " + okFiles + " 个文件；" + eatMsg);
                        else
                            SetStatus("更新完成（有 " + failFiles + " 个文件失败）", "成功 " + okFiles + "，失败 " + failFiles + "；" + eatMsg);
                    });
                }
                catch (Exception ex)
                {
                    Ui(delegate
                    {
                        _busy = false;
                        _btnStart.Enabled = true;
                        _btnUpdate.Enabled = true;
                        _bar.Visible = false;
                        string hint = "下载失败不影响开始游戏，可直接点“开始”";
                        // Listing and download setup errors both land here; the longer hint
                        // appears only for the filelist.txt message thrown above.
                        if (ex.Message.IndexOf("filelist.txt", StringComparison.OrdinalIgnoreCase) >= 0)
                            hint = "请让空间商开启目录索引，或上传 filelist.txt 到 /updater/" + Environment.NewLine +
                                   "（每行一个相对路径，如 data/xxx.txt）";
                        SetStatus("更新失败：" + ex.Message, hint);
                    });
                }
            });
        }

        /// <summary>递归抓取 nginx/Apache 风格目录页（仅 HTML &lt;a href&gt;）。</summary>
        private void Crawl(string dirUrl, string relPrefix, int depth, List<RemoteFile> outFiles,
                           HashSet<string> visited, ref string listingError)
        {
            // visited compares URLs case-insensitively, so each directory is fetched once and link
            // cycles end.
            if (depth > MaxDepth || outFiles.Count >= MaxFiles)
                return;
            if (!visited.Add(dirUrl))
                return;
            string html;
            try
            {
                html = HttpGetString(dirUrl, 20000);
            }
            catch (Exception e)
            {
                // Only the first listing failure is kept; later subdirectory failures are skipped
                // without a record.
                if (listingError == null)
                    listingError = e.Message;
                return;
            }

            foreach (Match m in HrefRegex.Matches(html))
            {
                string href = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (href.Length == 0)
                    continue;
                href = HtmlDecode(href).Trim();
                // Query links such as sort links, fragments, absolute paths, leading parent links
                // and links with a scheme are all dropped, leaving relative entries of the current
                // listing.
                if (href.Length == 0 ||
                    href.StartsWith("?") ||
                    href.StartsWith("#") ||
                    href.StartsWith("/") ||
                    href.StartsWith("../") ||
                    href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    href.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
                    href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A trailing slash marks a subdirectory. The local name is the unescaped last
                // segment: 'sub%20dir/' gives name 'sub dir' with isDir true.
                bool isDir = href.EndsWith("/");
                string decoded = Uri.UnescapeDataString(href);
                string name = decoded.TrimEnd('/');
                int slash = name.LastIndexOf('/');
                if (slash >= 0)
                    name = name.Substring(slash + 1);
                if (name.Length == 0 || name == "." || name == "..")
                    continue;

                Uri absUri;
                try
                {
                    // The escaped href is resolved against the page URL, so requests keep the
                    // server's encoding while local paths use the decoded name.
                    absUri = new Uri(new Uri(dirUrl), href);
                }
                catch
                {
                    continue;
                }

                if (isDir)
                {
                    // Names accumulate in relPrefix, building relative paths such as
                    // data/img/a.bmp for deeper files.
                    Crawl(absUri.AbsoluteUri, relPrefix + name + "/", depth + 1, outFiles, visited, ref listingError);
                    continue;
                }

                string rel = (relPrefix + name).Replace('\\', '/');
                // Only a filelist.txt at the top level is skipped; same-named files in subfolders
                // are still collected.
                if (string.Equals(rel, "filelist.txt", StringComparison.OrdinalIgnoreCase))
                    continue;
                outFiles.Add(new RemoteFile { Url = absUri.AbsoluteUri, RelPath = rel });
                if (outFiles.Count >= MaxFiles)
                    break;
            }
        }

        /// <summary>
        /// Handles only the five entities listed; any other entity text is left in the href
        /// unchanged.
        /// </summary>
        private static string HtmlDecode(string s)
        {
            if (s.IndexOf('&') < 0)
                return s;
            s = s.Replace("&amp;", "&");
            s = s.Replace("&quot;", "\"");
            s = s.Replace("&#39;", "'");
            s = s.Replace("&lt;", "<");
            s = s.Replace("&gt;", ">");
            return s;
        }

        /// <summary>
        /// Resolves rel under the full application directory and throws when the result lies
        /// outside it: 'data/a.txt' maps to AppDir\data\a.txt, while a rel normalizing to a parent
        /// folder or to the directory itself throws. The separator appended to baseDir stops a
        /// sibling folder whose name begins with the same text from passing.
        /// </summary>
        private static string SafeLocalPath(string rel)
        {
            string baseDir = Path.GetFullPath(Program.AppDir);
            string dst = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!dst.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("非法路径: " + rel);
            return dst;
        }

        /// <summary>
        /// Runs eat.exe without a window in the application folder and waits up to 600000 ms,
        /// killing it on timeout. Every outcome is returned as text rather than thrown, so the
        /// update flow always reaches its final status.
        /// </summary>
        private string RunEat()
        {
            string eat = Path.Combine(Program.AppDir, "eat.exe");
            if (!File.Exists(eat))
                return "未找到 eat.exe，已跳过打包";
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(eat, "");
                psi.WorkingDirectory = Program.AppDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    if (!p.WaitForExit(600000))
                    {
                        try { p.Kill(); } catch { }
                        return "eat.exe 超时（10 分钟），已结束";
                    }
                    return "eat.exe 退出码 " + p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                // 740=需要管理员; 5=拒绝访问 → 自动提权
                if (wex.NativeErrorCode == 740 || wex.NativeErrorCode == 5)
                {
                    string rerr;
                    // Retries through Program.RunElevated with the same 600000 ms limit; a
                    // negative result counts as failure, and its error text is shown when present.
                    int rc = Program.RunElevated(eat, "", Program.AppDir, 600000, out rerr);
                    if (rc >= 0)
                        return "eat.exe 退出码 " + rc + "（提权）";
                    return "eat.exe 调用失败（需要管理员）: " + (rerr ?? wex.Message);
                }
                return "eat.exe 调用失败: " + wex.Message;
            }
            catch (Exception e)
            {
                return "eat.exe 调用失败: " + e.Message;
            }
        }

        /// <summary>
        /// Refused while _busy. After Program.StartLoginDll succeeds, the form hides and a 1200 ms
        /// WinForms timer closes it on the UI thread; the timer stops itself first so Close runs
        /// once.
        /// </summary>
        private void OnStartClick(object sender, EventArgs e)
        {
            if (_busy) return;
            string err;
            if (!Program.StartLoginDll(out err))
            {
                MessageBox.Show(this, err, "御剑天堂登录器", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Hide();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 1200;
            t.Tick += delegate { t.Stop(); Close(); };
            t.Start();
        }

        /// <summary>
        /// Each non-empty line not starting with '#' is a relative path; backslashes become
        /// slashes, leading slashes are dropped, and lines with empty, '.' or '..' segments are
        /// skipped. Each segment is escaped separately, so 'data/my file.txt' requests
        /// data/my%20file.txt while the local path stays 'data/my file.txt'. A failed fetch returns
        /// an empty list.
        /// </summary>
        private List<RemoteFile> LoadFileList(string baseUrl)
        {
            var files = new List<RemoteFile>();
            string text;
            try { text = HttpGetString(baseUrl + "filelist.txt", 15000); }
            catch { return files; }
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string rel = line.Trim();
                if (rel.Length == 0 || rel[0] == '#') continue;
                rel = rel.Replace('\\', '/').TrimStart('/');
                if (rel.Length == 0 || string.Equals(rel, "filelist.txt", StringComparison.OrdinalIgnoreCase))
                    continue;
                string[] segs = rel.Split('/');
                var encoded = new List<string>();
                bool bad = false;
                foreach (string seg in segs)
                {
                    if (seg.Length == 0 || seg == "." || seg == "..")
                    {
                        bad = true;
                        break;
                    }
                    encoded.Add(Uri.EscapeDataString(seg));
                }
                if (bad) continue;
                files.Add(new RemoteFile { Url = baseUrl + string.Join("/", encoded.ToArray()), RelPath = rel });
                if (files.Count >= MaxFiles)
                    break;
            }
            return files;
        }

        /// <summary>
        /// Sends an uncached GET without a proxy and decodes the body as UTF-8; GetResponse throws
        /// WebException for error statuses, which callers treat as failures.
        /// </summary>
        private static string HttpGetString(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = null;
            req.UserAgent = "telnovo/3.0.1";
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Streams the body into a .part file beside the target and replaces the target only after
        /// the whole body arrived, so an interrupted transfer leaves any existing file in place.
        /// </summary>
        private static void HttpDownload(string url, string localPath, int timeoutMs)
        {
            string dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string tmp = localPath + ".part";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = null;
            req.UserAgent = "telnovo/3.0.1";
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[81920];
                int n;
                long total = 0;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    total += n;
                }
                fs.Flush();
                long clen = resp.ContentLength;
                // ContentLength is -1 when the server sends none; otherwise a body of a different
                // length throws before the move.
                if (clen >= 0 && total != clen)
                    throw new Exception("长度不一致");
            }
            // File.Move with two arguments does not overwrite, so an existing target is deleted
            // first.
            if (File.Exists(localPath))
                File.Delete(localPath);
            File.Move(tmp, localPath);
        }
    }
}
