/*
 * Builds the WPF views for a biocide service app: dashboard warnings, today's route, summary
 * sections for customer, facility, station, product, visit and warehouse records, and the facility
 * plan (kroki) drawing. Each builder reads the given record or runs its own SQL through app.Db or
 * app.Listele, then turns the rows into Ui widgets. Navigation happens through Gezgin callbacks
 * attached to buttons and table rows, and HedefeGit decodes the colon-separated target strings
 * that warnings carry. Kroki draws on a fixed 1000 by 620 canvas whose points are given in
 * percent, and TesisOzeti reuses it without a click callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>Biyosidal uygulama ekranlarının arayüz yardımcıları.</summary>
public static class BkArayuz
{
    /// <summary>
    /// Logical size of the plan canvas. Station coordinates are percentages of these values, and
    /// the Viewbox in Kroki scales the whole canvas to the space available.
    /// </summary>
    public const double KrokiGenislik = 1000d;
    public const double KrokiYukseklik = 620d;

    /// <summary>
    /// Used when converting counts and revision numbers to text, so the output does not depend on
    /// the current UI culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Boş içerik (gövde gerektiren şablonlar için).</summary>
    public static UIElement EmptyText() => new TextBlock();

    /// <summary>Etiket-değer tanım listesi. Boş değerli satırlar gizlenir.</summary>
    public static UIElement Tanim(int sutun, params (string Etiket, object Deger)[] ciftler)
        => Ui.TanimListesi(ciftler.Select(c => new KeyValuePair<string, object?>(c.Etiket, c.Deger)), sutun);

    /// <summary>Seçim alanı değerini rozet olarak gösterir (etiketli seçenekler, veya __renk/__metin meta-anahtarı).</summary>
    public static UIElement Rozet(Uygulama app, string tablo, string alan, object? deger)
        => Ui.SecimRozeti(app, tablo, alan, deger);

    /// <summary>Kayıt işlemi dener; hatayı kullanıcıya bildirir.</summary>
    public static bool Dene(Uygulama app, Action islem) => KayitIslemleri.Dene(app, islem);

    /// <summary>Yakalanan istisnanın kullanıcıya gösterilecek kısa metni; doğrulama hatalarında tüm sebepler.</summary>
    public static string HataMetni(Exception e)
        => e is DogrulamaHatasi d && d.Hatalar.Count > 0 ? string.Join(" ", d.Hatalar.Values) : e.Message;

    /// <summary>Uygulama arayüzü pano/liste "hedef" geçidi (uyarı satırı, görev listesi). Tanınmayan hedef sayfa açmayı denemez.</summary>
    public static void HedefeGit(string hedef)
    {
        if (string.IsNullOrEmpty(hedef)) return;
        // The first part selects the kind of target and the second part names the table, page or
        // report.
        var p = hedef.Split(':');
        switch (p[0])
        {
            // __ayarlar needs no second part. Every other case reads p[1].
            case "__ayarlar": Gezgin.Sayfa("__ayarlar"); break;
            case "liste": Gezgin.Liste(p[1]); break;
            case "sayfa": Gezgin.Sayfa(p[1]); break;
            case "rapor": Gezgin.Rapor(p[1]); break;
            // A third part presets the new record's tur. For example "yeni:ziyaret:ek" opens a new
            // ziyaret with tur "ek", while "yeni:ziyaret" presets tur to null.
            case "yeni": Gezgin.YeniKayit(p[1], new Dictionary<string, object?> { ["tur"] = p.Length > 2 ? p[2] : null }); break;
        }
    }

    /// <summary>Sidebar badge'inden panoya paylaşılan uyarı listesi (aynı renk ve hedef kuralı).</summary>
    public static UIElement UyariListesi(Uygulama app)
    {
        // When PanoUyarilari returns no rows, a single empty-state message replaces the whole
        // list.
        var uyarilar = BiocideVisitHelper.PanoUyarilari(app);
        if (uyarilar.Count == 0) return Ui.Bos("Belge, ruhsat ve stok tarafında bekleyen uyarı yok.");
        var panel = Ui.Dikey(6);
        foreach (var u in uyarilar)
        {
            // Each warning is one row. The badge is docked left, and LastChildFill lets the text
            // or link take the remaining width.
            var satir = new DockPanel { LastChildFill = true };
            // Only the color "kirmizi" is labelled Kritik and every other color is labelled Uyarı.
            // The color itself is passed through to the badge unchanged.
            var rozet = Ui.Rozet(u.Renk == "kirmizi" ? "Kritik" : "Uyarı", u.Renk, kompakt: true);
            rozet.VerticalAlignment = VerticalAlignment.Top;
            rozet.Margin = new Thickness(0, 1, 8, 0);
            DockPanel.SetDock(rozet, Dock.Left);
            satir.Children.Add(rozet);
            // Warnings with a target become links that route through HedefeGit. Wrapping is turned
            // on when the link content is a TextBlock, so long texts wrap instead of widening the
            // row.
            if (u.Hedef is { } hedef)
            {
                var buton = Ui.Baglanti(u.Metin, () => HedefeGit(hedef));
                buton.HorizontalAlignment = HorizontalAlignment.Left;
                if (buton.Content is TextBlock metin) metin.TextWrapping = TextWrapping.Wrap;
                satir.Children.Add(buton);
            }
            else satir.Children.Add(Ui.Yazi(u.Metin, boyut: 13));
            panel.Children.Add(satir);
        }
        return panel;
    }

    /// <summary>Bugünkü ziyaretler: plana göre sıralı liste, durum rozetli.</summary>
    public static object BugunkuRota(Uygulama app)
    {
        // Keeps visits planned for today that are not cancelled, further narrowed by the helper's
        // visit condition, which is joined with +.
        var kosul = new Kosul
        {
            ["planlanan_tarih"] = TextFormat.Bugun(),
            ["durum !="] = "iptal",
        } + BiocideVisitHelper.ZiyaretKosul(app);
        // Sorts by route order, then by planned time, with id breaking ties. At most 30 rows are
        // returned.
        var rows = app.Listele("ziyaret", kosul, "rota_sira ASC, planlanan_saat ASC, id ASC", 30);
        var satirlar = rows.Select(z =>
        {
            // Runs one extra query per visit to fetch the facility name and district. A missing
            // facility yields an empty name.
            var tesis = app.Db.Satir("SELECT `ad`, `ilce`, `adres` FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id"));
            var id = z.Id;
            // The field button is added only for statuses in AcikZiyaret. Otherwise an empty text
            // fills the cell, so each row still has six cells for the six columns.
            UIElement islem = BiocideVisitHelper.AcikZiyaret.Contains(z.Metin("durum"))
                ? Ui.Buton("Saha", "ikincil", "ileri", () => Gezgin.Sayfa("saha", new { id }))
                : Ui.Yazi("");
            // A route order of 0 shows as a dash. The planned time is cut to its first five
            // characters, so "09:30:00" becomes "09:30", and shorter values show a dash.
            return (object[])
            [
                z.Tam("rota_sira") == 0 ? "—" : z.Tam("rota_sira").ToString(Inv),
                BiocideVisitHelper.Metin(z["planlanan_saat"]).Length >= 5 ? z.Metin("planlanan_saat").Substring(0, 5) : "—",
                Ui.IkiSatir(tesis?.Metin("ad") ?? "", tesis?.Metin("ilce")),
                z["teknisyen_id"].Bos() ? "—" : app.GorunumAdi("personel", z.Tam("teknisyen_id")),
                Ui.SecimRozeti(app, "ziyaret", "durum", z["durum"]),
                islem,
            ];
        }).ToList();
        // A row click maps its index back into rows. This works because satirlar was built from
        // rows in the same order.
        return Ui.Tablo(
            [new("Sıra"), new("Saat"), new("Tesis", O: "3*"), new("Uygulayıcı", O: "2*"), new("Durum"), new("")],
            satirlar,
            onSatir: i => Gezgin.Ac("ziyaret", rows[i].Id),
            bos: "Bugün planlı ziyaret yok.");
    }

    /// <summary>Pano uyarılarının eski yardımcı adı.</summary>
    public static object PanoUyarilari(Uygulama app) => UyariListesi(app);

    // ── Ana Sayfalar ────────────────────────────────────────────────────────

    /// <summary>Müşteri özeti: cari bakiye yalnızca para yetkisiyle gösterilir.</summary>
    public static UIElement MusteriOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        var kartlar = new List<UIElement>();
        // The balance card appears only with money permission, so the grid holds four cards or
        // three. A positive balance shows red, and zero or a negative balance shows green.
        if (BiocideVisitHelper.ParaGorur(app))
        {
            var bakiye = k.Ondalik("bakiye");
            kartlar.Add(Ui.Istatistik("Cari bakiye", TextFormat.ParaBicim(bakiye), "para", bakiye > 0 ? "kirmizi" : "yesil"));
        }
        // Each card value comes from its own COUNT(*) query keyed on the customer id.
        kartlar.Add(Ui.Istatistik("Tesis", app.Db.DegerTam("SELECT COUNT(*) FROM `tesis` WHERE `musteri_id` = ?", id).ToString(Inv), "bina"));
        kartlar.Add(Ui.Istatistik("Aktif sözleşme", app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `musteri_id` = ? AND `durum` = 'aktif'", id).ToString(Inv), "belge", "mor"));
        // Open findings are reached through the facility join and count the statuses acik,
        // bildirildi and yapildi_beyan. TesisOzeti uses the same status set.
        kartlar.Add(Ui.Istatistik("Açık bulgu", app.Db.DegerTam("SELECT COUNT(*) FROM `bulgu` b JOIN `tesis` t ON t.`id` = b.`tesis_id` WHERE t.`musteri_id` = ? AND b.`durum` IN ('acik', 'bildirildi', 'yapildi_beyan')", id).ToString(Inv), "bocek", "sari"));
        return Ui.Bolum("Özet", Ui.Izgara(kartlar, 2, 10, 0));
    }

    /// <summary>Tesis özeti: son aktivite trendi, kroniklik, canlı kroki ve kısa yol.</summary>
    public static UIElement TesisOzeti(Kayit t, Uygulama app)
    {
        var id = t.Id;
        // A null trend is shown on the activity card as a hint that three visits are needed.
        var trend = BiocideVisitHelper.TesisTrend(app, id);
        // Takes the latest completed visit that has an activity ratio, newest planned date first
        // with id breaking ties. When there is none the result is null and the card shows a dash.
        var aktivite = app.Db.Deger("SELECT `aktivite_orani` FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi' AND `aktivite_orani` IS NOT NULL ORDER BY `planlanan_tarih` DESC, `id` DESC LIMIT 1", id);
        // Counts only active stations. Any nonzero count turns the card red.
        var kronik = app.Db.DegerTam("SELECT COUNT(*) FROM `istasyon` WHERE `tesis_id` = ? AND `kronik` = 1 AND `durum` = 'aktif'", id);
        var acikBulgu = app.Db.DegerTam("SELECT COUNT(*) FROM `bulgu` WHERE `tesis_id` = ? AND `durum` IN ('acik', 'bildirildi', 'yapildi_beyan')", id);
        var istat = Ui.Izgara(
        [
            Ui.Istatistik("Aktif istasyon", app.Db.DegerTam("SELECT COUNT(*) FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif'", id).ToString(Inv), "hedef"),
            Ui.Istatistik("Son aktivite oranı", aktivite == null ? "—" : "%" + BiocideVisitHelper.FormatNumber(aktivite, 1), "nabiz", "turuncu", trend == null ? "Trend için 3 ziyaret gerekir" : "Trend: " + BiocideVisitHelper.TrendAdi(trend)),
            Ui.Istatistik("Kronik istasyon", kronik.ToString(Inv), "uyari", kronik > 0 ? "kirmizi" : "yesil"),
            Ui.Istatistik("Açık bulgu", acikBulgu.ToString(Inv), "bocek", acikBulgu > 0 ? "sari" : "yesil"),
        ], 2, 10, 0);
        // The quick-action buttons share a right and bottom margin, so buttons stay apart when the
        // WrapPanel wraps them.
        var hizli = new WrapPanel();
        foreach (var buton in new[]
        {
            Ui.Buton("Canlı kroki", "ikincil", "harita", () => Gezgin.Sayfa("kroki", new { tesis = id })),
            Ui.Buton("Denetim dosyası", "hayalet", "yazdir", () => Gezgin.Yazdir("tesis", id, "denetim-dosyasi")),
        })
        { buton.Margin = new Thickness(0, 0, 8, 6); hizli.Children.Add(buton); }
        // The plan is built without a click callback, so it is view-only here. Setting kucuk
        // switches labels to the 20-size font and the wider width estimate.
        var veri = BiocideVisitHelper.KrokiHesapla(app, t);
        return Ui.Bolum("Tesis özeti ve kroki (Rev. " + t.Tam("kroki_revizyon").ToString(Inv) + ")", Ui.Dikey(10, istat, hizli,
            Kroki(veri, kucuk: true)));
    }

    /// <summary>İstasyon özeti: etiket kodu, son kontroller ve uyarılar.</summary>
    public static UIElement IstasyonOzeti(Kayit k, Uygulama app)
    {
        var panel = Ui.Dikey(10);
        // Raises the permanent-baiting warning for toxic bait when the run of empty checks reaches
        // the sector threshold, with 3 passed as the default. For example, with a threshold of 3 a
        // count of 3 triggers it and a count of 2 does not.
        if (k.Metin("yem_tipi") == "toksik" && k.Tam("ardisik_toksik_bos") >= app.SektorAyarTam("kalici_yemleme_esik", 3))
            panel.Children.Add(Ui.Uyari("Kalıcı yemleme uyarısı: art arda " + k.Tam("ardisik_toksik_bos") + " kontrolde aktivite görülmedi. Toksik yem yerine toksik olmayan monitör bloğa geçilmesi önerilir."));
        if (k.Bool("kronik"))
            panel.Children.Add(Ui.Uyari("Kronik aktivite: art arda " + k.Tam("ardisik_aktivite") + " kontrolde aktivite.", "hata"));

        // Loads the last 12 checks of this station, newest first, each joined to its visit for the
        // visit number.
        var rows = app.Db.Satirlar(
            "SELECT k.*, z.`ziyaret_no` FROM `istasyon_kontrol` k JOIN `ziyaret` z ON z.`id` = k.`ziyaret_id` WHERE k.`istasyon_id` = ? ORDER BY k.`kontrol_zamani` DESC LIMIT 12",
            k.Id);
        // Missing consumption or catch values show a dash. Bait grams show a dash when yem_islem
        // is empty or "yok".
        var satirlar = rows.Select(r => (object[])
        [
            Ui.IkiSatir(TextFormat.TarihSaatBicim(r["kontrol_zamani"]), r.Metin("ziyaret_no")),
            Ui.SecimRozeti(app, "istasyon_kontrol", "sonuc", r["sonuc"]),
            Cevir.NullVeyaBos(r["tuketim_yuzde"]) ? "—" : "%" + BiocideVisitHelper.FormatNumber(r["tuketim_yuzde"], 0),
            Cevir.NullVeyaBos(r["yakalanan_adet"]) ? "—" : r.Tam("yakalanan_adet").ToString(Inv),
            new[] { "", "yok" }.Contains(r.Metin("yem_islem")) ? "—" : BiocideVisitHelper.FormatNumber(r["yem_g"], 0) + " g",
        ]).ToList();
        // İstasyonun etiket kodu; saha ekranı bu kodla açılabilir.
        var kod = k.Metin("qr_kod");
        // The label is shown even for an empty code. The button that opens the field screen by
        // code is added only when the code is non-empty.
        panel.Children.Add(Ui.ZenginYazi("Etiket kodu: ", (kod, true)));
        if (kod.Length > 0)
            panel.Children.Add(Ui.Buton("Saha ekranında aç", "ikincil", "hedef", () => Gezgin.Sayfa("saha", new { qr = kod })));
        // A row click opens the visit of the clicked check through ziyaret_id, indexing rows in
        // the same order as satirlar.
        panel.Children.Add(Ui.Tablo(
            [new("Zaman", O: "2*"), new("Sonuç"), new("Tüketim"), new("Yakalanan", Sayi: true), new("Yem")],
            satirlar,
            onSatir: i => Gezgin.Ac("ziyaret", rows[i].Tam("ziyaret_id")),
            bos: "Henüz kontrol yok."));
        return Ui.Bolum("Son kontroller", panel);
    }

    /// <summary>Biyosidal ürün özeti: toplam stok, ruhsat durumu ve boş ambalaj.</summary>
    public static UIElement UrunOzeti(Kayit u, Uygulama app)
    {
        // The licence warning applies only to products of type biyosidal. It compares the expiry
        // date with today by ordinal string comparison, which orders dates correctly only when
        // both strings share one fixed-width, year-first format.
        var panel = Ui.Dikey(10);
        // Ruhsatı geçerli olmayan veya süresi biten biyosidal ürün uyarısı.
        if (u.Metin("tur") == "biyosidal" && (u.Metin("ruhsat_durum") != "gecerli" || (!u["ruhsat_bitis"].Bos() && string.CompareOrdinal(BiocideVisitHelper.Tarih(u["ruhsat_bitis"]), TextFormat.Bugun()) < 0)))
            panel.Children.Add(Ui.Uyari("Bu ürün uygulama kalemlerine eklenemez: ruhsat geçerli değil.", "hata"));
        var birim = u.Metin("birim");
        var bakiye = u.Ondalik("mevcut_stok");
        var kritik = u.Ondalik("kritik_stok");
        // The stock card turns red only when a positive critical level is set and stock is below
        // it. With kritik at 0 there is neither an alert color nor a subtitle.
        panel.Children.Add(Ui.Izgara(
        [
            Ui.Istatistik("Toplam stok", BiocideVisitHelper.FormatNumber(bakiye, 3) + " " + birim, "depo", kritik > 0 && bakiye < kritik ? "kirmizi" : "mavi", kritik > 0 ? "Kritik: " + BiocideVisitHelper.FormatNumber(kritik, 2) : null),
            Ui.Istatistik("Biriken boş ambalaj", u.Tam("bos_ambalaj").ToString(Inv), "geri_donusum", "turuncu", "Tehlikeli atık 15 01 10*"),
        ], 2, 10, 0));
        var satirlar = new List<object[]>();
        // Visits the active warehouses in id order and sums this product's lot balances in each
        // one.
        foreach (var d in app.Db.Satirlar("SELECT `id`, `ad` FROM `depo` WHERE `aktif` = 1 ORDER BY `id`"))
        {
            var miktar = BiocideVisitHelper.StokBakiye(app, d.Id, u.Id).Sum(l => l.Miktar);
            // A total within 0.00005 of zero counts as empty and is not listed. For example, a
            // warehouse whose lots add up to 0 does not appear.
            if (Math.Abs(miktar) > 0.00005m) satirlar.Add([d.Metin("ad"), BiocideVisitHelper.FormatNumber(miktar, 3) + " " + birim]);
        }
        panel.Children.Add(Ui.Tablo(["Depo", "Miktar:sag"], satirlar, bos: "Stok yok."));
        return Ui.Bolum("Depolara göre stok", panel);
    }

    /// <summary>Ziyaret özeti: sözleşme eşikleri, MM onayı, uyarı.</summary>
    public static UIElement ZiyaretOzeti(Kayit z, Uygulama app)
    {
        // esik.Aktivite is the contract limit that the visit's activity ratio is compared against
        // on the card below.
        var esik = BiocideVisitHelper.SozlesmeEsikleri(app, z);
        // Coverage is green when missing or at least 100, and yellow below that. Activity is red
        // only when present and above the threshold, so 12.5 against 10 is red and exactly 10 is
        // green. The approval card maps bekliyor, onaylandi and reddedildi to yellow, green and
        // red, anything else to gray, and shows the approver as subtitle when one is set.
        var kartlar = new UIElement[]
        {
            Ui.Istatistik("Kontrol kapsamı", BiocideVisitHelper.FormatPercent(z["kontrol_kapsami"], 1), "hedef", Cevir.NullVeyaBos(z["kontrol_kapsami"]) || z.Ondalik("kontrol_kapsami") >= 100 ? "yesil" : "sari"),
            Ui.Istatistik("Kemirgen aktivite", BiocideVisitHelper.FormatPercent(z["aktivite_orani"], 1), "nabiz", !Cevir.NullVeyaBos(z["aktivite_orani"]) && z.Ondalik("aktivite_orani") > esik.Aktivite ? "kirmizi" : "yesil", "Eşik %" + BiocideVisitHelper.FormatNumber(esik.Aktivite, 1)),
            Ui.Istatistik("Mesul müdür", app.Goster("ziyaret", "mm_onay_durum", z["mm_onay_durum"]) is { Length: > 0 } o ? o : "—", "kalkan", z.Metin("mm_onay_durum") switch { "bekliyor" => "sari", "onaylandi" => "yesil", "reddedildi" => "kirmizi", _ => "gri" }, BiocideVisitHelper.Metin(z["mm_onaylayan"]) is { Length: > 0 } ok ? ok : null),
            Ui.Istatistik("Giriş serbest", z["giris_serbest"].Bos() ? "—" : TextFormat.TarihSaatBicim(z["giris_serbest"]), "saat"),
        };
        var panel = Ui.Dikey(10, Ui.Izgara(kartlar, 2, 10, 0));
        // The stored warnings text is shown only when it is non-empty.
        if (BiocideVisitHelper.Metin(z["uyarilar"]).Length > 0) panel.Children.Add(Ui.Uyari(z.Metin("uyarilar"), "uyari"));
        var islemler = new WrapPanel();
        if (BiocideVisitHelper.AcikZiyaret.Contains(z.Metin("durum")))
        {
            var id = z.Id;
            islemler.Children.Add(Ui.Buton("Saha ekranı", "ana", "ileri", () => Gezgin.Sayfa("saha", new { id })));
        }
        // The WhatsApp button appears only for completed visits for which WhatsappUrl returns a
        // link.
        if (z.Metin("durum") == "tamamlandi" && BiocideVisitHelper.WhatsappUrl(app, z) is { } wa)
            islemler.Children.Add(Ui.Buton("Güvenlik bilgilendirmesi (WhatsApp)", "ikincil", "whatsapp", () => Ileti.Baglanti(wa)));
        // Margins are applied after both optional buttons are added, so each present button gets
        // the same spacing.
        foreach (var buton in islemler.Children.OfType<Button>()) buton.Margin = new Thickness(0, 0, 8, 6);
        // The action row is added only when it holds at least one button.
        if (islemler.Children.Count > 0) panel.Children.Add(islemler);
        return Ui.Bolum("Ziyaret özeti", panel);
    }

    /// <summary>Depo özeti: lot/SKT detayı.</summary>
    public static UIElement DepoOzeti(Kayit d, Uygulama app)
        => Ui.Bolum("Lot ve SKT bazında stok", DepoStokTablosu(app, d.Id));

    /// <summary>Depo stok tablosu: lot + SKT yakınlığı; geçen SKT kırmızı, 60 gün içindeki sarı.</summary>
    public static UIElement DepoStokTablosu(Uygulama app, long depoId)
    {
        // Classifies each lot by expiry. No date shows a gray dash, a date before today gets a red
        // badge, a date up to and including today plus 60 days gets a yellow badge, and any later
        // date is plain text. The comparisons are ordinal on the date strings.
        var bugun = TextFormat.Bugun();
        var yakin = TextFormat.TarihEkle(bugun, 60, "day");
        var satirlar = new List<object[]>();
        var urunler = new List<long>();
        // Skips lots whose quantity is within 0.00005 of zero. This is the same cutoff UrunOzeti
        // uses.
        foreach (var l in BiocideVisitHelper.StokBakiye(app, depoId).Where(l => Math.Abs(l.Miktar) >= 0.00005m))
        {
            // Runs one query per lot for the product name and unit. If the product is not found,
            // the name is empty and no unit is printed.
            var u = app.Db.Satir("SELECT `ticari_ad`, `birim` FROM `urun` WHERE `id` = ?", l.UrunId);
            UIElement skt;
            if (l.Skt is null) skt = Ui.Yazi("—", gri: true);
            else if (string.CompareOrdinal(l.Skt, bugun) < 0) skt = Ui.Rozet(TextFormat.TarihBicim(l.Skt) + " · SKT geçti", "kirmizi", kompakt: true);
            else if (string.CompareOrdinal(l.Skt, yakin) <= 0) skt = Ui.Rozet(TextFormat.TarihBicim(l.Skt) + " · 60 gün içinde", "sari", kompakt: true);
            else skt = Ui.Yazi(TextFormat.TarihBicim(l.Skt), false, 13, false, false);
            // urunler runs parallel to satirlar, so a clicked row index maps back to its product
            // id.
            urunler.Add(l.UrunId);
            satirlar.Add([u?.Metin("ticari_ad") ?? "", l.LotNo.Length > 0 ? l.LotNo : "—", skt, BiocideVisitHelper.FormatNumber(l.Miktar, 3) + " " + u?.Metin("birim")]);
        }
        return Ui.Tablo([new("Ürün", O: "2*"), new("Lot"), new("SKT"), new("Miktar", true)], satirlar,
            onSatir: i => Gezgin.Ac("urun", urunler[i]), bos: "Bu depoda stok yok.");
    }

    /// <summary>Kroki görünümü: plan resmi (yoksa yer tutucu) + renkli istasyon noktaları. <paramref name="tikla"/> verilirse tuvale tıklama oran koordinatı göndererek nokta ekleme interaktifleşir.</summary>
    public static FrameworkElement Kroki(BiocideVisitHelper.KrokiVerisi v, Action<double, double>? tikla = null, bool kucuk = false, long? secili = null)
    {
        // The canvas keeps a fixed logical size and clips at its edges. The Viewbox created at the
        // end scales it uniformly, so every position below is in these units whatever the screen
        // size.
        var tuval = new Canvas { Width = KrokiGenislik, Height = KrokiYukseklik, ClipToBounds = true };
        var cerceve = new Border { Width = KrokiGenislik, Height = KrokiYukseklik, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2) };
        // Resource references let the frame colors follow theme changes.
        cerceve.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        tuval.Children.Add(cerceve);
        var planVar = false;
        // A plan image is attempted only when a path is given. The path must form an absolute URI;
        // a relative path, a missing file or an undecodable image throws and falls through to the
        // placeholder.
        if (v.ResimYolu is not null)
        {
            try
            {
                var kaynak = new BitmapImage();
                kaynak.BeginInit();
                // OnLoad reads the whole image during EndInit. Decode errors therefore surface
                // inside this try, and the file is not kept open afterwards.
                kaynak.CacheOption = BitmapCacheOption.OnLoad;
                kaynak.UriSource = new Uri(v.ResimYolu);
                kaynak.EndInit();
                // Uniform stretch keeps the plan's aspect ratio and may leave margins. Point
                // percentages still refer to the canvas, not to the image.
                tuval.Children.Add(new Image { Source = kaynak, Width = KrokiGenislik, Height = KrokiYukseklik, Stretch = Stretch.Uniform });
                planVar = true;
            }
            catch (Exception) { planVar = false; } // Resim okunamazsa aşağıdaki yer tutucu gösterilir.
        }
        if (!planVar)
        {
            // The placeholder grid has 19 vertical lines every 50 units and 12 horizontal lines
            // every 49.6 units, leaving the canvas edges to the frame.
            for (var x = 1; x < 20; x++) tuval.Children.Add(Cizgi(x * 50, 0, x * 50, KrokiYukseklik));
            for (var y = 1; y < 13; y++) tuval.Children.Add(Cizgi(0, y * 49.6, KrokiGenislik, y * 49.6));
            // The outer outline of 920 by 546 at (40, 37) leaves equal margins on the 1000 by 620
            // canvas. The dashed inner rectangle of 560 by 348 at (220, 136) is centered the same
            // way.
            var cerceveR = new Rectangle { Width = 920, Height = 546, RadiusX = 4, RadiusY = 4, StrokeThickness = 5 };
            cerceveR.SetResourceReference(Shape.StrokeProperty, "MutedBrush");
            Canvas.SetLeft(cerceveR, 40); Canvas.SetTop(cerceveR, 37);
            tuval.Children.Add(cerceveR);
            var ic = new Rectangle { Width = 560, Height = 348, StrokeThickness = 3, StrokeDashArray = [4, 3] };
            ic.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
            Canvas.SetLeft(ic, 220); Canvas.SetTop(ic, 136);
            tuval.Children.Add(ic);
            // The caption is 760 wide at left 120, which centers it. It ignores hit testing, so
            // clicks reach the canvas.
            var uyari = new TextBlock { Text = v.Tesis.Metin("ad") + " · plan resmi yüklenmedi", FontSize = 18, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Width = 760, Opacity = .6, IsHitTestVisible = false };
            uyari.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Canvas.SetLeft(uyari, 120); Canvas.SetTop(uyari, 498);
            tuval.Children.Add(uyari);
        }
        // The click marker is a 26-unit dashed ring, hidden until the first click. It is created
        // here but added after the points, so it draws above them.
        var yakalama = new Ellipse { Width = 26, Height = 26, StrokeThickness = 3, Stroke = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xeb)), StrokeDashArray = [2, 1], Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        foreach (var p in v.Noktalar)
        {
            // Converts percent to canvas units: X 50 and Y 25 give px 500 and py 155. The marker
            // size is Boy times 1.7, so Boy 20 gives 34 units, and the marker is placed by its
            // center.
            double px = p.X / 100 * KrokiGenislik, py = p.Y / 100 * KrokiYukseklik;
            var b = p.Boy * 1.7;
            // Chronic stations get a translucent red halo 18 units wider than the point. It is
            // added before the point so it sits underneath, and it ignores hits so it never blocks
            // clicks.
            if (p.Kronik)
            {
                var halka = new Ellipse { Width = b + 18, Height = b + 18, Fill = new SolidColorBrush(Color.FromArgb(90, 0xdc, 0x26, 0x26)), IsHitTestVisible = false };
                Canvas.SetLeft(halka, px - (b + 18) / 2); Canvas.SetTop(halka, py - (b + 18) / 2); tuval.Children.Add(halka);
            }
            // Round points use half the size as corner radius, and other points use 5. The
            // selected id gets a thicker blue border.
            var nokta = new Border
            {
                Width = b, Height = b,
                CornerRadius = new CornerRadius(p.Yuvarlak ? b / 2 : 5),
                BorderThickness = new Thickness(p.Id == secili ? 5 : 3),
                Background = new SolidColorBrush(RenkAraclari.Coz(p.Renk)),
                BorderBrush = p.Id == secili ? new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xeb)) : Brushes.White,
                Cursor = Cursors.Hand, ToolTip = p.Baslik,
            };
            var istId = p.Id;
            // Marking the event handled stops it from bubbling to the canvas handler. Clicking a
            // point therefore opens the station and does not also report a placement click.
            nokta.MouseLeftButtonUp += (_, e) => { e.Handled = true; Gezgin.Ac("istasyon", istId); };
            Canvas.SetLeft(nokta, px - b / 2); Canvas.SetTop(nokta, py - b / 2);
            tuval.Children.Add(nokta);
            // Etiket noktanın sağına, sığmazsa soluna yerleşir.
            var etiket = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(221, 255, 255, 255)),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(3, 0, 3, 0),
                IsHitTestVisible = false,
                Child = new TextBlock { Text = p.Etiket, FontSize = kucuk ? 20 : 16, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)) },
            };
            // Estimates label width from its character count: 10 units per character plus 8, or
            // 12.5 per character when kucuk is set. A label that would pass x 996 moves to the
            // left of the point: "K12" at px 980 with b 34 would end at 1038, so it starts at 922
            // instead.
            var etiketGenislik = p.Etiket.Length * (kucuk ? 12.5 : 10) + 8;
            Canvas.SetLeft(etiket, px + b / 2 + 3 + etiketGenislik > 996 ? px - b / 2 - 3 - etiketGenislik : px + b / 2 + 3);
            // Shifts the label up by 11, or by 14 with the larger font, to line it up with the
            // point's center.
            Canvas.SetTop(etiket, py - (kucuk ? 14 : 11));
            tuval.Children.Add(etiket);
        }
        tuval.Children.Add(yakalama); // üstte
        if (tikla is not null)
        {
            tuval.Cursor = Cursors.Cross;
            tuval.Background = Brushes.Transparent; // boş yerde de tıklanabilsin
            // Converts the click position to percent, clamps it to 0..100 and rounds it to one
            // decimal, with halves rounded away from zero. For example, x 333.37 gives 33.3 and y
            // 124 gives 20. The marker is offset by half its 26-unit size so it centers on the
            // click, then the callback receives the two values.
            tuval.MouseLeftButtonUp += (_, e) =>
            {
                var konum = e.GetPosition(tuval);
                var x = Math.Round(Math.Clamp(konum.X / KrokiGenislik * 100, 0, 100), 1, MidpointRounding.AwayFromZero);
                var y = Math.Round(Math.Clamp(konum.Y / KrokiYukseklik * 100, 0, 100), 1, MidpointRounding.AwayFromZero);
                Canvas.SetLeft(yakalama, konum.X - 13); Canvas.SetTop(yakalama, konum.Y - 13);
                yakalama.Visibility = Visibility.Visible;
                tikla(x, y);
            };
        }
        // The Viewbox scales the fixed canvas uniformly, both up and down, to fit the space it is
        // given.
        var ekran = new Viewbox { Child = tuval, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, HorizontalAlignment = HorizontalAlignment.Stretch };
        var ogeler = Ui.Dikey(6, ekran, Lejant(v));
        // Stations listed in Konumsuz have no plan coordinates, so they can only be named here,
        // not drawn.
        if (v.Konumsuz.Count > 0) ogeler.Children.Add(Ui.Ipucu("Krokide konumu girilmemiş istasyonlar: " + string.Join(", ", v.Konumsuz)));
        return ogeler;
    }

    /// <summary>
    /// Builds a one-unit grid line for the placeholder. It ignores hits so clicks pass through to
    /// the canvas, and its color follows the LineBrush resource.
    /// </summary>
    static Line Cizgi(double x1, double y1, double x2, double y2)
    {
        var cizgi = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, StrokeThickness = 1, IsHitTestVisible = false };
        cizgi.SetResourceReference(Shape.StrokeProperty, "LineBrush");
        return cizgi;
    }

    /// <summary>Kroki bilgi satırı: mod renk semantiği + dönem + tür sembolü.</summary>
    static UIElement Lejant(BiocideVisitHelper.KrokiVerisi v)
    {
        var panel = new WrapPanel();
        // Heat mode "isi" shows a four-step activity scale and the period from Bas to Bit. Every
        // other mode shows the colors of last-check results.
        if (v.Mod == "isi")
        {
            foreach (var (renk, ad) in new[] { ("#22c55e", "Aktivite yok"), ("#facc15", "Düşük"), ("#f97316", "Orta"), ("#dc2626", "Yüksek") })
                LejantOgesi(renk, ad, false);
            var donem = Ui.Yazi("Dönem: " + TextFormat.TarihBicim(v.Bas) + " – " + TextFormat.TarihBicim(v.Bit) + " ·", true, 12, false, false);
            donem.Margin = new Thickness(0, 2, 6, 2);
            panel.Children.Add(donem);
        }
        else
        {
            // Takes colors and names from SonucHex and Sonuclar under the same six codes, followed
            // by the gray no-check entry and the chronic ring.
            foreach (var kod in new[] { "temiz", "aktivite", "hasarli", "kayip", "yer_degismis", "erisilemedi" })
                LejantOgesi(BiocideVisitHelper.SonucHex[kod], BiocideVisitHelper.Sonuclar[kod], false);
            LejantOgesi("#94a3b8", "Kontrol yok", false);
            LejantOgesi("#ffffff", "Kronik", true);
        }
        // Sembol lejantı: kemirgen yuvarlak, böcek köşeli.
        var sembol = Ui.Yazi("Yuvarlak: kemirgen, kare: böcek/EFK/feromon", true, 12, false, false);
        sembol.Margin = new Thickness(0, 2, 0, 2);
        panel.Children.Add(sembol);
        return panel;

        // Local function that appends each entry to panel. It can be called above its declaration
        // because a local function is in scope throughout its enclosing method.
        void LejantOgesi(string renk, string ad, bool halka = false)
        {
            var oge = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 12, 2) };
            var daire = new Ellipse { Width = 11, Height = 11, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            // The ring variant imitates the red halo Kroki draws around chronic stations, and it
            // ignores the renk argument.
            if (halka)
            {
                daire.Fill = Brushes.White;
                daire.Stroke = new SolidColorBrush(Color.FromArgb(176, 0xdc, 0x26, 0x26));
                daire.StrokeThickness = 3;
            }
            else daire.Fill = new SolidColorBrush(RenkAraclari.Coz(renk));
            oge.Children.Add(daire);
            oge.Children.Add(Ui.Yazi(ad, false, 12, false, false));
            panel.Children.Add(oge);
        }
    }
}
