/*
 * Checks for and installs a newer build of the running executable from a package folder. The
 * folder is either an HTTP(S) address or a file-system path, and an environment variable can
 * override the built-in default. CheckLatest reads surum.json from that folder and pulls the
 * version, hash and notes out of it with a regex. IndirKur then fetches the executable stored next
 * to it into a .yeni file and checks its SHA-256 against the hash from CheckLatest. It puts the
 * new file in place of the running one, keeping the old one as .eski, and starts the new copy with
 * --bekle and the current process id; Temizle deletes the leftover .eski on a later start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace KOPYALA
{
    internal static class Guncelleme
    {
        /// <summary>
        /// True only when INCI_GUNCELLEME is exactly "0"; any other value, or an unset variable,
        /// leaves updates enabled.
        /// </summary>
        public static bool Kapali { get { return Environment.GetEnvironmentVariable("INCI_GUNCELLEME") == "0"; } }
        public const string AppName = "KOPYALA";

        /// <summary>
        /// Surum keeps the raw text alongside the parsed Version, and Notlar is an empty string
        /// rather than null when the notes field is absent.
        /// </summary>
        public sealed class UpdateInfo { public Version NewVersion; public string Surum, Sha256, Notlar; }

        public static Version Simdiki { get { return typeof(Program).Assembly.GetName().Version; } }

        private const string VarsayilanAdres = "https://updates.example/guncelleme/KOPYALA";
        /// <summary>Paket klasörü adresi: INCI_GUNCELLEME_ADRES (test/özel kurum). Yoksa varsayılan adres.</summary>
        private static string Adres
        {
            get
            {
                var ozel = Environment.GetEnvironmentVariable("INCI_GUNCELLEME_ADRES");
                // A custom value gets the app name appended with the separator that suits it: a
                // value containing :// and ending in "/pkg/" becomes ".../pkg/KOPYALA", while
                // D:\pkg becomes D:\pkg\KOPYALA. Trailing slashes and backslashes are trimmed
                // first, so no doubled separator appears.
                if (!string.IsNullOrEmpty(ozel)) return ozel.TrimEnd('/', '\\') + (ozel.Contains("://") ? "/" + AppName : "\\" + AppName);
                return VarsayilanAdres;
            }
        }

        private static string Yol(string dosya)
        {
            // Anything without :// is treated as a file-system path, and Path.Combine picks the
            // separator; Oku and IndirKur use the same test to choose file access over HTTP.
            if (!Adres.Contains("://")) return Path.Combine(Adres, dosya); // test/özel yerel yedek kanalı
            return Adres + "/" + dosya;
        }

        /// <summary>Güncellemeden kalan eski dosya (açılış temizliği).</summary>
        public static void Temizle()
        {
            // Errors such as the file being absent or still locked are ignored, so startup does
            // not fail here.
            try { File.Delete(Application.ExecutablePath + ".eski"); } catch { }
        }

        /// <summary>Yol dosyaysa onu, adresse GET ile okur; null: erişilemedi.</summary>
        private static string Oku(string yer, int ms)
        {
            try
            {
                // A missing local file returns null, the same as an unreachable server, so callers
                // see one "not available" result.
                if (!yer.Contains("://")) return File.Exists(yer) ? File.ReadAllText(yer, Encoding.UTF8) : null;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The ticks value makes each request URL distinct, so an intermediate cache does
                // not serve an older copy instead of the current file.
                var w = (HttpWebRequest)WebRequest.Create(yer + "?t=" + DateTime.UtcNow.Ticks);
                w.Timeout = w.ReadWriteTimeout = ms;
                // Lets a proxy that asks for authentication receive the signed-in Windows user's
                // credentials.
                if (w.Proxy != null) w.Proxy.Credentials = CredentialCache.DefaultCredentials;
                using (var s = (HttpWebResponse)w.GetResponse())
                using (var r = new StreamReader(s.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch { return null; }
        }

        private static string Alan(string json, string ad)
        {
            // Finds the first "name": "value" pair for the field and captures the quoted string,
            // allowing backslash escapes inside it; Regex.Unescape then turns sequences such as \"
            // back into characters. A non-string value, such as a bare number, does not match and
            // gives null.
            var m = Regex.Match(json, "\"" + ad + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>Güncelleme var mı? (Hata/gelmedi: null.)</summary>
        public static UpdateInfo CheckLatest(int ms)
        {
            var json = Oku(Yol("surum.json"), ms);
            if (json == null) return null;
            var surum = Alan(json, "surum"); var sha = Alan(json, "sha256"); Version yeni;
            // A missing version or hash, or a version that Version.TryParse rejects, counts as no
            // update, the same as a failed read. This method does not compare NewVersion with
            // Simdiki.
            if (surum == null || sha == null || !Version.TryParse(surum, out yeni)) return null;
            return new UpdateInfo { NewVersion = yeni, Surum = surum, Sha256 = sha, Notlar = Alan(json, "notlar") ?? "" };
        }

        /// <summary>Paketi indirir, bütünlüğünü doğrular, çalışan dosyayla değiştirir ve yeni sürümü başlatır.</summary>
        public static void IndirKur(UpdateInfo b, Action<long, long> ilerleme)
        {
            var hedef = Application.ExecutablePath;
            var gecici = hedef + ".yeni";
            var kaynak = Yol("KOPYALA.exe");
            try
            {
                if (!kaynak.Contains("://")) File.Copy(kaynak, gecici, true);
                else
                {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var w = (HttpWebRequest)WebRequest.Create(kaynak + "?t=" + DateTime.UtcNow.Ticks);
                w.Timeout = 30000; w.ReadWriteTimeout = 60000;
                if (w.Proxy != null) w.Proxy.Credentials = CredentialCache.DefaultCredentials;
                using (var s = (HttpWebResponse)w.GetResponse())
                using (var akis = s.GetResponseStream())
                using (var cikis = File.Create(gecici))
                {
                    var buf = new byte[81920]; long top = 0; int n;
                    // After each chunk, ilerleme receives the bytes written so far and the
                    // response's ContentLength, which is -1 when the server sends no length.
                    while ((n = akis.Read(buf, 0, buf.Length)) > 0) { cikis.Write(buf, 0, n); top += n; if (ilerleme != null) ilerleme(top, s.ContentLength); }
                }
                }
                string sha;
                // The hash is formatted as lowercase hex, and the comparison below ignores case,
                // so an uppercase hash in surum.json still matches.
                using (var f = File.OpenRead(gecici)) using (var h = SHA256.Create()) sha = string.Concat(h.ComputeHash(f).Select(x => x.ToString("x2")));
                if (!string.Equals(sha, b.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("İndirilen güncelleme bozuk (doğrulama tutmadı).");
                // The order matters: a stale .eski is removed, the running file is renamed aside,
                // and the new file is moved in. If that last move fails, the old file is moved
                // back before the error is rethrown, and the outer catch deletes the .yeni file.
                File.Delete(hedef + ".eski");
                File.Move(hedef, hedef + ".eski");
                try { File.Move(gecici, hedef); }
                catch { File.Move(hedef + ".eski", hedef); throw; }
            }
            catch { try { File.Delete(gecici); } catch { } throw; }

            // Reached only after a successful swap. The new process gets --bekle and this process
            // id, so it waits for this process to exit before taking the single-instance lock;
            // this method does not end the current process.
            Process.Start(new ProcessStartInfo(hedef, "--bekle " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
        }
    }
}
