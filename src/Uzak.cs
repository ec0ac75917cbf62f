using System;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using Renci.SshNet.Sftp;

namespace KOPYALA
{
    /// <summary>FTP/FTPS/SFTP adreslerini veya yerel klasörleri açar.</summary>
    internal static class Uzak
    {
        /// <summary>Yarım kalan aktarımın geçici dosya eki.</summary>
        public const string GeciciUzanti = ".kopyala4.tmp";

        /// <summary>Adrese göre SFTP, FTP/FTPS veya yerel klasör erişimi döndürür.</summary>
        public static IUzak Open(string adres, string kullanici, string sifre, bool sertYoksay, bool tamDogrula = false)
        {
            // The scheme check ignores case, and the trimmed address keeps its original case.
            // Anything else, including empty, is a local folder. sertYoksay applies only to FTP
            // and tamDogrula only to local folders.
            var yol = (adres ?? "").Trim();
            var kucuk = yol.ToLowerInvariant();
            if (kucuk.StartsWith("sftp://")) return new SftpUzak(yol, kullanici, sifre);
            if (kucuk.StartsWith("ftp://") || kucuk.StartsWith("ftps://")) return new FtpUzak(yol, kullanici, sifre, sertYoksay);
            return new YerelUzak(yol, tamDogrula);
        }
    }
}
