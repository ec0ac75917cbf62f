/*
 * Checks the program's rules by calling its types directly inside the test process, without
 * starting the exe. It covers schedule parsing and the due check on Job, the round trip of the Is2
 * settings line, IsDeposu's fallback to older settings, and Zip's parts, cancellation,
 * verification and retention. Klasor builds a repeatable random source tree for the zip tests, and
 * Icerik reads parts back as "name:size" lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace KOPYALA.Tests
{
    /// <summary>The rules the jobs rest on: times and schedule, the settings line, the zip parts and retention names.</summary>
    public class KurallarTest
    {
        [Fact]
        public void SaatListesi_HataliAtilirTekrarKalkarSiralanir()
        {
            // Entries may be separated by ';', ',' or spaces. "8:30" and "08:30" merge into one
            // entry, invalid entries such as 25:00 and x are dropped, and the list is sorted.
            // SaatGecerli returns the first invalid entry, or null when every entry is valid.
            Assert.Equal(new[] { new TimeSpan(8, 30, 0), new TimeSpan(12, 30, 0) }, Job.SaatListesi("12:30;8:30, 08:30 25:00 x"));
            Assert.Equal("25:00", Job.SaatGecerli("12:30;8:30, 25:00 x"));
            Assert.Null(Job.SaatGecerli("08:30, 12:30"));
        }

        [Fact]
        public void Vakti_GecenSaatSonCalismadanSonraysaCalisir()
        {
            var bugun = DateTime.Today;
            var j = new Job { Kaynak = "/k", Hedef = "/h", Saatler = "08:30, 12:30", LastRun = bugun.AddHours(9) };
            Assert.True(j.Vakti(bugun.AddHours(13)));
            Assert.False(j.Vakti(bugun.AddHours(12)));
            j.LastRun = bugun.AddHours(12).AddMinutes(31);
            Assert.False(j.Vakti(bugun.AddHours(13)));
            j.LastRun = bugun.AddDays(-1);
            Assert.False(j.Vakti(bugun.AddHours(8)));
            j.Hedef = " ";
            Assert.False(j.Vakti(bugun.AddHours(13)));
        }

        [Fact]
        public void SatirParse_DegerlerKorunurSifreSifreliBilinmeyenAtlanir()
        {
            var j = new Job { Kaynak = "/a&b=c", Hedef = "ftp://h/y", Saatler = "08:30, 12:30", HKullanici = "kul", HSifre = "gizli&=", Zip = true, CiltMB = 5, Saklama = 3, Dogrula = false, LastRun = new DateTime(2026, 5, 6, 7, 8, 9) };
            var satir = j.Satir();
            Assert.StartsWith("Is2=", satir);
            Assert.DoesNotContain("gizli", satir);
            var p = Job.Parse(satir.Substring(4) + "&yeni=1&saklama=-4x");
            Assert.Equal(new object[] { "/a&b=c", "ftp://h/y", "08:30, 12:30", "kul", "gizli&=", true, 5, 3, false, j.LastRun, Job.Klasor },
                new object[] { p.Kaynak, p.Hedef, p.Saatler, p.HKullanici, p.HSifre, p.Zip, p.CiltMB, p.Saklama, p.Dogrula, p.LastRun, p.Kind });
            Assert.Equal(0, Job.Parse("saklama=-4&tur=baska").Saklama);
            Assert.Equal("", Job.Parse("hs=" + Uri.EscapeDataString("duz-metin")).HSifre);
        }

        [Fact]
        public void IsDeposu_IsYoksaEskiTekKlasorAyariAlinir()
        {
            var dizin = Path.Combine(Path.GetTempPath(), "kopyala-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dizin);
            var eski = Environment.GetEnvironmentVariable("KOPYALA_AYARDIZIN");
            Environment.SetEnvironmentVariable("KOPYALA_AYARDIZIN", dizin);
            try
            {
                Properties.Settings.Default.SourcePath = "/eski/kaynak";
                Properties.Settings.Default.TargetPath = "/eski/hedef";
                File.WriteAllLines(Path.Combine(dizin, "ayarlar.ini"), new[] { "Baslat=0" });
                var j = IsDeposu.Load().Single();
                Assert.Equal(new[] { "/eski/kaynak", "/eski/hedef" }, new[] { j.Kaynak, j.Hedef });
                Assert.False(IsDeposu.Baslat);

                File.WriteAllLines(Path.Combine(dizin, "ayarlar.ini"), new[] { "Kaynak= /ini/kaynak " });
                Assert.Equal("/ini/kaynak", IsDeposu.Load().Single().Kaynak);
            }
            finally
            {
                Environment.SetEnvironmentVariable("KOPYALA_AYARDIZIN", eski);
                Properties.Settings.Default.Reload();
                Directory.Delete(dizin, true);
            }
        }

        /// <summary>
        /// Writes three 614,400-byte random files (seed 2), at depths zero, one and two. It returns
        /// their full paths paired with relative names, sorted by name. The caller deletes the
        /// folder it returns.
        /// </summary>
        private static string Klasor(out List<KeyValuePair<string, string>> dosyalar)
        {
            var kok = Path.Combine(Path.GetTempPath(), "kopyala-" + Guid.NewGuid().ToString("N"));
            var rastgele = new Random(2);
            foreach (var ad in new[] { "a.bin", "alt/b.bin", "alt/ic/c.bin" })
            {
                var veri = new byte[600 * 1024];
                rastgele.NextBytes(veri);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(kok, "kaynak", ad)));
                File.WriteAllBytes(Path.Combine(kok, "kaynak", ad), veri);
            }
            dosyalar = Zip.KlasorDosyalari(Path.Combine(kok, "kaynak") + "/").OrderBy(d => d.Value, StringComparer.Ordinal).ToList();
            return kok;
        }

        private static List<List<string>> Icerik(List<string> parcalar)
        {
            var sonuc = new List<List<string>>();
            foreach (var p in parcalar)
                using (var z = new ZipFile(p))
                    sonuc.Add(z.Cast<ZipEntry>().Select(e => e.Name + ":" + e.Size).ToList());
            return sonuc;
        }

        /// <summary>
        /// With 1 MiB parts: a.bin (614,400 bytes) fits, adding alt/b.bin brings the part to
        /// 1,228,800 bytes and closes it, and c.bin starts part 2. Files are never split, so a part
        /// can pass the limit by up to one file. The missing yok.bin is skipped and reported, but
        /// the status still counts 4 files. A size of 0 produces a single "ad.zip" with no number.
        /// </summary>
        [Fact]
        public void ZipYap_CiltlerTamZipDosyaBolunmezOkunamayanAtlanir()
        {
            var kok = Klasor(out var dosyalar);
            try
            {
                Assert.Equal(new[] { "a.bin", "alt/b.bin", "alt/ic/c.bin" }, dosyalar.Select(d => d.Value));
                dosyalar.Insert(1, new KeyValuePair<string, string>(Path.Combine(kok, "yok.bin"), "yok.bin"));
                var hatalar = new List<string>();
                var durum = new List<string>();
                var parcalar = Zip.ZipYap(dosyalar, Path.Combine(kok, "cilt"), "ad", 1024 * 1024, CancellationToken.None, durum.Add, hatalar);
                Assert.Equal(new[] { "ad_001.zip", "ad_002.zip" }, parcalar.Select(Path.GetFileName));
                Assert.Equal(new[] { new List<string> { "a.bin:614400", "alt/b.bin:614400" }, new List<string> { "alt/ic/c.bin:614400" } }, Icerik(parcalar));
                Assert.StartsWith("yok.bin: ", hatalar.Single());
                Assert.Equal("Zip: 1/4 · a.bin", durum[0]);

                var tek = Zip.ZipYap(dosyalar, Path.Combine(kok, "tek"), "ad", 0, CancellationToken.None, null, new List<string>());
                Assert.Equal("ad.zip", Path.GetFileName(tek.Single()));
                Assert.Equal(3, Icerik(tek)[0].Count);
            }
            finally { Directory.Delete(kok, true); }
        }

        /// <summary>
        /// With 512 KiB parts every file gets its own part. Cancelling on the second file's status
        /// must throw and must delete the part already written; the folder itself remains.
        /// </summary>
        [Fact]
        public void ZipYap_IptaldeYazilanCiltlerSilinir()
        {
            var kok = Klasor(out var dosyalar);
            try
            {
                using (var iptal = new CancellationTokenSource())
                {
                    Assert.Throws<OperationCanceledException>(() => Zip.ZipYap(dosyalar, Path.Combine(kok, "cilt"), "ad", 512 * 1024, iptal.Token,
                        m => { if (m.StartsWith("Zip: 2/")) iptal.Cancel(); }, new List<string>()));
                }
                Assert.Empty(Directory.GetFiles(Path.Combine(kok, "cilt")));
            }
            finally { Directory.Delete(kok, true); }
        }

        /// <summary>
        /// Clean parts pass. Flipping every bit of the middle byte of the second part makes Dogrula
        /// throw an error that names ad_002.zip.
        /// </summary>
        [Fact]
        public void Dogrula_BozukCiltAdiylaReddedilir()
        {
            var kok = Klasor(out var dosyalar);
            try
            {
                var parcalar = Zip.ZipYap(dosyalar, Path.Combine(kok, "cilt"), "ad", 1024 * 1024, CancellationToken.None, null, new List<string>());
                Zip.Dogrula(parcalar, CancellationToken.None);
                var veri = File.ReadAllBytes(parcalar[1]);
                veri[veri.Length / 2] ^= 0xFF;
                File.WriteAllBytes(parcalar[1], veri);
                var hata = Assert.Throws<InvalidDataException>(() => Zip.Dogrula(parcalar, CancellationToken.None));
                Assert.Contains("ad_002.zip", hata.Message);
            }
            finally { Directory.Delete(kok, true); }
        }

        /// <summary>
        /// A file is old only when its name is one of the prefixes (case ignored), followed by "_",
        /// a yyyyMMdd_HHmmss stamp, an optional "_NNN", and that stamp is more than 7 days before
        /// simdi. The one-day-old part is therefore kept, and "a_b_", "baska_" and "veri_2026" do
        /// not match. A retention of 0 selects nothing.
        /// </summary>
        [Fact]
        public void EskiDosyalar_YalnizOnekVeZamanDamgasiEskiOlanlar()
        {
            var simdi = new DateTime(2026, 6, 10, 12, 0, 0);
            var adlar = new[] { "Veri_20260601_000000.bak", "veri_20260609_000000_001.zip", "VERI_20260601_000000_002.zip", "a_b_20260101_000000.bak", "a_20260101_000000.bak", "baska_20260101_000000.zip", "veri_2026.bak" };
            Assert.Equal(new[] { "Veri_20260601_000000.bak", "VERI_20260601_000000_002.zip", "a_20260101_000000.bak" }, Zip.EskiDosyalar(adlar, new[] { "veri", "a" }, 7, simdi));
            Assert.Empty(Zip.EskiDosyalar(adlar, new[] { "veri", "a" }, 0, simdi));
        }
    }
}
