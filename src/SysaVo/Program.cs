/*
 * Starts a single-instance tray application and runs it on the WinForms message loop. A named
 * mutex decides whether another copy is already running; if so, it shows a notice and returns.
 * Otherwise it installs handlers that append unhandled exceptions to hata.log, then runs the tray
 * context until it exits. Every startup step is traced to iz.log. Both log helpers create the
 * folder first and ignore I/O errors, so logging never stops startup.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SysaVo
{
    internal static class Program
    {
        /// <summary>
        /// Appends one line with an "s" sortable timestamp, written as UTF-8 without a BOM. A null
        /// exception is written as a fixed placeholder word.
        /// </summary>
        private static void HataYaz(Exception e)
        {
            try
            {
                Directory.CreateDirectory(Sabit.Klasor);
                File.AppendAllText(Path.Combine(Sabit.Klasor, "hata.log"),
                    DateTime.Now.ToString("s") + "  " + (e == null ? "bilinmeyen" : e.ToString()) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Free-text counterpart of HataYaz. It is also called from the tray and cloud code to
        /// trace dialog and invoke paths.
        /// </summary>
        internal static void Iz(string m)
        {
            try
            {
                Directory.CreateDirectory(Sabit.Klasor);
                File.AppendAllText(Path.Combine(Sabit.Klasor, "iz.log"),
                    DateTime.Now.ToString("s") + "  " + m + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        [STAThread]
        private static void Main()
        {
            Iz("Main basladi");
            bool tekParca;
            // The mutex is requested as initially owned, so tekParca comes back true only when
            // this call created it. Its name joins a fixed prefix with the hex hash of the folder
            // path.
            using (var mutex = new Mutex(true, "SysaVoAsistani-" + Sabit.Klasor.GetHashCode().ToString("X"), out tekParca))
            {
                Iz("mutex tek=" + tekParca);
                if (!tekParca)
                {
                    MessageBox.Show("TalveDex Asistanı zaten çalışıyor (sistem tepsisinde).",
                        "TalveDex Asistanı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The handlers are attached only after the single-instance check, so a second copy
                // that exits early never registers them.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => HataYaz(e.ExceptionObject as Exception);
                Application.ThreadException += (s, e) => HataYaz(e.Exception);
                // Must run before any control is created, which is why it precedes the
                // TepsiUygulama constructor.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Directory.CreateDirectory(Sabit.Klasor);
                TepsiUygulama app;
                try
                {
                    Iz("uygulama kuruluyor");
                    app = new TepsiUygulama();
                    Iz("Application.Run oncesi");
                    Application.Run(app);
                    Iz("Application.Run bitti");
                }
                catch (Exception e) { HataYaz(e); }
                // Keeps the mutex referenced until Application.Run has returned, so ownership
                // lasts for the whole message loop.
                GC.KeepAlive(mutex);
            }
        }
    }
}
