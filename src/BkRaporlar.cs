/*
 * Builds four report pages as WPF element trees: an activity trend for one facility, product and
 * active-ingredient usage, lot traceability with near-expiry stock, and per-contract
 * profitability. Each page reads its filters from the page context parameters and queries the
 * database directly through app.Db. Unless Karlilik refuses access, each page starts with a
 * FiltreCubugu bar. The bar's Göster button rewrites the parameters and calls Yenile, so the page
 * is rebuilt from those parameters on every apply. Donem turns the 'bas'/'bit' parameters into a
 * yyyy-MM-dd range, using a default window that each report passes in.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>
/// Zamana göre detay raporları — aktivite trendi, ürün/aktif madde kullanımı, lot
/// izlenebilirliği ve kârlılık — ile bunların ortak yardımcıları.
///
/// Zaman aralığı bu raporlarda <see cref="BkRaporlar.Donem"/> ile okunan sayfa bağlamı
/// parametrelerinde ('bas'/'bit') tutulur.
/// </summary>
public static class BkRaporlar
{
    /// <summary>
    /// Every date and number string built here goes through the invariant culture, so parameter
    /// values and displayed counts do not depend on the thread culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Exact parse: any string not in yyyy-MM-dd form makes ParseExact throw FormatException.
    /// FiltreCubugu therefore depends on receiving bas/bit in that form, as Donem produces them.
    /// </summary>
    static DateTime Gun(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", Inv);

    /// <summary>
    /// Başlangıç/bitiş: 'bas'/'bit' parametreleri; yoksa başlangıç bugünden gunGeri gün öncesi, bitiş bugün.
    /// Ters sırada verilirse yer değiştirilir.
    /// </summary>
    public static (string Bas, string Bit) Donem(SayfaBaglami b, int gunGeri)
    {
        string bas = BiocideVisitHelper.Tarih(b.Al("bas"));
        string bit = BiocideVisitHelper.Tarih(b.Al("bit"));
        // A missing or unparseable start falls back to today minus gunGeri days. For example,
        // Donem(b, 180) with no 'bas' starts 180 days before today.
        bas = Alan.TarihCoz(bas) ?? TextFormat.TarihEkle(TextFormat.Bugun(), -gunGeri, "day");
        bit = Alan.TarihCoz(bit) ?? TextFormat.Bugun();
        // An ordinal string comparison orders fixed-width yyyy-MM-dd dates chronologically. A
        // start later than the end is swapped so the SQL range filters always receive bas ≤ bit.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        return (bas, bit);
    }

    /// <summary>Filtre çubuğu: ekler, dönem seçimi (yalnız <paramref name="bas"/> ve <paramref name="bit"/> varsa) ve Göster düğmesi.</summary>
    public static UIElement FiltreCubugu(SayfaBaglami b, string? bas, string? bit,
        IEnumerable<(UIElement Oge, Func<(string Ad, string Deger)> Deger)> ekler)
    {
        // Each child gets the same right and vertical margin in Ekle, so items wrap with even
        // spacing.
        var w = new WrapPanel();
        void Ekle(UIElement o)
        {
            if (o is FrameworkElement f) f.Margin = new Thickness(0, 4, 10, 4);
            w.Children.Add(o);
        }

        // The extras are materialised once because they are enumerated twice: to place the
        // controls, and again inside the button handler to read their values.
        var ekList = ekler.ToList();
        TarihAlani? basG = null, bitG = null;
        foreach (var (oge, _) in ekList) Ekle(oge);
        // Date pickers appear only when both bounds are given. LotIzlenebilirlik passes nulls and
        // gets no period selection, so basG/bitG stay null and no 'bas'/'bit' is written.
        if (bas != null && bit != null)
        {
            var et = Ui.Yazi("Dönem", false, 13, true);
            et.VerticalAlignment = VerticalAlignment.Center;
            Ekle(et);
            basG = Ui.Tarih(null, Gun(bas)); basG.Width = 150; Ekle(basG);
            bitG = Ui.Tarih(null, Gun(bit)); bitG.Width = 150; Ekle(bitG);
        }
        Ekle(Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // Clearing first drops every parameter not re-supplied below. An extra with an empty
            // value is simply omitted, so the report falls back to its default for that filter.
            b.Parametreler.Clear();
            foreach (var (_, deger) in ekList)
            {
                var (ad, deg) = deger();
                if (!string.IsNullOrEmpty(deg)) b.Parametreler[ad] = deg;
            }
            // An empty date picker leaves 'bas' unset, and the next Donem call restores the
            // default window.
            if (basG?.Deger is { } a) b.Parametreler["bas"] = a.ToString("yyyy-MM-dd", Inv);
            if (bitG?.Deger is { } c) b.Parametreler["bit"] = c.ToString("yyyy-MM-dd", Inv);
            // Yenile rebuilds the page, which calls the report method again with the new
            // parameters.
            b.Yenile();
        }));
        return Ui.Kart(w);
    }

    // ------------------------------------------------------------------ aktivite trendi

    /// <summary>Aktivite trendi: ziyaret bazında kemirgen aktivite oranı.</summary>
    public static object AktiviteTrend(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = Donem(b, 180);
        string tesisMetin = BiocideVisitHelper.Metin(b.Al("tesis"));
        // A non-numeric or missing 'tesis' parameter yields 0, meaning no explicit facility was
        // chosen.
        long tesisId = Cevir.SayisalMi(tesisMetin) ? Cevir.Tam(tesisMetin) : 0;
        var tesisler = app.Db.Satirlar("SELECT t.`id`, t.`ad`, m.`unvan` FROM `tesis` t "
            + "JOIN `musteri` m ON m.`id` = t.`musteri_id` WHERE t.`aktif` = 1 ORDER BY m.`unvan`, t.`ad`")
            .Select(t => new SecimOgesi(t.Id.ToString(Inv), t.Metin("unvan") + " — " + t.Metin("ad"))).ToList();
        // With no choice made, the facility with the most completed visits carrying an activity
        // rate is preselected; ties go to the lowest tesis_id. If that lookup gives 0, the first
        // facility in the ordered list is used.
        if (tesisId == 0 && tesisler.Count > 0)
        {
            tesisId = app.Db.DegerTam("SELECT `tesis_id` FROM `ziyaret` WHERE `durum` = 'tamamlandi' AND "
                + "`aktivite_orani` IS NOT NULL GROUP BY `tesis_id` ORDER BY COUNT(*) DESC, `tesis_id` LIMIT 1");
            if (tesisId == 0)
            {
                tesisId = Cevir.Tam(tesisler[0].Deger);
            }
        }
        var secim = Ui.Secim(null, tesisler, tesisId != 0 ? tesisId.ToString(Inv) : null, "Tesis seçin");
        secim.Width = 420;
        var kok = Ui.Dikey(16,
            FiltreCubugu(b, bas, bit, [(secim, () => ("tesis", secim.SeciliDeger))]));
        // A stale id that matches no row still yields null, which shows the empty "Tesis seçin."
        // card instead of the report.
        var tesis = tesisId != 0 ? app.Db.Satir("SELECT * FROM `tesis` WHERE `id` = ?", tesisId) : null;
        if (tesis is null)
        {
            kok.Children.Add(Ui.Kart(Ui.Bos("Tesis seçin.", "grafik")));
            return kok;
        }
        var esik = BiocideVisitHelper.SozlesmeEsikleri(app, new Kayit { ["tesis_id"] = tesisId });
        var ziyaretler = app.Db.Satirlar("SELECT * FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi' "
            + "AND `planlanan_tarih` >= ? AND `planlanan_tarih` <= ? ORDER BY `planlanan_tarih`, `id`", tesisId, bas, bit);
        // Chart points are keyed by the formatted visit date. Two visits on the same date share
        // one key, and the later one in id order overwrites the earlier. The average and
        // exceedance count therefore run over distinct dates, while the Ziyaret count covers every
        // visit.
        var noktalar = new OrderedDictionary<string, decimal>();
        var satirlar = new List<object[]>();
        foreach (var z in ziyaretler)
        {
            decimal efk = app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`yakalanan_adet`), 0) FROM `istasyon_kontrol` k "
                + "JOIN `istasyon` i ON i.`id` = k.`istasyon_id` WHERE k.`ziyaret_id` = ? AND i.`tip` = 'efk'", z.Id);
            decimal fer = app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`yakalanan_adet`), 0) FROM `istasyon_kontrol` k "
                + "JOIN `istasyon` i ON i.`id` = k.`istasyon_id` WHERE k.`ziyaret_id` = ? AND i.`tip` = 'feromon'", z.Id);
            object? oranD = z["aktivite_orani"];
            if (!Cevir.NullVeyaBos(oranD))
            {
                // Points are stored rounded to one decimal, so the average and the exceedance
                // count below use the rounded values.
                noktalar[TextFormat.TarihBicim(z["planlanan_tarih"])] = BiocideVisitHelper.RoundHalfAway(Cevir.Ondalik(oranD), 1);
            }
            // The row badge compares the unrounded rate with the contract threshold. A visit
            // without a rate is never flagged and shows "—".
            bool asim = !Cevir.NullVeyaBos(oranD) && Cevir.Ondalik(oranD) > esik.Aktivite;
            object aktivite = Cevir.NullVeyaBos(oranD) ? "—" : asim
                ? Ui.Rozet("%" + BiocideVisitHelper.FormatNumber(oranD, 1), "kirmizi", true) : "%" + BiocideVisitHelper.FormatNumber(oranD, 1);
            satirlar.Add([TextFormat.TarihBicim(z["planlanan_tarih"]), z.Metin("ziyaret_no"),
                aktivite, BiocideVisitHelper.FormatPercent(z["kontrol_kapsami"], 1),
                BiocideVisitHelper.FormatNumber(efk, 0), BiocideVisitHelper.FormatNumber(fer, 0)]);
        }
        string trend = BiocideVisitHelper.TesisTrend(app, tesisId);
        kok.Children.Add(Ui.DengeliIzgara(
        [
            Ui.Istatistik("Ziyaret", ziyaretler.Count.ToString(Inv), "takvim", "mavi"),
            Ui.Istatistik("Ortalama aktivite", noktalar.Count > 0 ? "%" + BiocideVisitHelper.FormatNumber(noktalar.Values.Average(), 1) : "—", "nabiz", "turuncu",
                "Eşik %" + BiocideVisitHelper.FormatNumber(esik.Aktivite, 1)),
            Ui.Istatistik("Eşik aşımı", noktalar.Values.Count(v => v > esik.Aktivite).ToString(Inv), "uyari", "kirmizi"),
            Ui.Istatistik("Trend", BiocideVisitHelper.TrendAdi(trend), "artis", trend == "yukselen" ? "kirmizi" : "yesil"),
        ], 4, 16, 200));
        kok.Children.Add(Ui.Kart(noktalar.Count > 0
            ? Ui.CubukGrafik(noktalar.Select(kv => (kv.Key, (double)kv.Value)), "sayi", 180)
            : Ui.Bos("Bu dönemde aktivite verisi yok.", "grafik"), "Ziyaret bazında kemirgen aktivite oranı (%)"));
        // Row index i maps straight to ziyaretler[i] because satirlar gets exactly one row per
        // visit, in the same order.
        kok.Children.Add(Ui.Kart(Ui.Tablo(["Tarih", "Ziyaret", "Aktivite", "Kapsam", "EFK yakalama:sag", "Feromon:sag"], satirlar,
            onSatir: i => Gezgin.Ac("ziyaret", ziyaretler[i].Id), bos: "Dönemde tamamlanan ziyaret yok."), "Ziyaretler"));
        // Dönemde en çok aktivite görülen istasyonlar.
        var top = app.Db.Satirlar("SELECT i.`id`, i.`no`, i.`tip`, i.`bolum`, i.`kronik`, COUNT(*) AS n "
            + "FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id` "
            + "WHERE i.`tesis_id` = ? AND k.`aktivite_var` = 1 AND k.`kontrol_zamani` >= ? AND k.`kontrol_zamani` <= ? "
            + "GROUP BY i.`id`, i.`no`, i.`tip`, i.`bolum`, i.`kronik` ORDER BY COUNT(*) DESC, i.`no` LIMIT 10",
            tesisId, bas + " 00:00:00", bit + " 23:59:59");
        // The station number is bolded in both branches; chronic stations also get a red badge
        // next to it.
        var topSat = top.Select(r => new object[]
        {
            r.Bool("kronik") ? Ui.Yatay(6, Ui.Kalin(r.Metin("no")), Ui.Rozet("Kronik", "kirmizi", true)) : Ui.Kalin(r.Metin("no")),
            BiocideVisitHelper.StationTypeName(r["tip"]), r.Metin("bolum"), r.Tam("n").ToString(Inv),
        }).ToList();
        kok.Children.Add(Ui.Izgara(
        [
            Ui.Kart(Ui.Tablo([new TabloSutunu("İstasyon"), new TabloSutunu("Tip", false, "2*"), new TabloSutunu("Bölüm", false, "2*"), new TabloSutunu("Aktivite", true)],
                topSat, onSatir: i => Gezgin.Ac("istasyon", top[i].Id), bos: "Aktivite yok."), "En aktif 10 istasyon"),
            Ui.Kart(BkArayuz.Kroki(BiocideVisitHelper.KrokiHesapla(app, tesis, "isi", bas, bit)), "Isı haritası"),
        ], 2, 16, 420));
        return kok;
    }

    // ------------------------------------------------------------------ ürün / aktif madde kullanımı

    /// <summary>Ürün/aktif madde kullanımı: uygulama kalemlerinden ürün ve aktif madde bazında.</summary>
    public static object UrunKullanim(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = Donem(b, 90);
        // No extra filters are passed, so only the period pickers and the Göster button appear.
        var kok = Ui.Dikey(16, FiltreCubugu(b, bas, bit, []));
        // Aktif madde miktarı = preparat miktarı × aktif madde yüzdesi — sıvılarda yoğunluk 1 kabul
        // edildiğinden yaklaşıktır; il sağlık müdürlüğü denetiminde stok dökümüyle karşılaştırılır.
        var rows = app.Db.Satirlar(
            "SELECT u.`id`, u.`ticari_ad`, u.`aktif_madde`, u.`birim`, u.`ruhsat_no`, COUNT(*) AS n, "
            + "COALESCE(SUM(k.`miktar_birim`), 0) AS miktar, COALESCE(SUM(k.`aktif_madde_g`), 0) AS am, "
            + "COALESCE(SUM(k.`maliyet`), 0) AS maliyet, "
            + "SUM(CASE WHEN t.`gida_alani` = 1 THEN 1 ELSE 0 END) AS gida, "
            + "SUM(CASE WHEN k.`override_gerekce` IS NOT NULL AND k.`override_gerekce` <> '' THEN 1 ELSE 0 END) AS ovr "
            + "FROM `ziyaret_uygulama` k JOIN `ziyaret` z ON z.`id` = k.`ziyaret_id` "
            + "JOIN `urun` u ON u.`id` = k.`urun_id` JOIN `tesis` t ON t.`id` = z.`tesis_id` "
            + "WHERE z.`durum` = 'tamamlandi' AND z.`planlanan_tarih` >= ? AND z.`planlanan_tarih` <= ? "
            + "GROUP BY u.`id`, u.`ticari_ad`, u.`aktif_madde`, u.`birim`, u.`ruhsat_no` ORDER BY u.`ticari_ad`",
            bas, bit);
        // paraGor is read once and gates both the per-row cost cells and the footer total.
        bool paraGor = BiocideVisitHelper.ParaGorur(app);
        // The total is summed from the grouped rows even when it will not be displayed.
        decimal toplam = rows.Sum(r => r.Ondalik("maliyet"));
        // Each result row is one product: n counts its application lines, gida counts the lines at
        // food-area facilities, and ovr counts the lines with a non-empty override reason, which
        // get a red badge.
        var satirlar = rows.Select(r => new object[]
        {
            Ui.Kalin(r.Metin("ticari_ad")), r.Metin("ruhsat_no"), r.Metin("aktif_madde"),
            r.Tam("n").ToString(Inv), BiocideVisitHelper.FormatNumber(r["miktar"], 3) + " " + r.Metin("birim"),
            "≈ " + BiocideVisitHelper.FormatNumber(r["am"], 2) + " g", r.Tam("gida").ToString(Inv),
            r.Tam("ovr") > 0 ? Ui.Rozet(r.Tam("ovr").ToString(Inv), "kirmizi", true) : "0",
            paraGor ? TextFormat.ParaBicim(r["maliyet"]) : "—",
        }).ToList();
        // The footer supplies one cell for each of the nine columns, with only the first and last
        // filled.
        var tablo = Ui.Tablo(
            [new TabloSutunu("Ürün", false, "2*", 150), new TabloSutunu("Ruhsat no"), new TabloSutunu("Aktif madde", false, "2*", 120),
            new TabloSutunu("Kalem", true), new TabloSutunu("Miktar", true), new TabloSutunu("Aktif madde (g)", true),
            new TabloSutunu("Gıda alanında", true), new TabloSutunu("Override", true), new TabloSutunu("Maliyet", true)],
            satirlar, altBilgi: [Ui.Kalin("Toplam"), BkArayuz.EmptyText(), BkArayuz.EmptyText(), BkArayuz.EmptyText(), BkArayuz.EmptyText(),
                BkArayuz.EmptyText(), BkArayuz.EmptyText(), BkArayuz.EmptyText(), paraGor ? Ui.Kalin(TextFormat.ParaBicim(toplam)) : BkArayuz.EmptyText()],
            onSatir: i => Gezgin.Ac("urun", rows[i].Id), bos: "Dönemde biyosidal kullanım yok.");
        kok.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 980), "Ürün ve aktif madde bazında kullanım"));
        kok.Children.Add(Ui.Ipucu("Aktif madde miktarı preparat miktarı × aktif madde yüzdesiyle hesaplanır; sıvılarda yoğunluk 1 kabul edildiği için "
            + "yaklaşıktır. İl sağlık müdürlüğü denetiminde stok giriş-çıkış dökümüyle (Stok fişleri) karşılaştırın."));
        return kok;
    }

    // ------------------------------------------------------------------ lot izlenebilirliği

    /// <summary>Lot izlenebilirliği: bir lot için stok hareketleri ve müşteride kullanıldığı yerler.</summary>
    public static object LotIzlenebilirlik(Uygulama app, SayfaBaglami b)
    {
        string secili = BiocideVisitHelper.Metin(b.Al("lot"));
        // The lot list covers every non-empty lot number ever recorded on a stock slip line.
        var lotlar = app.Db.Kolon("SELECT DISTINCT `lot_no` FROM `stok_fis_kalem` "
            + "WHERE `lot_no` IS NOT NULL AND `lot_no` <> '' ORDER BY `lot_no`").Select(v => Cevir.Metin(v)).ToList();
        var secim = Ui.Secim(null, lotlar.Select(l => new SecimOgesi(l, l)),
            secili.Length > 0 ? secili : null, "Lot seçin");
        secim.Width = 220;
        var kok = Ui.Dikey(16, FiltreCubugu(b, null, null, [(secim, () => ("lot", secim.SeciliDeger))]));
        // Without a selected lot, only the expiring-stock table below is shown.
        if (secili.Length > 0)
        {
            var hareketler = app.Db.Satirlar(
                "SELECT f.`id`, f.`fis_no`, f.`tur`, f.`tarih`, f.`kaynak_depo_id`, f.`hedef_depo_id`, f.`ziyaret_id`, "
                + "k.`miktar`, u.`ticari_ad`, u.`birim` FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` "
                + "JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`lot_no` = ? ORDER BY f.`tarih`, f.`id`", secili);
            var sat = new List<object[]>();
            var musteriToplam = new OrderedDictionary<string, decimal>();
            foreach (var h in hareketler)
            {
                // A movement with no visit, or whose visit row no longer exists, keeps an empty
                // location and adds nothing to the customer totals.
                object yer = "";
                if (!Cevir.Bos(h["ziyaret_id"]))
                {
                    var z = app.Db.Satir("SELECT z.`id`, z.`ziyaret_no`, z.`form_no`, t.`ad` AS tesis, m.`unvan` "
                        + "FROM `ziyaret` z JOIN `tesis` t ON t.`id` = z.`tesis_id` "
                        + "JOIN `musteri` m ON m.`id` = z.`musteri_id` WHERE z.`id` = ?", h.Tam("ziyaret_id"));
                    if (z is not null)
                    {
                        yer = Ui.IkiSatir(z.Metin("unvan") + " — " + z.Metin("tesis"),
                            BiocideVisitHelper.Metin(z["form_no"]).Length > 0 ? z.Metin("form_no") : z.Metin("ziyaret_no"));
                        string unvan = z.Metin("unvan");
                        // Totals are keyed by customer title, so two customers with the same title
                        // are merged into one row. Insertion order follows the movement dates.
                        musteriToplam[unvan] = (musteriToplam.TryGetValue(unvan, out var cur) ? cur : 0) + h.Ondalik("miktar");
                    }
                }
                sat.Add([TextFormat.TarihBicim(h["tarih"]), h.Metin("fis_no"), Ui.SecimRozeti(app, "stok_fis", "tur", h["tur"]),
                    h.Metin("ticari_ad"), Cevir.Bos(h["kaynak_depo_id"]) ? "—" : app.GorunumAdi("depo", h.Tam("kaynak_depo_id")),
                    Cevir.Bos(h["hedef_depo_id"]) ? "—" : app.GorunumAdi("depo", h.Tam("hedef_depo_id")),
                    BiocideVisitHelper.FormatNumber(h["miktar"], 4) + " " + h.Metin("birim"), yer]);
            }
            kok.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(
                [new TabloSutunu("Tarih"), new TabloSutunu("Fiş"), new TabloSutunu("Tür"), new TabloSutunu("Ürün", false, "2*", 120),
                new TabloSutunu("Kaynak", false, "2*", 110), new TabloSutunu("Hedef", false, "2*", 110), new TabloSutunu("Miktar", true),
                new TabloSutunu("Kullanıldığı yer", false, "3*", 180)], sat,
                onSatir: i => Gezgin.Ac("stok_fis", hareketler[i].Id), bos: "Bu lot için hareket yok."), 1000),
                $"Lot {secili} hareketleri"));
            kok.Children.Add(Ui.Kart(Ui.Tablo(["Müşteri", "Kullanılan:sag"],
                musteriToplam.Select(kv => new object[] { kv.Key, BiocideVisitHelper.FormatNumber(kv.Value, 4) }),
                bos: "Bu lot henüz müşteride kullanılmadı."), "Geri çağırma: lotun kullanıldığı müşteriler"));
        }
        // SKT'si 60 gün içinde dolan ya da geçmiş stok (depolar arası).
        string bugun = TextFormat.Bugun();
        string esik = TextFormat.TarihEkle(bugun, 60, "day");
        var skt = new List<object[]>();
        foreach (var d in app.Db.Satirlar("SELECT `id`, `ad` FROM `depo` WHERE `aktif` = 1 ORDER BY `id`"))
        {
            foreach (var bak in BiocideVisitHelper.StokBakiye(app, d.Id))
            {
                // A balance is skipped when its quantity is effectively zero (at most 0.00005),
                // when it has no expiry date, or when it expires after the 60-day limit.
                if (bak.Miktar <= 0.00005m || bak.Skt is null || string.CompareOrdinal(bak.Skt, esik) > 0) continue;
                var urun = app.Db.Satir("SELECT `ticari_ad`, `birim` FROM `urun` WHERE `id` = ?", bak.UrunId);
                // Already expired lots get a red badge. Lots expiring today or later within the
                // window get a yellow one, because today is not less than bugun.
                skt.Add([d.Metin("ad"), urun?.Metin("ticari_ad") ?? "", bak.LotNo,
                    Ui.Rozet(TextFormat.TarihBicim(bak.Skt),
                        string.CompareOrdinal(bak.Skt, bugun) < 0 ? "kirmizi" : "sari", true),
                    BiocideVisitHelper.FormatNumber(bak.Miktar, 3) + " " + (urun?.Metin("birim") ?? "")]);
            }
        }
        kok.Children.Add(Ui.Kart(Ui.Tablo([new TabloSutunu("Depo", false, "2*"), new TabloSutunu("Ürün", false, "2*"),
            new TabloSutunu("Lot"), new TabloSutunu("SKT"), new TabloSutunu("Kalan", true)], skt,
            bos: "60 gün içinde son kullanma tarihi dolan stok yok."),
            "SKT'si 60 gün içinde dolan ya da geçmiş stok"));
        return kok;
    }

    // ------------------------------------------------------------------ kârlılık

    /// <summary>Kârlılık: sözleşme bazında tahakkuk − (sarf + işçilik); yöneticiye özel.</summary>
    public static object Karlilik(Uygulama app, SayfaBaglami b)
    {
        // The permission check runs before any query, so unauthorised users get only the warning
        // element, with no filter bar.
        if (!BiocideVisitHelper.ParaGorur(app))
        {
            return Ui.Uyari("Bu rapor fiyat ve maliyet bilgisi içerdiği için yalnızca yönetici, operasyon ve muhasebe tarafından görüntülenir.");
        }
        var (bas, bit) = Donem(b, 90);
        var kok = Ui.Dikey(16, FiltreCubugu(b, bas, bit, []));
        decimal topTah = 0, topMal = 0;
        // Only contracts in the listed statuses are reported; other statuses never appear, even
        // with activity in the period.
        var soz = app.Db.Satirlar("SELECT s.*, m.`unvan`, t.`ad` AS tesis FROM `sozlesme` s "
            + "JOIN `musteri` m ON m.`id` = s.`musteri_id` JOIN `tesis` t ON t.`id` = s.`tesis_id` "
            + "WHERE s.`durum` IN ('aktif', 'sona_erdi', 'askida') ORDER BY m.`unvan`");
        var satirlar = new List<object[]>();
        foreach (var s in soz)
        {
            // Tahakkuk/ek işin tutarı toplanır; iskonto düşülür.
            decimal tah = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`tutar` - COALESCE(`iskonto`, 0)), 0) FROM `cari_hareket` WHERE `sozlesme_id` = ? "
                + "AND `tur` IN ('tahakkuk', 'ek_is') AND `tarih` >= ? AND `tarih` <= ?", s.Id, bas, bit);
            // Costs and durations come only from completed visits planned inside the period, so
            // they share the date window of the charges.
            var z = app.Db.Satir("SELECT COUNT(*) AS n, COALESCE(SUM(`sarf_maliyeti`), 0) AS sarf, "
                + "COALESCE(SUM(`iscilik_maliyeti`), 0) AS isc, COALESCE(SUM(`sure_dk`), 0) AS dk, "
                + "COALESCE(SUM(`planlanan_sure_dk`), 0) AS pdk FROM `ziyaret` WHERE `sozlesme_id` = ? "
                + "AND `durum` = 'tamamlandi' AND `planlanan_tarih` >= ? AND `planlanan_tarih` <= ?", s.Id, bas, bit);
            decimal mal = z.Ondalik("sarf") + z.Ondalik("isc");
            decimal kar = tah - mal;
            topTah += tah;
            topMal += mal;
            long n = z.Tam("n");
            // Duration deviation is (actual − planned) / planned × 100, rounded away from zero.
            // For example, 130 minutes against 100 planned gives 30, and 90 against 100 gives −10.
            // A planned total of 0 gives null to avoid division by zero, and the cell shows "—".
            long? sap = z.Tam("pdk") > 0 ? (long)Math.Round((z.Tam("dk") - z.Tam("pdk")) / (double)z.Tam("pdk") * 100, MidpointRounding.AwayFromZero) : null;
            satirlar.Add([s.Metin("sozlesme_no"), s.Metin("unvan") + " — " + s.Metin("tesis"),
                n.ToString(Inv), TextFormat.ParaBicim(tah), TextFormat.ParaBicim(z["sarf"]), TextFormat.ParaBicim(z["isc"]),
                kar < 0 ? Ui.Rozet(TextFormat.ParaBicim(kar), "kirmizi", true) : Ui.Kalin(TextFormat.ParaBicim(kar)),
                n > 0 ? TextFormat.ParaBicim(BiocideVisitHelper.RoundHalfAway(kar / n, 2)) : "—",
                sap is { } d ? (d > 15 ? Ui.Rozet("+%" + d, "sari", true) : (d > 0 ? "+" : "") + "%" + d) : "—"]);
        }
        // The summary cards use the totals accumulated in the loop, so they cover exactly the
        // contracts listed in the table.
        kok.Children.Add(Ui.Izgara(
        [
            Ui.Istatistik("Tahakkuk (KDV hariç)", TextFormat.ParaBicim(topTah), "para", "yesil"),
            Ui.Istatistik("Sarf + işçilik", TextFormat.ParaBicim(topMal), "hesap", "turuncu"),
            Ui.Istatistik("Brüt kâr", TextFormat.ParaBicim(topTah - topMal), "artis", topTah - topMal < 0 ? "kirmizi" : "mavi"),
        ], 3, 16, 200));
        var tablo = Ui.Tablo(
            [new TabloSutunu("Sözleşme"), new TabloSutunu("Müşteri / tesis", false, "3*", 200), new TabloSutunu("Ziyaret", true), new TabloSutunu("Tahakkuk", true),
            new TabloSutunu("Sarf", true), new TabloSutunu("İşçilik", true), new TabloSutunu("Kâr", true),
            new TabloSutunu("Ziyaret başı kâr", true), new TabloSutunu("Süre sapması", true)],
            satirlar, onSatir: i => Gezgin.Ac("sozlesme", soz[i].Id), bos: "Sözleşme yok.");
        kok.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 1050), "Sözleşme bazında kârlılık"));
        kok.Children.Add(Ui.Ipucu("Sarf maliyeti uygulama kalemlerindeki miktar × ürünün ağırlıklı ortalama alış maliyetidir; "
            + "işçilik sahada geçen süre × uygulayıcının saat maliyetidir. Süre sapması, gerçekleşen sürenin plandaki ziyaret süresinden farkıdır."));
        return kok;
    }
}
