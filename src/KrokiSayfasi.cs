/*
 * Builds the live station-sketch page for one facility. Ciz takes the facility id from the "tesis"
 * parameter, or from the record id when "v" is "tesis"; if no id resolves, it shows a table for
 * picking a facility. For a facility it loads the active stations and shows the sketch in "durum"
 * or "isi" mode with a date range. Beside the sketch go a revision card with an approval button
 * and, with write rights, add and move forms whose X/Y fields clicks on the sketch fill.
 * Navigation rewrites b.Parametreler and calls b.Yenile; save handlers run inside BkArayuz.Dene
 * and refresh the page when it returns true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>İstasyon krokisi: son durum / ısı haritası, konum ekleme ve taşıma, revizyon onayı.</summary>
public static class KrokiSayfasi
{
    /// <summary>
    /// Ids and yyyy-MM-dd date strings are formatted with the invariant culture, so parameters read
    /// the same whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the facility picker when no id resolves, an empty-state card when the record is
    /// missing, and otherwise a SayfaIcerigi with the sketch, side panel and station table.
    /// </summary>
    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        string tesisMetin = BiocideVisitHelper.Metin(b.Al("tesis"));
        // A missing or non-numeric "tesis" value gives 0; for example "42" gives 42 and "abc"
        // gives 0.
        long tesisId = Cevir.SayisalMi(tesisMetin) ? Cevir.Tam(tesisMetin) : 0;
        if (tesisId == 0 && BiocideVisitHelper.Metin(b.Al("v")) == "tesis" && b.Id != null) tesisId = b.Id.Value;
        if (tesisId == 0) return TesisListesi(app, b);

        Kayit? t = app.Bul("tesis", tesisId);
        if (t == null) return Ui.Kart(Ui.Bos("Tesis bulunamadı.", "harita"), null);

        // yaz decides whether the click handler, the hint and the add/move cards are built; the
        // save handlers still check the permission again when clicked.
        bool yaz = app.Kimlik.Izin("istasyon", "yaz");
        // Any value other than "isi", including an empty one, falls back to "durum".
        string mod = BiocideVisitHelper.Metin(b.Al("mod")) == "isi" ? "isi" : "durum";
        // bas and bit are later parsed with ParseExact as yyyy-MM-dd, so the strings from Donem
        // must keep that exact format or the heat-map controls throw.
        var (bas, bit) = BkRaporlar.Donem(b, 90);
        var istasyonlar = app.Db.Satirlar(
            "SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `no`", tesisId);
        string musteri = app.GorunumAdi("musteri", t.Tam("musteri_id"));
        string revLine = RevizyonMetni(app, t);
        // The add and move forms get separate field pairs, but one click on the sketch fills both
        // pairs.
        var ekleX = KonumGirdisi("X (%)"); var ekleY = KonumGirdisi("Y (%)");
        var tasiX = KonumGirdisi("X (%)"); var tasiY = KonumGirdisi("Y (%)");

        // A click writes the same percentage coordinates into all four fields; without write
        // permission the handler is null and clicks fill nothing.
        Action<double, double>? tikla = yaz
            ? (x, y) => { ekleX.Deger = (decimal)x; ekleY.Deger = (decimal)y; tasiX.Deger = (decimal)x; tasiY.Deger = (decimal)y; }
            : null;
        // Clears every parameter before setting new ones, so values such as "v" are dropped;
        // "tesis" is written back so the reload stays on this facility.
        void Go(string yeniMod, string? yeniBas = null, string? yeniBit = null)
        {
            b.Parametreler.Clear();
            b.Parametreler["tesis"] = tesisId.ToString(Inv);
            b.Parametreler["mod"] = yeniMod;
            if (yeniBas != null) b.Parametreler["bas"] = yeniBas;
            if (yeniBit != null) b.Parametreler["bit"] = yeniBit;
            b.Yenile();
        }

        // Switching the mode keeps the current bas/bit period.
        var harita = Ui.Dikey(10,
            Ui.Segment([
                ("Son durum", mod == "durum", () => Go("durum", bas, bit)),
                ("Isı haritası", mod == "isi", () => Go("isi", bas, bit)),
            ]));
        // The period pickers are shown only in heat-map mode.
        if (mod == "isi")
        {
            var basG = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv), false);
            basG.Width = 150;
            var bitG = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv), false);
            bitG.Width = 150;
            var aralik = new WrapPanel();
            // "Göster" sends the picked dates and falls back to the current bas or bit when a
            // picker is empty.
            foreach (FrameworkElement e in new FrameworkElement[]
            {
                Ui.Yazi("Dönem", false, 13, true), basG, bitG,
                Ui.Buton("Göster", "ikincil", "filtre",
                    () => Go("isi", basG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas,
                        bitG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit)),
            })
            {
                e.Margin = new(0, 2, 10, 2);
                e.VerticalAlignment = VerticalAlignment.Center;
                aralik.Children.Add(e);
            }
            harita.Children.Add(aralik);
        }
        // The sketch is computed from the same mode and period as the segment; tikla may be null.
        harita.Children.Add(BkArayuz.Kroki(BiocideVisitHelper.KrokiHesapla(app, t, mod, bas, bit), tikla));
        if (yaz) harita.Children.Add(Ui.Ipucu(
            "Yeni istasyon eklemek ya da taşımak için krokide yeri tıklayın; koordinatlar sağdaki formlara gelir. İstasyona tıklayınca kartı açılır."));
        var solKart = Ui.Kart(harita, t.Metin("ad") + " · " + musteri);

        // The approve button appears only when kroki_onay is "onay_bekliyor" and CanManageMm is
        // true; a pending revision otherwise shows an info notice, and other states show nothing
        // below the details.
        var panel = Ui.Dikey(16,
            Ui.Kart(Ui.Dikey(10,
                BkArayuz.Tanim(1,
                    ("Revizyon", "Rev. " + t.Tam("kroki_revizyon")
                        + (Cevir.Bos(t["kroki_revizyon_tarihi"]) ? "" : " · " + TextFormat.TarihBicim(t["kroki_revizyon_tarihi"]))),
                    ("Onay", Ui.Dikey(2,
                        Ui.SecimRozeti(app, "tesis", "kroki_onay", t["kroki_onay"]),
                        BiocideVisitHelper.Metin(t["kroki_onaylayan"]).Length > 0 ? Ui.Yazi(t.Metin("kroki_onaylayan"), true, 11.5) : null)),
                    ("Neden", BiocideVisitHelper.Metin(t["kroki_revizyon_nedeni"]).Length > 0 ? TextFormat.Kisalt(t.Metin("kroki_revizyon_nedeni"), 240) : "—"),
                    ("Önceki yerleşim", BiocideVisitHelper.AnlikSayisi(t["kroki_anlik"]) is { } ans ? ans + " istasyon (anlık görüntü saklı)" : "—"),
                    ("Gözden geçirme", Cevir.Bos(t["kroki_gozden_gecirme"]) ? "—" : TextFormat.TarihBicim(t["kroki_gozden_gecirme"]))),
                t.Metin("kroki_onay") == "onay_bekliyor" && BiocideVisitHelper.CanManageMm(app)
                    ? Ui.Yatay(8, Ui.Buton("Revizyonu onayla", "basari", "onay", () =>
                    {
                        // The page refreshes only when Dene returns true.
                        if (BkArayuz.Dene(app, () =>
                        {
                            // The button was built when the page was drawn, so the permission is
                            // checked again at click time.
                            if (!BiocideVisitHelper.CanManageMm(app)) throw new Hata("Kroki revizyonunu yalnızca mesul müdür onaylayabilir.");
                            // Only the two approval fields are sent with tesisId; kroki_onaylayan
                            // stores the user name joined to the current date and time.
                            app.Kaydet("tesis", new Kayit
                            {
                                ["kroki_onay"] = "onaylandi",
                                ["kroki_onaylayan"] = BiocideVisitHelper.KullaniciAdi(app) + " · " + TextFormat.PhpTarih("d.m.Y H:i"),
                            }, tesisId);
                            KayitIslemleri.Duyur("tesis", tesisId);
                            app.Bildir("basari", "Kroki revizyonu onaylandı.");
                        })) b.Yenile();
                    }))
                    : t.Metin("kroki_onay") == "onay_bekliyor"
                        ? Ui.Uyari("Revizyon mesul müdür onayı bekliyor; denetim dosyasında önceki onaylı sürüm notu yer alır.", "bilgi")
                        : null), "Kroki revizyonu"));
        // The add card needs write permission; the move card also needs at least one active
        // station to choose from.
        if (yaz)
        {
            panel.Children.Add(EkleKarti(app, b, tesisId, ekleX, ekleY));
            if (istasyonlar.Count > 0) panel.Children.Add(TasiKarti(app, b, tesisId, istasyonlar, tasiX, tasiY));
        }

        // The left column stretches with a 360 minimum, then a 16-pixel gutter, then a fixed 360
        // side panel.
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star), MinWidth = 360 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(16) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new(360) });
        solKart.VerticalAlignment = VerticalAlignment.Top;
        panel.VerticalAlignment = VerticalAlignment.Top;
        izgara.Children.Add(solKart);
        // solKart stays in the default column 0.
        Grid.SetColumn(panel, 2);
        izgara.Children.Add(panel);

        var govde = Ui.Dikey(16,
            izgara,
            Ui.Kart(IstasyonTablosu(app, istasyonlar), "Aktif istasyonlar (" + istasyonlar.Count + ")"));

        return new SayfaIcerigi(govde, "Canlı kroki · " + t.Metin("ad"))
        {
            AltBaslik = revLine,
            Aksiyonlar =
            {
                Ui.Buton("Krokiyi yazdır", "hayalet", "yazdir", () => BkBelgeler.KrokiPdf(app, t, mod, bas, bit)),
                Ui.Buton("İstasyon etiketleri", "hayalet", "etiket", () => BkBelgeler.EtiketPdf(app, t)),
                Ui.Buton("Tesis kartı", "hayalet", "bina", () => Gezgin.Ac("tesis", tesisId)),
            },
        };
    }

    /// <summary>
    /// Public so that it can also serve as the page subtitle; gives for example "Rev. 3 ·
    /// &lt;date&gt; · &lt;approval label&gt;", and leaves out the date part when
    /// kroki_revizyon_tarihi is empty.
    /// </summary>
    public static string RevizyonMetni(Uygulama app, Kayit t)
        => "Rev. " + t.Tam("kroki_revizyon")
           + (Cevir.Bos(t["kroki_revizyon_tarihi"]) ? "" : " · " + TextFormat.TarihBicim(t["kroki_revizyon_tarihi"]))
           + " · " + app.Goster("tesis", "kroki_onay", t["kroki_onay"]);

    /// <summary>
    /// Values are limited to 0–100 as percentages; the field starts empty, so the save handlers can
    /// tell that no click has been made yet.
    /// </summary>
    private static SayiAlani KonumGirdisi(string etiket)
    {
        var alan = Ui.Sayi(etiket, null, 1, null, min: 0, maks: 100);
        alan.SabitBasamak = false;
        return alan;
    }

    /// <summary>
    /// Lists active facilities ordered by customer title and then name; each row runs two count
    /// queries for its station numbers.
    /// </summary>
    private static object TesisListesi(Uygulama app, SayfaBaglami b)
    {
        var tesisler = app.Db.Satirlar(
            "SELECT t.*, m.`unvan` FROM `tesis` t JOIN `musteri` m ON m.`id` = t.`musteri_id` WHERE t.`aktif` = 1 ORDER BY m.`unvan`, t.`ad`");
        var sat = tesisler.Select(t =>
        {
            // aktif counts all active stations; akt counts those whose son_durum is 'aktivite' and
            // shows as a red badge when greater than zero.
            long aktif = app.Db.DegerTam("SELECT COUNT(*) FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif'", t.Id);
            long akt = app.Db.DegerTam("SELECT COUNT(*) FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' AND `son_durum` = 'aktivite'", t.Id);
            return new object?[]
            {
                Ui.Kalin(t.Metin("ad")), t.Metin("unvan"), aktif.ToString(Inv),
                akt > 0 ? Ui.Rozet(akt.ToString(Inv), "kirmizi", true) : "0",
                "Rev. " + t.Tam("kroki_revizyon"), Ui.SecimRozeti(app, "tesis", "kroki_onay", t["kroki_onay"]),
            };
        }).ToList();
        return Ui.Kart(
            Ui.Tablo(
                [new("Tesis", false, "2*"), new("Müşteri", false, "3*"), new("İstasyon", true, "Auto"),
                 new("Son kontrolde aktivite", true, "Auto"), new("Revizyon", false, "Auto"), new("Onay", false, "Auto")],
                sat, null, i =>
                {
                    // Clearing first drops the old parameters, so the reload opens the chosen
                    // facility in default "durum" mode.
                    b.Parametreler.Clear();
                    b.Parametreler["tesis"] = tesisler[i].Id.ToString(Inv);
                    b.Yenile();
                }, bos: "Tesis yok."),
            "Kroki seçin");
    }

    // ------------------------------ form kartları -------------------------

    private static UIElement EkleKarti(Uygulama app, SayfaBaglami b, long tesisId, SayiAlani x, SayiAlani y)
    {
        // New stations default to type kemirgen_dis and bait "monitor".
        var tip = Ui.Secim("Tip", BiocideVisitHelper.IstasyonTipleri.Select(kv => new SecimOgesi(kv.Key, kv.Value)), "kemirgen_dis");
        var yem = Ui.Secim("Yem", [
            new SecimOgesi("yok", "Yem yok"), new SecimOgesi("monitor", "Toksik olmayan monitör"),
            new SecimOgesi("toksik", "Toksik yem"),
        ], "monitor");
        var bolum = Ui.Metin("Bölüm");
        var no = Ui.Metin("No (boşsa otomatik)");
        var kaydet = Ui.Buton("İstasyon ekle", "ana", "ekle", () =>
        {
            if (BkArayuz.Dene(app, () =>
            {
                if (!app.Kimlik.Izin("istasyon", "yaz")) throw new Hata("İstasyon ekleme ve taşıma yetkiniz yok.");
                // Coordinates come only from a click on the sketch or from typing into the fields;
                // adding without them is refused.
                if (x.Deger == null || y.Deger == null) throw new Hata("Konumu seçmek için krokiye tıklayın.");
                // A selection missing from IstasyonTipleri falls back to kemirgen_dis.
                string secilenTip = tip.SeciliDeger is { } tp && BiocideVisitHelper.IstasyonTipleri.ContainsKey(tp) ? tp : "kemirgen_dis";
                // A blank "no" or "bolum" is saved as null after trimming, a missing bait as
                // "yok", and durum is set to "aktif" so the station appears in this page's query.
                long id = app.Kaydet("istasyon", new Kayit
                {
                    ["tesis_id"] = tesisId,
                    ["tip"] = secilenTip,
                    ["no"] = no.Deger.Trim() is { Length: > 0 } nv ? nv : null,
                    ["bolum"] = bolum.Deger.Trim() is { Length: > 0 } bv ? bv : null,
                    ["yem_tipi"] = yem.SeciliDeger ?? "yok",
                    ["konum_x"] = x.Deger.Value,
                    ["konum_y"] = y.Deger.Value,
                    ["durum"] = "aktif",
                });
                KayitIslemleri.Duyur("istasyon", id);
                // The message reads "no" back from the database rather than from the input, so it
                // shows the stored value even when the field was left blank.
                app.Bildir("basari", "İstasyon " + app.Db.DegerMetin("SELECT `no` FROM `istasyon` WHERE `id` = ?", id)
                    + " eklendi; kroki revizyonu mesul müdür onayına gönderildi.");
            })) b.Yenile();
        });
        return Ui.Kart(
            Ui.Dikey(12,
                Ui.Form((tip, AlanGenisligi.B12), (yem, AlanGenisligi.B12), (bolum, AlanGenisligi.B6), (no, AlanGenisligi.B6),
                    (x, AlanGenisligi.B6), (y, AlanGenisligi.B6)),
                Ui.Yatay(8, kaydet)),
            "Krokiye istasyon ekle");
    }

    private static UIElement TasiKarti(Uygulama app, SayfaBaglami b, long tesisId,
        List<Kayit> istasyonlar, SayiAlani x, SayiAlani y)
    {
        // Each option value is the station id as an invariant string, parsed back at save time.
        var ist = Ui.Secim("İstasyon", istasyonlar.Select(i =>
            new SecimOgesi(i.Id.ToString(Inv), i.Metin("no") + " · " + BiocideVisitHelper.StationTypeName(i["tip"]))), null, "Seçiniz…");
        var kaydet = Ui.Buton("Konumu güncelle", "ikincil", "ileri", () =>
        {
            if (BkArayuz.Dene(app, () =>
            {
                if (!app.Kimlik.Izin("istasyon", "yaz")) throw new Hata("İstasyon ekleme ve taşıma yetkiniz yok.");
                long istasyonId = Cevir.SayisalMi(ist.SeciliDeger) ? Cevir.Tam(ist.SeciliDeger) : 0;
                // Rejects both a missing selection and a station whose tesis_id no longer matches
                // this facility.
                if (istasyonId == 0 || app.Db.DegerTam("SELECT `tesis_id` FROM `istasyon` WHERE `id` = ?", istasyonId) != tesisId)
                    throw new Hata("Taşınacak istasyonu seçin.");
                if (x.Deger == null || y.Deger == null) throw new Hata("Yeni konumu seçmek için krokiye tıklayın.");
                // Only the coordinates are sent; type, bait and number stay unchanged.
                app.Kaydet("istasyon", new Kayit { ["konum_x"] = x.Deger.Value, ["konum_y"] = y.Deger.Value }, istasyonId);
                KayitIslemleri.Duyur("istasyon", istasyonId);
                app.Bildir("basari", "İstasyon konumu güncellendi.");
            })) b.Yenile();
        });
        return Ui.Kart(
            Ui.Dikey(12,
                Ui.Form((ist, AlanGenisligi.B12), (x, AlanGenisligi.B6), (y, AlanGenisligi.B6)),
                Ui.Yatay(8, kaydet)),
            "İstasyon taşı", aciklama: "5 puandan fazla değişim revizyon açar");
    }

    /// <summary>
    /// Public so that other pages can reuse it; a null or empty son_durum shows "—", yem_tipi
    /// values other than toksik or monitor show "—", and a row click opens the station record.
    /// </summary>
    public static UIElement IstasyonTablosu(Uygulama app, List<Kayit> istasyonlar)
    {
        var sat = istasyonlar.Select(i => new object?[]
        {
            Ui.Kalin(i.Metin("no")), BiocideVisitHelper.StationTypeName(i["tip"]), i.Metin("bolum"),
            i.Metin("yem_tipi") switch { "toksik" => "Toksik", "monitor" => "Monitör", _ => "—" },
            Cevir.Bos(i["son_durum"]) ? "—" : Ui.SecimRozeti(app, "istasyon", "son_durum", i["son_durum"]),
            TextFormat.TarihBicim(i["son_kontrol"]),
            i.Bool("kronik") ? Ui.Rozet("Kronik", "kirmizi", true) : null,
        }).ToList();
        return Ui.Tablo(
            [new("No"), new("Tip", false, "2*"), new("Bölüm", false, "2*"), new("Yem"),
             new("Son durum"), new("Son kontrol"), new("")],
            sat, null, i => Gezgin.Ac("istasyon", istasyonlar[i].Id), bos: "İstasyon yok.");
    }
}
