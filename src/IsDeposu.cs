/*
 * Loads and saves the list of Job entries and the autostart choice in a UTF-8 ayarlar.ini file.
 * The file lives under the user's application data folder, or under a folder named by
 * KOPYALA_AYARDIZIN. Load accepts three line formats: Is2 lines parsed by Job.Parse, older
 * pipe-separated Is lines, and single Kaynak/Hedef keys. Kaydet writes back only Baslat and Is2
 * lines, so an older file is converted on its next save. Both methods swallow I/O errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Timers;
using System.Windows.Forms;

namespace KOPYALA
{
    internal static class IsDeposu
    {
        /// <summary>Başlangıçta oturum açmada otomatik çalış (null: henüz hiç sorulmadı).</summary>
        public static bool? Baslat;

        /// <summary>Ayar klasörünü ortam değişkeniyle geçersiz kılma (test için).</summary>
        public static string Deneme { get { return Environment.GetEnvironmentVariable("KOPYALA_AYARDIZIN"); } }
        /// <summary>
        /// The path is resolved on every access, so changing KOPYALA_AYARDIZIN at runtime redirects
        /// later reads and writes.
        /// </summary>
        private static string Dosya { get { return Path.Combine(string.IsNullOrEmpty(Deneme) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KOPYALA") : Deneme, "ayarlar.ini"); } }

        /// <summary>Önce ayarlar.ini'yi okur; iş yoksa (ilk çalıştırma) eski tek-klasör ayarını Properties.Settings'ten alır.</summary>
        public static List<Job> Load()
        {
            var liste = new List<Job>();
            string eskiKaynak = null, eskiHedef = null;
            try
            {
                if (File.Exists(Dosya))
                {
                    foreach (var satir in File.ReadAllLines(Dosya, Encoding.UTF8))
                    {
                        var esit = satir.IndexOf('=');
                        // Lines with no '=' or with '=' first, such as blank lines, are skipped.
                        // The ';' header line does contain an '=', but its key matches none of the
                        // names below, so it is ignored as well.
                        if (esit <= 0) continue;
                        var anahtar = satir.Substring(0, esit).Trim();
                        var deger = satir.Substring(esit + 1);
                        if (anahtar.Equals("Kaynak", StringComparison.OrdinalIgnoreCase)) eskiKaynak = deger.Trim();
                        else if (anahtar.Equals("Hedef", StringComparison.OrdinalIgnoreCase)) eskiHedef = deger.Trim();
                        else if (anahtar.Equals("Baslat", StringComparison.OrdinalIgnoreCase)) Baslat = deger.Trim() == "1";
                        else if (anahtar.Equals("Is2", StringComparison.OrdinalIgnoreCase)) liste.Add(Job.Parse(deger));
                        else if (anahtar.Equals("Is", StringComparison.OrdinalIgnoreCase))
                        {
                            var p = deger.Split('|');
                            if (p.Length >= 2)
                            {
                                var job = new Job { Kaynak = p[0], Hedef = p[1], Saatler = p.Length > 2 ? p[2] : "" };
                                // An old line reads source|target|times|stamp|result, where the
                                // stamp is 14 digits in yyyyMMddHHmmss form. A bad or missing
                                // stamp leaves LastRun at its default, the time the Job was
                                // created.
                                if (p.Length > 3 && DateTime.TryParseExact(p[3], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var son)) job.LastRun = son;
                                if (p.Length > 4) job.Sonuc = p[4];
                                liste.Add(job);
                            }
                        }
                    }
                }
            }
            catch { }
            // This fallback runs when the file yields no job. Kaynak/Hedef keys from the file win;
            // otherwise the stored SourcePath and TargetPath settings are used. A job is added
            // only if either value is non-empty, so a fresh install returns an empty list. A read
            // that threw before adding any job also ends up here.
            if (liste.Count == 0)
            {
                eskiKaynak = eskiKaynak ?? KOPYALA.Properties.Settings.Default.SourcePath ?? "";
                eskiHedef = eskiHedef ?? KOPYALA.Properties.Settings.Default.TargetPath ?? "";
                if (eskiKaynak.Length > 0 || eskiHedef.Length > 0) liste.Add(new Job { Kaynak = eskiKaynak, Hedef = eskiHedef });
            }
            return liste;
        }

        public static void Kaydet(List<Job> liste)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Dosya));
                var satirlar = new List<string> { "; KOPYALA ayarları (Is2=...; şifreler bu Windows kullanıcısına özel şifreli)" };
                // Baslat is written only once it has been set, so "never asked" (null) can still
                // be told apart after a reload.
                if (Baslat != null) satirlar.Add("Baslat=" + (Baslat.Value ? "1" : "0"));
                foreach (var job in liste) satirlar.Add(job.Satir());
                // WriteAllLines replaces the whole file, so old Is, Kaynak and Hedef lines that
                // Load understood are not kept.
                File.WriteAllLines(Dosya, satirlar, Encoding.UTF8);
            }
            catch { }
        }
    }
}
