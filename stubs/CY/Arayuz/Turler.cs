// Stand-in for the shared shell CY (CY.Arayuz): the small types of the Ui helpers: table columns, choice items,
// form widths, a page's result, colour names and date parsing. Only SayfaIcerigi and RenkAraclari touch WPF.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Tablo sütunu. Sayi: sayısal, sağa yaslı; O: genişlik ("2*", "Auto", "34"); Sar: uzun metin kaydırılır.
/// Düz metinden de olur: "Miktar:sag" sağa yaslı sütundur.</summary>
public sealed record TabloSutunu(string Baslik, bool Sayi = false, string? O = null, double MinWidth = 0, bool Sar = false)
{
    public static implicit operator TabloSutunu(string tanim)
        => tanim.EndsWith(":sag", StringComparison.Ordinal) ? new(tanim[..^4], true) : new(tanim);
}

/// <summary>Seçim listesinin bir öğesi: saklanan değer, gösterilen metin, isteğe bağlı renk.</summary>
public sealed class SecimOgesi(string deger, string metin, string? renk = null)
{
    public string Deger { get; } = deger;
    public string Metin { get; } = metin;
    public string? Renk { get; } = renk;
}

/// <summary>Ui.Form'da bir alanın 12 sütunluk satırda kapladığı genişlik.</summary>
public enum AlanGenisligi { B6 = 6, B12 = 12 }

/// <summary>Sayfanın sonucu: gövde, başlık, alt başlık ve üst çubuktaki düğmeler.</summary>
public sealed class SayfaIcerigi(UIElement govde, string? baslik = null)
{
    public UIElement Govde { get; } = govde;
    public string? Baslik { get; } = baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
}

/// <summary>Renk adları (kirmizi, sari, turuncu, yesil, mavi, mor, gri) ve "#rrggbb" biçimi.</summary>
public static class RenkAraclari
{
    static readonly Dictionary<string, string> Adlar = new()
    {
        ["kirmizi"] = "#dc2626", ["sari"] = "#ca8a04", ["turuncu"] = "#ea580c", ["yesil"] = "#16a34a",
        ["mavi"] = "#2563eb", ["mor"] = "#7c3aed", ["gri"] = "#6b7280",
    };

    /// <summary>Bilinmeyen ad olduğu gibi WPF renk adı ya da #rrggbb olarak çözülür.</summary>
    public static Color Coz(string renk) => (Color)ColorConverter.ConvertFromString(Adlar.GetValueOrDefault(renk, renk));
}

/// <summary>Alan değerleri.</summary>
public static class Alan
{
    /// <summary>"31.12.2026" ya da "2026-12-31" gibi bir tarihi "yyyy-MM-dd" yapar; tarih değilse null.</summary>
    public static string? TarihCoz(string? metin)
        => Cevir.Tarih(metin)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
