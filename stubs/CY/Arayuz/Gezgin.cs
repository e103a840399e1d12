// Stand-in for the shared shell CY (CY.Arayuz): navigation and record notices. Each call goes to the open
// window (IPencere); without a window (tests, the test command) navigation does nothing.
using System.Diagnostics;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Gezgin çağrılarını karşılayan pencere.</summary>
public interface IPencere
{
    void Sayfa(string ad, Dictionary<string, object?> parametreler);
    void Rapor(string ad, Dictionary<string, object?> parametreler);
    void Liste(string tablo, Kosul? filtre);
    void Ac(string tablo, long id);
    bool Duzenle(string tablo, long id);
    void YeniKayit(string tablo, IDictionary<string, object?> varsayilanlar);
    /// <summary>Açık görünümü tazeler (KayitIslemleri.Duyur).</summary>
    void Yenile();
}

/// <summary>Sayfa, rapor, liste ve kayıt ekranlarına geçiş.</summary>
public static class Gezgin
{
    /// <summary>Açık uygulama (Baslat.Hazirla atar).</summary>
    public static Uygulama? Uygulama { get; set; }
    /// <summary>Açık pencere; yoksa null.</summary>
    public static IPencere? Pencere { get; set; }

    /// <summary>Anonim nesne ya da sözlük parametreleri ad → değer sözlüğüne çevirir.</summary>
    public static Dictionary<string, object?> Parametreler(object? parametreler)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (parametreler is not null)
            foreach (var p in parametreler.GetType().GetProperties())
                d[p.Name] = p.GetValue(parametreler);
        return d;
    }

    public static void Sayfa(string ad, object? parametreler = null) => Pencere?.Sayfa(ad, Parametreler(parametreler));
    public static void Rapor(string ad, object? parametreler = null) => Pencere?.Rapor(ad, Parametreler(parametreler));
    public static void Liste(string tablo, object? filtre = null)
    {
        Kosul? k = null;
        if (filtre is not null) { k = new Kosul(); foreach (var (ad, deger) in Parametreler(filtre)) k[ad] = deger; }
        Pencere?.Liste(tablo, k);
    }
    public static void Ac(string tablo, long id) => Pencere?.Ac(tablo, id);
    public static bool Duzenle(string tablo, long id) => Pencere?.Duzenle(tablo, id) ?? false;
    public static void YeniKayit(string tablo, IDictionary<string, object?> varsayilanlar) => Pencere?.YeniKayit(tablo, varsayilanlar);
    /// <summary>Kaydın belgesini yazar; pencere açıksa açar (BelgeServisi.Yaz).</summary>
    public static void Yazdir(string tablo, long id, string belge) { if (Uygulama is { } app) BelgeServisi.Yaz(app, tablo, id, belge); }
}

/// <summary>Kayıt değişikliği duyurusu ve hata gösteren işlem çalıştırıcı.</summary>
public static class KayitIslemleri
{
    /// <summary>Bir kayıt değişti: açık görünüm tazelenir.</summary>
    public static void Duyur(string tablo, long id = 0) => Gezgin.Pencere?.Yenile();

    /// <summary>İşlemi çalıştırır; Hata iletisini gösterip false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (Hata e) { app.Bildir("hata", e.Message); return false; }
    }
}

/// <summary>Bağlantıları (https, tel:, mailto:) sistemle açar.</summary>
public static class Ileti
{
    public static void Baglanti(string adres)
    {
        try { Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true }); }
        catch (Exception e) { Gezgin.Uygulama?.Bildir("hata", "Bağlantı açılamadı: " + e.Message); }
    }
}

/// <summary>Sayfa ya da raporun parametreleri ve yenileme.</summary>
public sealed class SayfaBaglami
{
    readonly Action? _yenile;

    public SayfaBaglami(Dictionary<string, object?> parametreler, Action? yenile = null)
    {
        Parametreler = parametreler;
        _yenile = yenile;
    }

    public Dictionary<string, object?> Parametreler { get; }
    /// <summary>Kayıttan açıldığında kaydın id'si ("id" parametresi).</summary>
    public long? Id => Cevir.Bos(Al("id")) ? null : Cevir.Tam(Al("id"));
    public object? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var v) ? v : null;
    /// <summary>Sayfayı güncel parametrelerle yeniden çizer.</summary>
    public void Yenile() => _yenile?.Invoke();
}
