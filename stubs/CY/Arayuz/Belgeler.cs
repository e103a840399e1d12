// Stand-in for the shared shell CY (CY.Arayuz): document output. Makes a document's writer, prints a record's
// registered document, writes documents (HTML) and tables (CSV for Excel) under the data folder's belgeler/
// and, when the window is open, opens the file. Headless: no WPF.
using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class BelgeServisi
{
    /// <summary>Yeni belge: başlık, alt başlık, tarih; yatay ise yatay sayfa. slot4 kullanılmaz.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string altBaslik, object? slot4, DateTime tarih, bool yatay)
        => new(baslik, altBaslik, tarih, yatay);

    /// <summary>Kaydın kayıtlı belgesini yazar ve yolunu verir. Kayıt yoksa ya da belge koşulu tutmazsa uyarır, null döner.</summary>
    public static string? Yaz(Uygulama app, string tablo, long id, string belge)
    {
        var kayit = app.Bul(tablo, id);
        if (kayit == null) { app.Bildir("hata", "Kayıt bulunamadı."); return null; }
        var baslik = app.Varlik(tablo).Belgeler.TryGetValue(belge, out var b) ? b : belge;
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
        {
            app.Bildir("uyari", $"{baslik} bu kayıt için yazdırılamaz: belgenin koşulu sağlanmıyor.");
            return null;
        }
        var ad = app.GorunumAdi(tablo, id);
        var yazici = Yazici(app, baslik, ad, null, Saat.Bugun, false);
        app.Davranis.BelgeYazicilari[belge](yazici, kayit, app);
        return DisaAktar.Pdf(app, yazici, BelgeBicim.GuvenliDosyaAdi($"{belge}-{(ad.Length > 0 ? ad : id)}"));
    }
}

public static class DisaAktar
{
    /// <summary>Belgeyi belgeler/&lt;dosyaAdi&gt;.html olarak yazar, pencere açıksa açar; dosyanın yolu.</summary>
    public static string Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi) => Kaydet(app, dosyaAdi + ".html", belge.Html(), false);

    /// <summary>Tabloyu Excel'in açtığı CSV olarak (UTF-8 BOM, ";" ayraç) belgeler/&lt;dosyaAdi&gt;.csv'ye yazar, pencere açıksa açar.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> kolonlar, IEnumerable<IReadOnlyList<object>> satirlar)
    {
        var csv = new StringBuilder(Satir(kolonlar));
        var adet = 0;
        foreach (var s in satirlar) { csv.Append(Satir(s)); adet++; }
        var yol = Kaydet(app, dosyaAdi + ".csv", csv.ToString(), true);
        app.Bildir("basari", $"{baslik}: {adet} satır dışa aktarıldı.");
        return yol;
    }

    static string Satir(IEnumerable<object?> alanlar) => string.Join(";", alanlar.Select(Alan)) + "\r\n";

    static string Alan(object? x)
    {
        var s = Convert.ToString(x) ?? "";
        return s.IndexOfAny(['"', ';', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    static string Kaydet(Uygulama app, string dosya, string icerik, bool bom)
    {
        var yol = app.DosyaYolu("belgeler/" + dosya);
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        File.WriteAllText(yol, icerik, new UTF8Encoding(bom));
        if (Gezgin.Pencere is not null) Ileti.Baglanti(yol);
        return yol;
    }
}
