// Stand-in for the shared shell CY (CY.Arayuz): the sector base class and the registry of its rules, screens,
// documents, demo and self-tests. Delegates whose targets build WPF elements return object? (headless rule).
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sektör: markası, giriş metinleri, kayıtları ve ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public abstract string GirisBasligi { get; }
    public abstract string FirmaEtiketi { get; }
    public abstract string FirmaOrnegi { get; }
    public abstract string DemoFirmaAdi { get; }
    public abstract void Davranislar(Davranis d);
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#1f2937";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>"ikon|metin" biçiminde giriş ekranı maddeleri.</summary>
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>ekran komutunun açıp kaydettiği görünüm: hedef "s:sayfa" ya da "r:rapor".</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);

/// <summary>Sektörün kayıtları; motor, belge servisi, pencere ve test komutu buradan okur.</summary>
public sealed class Davranis
{
    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesapla)>> Sanallar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, object?>>> DetayEkleri { get; } = new();
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new();
    public Dictionary<(string Tablo, int Islem), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul>> ListeKosullari { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    public OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new();
    public OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = [];
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = [];

    static List<T> Liste<T>(Dictionary<string, List<T>> d, string tablo)
        => d.TryGetValue(tablo, out var l) ? l : d[tablo] = [];

    /// <summary>Tablonun kayıtlı öğeleri; yoksa boş.</summary>
    public static IReadOnlyList<T> Al<T>(Dictionary<string, List<T>> d, string tablo)
        => d.TryGetValue(tablo, out var l) ? l : [];

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesapla) => Liste(Sanallar, tablo).Add((alan, hesapla));
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> olustur) => Liste(DetayEkleri, tablo).Add(olustur);
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> kanca) => Liste(KaydetOnceler, tablo).Add(kanca);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => Liste(KaydetSonralar, tablo).Add(kanca);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> kanca) => Liste(SilOnceler, tablo).Add(kanca);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> kanca) => Liste(SilSonralar, tablo).Add(kanca);
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[tablo] = renk;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> deger)
    {
        if (!Varsayilanlar.TryGetValue(tablo, out var d)) Varsayilanlar[tablo] = d = new();
        d[alan] = deger;
    }
    public void IslemKosulu(string tablo, int islem, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(tablo, islem)] = kosul;
    public void ListeKosul(string tablo, Func<Uygulama, Kosul> kosul) => ListeKosullari[tablo] = kosul;
    public void PanoOzel(int sira, Func<Uygulama, object?> olustur) => Panolar[sira] = olustur;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) => Raporlar[ad] = ciz;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) => Sayfalar[ad] = ciz;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belge] = kosul;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilari[belge] = yaz;
    public void Demo(Action<Uygulama> yukle) => Demolar.Add(yukle);
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}
