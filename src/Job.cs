/*
 * Holds the settings of one scheduled job, either a folder sync (Kind klasor) or a SQL Server
 * backup (Kind sql), and decides when the job is due. Saatler holds times of day separated by
 * commas, semicolons or spaces; SaatListesi parses it, and Vakti compares each time with LastRun.
 * Satir and Parse convert a job to and from an Is2= line of URL-escaped key=value pairs joined by
 * &. On the way out both passwords are encrypted with DPAPI for the current Windows user, and on
 * the way in they are decrypted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Windows.Forms;

namespace KOPYALA
{
    /// <summary>Bir zamanlanmış senkronizasyon işi: kaynak ⇄ hedef, gün-saat listesi, son çalışma zamanı.</summary>
    internal sealed class Job
    {
        public const string Klasor = "klasor", Sql = "sql";
        public string Kind = Klasor;

        public bool HSertYoksay, Sikistir, Zip;
        public int CiltMB;
        public bool SqlMi { get { return Kind == Sql; } }
        public string Kaynak = "";   // klasör tam yolu veya ftp:// / ftps:// / sftp:// adresi
        public string Hedef = "";
        public string Saatler = "";  // "08:30, 12:30, 17:30"
        /// <summary>
        /// Defaults to the construction time, so a new job does not fire for today's times that
        /// have already passed; Parse overwrites it when a valid son value is stored.
        /// </summary>
        public DateTime LastRun = DateTime.Now;
        public string Sonuc = "";    // son çalışmanın özeti (boşsa hiç çalışmadı)

        /// <summary>Adres ftp://, ftps:// veya sftp:// ile başlıyorsa uzaktır.</summary>
        public static bool UzakMi(string yol)
        {
            yol = (yol ?? "").Trim().ToLowerInvariant();
            // The test ignores case and surrounding spaces, and a null path counts as local.
            return yol.StartsWith("ftp://") || yol.StartsWith("ftps://") || yol.StartsWith("sftp://");
        }
        public string HKullanici = "", HSifre = "";

        // ---- SQL yedek işinde kullanılır ----
        public string SqlSunucu = "", SqlKullanici = "", SqlSifre = "";
        public string SqlDb = "*";   // "*" = tüm kullanıcı veritabanları
        public int Saklama = 7;      // o günden bu yana kaç günlük .bak dosyası korunur (yalnız bu program adlandırdığı: <db>_yyyyMMdd_HHmmss.bak)
        public bool Dogrula = true;  // bitince WITH CHECKSUM + RESTORE VERIFYONLY
        public string Gonder = "";   // eklenti: ayrı sunucuya/klasöre kopyala

        /// <summary>
        /// A SQL job needs a server and a target folder, and a folder job needs a source and a
        /// target; values made only of whitespace count as empty. Vakti never reports a job as due
        /// when this is false.
        /// </summary>
        public bool Tamam
        {
            get
            {
                return SqlMi
                    ? SqlSunucu.Trim().Length > 0 && Hedef.Trim().Length > 0
                    : Kaynak.Trim().Length > 0 && Hedef.Trim().Length > 0;
            }
        }
        public string KaynakGosterim
        {
            get { return SqlMi ? "💾 SQL: " + SqlSunucu + (SqlDb == "*" ? " (tüm veritabanları)" : " (" + SqlDb + ")") : (Kaynak.Length > 0 ? Kaynak : "(boş)"); }
        }
        public string HedefGosterim
        {
            get { return Hedef + (SqlMi && Gonder.Length > 0 ? "  →  " + Gonder : ""); }
        }

        /// <summary>"08:30, 12:30" → [08:30, 12:30]; hatalı biçimleri at, tekrarları kaldır, kronolojik sırala.</summary>
        public static List<TimeSpan> SaatListesi(string metin)
        {
            var liste = new List<TimeSpan>();
            foreach (var parca in (metin ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TimeSpan ts;
                // Both 8:30 and 08:30 are accepted, and a piece that fails to parse is skipped
                // silently, so "8:30, 25:00, 12:00" yields 08:30 and 12:00.
                if (TimeSpan.TryParseExact(parca.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out ts) && ts < TimeSpan.FromDays(1))
                    liste.Add(ts);
            }
            // Distinct runs before OrderBy, so "12:00, 8:30, 08:30" becomes [08:30, 12:00].
            return liste.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Returns the first piece that SaatListesi would drop, so it can be shown in a message, or
        /// null when every piece is valid; null or empty text also gives null.
        /// </summary>
        public static string SaatGecerli(string metin)
        {
            foreach (var parca in (metin ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TimeSpan ts;
                if (!TimeSpan.TryParseExact(parca.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out ts) || ts >= TimeSpan.FromDays(1))
                    return parca;
            }
            return null; // hepsi geçerli
        }

        /// <summary>Bugün bu işin bir saati geçmiş de henüz işlenmemiş mi? ("kaçırılan saatte dursan da çalışsın")</summary>
        public bool Vakti(DateTime simdi)
        {
            if (!Tamam) return false;
            foreach (var gun in SaatListesi(Saatler))
            {
                var vakit = simdi.Date + gun;
                // Each time today is due once the clock has passed it and the last run came before
                // it. Example: times 08:30 and 12:30, LastRun 09:00, now 13:00; 08:30 fails
                // because LastRun is later, and 12:30 passes. A missed time is caught up later the
                // same day, but not on the next day, since only simdi.Date is used.
                if (simdi >= vakit && LastRun < vakit) return true;
            }
            return false;
        }

        /// <summary>Şifreyi bu Windows kullanıcısına kilitli şekilde saklar (kullanıcı profili dışından okunamaz).</summary>
        public static string Sifrele(string duz)
        {
            if (string.IsNullOrEmpty(duz)) return "";
            // The stored form is "dpapi:" followed by the Base64 of the CurrentUser-protected
            // bytes. Any failure returns an empty string, so the password is dropped rather than
            // saved in readable form.
            try { return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(duz), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
        public static string SifreCoz(string s)
        {
            // A value without the dpapi: prefix, or one this Windows user cannot unprotect,
            // decodes to an empty string; Substring(6) skips the six-character prefix.
            if (string.IsNullOrEmpty(s) || !s.StartsWith("dpapi:")) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s.Substring(6)), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        /// <summary>
        /// Escaping stops &amp; or = inside a value from splitting the Is2 line at the wrong place.
        /// </summary>
        private static string E(string s) { return Uri.EscapeDataString(s ?? ""); }
        private static string D(string s) { return Uri.UnescapeDataString(s ?? ""); }
        /// <summary>
        /// Field order does not matter, because Parse matches by key. son uses the same
        /// yyyyMMddHHmmss format as the old Is lines, and numbers and flags are written raw because
        /// they never contain &amp; or =.
        /// </summary>
        public string Satir()
        {
            var parcalar = new List<string>
            {
                "tur=" + E(Kind),
                "kaynak=" + E(Kaynak),
                "hedef=" + E(Hedef),
                "saatler=" + E(Saatler),
                "son=" + LastRun.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                "sonuc=" + E(Sonuc),
                "hk=" + E(HKullanici), "hs=" + E(Sifrele(HSifre)), "hsert=" + (HSertYoksay ? "1" : "0"),
                "sqls=" + E(SqlSunucu), "sqlk=" + E(SqlKullanici), "sqlp=" + E(Sifrele(SqlSifre)), "sqldb=" + E(SqlDb),
                "saklama=" + Saklama, "zip=" + (Zip ? "1" : "0"), "cilt=" + CiltMB,
                "sikistir=" + (Sikistir ? "1" : "0"), "dogrula=" + (Dogrula ? "1" : "0"), "gonder=" + E(Gonder),
            };
            return "Is2=" + string.Join("&", parcalar);
        }

        public static Job Parse(string satir)
        {
            var job = new Job();
            // A key missing from the line keeps the Job default (for example Saklama 7 or Dogrula
            // true), and an unknown key is ignored.
            foreach (var a in satir.Split('&'))
            {
                var esit = a.IndexOf('=');
                if (esit <= 0) continue;
                var anahtar = a.Substring(0, esit);
                var deger = D(a.Substring(esit + 1));
                switch (anahtar)
                {
                    // Any kind other than sql falls back to a folder job.
                    case "tur": job.Kind = deger == Sql ? Sql : Klasor; break;
                    case "kaynak": job.Kaynak = deger; break;
                    case "hedef": job.Hedef = deger; break;
                    case "saatler": job.Saatler = deger; break;
                    case "son":
                        if (DateTime.TryParseExact(deger, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var son)) job.LastRun = son;
                        break;
                    case "sonuc": job.Sonuc = deger; break;
                    case "hk": job.HKullanici = deger; break;
                    case "hs": job.HSifre = SifreCoz(deger); break;
                    case "hsert": job.HSertYoksay = deger == "1"; break;
                    case "sqls": job.SqlSunucu = deger; break;
                    case "sqlk": job.SqlKullanici = deger; break;
                    case "sqlp": job.SqlSifre = SifreCoz(deger); break;
                    // An empty database name reads back as "*", meaning every user database.
                    case "sqldb": job.SqlDb = deger.Length == 0 ? "*" : deger; break;
                    // A negative retention count is clamped to 0, and a non-numeric value keeps
                    // the default; cilt below is handled the same way.
                    case "saklama": if (int.TryParse(deger, out var g)) job.Saklama = Math.Max(0, g); break;
                    case "dogrula": job.Dogrula = deger == "1"; break;
                    case "zip": job.Zip = deger == "1"; break;
                    case "sikistir": job.Sikistir = deger == "1"; break;
                    case "cilt": if (int.TryParse(deger, out var ciltMB)) job.CiltMB = Math.Max(0, ciltMB); break;
                    case "gonder": job.Gonder = deger; break;
                }
            }
            return job;
        }
    }
}
