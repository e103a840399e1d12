// Stand-in for the shared shell CY (CY.Belge): the document writer. In place of a renderer it writes a document
// as one HTML file (UTF-8, print-friendly CSS inline) that any browser shows and prints. Text is HTML-escaped;
// "**kalın**" and line breaks are its only markup, and BelgeBicim.Kacis keeps user text from adding any.
using System.Globalization;
using System.IO;
using System.Text;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

public sealed record Imza(string Baslik, string? Ad, string? Aciklama = null);

public static class BelgeBicim
{
    /// <summary>Kullanıcı metnindeki "*" ve "\" işaretlerini kaçırır: metin kalın yazı işareti taşıyamaz.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>Dosya adı olamayacak işaretleri ve boşlukları "-" yapar; boş kalırsa "belge".</summary>
    public static string GuvenliDosyaAdi(string ad)
    {
        var sb = new StringBuilder();
        foreach (var c in ad)
        {
            var d = char.IsControl(c) || char.IsWhiteSpace(c) || "\\/:*?\"<>|".Contains(c) ? '-' : c;
            if (d != '-' || sb.Length == 0 || sb[^1] != '-') sb.Append(d);
        }
        var sonuc = sb.ToString().Trim('-', '.');
        return sonuc.Length == 0 ? "belge" : sonuc[..Math.Min(sonuc.Length, 100)];
    }

    /// <summary>Metni HTML'e çevirir: işaretler kaçırılır, "**" kalın açar/kapar, "\*" ve "\\" düz yazılır, satır sonu br olur.
    /// bicimli false ise yalnızca kaçırılır.</summary>
    internal static string Html(string? metin, bool bicimli = true)
    {
        var sb = new StringBuilder();
        var kalin = false;
        metin ??= "";
        for (var i = 0; i < metin.Length; i++)
        {
            var c = metin[i];
            var sonraki = i + 1 < metin.Length ? metin[i + 1] : '\0';
            if (bicimli && c == '\\' && sonraki is '\\' or '*') { Kac(sb, sonraki); i++; }
            else if (bicimli && c == '*' && sonraki == '*') { sb.Append(kalin ? "</strong>" : "<strong>"); kalin = !kalin; i++; }
            else Kac(sb, c);
        }
        if (kalin) sb.Append("</strong>");
        return sb.ToString();
    }

    static void Kac(StringBuilder sb, char c) => sb.Append(c switch
    {
        '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", '\'' => "&#39;", '\n' => "<br>", '\r' => "",
        _ => c.ToString(),
    });
}

