/*
 * A Windows Forms window that copies a source folder to a local or remote target, sending only
 * files that are missing there or differ in size or modification time. A typed source is examined
 * on a worker thread about one second after the last edit, using DNS, ping, TCP port 445 and a
 * silent share connection, and a label explains why it can or cannot be used. A run goes from
 * IsCalistir to KopyalaAsync, or to ZipKlasorCalistir, which zips the source into a staging folder
 * and sends that folder on through KopyalaAsync. KopyalaAsync counts changes with UzakSay, checks
 * free space, uploads with UzakYukle and logs the run, sharing counters and lists between the
 * worker thread and UI timer ticks. A non-null cancellationTokenSource marks a running copy and
 * turns the copy button into a cancel button, while islemde and otomatik block re-entry and decide
 * whether dialogs are shown or answered automatically.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Timer = System.Windows.Forms.Timer;

namespace KOPYALA
{
    /// <summary>
    /// Holds the UI, the network probing, the copy pipeline and the run log in one form. Several
    /// counters and lists are written on worker threads during counting and uploading and are read
    /// on the UI thread by timer ticks and by the code after each await.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The handlers are attached here but fire later: txtSource is first filled in Form1_Load
        /// through AyarYukle, after the timers below exist, so TxtSource_TextChanged always finds
        /// checkTimer created.
        /// </summary>
        public Form1()
        {
            this.InitializeComponent();
            this.KurBasit();
            this.Load += this.Form1_Load;
            this.Shown += this.Form1_Shown;
            this.FormClosing += this.Form1_FormClosing;
            // A second TextChanged handler on txtSource; the one added in KurBasit stores the text
            // into the selected job, and this one schedules a new source check.
            this.txtSource.TextChanged += this.TxtSource_TextChanged;
            blinkTimer = new Timer();
            blinkTimer.Interval = 500;
            blinkTimer.Tick += new EventHandler(BlinkTimer_Tick);
            // checkTimer works as a one-shot debounce: every edit restarts it and CheckTimer_Tick
            // stops it before checking, so the source is examined once, one second after the last
            // keystroke.
            checkTimer = new Timer();
            checkTimer.Interval = 1000;
            checkTimer.Tick += new EventHandler(CheckTimer_Tick);
            // etaTimer runs only while UzakYukle uploads; KopyalaAsync starts and stops it around
            // that call and it refreshes the counters twice a second.
            etaTimer = new Timer();
            etaTimer.Interval = 500;
            etaTimer.Tick += new EventHandler(EtaTimer_Tick);
        }

        // ==================== ETA Functions ====================
        private void EtaTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread, as every System.Windows.Forms.Timer tick does.
            this.UpdateEtaDisplay();
        }

        /// <summary>
        /// Estimates the finish time from the average rate since copyStopwatch was restarted. For
        /// example, 40 of 100 files handled in 20 s gives 2 files/s; 60 files remain, so 30 s are
        /// left and the label reads "30sn". Failed files count as handled, so a burst of quick
        /// failures raises the rate and shortens the estimate.
        /// </summary>
        private void UpdateEtaDisplay()
        {
            if (totalFiles == 0 || !copyStopwatch.IsRunning)
                return;

            // Takes the counters into locals once, because UzakYukle increments them on a worker
            // with Interlocked; the closure below then shows one consistent set of numbers.
            int copied = copiedFiles;
            int failed = failedFiles;
            int done = copied + failed;
            // Max keeps the remaining count from going negative if done ever exceeds totalFiles.
            int remaining = Math.Max(0, totalFiles - done);
            double elapsedSec = copyStopwatch.Elapsed.TotalSeconds;

            // Skips the start of the run, when nothing is handled yet or less than half a second
            // has passed, so the rate is never divided by zero or inflated by a tiny elapsed time.
            if (done == 0 || elapsedSec < 0.5)
                return;

            double speed = done / elapsedSec; // files per second
            double etaSec = remaining > 0 && speed > 0 ? remaining / speed : 0;
            DateTime eta = DateTime.Now.AddSeconds(etaSec);

            string etaStr;
            TimeSpan etaSpan = TimeSpan.FromSeconds(etaSec);
            // Units are Turkish abbreviations: s for hours, d for minutes, sn for seconds. For
            // example, 3725 s gives "1s 02d 05sn". Hours come from TotalHours, so a run longer
            // than a day keeps counting hours instead of wrapping.
            if (etaSpan.TotalHours >= 1)
                etaStr = $"{(int)etaSpan.TotalHours}s {etaSpan.Minutes:D2}d {etaSpan.Seconds:D2}sn";
            else if (etaSpan.TotalMinutes >= 1)
                etaStr = $"{etaSpan.Minutes}d {etaSpan.Seconds:D2}sn";
            else
                etaStr = $"{etaSpan.Seconds}sn";

            // Below one file per second the rate is shown per minute; for example, 0.25 files/s
            // becomes "15.0 dosya/dk".
            string speedStr = speed >= 1
                ? $"{speed:F1} dosya/sn"
                : $"{(speed * 60):F1} dosya/dk";

            // Invoke marshals the update to the UI thread. The timer tick already runs there, so
            // the delegate executes synchronously.
            this.Invoke(new MethodInvoker(() =>
            {
                lblCopied.Text = $"✅ Kopyalanan: {copied}" +
                    (failed > 0 ? $"  |  ❌ Hata: {failed}" : "") +
                    $"  |  📋 Kalan: {remaining}  |  ⚡ {speedStr}";

                // remaining reaches zero only after every counted file has been copied or has
                // failed.
                if (remaining > 0)
                {
                    lblEta.Text = $"⏱ Tahmini bitiş: {eta:HH:mm:ss}  (kalan süre: {etaStr})";
                    lblEta.ForeColor = Color.DarkSlateBlue;
                }
                else
                {
                    lblEta.Text = "✅ Tamamlandı!";
                    lblEta.ForeColor = Color.DarkGreen;
                }

                // currentCopyingFile is the slash-separated relative path that UzakYukle sets
                // before each attempt; it is written from the worker thread.
                if (!string.IsNullOrEmpty(currentCopyingFile))
                    lblCurrentFile.Text = "📄 " + currentCopyingFile;
            }));
        }

        /// <summary>
        /// A Timer.Tick handler must be async void to await. Stopping the timer first makes each
        /// debounce lead to exactly one check.
        /// </summary>
        private async void CheckTimer_Tick(object sender, EventArgs e)
        {
            this.checkTimer.Stop();
            await this.KaynakDenetleAsync();
        }

        /// <summary>
        /// Alternates the network label's text between red and white every 500 ms, while
        /// UpdateNetworkInfo has marked the link as slow.
        /// </summary>
        private void BlinkTimer_Tick(object sender, EventArgs e)
        {
            if (this.lblNetworkInfo == null)
                return;
            this.isBlinkOn = !this.isBlinkOn;
            this.lblNetworkInfo.ForeColor = this.isBlinkOn ? Color.Red : Color.White;
        }

        /// <summary>
        /// Clearing kopyaKaynak and bumping denetimNo means a check still running for the old text
        /// will find a different number when it returns and drop its result.
        /// </summary>
        private void TxtSource_TextChanged(object sender, EventArgs e)
        {
            this.kopyaKaynak = "";
            this.denetimNo++;
            this.checkTimer.Stop();
            this.checkTimer.Start();
        }

        /// <summary>
        /// Fills the text boxes from the saved job, resets the progress area and shows the link
        /// state without a warning. checkTimer is stopped last because filling txtSource in
        /// AyarYukle has just started it through TxtSource_TextChanged; Form1_Shown performs the
        /// first check itself.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.AyarYukle();
            this.lblStatus.Text = "Durum: Beklemede";
            this.lblStatus.ForeColor = Color.DarkBlue;
            this.lblProgress.Text = "0%";
            this.progressBar1.Value = 0;
            this.lblCopied.Text = "";
            this.lblEta.Text = "";
            this.lblCurrentFile.Text = "";
            // Guncelleme.Simdiki may be null; the ?. then contributes nothing and the title simply
            // ends without a version.
            this.Text = "📂 KOPYALA - Dosya Kopyalayıcı - Deniz Kaya  0555 000 0000 - Sürüm " + Guncelleme.Simdiki?.ToString();
            this.UpdateNetworkInfo(false);
            this.checkTimer.Stop();
        }

        /// <summary>
        /// TepsiyeIn returns false, so closing goes ahead. The tray icon is removed, the schedulers
        /// stop, the job is saved and a running copy is signalled to cancel. Cancel only sets the
        /// token; the worker task is not awaited here.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.TepsiyeIn(e)) return;
            this.tepsi?.Dispose();
            this.zamanlayici?.Stop();
            this.guncelTimer?.Stop();
            this.AyarKaydet();
            this.cancellationTokenSource?.Cancel();
            if (this.blinkTimer != null)
            {
                this.blinkTimer.Stop();
                this.blinkTimer.Dispose();
            }
            if (this.checkTimer != null)
            {
                this.checkTimer.Stop();
                this.checkTimer.Dispose();
            }
            if (this.etaTimer != null)
            {
                this.etaTimer.Stop();
                this.etaTimer.Dispose();
            }
        }

        /// <summary>
        /// On a hidden start, clears Program.Gizli and hides the window, which stays reachable
        /// through the tray icon. Otherwise, when both paths are filled and the source checks out,
        /// the job runs unattended (Msg answers the dialogs). On a complete run the program exits
        /// after a five-second countdown that the copy button can stop.
        /// </summary>
        private async void Form1_Shown(object sender, EventArgs e)
        {
            if (Program.Gizli)
            {
                Program.Gizli = false;
                Hide();
                return;
            }

            if (string.IsNullOrWhiteSpace(this.txtSource.Text) || string.IsNullOrWhiteSpace(this.txtTarget.Text))
            {
                return;
            }

            await this.KaynakDenetleAsync();
            // kopyaKaynak is empty when the check failed or was overtaken by another check;
            // islemde is true if the 30 s scheduler started a job during the await.
            if (kopyaKaynak.Length == 0 || islemde)
            {
                return;
            }

            await this.IsCalistir(secili, oto: true);
            // kopyaTamam is set only when KopyalaAsync either found nothing to copy or finished
            // with no errors.
            if (kopyaTamam)
            {
                await this.CloseAfterDelay(5);
            }
        }

        /// <summary>
        /// Sequence number of source checks. Edits and new checks increment it, and a check applies
        /// its result only if the number is unchanged when it comes back.
        /// </summary>
        private int denetimNo;

        // Yazılan kaynak yolu ile kopyalanan yolu ayırıyoruz
        private async Task<bool> KaynakDenetleAsync()
        {
            // Takes a fresh number, so any earlier check still in flight will see a mismatch and
            // be ignored.
            int no = ++this.denetimNo;
            string yol = this.txtSource.Text.Trim();
            this.kopyaKaynak = "";

            if (yol.Length == 0)
            {
                this.KaynakGoster(null, "", Color.DimGray);
                return false;
            }

            this.lblKaynakBilgi.Text = "🔎 Kaynak denetleniyor...";
            this.lblKaynakBilgi.ForeColor = Color.DimGray;

            KaynakSonuc sonuc;
            try
            {
                // KaynakIncele blocks on DNS, ping, TCP and share connections, so it runs off the
                // UI thread. The await then resumes on the UI thread to update the labels. An
                // unexpected exception becomes a red message with an empty KopyaYolu.
                sonuc = await Task.Run(() => KaynakIncele(yol));
            }
            catch (Exception ex)
            {
                sonuc = new KaynakSonuc { Bilgi = "❌ Kaynak denetlenemedi: " + ex.Message, Renk = Color.DarkRed };
            }
            // Another edit or check started meanwhile; the newer one owns the UI, so this result
            // is dropped untouched.
            if (no != this.denetimNo)
                return false;

            this.kopyaKaynak = sonuc.KopyaYolu;
            // A non-empty KopyaYolu counts as reachable, which enables the target and copy
            // buttons; the message and colour come unchanged from KaynakIncele.
            this.KaynakGoster(sonuc.KopyaYolu.Length > 0, sonuc.Bilgi, sonuc.Renk);
            return sonuc.KopyaYolu.Length > 0;
        }

        /// <summary>Kaynak alanındaki son denetim sonucunu ekranda gösterir.</summary>
        private void KaynakGoster(bool? erisilebilir, string bilgi, Color renk)
        {
            this.lblKaynakBilgi.Text = bilgi;
            this.lblKaynakBilgi.ForeColor = renk;
            // erisilebilir has three states: null clears the marks (empty path), true shows a
            // green tick and colours the path green, false shows a red cross and colours it red.
            this.lblSourceStatus.Text = erisilebilir == null ? "" : erisilebilir.Value ? "✅" : "❌";
            this.lblSourceStatus.ForeColor = erisilebilir == true ? Color.DarkGreen : Color.DarkRed;
            this.txtSource.ForeColor = erisilebilir == null ? Color.Black : erisilebilir.Value ? Color.DarkGreen : Color.DarkRed;

            // While a copy runs, the buttons are controlled by KopyalaAsync or IsBasla, so only
            // the labels change here.
            if (this.cancellationTokenSource != null)
                return;
            this.btnBrowseSource.Enabled = true;
            this.btnBrowseTarget.Enabled = erisilebilir == true;
            this.btnCopy.Enabled = erisilebilir == true;
        }

        // ==================== Kaynak incelemesi (UI dışı) ====================

        // Kaynak: doğrudan yol ya da ağ yolu (\\BİLGİSAYAR\PAYLAŞIM\klasör)
        private static KaynakSonuc KaynakIncele(string yol)
        {
            // Runs on a worker thread and returns the path to copy from (empty if it cannot be
            // used) with a message and colour. A local path needs only VarMi. A UNC path goes
            // through name resolution, ping and the port 445 test, then the typed path, then
            // alternate host spellings, and finally a silent connection whose error code explains
            // the failure.
            var so = new KaynakSonuc();
            // Any path not starting with two backslashes is handled as a local or mapped-drive
            // folder.
            if (!yol.StartsWith("\\\\"))
            {
                if (VarMi(yol))
                {
                    so.KopyaYolu = yol;
                    so.Bilgi = "💻 Yerel klasör";
                }
                else
                {
                    so.Bilgi = "❌ Klasör bulunamadı: " + yol;
                    so.Renk = Color.DarkRed;
                }
                return so;
            }

            // Splits \\PC\share\a\b into "PC", "share" and "a\b". RemoveEmptyEntries tolerates
            // doubled separators such as \\PC\\share.
            string[] parca = yol.Substring(2).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string bilgisayar = parca.Length > 0 ? parca[0] : "";
            string paylasim = parca.Length > 1 ? parca[1] : "";
            string digerKlasor = parca.Length > 2 ? string.Join("\\", parca, 2, parca.Length - 2) : "";
            // Both host and share are required, so a bare \\PC is rejected with a format hint.
            if (bilgisayar.Length == 0 || paylasim.Length == 0)
            {
                so.Bilgi = "❌ Eksik ağ yolu. Biçim: \\\\BİLGİSAYAR\\PAYLAŞIM\\klasör";
                so.Renk = Color.DarkRed;
                return so;
            }

            // girilenIp records whether the host was typed as an address. In that case the name is
            // looked up in reverse later; otherwise DNS supplies the address.
            bool girilenIp = IPAddress.TryParse(bilgisayar, out var girilenAdres);

            // 1) Ad ne olursa olsun bilgisayara bağlanabiliyor muyuz? (IP ya da çözümlenen ad üzerinden)
            string ad = "";
            string ip,
                @not = "";
            // @not gathers a note, such as how an IPv6 answer was turned into IPv4, that is
            // appended to the summary.
            if (girilenIp)
                ip = Ipv4Yap(girilenAdres, ref @not);
            else
            {
                ad = bilgisayar;
                ip = IpBul(bilgisayar, ref @not);
            }

            // When no address was found, ping is tried against the typed name itself.
            string hedef = ip.Length > 0 ? ip : bilgisayar;
            long? rtt = PingAt(hedef);
            // An unresolved name is never tested on port 445, so baglan stays false and the branch
            // below reports the missing computer.
            bool baglan = (girilenIp || ip.Length > 0) && SmbAcik(hedef);
            if (girilenIp)
                ad = AdBul(hedef, rtt != null || baglan);
            string ozet =
                (ad.Length > 0 ? ad : "ad bulunamadı")
                + " → "
                + (ip.Length > 0 ? ip : "IP bulunamadı")
                + @not
                + (rtt != null ? $" · ping {rtt} ms" : " · ping yanıtı yok");

            // A typed name that resolved to nothing is reported first, before the connection
            // result.
            if (!girilenIp && ip.Length == 0)
            {
                so.Bilgi =
                    "❌ "
                    + ozet
                    + " · '"
                    + bilgisayar
                    + "' adlı bilgisayar bulunamadı (ağda yok, kapalı ya da adı yanlış)";
                so.Renk = Color.DarkRed;
                return so;
            }

            // The ping result picks the wording: a host that answers ping but has port 445 closed
            // points at sharing or the firewall, and no answer at all points at a missing or
            // switched-off host.
            if (!baglan)
            {
                so.Bilgi =
                    "❌ "
                    + ozet
                    + " · "
                    + (rtt != null
                        ? "bilgisayara ulaşılıyor ama dosya paylaşımı (SMB 445) kapalı ya da güvenlik duvarı engelliyor"
                        : "bilgisayar bulunamadı ya da kapalı (ping ve dosya paylaşımı yanıt vermiyor)");
                so.Renk = Color.DarkRed;
                return so;
            }

            // 2) Yazılan yolla görünüyor mu? Görünmüyorsa IP, bilgisayar adı ya da IPv6 biçimiyle dene
            if (VarMi(yol))
            {
                so.KopyaYolu = yol;
                so.Bilgi = "🖥 " + ozet;
                return so;
            }

            // Alternate spellings of the same share, tried in this order: the resolved IPv4 when a
            // name was typed, the found name when an address was typed, and for an IPv6 literal
            // the ipv6-literal.net host form used in UNC paths, with ':' written as '-' and the
            // zone '%' as 's'.
            var adlar = new List<(string ad, string tanim)>();
            // A dot marks an IPv4 result; comparing with bilgisayar skips the case where that IPv4
            // was typed directly and has already failed.
            if (ip.Contains(".") && ip != bilgisayar)
                adlar.Add((ip, "IP ile"));
            if (girilenIp && ad.Length > 0)
                adlar.Add((ad, "bilgisayar adıyla"));
            if (girilenIp && girilenAdres.AddressFamily == AddressFamily.InterNetworkV6)
                adlar.Add(
                    (
                        girilenAdres.ToString().Replace(':', '-').Replace('%', 's') + ".ipv6-literal.net",
                        "IPv6 biçimiyle"
                    )
                );

            // The first spelling that is visible wins. The result is orange to show that a path
            // other than the typed one will be copied.
            foreach (var y in adlar)
            {
                string deneme = "\\\\" + y.ad + "\\" + paylasim + (digerKlasor.Length > 0 ? "\\" + digerKlasor : "");
                if (VarMi(deneme))
                {
                    so.KopyaYolu = deneme;
                    so.Bilgi = "🖥 " + ozet + " · yazılan yolla erişilemedi, " + y.tanim + " kopyalanacak";
                    so.Renk = Color.DarkOrange;
                    return so;
                }
            }

            // 3) Hiçbirinde görünmüyor: sessizce bağlanmayı dene, olmazsa hata nedenini yaz
            so.Renk = Color.DarkRed;
            // Connects only \\host\share, with no credentials and no flags, so no prompt appears.
            // The returned code then explains why the folder was not visible.
            int kod = SessizBaglan(@"\\" + bilgisayar + @"\" + paylasim);
            // After a successful connection the typed path is retried. If the share opens but the
            // subfolder is missing, the message names digerKlasor and the colour stays red.
            if (kod == ERROR_SUCCESS)
            {
                if (VarMi(yol))
                {
                    so.KopyaYolu = yol;
                    so.Renk = Color.DarkGreen;
                    so.Bilgi = "🖥 " + ozet;
                    return so;
                }
                so.Bilgi = "❌ " + ozet + " · paylaşım açık ama klasör yok: " + digerKlasor;
                return so;
            }
            // HataNedeni turns the code into a reason; the ping result lets it tell a missing host
            // from a closed share.
            so.Bilgi = "❌ " + ozet + " · " + HataNedeni(kod, paylasim, rtt != null);
            return so;
        }

        /// <summary>
        /// Directory.Exists on an unreachable UNC path can block for a long time. The call
        /// therefore runs on a pool thread, and the caller waits at most 10 s, counting a timeout
        /// as missing. The pool thread keeps running until Exists returns.
        /// </summary>
        private static bool VarMi(string yol)
        {
            try
            {
                var gorev = Task.Run(() => Directory.Exists(yol));
                return gorev.Wait(10000) && gorev.Result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the round-trip time in milliseconds on success. A timeout (1.5 s), any other
        /// status, or an exception such as an unknown host gives null.
        /// </summary>
        private static long? PingAt(string hedef)
        {
            try
            {
                using var p = new Ping();
                PingReply yanit = p.Send(hedef, 1500);
                return yanit != null && yanit.Status == IPStatus.Success ? yanit.RoundtripTime : (long?)null;
            }
            catch
            {
                return null;
            }
        }

        // Adı IP'ye çözer (4 sn zaman aşımı); önce IPv4, yoksa IPv6 adresin IPv4 karşılığı
        private static string IpBul(string ad, ref string @not)
        {
            // The DNS wait is capped at 4 s, and a timeout leaves its own note. The order of
            // preference is the first IPv4 answer, then an IPv6 answer that Ipv4Yap can turn into
            // IPv4, then the first answer as it is. An IPv6-only host therefore returns a string
            // without dots.
            try
            {
                var gorev = Dns.GetHostAddressesAsync(ad);
                if (!gorev.Wait(4000))
                {
                    @not = " (ad çözülemedi: zaman aşımı)";
                    return "";
                }
                IPAddress[] adresler = gorev.Result;
                IPAddress v4 = adresler.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (v4 != null)
                    return v4.ToString();
                // Each Ipv4Yap call may overwrite @not, so the note left is the one from the last
                // address tried.
                foreach (IPAddress a in adresler)
                {
                    string v4dan = Ipv4Yap(a, ref @not);
                    if (v4dan.Contains("."))
                        return v4dan;
                }
                // Reached when no answer maps to IPv4: returns the first (IPv6) address, or an
                // empty string for an empty answer list.
                return adresler.Length > 0 ? adresler[0].ToString() : "";
            }
            catch
            {
                @not = " (ad çözülemedi)";
                return "";
            }
        }

        // IPv4-eşlenmiş IPv6 (::ffff:192.168.1.155) olarak geri dönen adresin öz IPv4 karşılığı
        // Saf IPv6 adreste IPv4, komşular tablosundaki MAC ile arp tablosundan bulunur
        private static string Ipv4Yap(IPAddress a, ref string @not)
        {
            // IPv4 passes through, and an IPv4-mapped IPv6 is unwrapped without a note. A plain
            // IPv6 is pinged so the neighbour table gains an entry, then its MAC is read from
            // netsh's neighbour list and the IPv4 listed with the same MAC is taken from arp -a.
            if (a.AddressFamily == AddressFamily.InterNetwork)
                return a.ToString();
            if (a.IsIPv4MappedToIPv6)
                return a.MapToIPv4().ToString();
            PingAt(a.ToString()); // komşular tablosunu doldurmak için
            string mac = Mac(Komut("netsh", "interface ipv6 show neighbors"), a.ToString());
            if (mac.Length > 0)
            {
                foreach (string satir in Komut("arp", "-a").Split('\n'))
                {
                    Match arp = Regex.Match(
                        satir,
                        @"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+([0-9a-fA-F]{2}(?:-[0-9a-fA-F]{2}){5})"
                    );
                    // The MAC comparison ignores case, so upper- and lower-case hex digits from
                    // the two tools still match.
                    if (arp.Success && arp.Groups[2].Value.Equals(mac, StringComparison.OrdinalIgnoreCase))
                    {
                        @not = $" (IPv6 {a} → IPv4)";
                        return arp.Groups[1].Value;
                    }
                }
            }
            // No MAC, or no arp row with that MAC: the IPv6 string is returned and the note says
            // that no IPv4 was found.
            @not = " (yalnız IPv6; IPv4 bulunamadı)";
            return a.ToString();
        }

        // Komşular tablosunda bir IPv6'nın (%arayüz ekini şaşırmadan) MAC'i
        private static string Mac(string tablo, string ipv6)
        {
            // Addresses are compared without their %zone suffix, so "fe80::1%12" matches a table
            // row "fe80::1". The first matching row's MAC is returned, or an empty string if none
            // matches.
            string aranan = ipv6.Split('%')[0];
            foreach (string satir in tablo.Split('\n'))
            {
                // Each row must be an address token, whitespace, then a six-pair dash MAC; rows of
                // any other shape are skipped.
                Match eslesme = Regex.Match(satir, @"^\s*(\S+)\s+([0-9a-fA-F]{2}(?:-[0-9a-fA-F]{2}){5})");
                if (eslesme.Success && eslesme.Groups[1].Value.Split('%')[0].Equals(aranan, StringComparison.OrdinalIgnoreCase))
                    return eslesme.Groups[2].Value;
            }
            return "";
        }

        // Dosya paylaşımı (SMB, TCP 445) açık mı
        private static bool SmbAcik(string hedef)
        {
            // A colon in the target marks an IPv6 literal, and the socket family follows it. The
            // result is true only if the TCP connect to port 445 completes within 2 s. A refused
            // connection throws out of Wait and lands in the catch as false.
            try
            {
                using var istemci = new TcpClient(hedef.Contains(":") ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
                return istemci.ConnectAsync(hedef, 445).Wait(2000) && istemci.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a display name for an address. Reverse DNS comes first, reduced to its first label
        /// in upper case, so "pc1.corp.local" gives "PC1". Only when the host is reachable does it
        /// fall back to the NetBIOS table from nbtstat -A.
        /// </summary>
        private static string AdBul(string ip, bool ulasiliyor)
        {
            // Önce ters DNS sorgusu
            try
            {
                Task<IPHostEntry> ters = Dns.GetHostEntryAsync(ip);
                // A reverse lookup that only echoes the address back is treated as having no name.
                if (ters.Wait(4000) && !string.IsNullOrEmpty(ters.Result.HostName) && ters.Result.HostName != ip)
                    return ters.Result.HostName.Split('.')[0].ToUpperInvariant();
            }
            catch { }
            if (!ulasiliyor)
                return "";
            // DNS'te yok ama bilgisayara ulaşılıyor: NetBIOS adı (nbtstat)
            foreach (string satir in Komut("nbtstat", "-A " + ip).Split('\n'))
            {
                // Takes the first row registered as <00> whose next column does not start with
                // "GR", and returns that row's first column as the name.
                Match eslesme = Regex.Match(satir, @"^\s*(\S+)\s+<00>\s+(\S+)");
                if (eslesme.Success && !eslesme.Groups[2].Value.StartsWith("GR", StringComparison.OrdinalIgnoreCase))
                    return eslesme.Groups[1].Value;
            }
            return "";
        }

        /// <summary>
        /// Runs a console tool without a window and returns its standard output. The output is
        /// decoded with the current culture's OEM code page, the encoding console tools write in.
        /// Any failure to start gives an empty string, which every caller treats as "nothing
        /// found".
        /// </summary>
        private static string Komut(string exe, string arg)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, arg);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                using var süreç = Process.Start(psi);
                // The output is read to the end before waiting for exit, so a large output cannot
                // fill the pipe and stall the tool.
                string cikti = süreç.StandardOutput.ReadToEnd();
                süreç.WaitForExit(5000);
                return cikti;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Calls WNetAddConnection2 with null credentials and zero flags, so no dialog appears. It
        /// runs on a worker with a 15 s limit, and a timeout or exception is reported as
        /// ERROR_BAD_NETPATH, so HataNedeni words it like an unreachable host.
        /// </summary>
        private static int SessizBaglan(string kok)
        {
            try
            {
                Task<int> gorev = Task.Run(() =>
                {
                    var nr = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = kok };
                    return WNetAddConnection2(ref nr, null, null, 0);
                });
                return gorev.Wait(15000) ? gorev.Result : ERROR_BAD_NETPATH;
            }
            catch
            {
                return ERROR_BAD_NETPATH;
            }
        }

        /// <summary>
        /// Maps a connection error code to a user message. ERROR_BAD_NETPATH is worded by whether
        /// ping answered, and any code not listed falls back to the system text from Win32Exception
        /// together with the number.
        /// </summary>
        private static string HataNedeni(int kod, string paylasim, bool pingVar)
        {
            switch (kod)
            {
                case ERROR_BAD_NETPATH:
                    return pingVar
                        ? "bilgisayara ulaşılıyor ama dosya paylaşımı kapalı ya da güvenlik duvarı engelliyor"
                        : "bilgisayar bulunamadı ya da kapalı";
                case 67:
                    return "'" + paylasim + "' adlı paylaşım yok (paylaşım adını kontrol edin)";
                case 5:
                    return "erişim reddedildi: bu Windows kullanıcısının paylaşımda izni yok";
                case 86:
                case 1244:
                case 1326:
                    return "bağlantı bilgisi eksik/yanlış: kullanıcı adı ve şifre gerekli (Kaynak Seç ile girin)";
                case 1272:
                    return "Windows misafir (şifresiz) erişimi engelliyor: kullanıcı adı ve şifre gerekli (Kaynak Seç ile girin)";
                case 1327:
                    return "hesap kısıtlaması: şifresiz kullanıcıyla ağdan bağlanılamaz, şifreli kullanıcı gerekli";
                case 1330:
                    return "kullanıcının şifresinin süresi dolmuş";
                case 1331:
                    return "kullanıcı hesabı devre dışı";
                case 1909:
                    return "kullanıcı hesabı kilitli";
                case 1219:
                    return "bu bilgisayara başka bir kullanıcı adıyla açık bağlantı var; önce o bağlantı kapatılmalı";
                case 1203:
                case 1222:
                    return "ağ bağlantısı yok";
                default:
                    return $"bağlanılamadı (hata {kod}: {new Win32Exception(kod).Message})";
            }
        }

        /// <summary>
        /// Chooses the first interface that is up, is not loopback or tunnel, has an IPv4 address
        /// outside 169.254 (self-assigned) and has a gateway, then shows its type and speed. WiFi,
        /// PPP and Ethernet below 100 Mbps are marked slow with a red background and blinking text.
        /// </summary>
        private void UpdateNetworkInfo(bool showWarning = false)
        {
            try
            {
                NetworkInterface aktif = null;
                foreach (NetworkInterface arayuz in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (
                        arayuz.OperationalStatus == OperationalStatus.Up
                        && arayuz.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && arayuz.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                    )
                    {
                        IPInterfaceProperties ozellik = arayuz.GetIPProperties();
                        if (
                            ozellik.UnicastAddresses.FirstOrDefault(addr =>
                                addr.Address.AddressFamily == AddressFamily.InterNetwork
                            )
                                is { } aday
                            && !aday.Address.ToString().StartsWith("169.254")
                            && ozellik.GatewayAddresses.Count > 0
                        )
                        {
                            aktif = arayuz;
                            break;
                        }
                    }
                }
                if (aktif != null)
                {
                    string adi = "";
                    bool yavasMi = false;
                    bool hizUyarisi = false;
                    // Speed is in bits per second, and integer division keeps whole Mbps, so
                    // 866700000 shows as 866.
                    long hizMbps = aktif.Speed / 1000000L;
                    if (aktif.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        adi = "📶 WiFi";
                        yavasMi = true;
                        if (hizMbps < 1000L)
                        {
                            hizUyarisi = true;
                        }
                    }
                    else if (aktif.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        adi = "🔌 Ethernet";
                        if (hizMbps < 100L)
                        {
                            yavasMi = true;
                        }
                        if (hizMbps < 1000L)
                        {
                            hizUyarisi = true;
                        }
                    }
                    else if (aktif.NetworkInterfaceType == NetworkInterfaceType.Ppp)
                    {
                        adi = "📱 Mobil Bağlantı";
                        yavasMi = true;
                        hizUyarisi = true;
                    }
                    else
                    {
                        adi = "🌐 " + aktif.NetworkInterfaceType.ToString();
                    }
                    this.lblNetworkInfo.Text = $"{adi} - {hizMbps} Mbps";
                    if (yavasMi)
                    {
                        this.lblNetworkInfo.BackColor = Color.DarkRed;
                        // Checked so repeated refreshes leave an already running blink untouched.
                        if (!this.blinkTimer.Enabled)
                        {
                            this.blinkTimer.Start();
                        }
                    }
                    else
                    {
                        // A fast link stops the blink and resets the text to white, since the last
                        // tick may have left it red.
                        this.lblNetworkInfo.BackColor = Color.DarkGreen;
                        this.lblNetworkInfo.ForeColor = Color.White;
                        this.blinkTimer.Stop();
                    }
                    // The dialog needs both the caller's request and the hizUyarisi condition: under
                    // 1000 Mbps, or any PPP link.
                    if (showWarning && hizUyarisi)
                    {
                        string mesaj = "";
                        if (aktif.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            mesaj =
                                $"⚠ Ağ Hızı Uyarısı\n\nWiFi bağlantı hızınız: {hizMbps} Mbps\n\nKopyalama işlemi yavaş olabilir!\n\nÖneriler:\n• Ethernet kablosu kullanın (1000 Mbps)\n• Router'a daha yakın konumlanın\n• 5 GHz WiFi bandını kullanın";
                        }
                        else if (aktif.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            mesaj =
                                $"⚠ Ağ Hızı Uyarısı\n\nEthernet bağlantı hızınız: {hizMbps} Mbps\n\nKopyalama işlemi yavaş olabilir!\n\nÖneriler:\n• Gigabit Ethernet (1000 Mbps) kullanın\n• Ağ kablosunu kontrol edin\n• Network kartı sürücülerini güncelleyin";
                        }
                        else
                        {
                            mesaj =
                                $"⚠ Ağ Hızı Uyarısı\n\nBağlantı hızınız: {hizMbps} Mbps\n\nKopyalama işlemi çok yavaş olabilir!\n\nKablolu bağlantı (Ethernet) kullanmanız önerilir.";
                        }
                        // In unattended runs Msg does not show the dialog; it puts the first line
                        // on lblStatus instead.
                        Msg(mesaj, "Yavaş Ağ Bağlantısı", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                else
                {
                    this.lblNetworkInfo.Text = "❌ Ağ Bağlantısı Yok";
                    this.lblNetworkInfo.BackColor = Color.Gray;
                    this.lblNetworkInfo.ForeColor = Color.White;
                    this.blinkTimer.Stop();
                }
            }
            catch (Exception)
            {
                // Any failure while reading interfaces leaves a grey "no info" label and stops the
                // blink.
                this.lblNetworkInfo.Text = "⚠ Ağ bilgisi alınamadı";
                this.lblNetworkInfo.BackColor = Color.Gray;
                this.lblNetworkInfo.ForeColor = Color.White;
                this.blinkTimer.Stop();
            }
        }

        /// <summary>
        /// For a typed UNC path that is not visible yet, first connects interactively, so the
        /// system may ask for credentials, and rechecks the source. Then a folder dialog opens at
        /// the typed folder or its parent. A failed connection returns before the dialog.
        /// </summary>
        private void btnBrowseSource_Click(object sender, EventArgs e)
        {
            string elle = this.txtSource.Text.Trim();
            if (!string.IsNullOrWhiteSpace(elle) && elle.StartsWith(@"\\") && !Directory.Exists(elle))
            {
                this.lblStatus.Text = "🔐 Ağ klasörüne bağlanılıyor...";
                this.lblStatus.ForeColor = Color.DarkOrange;
                if (!this.ConnectToNetworkShare(elle))
                {
                    this.lblStatus.Text = "❌ Ağ klasörüne bağlanılamadı!";
                    this.lblStatus.ForeColor = Color.DarkRed;
                    return;
                }
                this.lblStatus.Text = "✅ Ağ klasörüne bağlanıldı!";
                this.lblStatus.ForeColor = Color.DarkGreen;
                // Not awaited: the check updates the source labels whenever it finishes,
                // independently of the dialog below.
                _ = this.KaynakDenetleAsync();
            }

            FolderBrowserDialog seç = new FolderBrowserDialog();
            if (!string.IsNullOrWhiteSpace(elle))
            {
                try
                {
                    // Path.GetDirectoryName can throw on malformed input; the empty catch then
                    // leaves the dialog at its default folder.
                    if (Directory.Exists(elle))
                    {
                        seç.SelectedPath = elle;
                    }
                    else
                    {
                        string baba = Path.GetDirectoryName(elle);
                        if (!string.IsNullOrEmpty(baba) && Directory.Exists(baba))
                        {
                            seç.SelectedPath = baba;
                        }
                    }
                }
                catch { }
            }

            if (seç.ShowDialog() == DialogResult.OK)
            {
                // Setting the text raises TxtSource_TextChanged, which schedules a new source
                // check.
                this.txtSource.Text = seç.SelectedPath;
            }
        }

        /// <summary>
        /// Same pattern as the source button, without a recheck afterwards. A typed UNC target that
        /// is not visible is connected interactively first, and the dialog opens at the target or
        /// its parent.
        /// </summary>
        private void btnBrowseTarget_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(this.txtTarget.Text) && this.txtTarget.Text.StartsWith(@"\\"))
            {
                string yol = this.txtTarget.Text;
                if (!Directory.Exists(yol))
                {
                    this.lblStatus.Text = "🔐 Ağ klasörüne bağlanılıyor...";
                    this.lblStatus.ForeColor = Color.DarkOrange;
                    if (!this.ConnectToNetworkShare(yol))
                    {
                        this.lblStatus.Text = "❌ Ağ klasörüne bağlanılamadı!";
                        this.lblStatus.ForeColor = Color.DarkRed;
                        return;
                    }
                    this.lblStatus.Text = "✅ Ağ klasörüne bağlanıldı!";
                    this.lblStatus.ForeColor = Color.DarkGreen;
                }
            }
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            if (!string.IsNullOrWhiteSpace(this.txtTarget.Text))
            {
                try
                {
                    if (Directory.Exists(this.txtTarget.Text))
                        fbd.SelectedPath = this.txtTarget.Text;
                    else
                    {
                        string parentTarget = Path.GetDirectoryName(this.txtTarget.Text);
                        if (!string.IsNullOrEmpty(parentTarget) && Directory.Exists(parentTarget))
                            fbd.SelectedPath = parentTarget;
                    }
                }
                catch { }
            }
            if (fbd.ShowDialog() == DialogResult.OK)
                this.txtTarget.Text = fbd.SelectedPath;
        }

        /// <summary>
        /// Drops any existing connection to the path by force, then reconnects with the interactive
        /// and prompt flags so the system can ask for credentials, and with the profile flag so the
        /// connection is remembered. Success needs both a zero result and the folder being visible
        /// afterwards.
        /// </summary>
        private bool ConnectToNetworkShare(string networkPath)
        {
            try
            {
                try
                {
                    // The return code of the cancel is ignored; often there is no connection to
                    // drop.
                    WNetCancelConnection2(networkPath, 0, true);
                }
                catch { }
                NETRESOURCE netResource = new NETRESOURCE
                {
                    dwType = RESOURCETYPE_DISK,
                    lpRemoteName = networkPath,
                };
                int result = WNetAddConnection2(
                    ref netResource,
                    null,
                    null,
                    CONNECT_INTERACTIVE | CONNECT_PROMPT | CONNECT_UPDATE_PROFILE
                );
                return result == ERROR_SUCCESS && Directory.Exists(networkPath);
            }
            catch (Exception ex)
            {
                Msg(
                    "Ağ bağlantısı kurulamadı:\n" + ex.Message,
                    "Bağlantı Hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand
                );
                return false;
            }
        }

        /// <summary>
        /// The copy button has three roles. While a copy runs or the close countdown is shown, the
        /// click goes to KopyalaAsync, which cancels the copy or keeps the program open. Otherwise
        /// it starts the selected job interactively.
        /// </summary>
        private async void btnCopy_Click(object sender, EventArgs e)
        {
            if (this.cancellationTokenSource != null || this.kapanisBekliyor)
            {
                await this.KopyalaAsync();
                return;
            }

            // islemde blocks a second start while IsCalistir is active, including the gap between
            // zip and upload phases when cancellationTokenSource is briefly null.
            if (this.islemde || this.secili == null)
            {
                return;
            }
            await this.IsCalistir(this.secili, oto: false);
        }

        /// <summary>
        /// Number of files UzakSay queued; the progress and ETA calculations divide by it and skip
        /// it when it is zero.
        /// </summary>
        private int totalFiles;
        /// <summary>
        /// copiedFiles and failedFiles are incremented with Interlocked on the upload thread and
        /// read on the UI thread; SqlCalistir assigns them directly from its result.
        /// </summary>
        private int copiedFiles;
        private int failedFiles;
        private CancellationTokenSource cancellationTokenSource;
        private Timer blinkTimer;
        private Timer checkTimer;
        private Timer etaTimer;
        private bool isBlinkOn;
        /// <summary>
        /// kopyaBoyutu is the byte total of the queued source files and uzerineYazilanBoyut the
        /// size of the target files they replace, so the free-space check needs only the
        /// difference.
        /// </summary>
        private long kopyaBoyutu;
        private long uzerineYazilanBoyut;
        /// <summary>
        /// True during the CloseAfterDelay countdown; kapanisIptal is set from the copy button to
        /// keep the program open.
        /// </summary>
        private bool kapanisBekliyor;
        private bool kapanisIptal;
        /// <summary>
        /// Files compared so far in the current count, shown by SayimDurumu.
        /// </summary>
        private int taranan;

        /// <summary>
        /// Runs one copy from calisKaynak to calisHedef with the calis* settings the caller has
        /// set. When called during a copy or a countdown, it cancels that instead. The order is:
        /// re-examine the source, check or create the target, look for programs running from it,
        /// reset the counters, open the target, count, check free space, upload, and report. The
        /// finally block then logs the run and restores the buttons.
        /// </summary>
        private async Task KopyalaAsync()
        {
            // A press during the close countdown only sets the flag; the countdown loop sees it
            // within a second.
            if (this.kapanisBekliyor)
            {
                this.kapanisIptal = true;
                return;
            }

            if (this.cancellationTokenSource != null)
            {
                // Cancellation is cooperative: UzakYukle checks the token between files and
                // between retries, so the file being uploaded finishes first. The button stays
                // disabled until the finally block.
                this.cancellationTokenSource.Cancel();
                this.btnCopy.Enabled = false;
                this.lblStatus.Text = "⛔ İptal ediliyor (o an kopyalanan dosya bitince durur)...";
                this.lblStatus.ForeColor = Color.DarkRed;
                return;
            }

            // The source is examined again at start because the network may have changed since the
            // typed check. KopyaYolu may be an alternate spelling of the typed path.
            var so = await Task.Run(() => KaynakIncele(this.calisKaynak));
            this.lblKaynakBilgi.Text = so.Bilgi;
            this.lblKaynakBilgi.ForeColor = so.Renk;
            if (so.KopyaYolu.Length == 0)
            {
                Msg(
                    "Kaynak klasöre erişilemiyor.\n\n" + so.Bilgi,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand
                );
                return;
            }
            string sourcePath = so.KopyaYolu;
            string targetPath = this.calisHedef.Trim();
            // Job.UzakMi decides whether the target is remote. Only non-remote targets are created
            // here, checked for running programs and checked for free space.
            bool uzak = Job.UzakMi(targetPath);
            IUzak uzakHedef = null;
            // Cleared before any early return, so an aborted start leaves kopyaTamam false and
            // Form1_Shown does not close the program.
            this.kopyaTamam = false;
            if (targetPath.Length == 0)
            {
                Msg(
                    "Hedef klasör yazılmadı.",
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand
                );
                return;
            }
            if (!uzak && !Directory.Exists(targetPath))
            {
                try
                {
                    Directory.CreateDirectory(targetPath);
                }
                catch (Exception ex)
                {
                    Msg(
                        "Hedef klasör oluşturulamadı: " + ex.Message,
                        "Hata",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand
                    );
                    return;
                }
            }
            // AcikProgramDenetle returns false only when the user chose Abort, so hedefAcik means
            // stop. Remote targets skip the check entirely.
            bool hedefAcik = !uzak && !await this.AcikProgramDenetle(targetPath);
            if (hedefAcik)
            {
                return;
            }
            this.btnBrowseSource.Enabled = false;
            this.btnBrowseTarget.Enabled = false;
            DugmeDurumu("⛔ İptal", Color.Firebrick);
            // A non-null token source marks the copy as running for btnCopy_Click, the scheduler,
            // KaynakGoster and the update button; the finally block disposes it and sets it back
            // to null.
            this.cancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = this.cancellationTokenSource.Token;
            this.errorLog.Clear();
            this.extraFiles.Clear();
            this.kopyalananlar.Clear();
            this.failedFiles = 0;
            this.copiedFiles = 0;
            this.kopyaBoyutu = 0;
            this.uzerineYazilanBoyut = 0;
            // hedefKok is the full local target path with exactly one trailing backslash, for
            // example "D:\Yedek\", and it is empty for remote targets.
            this.hedefKok = uzak ? "" : Path.GetFullPath(targetPath).TrimEnd(new char[] { '\\' }) + "\\";
            // Persists the current paths before the long-running part begins.
            this.AyarKaydet();
            this.lblStatus.ForeColor = Color.DarkBlue;
            // Reads the link again and allows the slow-link dialog, which Msg answers
            // automatically in unattended runs.
            this.UpdateNetworkInfo(showWarning: true);
            var gunluk = new Gunluk { Baslangic = DateTime.Now, Kaynak = sourcePath, YazilanKaynak = this.calisKaynak, Hedef = targetPath };
            try
            {
                this.lblStatus.Text = "Durum: Dosyalar sayılıyor...";
                this.lblCopied.Text = "";
                this.lblEta.Text = "";
                this.lblCurrentFile.Text = "";
                this.UpdateProgress(0);
                // Uzak.Open builds the target accessor from the path, the job's user and password
                // and the two calis flags. The finally block disposes it, and it stays null there
                // if Open itself threw.
                uzakHedef = Uzak.Open(targetPath, this.calisKul, this.calisSif, this.calisSert, this.calisDogrula);
                this.lblStatus.Text = "Durum: Hedef denetleniyor...";
                // Dene runs on a worker before counting, and any exception it throws ends the run
                // through the generic catch below.
                await Task.Run(() => { uzakHedef.Dene(); }, token);
                this.lblStatus.Text = "Durum: Dosyalar sayılıyor...";
                // UzakSay fills uzakListe, kopyaBoyutu and uzerineYazilanBoyut as side effects.
                // totalFiles is assigned only when counting ends, so the progress and ETA code see
                // the final total.
                this.totalFiles = await Task.Run(() => this.UzakSay(sourcePath, uzakHedef, token), token);
                // Nothing new to send: reported as up to date and counted as a complete run, which
                // lets an unattended run close the program.
                if (this.totalFiles == 0)
                {
                    this.lblStatus.Text = "Kopyalanacak yeni veya değişmiş dosya bulunamadı." + this.FazlaNotu();
                    this.lblCopied.Text = "✅ Tüm dosyalar güncel.";
                    this.UpdateProgress(100);
                    gunluk.Sonuc = "Güncel (kopyalanacak dosya yok)";
                    this.kopyaTamam = true;
                }
                else
                {
                    // Net bytes the target will gain. For example, 3 GB queued that replaces 1 GB
                    // of older copies needs 2 GB, and the test below adds a 50 MB margin.
                    long gerekli = Math.Max(0L, this.kopyaBoyutu - this.uzerineYazilanBoyut);
                    // -1 means unknown, either a remote target or a failing API call, and it skips
                    // the space test.
                    long bos = uzak ? -1L : BosAlan(targetPath);
                    if (bos >= 0L && bos < gerekli + 52428800L)
                    {
                        this.lblStatus.Text = $"❌ Hedef diskte yer yok: gereken {Boyut(gerekli)}, boş {Boyut(bos)}.";
                        this.lblStatus.ForeColor = Color.DarkRed;
                        gunluk.Sonuc = $"Yapılmadı: diskte yer yok (gereken {Boyut(gerekli)}, boş {Boyut(bos)})";
                        Msg("Hedef diskte yeterli boş alan yok.\n\nGereken: " + Boyut(gerekli) + " (+50 MB pay)\nBoş: " + Boyut(bos) + "\n\nYer açıp tekrar deneyin.", "Disk dolu", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    else
                    {
                        this.lblStatus.Text = $"Durum: Kopyalama başladı... (Toplam: {this.totalFiles} dosya, {Boyut(this.kopyaBoyutu)})";
                        this.lblCopied.Text = $"✅ Kopyalanan: 0  |  📋 Kalan: {this.totalFiles}";
                        // The stopwatch and etaTimer cover only the upload, so the rate and the
                        // total time exclude counting.
                        this.copyStopwatch.Restart();
                        this.etaTimer.Start();
                        // If UzakYukle throws, the catch blocks stop the stopwatch and etaTimer
                        // instead of the next two lines.
                        await Task.Run(() => this.UzakYukle(uzakHedef, token), token);
                        this.copyStopwatch.Stop();
                        this.etaTimer.Stop();

                        this.lblCopied.Text =
                            $"✅ Kopyalanan: {this.copiedFiles}"
                            + (this.failedFiles > 0 ? $"  |  ❌ Hata: {this.failedFiles}" : "")
                            + "  |  📋 Kalan: 0";
                        this.lblCurrentFile.Text = "";
                        string elapsedStr = this.FormatElapsed(this.copyStopwatch.Elapsed);
                        this.lblEta.Text = "⏱ Toplam süre: " + elapsedStr;
                        this.UpdateProgress(100);

                        // errorLog holds one entry per file that failed all three attempts. Any
                        // entry makes the result "with errors", shows the report and leaves
                        // kopyaTamam false.
                        if (this.errorLog.Count > 0)
                        {
                            this.lblStatus.Text =
                                $"⚠ Kopyalama tamamlandı (Bazı hatalarla)\nBaşarılı: {this.copiedFiles} dosya | Hata: {this.errorLog.Count} dosya\nSüre: {this.copyStopwatch.Elapsed.TotalSeconds:F2} saniye{this.FazlaNotu()}";
                            this.lblStatus.ForeColor = Color.DarkOrange;
                            gunluk.Sonuc = "Tamamlandı (hatalarla)";
                            this.ShowErrorLog();
                        }
                        else
                        {
                            this.lblStatus.Text =
                                $"✅ Kopyalama başarıyla tamamlandı!\nToplam dosya: {this.copiedFiles}\nSüre: {this.copyStopwatch.Elapsed.TotalSeconds:F2} saniye{this.FazlaNotu()}";
                            this.lblStatus.ForeColor = Color.DarkGreen;
                            gunluk.Sonuc = "Tamamlandı";
                            this.kopyaTamam = true;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached from ThrowIfCancellationRequested during counting or uploading, or from
                // Task.Run refusing an already cancelled token. The remaining count uses the
                // counters as they stood at that moment.
                this.etaTimer?.Stop();
                this.copyStopwatch.Stop();
                this.lblStatus.Text =
                    $"⛔ Kopyalama iptal edildi. Kopyalanan: {this.copiedFiles}, hata: {this.failedFiles}, kalan: {Math.Max(0, this.totalFiles - this.copiedFiles - this.failedFiles)}.";
                this.lblStatus.ForeColor = Color.DarkRed;
                this.lblCurrentFile.Text = "";
                gunluk.Sonuc = "İptal edildi";
            }
            catch (Exception ex)
            {
                // Any other failure, such as opening the target, Dene, counting or a UI Invoke,
                // ends here with a message box, or with a status note when the run is unattended.
                this.etaTimer?.Stop();
                this.copyStopwatch.Stop();
                this.lblStatus.Text = "Hata: " + ex.Message;
                gunluk.Sonuc = "Hata: " + ex.Message;
                Msg(
                    "Kopyalama sırasında bir hata oluştu: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand
                );
            }
            finally
            {
                if (uzakHedef != null)
                {
                    try { uzakHedef.Dispose(); } catch { }
                }
                // Every branch of the try fills Sonuc, so each run that got past the start checks
                // leaves one log entry.
                if (gunluk.Sonuc.Length > 0) GunlukYaz(gunluk);
                this.btnBrowseSource.Enabled = true;
                this.btnBrowseTarget.Enabled = true;
                DugmeDurumu(DugmeKopyala, Color.MediumSeaGreen);
                // Disposing and clearing the token source gives the copy button back its normal
                // role and lets the scheduler start again.
                this.cancellationTokenSource.Dispose();
                this.cancellationTokenSource = null;
                // sonSonuc passes the result text to IsCalistir, or to the zip or SQL routine that
                // called this run.
                this.sonSonuc = gunluk.Sonuc.Length > 0 ? gunluk.Sonuc : null;
            }
        }

        /// <summary>
        /// Sets the copy button's caption and colour and always re-enables it, undoing the disable
        /// made while cancelling.
        /// </summary>
        private void DugmeDurumu(string metin, Color renk)
        {
            this.btnCopy.Text = metin;
            this.btnCopy.BackColor = renk;
            this.btnCopy.Enabled = true;
        }

        /// <summary>
        /// extraFiles is filled by YerelUzak.Fazlalar during counting; these items are only
        /// reported and never deleted.
        /// </summary>
        private string FazlaNotu()
        {
            if (this.extraFiles.Count <= 0)
            {
                return "";
            }
            return $"\nℹ Hedefte kaynakta olmayan {this.extraFiles.Count} dosya/klasör var (silinmedi).";
        }

        /// <summary>
        /// Settings consist of the single job loaded by IslerYukle.
        /// </summary>
        private void AyarYukle()
        {
            this.IslerYukle();
        }

        /// <summary>
        /// While yukleniyor is set the boxes still hold old values, so they are not copied into the
        /// job. The job list is saved in either case.
        /// </summary>
        private void AyarKaydet()
        {
            if (this.secili != null && !this.yukleniyor)
            {
                this.secili.Kaynak = this.txtSource.Text.Trim();
                this.secili.Hedef = this.txtTarget.Text.Trim();
            }
            IsDeposu.Kaydet(this.isler);
        }

        /// <summary>
        /// Repeats until no program runs from the target or the user answers: Retry scans again,
        /// Ignore continues, Abort stops. In unattended runs Msg answers Ignore, so the copy goes
        /// ahead even with programs open.
        /// </summary>
        private async Task<bool> AcikProgramDenetle(string hedef)
        {
            while (true)
            {
                var acik = await Task.Run(() => HedeftekiProgramlar(hedef));
                if (acik.Count == 0)
                    return true;
                // Groups duplicates case-insensitively; for example, three processes named app.exe
                // give "• app.exe (3 adet)".
                string liste = string.Join(
                    "\n",
                    acik.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Select(g => "• " + g.Key + (g.Count() > 1 ? $" ({g.Count()} adet)" : ""))
                );
                lblStatus.Text = "⚠ Hedef klasördeki program açık: " + string.Join(", ", acik.Distinct(StringComparer.OrdinalIgnoreCase));
                lblStatus.ForeColor = Color.DarkOrange;
                var dr = Msg(
                    "Hedef klasördeki şu program(lar) açık:\n\n" + liste + "\n\n"
                      + "Açıkken bu programların dosyaları kopyalanamaz, güncelleme yarım kalır.\n"
                      + "Programları kapatıp 'Yeniden Dene'ye basın.\n\n"
                      + "Yeniden Dene: tekrar bak\nYoksay: yine de kopyala\nDurdur: vazgeç",
                    "Program açık",
                    MessageBoxButtons.AbortRetryIgnore,
                    MessageBoxIcon.Warning
                );
                if (dr == DialogResult.Ignore)
                    return true;
                if (dr == DialogResult.Abort)
                {
                    lblStatus.Text = "Durum: Vazgeçildi (hedef klasördeki program açık).";
                    return false;
                }
            }
        }

        // Hedef klasörden çalışan programlar: her işlemin exe yolu hedef klasörün altında mı
        private static List<string> HedeftekiProgramlar(string hedef)
        {
            // Builds a prefix from the long form of the target with one trailing backslash, so
            // "C:\App" does not match "C:\AppData\x.exe". Each process path is expanded the same
            // way before the case-insensitive prefix test. A target path that cannot be resolved
            // returns an empty list.
            var sonuc = new List<string>();
            string k;
            try
            {
                k = UzunYol(Path.GetFullPath(hedef)).TrimEnd('\\') + "\\";
            }
            catch
            {
                return sonuc;
            }
            // The program's own process is skipped, so running this program from the target folder
            // does not stop the copy.
            int ben = Process.GetCurrentProcess().Id;
            foreach (Process süreç in Process.GetProcesses())
            {
                try
                {
                    if (süreç.Id == ben)
                        continue;
                    // Processes that cannot be opened give an empty path and are skipped, along
                    // with any exception while querying them.
                    string yol = SurecYolu(süreç.Id);
                    if (yol.Length == 0)
                        continue;
                    yol = UzunYol(yol);
                    if (yol.StartsWith(k, StringComparison.OrdinalIgnoreCase))
                        sonuc.Add(Path.GetFileName(yol));
                }
                catch { }
                finally
                {
                    // Every Process object from GetProcesses is disposed, including skipped ones.
                    süreç.Dispose();
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Opens the process with limited query access, which QueryFullProcessImageName accepts.
        /// boy passes the 1024-character capacity in and receives the length written. A failed open
        /// or query gives an empty string, and the handle is always closed.
        /// </summary>
        private static string SurecYolu(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
                return "";
            try
            {
                var ad = new StringBuilder(1024);
                int boy = ad.Capacity;
                return QueryFullProcessImageName(h, 0, ad, ref boy) ? ad.ToString() : "";
            }
            finally
            {
                CloseHandle(h);
            }
        }

        // 8.3 kısa yolları (ARAÇ~1 gibi) tam ada çevirir; yoksa klasör adı eşleşmez
        private static string UzunYol(string yol)
        {
            // GetLongPathName returns the required size when the buffer is too small and 0 on
            // error. In both cases the input is returned unchanged, so a path that does not exist
            // stays as given.
            var ad = new StringBuilder(1024);
            int n = GetLongPathName(yol, ad, ad.Capacity);
            return n > 0 && n < ad.Capacity ? ad.ToString() : yol;
        }

        // ==================== Zip ve SQL yedek işleri ====================

        private async Task ZipKlasorCalistir(Job j)
        {
            // Two phases. First the source is zipped into a time-stamped staging folder under
            // GeciciKlasoru, then the parts are sent to the job's target through KopyalaAsync.
            // IsBasla creates the token source for phase one and IsBitir disposes it before phase
            // two creates its own. The staging folder is deleted on every path.
            var gunluk = new Gunluk { Baslangic = DateTime.Now, Kaynak = j.Kaynak, YazilanKaynak = j.Kaynak, Hedef = j.Hedef };
            IsBasla("Kaynak denetleniyor...");
            // The token comes from the source that IsBasla has just created; reading it before
            // IsBasla would find null.
            CancellationToken token = this.cancellationTokenSource.Token;
            string staging = Path.Combine(GeciciKlasoru, DateTime.Now.ToString("yyyyMMddHHmmss"));
            var zipHata = new List<string>();
            List<string> parcalar = null;
            string zipOzet = null;
            // Prefix for part names and for retention: the last folder name, with trailing
            // separators trimmed so "D:\Veri\" gives "Veri", passed through Zip.GuvenliAd.
            string onek = Zip.GuvenliAd(Path.GetFileName(j.Kaynak.TrimEnd('\\', '/')));
            bool devam = false;
            try
            {
                var sonuc = await Task.Run(() => KaynakIncele(j.Kaynak));
                lblKaynakBilgi.Text = sonuc.Bilgi;
                lblKaynakBilgi.ForeColor = sonuc.Renk;
                if (sonuc.KopyaYolu.Length == 0)
                {
                    Msg("Kaynak klasöre erişilemiyor.\n\n" + sonuc.Bilgi, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    gunluk.Sonuc = sonSonuc = "Yapılmadı: kaynak klasöre erişilemiyor";
                    return;
                }
                // Clears day-old staging folders left from earlier runs before a new one is
                // created.
                TemizleGecici();
                string zipAd = onek + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Volume size in bytes from megabytes; for example, 100 gives 104857600.
                long cilt = j.CiltMB * 1024L * 1024L;
                string kaynakYolu = sonuc.KopyaYolu;
                // Problems with single files go into zipHata instead of throwing. The progress
                // callback writes to the status label through DurumYaz without a percentage.
                parcalar = await Task.Run(() => Zip.ZipYap(Zip.KlasorDosyalari(kaynakYolu), staging, zipAd, cilt, token, m => DurumYaz(m, -1), zipHata), token);
                if (j.Dogrula)
                {
                    DurumYaz("Zip doğrulanıyor...", -1);
                    await Task.Run(() => Zip.Dogrula(parcalar, token), token);
                }
                long toplam = parcalar.Sum(p => new FileInfo(p).Length);
                zipOzet = "Zip " + parcalar.Count + (parcalar.Count > 1 ? " cilt" : " dosya") + ", " + SqlYedek.BoyutYaz(toplam) + (zipHata.Count > 0 ? ", " + zipHata.Count + " dosya eklenemedi" : "");
                gunluk.Sonuc = zipOzet;
                // devam marks a finished zip. Only then does the upload phase run, and
                // KopyalaAsync writes the log instead of this method.
                devam = true;
            }
            catch (OperationCanceledException)
            {
                gunluk.Sonuc = sonSonuc = "İptal edildi";
                lblStatus.Text = "⛔ Zip iptal edildi.";
                lblStatus.ForeColor = Color.DarkRed;
            }
            catch (Exception ex)
            {
                gunluk.Sonuc = sonSonuc = "Hata: " + ex.Message.Replace("\r", " ").Replace("\n", " ");
                lblStatus.Text = "❌ " + gunluk.Sonuc;
                lblStatus.ForeColor = Color.DarkRed;
                // otoNot keeps the first problem note of the run and is appended to "yapılmadı"
                // results later.
                otoNot = otoNot ?? ex.Message;
            }
            finally
            {
                // A failed zip writes its log entry here, including per-file zip problems; a good
                // zip is logged by KopyalaAsync in phase two.
                if (!devam)
                {
                    foreach (string s in zipHata)
                        errorLog.Add(s);
                    if (gunluk.Sonuc.Length > 0)
                        GunlukYaz(gunluk);
                }
                // KopyalaAsync treats a non-null token source as a running copy and would only
                // cancel it, so IsBitir must clear it first.
                IsBitir();
            }
            if (!devam)
            {
                SilKlasor(staging);
                return;
            }

            // Zip parçaları staging klasöründen hedefe kopyalanır; staging sonunda silinir
            try
            {
                // The calis* fields are KopyalaAsync's inputs, and the staging folder becomes its
                // source.
                this.calisKaynak = staging;
                this.calisHedef = j.Hedef;
                this.calisKul = j.HKullanici;
                this.calisSif = j.HSifre;
                this.calisSert = j.HSertYoksay;
                this.calisDogrula = j.Dogrula;
                this.sonSonuc = null;
                await this.KopyalaAsync();
                // ?? binds looser than +, so this is sonSonuc, or otherwise "yapılmadı" plus the
                // first note when KopyalaAsync returned before logging.
                string yukleme = this.sonSonuc ?? "yapılmadı" + (otoNot != null ? " (" + otoNot + ")" : "");
                string saklamaNotu = "";
                // Old zips on the target are pruned only after a complete upload of a zip with no
                // file errors, so a failed run never removes earlier backups.
                if (kopyaTamam && zipHata.Count == 0)
                {
                    try
                    {
                        int silinen = await this.HedefSaklamaAsync(j, j.Hedef, new[] { onek });
                        if (silinen > 0) saklamaNotu = " · hedefte " + silinen + " eski dosya silindi";
                    }
                    catch (Exception ex)
                    {
                        saklamaNotu = " · eski zip'ler silinemedi: " + ex.Message.Replace("\n", " ");
                    }
                }
                this.sonSonuc = zipOzet + " → " + yukleme + saklamaNotu;
            }
            finally
            {
                SilKlasor(staging);
            }
        }

        /// <summary>
        /// Recursive delete, with every error ignored.
        /// </summary>
        private static void SilKlasor(string yol)
        {
            try { if (Directory.Exists(yol)) Directory.Delete(yol, true); } catch { }
        }

        // Bir günden eski (yarım kalmış) staging klasörlerini siler
        private static void TemizleGecici()
        {
            // Deletes staging subfolders created more than a day ago and leaves newer ones alone;
            // errors are ignored.
            try
            {
                if (!Directory.Exists(GeciciKlasoru))
                    return;
                foreach (string yol in Directory.GetDirectories(GeciciKlasoru))
                    if (Directory.GetCreationTime(yol) < DateTime.Now.AddDays(-1))
                        SilKlasor(yol);
            }
            catch { }
        }

        /// <summary>
        /// Runs SqlYedek.Calistir into j.Hedef, optionally zips the resulting files there and
        /// prunes old zips. Then, when j.Gonder is set and at least one backup succeeded, it sends
        /// j.Hedef to j.Gonder through KopyalaAsync and prunes old backups there.
        /// </summary>
        private async Task SqlCalistir(Job j)
        {
            var gunluk = new Gunluk { Baslangic = DateTime.Now, Kaynak = j.KaynakGosterim, YazilanKaynak = "", Hedef = j.Hedef };
            IsBasla("SQL yedek başlıyor...");
            CancellationToken token = this.cancellationTokenSource.Token;
            SqlYedek.Sonuc sonuc = null;
            bool gonder = false;
            string zipOnek = "SQL_" + Zip.GuvenliAd(j.SqlSunucu);
            try
            {
                sonuc = await Task.Run(() => SqlYedek.Calistir(j, (m, p) => this.DurumYaz(m, p), token), token);

                // The zip step runs only when backup files exist; each full path is paired with
                // its bare file name.
                if (j.Zip && sonuc.Dosyalar.Count > 0)
                {
                    // .bak dosyaları zip'lenir; zip hatasız olursa .bak'lar silinir
                    var liste = sonuc.Dosyalar.Select(f => new KeyValuePair<string, string>(f, Path.GetFileName(f))).ToList();
                    string zipAd = zipOnek + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    long cilt = j.CiltMB * 1024L * 1024L;
                    var hatalar = new List<string>();
                    List<string> parcalar = await Task.Run(() => Zip.ZipYap(liste, j.Hedef.Trim(), zipAd, cilt, token, m => DurumYaz(m, -1), hatalar), token);
                    if (j.Dogrula)
                    {
                        DurumYaz("Zip doğrulanıyor...", -1);
                        await Task.Run(() => Zip.Dogrula(parcalar, token), token);
                    }
                    // The backup files are deleted only when zipping reported no errors; otherwise
                    // they stay and the errors join the result.
                    if (hatalar.Count == 0)
                    {
                        foreach (string dosya in sonuc.Dosyalar)
                            try { File.Delete(dosya); } catch { }
                    }
                    else
                        foreach (string h in hatalar)
                            sonuc.Hatalar.Add(h);
                    sonuc.Satirlar.Add("Zip: " + zipAd + " · " + parcalar.Count + (parcalar.Count > 1 ? " cilt" : " dosya") + " · " + SqlYedek.BoyutYaz(parcalar.Sum(p => new FileInfo(p).Length)));
                    // Local retention uses the same zip prefix and runs only after a zip with no
                    // errors.
                    if (j.Saklama > 0 && hatalar.Count == 0)
                    {
                        var eski = Zip.EskiDosyalar(Directory.GetFiles(j.Hedef.Trim()).Select(Path.GetFileName), new[] { zipOnek }, j.Saklama, DateTime.Now);
                        foreach (string ad in eski)
                            try { File.Delete(Path.Combine(j.Hedef.Trim(), ad)); } catch { }
                        if (eski.Count > 0)
                            sonuc.Satirlar.Add("Yedek klasöründe " + eski.Count + " eski zip dosyası silindi");
                    }
                }

                // Copies the result into the shared counters and lists so that GunlukYaz logs
                // them.
                copiedFiles = sonuc.Basarili;
                failedFiles = sonuc.Hatalar.Count;
                kopyaBoyutu = sonuc.Boyut;
                foreach (string s in sonuc.Satirlar) kopyalananlar.Add(s);
                foreach (string s in sonuc.Hatalar) errorLog.Add(s);
                gunluk.Sonuc = sonuc.Ozet;
                sonSonuc = sonuc.Ozet;
                lblStatus.Text = (sonuc.Hatalar.Count > 0 ? "⚠ " : "✅ ") + sonuc.Ozet + (sonuc.Hatalar.Count > 0 ? "\n" + sonuc.Hatalar[0] : "");
                lblStatus.ForeColor = sonuc.Hatalar.Count > 0 ? Color.DarkOrange : Color.DarkGreen;
                UpdateProgress(100);
                // Sending needs a target and at least one successful backup.
                gonder = j.Gonder.Length > 0 && sonuc.Basarili > 0;
            }
            catch (OperationCanceledException)
            {
                gunluk.Sonuc = sonSonuc = "İptal edildi";
                lblStatus.Text = "⛔ SQL yedek iptal edildi.";
                lblStatus.ForeColor = Color.DarkRed;
            }
            catch (Exception ex)
            {
                gunluk.Sonuc = sonSonuc = "Hata: " + ex.Message.Replace("\r", " ").Replace("\n", " ");
                lblStatus.Text = "❌ " + gunluk.Sonuc;
                lblStatus.ForeColor = Color.DarkRed;
                otoNot = otoNot ?? ex.Message;
            }
            finally
            {
                // This path always logs. IsBitir then clears the token source so that KopyalaAsync
                // can run.
                GunlukYaz(gunluk);
                IsBitir();
            }
            if (!gonder)
                return;
            this.calisKaynak = j.Hedef;
            this.calisHedef = j.Gonder;
            this.calisKul = j.HKullanici;
            this.calisSif = j.HSifre;
            this.calisSert = j.HSertYoksay;
            this.calisDogrula = j.Dogrula;
            this.sonSonuc = null;
            await KopyalaAsync();
            string gonderme = this.sonSonuc ?? "yapılmadı" + (otoNot != null ? " (" + otoNot + ")" : "");
            string not = "";
            if (kopyaTamam && j.Saklama > 0)
            {
                try
                {
                    // Retention prefixes: the zip prefix when the backups were zipped, otherwise
                    // the per-database prefixes from SqlYedek.DbOnekleri.
                    var onekler = !j.Zip ? SqlYedek.DbOnekleri(j, sonuc) : new List<string> { zipOnek };
                    int silinen = await HedefSaklamaAsync(j, j.Gonder, onekler);
                    if (silinen > 0)
                        not = " · hedefte " + silinen + " eski yedek dosyası silindi";
                }
                catch (Exception ex)
                {
                    not = " · hedefte eski yedekler silinemedi: " + ex.Message.Replace("\n", " ");
                }
            }
            this.sonSonuc = sonuc.Ozet + " → gönderme: " + gonderme + not;
        }

        /// <summary>
        /// Limits counting progress to one status update every 300 ms. It runs on the counting
        /// thread, and DurumYaz posts the text to the UI.
        /// </summary>
        private void SayimDurumu(string klasor)
        {
            if ((DateTime.Now - this.sonSayimYazi).TotalMilliseconds < 300)
            {
                return;
            }
            this.sonSayimYazi = DateTime.Now;
            this.DurumYaz(
                "Dosyalar sayılıyor... " + this.taranan
                    + " dosya karşılaştırıldı · " + this.uzakListe.Count + " yüklenecek"
                    + (klasor.Length > 0 ? "  (" + klasor + ")" : ""),
                -1
            );
        }

        /// <summary>
        /// Writes a report to the temp folder with errors grouped by message text (file in use,
        /// access denied, other) and a list of extra target items, then offers to open it in
        /// Notepad. Any failure here is shown as a message.
        /// </summary>
        private void ShowErrorLog()
        {
            try
            {
                string logFile = Path.Combine(
                    Path.GetTempPath(),
                    $"KopyalamaHatalari_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                );
                StringBuilder logContent = new StringBuilder();
                logContent.AppendLine("========================================");
                logContent.AppendLine("KOPYALAMA HATA RAPORU");
                logContent.AppendLine($"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                logContent.AppendLine($"Toplam Hata: {this.errorLog.Count}");
                logContent.AppendLine($"Başarılı: {this.copiedFiles} dosya");
                logContent.AppendLine("========================================");
                logContent.AppendLine();
                List<string> dosyaKullanimda = new List<string>();
                List<string> erisimReddedildi = new List<string>();
                List<string> digerHatalar = new List<string>();
                foreach (string hata in this.errorLog)
                {
                    // Classification is by substrings of the exception text, with both Turkish and
                    // English phrases included.
                    if (hata.Contains("işlem tarafından") || hata.Contains("kullanılıyor") || hata.Contains("being used"))
                    {
                        dosyaKullanimda.Add(hata);
                    }
                    else if (hata.Contains("Erişim reddedildi") || hata.Contains("Access denied"))
                    {
                        erisimReddedildi.Add(hata);
                    }
                    else
                    {
                        digerHatalar.Add(hata);
                    }
                }
                if (dosyaKullanimda.Count > 0)
                {
                    logContent.AppendLine($"📁 DOSYA KULLANIMDA HATALARI ({dosyaKullanimda.Count} adet)");
                    logContent.AppendLine(new string('-', 60));
                    for (int i = 0; i < dosyaKullanimda.Count; i++)
                    {
                        logContent.AppendLine($"{i + 1}. {dosyaKullanimda[i]}");
                        logContent.AppendLine();
                    }
                    logContent.AppendLine();
                }
                if (erisimReddedildi.Count > 0)
                {
                    logContent.AppendLine($"🔒 ERİŞİM REDDEDİLDİ HATALARI ({erisimReddedildi.Count} adet)");
                    logContent.AppendLine(new string('-', 60));
                    for (int i = 0; i < erisimReddedildi.Count; i++)
                    {
                        logContent.AppendLine($"{i + 1}. {erisimReddedildi[i]}");
                        logContent.AppendLine();
                    }
                    logContent.AppendLine();
                }
                if (digerHatalar.Count > 0)
                {
                    logContent.AppendLine($"⚠ DİĞER HATALAR ({digerHatalar.Count} adet)");
                    logContent.AppendLine(new string('-', 60));
                    for (int i = 0; i < digerHatalar.Count; i++)
                    {
                        logContent.AppendLine($"{i + 1}. {digerHatalar[i]}");
                        logContent.AppendLine();
                    }
                    logContent.AppendLine();
                }
                if (this.extraFiles.Count > 0)
                {
                    logContent.AppendLine($"ℹ HEDEFTE OLUP KAYNAKTA OLMAYANLAR ({this.extraFiles.Count} adet, silinmedi)");
                    logContent.AppendLine(new string('-', 60));
                    foreach (string dosya in this.extraFiles)
                        logContent.AppendLine(dosya);
                    logContent.AppendLine();
                }
                logContent.AppendLine("========================================");
                logContent.AppendLine("ÖNERİLER:");
                logContent.AppendLine("• Dosyaları kullanan programları kapatın");
                logContent.AppendLine("• Yönetici olarak çalıştırmayı deneyin");
                logContent.AppendLine("• Antivirus programını geçici olarak devre dışı bırakın");
                logContent.AppendLine("========================================");
                logContent.AppendLine();
                logContent.AppendLine("İletişim: Deniz Kaya - 0555 000 0000");
                File.WriteAllText(logFile, logContent.ToString(), System.Text.Encoding.UTF8);
                // In unattended runs Msg answers No, so the report is written but not opened.
                if (Msg($"Kopyalama tamamlandı!\n\n✅ Başarılı: {this.copiedFiles} dosya\n❌ Hata: {this.errorLog.Count} dosya\n\nHata türleri:\n📁 Dosya kullanımda: {dosyaKullanimda.Count}\n🔒 Erişim reddedildi: {erisimReddedildi.Count}\n⚠ Diğer: {digerHatalar.Count}\n\nDetaylı raporu açmak ister misiniz?", "Kopyalama Raporu", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start("notepad.exe", logFile);
                }
            }
            catch (Exception ex)
            {
                Msg(
                    "Hata raporu oluşturulamadı: " + ex.Message,
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand
                );
            }
        }

        /// <summary>
        /// Clamps to 0–100 because ProgressBar.Value throws outside its Minimum and Maximum, which
        /// are 0 and 100 by default.
        /// </summary>
        private void UpdateProgress(int value)
        {
            if (value < 0)
            {
                value = 0;
            }
            if (value > 100)
            {
                value = 100;
            }
            this.progressBar1.Value = value;
            this.lblProgress.Text = value.ToString() + "%";
        }

        /// <summary>
        /// components is created in KurBasit and owns the tray icon, so disposing it also removes
        /// the icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls at fixed positions. lblProgress is added before
        /// progressBar1, which puts it on top, so the percentage is drawn over the bar.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtSource = new TextBox();
            this.txtTarget = new TextBox();
            this.btnBrowseSource = new Button();
            this.btnBrowseTarget = new Button();
            this.btnCopy = new Button();
            this.lblStatus = new Label();
            this.lblProgress = new Label();
            this.progressBar1 = new ProgressBar();
            this.toolStrip1 = new ToolStrip();
            this.lblNetworkInfo = new Label();
            this.lblSourceStatus = new Label();
            this.lblCopied = new Label();
            this.lblEta = new Label();
            this.lblCurrentFile = new Label();
            this.lblKaynakBilgi = new Label();
            this.linkGunluk = new LinkLabel();
            this.SuspendLayout();
            // linkGunluk
            this.linkGunluk.AutoSize = true;
            this.linkGunluk.Font = new Font("Segoe UI", 9F);
            this.linkGunluk.Location = new Point(12, 318);
            this.linkGunluk.Name = "linkGunluk";
            this.linkGunluk.TabIndex = 16;
            this.linkGunluk.TabStop = true;
            this.linkGunluk.Text = "📒 Günlük";
            this.linkGunluk.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkGunluk_LinkClicked);
            // lblKaynakBilgi
            this.lblKaynakBilgi.AutoEllipsis = true;
            this.lblKaynakBilgi.Font = new Font("Segoe UI", 8.5F);
            this.lblKaynakBilgi.ForeColor = Color.DimGray;
            this.lblKaynakBilgi.Location = new Point(15, 52);
            this.lblKaynakBilgi.Name = "lblKaynakBilgi";
            this.lblKaynakBilgi.Size = new Size(447, 28);
            this.lblKaynakBilgi.TabIndex = 15;
            this.lblKaynakBilgi.Text = "";
            // txtSource
            this.txtSource.Font = new Font("Segoe UI", 10F);
            this.txtSource.Location = new Point(15, 24);
            this.txtSource.Name = "txtSource";
            this.txtSource.Size = new Size(316, 25);
            this.txtSource.TabIndex = 0;
            // txtTarget
            this.txtTarget.Font = new Font("Segoe UI", 10F);
            this.txtTarget.Location = new Point(15, 83);
            this.txtTarget.Name = "txtTarget";
            this.txtTarget.Size = new Size(338, 25);
            this.txtTarget.TabIndex = 1;
            // btnBrowseSource
            this.btnBrowseSource.BackColor = Color.LightSteelBlue;
            this.btnBrowseSource.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.btnBrowseSource.Location = new Point(372, 24);
            this.btnBrowseSource.Name = "btnBrowseSource";
            this.btnBrowseSource.Size = new Size(90, 24);
            this.btnBrowseSource.TabIndex = 2;
            this.btnBrowseSource.Text = "Kaynak Seç";
            this.btnBrowseSource.UseVisualStyleBackColor = false;
            this.btnBrowseSource.Click += new EventHandler(this.btnBrowseSource_Click);
            // btnBrowseTarget
            this.btnBrowseTarget.BackColor = Color.LightSteelBlue;
            this.btnBrowseTarget.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.btnBrowseTarget.Location = new Point(372, 81);
            this.btnBrowseTarget.Name = "btnBrowseTarget";
            this.btnBrowseTarget.Size = new Size(90, 24);
            this.btnBrowseTarget.TabIndex = 3;
            this.btnBrowseTarget.Text = "Hedef Seç";
            this.btnBrowseTarget.UseVisualStyleBackColor = false;
            this.btnBrowseTarget.Click += new EventHandler(this.btnBrowseTarget_Click);
            // btnCopy
            this.btnCopy.BackColor = Color.MediumSeaGreen;
            this.btnCopy.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnCopy.ForeColor = Color.White;
            this.btnCopy.Location = new Point(15, 124);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new Size(112, 32);
            this.btnCopy.TabIndex = 4;
            this.btnCopy.Text = DugmeKopyala;
            this.btnCopy.UseVisualStyleBackColor = false;
            this.btnCopy.Click += new EventHandler(this.btnCopy_Click);
            // lblNetworkInfo
            this.lblNetworkInfo.BackColor = Color.DarkGreen;
            this.lblNetworkInfo.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.lblNetworkInfo.ForeColor = Color.White;
            this.lblNetworkInfo.Location = new Point(142, 124);
            this.lblNetworkInfo.Name = "lblNetworkInfo";
            this.lblNetworkInfo.Size = new Size(320, 30);
            this.lblNetworkInfo.TabIndex = 10;
            this.lblNetworkInfo.Text = "🌐 Ağ Bağlantısı Kontrol Ediliyor...";
            this.lblNetworkInfo.TextAlign = ContentAlignment.MiddleCenter;
            // lblSourceStatus
            this.lblSourceStatus.AutoSize = true;
            this.lblSourceStatus.Location = new Point(336, 30);
            this.lblSourceStatus.Name = "lblSourceStatus";
            this.lblSourceStatus.Size = new Size(30, 13);
            this.lblSourceStatus.TabIndex = 11;
            this.lblSourceStatus.Text = "";
            // lblStatus
            this.lblStatus.Font = new Font("Segoe UI", 10F, FontStyle.Italic);
            this.lblStatus.ForeColor = Color.DarkBlue;
            this.lblStatus.Location = new Point(15, 166);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(450, 40);
            this.lblStatus.TabIndex = 5;
            this.lblStatus.Text = "Durum: Beklemede...";
            // lblCopied
            this.lblCopied.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.lblCopied.ForeColor = Color.DarkSlateGray;
            this.lblCopied.Location = new Point(15, 213);
            this.lblCopied.Name = "lblCopied";
            this.lblCopied.Size = new Size(450, 20);
            this.lblCopied.TabIndex = 12;
            this.lblCopied.Text = "";
            // lblEta
            this.lblEta.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.lblEta.ForeColor = Color.DarkSlateBlue;
            this.lblEta.Location = new Point(15, 236);
            this.lblEta.Name = "lblEta";
            this.lblEta.Size = new Size(450, 20);
            this.lblEta.TabIndex = 13;
            this.lblEta.Text = "";
            // lblCurrentFile
            this.lblCurrentFile.Font = new Font("Segoe UI", 8.5F, FontStyle.Italic);
            this.lblCurrentFile.ForeColor = Color.Gray;
            this.lblCurrentFile.Location = new Point(15, 259);
            this.lblCurrentFile.Name = "lblCurrentFile";
            this.lblCurrentFile.Size = new Size(450, 18);
            this.lblCurrentFile.TabIndex = 14;
            this.lblCurrentFile.Text = "";
            // progressBar1
            this.progressBar1.Location = new Point(11, 288);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(450, 24);
            this.progressBar1.TabIndex = 6;
            // lblProgress
            this.lblProgress.BackColor = Color.Transparent;
            this.lblProgress.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            this.lblProgress.ForeColor = Color.Black;
            this.lblProgress.Location = new Point(0, 288);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new Size(462, 24);
            this.lblProgress.TabIndex = 7;
            this.lblProgress.Text = "0%";
            this.lblProgress.TextAlign = ContentAlignment.MiddleCenter;
            // toolStrip1
            this.toolStrip1.Location = new Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(473, 25);
            this.toolStrip1.TabIndex = 9;
            this.toolStrip1.Text = "toolStrip1";
            // Form1
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.WhiteSmoke;
            this.ClientSize = new Size(473, 342);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "📂 Dosya Kopyalayıcı";
            this.Controls.Add(this.linkGunluk);
            this.Controls.Add(this.lblKaynakBilgi);
            this.Controls.Add(this.lblSourceStatus);
            this.Controls.Add(this.lblNetworkInfo);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblCopied);
            this.Controls.Add(this.lblEta);
            this.Controls.Add(this.lblCurrentFile);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.btnBrowseTarget);
            this.Controls.Add(this.btnBrowseSource);
            this.Controls.Add(this.txtTarget);
            this.Controls.Add(this.txtSource);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.progressBar1);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Not created by InitializeComponent; KurBasit creates it as the owner of the tray icon.
        /// </summary>
        private IContainer components;
        private Label lblStatus;
        private Label lblProgress;
        private TextBox txtSource;
        private TextBox txtTarget;
        private Button btnCopy;
        private Button btnBrowseSource;
        private Button btnBrowseTarget;
        private ProgressBar progressBar1;
        private ToolStrip toolStrip1;
        private Label lblNetworkInfo;
        private Label lblSourceStatus;
        private Label lblCopied;
        private Label lblEta;
        private Label lblCurrentFile;
        private Label lblKaynakBilgi;
        private LinkLabel linkGunluk;
        /// <summary>
        /// errorLog is appended under lock on the upload thread and read on the UI thread;
        /// extraFiles is filled during counting.
        /// </summary>
        private List<string> extraFiles = new List<string>();
        private List<string> errorLog = new List<string>();
        /// <summary>
        /// Win32 values for WNetAddConnection2: the disk resource type and the connect flags that
        /// ConnectToNetworkShare combines.
        /// </summary>
        private const int RESOURCETYPE_DISK = 1;

        private const int CONNECT_INTERACTIVE = 8;

        private const int CONNECT_PROMPT = 16;

        private const int CONNECT_UPDATE_PROFILE = 1;

        /// <summary>
        /// Return codes compared with WNet results; SessizBaglan also returns ERROR_BAD_NETPATH on
        /// timeout or exception.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        private const int ERROR_BAD_NETPATH = 53;
        private string hedefKok = "";
        /// <summary>
        /// Relative paths of uploaded files, or SQL result lines, written to the log under lock.
        /// </summary>
        private List<string> kopyalananlar = new List<string>();

        // Kaynak denetiminde KaynakIncele'nin bulduğu erişilebilir yol
        private string kopyaKaynak = "";
        private const string DugmeKopyala = "▶ Kopyala";

        // Hedefte açık program denetimi: OpenProcess + exe yolu
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 4096;
        /// <summary>
        /// Measures the upload phase only; UpdateEtaDisplay reads it for the rate.
        /// </summary>
        private Stopwatch copyStopwatch = new Stopwatch();
        private string currentCopyingFile = "";

        /// <summary>
        /// Both callers pass null for password and user, so the connection uses the current Windows
        /// logon.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// The field order must match the native NETRESOURCE layout. Only dwType and lpRemoteName
        /// are set; the other fields stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetLongPathName(string kisa, StringBuilder uzun, int boy);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder exe, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// The job list saved by IsDeposu; IslerYukle keeps exactly one non-SQL job in it.
        /// </summary>
        private List<Job> isler = new List<Job>();
        /// <summary>
        /// Inputs of KopyalaAsync for the current phase, set by IsCalistir, ZipKlasorCalistir or
        /// SqlCalistir before each call.
        /// </summary>
        private string calisKaynak = "";

        private string calisHedef = "";
        private string calisKul = "";
        private string calisSif = "";
        /// <summary>
        /// Pairs of full source path and slash-separated relative target path, built by UzakSay and
        /// used in the same order by UzakYukle.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> uzakListe = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Time of the last counting status, used by SayimDurumu's 300 ms limit.
        /// </summary>
        private DateTime sonSayimYazi = DateTime.MinValue;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string dir, out ulong freeForUser, out ulong total, out ulong totalFree);

        /// <summary>
        /// When IsDeposu.Deneme is set, logs go under that folder instead of the per-user local
        /// application data folder.
        /// </summary>
        private static string GunlukKlasoru
        {
            get
            {
                if (!string.IsNullOrEmpty(IsDeposu.Deneme))
                    return Path.Combine(IsDeposu.Deneme, "Gunluk");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KOPYALA", "Gunluk");
            }
        }

        /// <summary>
        /// Appends one block per run to a monthly file named yyyy-MM.txt. It then deletes monthly
        /// files older than twelve months by comparing names as ordinal strings, which works
        /// because yyyy-MM sorts chronologically. Every error is swallowed, so logging cannot stop
        /// a run.
        /// </summary>
        private void GunlukYaz(Gunluk g)
        {
            try
            {
                Directory.CreateDirectory(GunlukKlasoru);
                var s = new StringBuilder();
                s.AppendLine($"==== {g.Baslangic:dd.MM.yyyy HH:mm:ss} · {Environment.MachineName} \\ {Environment.UserName}");
                s.AppendLine("Kaynak : " + g.Kaynak + (g.YazilanKaynak.Length > 0 && g.YazilanKaynak != g.Kaynak ? "  (yazılan: " + g.YazilanKaynak + ")" : ""));
                s.AppendLine("Hedef  : " + g.Hedef);
                s.AppendLine("Sonuç  : " + g.Sonuc);
                // Counters, sizes and lists come from the shared fields, so this must run before
                // the next run resets them.
                s.AppendLine($"Kopyalanan {copiedFiles} · Hata {failedFiles} · Hedefte fazla {extraFiles.Count} · {Boyut(kopyaBoyutu)} · Süre {FormatElapsed(DateTime.Now - g.Baslangic)}");
                // Locked because UzakYukle adds to these lists from a worker thread.
                lock (kopyalananlar) foreach (string d in kopyalananlar) s.AppendLine("  + " + d);
                lock (errorLog) foreach (string h in errorLog) s.AppendLine("  ! " + h.Replace("\n", " · "));
                s.AppendLine();
                File.AppendAllText(Path.Combine(GunlukKlasoru, $"{g.Baslangic:yyyy-MM}.txt"), s.ToString(), Encoding.UTF8);
                string esik = DateTime.Now.AddMonths(-12).ToString("yyyy-MM");
                foreach (string dn in Directory.GetFiles(GunlukKlasoru, "????-??.txt"))
                    if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(dn), esik) < 0)
                        File.Delete(dn);
            }
            catch { }
        }

        // Bu ayın günlük dosyasını notepad ile açar; yoksa günlük klasörünü gösterir
        private void linkGunluk_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The path is quoted so that folders with spaces open correctly.
                string dosya = Path.Combine(GunlukKlasoru, $"{DateTime.Now:yyyy-MM}.txt");
                if (File.Exists(dosya))
                    Process.Start("notepad.exe", "\"" + dosya + "\"");
                else
                {
                    Directory.CreateDirectory(GunlukKlasoru);
                    Process.Start("explorer.exe", "\"" + GunlukKlasoru + "\"");
                }
            }
            catch (Exception ex)
            {
                Msg("Günlük açılamadı: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Same format as the ETA text; for example, 95 s gives "1d 35sn".
        /// </summary>
        private string FormatElapsed(TimeSpan ts)
        {
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}s {ts.Minutes:D2}d {ts.Seconds:D2}sn";
            if (ts.TotalMinutes >= 1)
                return $"{ts.Minutes}d {ts.Seconds:D2}sn";
            return $"{ts.Seconds}sn";
        }

        /// <summary>
        /// Shows a countdown under the last status and exits the application when it reaches zero.
        /// During the countdown the copy button reads "keep open", and pressing it sets
        /// kapanisIptal through KopyalaAsync. The finally block restores the button, so the next
        /// click starts a copy again.
        /// </summary>
        private async Task CloseAfterDelay(int seconds)
        {
            string baseMessage = this.lblStatus.Text;
            this.kapanisBekliyor = true;
            this.kapanisIptal = false;
            this.DugmeDurumu("✋ Açık Kalsın", Color.SteelBlue);
            try
            {
                // Checks kapanisIptal before each one-second step; for example, 5 shows 5, 4, 3,
                // 2, 1 and exits about five seconds later.
                for (int i = seconds; i > 0 && !this.kapanisIptal; i--)
                {
                    this.lblStatus.Text = $"{baseMessage}\n⏱ Program {i} saniye sonra kapanacak...";
                    await Task.Delay(1000);
                }
            }
            finally
            {
                this.kapanisBekliyor = false;
                this.DugmeDurumu(DugmeKopyala, Color.MediumSeaGreen);
            }
            if (this.kapanisIptal)
                this.lblStatus.Text = baseMessage;
            else
                Application.Exit();
        }

        /// <summary>
        /// The job shown in the text boxes. KurBasit's TextChanged handlers write edits into it
        /// unless yukleniyor is set.
        /// </summary>
        private Job secili;
        /// <summary>
        /// The job IsCalistir is currently running, or null.
        /// </summary>
        private Job calisanIs;
        private bool yukleniyor;
        /// <summary>
        /// True for the whole IsCalistir run, across zip and upload phases.
        /// </summary>
        private bool islemde;
        /// <summary>
        /// When true, Msg answers dialogs itself instead of showing them.
        /// </summary>
        private bool otomatik;
        /// <summary>
        /// Result text of the last phase; IsCalistir stores it into Job.Sonuc.
        /// </summary>
        private string sonSonuc;
        /// <summary>
        /// First warning or error line of an unattended run, added to "yapılmadı" results.
        /// </summary>
        private string otoNot;
        private Timer zamanlayici;
        private Timer guncelTimer;
        private NotifyIcon tepsi;
        private Button btnGuncelle;
        private bool calisSert;
        private bool calisDogrula;
        /// <summary>
        /// True after a run that had nothing to copy or finished with no errors; Form1_Shown and
        /// the zip and SQL routines read it.
        /// </summary>
        private bool kopyaTamam;

        /// <summary>
        /// Runs after InitializeComponent, so MinimizeBox = true overrides the designer's false. It
        /// adds the update button, the one-time version check, the scheduler, the tray icon and the
        /// handlers that copy text-box edits into the selected job.
        /// </summary>
        private void KurBasit()
        {
            MinimizeBox = true;
            btnGuncelle = new Button { Text = "⟳ Güncelleme", Location = new Point(352, 312), Size = new Size(110, 26), BackColor = Color.White, Visible = !Guncelleme.Kapali };
            btnGuncelle.Click += btnGuncelle_Click;
            Controls.Add(btnGuncelle);
            guncelTimer = new Timer { Interval = 10000 };
            // One-shot: the timer stops on its first tick, so the version check runs once, ten
            // seconds after start.
            guncelTimer.Tick += async (s, e) =>
            {
                guncelTimer.Stop();
                if (Guncelleme.Kapali)
                    return;
                // CheckLatest runs off the UI thread with an 8 s limit, and a null answer counts
                // as no new version.
                Guncelleme.UpdateInfo b = await Task.Run(() => Guncelleme.CheckLatest(8000));
                YeniSurumGoster(b != null && b.NewVersion > Guncelleme.Simdiki);
            };
            guncelTimer.Start();
            // Her 30 sn'de bir: boştaysa ve işin bir saati geldiyse işi gözetimsiz çalıştırır.
            zamanlayici = new Timer { Interval = 30000 };
            // Runs only when idle: no job active, no copy running, and a selected job whose Vakti
            // is true for the current time. oto: true makes Msg answer the dialogs.
            zamanlayici.Tick += async (s, e) =>
            {
                if (!this.islemde && this.cancellationTokenSource == null && this.secili != null && this.secili.Vakti(DateTime.Now))
                    await this.IsCalistir(this.secili, oto: true);
            };
            zamanlayici.Start();
            // Bildirim alanı simgesi: gizli başlatmada pencere buradan açılır.
            components = new Container();
            // Reuses the form's icon; placing it in components ensures Dispose removes it from the
            // notification area.
            tepsi = new NotifyIcon(components) { Icon = this.Icon, Text = "KOPYALA", Visible = true };
            tepsi.DoubleClick += (s, e) =>
            {
                Show();
                Activate();
            };
            // Keeps secili in step with the boxes; yukleniyor turns these off while IslerYukle
            // fills the boxes.
            txtSource.TextChanged += delegate
            {
                if (!this.yukleniyor && this.secili != null)
                {
                    this.secili.Kaynak = this.txtSource.Text.Trim();
                }
            };
            txtTarget.TextChanged += delegate
            {
                if (!this.yukleniyor && this.secili != null)
                {
                    this.secili.Hedef = this.txtTarget.Text.Trim();
                }
            };
        }

        /// <summary>
        /// Loads the saved jobs without SQL jobs and forces the list to exactly one: an empty store
        /// gives a new Job, and extra jobs are removed from the end.
        /// </summary>
        private void IslerYukle()
        {
            this.isler.Clear();
            this.isler.AddRange(IsDeposu.Load().Where(x => !x.SqlMi));
            while (this.isler.Count == 0)
            {
                this.isler.Add(new Job());
            }
            while (this.isler.Count > 1)
            {
                this.isler.RemoveAt(this.isler.Count - 1);
            }
            this.secili = this.isler[0];
            // yukleniyor stops KurBasit's handlers from writing back the values being loaded.
            // TxtSource_TextChanged still runs and starts checkTimer.
            this.yukleniyor = true;
            this.txtSource.Text = this.secili.Kaynak;
            this.txtTarget.Text = this.secili.Hedef;
            this.yukleniyor = false;
        }

        /// <summary>
        /// Returns false, so closing is never turned into hiding to the tray.
        /// </summary>
        private bool TepsiyeIn(FormClosingEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Wraps one run of a job. It copies the current text-box paths into the job, sets LastRun,
        /// loads the job's credentials and flags into the calis* fields and runs either the zip or
        /// the plain copy. The finally block stores the time in dd.MM HH:mm form plus the result in
        /// j.Sonuc and saves, even after an exception.
        /// </summary>
        private async Task IsCalistir(Job j, bool oto)
        {
            this.islemde = true;
            this.otomatik = oto;
            this.calisanIs = j;
            this.sonSonuc = null;
            this.otoNot = null;
            // Paths come from the text boxes rather than the saved job, so unsaved edits are used.
            j.Kaynak = this.txtSource.Text.Trim();
            j.Hedef = this.txtTarget.Text.Trim();
            j.LastRun = DateTime.Now;
            try
            {
                this.calisKaynak = j.Kaynak;
                this.calisHedef = j.Hedef;
                this.calisKul = j.HKullanici;
                this.calisSif = j.HSifre;
                this.calisSert = j.HSertYoksay;
                this.calisDogrula = j.Dogrula;
                if (j.Zip) await this.ZipKlasorCalistir(j);
                else await this.KopyalaAsync();
            }
            finally
            {
                j.Sonuc = DateTime.Now.ToString("dd.MM HH:mm") + " " + (this.sonSonuc ?? "Yapılmadı");
                this.calisanIs = null;
                this.islemde = false;
                this.otomatik = false;
                this.AyarKaydet();
            }
        }

        /// <summary>
        /// Every dialog of a run goes through here. Interactive runs show a normal message box.
        /// Unattended runs put the first line on lblStatus, keep it in otoNot if no note exists
        /// yet, and return a fixed answer: No for Yes/No, Ignore for Abort/Retry/Ignore, OK
        /// otherwise.
        /// </summary>
        private DialogResult Msg(string text, string caption, MessageBoxButtons b, MessageBoxIcon i)
        {
            if (!this.otomatik)
            {
                return MessageBox.Show(text, caption, b, i);
            }
            string ilk = text.Split('\n')[0];
            this.otoNot = this.otoNot ?? ilk;
            this.lblStatus.Text = "⚠ " + ilk;
            this.lblStatus.ForeColor = Color.DarkOrange;
            return b switch
            {
                MessageBoxButtons.YesNo => DialogResult.No,
                MessageBoxButtons.AbortRetryIgnore => DialogResult.Ignore,
                _ => DialogResult.OK,
            };
        }

        /// <summary>
        /// Switches the update button between its normal caption and a red "new version" caption.
        /// </summary>
        private void YeniSurumGoster(bool var)
        {
            btnGuncelle.Text = var ? "⟳ Yeni sürüm ●" : "⟳ Güncelleme";
            btnGuncelle.ForeColor = var ? Color.Firebrick : Color.Black;
        }

        /// <summary>
        /// Refuses while a job or copy runs. Otherwise it checks for a newer version (15 s limit)
        /// and asks the user. If the user agrees, it downloads and installs through
        /// Guncelleme.IndirKur with the progress shown on the status label, saves and exits. A
        /// write-permission error gets its own message.
        /// </summary>
        private async void btnGuncelle_Click(object sender, EventArgs e)
        {
            if (this.islemde || this.cancellationTokenSource != null)
            {
                MessageBox.Show("Kopyalama sürerken güncellenmez; bitince tekrar deneyin.", "KOPYALA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            btnGuncelle.Enabled = false;
            try
            {
                Guncelleme.UpdateInfo b = await Task.Run(() => Guncelleme.CheckLatest(15000));
                if (b == null)
                {
                    MessageBox.Show("Güncelleme sitesine ulaşılamadı.", "KOPYALA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!(b.NewVersion > Guncelleme.Simdiki))
                {
                    YeniSurumGoster(false);
                    MessageBox.Show("Program güncel (sürüm " + Guncelleme.Simdiki + ").", "KOPYALA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                YeniSurumGoster(true);
                if (MessageBox.Show("Yeni sürüm var: " + b.Surum + "\n(şu an: " + Guncelleme.Simdiki + ")" + (b.Notlar.Length > 0 ? "\n\n" + b.Notlar : "") + "\n\nŞimdi güncellensin mi? (program kapanıp yeniden açılır)", "KOPYALA - Güncelleme", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                // The progress callback runs on the download thread, so BeginInvoke posts the
                // label update; al divided by 1024 is shown as KB.
                await Task.Run(() => Guncelleme.IndirKur(b, (al, top) => this.BeginInvoke(new MethodInvoker(() => lblStatus.Text = "Yeni sürüm indiriliyor... " + (al / 1024) + " KB"))));
                this.AyarKaydet();
                Application.Exit();
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Güncelleme kurulamadı: programın klasörüne yazma izni yok.\n" + Path.GetDirectoryName(Application.ExecutablePath), "KOPYALA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Güncelleme yapılamadı; eski sürümle devam ediliyor.\n\n" + ex.Message, "KOPYALA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnGuncelle.Enabled = true;
            }
        }

        /// <summary>
        /// Staging root for zip runs; under IsDeposu.Deneme when that is set, otherwise under the
        /// per-user local application data folder.
        /// </summary>
        private static string GeciciKlasoru
        {
            get
            {
                if (!string.IsNullOrEmpty(IsDeposu.Deneme))
                    return Path.Combine(IsDeposu.Deneme, "Gecici");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KOPYALA", "Gecici");
            }
        }

        // Kopyaya katılmayanlar: LBSLOAD ve .kopyala4.tmp geçici dosyaları
        private static bool Atlanacak(string ad)
        {
            // Applied to both file and folder names with case ignored, so a folder with that name
            // is skipped along with its contents.
            return ad.Equals("LBSLOAD", StringComparison.OrdinalIgnoreCase) || ad.EndsWith(Uzak.GeciciUzanti, StringComparison.OrdinalIgnoreCase);
        }

        // Hedefte olmayan, boyutu ya da zamanı farklı dosyaları sayar ve yükleme listesine ekler
        private int UzakSay(string kaynak, IUzak u, CancellationToken token)
        {
            // Resets the queue and the scan counter. For a local target, YerelUzak.Fazlalar first
            // lists target items missing in the source into extraFiles.
            this.uzakListe.Clear();
            taranan = 0;
            if (u is YerelUzak y) y.Fazlalar(kaynak, this.extraFiles);
            return UzakSay(kaynak, "", u, token);
        }

        /// <summary>
        /// Walks the source depth-first, files before subfolders, building slash-separated relative
        /// paths such as "alt/a.txt" for the target, and returns how many files were queued.
        /// </summary>
        private int UzakSay(string kaynakKlasor, string goreli, IUzak u, CancellationToken token)
        {
            int adet = 0;
            foreach (string f in Directory.GetFiles(kaynakKlasor))
            {
                token.ThrowIfCancellationRequested();
                string ad = Path.GetFileName(f);
                if (Atlanacak(ad))
                    continue;
                string unix = goreli.Length == 0 ? ad : goreli + "/" + ad;
                FileInfo kk = new FileInfo(f);
                this.taranan++;
                this.SayimDurumu(goreli);
                long boy;
                DateTime zam;
                // u.Var reports whether the target file exists, with its size and time; a size of
                // -2 or a time of DateTime.MinValue turns off that comparison.
                bool var = u.Var(unix, out boy, out zam);
                bool boyut = var && boy != -2L && boy != kk.Length;
                bool zaman = false;
                // With ZamanKorunur any difference over 2 s counts; otherwise only a source newer
                // by more than 2 s does. For example, a target 3 s older than the source is queued
                // in both modes, but a target 30 s newer is queued only with ZamanKorunur.
                if (var && zam != DateTime.MinValue)
                    zaman = u.ZamanKorunur ? Math.Abs((kk.LastWriteTimeUtc - zam).TotalSeconds) > 2.0 : kk.LastWriteTimeUtc > zam.AddSeconds(2.0);
                if (!var || boyut || zaman)
                {
                    this.uzakListe.Add(new KeyValuePair<string, string>(f, unix));
                    this.kopyaBoyutu += kk.Length;
                    // Only positive existing sizes are added, so a -2 or zero size does not reduce
                    // the space needed.
                    if (var && boy > 0L) this.uzerineYazilanBoyut += boy;
                    adet++;
                }
            }
            foreach (string d in Directory.GetDirectories(kaynakKlasor))
            {
                token.ThrowIfCancellationRequested();
                string ad = Path.GetFileName(d);
                if (Atlanacak(ad))
                    continue;
                adet += UzakSay(d, goreli.Length == 0 ? ad : goreli + "/" + ad, u, token);
            }
            return adet;
        }

        // Sayılan listeyi yükler; hata olursa her dosya üç kez denenir
        private void UzakYukle(IUzak u, CancellationToken token)
        {
            // Uploads each queued pair in order. After a failure it waits 2 s, then 4 s, between
            // the three attempts, and stops at once on cancellation. A file that fails all
            // attempts is logged and the loop moves on.
            foreach (KeyValuePair<string, string> it in this.uzakListe)
            {
                token.ThrowIfCancellationRequested();
                bool tamam = false;
                for (int deneme = 1; deneme <= 3; deneme++)
                {
                    try
                    {
                        this.currentCopyingFile = it.Value;
                        u.Yukle(it.Key, it.Value);
                        tamam = true;
                        lock (this.kopyalananlar)
                            this.kopyalananlar.Add(it.Value);
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (deneme >= 3)
                        {
                            lock (this.errorLog)
                                this.errorLog.Add("Dosya: " + it.Value + "\nYol: " + it.Key + "\nHata: " + ex.Message + " (3 deneme)");
                            break;
                        }
                        // Waiting on the token's handle ends early when cancellation is requested,
                        // and the next line then throws.
                        token.WaitHandle.WaitOne(2000 * deneme);
                        token.ThrowIfCancellationRequested();
                    }
                }
                // done is this outcome's counter after the increment plus the other counter. For
                // example, the 7th success with 2 failures gives 9, and out of 30 files the bar
                // shows 30%.
                int done = tamam ? Interlocked.Increment(ref this.copiedFiles) + this.failedFiles : Interlocked.Increment(ref this.failedFiles) + this.copiedFiles;
                int yuzde = this.totalFiles > 0 ? (int)((double)done / this.totalFiles * 100.0) : 100;
                // Invoke blocks the worker until the bar has been updated on the UI thread.
                this.Invoke(new MethodInvoker(() => this.UpdateProgress(yuzde)));
            }
        }

        // ==================== İş başlangıcı ve bitişi ====================

        private void IsBasla(string metin)
        {
            // Start of a zip or SQL phase: clears the shared lists and counters, creates the token
            // source and turns the button into a cancel button, as KopyalaAsync does for a copy.
            this.errorLog.Clear();
            this.extraFiles.Clear();
            this.kopyalananlar.Clear();
            this.copiedFiles = this.failedFiles = this.totalFiles = 0;
            this.kopyaBoyutu = 0L;
            this.uzerineYazilanBoyut = 0L;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.DugmeDurumu("⛔ İptal", Color.Firebrick);
            this.btnBrowseSource.Enabled = this.btnBrowseTarget.Enabled = false;
            this.lblStatus.ForeColor = Color.DarkBlue;
            this.lblStatus.Text = metin;
            this.lblCopied.Text = "";
            this.lblEta.Text = "";
            this.lblCurrentFile.Text = "";
            this.UpdateProgress(0);
        }

        /// <summary>
        /// End of a zip or SQL phase: disposes and clears the token source, resets the copy button
        /// and re-enables the target browse button.
        /// </summary>
        private void IsBitir()
        {
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Dispose();
                this.cancellationTokenSource = null;
            }
            this.DugmeDurumu(DugmeKopyala, Color.MediumSeaGreen);
            this.btnBrowseTarget.Enabled = true;
        }

        // Arka plandan durum ve ilerleme yazar (BeginInvoke ile)
        private void DurumYaz(string m, int yuzde)
        {
            // BeginInvoke posts without waiting, so the worker carries on; a yuzde of -1 updates
            // only the text.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                this.lblStatus.Text = m + (yuzde >= 0 ? "  %" + yuzde : "");
                if (yuzde >= 0) this.UpdateProgress(yuzde);
            }));
        }

        // ==================== Hedef saklama ====================

        // Hedefte bu işin önekleriyle başlayan eski dosyaları saklama ayarına göre siler
        private async Task<int> HedefSaklamaAsync(Job j, string hedef, ICollection<string> onekler)
        {
            // With no retention or no prefixes nothing is deleted. Otherwise it opens the target
            // with the job's credentials (false as the last Open argument), lists the names at its
            // root, asks Zip.EskiDosyalar which to delete, deletes them and returns the count.
            if (j.Saklama <= 0 || onekler.Count == 0)
                return 0;
            string kul = j.HKullanici;
            string sif = j.HSifre;
            bool sert = j.HSertYoksay;
            return await Task.Run(() =>
            {
                using IUzak u = Uzak.Open(hedef, kul, sif, sert, false);
                List<string> sil = Zip.EskiDosyalar(u.Adlar(""), onekler, j.Saklama, DateTime.Now);
                foreach (string ad in sil)
                    u.Sil(ad);
                return sil.Count;
            });
        }

        // Hedef sürücüde boş alan (-1: öğrenilemedi)
        private static long BosAlan(string klasor)
        {
            // The directory is passed with a trailing backslash, and the value used is the space
            // available to the current user; -1 when the call fails or throws.
            try { return GetDiskFreeSpaceEx(klasor.TrimEnd('\\') + "\\", out ulong bos, out _, out _) ? (long)bos : -1L; }
            catch { return -1L; }
        }

        /// <summary>
        /// Binary units with the culture's decimal separator; for example, 1572864 gives "1.5 MB"
        /// and 3000 gives "3 KB".
        /// </summary>
        private static string Boyut(long b)
        {
            if (b >= 1073741824L) return $"{b / 1073741824.0:F2} GB";
            if (b >= 1048576L) return $"{b / 1048576.0:F1} MB";
            if (b >= 1024L) return $"{b / 1024.0:F0} KB";
            return b + " bayt";
        }

        /// <summary>
        /// Result of KaynakIncele. An empty KopyaYolu means the source cannot be used; Renk starts
        /// green and is set to red or orange when there are problems.
        /// </summary>
        private sealed class KaynakSonuc
        {
            public string KopyaYolu = "";
            public string Bilgi = "";
            public Color Renk = Color.DarkGreen;
        }

        /// <summary>
        /// One log entry; KopyalaAsync and ZipKlasorCalistir skip writing it while Sonuc is empty.
        /// </summary>
        private sealed class Gunluk
        {
            public DateTime Baslangic;
            public string Kaynak = "";
            public string YazilanKaynak = "";
            public string Hedef = "";
            public string Sonuc = "";
        }
    }
}
