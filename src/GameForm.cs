/*
 * Hosts a local HTML game in a WebView2 control filling a resizable window, and opens the same
 * page in an Edge app window when the embedded browser cannot start. The constructor stores the
 * page and data folder paths, reads an optional --shot output path and adds the browser control,
 * while the Load event runs Init to create the browser environment, turn off browser extras and
 * navigate to the file URL. In shot mode the window is placed off-screen, a script clicks any
 * startBtn element, and a PNG capture is written before the process exits. F11 switches between a
 * normal window and borderless maximized mode.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NightShiftRacing
{
    internal class GameForm : Form
    {
        private WebView2 web;
        private string htmlPath;
        private string dataDir;
        private string shotPath;
        private Timer shotTimer;

        public GameForm(string html, string data, string[] args)
        {
            htmlPath = html; dataDir = data;
            Text = "夜街独行 · Nightshift";
            ClientSize = new Size(1280, 720);
            MinimumSize = new Size(880, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black;
            KeyPreview = true;

            // A later "--shot" pair overwrites an earlier one, and a trailing "--shot" with no
            // value is ignored, so shotPath stays null and shot mode stays off.
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--shot" && i + 1 < args.Length) shotPath = args[i + 1];

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.BackColor = Color.Black;
            Controls.Add(web);

            // The window sits at x = -3200 and is left out of the taskbar, so a shot run does not
            // appear beside the user's work.
            if (shotPath != null) { StartPosition = FormStartPosition.Manual; Location = new Point(-3200, 0); ShowInTaskbar = false; }

            // Init is async void and returns at its first await, so every failure has to be caught
            // inside Init itself.
            Load += delegate { Init(); };
        }

        private async void Init()
        {
            try
            {
                // Point WebView2Loader to the bundled copy FIRST (so a stale machine copy isn't used).
                try
                {
                    // Looked up by reflection so a Core assembly without SetLoaderDllFolderPath
                    // does not stop startup; a missing method or failed call is ignored, and the
                    // loader is then found through the DLL directory and PATH that Main set.
                    MethodInfo m = typeof(CoreWebView2Environment).GetMethod("SetLoaderDllFolderPath",
                        BindingFlags.Public | BindingFlags.Static);
                    if (m != null) m.Invoke(null, new object[] { RtDir() });
                }
                catch { }

                // Create the WebView2 environment with our own (writable) user-data folder.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
                // A failure here or in CreateAsync, such as an absent runtime, goes to Fallback,
                // which ends the process.
                await web.EnsureCoreWebView2Async(env);

                // Disable things a game shouldn't have: default context menu / dev tools etc.
                CoreWebView2Settings s = web.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.IsStatusBarEnabled = false;
                s.AreDevToolsEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreHostObjectsAllowed = false;

                web.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);

                if (shotPath != null)
                {
                    // Each timer stops on its first tick so it fires only once; the click runs at
                    // 1.8 s and the capture at 9 s, which gives the game about 7 s of play before
                    // the shot, and a failed click script is ignored.
                    Timer startTimer = new Timer(); startTimer.Interval = 1800;
                    startTimer.Tick += async delegate
                    {
                        startTimer.Stop();
                        try { await web.CoreWebView2.ExecuteScriptAsync("var b=document.getElementById('startBtn'); if(b) b.click();"); } catch { }
                    };
                    startTimer.Start();
                    shotTimer = new Timer(); shotTimer.Interval = 9000;
                    shotTimer.Tick += delegate { shotTimer.Stop(); TakeShot(); };
                    shotTimer.Start();
                }
            }
            catch (Exception ex)
            {
                Fallback(ex);
            }
        }

        /// <summary>
        /// This must build the same folder as Program.RtDir; if only one of the two changes, the
        /// loader is looked for in the wrong place.
        /// </summary>
        private static string RtDir()
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NightShiftRacing");
            return Path.Combine(baseDir, "rt");
        }

        /// <summary>
        /// The using block closes the file before Environment.Exit, and the exit code reports the
        /// result: 0 after a capture, 2 after a failure, with the exception text saved next to the
        /// target as .error.txt.
        /// </summary>
        private async void TakeShot()
        {
            try
            {
                using (FileStream fs = File.Create(shotPath))
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(shotPath + ".error.txt", ex.ToString()); } catch { }
                Environment.Exit(2);
            }
        }

        // If WebView2 can't initialise, write the reason to fallback.log in the per-user folder, then
        // open the same local game file in a Microsoft Edge app window. If no Edge is found, show an error.
        private void Fallback(Exception ex)
        {
            // Any error while writing the log is ignored, so the fallback still goes ahead.
            try { File.WriteAllText(Path.Combine(BaseDir(), "fallback.log"), ex.ToString()); } catch { }

            string[] edges = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),    @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe")
            };
            string uri = new Uri(htmlPath).AbsoluteUri;   // local file URL
            // Candidates are tried in order; the first one that exists and starts ends this
            // process with code 0, and a launch that throws moves on to the next path.
            foreach (string edge in edges)
            {
                if (!File.Exists(edge)) continue;
                try
                {
                    Process.Start(edge, "--app=" + uri + " --window-size=1366,768 --disable-features=Translate");
                    Environment.Exit(0);
                }
                catch { }
            }
            MessageBox.Show("无法启动游戏界面：WebView2 运行时缺失，且未找到 Microsoft Edge。\n\n" + ex.Message,
                "夜街独行", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exit code 1 means that neither WebView2 nor any Edge copy could show the game.
            Environment.Exit(1);
        }

        private static string BaseDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NightShiftRacing");
        }

        /// <summary>
        /// Returning true marks F11 as handled here; when leaving borderless mode the 1280x720
        /// client size is set again and the window is centred, because the maximized size would
        /// otherwise remain.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F11)
            {
                if (FormBorderStyle == FormBorderStyle.None)
                {
                    FormBorderStyle = FormBorderStyle.Sizable; WindowState = FormWindowState.Normal;
                    ClientSize = new Size(1280, 720); CenterToScreen();
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized;
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
