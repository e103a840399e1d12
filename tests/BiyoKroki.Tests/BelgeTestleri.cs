/*
 * Renders documents from the demo data through the program's own writers and checks the written
 * files against the database. Each test first picks records with SQL, choosing ones that carry
 * everything the assertions look for, such as filled form numbers or the most findings. It then
 * writes the document with BelgeServisi.Yaz, BkBelgeler or TahakkukSayfasi, reads the file back,
 * and searches the HTML or CSV for values built from the same rows. All tests share the one demo
 * application of the "demo" collection, so their queries depend on what that data holds.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Xunit;

namespace BiyoKroki.Tests;

/// <summary>Belgeler tanıtım verisinden, programın kendi yoluyla yazılır ve işlerini gören içerik taşır.</summary>
[Collection("demo")]
public class BelgeTestleri(DemoOrtami ortam)
{
    readonly Uygulama app = ortam.App;

    /// <summary>
    /// Returns the first column of the first row, converted with Cevir.Tam.
    /// </summary>
    long Id(string sql, params object[] a) => app.Db.DegerTam(sql, a);

    /// <summary>
    /// BelgeServisi.Yaz gives the written file's path, or null when the document's condition fails,
    /// as the last test shows; this helper is only for documents expected to be written.
    /// </summary>
    string Yaz(string tablo, long id, string belge) => File.ReadAllText(BelgeServisi.Yaz(app, tablo, id, belge)!);

    /// <summary>Verilen metni taşıyan ilk HTML satırı (ör. bir tablo satırı).</summary>
    static string Satir(string html, string bas) => html.Split('\n').First(s => s.Contains(bas));

    [Fact]
    public void Uygulama_formu_ve_uyari_karti_urunleri_dozu_antidotu_imzalari_ve_giris_saatini_yazar()
    {
        // The visit must have a form number, a release time, a pending approval and at least one
        // line with an antidote, so every assertion below has text to find; ORDER BY id keeps the
        // choice stable.
        var z = app.Bul("ziyaret", Id("SELECT z.`id` FROM `ziyaret` z JOIN `ziyaret_uygulama` k ON k.`ziyaret_id` = z.`id` WHERE z.`form_no` IS NOT NULL AND z.`giris_serbest` IS NOT NULL AND z.`mm_onay_durum` = 'bekliyor' AND k.`antidot` <> '' ORDER BY z.`id` LIMIT 1"))!;
        var kalemler = app.Db.Satirlar("SELECT k.*, u.`ticari_ad` FROM `ziyaret_uygulama` k JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ?", z.Id);
        var teknisyen = app.Bul("personel", z.Tam("teknisyen_id"))!.Metin("ad_soyad");

        var form = Yaz("ziyaret", z.Id, "uygulama-formu");
        Assert.Contains($"<strong>{z.Metin("form_no")}</strong>", form);
        // Expected because the chosen visit's mm_onay_durum is 'bekliyor'.
        Assert.Contains("ONAY BEKLİYOR", form);
        foreach (var k in kalemler)
        {
            // The dose is checked only on the first HTML line holding the product's bold name, so
            // the dose must be written on that same row.
            var satir = Satir(form, $"<strong>{k.Metin("ticari_ad")}</strong>");
            Assert.Contains(BiocideVisitHelper.FormatNumber(k["doz"], 3) + " " + BiocideVisitHelper.DozBirimAdi(k["doz_birim"]), satir);
            Assert.Contains(k.Metin("antidot"), form);
        }
        // Splitting on a marker gives one more piece than there are occurrences, so this counts
        // exactly three signature blocks.
        Assert.Equal(3, form.Split("class=\"imza\"").Length - 1);
        Assert.Contains($"<div>{teknisyen}</div>", form);

        var kart = Yaz("ziyaret", z.Id, "uyari-karti");
        // A length of 3 means the warning heading occurs twice on the card.
        Assert.Equal(3, kart.Split("DİKKAT! İLAÇLAMA YAPILMIŞTIR").Length);
        Assert.All(kalemler, k => Assert.Contains(k.Metin("ticari_ad"), Satir(kart, "Kullanılan ürün")));
        Assert.Contains($"<strong>{TextFormat.TarihSaatBicim(z["giris_serbest"])} sonrasında serbesttir</strong>", kart);
    }

    [Fact]
    public void Servis_raporu_her_istasyonun_kontrol_sonucunu_yazar()
    {
        // Picks the visit whose controls have the most distinct results, so the report shows
        // several result names; ties go to the smallest visit id.
        var zid = Id("SELECT `ziyaret_id` FROM `istasyon_kontrol` GROUP BY `ziyaret_id` ORDER BY COUNT(DISTINCT `sonuc`) DESC, `ziyaret_id` LIMIT 1");
        var kontroller = app.Db.Satirlar("SELECT k.`sonuc`, i.`no` FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id` WHERE k.`ziyaret_id` = ?", zid);

        var rapor = Yaz("ziyaret", zid, "servis-raporu");
        Assert.Contains($"İstasyon kontrolleri ({kontroller.Count})", rapor);
        Assert.All(kontroller, k => Assert.Contains($"<td>{BiocideVisitHelper.SonucAdi(k["sonuc"])}</td>", Satir(rapor, $"<strong>{k.Metin("no")}</strong>")));
    }

    [Fact]
    public void Denetim_dosyasi_krokiyi_isi_haritasini_ve_yalnizca_tesisin_bulgularini_yazar()
    {
        var tid = Id("SELECT `tesis_id` FROM `bulgu` GROUP BY `tesis_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // Cancelled findings are left out of the expected list.
        var bulgular = app.Db.Kolon("SELECT `bulgu_no` FROM `bulgu` WHERE `tesis_id` = ? AND `durum` <> 'iptal'", tid);
        // A finding number from any other facility must not appear anywhere in the file.
        var baskasi = app.Db.DegerMetin("SELECT `bulgu_no` FROM `bulgu` WHERE `tesis_id` <> ?", tid)!;
        // Most active station of the facility over the last 90 days, counting only controls that
        // found activity.
        var enAktif = app.Db.Satir("SELECT i.`no`, COUNT(*) AS n FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id` WHERE i.`tesis_id` = ? AND k.`aktivite_var` = 1 AND k.`kontrol_zamani` >= ? GROUP BY i.`id` ORDER BY n DESC LIMIT 1",
            tid, TextFormat.TarihEkle(TextFormat.Bugun(), -90, "day"))!;

        var dosya = Yaz("tesis", tid, "denetim-dosyasi");
        // From the heat map heading onward; the cut at the next "</svg>" below keeps the check
        // inside the heat map rather than the site plan.
        var isiHaritasi = dosya[dosya.IndexOf("Aktivite ısı haritası")..];
        // Exactly two drawings: the site plan and the heat map.
        Assert.Equal(2, dosya.Split("<svg").Length - 1);
        Assert.Contains($">{enAktif.Metin("no")} ({enAktif.Tam("n")})</text>", isiHaritasi[..isiHaritasi.IndexOf("</svg>")]);
        Assert.NotEmpty(bulgular);
        Assert.All(bulgular, no => Assert.Contains($"<td>{no}</td>", dosya));
        Assert.DoesNotContain(baskasi, dosya);
    }

    [Fact]
    public void Kroki_ve_etiket_baskisi_tesisin_istasyonlarini_ve_kodlarini_yazar()
    {
        var t = app.Bul("tesis", Id("SELECT `tesis_id` FROM `istasyon` GROUP BY `tesis_id` ORDER BY COUNT(*) DESC LIMIT 1"))!;
        var istasyonlar = app.Db.Satirlar("SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif'", t.Id);
        // Both documents are read from belgeler/ under their name and the facility name passed
        // through GuvenliDosyaAdi.
        string Oku(string ad) => File.ReadAllText(app.DosyaYolu($"belgeler/{ad}-{BelgeBicim.GuvenliDosyaAdi(t.Metin("ad"))}.html"));

        BkBelgeler.KrokiPdf(app, t, "durum", TextFormat.TarihEkle(TextFormat.Bugun(), -90, "day"), TextFormat.Bugun());
        var kroki = Oku("kroki");
        // From the first "<svg" up to the first "</svg>", the station plan itself.
        var svg = kroki[kroki.IndexOf("<svg")..kroki.IndexOf("</svg>")];
        Assert.Contains($"İstasyon listesi ({istasyonlar.Count})", kroki);
        Assert.All(istasyonlar, i => Assert.Contains($">{i.Metin("no")}</text>", svg));

        BkBelgeler.EtiketPdf(app, t);
        var etiket = Oku("istasyon-etiketleri");
        Assert.All(istasyonlar, i => Assert.Contains($"<strong>{i.Metin("no")}</strong><br>", etiket));
        Assert.All(istasyonlar, i => Assert.Contains($"Kod: <strong>{i.Metin("qr_kod")}</strong>", etiket));
        // One "ZEHİRLİ YEM" warning per active station with toxic bait, none for the others.
        Assert.Equal(istasyonlar.Count(i => i.Metin("yem_tipi") == "toksik"), etiket.Split("ZEHİRLİ YEM").Length - 1);
    }

    [Fact]
    public void EArsiv_aktarimi_KDV_ve_genel_toplami_gercek_tutarlarla_yazar()
    {
        // Read before the export, so these are the movements the export should cover.
        var hareketler = app.Db.Satirlar("SELECT * FROM `cari_hareket` WHERE `fatura_durum` = 'kesilecek' AND `borc` > 0");
        TahakkukSayfasi.EarsivAktar(app);

        // Semicolon-separated file named by today's date; the first row holds the column headers.
        var satirlar = File.ReadAllLines(app.DosyaYolu($"belgeler/earsiv-hazir-veri-{TextFormat.Bugun()}.csv")).Select(s => s.Split(';')).ToList();
        var kolon = satirlar[0].ToList();
        // Finds the column by its header and turns a decimal comma into a dot before parsing, e.g.
        // "1080,00" gives 1080.00.
        decimal Tutar(string[] s, string ad) => decimal.Parse(s[kolon.IndexOf(ad)].Replace(',', '.'), CultureInfo.InvariantCulture);
        Assert.NotEmpty(hareketler);
        // One data row per movement, plus the header.
        Assert.Equal(hareketler.Count, satirlar.Count - 1);
        foreach (var h in hareketler)
        {
            // The first column is the document number; Single also fails on a duplicated row.
            var s = satirlar.Single(x => x[0] == h.Metin("belge_no"));
            Assert.Equal((h.Ondalik("borc"), h.Ondalik("kdv_tutar")), (Tutar(s, "Genel toplam"), Tutar(s, "KDV")));
            Assert.True(Tutar(s, "KDV") > 0);
            Assert.Equal(Tutar(s, "Genel toplam") - Tutar(s, "Matrah"), Tutar(s, "KDV"));
        }
    }

    [Fact]
    public void Kosulu_tutmayan_belge_yazilmaz()
    {
        // A planned visit with no form number fails the condition of every visit document.
        var z = app.Bul("ziyaret", Id("SELECT `id` FROM `ziyaret` WHERE `durum` = 'planlandi' AND `form_no` IS NULL LIMIT 1"))!;
        foreach (var belge in new[] { "uygulama-formu", "uyari-karti", "servis-raporu" })
        {
            Assert.Null(BelgeServisi.Yaz(app, "ziyaret", z.Id, belge));
            // No file may be left behind under the visit's number either.
            Assert.False(File.Exists(app.DosyaYolu($"belgeler/{belge}-{z.Metin("ziyaret_no")}.html")));
        }
    }
}
