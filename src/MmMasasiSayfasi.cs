/*
 * Builds the responsible-manager desk page as one vertical stack of stat tiles and cards. Ciz
 * loads up to 100 visits whose manager approval is pending and queries each visit's application
 * lines and facility. For managers it adds a checkbox per row and approve/reject buttons that read
 * those checkboxes when clicked and update the still-pending visits in one database transaction,
 * then announce the change and refresh the page. After that come counters, pending sketch
 * revisions with their own approve button, active chronic stations, override-reason lines from the
 * last 90 days, and the licence/document/stock warning list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>
/// Mesul müdür masası: onay bekleyen ziyaret sonuç
/// formları (eşik düzenlenebilir: mm_onay_saat), kroki revizyonları, kronik
/// istasyonlar, gerekçeyle geçilen kalemler ve biyosidal ruhsat/belge/stok
/// uyarıları.
/// </summary>
public static class MmMasasiSayfasi
{
    /// <summary>
    /// Invariant culture keeps the cutoff timestamp and the counters in a fixed format that does
    /// not depend on the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sayfa içeriği.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Evaluated once at render and used to decide whether checkboxes and buttons appear. The
        // button handlers check it again when clicked, because the page can stay open after rights
        // change.
        var yetkili = BiocideVisitHelper.CanManageMm(app);
        // Max clamps the threshold to at least one hour, so a setting of 0 or a negative number
        // still gives a 1-hour window; the setting defaults to 48 when missing.
        var mmHours = Math.Max(1, app.SektorAyarTam("mm_onay_saat", 48));
        // The fixed-width "yyyy-MM-dd HH:mm:ss" form sorts the same way as time does. That lets
        // the ordinal string comparisons below act as "ended earlier than mmHours ago".
        var sinir = Saat.Simdi.AddHours(-mmHours).ToString("yyyy-MM-dd HH:mm:ss", Inv);
        // At most 100 pending visits are loaded, oldest end time first, with id as the
        // tie-breaker.
        var bekleyen = app.Listele("ziyaret", new Kosul { ["mm_onay_durum"] = "bekliyor" },
            "bitis_zamani ASC, id ASC", 100);
        // Each entry pairs a visit id with its checkbox. Entries are added only for authorized
        // users, and both action buttons read the list when clicked.
        var secimler = new List<(long Id, CheckBox Kutu)>();
        var zRows = new List<object[]>();
        foreach (var z in bekleyen)
        {
            // One query per pending visit. The LEFT JOIN keeps lines whose product row is missing,
            // and their ticari_ad is then empty.
            var kalemler = app.Db.Satirlar(
                "SELECT k.*, u.`ticari_ad` FROM `ziyaret_uygulama` k LEFT JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ? ORDER BY k.`id`",
                z.Id);
            // True when at least one line carries a non-empty override reason. Such visits start
            // unchecked so the manager has to tick them deliberately.
            var gerekceli = kalemler.Any(k => BiocideVisitHelper.Metin(k["override_gerekce"]).Length > 0);
            // The emptiness check matters: an empty end time would compare below any cutoff string
            // and would otherwise be flagged as overdue.
            var gec = !Cevir.Bos(z["bitis_zamani"]) && string.CompareOrdinal(z.Metin("bitis_zamani"), sinir) < 0;
            var zid = z.Id;
            UIElement chk = null;
            if (yetkili)
            {
                // Default selection is the inverse of gerekceli, so visits with override reasons
                // start unselected.
                var cb = new CheckBox { IsChecked = !gerekceli, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0), ToolTip = "Seç" };
                secimler.Add((zid, cb));
                chk = cb;
            }
            // Shows form_no when present and ziyaret_no otherwise; the overdue badge is null for
            // visits within the window.
            var ust = Ui.Dikey(2, Ui.Kalin(BiocideVisitHelper.Metin(z["form_no"]).Length > 0 ? z.Metin("form_no") : z.Metin("ziyaret_no")), Ui.Yazi(TextFormat.TarihSaatBicim(z["bitis_zamani"]), gri: true, boyut: 11.5), gec ? Ui.Rozet($"{mmHours} saati geçti", "kirmizi") : null);
            // A second query per visit reads gida_alani, and any nonzero value adds the food-area
            // badge.
            var tes = Ui.Dikey(2, Ui.Yazi(app.GorunumAdi("tesis", z.Tam("tesis_id")), boyut: 12.8), app.Db.DegerTam("SELECT `gida_alani` FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id")) != 0 ? Ui.Rozet("Gıda alanı", "turuncu") : null);
            var kal = Ui.Dikey(2);
            foreach (var k in kalemler)
            {
                kal.Children.Add(Ui.IkiSatir(k.Metin("ticari_ad"), BiocideVisitHelper.FormatNumber(k["preparat_miktar"], 1) + " ml/g · " + BiocideVisitHelper.YontemAdi(k["yontem"]), false));
            }
            // Shows a dash placeholder when the visit has no application lines.
            if (kalemler.Count == 0) kal.Children.Add(Ui.Yazi("—", gri: true));
            var uy = Ui.Dikey(2);
            if (gerekceli) uy.Children.Add(Ui.Rozet("MM gerekçesiyle geçildi", "kirmizi"));
            // Warnings are cut to 220 characters; empty warnings show a grey dash.
            uy.Children.Add(BiocideVisitHelper.Metin(z["uyarilar"]).Length > 0 ? Ui.Yazi(TextFormat.Kisalt(z.Metin("uyarilar"), 220), boyut: 11.5) : Ui.Yazi("—", gri: true));
            // Cell order must match the column list below: checkbox, form, facility, technician,
            // lines, warnings, print button. chk is null for users without rights.
            zRows.Add(new object[] { chk, ust, tes, Cevir.Bos(z["teknisyen_id"]) ? "—" : app.GorunumAdi("personel", z.Tam("teknisyen_id")), kal, uy, Ui.Buton("Form", "hayalet", "yazdir", () => Gezgin.Yazdir("ziyaret", zid, "uygulama-formu")) });
        }
        // Rows were added in the same order as bekleyen, so the clicked row index i maps directly
        // to bekleyen[i].
        var zTab = Ui.Tablo(new[] { new TabloSutunu("", false, "34"), new TabloSutunu("Form"), new TabloSutunu("Tesis", false, "2*", 140), new TabloSutunu("Uygulayıcı"), new TabloSutunu("Ürün / miktar", false, "2*", 150), new TabloSutunu("Uyarılar", false, "3*", 180, true), new TabloSutunu("") }, zRows, onSatir: i => Gezgin.Ac("ziyaret", bekleyen[i].Id), bos: "Onay bekleyen uygulama işlem formu yok.");
        var zPanel = Ui.Dikey(12, Ui.GenisTablo(zTab, 980));
        // The note box and both buttons appear only when something is pending and the user may act
        // on it.
        if (bekleyen.Count > 0 && yetkili)
        {
            var not = Ui.UzunMetin("Mesul müdür notu (retlerde zorunlu)");
            zPanel.Children.Add(not);
            zPanel.Children.Add(Ui.Yatay(8, Ui.Buton("Seçilenleri onayla", "basari", "onay", () =>
            {
                var n = 0;
                // When Dene returns false, the handler returns early with no announcement or
                // refresh; the Hata validation errors take this path.
                if (!BkArayuz.Dene(app, () =>
                {
                    if (!BiocideVisitHelper.CanManageMm(app)) throw new Hata("Bu işlemleri yalnızca mesul müdür ya da yönetici yapabilir.");
                    // Checkbox state is read at click time, so any changes made after render are
                    // included.
                    var ids = secimler
                        .Where(s => s.Kutu.IsChecked == true)
                        .Select(s => s.Id)
                        .ToList();
                    var nt = not.Deger.Trim();
                    if (ids.Count == 0) throw new Hata("Form seçin.");
                    // The whole batch runs inside one Islem call so the selected forms are written
                    // together.
                    app.Db.Islem(() =>
                    {
                        foreach (var id in ids)
                        {
                            var ziyaret = app.Bul("ziyaret", id);
                            // Skips visits that were deleted or already decided since the page was
                            // drawn, so n counts only forms that actually changed.
                            if (ziyaret == null || ziyaret.Metin("mm_onay_durum") != "bekliyor") continue;
                            var kv = new Kayit { ["mm_onay_durum"] = "onaylandi" };
                            if (nt.Length > 0)
                            {
                                // Appends the new note on its own line after any earlier note;
                                // Trim drops the leading newline when there was no earlier note.
                                kv["mm_not"] = (ziyaret.Metin("mm_not") + "\n" + nt).Trim();
                            }
                            // Each save is silent, and a single Duyur after the loop announces the
                            // whole batch.
                            app.Kaydet("ziyaret", kv, id, null, KaydetSecenek.SessizSecenek);
                            n++;
                        }
                    });
                }))
                {
                    return;
                }
                // Id 0 announces a change to the ziyaret table as a whole rather than to one
                // record.
                KayitIslemleri.Duyur("ziyaret", 0);
                app.Bildir("basari", $"{n} uygulama işlem formu onaylandı.");
                b.Yenile();
            }), Ui.Buton("Seçilenleri reddet", "tehlike", "kapat", () =>
            {
                var n = 0;
                if (!BkArayuz.Dene(app, () =>
                {
                    if (!BiocideVisitHelper.CanManageMm(app)) throw new Hata("Bu işlemleri yalnızca mesul müdür ya da yönetici yapabilir.");
                    var ids = secimler
                        .Where(s => s.Kutu.IsChecked == true)
                        .Select(s => s.Id)
                        .ToList();
                    var nt = not.Deger.Trim();
                    if (ids.Count == 0) throw new Hata("Form seçin.");
                    // A reject needs a non-empty note, while an approve accepts an empty one.
                    if (nt.Length == 0) throw new Hata("Ret için mesul müdür notu (gerekçe) yazın.");
                    app.Db.Islem(() =>
                    {
                        foreach (var id in ids)
                        {
                            var ziyaret = app.Bul("ziyaret", id);
                            if (ziyaret == null || ziyaret.Metin("mm_onay_durum") != "bekliyor") continue;
                            var kv = new Kayit { ["mm_onay_durum"] = "reddedildi" };
                            if (nt.Length > 0)
                            {
                                kv["mm_not"] = (ziyaret.Metin("mm_not") + "\n" + nt).Trim();
                            }
                            app.Kaydet("ziyaret", kv, id, null, KaydetSecenek.SessizSecenek);
                            n++;
                        }
                    });
                }))
                {
                    return;
                }
                KayitIslemleri.Duyur("ziyaret", 0);
                // Reports the rejected count as a warning and reminds the user that operations
                // must plan a corrective visit.
                app.Bildir("uyari", $"{n} form reddedildi; operasyon düzeltme ziyareti planlamalı.");
                b.Yenile();
            })));
            zPanel.Children.Add(Ui.Ipucu("Mesul müdür gerekçesiyle geçilen (gıda alanı / doz üstü / doz kuralı olmayan) kalemler varsayılan olarak seçili gelmez; tek tek inceleyin."));
        }
        else if (bekleyen.Count > 0)
        {
            zPanel.Children.Add(Ui.Uyari("Onay ve ret yalnızca mesul müdür ya da yönetici tarafından yapılır.", "bilgi"));
        }
        var zKart = Ui.Kart(zPanel, "Onay bekleyen Biyosidal Ürün Uygulama İşlem Formları");

        // Uses the same overdue rule as the per-row badge, applied only to the loaded pending
        // visits (at most 100).
        var gecen = bekleyen.Count(z => !Cevir.Bos(z["bitis_zamani"]) && string.CompareOrdinal(z.Metin("bitis_zamani"), sinir) < 0);
        // The revision and chronic-station tiles come from separate Say queries, so they can
        // exceed the 30 rows the cards below list.
        var icerik = Ui.Dikey(16,
            Ui.DengeliIzgara(new UIElement[]
            {
                Ui.Istatistik("Onay bekleyen form", bekleyen.Count.ToString(Inv), "kalkan", "sari"),
                Ui.Istatistik($"{mmHours} saati geçen", gecen.ToString(Inv), "saat", gecen > 0 ? "kirmizi" : "yesil"),
                Ui.Istatistik("Kroki revizyonu", app.Say("tesis", new Kosul { ["kroki_onay"] = "onay_bekliyor" }).ToString(Inv), "harita", "mor"),
                Ui.Istatistik("Kronik istasyon", app.Say("istasyon", new Kosul { ["kronik"] = 1, ["durum"] = "aktif" }).ToString(Inv), "hedef", "kirmizi"),
            }),
            zKart);

        // Kroki revizyonları + kronik istasyonlar.
        var revler = app.Listele("tesis", new Kosul { ["kroki_onay"] = "onay_bekliyor" }, "kroki_revizyon_tarihi ASC", 30);
        // For authorized users each revision row gets an Onayla button; others get a null cell.
        var revRows = revler.Select(t =>
        {
            var tid = t.Id;
            return new object[]
            {
                Ui.IkiSatir(t.Metin("ad"), app.GorunumAdi("musteri", t.Tam("musteri_id")), false),
                "Rev. " + t.Tam("kroki_revizyon") + " · " + TextFormat.TarihBicim(t["kroki_revizyon_tarihi"]),
                TextFormat.Kisalt(t.Metin("kroki_revizyon_nedeni"), 140),
                yetkili
                    ? Ui.Buton("Onayla", "basari", "onay", () =>
                    {
                        // Here the refresh runs only when Dene succeeds; the save, the
                        // announcement and the notice are all inside the guarded call.
                        if (BkArayuz.Dene(app, () =>
                        {
                            // Marks the revision approved and records the approver as the user
                            // name plus the current time in "d.m.Y H:i" form.
                            app.Kaydet("tesis", new Kayit
                            {
                                ["kroki_onay"] = "onaylandi",
                                ["kroki_onaylayan"] = BiocideVisitHelper.KullaniciAdi(app) + " · " + TextFormat.PhpTarih("d.m.Y H:i")
                            }, tid);
                            KayitIslemleri.Duyur("tesis", tid);
                            app.Bildir("basari", "Kroki revizyonu onaylandı.");
                        }))
                        {
                            b.Yenile();
                        }
                    })
                    : null
            };
        }).ToList();
        // Clicking a revision row opens the sketch page for that facility.
        var revKart = Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Tesis", false, "2*"), new TabloSutunu("Revizyon"), new TabloSutunu("Neden", false, "3*", 0, true), new TabloSutunu("") }, revRows, onSatir: i => Gezgin.Sayfa("kroki", new { tesis = revler[i].Id }), bos: "Onay bekleyen kroki revizyonu yok."), "Kroki revizyonları");
        // Lists active chronic stations, those with the most consecutive activity first, then by
        // facility name and station number, up to 30.
        var kronikler = app.Db.Satirlar("SELECT i.*, t.`ad` AS tesis FROM `istasyon` i JOIN `tesis` t ON t.`id` = i.`tesis_id` WHERE i.`kronik` = 1 AND i.`durum` = 'aktif' ORDER BY i.`ardisik_aktivite` DESC, t.`ad`, i.`no` LIMIT 30");
        var kronKart = Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("İstasyon"), new TabloSutunu("Tesis", false, "2*"), new TabloSutunu("Bölüm", false, "2*"), new TabloSutunu("Ardışık", true), new TabloSutunu("Son kontrol") }, kronikler.Select(i =>
        {
            return new object[]
            {
                Ui.Kalin(i.Metin("no")), i.Metin("tesis"), i.Metin("bolum"),
                i.Tam("ardisik_aktivite").ToString(Inv),
                TextFormat.TarihBicim(i["son_kontrol"])
            };
        }), onSatir: i => Gezgin.Ac("istasyon", kronikler[i].Id), bos: "Kronik aktivite yok."), "Kronik istasyonlar");
        // The revision and chronic-station cards sit next to each other in a two-column grid.
        icerik.Children.Add(Ui.Izgara(new UIElement[] { revKart, kronKart }, 2, 16, 420));
        // Inner joins drop override lines whose product, visit or facility row is missing, unlike
        // the LEFT JOIN used for pending forms. The window is planned dates from today minus 90
        // days onward.
        var ovr = app.Db.Satirlar(
            "SELECT k.`override_gerekce`, k.`uyari`, u.`ticari_ad`, z.`id` AS zid, z.`form_no`, z.`ziyaret_no`, z.`planlanan_tarih`, t.`ad` AS tesis FROM `ziyaret_uygulama` k JOIN `ziyaret` z ON z.`id` = k.`ziyaret_id` JOIN `urun` u ON u.`id` = k.`urun_id` JOIN `tesis` t ON t.`id` = z.`tesis_id` WHERE k.`override_gerekce` IS NOT NULL AND k.`override_gerekce` <> '' AND z.`planlanan_tarih` >= ? ORDER BY z.`planlanan_tarih` DESC LIMIT 30",
            TextFormat.TarihEkle(TextFormat.Bugun(), -90, "day"));
        var ovrKart = Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Tarih"), new TabloSutunu("Form"), new TabloSutunu("Tesis", false, "2*", 0), new TabloSutunu("Ürün", false, "2*", 0), new TabloSutunu("Gerekçe", false, "4*", 0, true) }, ovr.Select(r =>
        {
            // Uses the same form_no/ziyaret_no fallback as the pending-form table.
            return new object[]
            {
                TextFormat.TarihBicim(r["planlanan_tarih"]), BiocideVisitHelper.Metin(r["form_no"]).Length > 0 ? r.Metin("form_no") : r.Metin("ziyaret_no"), r.Metin("tesis"), r.Metin("ticari_ad"),
                r.Metin("override_gerekce")
            };
        }), onSatir: i => Gezgin.Ac("ziyaret", ovr[i].Tam("zid")), bos: "Son 90 günde gerekçeyle geçilen kalem yok."), "Mesul müdür gerekçesiyle geçilen kalemler (son 90 gün)");
        icerik.Children.Add(ovrKart);
        // The warning list is built entirely by BkArayuz.UyariListesi.
        icerik.Children.Add(Ui.Kart(BkArayuz.UyariListesi(app), "Ruhsat, belge ve stok uyarıları"));
        // Returns the assembled content with a page-level action that opens the product usage
        // report.
        return new SayfaIcerigi(icerik) { Aksiyonlar = { Ui.Buton("Ürün kullanım raporu", "hayalet", "laboratuvar", () => Gezgin.Rapor("urun-kullanim")) } };
    }
}
