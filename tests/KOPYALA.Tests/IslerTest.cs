/*
 * Runs each job end to end: a test writes one job as the only settings line, starts the built
 * program through Uygulama, and then checks the month's journal, the files in the target and the
 * visible window names. Most tests call Calistir, which waits for the program to close by itself.
 * Interactive tests poll window names instead and send keys or clicks to windows found by name. T
 * gives every prepared file the same write time, so size and time comparisons come out the same on
 * every run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace KOPYALA.Tests
{
    /// <summary>The jobs of shared/JOBS.md, each run through the built KOPYALA.exe.</summary>
    public class IslerTest
    {
        /// <summary>
        /// Root folder where the FTP servers keep their files. The FTP test joins it with the
        /// server's folder name ("ftp" or "ftps") and reads the uploaded files straight from disk.
        /// When the variable is unset it is empty, so the combined path becomes relative.
        /// </summary>
        private static readonly string TestDizin = Environment.GetEnvironmentVariable("KOPYALA_TEST_DIZIN") ?? "";
        /// <summary>
        /// A fixed UTC write time. Tests offset it by a few seconds to place a target file just
        /// newer or clearly older than its source.
        /// </summary>
        private static readonly DateTime T = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Keeps only the journal lines that begin with two spaces and "+ ", cuts that
        /// four-character marker and sorts the names ordinally, so the result matches a fixed array
        /// whatever order the copy ran in. For example, "  + alt/ic.txt" becomes "alt/ic.txt".
        /// </summary>
        private static List<string> Kopyalananlar(string gunluk)
        {
            return gunluk.Split('\n').Where(s => s.StartsWith("  + ")).Select(s => s.Substring(4).Trim()).OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The first start removes INCI_GUNCELLEME so the update check runs, and points its channel
        /// at a folder this test never creates; the main window must still show all four buttons. A
        /// plain second start must raise a window named exactly "KOPYALA"; Return on it ends that
        /// second process and leaves the first one running. A start with --bekle and the first
        /// process's id must raise no such window and must stay alive, even after the first process
        /// is killed.
        /// </summary>
        [Fact]
        public void Baslangic_IkinciBaslatmaUyarirBekleEskisiniBekler()
        {
            using (var u = new Uygulama())
            {
                u.Is(new Job { Kaynak = u.Yol("kaynak") });
                var ortam = new Dictionary<string, string> { { "INCI_GUNCELLEME", null }, { "INCI_GUNCELLEME_ADRES", u.Yol("kanal") } };
                var ilk = u.Baslat(ortam: ortam);
                Uygulama.PencereBekle("📂 KOPYALA - Dosya Kopyalayıcı");
                var pencereler = Uygulama.Pencereler();
                Assert.Contains("▶ Kopyala", pencereler);
                Assert.Contains("📒 Günlük", pencereler);
                Assert.Contains("⟳ Güncelleme", pencereler);
                Assert.Contains("Kaynak Seç", pencereler);

                var ikinci = u.Baslat();
                // Splitting on newlines and matching a whole line tells this window apart from the
                // main window, whose longer title also contains "KOPYALA".
                Uygulama.Bekle(() => Uygulama.Pencereler().Split('\n').Contains("KOPYALA"), 20, "KOPYALA zaten açık");
                // The name is a regular expression for xdotool, so the anchors send the key only
                // to the window named exactly "KOPYALA".
                Uygulama.Tus("^KOPYALA$", "Return");
                Assert.True(ikinci.WaitForExit(10000));
                Assert.False(ilk.HasExited);

                var ucuncu = u.Baslat("--bekle " + ilk.Id);
                Thread.Sleep(3000);
                Assert.False(ucuncu.HasExited);
                // The leading "\n" lets a first line that reads just "KOPYALA" match the
                // whole-line pattern too.
                Assert.DoesNotContain("\nKOPYALA\n", "\n" + Uygulama.Pencereler());
                ilk.Kill();
                Uygulama.PencereBekle("▶ Kopyala");
                Thread.Sleep(1000);
                Assert.False(ucuncu.HasExited);
                Assert.DoesNotContain("\nKOPYALA\n", "\n" + Uygulama.Pencereler());
            }
        }

        /// <summary>
        /// Text typed into the main window's source box is checked live. An existing local folder
        /// shows the local label with ✅, a missing folder is named in the error, and a UNC path
        /// shows the host along with ping and file-sharing hints.
        /// </summary>
        [Fact]
        public void KaynakDenetimi_YerelVarYokVeAgYolu()
        {
            using (var u = new Uygulama())
            {
                Directory.CreateDirectory(u.Yol("kaynak"));
                u.Baslat();
                Uygulama.PencereBekle("▶ Kopyala");
                const string ana = "KOPYALA - Dosya";
                Uygulama.Yaz(ana, u.Yol("kaynak"));
                Uygulama.PencereBekle("💻 Yerel klasör");
                Assert.Contains("✅", Uygulama.Pencereler());

                // Ninety BackSpace presses clear the previous path, so each typed path has to stay
                // under 90 characters for the next text to stand alone.
                Uygulama.Tus(ana, "--repeat 90 BackSpace");
                Uygulama.Yaz(ana, u.Yol("yok"));
                Uygulama.PencereBekle("❌ Klasör bulunamadı: " + u.Yol("yok"));

                Uygulama.Tus(ana, "--repeat 90 BackSpace");
                // The verbatim string keeps the backslashes, so xdotool types them exactly as
                // written.
                Uygulama.Yaz(ana, @"\\127.0.0.1\paylasim\klasor");
                Uygulama.PencereBekle("→ 127.0.0.1");
                var pencereler = Uygulama.Pencereler();
                Assert.Contains("ping", pencereler);
                Assert.Contains("dosya paylaşımı", pencereler);
            }
        }
        [Fact]
        public void YerelKopya_YalnizYeniVeDegisenlerFazlalarKalir()
        {
            using (var u = new Uygulama())
            {
                // Trace of the cases. ayni has the same 4-byte size and time, so it is skipped and
                // keeps "AYNI". saat1 has the same size and a target 1 s newer, so it is also
                // skipped. saat5's target is 5 s older, so it is copied. degisti is 11 bytes
                // against 4, so it is copied. yeni is missing from the target, so it is copied.
                // The .kopyala4.tmp file and the LBSLOAD folder are never copied, and fazla.txt
                // stays in the target.
                u.Dosya("kaynak/yeni.txt", "yeni", T);
                u.Dosya("kaynak/alt/ic.txt", "ic", T);
                u.Dosya("kaynak/ayni.txt", "ayni", T);
                u.Dosya("hedef/ayni.txt", "AYNI", T);
                u.Dosya("kaynak/saat1.txt", "saat", T);
                u.Dosya("hedef/saat1.txt", "SAAT", T.AddSeconds(1));
                u.Dosya("kaynak/saat5.txt", "saat", T);
                u.Dosya("hedef/saat5.txt", "SAAT", T.AddSeconds(-5));
                u.Dosya("kaynak/degisti.txt", "uzun icerik", T);
                u.Dosya("hedef/degisti.txt", "kisa", T);
                u.Dosya("kaynak/yarim.kopyala4.tmp", "atla", T);
                u.Dosya("kaynak/LBSLOAD/x.txt", "atla", T);
                u.Dosya("hedef/fazla.txt", "fazla", T);
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = u.Yol("hedef") });

                u.Calistir();

                var gunluk = u.Gunluk();
                Assert.Contains("Sonuç  : Tamamlandı", gunluk);
                // Only fazla.txt has no source file, so the count of extra files is 1.
                Assert.Contains("Hedefte fazla 1", gunluk);
                Assert.Equal(new[] { "alt/ic.txt", "degisti.txt", "saat5.txt", "yeni.txt" }, Kopyalananlar(gunluk));
                Assert.Equal("ic", File.ReadAllText(u.Yol("hedef/alt/ic.txt")));
                Assert.Equal("uzun icerik", File.ReadAllText(u.Yol("hedef/degisti.txt")));
                Assert.Equal("AYNI", File.ReadAllText(u.Yol("hedef/ayni.txt")));
                // The copied file keeps its source's write time.
                Assert.Equal(T, File.GetLastWriteTimeUtc(u.Yol("hedef/yeni.txt")));
                Assert.True(File.Exists(u.Yol("hedef/fazla.txt")));
                Assert.False(Directory.Exists(u.Yol("hedef/LBSLOAD")));
                Assert.Empty(Directory.GetFiles(u.Yol("hedef"), "*.kopyala4.tmp", SearchOption.AllDirectories));

                // A root target keeps its separator, so the file lands in the root itself.
                var kokDosya = "/" + Path.GetFileName(u.Dizin) + ".txt";
                // The file name is taken from the unique test folder, so it cannot clash with
                // anything already in the root. The finally block removes it even when the
                // assertion fails.
                u.Dosya("kok/" + Path.GetFileName(kokDosya), "kok");
                u.Is(new Job { Kaynak = u.Yol("kok"), Hedef = "/" });
                try
                {
                    u.Calistir();
                    Assert.Equal("kok", File.ReadAllText(kokDosya));
                }
                finally { File.Delete(kokDosya); }
            }
        }

        /// <summary>
        /// A folder named engel.txt in the target makes copying that file fail. The run must still
        /// copy iyi.txt, log three attempts, end "(hatalarla)", leave a KopyalamaHatalari_*.txt
        /// report in the process's TMPDIR, and keep its window open.
        /// </summary>
        [Fact]
        public void YerelKopya_YazilamayanDosyaUcDenemeRaporVePencereAcikKalir()
        {
            using (var u = new Uygulama())
            {
                u.Dosya("kaynak/iyi.txt", "iyi");
                u.Dosya("kaynak/engel.txt", "engel");
                Directory.CreateDirectory(u.Yol("hedef/engel.txt"));
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = u.Yol("hedef") });

                var p = u.Baslat();
                // Calistir cannot be used here because this run must not close, so the test polls
                // the journal until the result line appears.
                Uygulama.Bekle(() => u.Gunluk().Contains("Sonuç"), 40, "the journal entry");
                var gunluk = u.Gunluk();
                Assert.Contains("Sonuç  : Tamamlandı (hatalarla)", gunluk);
                Assert.Contains("Dosya: engel.txt", gunluk);
                Assert.Contains("(3 deneme)", gunluk);
                Assert.Equal("iyi", File.ReadAllText(u.Yol("hedef/iyi.txt")));
                var rapor = Directory.GetFiles(u.GeciciDizin, "KopyalamaHatalari_*.txt").Single();
                Assert.Contains("engel.txt", File.ReadAllText(rapor));
                // The process must still be running after 7 seconds, so a run with errors does not
                // close by itself.
                Thread.Sleep(7000);
                Assert.False(p.HasExited);
            }
        }

        /// <summary>
        /// Two servers are used: plain FTP with no login, and FTPS with a user name and password.
        /// The target path holds the unique folder name and a subfolder, so the remote folders must
        /// be created. A second run must find nothing to copy.
        /// </summary>
        [Theory]
        [InlineData("ftp://127.0.0.1:2121", "ftp", "", "")]
        [InlineData("ftps://localhost:2990", "ftps", "kul", "sif")]
        public void FtpKopya_KlasorlerAcilirIkinciCalismaGuncel(string sunucu, string kok, string kullanici, string sifre)
        {
            using (var u = new Uygulama())
            {
                var ad = Path.GetFileName(u.Dizin);
                u.Dosya("kaynak/a.txt", "a", T);
                u.Dosya("kaynak/alt/b.txt", "bb", T);
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = sunucu + "/" + ad + "/yedek", HKullanici = kullanici, HSifre = sifre });

                u.Calistir();
                Assert.Contains("Sonuç  : Tamamlandı", u.Gunluk());
                var hedef = Path.Combine(TestDizin, kok, ad, "yedek");
                Assert.Equal("a", File.ReadAllText(Path.Combine(hedef, "a.txt")));
                Assert.Equal("bb", File.ReadAllText(Path.Combine(hedef, "alt", "b.txt")));
                Assert.Empty(Directory.GetFiles(hedef, "*.kopyala4.tmp", SearchOption.AllDirectories));

                u.Calistir();
                Assert.Contains("Sonuç  : Güncel (kopyalanacak dosya yok)", u.Gunluk());
            }
        }

        /// <summary>
        /// The first SFTP run stores the server's ed25519 key in sunucu-anahtarlari.txt, copies the
        /// tree and keeps the source write time. A second run finds nothing new. Replacing the
        /// stored key makes the next start refuse the server.
        /// </summary>
        [Fact]
        public void SftpKopya_AnahtarOgrenilirZamanKorunurDegisenAnahtarReddedilir()
        {
            using (var u = new Uygulama())
            {
                var ad = "h" + Path.GetFileName(u.Dizin);
                u.Dosya("kaynak/a.txt", "a", T);
                u.Dosya("kaynak/alt/b.txt", "bb", T);
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = "sftp://127.0.0.1:2222/home/kopyalatest/" + ad, HKullanici = "kopyalatest", HSifre = Environment.GetEnvironmentVariable("KOPYALA_TEST_SFTP_SIFRE") });

                u.Calistir();
                Assert.Contains("Sonuç  : Tamamlandı", u.Gunluk());
                var hedef = Path.Combine("/home/kopyalatest", ad);
                Assert.Equal("bb", File.ReadAllText(Path.Combine(hedef, "alt", "b.txt")));
                Assert.Equal(T, File.GetLastWriteTimeUtc(Path.Combine(hedef, "a.txt")));
                var anahtarlar = Path.Combine(u.AyarDizin, "sunucu-anahtarlari.txt");
                // The BOM is trimmed because the key file may begin with one.
                Assert.StartsWith("127.0.0.1:2222=ssh-ed25519 ", File.ReadAllText(anahtarlar).TrimStart('\uFEFF'));

                u.Calistir();
                Assert.Contains("Sonuç  : Güncel (kopyalanacak dosya yok)", u.Gunluk());

                // Overwrites the stored entry with a different key for the same host and port.
                File.WriteAllText(anahtarlar, "127.0.0.1:2222=ssh-ed25519 AAAAAAAAAAAAAAAAAAAAAA==\n");
                u.Baslat();
                Uygulama.Bekle(() => u.Gunluk().Contains("anahtarı değişmiş"), 30, "the refused key in the journal");

                // A key file that can't be read (here held locked) refuses the server as well.
                Environment.SetEnvironmentVariable("KOPYALA_AYARDIZIN", u.AyarDizin);
                // Setting KOPYALA_AYARDIZIN inside this test process makes Uzak.Open read the same
                // key file. The finally block clears it so tests that run later in the same
                // process are not affected.
                try
                {
                    // FileShare.None keeps the key file locked for the whole block, so any other
                    // attempt to open it fails while Dene runs.
                    using (new FileStream(anahtarlar, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    using (var uzak = Uzak.Open("sftp://127.0.0.1:2222/home/kopyalatest/" + ad, "kopyalatest", Environment.GetEnvironmentVariable("KOPYALA_TEST_SFTP_SIFRE"), false))
                        Assert.Contains("okunamadı", Assert.ThrowsAny<Exception>(() => uzak.Dene()).Message);
                }
                finally { Environment.SetEnvironmentVariable("KOPYALA_AYARDIZIN", null); }
            }
        }

        /// <summary>
        /// A job with a target runs automatically when the program starts and shows a countdown to
        /// closing. Clicking "Açık Kalsın" must bring the main window back within 5 s and keep the
        /// process alive.
        /// </summary>
        [Fact]
        public void OtomatikCalisma_AcikKalsinPencereyiTutar()
        {
            using (var u = new Uygulama())
            {
                u.Dosya("kaynak/a.txt", "a");
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = u.Yol("hedef") });
                var p = u.Baslat();
                Uygulama.PencereBekle("✋ Açık Kalsın");
                Assert.Contains("saniye sonra kapanacak", Uygulama.Pencereler());
                // Tikla takes a regular expression, so "Kals" finds the button without typing its
                // non-ASCII letters.
                Uygulama.Tikla("Kals");
                Uygulama.PencereBekle("▶ Kopyala", 5);
                Thread.Sleep(7000);
                Assert.False(p.HasExited);
                Assert.Equal("a", File.ReadAllText(u.Yol("hedef/a.txt")));
            }
        }
        [Fact]
        public void ZipIsi_CiltlerYuklenirEskiZipSilinir()
        {
            using (var u = new Uygulama())
            {
                // Seed 1 makes the data repeatable. Each 1,300,000-byte file is larger than a 1
                // MiB part (1,048,576 bytes) even before compression, so the two files end up in
                // two parts, _001 and _002.
                var rastgele = new Random(1);
                var b1 = new byte[1300000];
                var b2 = new byte[1300000];
                rastgele.NextBytes(b1);
                rastgele.NextBytes(b2);
                // Dosya is called with empty text only to create the parent folder; the bytes are
                // written over it on the next line.
                u.Dosya("kaynak/b1.bin", "");
                File.WriteAllBytes(u.Yol("kaynak/b1.bin"), b1);
                u.Dosya("kaynak/alt/b2.bin", "");
                File.WriteAllBytes(u.Yol("kaynak/alt/b2.bin"), b2);
                // This name carries the job's "kaynak_" prefix and a timestamp three days old,
                // which is past the one-day Saklama, so the run must delete it. The "baska_" zip
                // has another prefix and must stay.
                var eski = "kaynak_" + DateTime.Now.AddDays(-3).ToString("yyyyMMdd_HHmmss") + "_001.zip";
                u.Dosya("hedef/" + eski, "eski");
                u.Dosya("hedef/baska_20200101_000000.zip", "baska");
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = u.Yol("hedef"), Zip = true, CiltMB = 1, Dogrula = true, Saklama = 1 });

                u.Calistir();

                var ciltler = Directory.GetFiles(u.Yol("hedef"), "kaynak_*.zip").OrderBy(f => f, StringComparer.Ordinal).ToList();
                Assert.Equal(2, ciltler.Count);
                Assert.EndsWith("_001.zip", ciltler[0]);
                Assert.EndsWith("_002.zip", ciltler[1]);
                var icerik = new Dictionary<string, long>();
                foreach (var c in ciltler)
                    using (var z = new ZipFile(c))
                        foreach (ZipEntry e in z) icerik[e.Name] = e.Size;
                Assert.Equal(new Dictionary<string, long> { { "b1.bin", 1300000 }, { "alt/b2.bin", 1300000 } }, icerik);
                Assert.False(File.Exists(u.Yol("hedef/" + eski)));
                Assert.True(File.Exists(u.Yol("hedef/baska_20200101_000000.zip")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(u.AyarDizin, "Gecici")));
                Assert.Contains("Sonuç  : Tamamlandı", u.Gunluk());
                // The job is read back from the settings file's second line with the
                // four-character "Is2=" removed. After its first 12 characters, Sonuc must begin
                // "Zip 2 cilt".
                Assert.StartsWith("Zip 2 cilt", Job.Parse(File.ReadAllLines(u.Ini)[1].Substring(4)).Sonuc.Substring(12));
            }
        }

        /// <summary>
        /// The job's only slot is 00:00 and it last ran yesterday, so today's slot has passed since
        /// then and the job is due. Under --gizli there must be no main window and no copy within
        /// the first 5 s. The scheduled run must then finish within 40 s, and the process must stay
        /// alive.
        /// </summary>
        [Fact]
        public void Zamanlama_GizliBaslatmadaSaatiGecenIsCalisir()
        {
            using (var u = new Uygulama())
            {
                u.Dosya("kaynak/a.txt", "a");
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = u.Yol("hedef"), Saatler = "00:00", LastRun = DateTime.Today.AddDays(-1) });
                var p = u.Baslat("--gizli");
                Thread.Sleep(5000);
                Assert.DoesNotContain("Dosya Kopyalay", Uygulama.Pencereler());
                Assert.False(File.Exists(u.Yol("hedef/a.txt")));
                Uygulama.Bekle(() => u.Gunluk().Contains("Sonuç  : Tamamlandı"), 40, "the scheduled run");
                Assert.Equal("a", File.ReadAllText(u.Yol("hedef/a.txt")));
                Assert.False(p.HasExited);
            }
        }

        /// <summary>
        /// Journal files are named yyyy-MM.txt under Gunluk. When this month's file does not exist
        /// yet, clicking Günlük opens the folder, and the captured output must list the
        /// 13-month-old file. After two runs, the 13-month-old file is gone, the 11-month-old file
        /// is still there, and this month's file holds two "==== " entries. A second click then
        /// opens that file.
        /// </summary>
        [Fact]
        public void Gunluk_AyinDosyasiAcilirOnIkiAyEskisiSilinir()
        {
            using (var u = new Uygulama())
            {
                var gunlukDizin = Path.Combine(u.AyarDizin, "Gunluk");
                var eski = Path.Combine(gunlukDizin, DateTime.Now.AddMonths(-13).ToString("yyyy-MM") + ".txt");
                var yakin = Path.Combine(gunlukDizin, DateTime.Now.AddMonths(-11).ToString("yyyy-MM") + ".txt");
                u.Dosya(eski, "eski");
                u.Dosya(yakin, "yakin");
                u.Is(new Job { Kaynak = u.Yol("kaynak") });
                u.Baslat();
                Uygulama.PencereBekle("▶ Kopyala");
                Uygulama.Tikla("G.*nl.*k$");
                Uygulama.Bekle(() => u.Cikti.ToString().Contains(Path.GetFileName(eski)), 10, "Explorer's listing");
                // Ends the first instance so the next runs do not meet the already-running window.
                u.Kapat();

                u.Dosya("kaynak/a.txt", "a");
                u.Is(new Job { Kaynak = u.Yol("kaynak"), Hedef = u.Yol("hedef") });
                u.Calistir();
                u.Calistir();
                Assert.False(File.Exists(eski));
                Assert.True(File.Exists(yakin));
                Assert.Equal(2, u.Gunluk().Split('\n').Count(s => s.StartsWith("==== ")));

                // A job without Hedef is not due, so the program stays on its main window instead
                // of running.
                u.Is(new Job { Kaynak = u.Yol("kaynak") });
                u.Baslat();
                Uygulama.PencereBekle("▶ Kopyala");
                Uygulama.Tikla("G.*nl.*k$");
                Uygulama.Bekle(() => u.Cikti.ToString().Contains("Güncel (kopyalanacak dosya yok)"), 10, "Notepad's text");
            }
        }

        /// <summary>
        /// The built output is copied to a fresh folder so the update replaces only that copy. The
        /// test starts it with the update check on and the channel taken from KOPYALA_TEST_KANAL.
        /// After confirming the update, the program must come back as version 99.0.0.0. Its exe
        /// must then hash the same as the channel's, with no ".eski" file left behind.
        /// </summary>
        [Fact]
        public void Guncelleme_KanaldakiYeniSurumIndirilirDegistirilirBaslatilir()
        {
            using (var u = new Uygulama())
            {
                var kanal = Environment.GetEnvironmentVariable("KOPYALA_TEST_KANAL");
                var uygulama = Directory.CreateDirectory(u.Yol("uygulama")).FullName;
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Uygulama.Exe)))
                    File.Copy(f, Path.Combine(uygulama, Path.GetFileName(f)));
                var exe = Path.Combine(uygulama, "KOPYALA.exe");
                u.Baslat(exe: exe, ortam: new Dictionary<string, string> { { "INCI_GUNCELLEME", null }, { "INCI_GUNCELLEME_ADRES", kanal } });
                Uygulama.PencereBekle("⟳ Yeni sürüm ●", 30);
                Uygulama.Tikla("Yeni s");
                Uygulama.PencereBekle("KOPYALA - Güncelleme");
                Uygulama.Tus("KOPYALA - G", "Return");
                Uygulama.PencereBekle("Sürüm 99.0.0.0", 40);
                using (var sha = SHA256.Create())
                    Assert.Equal(sha.ComputeHash(File.ReadAllBytes(Path.Combine(kanal, "KOPYALA", "KOPYALA.exe"))), sha.ComputeHash(File.ReadAllBytes(exe)));
                Assert.False(File.Exists(exe + ".eski"));
                Assert.DoesNotContain("Sürüm 1.0.0.0", Uygulama.Pencereler());
            }
        }

        [Fact]
        public void Ayarlar_EskiIsSatiriOkunurIs2OlarakYazilirBaslatKalir()
        {
            using (var u = new Uygulama())
            {
                u.Dosya("kaynak/a.txt", "a");
                // An older "Is=" line with pipe-separated fields. The assertions below read its
                // first three fields back as Kaynak, Hedef and Saatler.
                File.WriteAllLines(u.Ini, new[] { "Baslat=1", "Is=" + u.Yol("kaynak") + "|" + u.Yol("hedef") + "|08:30|20260101000000|eski" });

                u.Calistir();

                Assert.Equal("a", File.ReadAllText(u.Yol("hedef/a.txt")));
                var satirlar = File.ReadAllLines(u.Ini);
                Assert.Contains("Baslat=1", satirlar);
                Assert.DoesNotContain(satirlar, s => s.StartsWith("Is="));
                var j = Job.Parse(satirlar.Single(s => s.StartsWith("Is2=")).Substring(4));
                Assert.Equal(u.Yol("kaynak"), j.Kaynak);
                Assert.Equal(u.Yol("hedef"), j.Hedef);
                Assert.Equal("08:30", j.Saatler);
                Assert.Equal(DateTime.Today, j.LastRun.Date);
                Assert.Contains("Tamamlandı", j.Sonuc);
            }
        }
    }
}
