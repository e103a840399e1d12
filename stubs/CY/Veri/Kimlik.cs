// Stand-in for the shared shell CY (CY.Veri): sign-in and rights. Users live in sistem_kullanici with a salted password hash; no user means the system, with every right.
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Oturum ve yetki. Kullanici null ise sistem (her yetki).</summary>
public sealed class Kimlik
{
    const int Tur = 100_000;
    readonly Uygulama _app;

    internal Kimlik(Uygulama app) => _app = app;

    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    public bool Yonetici => Rol == "yonetici";

    /// <summary>Yazma (islem "yaz") tanımlardaki yazan rollere açık; yönetici ve sistem her zaman yazar.</summary>
    public bool Izin(string tablo, string islem)
        => Kullanici is null || Yonetici || (Rol is { } r && _app.Varlik(tablo).Yazanlar.Contains(r));

    public void OturumAc(long kullaniciId)
        => OturumAc(_app.Bul("sistem_kullanici", kullaniciId) ?? throw new Hata("Kullanıcı bulunamadı."));

    public void OturumAc(Kayit kullanici)
    {
        Kullanici = kullanici.Kopya();
        Kullanici.Remove("sifre");
    }

    /// <summary>E-posta ve parola doğruysa oturumu açar.</summary>
    public bool Giris(string eposta, string sifre)
    {
        var k = _app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE lower(`eposta`) = lower(?) AND `aktif` = 1", eposta.Trim());
        if (k is null || !SifreDogru(sifre, k.Metin("sifre"))) return false;
        OturumAc(k);
        return true;
    }

    public void OturumKapat() => Kullanici = null;

    /// <summary>"pbkdf2$tur$tuz$özet" biçiminde tuzlu özet.</summary>
    internal static string SifreOzeti(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    static bool SifreDogru(string sifre, string kayitli)
    {
        var p = kayitli.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var tur)) return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), tur, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[3]));
    }
}
