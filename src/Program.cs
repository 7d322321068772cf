/*
 * Starts the launcher window and offers two process helpers that work from the game folder in
 * AppDir. Main runs LauncherForm on the STA thread with visual styles enabled. StartLoginDll has
 * rundll32 call the Start export of login.dll and returns without waiting. RunElevated starts a
 * program through the shell's runas verb, waits for a bounded time and returns its exit code. Each
 * helper reports failure through a false or negative result plus an err message rather than by
 * throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TelnoVo
{
    static class Program
    {
        /// <summary>telnovo.exe 所在目录（游戏目录），末尾不带分隔符。</summary>
        internal static string AppDir = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }

        /// <summary>用 rundll32 在独立进程里启动游戏的 login.dll，不等待。</summary>
        internal static bool StartLoginDll(out string err)
        {
            err = null;
            string dll = Path.Combine(AppDir, "login.dll");
            if (!File.Exists(dll))
            {
                err = "未找到 login.dll";
                return false;
            }
            try
            {
                // The path is quoted so spaces survive, and ",Start" names the export that
                // rundll32 calls.
                var psi = new ProcessStartInfo("rundll32.exe", "\"" + dll + "\",Start");
                psi.WorkingDirectory = AppDir;
                psi.UseShellExecute = false;
                // The returned Process is dropped, so the caller never waits on or watches the
                // game.
                Process.Start(psi);
                return true;
            }
            catch (Exception e)
            {
                err = "login.dll 启动失败: " + e.Message;
                return false;
            }
        }

        /// <summary>以管理员身份（runas）运行程序并等待；返回退出码，失败或超时返回负数并设置 err。</summary>
        internal static int RunElevated(string file, string args, string workDir, int timeoutMs, out string err)
        {
            err = null;
            try
            {
                var psi = new ProcessStartInfo(file, args);
                psi.WorkingDirectory = workDir;
                psi.UseShellExecute = true;
                // The runas verb only works with UseShellExecute set to true.
                psi.Verb = "runas";
                using (var p = Process.Start(psi))
                {
                    // The shell can hand back no Process object, and that case counts as failure
                    // with -1.
                    if (p == null)
                    {
                        err = "无法启动 " + Path.GetFileName(file);
                        return -1;
                    }
                    // On timeout the child is killed if possible and -2 is returned, which keeps
                    // it apart from a failed start (-1).
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        err = Path.GetFileName(file) + " 超时，已结束";
                        return -2;
                    }
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                // Any exception from starting the process, for example a declined elevation
                // prompt, ends up here as -1.
                err = e.Message;
                return -1;
            }
        }
    }
}
