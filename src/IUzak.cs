using System;
using System.Collections.Generic;

namespace KOPYALA
{
    /// <summary>Kopyalama hedefi: yerel klasör, FTP/FTPS veya SFTP (Uzak.Open verir). Yollar hedef köküne göreli, "/" ayraçlı.</summary>
    internal interface IUzak : IDisposable
    {
        /// <summary>Hedef, yüklenen dosyanın değişme zamanını kaynağınkiyle aynı tutar mı.</summary>
        bool ZamanKorunur { get; }
        /// <summary>Dosya hedefte var mı; varsa boyutu ve değişme zamanı (UTC).</summary>
        bool Var(string goreli, out long boyut, out DateTime degismeUtc);
        void KlasorAc(string goreliKlasor);
        /// <summary>Yerel dosyayı geçici adla yükler, sonra asıl ada çevirir.</summary>
        void Yukle(string yerelDosya, string goreli);
        /// <summary>Klasördeki dosya adları (alt klasörler hariç).</summary>
        List<string> Adlar(string goreliKlasor);
        void Sil(string goreli);
        /// <summary>Bağlantıyı ve yetkiyi sınar; erişilemezse hata fırlatır.</summary>
        void Dene();
    }
}
