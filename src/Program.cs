/*
 * Builds a per-user folder, copies the embedded game page and WebView2 libraries into it, and
 * makes them loadable before the game window is created. The native loader is found through
 * SetDllDirectory and a prepended PATH, and the managed assemblies through an AssemblyResolve
 * handler that looks in the same rt folder. Extraction and these hooks are set up in Main before
 * GameForm is built and run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NightShiftRacing
{
    internal static class Program
    {
        static string RtDir;
        static string DataDir;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        [STAThread]
        public static void Main(string[] args)
        {
            // Per-user writable workspace (never inside Program Files).
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NightShiftRacing");
            RtDir = Path.Combine(baseDir, "rt");
            DataDir = Path.Combine(baseDir, "webdata");
            // CreateDirectory does nothing when the folder already exists, so repeated launches
            // reuse it.
            Directory.CreateDirectory(RtDir);
            Directory.CreateDirectory(DataDir);

            // Each resource is saved under its assembly's own file name, e.g. wvcore.dll as
            // Microsoft.Web.WebView2.Core.dll, because ResolveAssembly builds the path from the
            // requested assembly name.
            Extract("game.html",        Path.Combine(RtDir, "game.html"));
            Extract("wvcore.dll",       Path.Combine(RtDir, "Microsoft.Web.WebView2.Core.dll"));
            Extract("wvforms.dll",      Path.Combine(RtDir, "Microsoft.Web.WebView2.WinForms.dll"));
            Extract("wvloader.dll",     Path.Combine(RtDir, "WebView2Loader.dll"));

            // Let the process find our bundled WebView2Loader (kernel32 + PATH) and managed dlls
            // (assembly resolver), regardless of whether a system WebView2 is already installed.
            try { SetDllDirectory(RtDir); } catch { }
            // Prepending puts rt ahead of every other PATH entry for this process.
            try { Environment.SetEnvironmentVariable("PATH", RtDir + ";" + Environment.GetEnvironmentVariable("PATH")); } catch { }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GameForm(Path.Combine(RtDir, "game.html"), DataDir, args));
        }

        /// <summary>
        /// A full name such as "Microsoft.Web.WebView2.Core, Version=..." is reduced to its simple
        /// name and mapped to rt\Microsoft.Web.WebView2.Core.dll; returning null when the file is
        /// absent or fails to load lets normal load failure proceed.
        /// </summary>
        static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            try
            {
                string name = new AssemblyName(e.Name).Name;
                string p = Path.Combine(RtDir, name + ".dll");
                if (File.Exists(p)) return Assembly.LoadFrom(p);
            }
            catch { }
            return null;
        }

        static void Extract(string resName, string dest)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                // Nothing in Main catches this, so a missing resource stops startup before any
                // window appears.
                if (s == null) throw new Exception("missing embedded resource: " + resName);
                // Only rewrite if the content differs (keeps a running game's files intact).
                MemoryStream ms = new MemoryStream(); s.CopyTo(ms); byte[] data = ms.ToArray();
                // The whole resource and the existing file are both read into memory and compared
                // byte by byte; an identical file is left alone, so a copy held open by another
                // running instance is not written to.
                if (File.Exists(dest) && File.ReadAllBytes(dest).SequenceEqual(data)) return;
                File.WriteAllBytes(dest, data);
            }
        }
    }
}
