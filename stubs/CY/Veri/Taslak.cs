// TASLAK: the signatures of CY.Veri that src/ calls; the engine helper replaces this file with the real code.
using CY.Arayuz;
namespace CY.Veri;

public static class Cevir
{
    public static string Metin(object? x) => throw new NotImplementedException();
    public static long Tam(object? x) => throw new NotImplementedException();
    public static decimal Ondalik(object? x) => throw new NotImplementedException();
    public static bool Bos(object? x) => throw new NotImplementedException();
    public static bool NullVeyaBos(object? x) => throw new NotImplementedException();
    public static bool SayisalMi(object? x) => throw new NotImplementedException();
    public static DateTime? Tarih(object? x) => throw new NotImplementedException();
}

public static class TextFormat
{
    public static string Bugun() => throw new NotImplementedException();
    public static string Simdi() => throw new NotImplementedException();
    public static string TarihBicim(object? deger) => throw new NotImplementedException();
    public static string TarihSaatBicim(object? deger) => throw new NotImplementedException();
    public static string TarihEkle(string tarih, int miktar, string birim = "day") => throw new NotImplementedException();
    public static int GunFarki(string a, string b) => throw new NotImplementedException();
    public static string SayiBicim(decimal deger, int basamak) => throw new NotImplementedException();
    public static string SayiKisa(object? deger) => throw new NotImplementedException();
    public static string ParaBicim(object? deger) => throw new NotImplementedException();
    public static string TrBuyuk(string metin) => throw new NotImplementedException();
    public static string TrKucuk(string metin) => throw new NotImplementedException();
    public static string AltMetin(string metin, int baslangic = 0, int maksUzunluk = int.MaxValue) => throw new NotImplementedException();
    public static string Kisalt(string metin, int uzunluk) => throw new NotImplementedException();
    public static string TelefonBicim(string telefon) => throw new NotImplementedException();
    public static string PhpTarih(string bicim) => throw new NotImplementedException();
    public static string GunAdi(int isoGun) => throw new NotImplementedException();
    public static int IsoGun(DateTime tarih) => throw new NotImplementedException();
}

/// <summary>Uygulama: veritabanı, kimlik, tanımlar ve sektörün kancaları.</summary>
public sealed class Uygulama
{
    public Uygulama(string klasor, OrderedDictionary<string, VarlikTanimi> varliklar, Davranis davranis) => throw new NotImplementedException();
    public string Klasor => throw new NotImplementedException();
    public Davranis Davranis => throw new NotImplementedException();
    public OrderedDictionary<string, VarlikTanimi> Varliklar => throw new NotImplementedException();
    public Veritabani Db => throw new NotImplementedException();
    public Kimlik Kimlik => throw new NotImplementedException();
    public VeriMotoru Motor => throw new NotImplementedException();
    /// <summary>Pencere açıkken Bildir'i gösterir; yoksa standart hataya yazılır.</summary>
    public event Action<string, string>? Bildirim;

    public long Kaydet(string tablo, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null) => throw new NotImplementedException();
    public void Sil(string tablo, long id) => throw new NotImplementedException();
    public Kayit? Bul(string tablo, long id) => throw new NotImplementedException();
    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sira = null, int? limit = null) => throw new NotImplementedException();
    public long Say(string tablo, Kosul? kosul = null) => throw new NotImplementedException();
    public List<Kayit> Kalemler(string tablo, long id) => throw new NotImplementedException();
    public object? Ayar(string anahtar, object? varsayilan = null) => throw new NotImplementedException();
    public void AyarYaz(string anahtar, object? deger) => throw new NotImplementedException();
    public void AyarOnbellegiTemizle() => throw new NotImplementedException();
    public object? SektorAyar(string anahtar, object? varsayilan = null) => throw new NotImplementedException();
    public long SektorAyarTam(string anahtar, long varsayilan) => throw new NotImplementedException();
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => throw new NotImplementedException();
    public void Bildir(string tur, string mesaj) => throw new NotImplementedException();
    public string DosyaYolu(string goreliYol) => throw new NotImplementedException();
    public string GorunumAdi(string tablo, long id) => throw new NotImplementedException();
    public string Goster(string tablo, string alan, object? deger) => throw new NotImplementedException();
    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol) => throw new NotImplementedException();
    public void Dogrula(bool kosul, string mesaj) => throw new NotImplementedException();
    public VarlikTanimi Varlik(string tablo) => throw new NotImplementedException();
}