/// <summary>Belge içeriği kurucusu: her çağrı gövdeye bir HTML parçası ekler.</summary>
public abstract class BelgeIcerigi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private protected readonly StringBuilder Govde = new();

    private protected static string Pt(double d) => d.ToString("0.##", Inv) + "pt";
    static string Yasla(Hiza hiza) => hiza switch { Hiza.Orta => "center", Hiza.Sag => "right", _ => "left" };

    public void Bolum(string baslik) => Govde.Append("<h2>").Append(BelgeBicim.Html(baslik, false)).Append("</h2>\n");

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool vurgulu = false, double? boyut = null)
    {
        Govde.Append("<p").Append(vurgulu ? " class=\"vurgu\"" : "").Append(" style=\"text-align:").Append(Yasla(hiza));
        if (boyut is { } b) Govde.Append(";font-size:").Append(Pt(b));
        Govde.Append("\">").Append(BelgeBicim.Html(metin)).Append("</p>\n");
    }

    public void Not(string metin) => Govde.Append("<p class=\"not\">").Append(BelgeBicim.Html(metin)).Append("</p>\n");

    /// <summary>Tablo: sagaYasli sağa yaslı kolonların sırası, genislikler göreli kolon genişlikleri, yukseklik satır yüksekliği (pt).</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaYasli = null, object? slot4 = null, IReadOnlyList<float>? genislikler = null, double? yukseklik = null)
    {
        var sag = new HashSet<int>(sagaYasli ?? []);
        string Sinif(int i) => sag.Contains(i) ? " class=\"sag\"" : "";
        Govde.Append("<table>");
        if (genislikler is { Count: > 0 })
        {
            var toplam = genislikler.Sum();
            Govde.Append("<colgroup>");
            foreach (var g in genislikler) Govde.Append("<col style=\"width:").Append((g / toplam * 100).ToString("0.##", Inv)).Append("%\">");
            Govde.Append("</colgroup>");
        }
        Govde.Append("<thead><tr>");
        for (var i = 0; i < basliklar.Count; i++) Govde.Append("<th").Append(Sinif(i)).Append('>').Append(BelgeBicim.Html(basliklar[i], false)).Append("</th>");
        Govde.Append("</tr></thead>\n<tbody>");
        foreach (var satir in satirlar)
        {
            Govde.Append(yukseklik is { } y ? $"<tr style=\"height:{Pt(y)}\">" : "<tr>");
            for (var i = 0; i < satir.Count; i++) Govde.Append("<td").Append(Sinif(i)).Append('>').Append(BelgeBicim.Html(satir[i])).Append("</td>");
            Govde.Append("</tr>\n");
        }
        Govde.Append("</tbody></table>\n");
    }

    /// <summary>Etiket-değer tablosu; bir satırda sutun kadar çift.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int sutun = 2)
    {
        var liste = satirlar.ToList();
        Govde.Append("<table class=\"tanim\">");
        for (var i = 0; i < liste.Count; i += sutun)
        {
            Govde.Append("<tr>");
            for (var j = i; j < i + sutun; j++)
                Govde.Append(j < liste.Count
                    ? $"<td class=\"etiket\">{BelgeBicim.Html(liste[j].Etiket)}</td><td>{BelgeBicim.Html(liste[j].Deger)}</td>"
                    : "<td></td><td></td>");
            Govde.Append("</tr>\n");
        }
        Govde.Append("</table>\n");
    }

    public void Kutu(string baslik, Action<BelgeIcerigi> icerik)
    {
        Govde.Append("<div class=\"kutu\"><div class=\"kutu-baslik\">").Append(BelgeBicim.Html(baslik, false)).Append("</div>\n");
        icerik(this);
        Govde.Append("</div>\n");
    }

    public void Kutu(string baslik, IEnumerable<string> satirlar) => Kutu(baslik, k =>
    {
        foreach (var s in satirlar) Govde.Append("<div>").Append(BelgeBicim.Html(s)).Append("</div>\n");
    });

    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag)
    {
        Govde.Append("<div class=\"iki\"><div>\n");
        sol(this);
        Govde.Append("</div><div>\n");
        sag(this);
        Govde.Append("</div></div>\n");
    }

    public void Imzalar(IEnumerable<Imza> imzalar)
    {
        Govde.Append("<div class=\"imzalar\">");
        foreach (var i in imzalar)
            Govde.Append("<div class=\"imza\"><div class=\"imza-baslik\">").Append(BelgeBicim.Html(i.Baslik, false))
                .Append("</div><div class=\"imza-alan\"></div><div>").Append(BelgeBicim.Html(i.Ad, false))
                .Append("</div><div class=\"not\">").Append(BelgeBicim.Html(i.Aciklama, false)).Append("</div></div>");
        Govde.Append("</div>\n");
    }

    /// <summary>Resim dosyası belgeye gömülür (data URI).</summary>
    public void Gorsel(string yol, double maxYukseklik = 120, Hiza hiza = Hiza.Sol)
    {
        var tur = Path.GetExtension(yol).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp",
            ".svg" => "image/svg+xml", _ => "application/octet-stream",
        };
        Govde.Append("<div style=\"text-align:").Append(Yasla(hiza)).Append("\"><img alt=\"\" style=\"max-width:100%;max-height:")
            .Append(Pt(maxYukseklik)).Append("\" src=\"data:").Append(tur).Append(";base64,")
            .Append(Convert.ToBase64String(File.ReadAllBytes(yol))).Append("\"></div>\n");
    }

    /// <summary>Programın ürettiği SVG olduğu gibi eklenir; genişliğe, yükseklik verilmişse o yüksekliğe sığar.</summary>
    public void Svg(string svg, double? yukseklik = null)
        => Govde.Append(yukseklik is { } y ? $"<div class=\"svg\" style=\"height:{Pt(y)}\">" : "<div class=\"svg\">").Append(svg).Append("</div>\n");

    public void Bosluk(double yukseklik) => Govde.Append("<div style=\"height:").Append(Pt(yukseklik)).Append("\"></div>\n");

    public void Cizgi() => Govde.Append("<hr>\n");
}

