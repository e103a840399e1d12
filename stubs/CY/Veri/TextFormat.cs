// Stand-in for the shared shell CY (CY.Veri): text forms of dates (stored yyyy-MM-dd, shown dd.MM.yyyy), Turkish numbers and money (1.234,56), casing and short strings.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Tarih, sayı ve metin biçimleri.</summary>
public static class TextFormat
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly NumberFormatInfo Tr = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    static readonly string[] Gunler = ["", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>dd.MM.yyyy; tarih değilse değerin kendisi.</summary>
    public static string TarihBicim(object? deger) => Cevir.Tarih(deger)?.ToString("dd.MM.yyyy", Inv) ?? Cevir.Metin(deger);
    public static string TarihSaatBicim(object? deger) => Cevir.Tarih(deger)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? Cevir.Metin(deger);

    /// <summary>yyyy-MM-dd tarihe gün ekler; tarih değilse "".</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        if (Cevir.Tarih(tarih) is not { } t) return "";
        return t.AddDays(miktar).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>a'dan b'ye gün sayısı (b − a).</summary>
    public static int GunFarki(string a, string b)
        => Cevir.Tarih(a) is { } x && Cevir.Tarih(b) is { } y ? (y.Date - x.Date).Days : 0;

    public static string SayiBicim(decimal deger, int basamak) => deger.ToString("N" + basamak, Tr);
    /// <summary>En çok iki ondalık, sondaki sıfırlar atılır: 20, 18,5.</summary>
    public static string SayiKisa(object? deger) => Cevir.Ondalik(deger).ToString("#,0.##", Tr);
    public static string ParaBicim(object? deger) => Cevir.Ondalik(deger).ToString("N2", Tr) + " ₺";

    public static string TrBuyuk(string metin) => metin.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();
    public static string TrKucuk(string metin) => metin.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    /// <summary>mb_substr: en çok maksUzunluk karakter; metin kısaysa tamamı.</summary>
    public static string AltMetin(string metin, int baslangic = 0, int maksUzunluk = int.MaxValue)
        => metin.Substring(baslangic, Math.Min(maksUzunluk, metin.Length - baslangic));

    public static string Kisalt(string metin, int uzunluk) => metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";

    /// <summary>0232 555 01 23 biçimi; tanınmayan numara olduğu gibi döner.</summary>
    public static string TelefonBicim(string telefon)
    {
        var r = new string(telefon.Where(char.IsDigit).ToArray());
        if (r.Length == 10) r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : telefon;
    }

    /// <summary>Şimdiki zaman, PHP date() harfleriyle (d, m, Y, H, i).</summary>
    public static string PhpTarih(string bicim)
    {
        var t = Saat.Simdi;
        var sb = new StringBuilder();
        foreach (var c in bicim)
            sb.Append(c switch
            {
                'd' => t.ToString("dd", Inv), 'm' => t.ToString("MM", Inv), 'Y' => t.ToString("yyyy", Inv),
                'H' => t.ToString("HH", Inv), 'i' => t.ToString("mm", Inv),
                _ => c.ToString(),
            });
        return sb.ToString();
    }

    /// <summary>1 Pazartesi … 7 Pazar.</summary>
    public static string GunAdi(int isoGun) => Gunler[isoGun];
    public static int IsoGun(DateTime tarih) => tarih.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)tarih.DayOfWeek;
}
