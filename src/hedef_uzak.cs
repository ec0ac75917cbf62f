/*
 * Provides two network targets behind IUzak: FTP/FTPS through FtpWebRequest and SFTP through
 * SSH.NET. Both upload to a temporary name, compare the remote size with the local one, and then
 * rename the file onto its final name. Replies that mean "not found" are turned into "absent"
 * instead of errors. For FTPS, a process-wide set of host names whose certificate errors the user
 * chose to accept is read by a validation callback that is installed only once. For SFTP, host
 * keys are pinned in a text file: they are learned on the first connection and a changed key
 * refuses the connection. The SFTP client is opened lazily and reused until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace KOPYALA {
// ---------- FTP/FTPS ----------
internal sealed class FtpUzak : IUzak {
    /// <summary>
    /// Set under the lock on GuvenilenSunucular, so that only the first instance in the process
    /// installs the validation callback.
    /// </summary>
    private static bool CallbackKuruldu;
    /// <summary>
    /// The base URL, always with the ftp scheme and without a trailing slash. Request URLs are
    /// built by appending escaped path segments to it.
    /// </summary>
    private readonly string temel;
    private readonly string temelYol;           // sunucunun kökünden kopyalama yoluna (baştaki/sondaki "/" olmadan)
    /// <summary>
    /// True only for an ftps address. Every request then sets EnableSsl instead of using a
    /// different scheme.
    /// </summary>
    private readonly bool ssl;
    private readonly NetworkCredential kimlik;
    private bool temelAcildi;
    /// <summary>
    /// Relative folders already sent a MKD by this instance. A prefix stays recorded even if its
    /// MKD failed, so it is not retried.
    /// </summary>
    private readonly HashSet<string> acilanKlasorler = new HashSet<string>(StringComparer.Ordinal);

    public FtpUzak(string adres, string kullanici, string sifre, bool sertYoksay) {
        Uri u = new Uri(adres.Trim());
        ssl = u.Scheme.Equals("ftps", StringComparison.OrdinalIgnoreCase);
        // IsDefaultPort must be checked on the ORIGINAL address: a builder set to "ftp" would compare port 21 against the default port 21
        UriBuilder ub = new UriBuilder(u) { Scheme = "ftp" };
        if (u.IsDefaultPort) { ub.Port = -1; }
        temel = ub.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        // Example: a path of "/yedek/gunluk/" gives "yedek/gunluk". Adlandir uses this to build
        // rename targets from the server root.
        temelYol = Uri.UnescapeDataString(u.AbsolutePath).Trim('/');
        // Without a user name, the anonymous login is used.
        kimlik = string.IsNullOrEmpty(kullanici) ? new NetworkCredential("anonymous", "kopyala4@localhost")
                 : new NetworkCredential(kullanici, sifre ?? "");
        // Sertifika denetimi yalnız kullanıcının açıkça güvendiği sunucular için gevşetilir (süreç boyunca tutulan liste).
        if (ssl && sertYoksay) { lock (GuvenilenSunucular) { GuvenilenSunucular.Add(u.Host); } }
        lock (GuvenilenSunucular) {
            if (!CallbackKuruldu) {         // geri çağırma süreç başına bir kez takılı; her çağrıda değil
                CallbackKuruldu = true;
                RemoteCertificateValidationCallback onceki = ServicePointManager.ServerCertificateValidationCallback;
                // A valid certificate always passes. An FTP request with certificate errors passes
                // only if its host is in GuvenilenSunucular. Anything else is left to whatever
                // callback was installed before, or rejected if there was none.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object s, X509Certificate c,
                        X509Chain z, SslPolicyErrors e) {
                    if (e == SslPolicyErrors.None) { return true; }         // sertifika gerçekten geçerli
                    FtpWebRequest f = s as FtpWebRequest;
                    if (f != null) {
                        lock (GuvenilenSunucular) { return GuvenilenSunucular.Contains(f.RequestUri.Host); }
                    }
                    return onceki != null && onceki(s, c, z, e);            // başka işlevlerin kurmuş olduğu geri çağırma
                };
            }
        }
        // The OR adds TLS 1.2 to the enabled protocols without removing any that are already set.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Yukle never sets a modification time on the server, so the target file does not keep the
    /// source timestamp.
    /// </summary>
    public bool ZamanKorunur { get { return false; } }

    private string Adres(string goreli) {
        if (string.IsNullOrEmpty(goreli)) { return temel; }
        // Both slash kinds split the path, empty segments are dropped, and each segment is
        // escaped. Example: "a b\c.txt" gives temel + "/a%20b/c.txt".
        string yol = string.Join("/", goreli.Replace('\\', '/').Split('/')
            .Where(x => x.Length > 0).Select(Uri.EscapeDataString));
        return temel + "/" + yol;
    }

    /// <summary>
    /// Shared request settings: binary mode, passive mode, a fresh connection per request, 30
    /// seconds to get a response and two minutes per read or write.
    /// </summary>
    private FtpWebRequest Istek(string goreli, string yontem) {
        FtpWebRequest r = (FtpWebRequest)WebRequest.Create(Adres(goreli));
        r.Method = yontem;
        r.Credentials = kimlik;
        r.EnableSsl = ssl;
        r.UseBinary = true;
        r.UsePassive = true;
        r.KeepAlive = false;
        r.Timeout = 30000;
        r.ReadWriteTimeout = 120000;
        return r;
    }

    private static bool YokMu(WebException ex) {
        FtpWebResponse r = ex.Response as FtpWebResponse;
        // Only the 550 and 553 replies count as "not found". Any other failure, including one with
        // no FTP response at all, is treated as a real error.
        return r != null && (r.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable
                          || r.StatusCode == FtpStatusCode.ActionNotTakenFilenameNotAllowed);
    }

    /// <summary>
    /// Asks for SIZE first and MDTM second. The MDTM answer decides whether the file exists when
    /// SIZE said it was missing.
    /// </summary>
    public bool Var(string goreli, out long boyut, out DateTime degismeUtc) {
        boyut = -1; degismeUtc = DateTime.MinValue;
        bool yok = false;
        try {
            using (FtpWebResponse r = (FtpWebResponse)Istek(goreli, WebRequestMethods.Ftp.GetFileSize).GetResponse()) { boyut = r.ContentLength; }
        }
        catch (WebException ex) { if (!YokMu(ex)) { throw; } yok = true; }
        try {
            using (FtpWebResponse r = (FtpWebResponse)Istek(goreli, WebRequestMethods.Ftp.GetDateTimestamp).GetResponse()) { degismeUtc = r.LastModified.ToUniversalTime(); }
        }
        catch (WebException ex) { if (yok) { if (YokMu(ex)) { return false; } throw; } degismeUtc = DateTime.MinValue; }
        if (yok) { boyut = -2; }         // dosya var ama boyutu okunamadı → hiçbir boyutla eşleşmez
        return true;
    }

    public void KlasorAc(string goreliKlasor) {
        string birikim = "";
        foreach (string parca in goreliKlasor.Replace('\\', '/').Split('/')) {
            if (parca.Length == 0) { continue; }
            birikim = birikim.Length == 0 ? parca : birikim + "/" + parca;
            if (acilanKlasorler.Add(birikim)) {
                // Errors are swallowed here. A folder that could not be created shows up only when
                // a later request needs it.
                try { using (Istek(birikim, WebRequestMethods.Ftp.MakeDirectory).GetResponse()) { } }
                catch (WebException) { }       // zaten var olan klasör için hata atılır, zararsızdır
            }
        }
    }

    private void TemelAc() {        // gerekirse kopyalama yolundaki klasörleri (kökten aşağıya doğru) açar
        if (temelAcildi) { return; }
        // The flag is set before the loop, so the base path is attempted once per instance even if
        // a MKD fails.
        temelAcildi = true;
        Uri u = new Uri(temel);
        string kok = u.GetLeftPart(UriPartial.Authority);
        string birikim = "";
        foreach (string parca in u.AbsolutePath.Split('/')) {
            if (parca.Length == 0) { continue; }
            birikim = birikim + "/" + parca;
            FtpWebRequest r = (FtpWebRequest)WebRequest.Create(kok + birikim);
            r.Method = WebRequestMethods.Ftp.MakeDirectory;
            r.Credentials = kimlik;
            r.EnableSsl = ssl;
            r.KeepAlive = false;
            r.Timeout = 30000;
            try { using (r.GetResponse()) { } }
            catch (WebException) { }
        }
    }

    public void Yukle(string yerelDosya, string goreli) {
        TemelAc();
        // Backslashes are used so that Path.GetDirectoryName finds the parent, e.g. "a/b/c.txt"
        // gives "a\b", which KlasorAc splits again. A bare file name gives an empty string and no
        // folder is opened.
        string ustGoreli = Path.GetDirectoryName(goreli.Replace('/', '\\'));
        if (!string.IsNullOrEmpty(ustGoreli)) { KlasorAc(ustGoreli); }
        string gecici = goreli + Uzak.GeciciUzanti;
        long kb = new FileInfo(yerelDosya).Length;
        FtpWebRequest r = Istek(gecici, WebRequestMethods.Ftp.UploadFile);
        using (FileStream f = File.OpenRead(yerelDosya)) {
            r.ContentLength = f.Length;
            using (Stream x = r.GetRequestStream()) { f.CopyTo(x, 81920); }
        }
        // Reading the response completes the transfer and fails with a WebException before any
        // rename happens.
        using (r.GetResponse()) { }
        long boyut; DateTime zaman;
        // Only a readable size that differs from the local one rejects the upload. Unknown sizes
        // (-1 or -2) pass this check.
        if (Var(gecici, out boyut, out zaman) && boyut >= 0 && boyut != kb) {
            try { Sil(gecici); } catch { }
            throw new IOException("Hedefteki dosyanın boyutu kaynakla aynı değil (" + goreli + "): " + boyut + " ≠ " + kb);
        }
        Adlandir(gecici, goreli);
    }

    private void Adlandir(string gecici, string goreli) {
        // Example: temelYol "yedek" and goreli "a\b.txt" give "yedek/a/b.txt". AdlandirDene tries
        // that first and then "/yedek/a/b.txt".
        string yeni = (temelYol.Length > 0 ? temelYol + "/" : "") + goreli.Replace('\\', '/');
        if (AdlandirDene(gecici, yeni)) { return; }
        // Bazı sunucular (Win/IIS FTP dahil) var olan hedefe üzerine yazılı yeniden adını reddediyor →
        // önce hedefi sil, sonra adlandır (sil başarısız olursa hatayı kullanıcı görsün)
        Sil(goreli);
        if (!AdlandirDene(gecici, yeni)) { throw new IOException("Geçici dosya asıl ada çevrilemedi: " + goreli); }
    }

    private bool AdlandirDene(string gecici, string yeni) {
        // Each form is tried in order and the first rename the server accepts wins. Returns false
        // only if both forms fail.
        foreach (string o in new[] { yeni, "/" + yeni }) {
            try { FtpWebRequest r = Istek(gecici, WebRequestMethods.Ftp.Rename); r.RenameTo = o; using (r.GetResponse()) { } return true; }
            catch (WebException) { }
        }
        return false;
    }

    public List<string> Adlar(string goreliKlasor) {
        List<string> l = new List<string>();
        try {
            using (FtpWebResponse r = (FtpWebResponse)Istek(goreliKlasor ?? "", WebRequestMethods.Ftp.ListDirectory).GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream())) {
                string x;
                // The name list is trimmed line by line and reduced to the part after the last
                // slash, e.g. "dir/x.txt" gives "x.txt". Blank lines are skipped.
                while ((x = sr.ReadLine()) != null) { x = x.Trim(); if (x.Length > 0) { l.Add(x.Substring(x.LastIndexOfAny(new[] { '/', '\\' }) + 1)); } }
            }
        }
        catch (WebException ex) { if (!YokMu(ex)) { throw; } }         // dizin yok = boş
        return l;
    }

    public void Sil(string goreli) {
        // A reply meaning the file is missing counts as success.
        try { using (Istek(goreli, WebRequestMethods.Ftp.DeleteFile).GetResponse()) { } }
        catch (WebException ex) { if (!YokMu(ex)) { throw; } }         // zaten yok
    }

    public void Dene() {
        try { using (Istek("", WebRequestMethods.Ftp.ListDirectory).GetResponse()) { } }
        catch (WebException ex) {
            if (!YokMu(ex)) { throw; }        // gerçek bağlantı/giriş hatası → yukarı
            // Hedef klasör sunucuda henüz yok: bağlantı ve giriş sunucunun kökü listelenerek sınanır.
            Uri k = new Uri(temel);
            // The server root is built from the scheme, host and port only, so the login is tested
            // without depending on the missing path.
            FtpWebRequest r = (FtpWebRequest)WebRequest.Create(k.GetLeftPart(UriPartial.Authority) + "/");
            r.Method = WebRequestMethods.Ftp.ListDirectory;
            r.Credentials = kimlik;
            r.EnableSsl = ssl;
            r.KeepAlive = false;
            r.Timeout = 30000;
            using (r.GetResponse()) { }
        }
    }

    public void Dispose() {}

    /// <summary>
    /// Host names compared case-insensitively, kept for the whole process. The set also serves as
    /// the lock for CallbackKuruldu.
    /// </summary>
    private static readonly HashSet<string> GuvenilenSunucular = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

// ---------- SFTP (SSH) ----------
internal sealed class SftpUzak : IUzak {
    private readonly string sunucu;
    /// <summary>
    /// Always starts with "/", and is just "/" when the address has no path.
    /// </summary>
    private readonly string temelYol;          // baştaki "/" ile
    private readonly int port;
    private readonly string kullanici;
    private readonly string sifre;
    /// <summary>
    /// Created by Bagli on first use, and replaced by a new client whenever it is no longer
    /// connected.
    /// </summary>
    private SftpClient istemci;
    /// <summary>
    /// Absolute folder paths already checked or created by this instance.
    /// </summary>
    private readonly HashSet<string> acilan = new HashSet<string>(StringComparer.Ordinal);

    public SftpUzak(string adres, string kullanici, string sifre) {
        Uri u = new Uri(adres.Trim());
        sunucu = u.Host;
        // An address without an explicit port uses 22.
        port = u.IsDefaultPort ? 22 : u.Port;
        temelYol = "/" + Uri.UnescapeDataString(u.AbsolutePath).Trim('/');
        this.kullanici = kullanici ?? "";
        this.sifre = sifre ?? "";
    }

    private static string AnahtarDosyasi {
        // Stored under the application data folder in "KOPYALA", unless IsDeposu.Deneme is
        // non-empty, in which case that folder holds the file.
        get { return Path.Combine(string.IsNullOrEmpty(IsDeposu.Deneme) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KOPYALA") : IsDeposu.Deneme, "sunucu-anahtarlari.txt"); }
    }

    /// <summary>
    /// Returns the existing client while it is connected. Otherwise it builds a new one with
    /// timeouts and a host key check, connects it and keeps it.
    /// </summary>
    private SftpClient Bagli() {
        if (istemci != null && istemci.IsConnected) { return istemci; }
        SftpClient c = new SftpClient(sunucu, port, kullanici, sifre);
        c.OperationTimeout = TimeSpan.FromMinutes(2);
        c.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
        c.HostKeyReceived += delegate(object s, HostKeyEventArgs e) {
            // The stored value is "KeyName base64-fingerprint" under the key "host:port", so the
            // same host on another port is pinned separately.
            string parmak = e.HostKeyName + " " + Convert.ToBase64String(e.FingerPrint);
            string anahtar = sunucu + ":" + port;
            Dictionary<string, string> kayitli = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(AnahtarDosyasi)) {
                    foreach (string satir in File.ReadAllLines(AnahtarDosyasi, System.Text.Encoding.UTF8)) {
                        int i = satir.IndexOf('=');
                        // Lines are "host:port=KeyName base64". A later line overrides an earlier
                        // one, and lines without a key before "=" are ignored. A read failure
                        // aborts Connect, since the pinned key could not be checked.
                        if (i > 0) { kayitli[satir.Substring(0, i)] = satir.Substring(i + 1); }
                    }
                }
            }
            catch (Exception ex) { throw new InvalidOperationException("Bilinen sunucu anahtarları okunamadı (" + ex.Message + "). Güvenlik için bağlanılmadı.", ex); }
            string onceki;
            if (kayitli.TryGetValue(anahtar, out onceki)) {
                // A known host is trusted only when the stored string matches exactly.
                e.CanTrust = (onceki == parmak);
                if (!e.CanTrust) {
                    // Gerçekten değişmiş bir anahtar = olası man-in-the-middle; bağlantıyı kesmek doğru davranış
                    throw new InvalidOperationException("Sunucunun SSH anahtarı değişmiş (" + anahtar + "). Güvenlik için bağlanılmadı; sunucu gerçekten yenilendiyse sunucu-anahtarlari.txt'deki satırı silin.");
                }
                return;
            }
            // An unknown host is trusted and appended to the file. If the write fails it is
            // ignored, and the key is simply learned again on the next connection.
            e.CanTrust = true;                                   // ilk görüşte öğren
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(AnahtarDosyasi));
                File.AppendAllText(AnahtarDosyasi, anahtar + "=" + parmak + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }
        };
        c.Connect();
        istemci = c;
        return c;
    }

    private string Yol(string goreli) {
        string norm = (goreli ?? "").Replace('\\', '/').Trim('/');
        if (norm.Length == 0) { return temelYol; }
        // Example: temelYol "/yedek" and "a\b.txt" give "/yedek/a/b.txt". A temelYol of "/" gives
        // "/a/b.txt".
        return temelYol == "/" ? "/" + norm : temelYol + "/" + norm;
    }

    public bool Var(string goreli, out long boyut, out DateTime degismeUtc) {
        boyut = -1; degismeUtc = DateTime.MinValue;
        SftpClient c = Bagli();
        string yol = Yol(goreli);
        if (!c.Exists(yol)) { return false; }
        SftpFileAttributes a = c.GetAttributes(yol);
        // Size and time come straight from the server's attributes.
        boyut = a.Size; degismeUtc = a.LastWriteTimeUtc;
        return true;
    }

    public void KlasorAc(string goreliKlasor) {
        SftpClient c = Bagli();
        // Temel yol ile göreli klasör birlikte kökten aşağıya doğru parça parça açılır.
        string birikim = "";
        foreach (string parca in (temelYol + "/" + goreliKlasor.Replace('\\', '/')).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
            birikim = birikim + "/" + parca;
            // The path is added to the cache before the Exists check, so each absolute path costs
            // at most one check per instance.
            if (acilan.Add(birikim) && !c.Exists(birikim)) { c.CreateDirectory(birikim); }
        }
    }

    public bool ZamanKorunur { get { return true; } }

    public void Yukle(string yerelDosya, string goreli) {
        SftpClient c = Bagli();
        string ustGoreli = Path.GetDirectoryName(goreli.Replace('/', '\\'));
        // An empty parent still walks temelYol, so the base folders are always ensured before the
        // upload.
        KlasorAc(ustGoreli ?? "");
        string yol = Yol(goreli);
        string gecici = yol + Uzak.GeciciUzanti;
        long kb = new FileInfo(yerelDosya).Length;
        using (FileStream f = File.OpenRead(yerelDosya)) { c.UploadFile(f, gecici, true); }
        // On a size mismatch the temporary file is removed, best effort, before throwing.
        if (c.GetAttributes(gecici).Size != kb) { try { c.DeleteFile(gecici); } catch { } throw new IOException("Hedefteki dosyanın boyutu kaynakla aynı değil (" + goreli + ")."); }
        // A failure to set the timestamp is ignored, so the upload still succeeds.
        try { c.SetLastWriteTimeUtc(gecici, File.GetLastWriteTimeUtc(yerelDosya)); } catch { }
        // The old file is deleted before the rename, so the final name is briefly absent between
        // these two calls.
        if (c.Exists(yol)) { c.DeleteFile(yol); }
        c.RenameFile(gecici, yol);
    }

    public List<string> Adlar(string goreliKlasor) {
        SftpClient c = Bagli();
        string yol = Yol(goreliKlasor);
        if (!c.Exists(yol)) { return new List<string>(); }
        // Only regular files are listed, by name alone. A missing folder gives an empty list.
        return c.ListDirectory(yol).Where(f => f.IsRegularFile).Select(f => f.Name).ToList();
    }

    public void Sil(string goreli) {
        SftpClient c = Bagli();
        string yol = Yol(goreli);
        if (c.Exists(yol)) { c.DeleteFile(yol); }
    }

    public void Dene() {
        SftpClient c = Bagli();
        string hedef = c.Exists(temelYol) ? temelYol : "/";   // hedef klasör yoksa sunucunun köküne dayan
        c.ListDirectory(hedef).Take(1).ToList();   // dizin okuma yetkisi denetimi (izin yoksa hata fırlatır)
    }

    /// <summary>
    /// Errors while closing are ignored, and clearing the field makes a later Bagli call open a new
    /// connection.
    /// </summary>
    public void Dispose() { try { if (istemci != null) { istemci.Dispose(); istemci = null; } } catch {} }
}
}
