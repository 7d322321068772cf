/*
 * Test harness that runs the real LauncherForm inside a throwaway game folder. Launcher writes
 * url.txt and upver.txt, points Program.AppDir at that folder, and starts the form on its own STA
 * thread. It blocks until the form is shown, and tests then reach private controls through
 * reflection, marshalled by Invoke. Server starts python3's http.server on a free loopback port so
 * the form can run its checks against real files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TelnoVo;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelnoVo.Tests
{
    /// <summary>The real LauncherForm, as Program.Main runs it, in a temp game folder, on a UI thread of its own.</summary>
    sealed class Launcher : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        /// <summary>
        /// Each instance gets a unique folder, so leftovers from one test never reach another.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telnovo-" + Guid.NewGuid().ToString("N"));
        public LauncherForm Form;
        private readonly Thread _ui;

        public Launcher(string url, string localVersion)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "url.txt"), url);
            File.WriteAllText(Path.Combine(Dir, "upver.txt"), localVersion);
            // Set before the form is built, so the form reads url.txt and upver.txt from this
            // folder.
            Program.AppDir = Dir;
            var shown = new ManualResetEvent(false);
            _ui = new Thread(delegate()
            {
                Form = new LauncherForm();
                // Subscribed before Application.Run, so the Shown event cannot fire before the
                // handler is attached.
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            // Blocks the test thread for at most 30 seconds while the form appears.
            shown.WaitOne(30000);
        }

        public T Field<T>(string name)
        {
            // Reads a private instance field by name. For controls, call it inside OnUi, as
            // WaitStatus does.
            return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void OnUi(Action a)
        {
            // Invoke blocks until the UI thread has run the delegate, so values it sets can be
            // read right after.
            Form.Invoke(a);
        }

        /// <summary>Waits until the status line starts with the text, and returns status and detail.</summary>
        public string WaitStatus(string prefix)
        {
            string seen = "";
            // Polls 300 times at 100 ms, about 30 seconds in all. Because status and detail are
            // joined with "\n", a prefix of "更新完成\n" matches only when the status is exactly 更新完成.
            for (int i = 0; i < 300; i++)
            {
                OnUi(delegate { seen = Field<Label>("_status").Text + "\n" + Field<Label>("_detail").Text; });
                if (seen.StartsWith(prefix)) return seen;
                Thread.Sleep(100);
            }
            throw new TimeoutException("status stayed: " + seen);
        }

        public string Read(string rel)
        {
            return File.ReadAllText(Path.Combine(Dir, rel));
        }

        public void Dispose()
        {
            // Closing the form ends Application.Run, which lets the UI thread finish. If the
            // handle is already gone, Invoke throws and the close is skipped.
            try { if (!Form.IsDisposed) Form.Invoke(new Action(Form.Close)); } catch (InvalidOperationException) { }
            _ui.Join(30000);
            // The folder is deleted only after the UI thread has ended.
            Directory.Delete(Dir, true);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once, so the port is
            // free again for the caller, or nothing listens on it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string FindStubs()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs")))
                d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(d, "stubs");
        }
    }

    /// <summary>python3's http.server, with its directory index, serving a folder on 127.0.0.1.</summary>
    sealed class Server : IDisposable
    {
        public readonly string Url;
        private readonly Process _p;

        public Server(string root)
        {
            int port = Launcher.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            _p = Process.Start(new ProcessStartInfo("python3",
                "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + root + "\"") { UseShellExecute = false });
            // Tries to connect up to 100 times at 100 ms intervals and returns once the server
            // accepts a connection.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Waits for the exit so the port and root folder are released before the test goes on.
            _p.Kill();
            _p.WaitForExit();
        }
    }
}
