/*
 * Starts the tray application once per user session. It reads the --gizli and --bekle switches and
 * removes an .eski file left by an update. Form1 runs only if this process gets the named mutex
 * and, under Mono, an exclusive flock on a per-user temp file; a second copy shows a message
 * pointing to the notification area and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KOPYALA
{
    internal static class Program
    {
        /// <summary>Logon zamanlanmış görevi başlatınca "--gizli" ile gelir; pencere kurulana kadar gösterilmez.</summary>
        internal static bool Gizli;

        [STAThread]
        private static void Main(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                // --bekle N waits up to 150 × 100 ms, about 15 seconds, for process N to exit. If
                // that process is already gone, the exception is ignored and startup continues.
                if (args[i] == "--gizli") Gizli = true;
                else if (args[i] == "--bekle" && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
                {
                    // Güncelleme yeniden başlatmasında eski örnek çıkana kadar bekle (tek örnek kilidi için).
                    try { using (var eski = Process.GetProcessById(pid)) for (var t = 0; t < 150 && !eski.HasExited; t++) System.Threading.Thread.Sleep(100); } catch { }
                }
            }
            // This runs after the wait. While a previous process is still running from its .eski
            // file, the delete fails silently and is retried on a later start.
            Guncelleme.Temizle();

            bool yeni;
            // The using block holds the mutex for the whole Run call and releases it when Main
            // returns.
            using (new System.Threading.Mutex(true, "Local\\KOPYALA_TEK_ORNEK", out yeni))
            {
                if (!yeni || !MonoTekOrnek())
                {
                    System.Windows.Forms.MessageBox.Show("KOPYALA zaten açık.\nSaat çubuğunun yanındaki bildirim alanından (^) açabilirsiniz.",
                        "KOPYALA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }

        // Mono'da adlı Mutex yalnız kendi sürecinde geçerli; orada tek örnek, süreç bitince bırakılan flock kilidiyle sağlanır.
        private static FileStream kilit;
        private static bool MonoTekOrnek()
        {
            // On .NET Framework this passes at once, and the mutex alone decides.
            if (Type.GetType("Mono.Runtime") == null) return true;
            // The FileStream is kept in a static field, so the handle, and with it the lock, stays
            // open until the process ends.
            kilit = new FileStream(Path.Combine(Path.GetTempPath(), "KOPYALA_TEK_ORNEK_" + Environment.UserName + ".kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // 6 combines LOCK_EX (2) and LOCK_NB (4): an exclusive lock that fails at once,
            // instead of waiting, when another process holds it.
            return flock((int)kilit.SafeFileHandle.DangerousGetHandle(), 6) == 0; // LOCK_EX | LOCK_NB
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int flock(int fd, int islem);
    }
}
