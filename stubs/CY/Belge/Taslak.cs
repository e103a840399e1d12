// TASLAK: the signatures of CY.Belge that src/ calls; the documents helper replaces this file with the real code.
namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

public sealed record Imza(string Baslik, string? Ad, string? Aciklama = null);

public static class BelgeBicim
{
    public static string Kacis(string metin) => throw new NotImplementedException();
    public static string GuvenliDosyaAdi(string ad) => throw new NotImplementedException();
}

/// <summary>Belge içeriği kurucusu.</summary>
public abstract class BelgeIcerigi
{
    public void Bolum(string baslik) => throw new NotImplementedException();
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool vurgulu = false, double? boyut = null) => throw new NotImplementedException();
    public void Not(string metin) => throw new NotImplementedException();
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaYasli = null, object? slot4 = null, IReadOnlyList<float>? genislikler = null, double? yukseklik = null) => throw new NotImplementedException();
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int sutun = 2) => throw new NotImplementedException();
    public void Kutu(string baslik, Action<BelgeIcerigi> icerik) => throw new NotImplementedException();
    public void Kutu(string baslik, IEnumerable<string> satirlar) => throw new NotImplementedException();
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag) => throw new NotImplementedException();
    public void Imzalar(IEnumerable<Imza> imzalar) => throw new NotImplementedException();
    public void Gorsel(string yol, double maxYukseklik = 120, Hiza hiza = Hiza.Sol) => throw new NotImplementedException();
    public void Svg(string svg, double? yukseklik = null) => throw new NotImplementedException();
    public void Bosluk(double yukseklik) => throw new NotImplementedException();
    public void Cizgi() => throw new NotImplementedException();
}

/// <summary>Bir belgenin yazıcısı.</summary>
public sealed class BelgeYazici : BelgeIcerigi
{
    public string? Filigran { get; set; }
}