/// <summary>Bir belgenin yazıcısı: başlık, alt başlık, tarih ve sayfa yönüyle tam HTML belgeyi verir.</summary>
public sealed class BelgeYazici : BelgeIcerigi
{
    public BelgeYazici(string baslik, string altBaslik, DateTime tarih, bool yatay = false)
    {
        Baslik = baslik;
        AltBaslik = altBaslik;
        Tarih = tarih;
        Yatay = yatay;
    }

    public string Baslik { get; }
    public string AltBaslik { get; }
    public DateTime Tarih { get; }
    public bool Yatay { get; }
    /// <summary>Her sayfada çapraz soluk yazı (ör. "ONAY BEKLİYOR").</summary>
    public string? Filigran { get; set; }

    const string Stil = """
        body { font-family: "Segoe UI", Arial, sans-serif; font-size: 10pt; color: #111; margin: 12pt auto; max-width: 760pt; padding: 0 12pt; }
        header { display: flex; justify-content: space-between; align-items: flex-end; border-bottom: 2px solid #333; padding-bottom: 4pt; margin-bottom: 10pt; }
        h1 { font-size: 16pt; margin: 0; } .alt-baslik, .tarih { color: #555; } .tarih { white-space: nowrap; }
        h2 { font-size: 12pt; margin: 12pt 0 4pt; border-bottom: 1px solid #999; break-after: avoid; }
        p { margin: 4pt 0; } .vurgu { font-weight: 600; } .not { font-size: 8.5pt; color: #444; }
        table { border-collapse: collapse; width: 100%; margin: 4pt 0; } tr { break-inside: avoid; }
        th, td { border: 1px solid #bbb; padding: 3pt 4pt; text-align: left; vertical-align: top; } th { background: #eee; }
        th.sag, td.sag { text-align: right; }
        table.tanim td { border: none; border-bottom: 1px solid #ddd; } td.etiket { color: #555; font-weight: 600; }
        .kutu { border: 1px solid #999; border-radius: 4pt; padding: 4pt 6pt; margin: 6pt 0; break-inside: avoid; }
        .kutu-baslik { font-weight: bold; margin-bottom: 3pt; }
        .iki { display: flex; gap: 8pt; } .iki > div { flex: 1; min-width: 0; }
        .imzalar { display: flex; gap: 12pt; margin-top: 20pt; break-inside: avoid; } .imza { flex: 1; text-align: center; }
        .imza-baslik { font-weight: bold; } .imza-alan { height: 40pt; border-bottom: 1px solid #333; margin-bottom: 3pt; }
        .svg svg { display: block; width: 100%; height: auto; } .svg[style] svg { height: 100%; }
        hr { border: none; border-top: 1px dashed #333; }
        .filigran { position: fixed; top: 40%; left: 0; right: 0; text-align: center; font-size: 60pt; font-weight: bold;
          color: rgba(200, 0, 0, 0.12); transform: rotate(-30deg); pointer-events: none; z-index: 1; }
        @media print { body { margin: 0; max-width: none; padding: 0; } }
        """;

    /// <summary>Tam HTML belge.</summary>
    public string Html()
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n<title>")
            .Append(BelgeBicim.Html(Baslik, false)).Append("</title>\n<style>\n@page { size: A4")
            .Append(Yatay ? " landscape" : "").Append("; margin: 12mm; }\n").Append(Stil).Append("\n</style>\n</head>\n<body>\n");
        if (!string.IsNullOrEmpty(Filigran)) sb.Append("<div class=\"filigran\">").Append(BelgeBicim.Html(Filigran, false)).Append("</div>\n");
        sb.Append("<header><div><h1>").Append(BelgeBicim.Html(Baslik, false)).Append("</h1><div class=\"alt-baslik\">")
            .Append(BelgeBicim.Html(AltBaslik, false)).Append("</div></div><div class=\"tarih\">")
            .Append(Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)).Append("</div></header>\n")
            .Append(Govde).Append("</body>\n</html>\n");
        return sb.ToString();
    }
}
