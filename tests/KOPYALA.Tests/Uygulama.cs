/*
 * Gives each test its own temp folder with ayar and tmp subfolders, and passes them to every
 * started process as KOPYALA_AYARDIZIN and TMPDIR, so tests never share settings, journals or
 * reports. The static helpers drive the display through xdotool: Pencereler lists names, Bekle and
 * PencereBekle poll, and Tikla, Tus and Yaz act on the first window whose name matches a pattern.
 * Every process started here is tracked, killed by Kapat, and Dispose then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KOPYALA.Tests
{
    /// <summary>
    /// Starts the built KOPYALA.exe under Mono as the README's start command does (MONO_IOMAP,
    /// fonts.conf, stubs/ first on PATH), each test with its own settings folder, and reads its
    /// windows on the test display with xdotool (Mono names every control's X window by its text).
    /// </summary>
    internal sealed class Uygulama : IDisposable
    {
        /// <summary>
        /// Five folders above the test binaries, where stubs/ with fonts.conf must be found.
        /// </summary>
        public static readonly string Kok = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KOPYALA.exe");
        /// <summary>
        /// The GUID in "N" form keeps the name unique. pkill also uses it as its pattern, and the
        /// root-copy test uses it as a file name.
        /// </summary>
        public readonly string Dizin = Path.Combine(Path.GetTempPath(), "kopyala-" + Guid.NewGuid().ToString("N"));
        public string AyarDizin { get { return Path.Combine(Dizin, "ayar"); } }
        public string GeciciDizin { get { return Path.Combine(Dizin, "tmp"); } }
        public string Ini { get { return Path.Combine(AyarDizin, "ayarlar.ini"); } }
        /// <summary>
        /// Collects stdout and stderr of every started process. The lock is needed because the read
        /// callbacks run on other threads.
        /// </summary>
        public readonly StringBuilder Cikti = new StringBuilder();
        private readonly List<Process> surecler = new List<Process>();

        public Uygulama()
        {
            Directory.CreateDirectory(AyarDizin);
            Directory.CreateDirectory(GeciciDizin);
        }

        public string Yol(string goreli)
        {
            return Path.Combine(Dizin, goreli);
        }

        /// <summary>
        /// Creates any missing parent folders and sets the UTC write time only when one is given. A
        /// rooted path passes through Path.Combine unchanged, so the journal test can pass full
        /// paths.
        /// </summary>
        public string Dosya(string goreli, string icerik, DateTime? zamanUtc = null)
        {
            var yol = Yol(goreli);
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            File.WriteAllText(yol, icerik);
            if (zamanUtc != null) File.SetLastWriteTimeUtc(yol, zamanUtc.Value);
            return yol;
        }

        /// <summary>
        /// Replaces the whole ini with this one line, so any other setting is dropped.
        /// </summary>
        public void Is(Job j)
        {
            File.WriteAllLines(Ini, new[] { j.Satir() });
        }

        public string Gunluk()
        {
            // Reads the current month's file and returns "" until it exists, so polling can begin
            // before the first run.
            var yol = Path.Combine(AyarDizin, "Gunluk", DateTime.Now.ToString("yyyy-MM") + ".txt");
            return File.Exists(yol) ? File.ReadAllText(yol) : "";
        }

        /// <summary>ortam: a null value removes that variable.</summary>
        public Process Baslat(string argumanlar = "", string exe = null, Dictionary<string, string> ortam = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Exe) + "\" " + argumanlar) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["FONTCONFIG_FILE"] = Path.Combine(Kok, "stubs", "fonts.conf");
            psi.EnvironmentVariables["PATH"] = Path.Combine(Kok, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["KOPYALA_AYARDIZIN"] = AyarDizin;
            psi.EnvironmentVariables["TMPDIR"] = GeciciDizin;
            // The update check is off unless a test removes this value by passing null for it.
            psi.EnvironmentVariables["INCI_GUNCELLEME"] = "0";
            foreach (var o in ortam ?? new Dictionary<string, string>())
            {
                if (o.Value == null) psi.EnvironmentVariables.Remove(o.Key);
                else psi.EnvironmentVariables[o.Key] = o.Value;
            }
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { lock (Cikti) Cikti.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (Cikti) Cikti.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            surecler.Add(p);
            return p;
        }

        /// <summary>Starts the program and waits for it to end by itself (an automatic run closes after its countdown).</summary>
        public void Calistir(int saniye = 60)
        {
            var p = Baslat();
            Assert.True(p.WaitForExit(saniye * 1000), "KOPYALA did not close by itself. Journal:\n" + Gunluk());
        }

        public static string Xdotool(string argumanlar)
        {
            // stderr is drained and thrown away, and stdout is read to the end before WaitForExit,
            // so neither pipe can fill up and stall xdotool.
            var psi = new ProcessStartInfo("xdotool", argumanlar) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                var cikti = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return cikti;
            }
        }

        /// <summary>Names of the visible windows and controls on the test display.</summary>
        public static string Pencereler()
        {
            // "." matches every named window, and %@ prints one name per line for all of them.
            return Xdotool("search --onlyvisible --name . getwindowname %@");
        }

        /// <summary>
        /// The condition is checked first, so a condition that is already true returns at once.
        /// Otherwise it is polled every 300 ms, and the assertion fails with the current window
        /// list once the time runs out.
        /// </summary>
        public static void Bekle(Func<bool> kosul, int saniye, string neyi)
        {
            var son = DateTime.Now.AddSeconds(saniye);
            while (!kosul())
            {
                Assert.True(DateTime.Now < son, "Waited in vain for: " + neyi + "\nWindows:\n" + Pencereler());
                Thread.Sleep(300);
            }
        }

        public static void PencereBekle(string ad, int saniye = 20)
        {
            Bekle(() => Pencereler().Contains(ad), saniye, ad);
        }

        private static string Pencere(string ad)
        {
            // The name is a regular expression, and the first matching id is used.
            var id = Xdotool("search --onlyvisible --name \"" + ad + "\"").Split('\n')[0].Trim();
            Assert.True(id.Length > 0, "No window " + ad);
            return id;
        }

        public static void Tikla(string ad)
        {
            // Clicks 12 px right and 8 px down from the window's corner, a point that falls inside
            // a button.
            Xdotool("mousemove --window " + Pencere(ad) + " 12 8 click 1");
        }

        public static void Tus(string ad, string tuslar)
        {
            Xdotool("key --window " + Pencere(ad) + " " + tuslar);
        }

        public static void Yaz(string ad, string metin)
        {
            Xdotool("type --window " + Pencere(ad) + " '" + metin + "'");
        }

        /// <summary>Ends every KOPYALA process of this test.</summary>
        public void Kapat()
        {
            // Already-ended processes and kill errors are ignored; each kill waits up to 5 s.
            foreach (var p in surecler)
            {
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
            }
            // Processes that KOPYALA started itself (the update restart) run from this folder.
            using (var p = Process.Start("pkill", "-f " + Dizin)) p.WaitForExit();
        }

        public void Dispose()
        {
            Kapat();
            // Removing the folder may fail while a killed process still holds files, and such
            // failures are ignored.
            try { Directory.Delete(Dizin, true); } catch { }
        }
    }
}
