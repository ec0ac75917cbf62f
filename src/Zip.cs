using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace KOPYALA
{
    /// <summary>
    /// Klasörü ya da yedek dosyalarını zip'ler (istenirse ciltlere bölerek), zip'i CRC ile doğrular
    /// ve bu programın yazdığı eski zip/yedek dosyalarını seçer.
    /// </summary>
    internal static class Zip
    {
        /// <summary>Dosya adında geçersiz karakterler '_' olur (klasör ya da sunucu adı dosya öneki olur).</summary>
        internal static string GuvenliAd(string ad)
        {
            return SqlYedek.DosyaAdi(ad);
        }

        /// <summary>Klasörün altındaki tüm dosyalar: tam yol → zip içindeki '/' ayraçlı göreli ad (a/y.txt).</summary>
        internal static List<KeyValuePair<string, string>> KlasorDosyalari(string klasor)
        {
            var kok = Path.GetFullPath(klasor).TrimEnd('\\', '/');
            return Directory.GetFiles(kok, "*", SearchOption.AllDirectories)
                .Select(f => new KeyValuePair<string, string>(f, f.Substring(kok.Length + 1).Replace('\\', '/')))
                .ToList();
        }

        /// <summary>
        /// Zip'i klasor içine yazar ve parçaların tam yollarını sırayla döndürür. cilt ≤ 0: tek dosya
        /// ad.zip; cilt > 0: ad_001.zip, ad_002.zip... Her parça kendi başına tam bir zip'tir; bir
        /// parça cilt bayta ulaşınca kapanır, bir dosya iki parçaya bölünmez. Okunamayan dosya atlanır
        /// ve hatalar listesine yazılır. İptal ya da hata olursa yazılan parçalar silinir.
        /// </summary>
        internal static List<string> ZipYap(List<KeyValuePair<string, string>> dosyalar, string klasor, string ad, long cilt, CancellationToken token, Action<string> durum, List<string> hatalar)
        {
            Directory.CreateDirectory(klasor);
            var parcalar = new List<string>();
            FileStream akis = null;
            ZipOutputStream zip = null;
            try
            {
                var sira = 0;
                foreach (var d in dosyalar)
                {
                    token.ThrowIfCancellationRequested();
                    sira++;
                    durum?.Invoke("Zip: " + sira + "/" + dosyalar.Count + " · " + d.Value);
                    FileStream kaynak;
                    try { kaynak = File.OpenRead(d.Key); }
                    catch (Exception ex)
                    {
                        hatalar.Add(d.Value + ": " + ex.Message);
                        continue;
                    }
                    using (kaynak)
                    {
                        if (zip == null) zip = YeniParca(klasor, ad, cilt, parcalar, out akis);
                        zip.PutNextEntry(new ZipEntry(d.Value) { DateTime = File.GetLastWriteTime(d.Key), Size = kaynak.Length });
                        kaynak.CopyTo(zip, 81920);
                        zip.CloseEntry();
                    }
                    if (cilt > 0 && akis.Position >= cilt)
                    {
                        zip.Dispose();
                        zip = null;
                    }
                }
                // Dosya yoksa da boş bir zip yazılır.
                if (zip == null && parcalar.Count == 0) zip = YeniParca(klasor, ad, cilt, parcalar, out akis);
                zip?.Dispose();
                return parcalar;
            }
            catch
            {
                try { zip?.Dispose(); } catch { }
                foreach (var p in parcalar)
                    try { File.Delete(p); } catch { }
                throw;
            }
        }

        private static ZipOutputStream YeniParca(string klasor, string ad, long cilt, List<string> parcalar, out FileStream akis)
        {
            var yol = Path.Combine(klasor, cilt > 0 ? ad + "_" + (parcalar.Count + 1).ToString("000") + ".zip" : ad + ".zip");
            parcalar.Add(yol);
            akis = File.Create(yol);
            return new ZipOutputStream(akis);
        }

        /// <summary>Her parçanın her dosyasını okuyup kayıtlı CRC ile karşılaştırır; tutmayan parçada InvalidDataException.</summary>
        internal static void Dogrula(List<string> parcalar, CancellationToken token)
        {
            foreach (var p in parcalar)
            {
                token.ThrowIfCancellationRequested();
                bool saglam;
                try
                {
                    using (var z = new ZipFile(p))
                        saglam = z.TestArchive(true);
                }
                catch (ZipException ex) { throw new InvalidDataException("Zip doğrulamasından geçmedi: " + Path.GetFileName(p) + " (" + ex.Message + ")"); }
                if (!saglam) throw new InvalidDataException("Zip doğrulamasından geçmedi: " + Path.GetFileName(p));
            }
        }

        /// <summary>
        /// Bu programın öneklerden biri için yazdığı dosyalardan (&lt;onek&gt;_yyyyMMdd_HHmmss ve
        /// devamı; önek büyük/küçük harf ayırmaz) zamanı simdi'den gun günden eski olanlar.
        /// Önekten sonra zaman damgası gelmeyen ad hiç seçilmez; gun ≤ 0 hiçbirini seçmez.
        /// </summary>
        internal static List<string> EskiDosyalar(IEnumerable<string> adlar, ICollection<string> onekler, int gun, DateTime simdi)
        {
            var sonuc = new List<string>();
            if (gun <= 0) return sonuc;
            var esik = simdi.AddDays(-gun);
            foreach (var ad in adlar)
            {
                foreach (var onek in onekler)
                {
                    DateTime zaman;
                    if (ad.Length >= onek.Length + 16 && ad.StartsWith(onek + "_", StringComparison.OrdinalIgnoreCase)
                        && DateTime.TryParseExact(ad.Substring(onek.Length + 1, 15), "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out zaman)
                        && zaman < esik)
                    {
                        sonuc.Add(ad);
                        break;
                    }
                }
            }
            return sonuc;
        }
    }
}
