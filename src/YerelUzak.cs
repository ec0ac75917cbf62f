/*
 * Mirrors files into a folder on a local drive, share or SUBST drive, as one implementation of
 * IUzak. Every relative path is resolved under the root passed to the constructor. Yukle copies to
 * a temporary name beside the target, checks the size (and the SHA-256 hash when full verification
 * is on), copies the source timestamp, and only then moves the copy onto the real name. Fazlalar
 * walks the target tree against a source folder and collects target entries that have no
 * counterpart in the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace KOPYALA {
// ---------- YEREL fiziksel sürücü (yerel sürücü, paylaşım, SUBST ile atanmış sürücü) ----------
internal sealed class YerelUzak : IUzak {
    private readonly string kok;
    /// <summary>
    /// When true, Yukle also compares the SHA-256 hashes of the source and the copy, which reads
    /// both files in full.
    /// </summary>
    private readonly bool tamDogrula;
    /// <summary>
    /// Trailing separators are trimmed so Path.Combine joins cleanly, e.g. "D:\Yedek\" becomes
    /// "D:\Yedek"; a root such as "D:\" keeps its separator.
    /// </summary>
    public YerelUzak(string kok, bool tamDogrula) { this.kok = Path.GetPathRoot(kok) == kok ? kok : kok.TrimEnd('\\', '/'); this.tamDogrula = tamDogrula; }
    public bool ZamanKorunur { get { return true; } }

    private string Yol(string goreli) {
        // An empty relative path maps to the root itself, and forward slashes become backslashes,
        // e.g. "a/b.txt" gives kok + "\a\b.txt".
        return string.IsNullOrEmpty(goreli) ? kok : Path.Combine(kok, goreli.Replace('/', '\\'));
    }

    public bool Var(string goreli, out long boyut, out DateTime degismeUtc) {
        boyut = -1; degismeUtc = DateTime.MinValue;
        // FileInfo.Exists is false for a directory, so a folder with that name is reported as
        // missing, with size -1 and DateTime.MinValue.
        FileInfo fi = new FileInfo(Yol(goreli));
        if (!fi.Exists) { return false; }
        boyut = fi.Length; degismeUtc = fi.LastWriteTimeUtc;
        return true;
    }

    public void KlasorAc(string goreliKlasor) { Directory.CreateDirectory(Yol(goreliKlasor)); }

    public void Yukle(string yerelDosya, string goreli) {
        string hedef = Yol(goreli);
        string gecici = hedef + Uzak.GeciciUzanti;
        Directory.CreateDirectory(Path.GetDirectoryName(hedef));    // üst klasör henüz olmayabilir
        try {
            // A temporary file left by an earlier failed run is cleared first, and its attributes
            // are reset so a read-only flag cannot block the delete.
            if (File.Exists(gecici)) { File.SetAttributes(gecici, FileAttributes.Normal); File.Delete(gecici); }
            File.Copy(yerelDosya, gecici, true);
            long kb = new FileInfo(yerelDosya).Length;
            if (new FileInfo(gecici).Length != kb) { throw new IOException("Kopyanın boyutu kaynakla aynı değil (" + Path.GetFileName(yerelDosya) + ")."); }
            if (tamDogrula && Ozet(yerelDosya) != Ozet(gecici)) { throw new IOException("Kopya SHA-256 doğrulamasından geçmedi (" + Path.GetFileName(yerelDosya) + ")."); }
            // Zaman damgasını geçici dosyaya kaynağınkiyle yazıyoruz: Replace/Move damgayı da asıl ada taşır.
            File.SetLastWriteTimeUtc(gecici, File.GetLastWriteTimeUtc(yerelDosya));
            // The real name is touched only after every check has passed. Until then, an existing
            // target keeps its old content.
            if (File.Exists(hedef)) {
                File.SetAttributes(hedef, FileAttributes.Normal);      // salt-okunur vb. nedenle Replace reddedilmesin
                try { File.Replace(gecici, hedef, null); }
                catch (IOException) { File.Delete(hedef); File.Move(gecici, hedef); }  // çapraz bölüm: Replace olmaz
            } else { File.Move(gecici, hedef); }
        }
        catch {
            // Any failure removes the partial temporary copy, best effort, and rethrows the
            // original exception unchanged.
            try { if (File.Exists(gecici)) { File.Delete(gecici); } } catch { }
            throw;
        }
    }

    private static string Ozet(string dosya) {
        // The hash is encoded as Base64 and is only ever compared for equality.
        using (FileStream f = File.OpenRead(dosya)) using (SHA256 sha = SHA256.Create()) { return Convert.ToBase64String(sha.ComputeHash(f)); }
    }

    public List<string> Adlar(string goreliKlasor) {
        string yol = Yol(goreliKlasor);
        // Only the names of files directly in the folder are returned, without subfolders. A
        // missing folder gives an empty list.
        return !Directory.Exists(yol) ? new List<string>() : Directory.GetFiles(yol).Select(Path.GetFileName).ToList();
    }

    public void Sil(string goreli) {
        string yol = Yol(goreli);
        // Deleting a missing file is a no-op. Clearing the attributes first lets read-only files
        // be removed.
        if (!File.Exists(yol)) { return; }
        File.SetAttributes(yol, FileAttributes.Normal);
        File.Delete(yol);
    }

    public void Dene() {
        // Klasör yoksa burada oluşturulur; ardından yazma/silme yetkisi bir deneme dosyasıyla sınanır.
        string yol = Yol("");
        Directory.CreateDirectory(yol);
        string t = Path.Combine(yol, ".kopyala4_dene" + Uzak.GeciciUzanti);
        File.WriteAllText(t, "dene");
        File.Delete(t);
    }

    public void Fazlalar(string kaynakKlasor, List<string> fazla) {
        Fazlalar(kaynakKlasor, kok, fazla);
    }

    /// <summary>
    /// Files found in the target but not in the source are added with their full path. A missing
    /// folder is added once with a " (klasör)" suffix and is not walked further. Temporary upload
    /// files are skipped. Every add locks the list, so one list can be shared by callers running at
    /// the same time.
    /// </summary>
    private static void Fazlalar(string kaynak, string hedef, List<string> fazla) {
        if (!Directory.Exists(hedef)) { return; }
        foreach (string h in Directory.GetFiles(hedef)) {
            string ad = Path.GetFileName(h);
            if (Atlanacak(ad) || ad.EndsWith(Uzak.GeciciUzanti, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (!File.Exists(Path.Combine(kaynak, ad))) { lock (fazla) { fazla.Add(h); } }
        }
        foreach (string h in Directory.GetDirectories(hedef)) {
            string ad = Path.GetFileName(h);
            if (Atlanacak(ad)) { continue; }
            string karsi = Path.Combine(kaynak, ad);
            if (!Directory.Exists(karsi)) { lock (fazla) { fazla.Add(h + "\\ (klasör)"); } continue; }
            Fazlalar(karsi, h, fazla);
        }
    }

    /// <summary>
    /// Fazlalık taramasında göz ardı edilen ad: LBSLOAD.
    /// </summary>
    private static bool Atlanacak(string ad) { return ad.Equals("LBSLOAD", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Nothing is held open between calls, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
}
