/*
 * Backs up SQL Server databases to .bak files in a local target folder over one connection to
 * master. Calistir(Job, …) first checks that the folder can be written to, then resolves the
 * database list: either all online user databases or a list separated by commas or semicolons. For
 * each database it runs BACKUP with checksum, optionally RESTORE VERIFYONLY, records the outcome
 * in a Sonuc, and deletes that database's older files. Progress comes from the server's percent
 * messages and cancellation from the token; a failure on one database is recorded and the loop
 * moves on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace KOPYALA
{
    /// <summary>
    /// SQL Server veritabanlarını .bak olarak hedef klasöre yedekler (BACKUP DATABASE ... TO DISK).
    /// SQL işinin Hedef alanı bir yerel klasör yolu olmalıdır; uzak (ftp/sftp) hedef burada desteklenmez
    /// (.bak dosyaları genelde onlarca GB olur). Uzak kopyalama için aynı hedefe ayrıca KLASÖR türünde bir iş açın.
    /// </summary>
    internal static class SqlYedek
    {
        /// <summary>
        /// Captures the number in server messages such as "10 percent processed.".
        /// </summary>
        private static readonly Regex YuzdeRe = new Regex(@"(\d+) percent", RegexOptions.Compiled);

        internal sealed class Sonuc
        {
            public readonly List<string> Satirlar = new List<string>();
            public readonly List<string> Hatalar = new List<string>();
            public readonly List<string> Dosyalar = new List<string>(); // az önce yazdığımız tam yollar (eklenti gönderimi için)
            public readonly List<string> Onekler = new List<string>();  // bu çalışmada yazdığımız dosyaların öneki (<db>_)
            public int Toplam, Basarili;
            public long Boyut;
            /// <summary>
            /// Example: 3 of 4 databases, 2.5 GB written and one error give "3/4 veritabanı
            /// yedeklendi (2.5 GB) · 1 hata".
            /// </summary>
            public string Ozet { get { return Basarili + "/" + Toplam + " veritabanı yedeklendi (" + BoyutYaz(Boyut) + ")" + (Hatalar.Count > 0 ? " · " + Hatalar.Count + " hata" : ""); } }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal for MB and GB. Below 1 MB, integer division
        /// truncates, so 1500 bytes shows as 1 KB and 500 bytes as 0 KB.
        /// </summary>
        internal static string BoyutYaz(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("F1") + " GB";
            if (b >= 1024L * 1024) return (b / (1024.0 * 1024)).ToString("F1") + " MB";
            return (b / 1024).ToString() + " KB";
        }

        /// <summary>İşin bağlantı bilgilerinden hazır SqlConnection dizesi üretir (master'a bağlanır; ADO.NET, SSMS seçeneklerine bağımlı değildir).</summary>
        internal static string BaglantiDizesi(Job j)
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = j.SqlSunucu.Trim(),
                InitialCatalog = "master",
                ConnectTimeout = 15,
                ApplicationName = Guncelleme.AppName,
            };
            // An empty user name switches to Windows authentication as the process account;
            // otherwise a SQL login is used with the stored password.
            if (string.IsNullOrWhiteSpace(j.SqlKullanici)) csb.IntegratedSecurity = true;
            else { csb.UserID = j.SqlKullanici.Trim(); csb.Password = j.SqlSifre ?? ""; }
            return csb.ConnectionString;
        }

        /// <summary>Bağlantıyı sınar; sunucu sürüm/sürüm blgisini döndürür (Ör. 2022 16.0.4223.1).</summary>
        internal static string Dene(Job j)
        {
            using (var c = new SqlConnection(BaglantiDizesi(j)))
            {
                c.Open();
                using (var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) + ' · ' + CAST(SERVERPROPERTY('Edition') AS nvarchar(100))", c))
                    return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        /// <summary>Yedeklenebilir kullanıcı veritabanları (çevrimiçi, kaynak kopya, tempdb hariç).</summary>
        internal static List<string> VeritabaniListesi(Job j)
        {
            var l = new List<string>();
            using (var c = new SqlConnection(BaglantiDizesi(j)))
            {
                c.Open();
                // state = 0 keeps only online databases, and source_database_id IS NULL leaves out
                // database snapshots; master, model and msdb stay in the list.
                using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 AND name <> N'tempdb' AND source_database_id IS NULL ORDER BY name", c))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) l.Add(r.GetString(0));
            }
            return l;
        }

        /// <summary>Köşeli parantezli, iç tekrarsız ad: SQL'de "]" işareti "]]" olarak çıkar.</summary>
        private static string Ad(string db)
        {
            // Example: a]b becomes [a]]b], so a name cannot close the bracket early.
            return "[" + db.Replace("]", "]]") + "]";
        }
        private static string Metin(string s)  // SQL stringi: sunucu tarafında oluşuyor (yol/ağ adı)
        {
            // Single quotes are doubled inside a Unicode literal. The path is opened by the
            // server, so it must be valid from the SQL Server machine.
            return "N'" + s.Replace("'", "''") + "'";
        }

        /// <summary>Yol ayraçlarını barındırmayan, dosya sistemi-uyumlu ad bloğu.</summary>
        internal static string DosyaAdi(string db)
        {
            // Every character not allowed in a file name, path separators included, becomes _, so
            // a database name cannot place the .bak outside the target folder.
            return new string(db.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        }

        /// <summary>Express sürümleri ve 10 öncesi sürümler yedek sıkıştırmasını desteklemez → denenmez.</summary>
        private static bool SikistirmaVar(SqlConnection c)
        {
            using (var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('Edition') AS nvarchar(100)), CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50))", c))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) return false;
                var sürüm = r.GetString(0);
                int major;
                int.TryParse(r.GetString(1).Split('.')[0], out major);
                // Compression is assumed only for non-Express editions at major version 10 or
                // later; a version that fails to parse leaves major at 0 and turns compression
                // off.
                return !sürüm.StartsWith("Express", StringComparison.OrdinalIgnoreCase) && major >= 10;
            }
        }

        /// <param name="token">İptal — çalışan SQL komutunu durdurur ve çıkar.</param>
        internal static Sonuc Calistir(Job j, Action<string, int> ilerleme, CancellationToken token)
        {
            var s = new Sonuc();
            // Creating and deleting a probe file exposes a missing or read-only target before any
            // database is touched. This checks this process's access, not that of the SQL Server
            // service account that writes the .bak.
            Directory.CreateDirectory(j.Hedef.Trim());
            var deneNokta = Path.Combine(j.Hedef.Trim(), ".kopyala4_dene" + Uzak.GeciciUzanti);
            File.WriteAllText(deneNokta, "dene");
            File.Delete(deneNokta);

            // For a named list, "a; b,,c" yields a, b and c; duplicates are kept, so Toplam counts
            // them.
            var veritabanlari = j.SqlDb == "*" ? VeritabaniListesi(j)
                                               : j.SqlDb.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            s.Toplam = veritabanlari.Count;
            using (var c = new SqlConnection(BaglantiDizesi(j)))
            {
                c.Open();
                // Decided once per run: the job's flag asks for compression, and the server check
                // can still turn it off.
                var sikistir = j.Sikistir && SikistirmaVar(c);
                var sira = 0;
                foreach (var db in veritabanlari)
                {
                    // The token is checked between databases; a command already running is
                    // cancelled through the token registration in the inner Calistir.
                    token.ThrowIfCancellationRequested();
                    sira++;
                    var baslik = "SQL yedek " + sira + "/" + veritabanlari.Count + ": " + db;
                    // The timestamp is taken for each database, to the second, giving the name
                    // shape described at Job.Saklama, which the retention step relies on.
                    var dosya = Path.Combine(j.Hedef.Trim(), DosyaAdi(db) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak");
                    var bas = DateTime.Now;
                    try
                    {
                        ilerleme(baslik, 0);
                        Yedekle(c, db, dosya, sikistir, p => ilerleme(baslik, p), token);

                        if (j.Dogrula)
                        {
                            ilerleme(baslik + " (doğrulanıyor)", 100);
                            // Verification has the server read the written file back with
                            // CHECKSUM. A failure throws, and the catch below deletes the file
                            // just as it does for a failed backup.
                            Calistir(c, "RESTORE VERIFYONLY FROM DISK = " + Metin(dosya) + " WITH CHECKSUM", null, token);
                        }
                        var boyut = new FileInfo(dosya).Length;
                        s.Boyut += boyut;
                        s.Basarili++;
                        s.Dosyalar.Add(dosya);
                        s.Onekler.Add(DosyaAdi(db));
                        s.Satirlar.Add(db + " → " + Path.GetFileName(dosya) + " · " + BoyutYaz(boyut) + " · " + (int)(DateTime.Now - bas).TotalSeconds + " sn" + (sikistir ? " · sıkıştırılmış" : ""));
                        // Older files are deleted only after this database's new backup has
                        // succeeded, so a failed backup never removes earlier copies.
                        Temizle(j, db, s);
                    }
                    catch (Exception ex)
                    {
                        // A partial or unverified file is removed so it is never mistaken for a
                        // good backup; a cancel then goes on up.
                        try { if (File.Exists(dosya)) File.Delete(dosya); } catch { }
                        if (ex is OperationCanceledException) throw;
                        var mesaj = db + ": " + ex.Message.Replace("\r", " ").Replace("\n", " ");
                        // Adds a hint when the message looks like an access-denied error, matched
                        // by the English or Turkish word or by OS error 5.
                        if (ex.Message.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("erişim", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("Operating system error 5", StringComparison.OrdinalIgnoreCase) >= 0)
                            mesaj += "  (SQL Server servis hesabının yedek klasörüne yazma izni olmalı)";
                        s.Hatalar.Add(mesaj);
                    }
                }
            }
            return s;
        }

        /// <summary>Ilk WITH COMPRESSION ile BACKUP dener; sunucu özelliği desteklemiyorsa sıkıştırmasız geri dener.</summary>
        private static void Yedekle(SqlConnection c, string db, string dosya, bool sikistir, Action<int> yuzde, CancellationToken token)
        {
            // INIT overwrites any file with the same name, CHECKSUM validates pages while writing,
            // and STATS = 5 asks for a progress message every 5 percent.
            var tam = "BACKUP DATABASE " + Ad(db) + " TO DISK = " + Metin(dosya) + " WITH INIT, CHECKSUM, STATS = 5" + (sikistir ? ", COMPRESSION" : "");
            // The backup is retried without COMPRESSION only when compression was requested and
            // the error text mentions it; any other error propagates.
            try { Calistir(c, tam, yuzde, token); }
            catch (SqlException ex) when (sikistir && ex.Message.IndexOf("COMPRESSION", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Calistir(c, tam.Replace(", COMPRESSION", ""), yuzde, token);
            }
        }

        private static void Calistir(SqlConnection c, string sql, Action<int> yuzde, CancellationToken token)
        {
            // BACKUP/RESTORE ilerlemeyi InfoMessage ("N percent processed.") akışına yazar.
            SqlInfoMessageEventHandler g = (o, e) =>
            {
                // Messages with no percent are ignored, and the callback may be null, as it is for
                // the verify step.
                var m = YuzdeRe.Match(e.Message);
                if (m.Success && yuzde != null) yuzde(int.Parse(m.Groups[1].Value));
            };
            // The handler is attached only for this command and removed in finally, so progress
            // from one command never reaches another command's callback on the shared connection.
            c.InfoMessage += g;
            try
            {
                // A CommandTimeout of 0 disables the client-side time limit, so only the token can
                // stop a long backup.
                using (var cmd = new SqlCommand(sql, c) { CommandTimeout = 0 })
                using (token.Register(() => { try { cmd.Cancel(); } catch { } }))
                {
                    // Cancel makes ExecuteNonQuery throw a SqlException. When the token was
                    // signalled, that exception is turned into OperationCanceledException, so
                    // callers see a cancel rather than a database error.
                    try { cmd.ExecuteNonQuery(); }
                    catch (SqlException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                }
            }
            finally { c.InfoMessage -= g; }
        }

        /// <summary>Bu çalışmada yazılan dosyaların önekleri.</summary>
        internal static List<string> DbOnekleri(Job j, Sonuc s)
        {
            // Returns the same list instance held by the Sonuc, so changes the caller makes to it
            // are visible there as well.
            return s.Onekler;
        }
        private static void Temizle(Job j, string db, Sonuc s) // eski <db>_YYYYMMDD.bak dosyalarını sil (yalnız bu veritabanının öneki)
        {
            // Nothing is deleted when retention is 0 or the job writes zipped output.
            if (j.Saklama <= 0 || j.Zip) return;
            try
            {
                var hedef = j.Hedef.Trim();
                // Only .bak names in the target folder are candidates; they are passed with this
                // database's prefix, the retention days and the current time. Each returned name
                // is deleted from the target folder.
                var silinecek = Zip.EskiDosyalar(Directory.GetFiles(hedef, "*.bak").Select(Path.GetFileName), new[] { DosyaAdi(db) }, j.Saklama, DateTime.Now);
                foreach (var ad in silinecek) File.Delete(Path.Combine(hedef, ad));
                if (silinecek.Count > 0) s.Satirlar.Add(db + ": " + silinecek.Count + " eski yedek silindi (" + j.Saklama + " günden eski)");
            }
            catch (Exception ex) { s.Hatalar.Add(db + ": eski yedekler silinemedi - " + ex.Message); }
        }
    }
}