/// <summary>SQLite bağlantısı; "?" parametreler, iç içe işlem (savepoint).</summary>
public sealed class Veritabani
{
    public Kayit? Satir(string sql, params object?[] args) => throw new NotImplementedException();
    public Kayit? Satir(string sql, IEnumerable<object?> args) => throw new NotImplementedException();
    public List<Kayit> Satirlar(string sql, params object?[] args) => throw new NotImplementedException();
    public List<Kayit> Satirlar(string sql, IEnumerable<object?> args) => throw new NotImplementedException();
    public object? Deger(string sql, params object?[] args) => throw new NotImplementedException();
    public object? Deger(string sql, IEnumerable<object?> args) => throw new NotImplementedException();
    public long DegerTam(string sql, params object?[] args) => throw new NotImplementedException();
    public long DegerTam(string sql, IEnumerable<object?> args) => throw new NotImplementedException();
    public string? DegerMetin(string sql, params object?[] args) => throw new NotImplementedException();
    public decimal DegerOndalik(string sql, params object?[] args) => throw new NotImplementedException();
    public List<object?> Kolon(string sql, params object?[] args) => throw new NotImplementedException();
    public List<long> KolonTam(string sql, params object?[] args) => throw new NotImplementedException();
    public int Sorgu(string sql, params object?[] args) => throw new NotImplementedException();
    public long Ekle(string tablo, IDictionary<string, object?> veri) => throw new NotImplementedException();
    public void Guncelle(string tablo, IDictionary<string, object?> veri, long id) => throw new NotImplementedException();
    public void Islem(Action islem) => throw new NotImplementedException();
}

/// <summary>Oturum ve yetki. Kullanici null ise sistem (her yetki).</summary>
public sealed class Kimlik
{
    public Kayit? Kullanici => throw new NotImplementedException();
    public long? KullaniciId => throw new NotImplementedException();
    public string? Rol => throw new NotImplementedException();
    public bool Yonetici => throw new NotImplementedException();
    public bool Izin(string tablo, string islem) => throw new NotImplementedException();
    public void OturumAc(long kullaniciId) => throw new NotImplementedException();
    public void OturumAc(Kayit kullanici) => throw new NotImplementedException();
    /// <summary>E-posta ve parola doğruysa oturumu açar.</summary>
    public bool Giris(string eposta, string sifre) => throw new NotImplementedException();
    public void OturumKapat() => throw new NotImplementedException();
}

public sealed class ListeIstegi
{
    public Kosul? Kosul { get; set; }
    public string? Sira { get; set; }
    /// <summary>0: sınırsız.</summary>
    public int Adet { get; set; } = 100;
}

public sealed class ListeSonucu
{
    public List<Kayit> Kayitlar { get; init; } = [];
}

/// <summary>Liste ekranının sorgusu: tablonun ListeKosul'u ve sanal alanlar eklenir.</summary>
public sealed class VeriMotoru
{
    public ListeSonucu ListeSorgula(string tablo, ListeIstegi istek) => throw new NotImplementedException();
}

/// <summary>Tekrarlanabilir (tohumlu) rastgele tanıtım değerleri.</summary>
public static class Demo
{
    public static string Telefon() => throw new NotImplementedException();
    public static string Tckn() => throw new NotImplementedException();
    public static string Vkn() => throw new NotImplementedException();
    public static string Plaka(string ilKodu) => throw new NotImplementedException();
    public static long Sayi(int min, int maks) => throw new NotImplementedException();
}
