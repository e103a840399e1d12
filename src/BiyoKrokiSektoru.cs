/*
 * Plugs a biocide-application sector into the host interface framework: Marka and the heading
 * properties supply branding text, and Davranislar registers hooks on the Davranis registry, keyed
 * by table name. The hooks cover pre- and post-save, pre- and post-delete, virtual fields,
 * defaults, row colours, list filters, action and document conditions, reports and pages. Most
 * heavy logic is handed to BiocideVisitHelper, BkArayuz and the report, document and page classes.
 * The simpler rules run inline in the lambdas, which read and write record fields through indexer
 * and typed getters. EkranSenaryolari looks up current data and yields a screen scenario only when
 * a suitable record exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace BiyoKroki;

/// <summary>BiyoKroki — ilaçlama ve haşere kontrol. Servis, istasyon krokisi ve mesul müdür onayı.</summary>
public sealed class BiyoKrokiSektoru : ArayuzSektoru
{
    /// <summary>
    /// Branding metadata for the sector; each GirisMaddeleri entry pairs an icon key and its text,
    /// separated by a pipe.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "BiyoKroki",
        AsciiAd = "BiyoKroki",
        UrunKodu = "BK",
        Sektor = "İlaçlama ve Haşere Kontrol (Biyosidal Uygulama)",
        Slogan = "Uygulama işlem formu, canlı istasyon krokisi ve mesul müdür onayı tek yerde",
        Renk = "#166534",
        Ikon = "bocek",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "belge|Ruhsat, doz ve gıda alanı denetimli Biyosidal Ürün Uygulama İşlem Formu",
            "harita|Canlı istasyon krokisi, son durum renkleri ve aktivite ısı haritası",
            "kalkan|Mesul müdür onay masası; eşik aşımında otomatik bulgu ve düzeltici faaliyet",
            "kamyon|Araç bazlı lot / SKT stoğu, FEFO düşüm ve boş ambalaj takibi",
            "takvim|Sözleşmeden periyodik plan, saha ekranı ve kıst gün aylık tahakkuk",
        },
    };

    public override string GirisBasligi => "Uygulama işlem formu, canlı istasyon krokisi ve mesul müdür onayı tek yerde.";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Ege Biyokontrol Çevre Sağlığı Hizmetleri";
    public override string DemoFirmaAdi => "Ege Biyokontrol Çevre Sağlığı Hizmetleri Ltd. Şti.";

    public override void Davranislar(Davranis d)
    {
        // ------------------------------------------------------------ müşteri
        d.Sanal("musteri", "bakiye", (k, app) => !BiocideVisitHelper.ParaGorur(app) ? null : BiocideVisitHelper.MusteriBakiye(app, k.Id));
        d.DetayEk("musteri", (k, app) => BkArayuz.MusteriOzeti(k, app));

        // ------------------------------------------------------------- tesis
        d.KaydetOnce("tesis", (t, eski, app, kalemler) =>
        {
            // Only on insert (eski is null), with a customer chosen and no contact phone typed,
            // the customer's phone is copied in; an empty lookup is stored as null, not as empty
            // text, and edits of existing facilities are never overwritten.
            if (!t["musteri_id"].Bos() && eski is null && t["yetkili_telefon"].Bos())
            {
                var telefon = app.Db.DegerMetin("SELECT `telefon` FROM `musteri` WHERE `id` = ?", t.Tam("musteri_id"));
                t["yetkili_telefon"] = string.IsNullOrEmpty(telefon) ? null : telefon;
            }
            return t;
        });
        d.DetayEk("tesis", (t, app) => BkArayuz.TesisOzeti(t, app));
        // Facilities whose sketch approval is "onay_bekliyor" are shown yellow.
        d.SatirRengi("tesis", (k, app) => k.Metin("kroki_onay") == "onay_bekliyor" ? "sari" : null);

        // ---------------------------------------------------------- istasyon
        d.KaydetOnce("istasyon", (k, eski, app, kalemler) => BiocideVisitHelper.IstasyonOnce(k, eski, app));
        d.KaydetSonra("istasyon", (k, eski, app, kalemler) => BiocideVisitHelper.IstasyonSonra(k, eski, app));
        d.SilOnce("istasyon", (k, app) =>
        {
            // Any istasyon_kontrol row pointing at the station blocks deletion; DegerTam returning
            // 0 is read as no row found.
            if (app.Db.DegerTam("SELECT `id` FROM `istasyon_kontrol` WHERE `istasyon_id` = ? LIMIT 1", k.Id) != 0)
                throw new Hata("Kontrol geçmişi olan istasyon silinemez; durumunu \"Kaldırıldı\" yapın (kroki revizyonu açılır).");
        });
        d.DetayEk("istasyon", (k, app) => BkArayuz.IstasyonOzeti(k, app));
        // Colour precedence: a chronic station is red even if its last state was activity;
        // activity beats yellow over grey, and grey applies only to non-active stations without
        // either flag.
        d.SatirRengi("istasyon", (k, app) => k.Bool("kronik") ? "kirmizi"
            : k.Metin("son_durum") == "aktivite" ? "sari"
            : k.Metin("durum") != "aktif" ? "gri" : null);

        // ----------------------------------------------------------- ürün
        d.Sanal("urun", "mevcut_stok", (k, app) => BiocideVisitHelper.UrunStok(app, k.Id));
        d.Sanal("urun", "bos_ambalaj", (k, app) => BiocideVisitHelper.BosAmbalaj(app, k.Id));
        d.KaydetOnce("urun", (u, eski, app, kalemler) =>
        {
            // The cholinesterase flag is derived on every save, 1 for organofosfat or karbamat
            // groups and 0 otherwise, so a manually set value never survives a save.
            u["kolinesteraz_riski"] = u.Metin("kimyasal_grup") is "organofosfat" or "karbamat" ? 1 : 0;
            if (u.Metin("tur") == "biyosidal" && BiocideVisitHelper.Metin(u["ruhsat_no"]).Length == 0)
                throw new Hata("Biyosidal üründe ruhsat numarası zorunludur.");
            return u;
        });
        d.SilOnce("urun", (u, app) =>
        {
            // Either a stock slip line or an application record referencing the product is enough
            // to refuse deletion.
            if (app.Db.DegerTam("SELECT `id` FROM `stok_fis_kalem` WHERE `urun_id` = ? LIMIT 1", u.Id) != 0
                || app.Db.DegerTam("SELECT `id` FROM `ziyaret_uygulama` WHERE `urun_id` = ? LIMIT 1", u.Id) != 0)
                throw new Hata("Stok hareketi ya da uygulama kaydı olan ürün silinemez; pasife alın.");
        });
        d.DetayEk("urun", (u, app) => BkArayuz.UrunOzeti(u, app));
        d.SatirRengi("urun", (k, app) =>
        {
            // A biocide turns red when its licence status is not "gecerli" or its expiry sorts
            // before today; the ordinal comparison depends on Tarih and Bugun producing the same
            // sortable text format.
            if (k.Metin("tur") == "biyosidal" && (k.Metin("ruhsat_durum") != "gecerli" || (!k["ruhsat_bitis"].Bos() && string.CompareOrdinal(BiocideVisitHelper.Tarih(k["ruhsat_bitis"]), TextFormat.Bugun()) < 0)))
                return "kirmizi";
            // The stock warning only fires with a positive critical level, so a zero threshold
            // turns it off.
            if (k.Ondalik("kritik_stok") > 0 && k.Ondalik("mevcut_stok") < k.Ondalik("kritik_stok")) return "sari";
            return null;
        });

        // --------------------------------------------------------- sözleşme
        d.Varsayilan("sozlesme", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.Varsayilan("sozlesme", "aktivite_esigi_yuzde", app => app.SektorAyar("aktivite_esigi", 10));
        d.Varsayilan("sozlesme", "efk_haftalik_esik", app => app.SektorAyar("efk_esik", 25));
        d.Varsayilan("sozlesme", "feromon_esik", app => app.SektorAyar("feromon_esik", 10));
        // The action at index 0 is offered only for contracts in "aktif" status.
        d.IslemKosulu("sozlesme", 0, (k, app) => k.Metin("durum") == "aktif");
        d.KaydetOnce("sozlesme", (s, eski, app, kalemler) =>
        {
            // When both a facility and a customer are set, the facility's stored customer must
            // match; a missing facility row gives 0 and also fails the check.
            if (!s["tesis_id"].Bos() && !s["musteri_id"].Bos() && app.Db.DegerTam("SELECT `musteri_id` FROM `tesis` WHERE `id` = ?", s.Tam("tesis_id")) != s.Tam("musteri_id"))
                throw new Hata("Seçilen tesis bu müşteriye ait değil.");
            if (!s["baslangic"].Bos() && !s["bitis"].Bos() && string.CompareOrdinal(BiocideVisitHelper.Tarih(s["bitis"]), BiocideVisitHelper.Tarih(s["baslangic"])) < 0)
                throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
            if (s.Metin("durum") == "aktif" && s["baslangic"].Bos())
                throw new Hata("Aktif sözleşmede başlangıç tarihi zorunludur.");
            // The document expiry warnings run only when a contract enters "aktif" (new record, or
            // previous status different), and an empty setting yields an empty date and is skipped
            // by the length check.
            if (s.Metin("durum") == "aktif" && (eski is null || eski.Metin("durum") != "aktif"))
            {
                // Belgelerin süresi dolmuşsa uyarı (sözleşmeyi bloklamaz)
                foreach (var (anahtar, etiket) in new[] { ("izin_belge_bitis", "Uygulama izin belgesinin"), ("sigorta_bitis", "Sorumluluk sigortasının") })
                {
                    var bitis = BiocideVisitHelper.Tarih(app.SektorAyar(anahtar, ""));
                    if (bitis.Length > 0 && string.CompareOrdinal(bitis, TextFormat.Bugun()) < 0)
                        app.Bildir("uyari", etiket + " süresi dolmuş (" + TextFormat.TarihBicim(bitis) + "); yeni sözleşme öncesi yenileyin.");
                }
            }
            return s;
        });
        // Closed-out statuses (iptal, reddedildi, sona_erdi) are grey and offers ("teklif")
        // yellow.
        d.SatirRengi("sozlesme", (k, app) => k.Metin("durum") is "iptal" or "reddedildi" or "sona_erdi" ? "gri"
            : k.Metin("durum") == "teklif" ? "sari" : null);

        // ------------------------------------------------------------ ziyaret
        d.IslemKosulu("ziyaret", 0, (k, app) => BiocideVisitHelper.AcikZiyaret.Contains(k.Metin("durum")));
        // Visit saves, deletes and list filtering are delegated; the line items (kalemler) are
        // passed to both save hooks.
        d.KaydetOnce("ziyaret", (z, eski, app, kalemler) => BiocideVisitHelper.ZiyaretOnce(z, eski, app, kalemler));
        d.KaydetSonra("ziyaret", (z, eski, app, kalemler) => BiocideVisitHelper.ZiyaretSonra(z, eski, app, kalemler));
        d.SilOnce("ziyaret", (z, app) => BiocideVisitHelper.ZiyaretSilOnce(z, app));
        d.DetayEk("ziyaret", (z, app) => BkArayuz.ZiyaretOzeti(z, app));
        d.ListeKosul("ziyaret", app => BiocideVisitHelper.ZiyaretKosul(app));
        d.SatirRengi("ziyaret", (k, app) => k.Metin("durum") == "gecikti" ? "kirmizi"
            : k.Metin("mm_onay_durum") == "bekliyor" ? "sari"
            : k.Metin("durum") is "iptal" or "erisilemedi" ? "gri" : null);

        // --------------------------------------------------- istasyon_kontrol
        d.KaydetOnce("istasyon_kontrol", (k, eski, app, kalemler) => BiocideVisitHelper.KontrolOnce(k, eski, app));
        d.KaydetSonra("istasyon_kontrol", (k, eski, app, kalemler) => BiocideVisitHelper.KontrolSonra(k, eski, app));
        d.SilOnce("istasyon_kontrol", (k, app) =>
        {
            // A control row cannot be deleted while its visit has a nonzero "kilitli" value.
            if (app.Db.DegerTam("SELECT `kilitli` FROM `ziyaret` WHERE `id` = ?", k.Tam("ziyaret_id")) != 0)
                throw new Hata("Kilitli ziyaretin istasyon kontrolü silinemez.");
        });
        // After deletion the station's derived state and the visit's statistics are recomputed, so
        // neither keeps reflecting the removed check.
        d.SilSonra("istasyon_kontrol", (k, app) =>
        {
            BiocideVisitHelper.IstasyonYenile(app, k.Tam("istasyon_id"));
            BiocideVisitHelper.ZiyaretIstatistik(app, k.Tam("ziyaret_id"));
        });
        d.ListeKosul("istasyon_kontrol", app => BiocideVisitHelper.KontrolKosul(app));
        // Activity wins over a lost or damaged result, so a check with both shows yellow.
        d.SatirRengi("istasyon_kontrol", (k, app) => k.Bool("aktivite_var") ? "sari"
            : k.Metin("sonuc") is "kayip" or "hasarli" ? "kirmizi" : null);

        // ------------------------------------------------------------ bulgu
        d.Sanal("bulgu", "acik_gun", (k, app) => k["tarih"].Bos() ? null
            : Math.Max(0, BiocideVisitHelper.GunFark(k["tarih"], k["kapanis_tarihi"].Bos() ? TextFormat.Bugun() : BiocideVisitHelper.Tarih(k["kapanis_tarihi"]))));
        // The deadline is filled only when empty and a date exists; risk defaults to "orta",
        // mapping kritik to 1 day, yuksek to 3, dusuk to 14 and anything else to 7, e.g. a yuksek
        // finding gets its date plus 3 days.
        d.KaydetOnce("bulgu", (b, eski, app, kalemler) =>
        {
            if (b["termin"].Bos() && !b["tarih"].Bos())
            {
                var risk = b.MetinVeyaNull("risk") ?? "orta";
                var sure = risk switch { "kritik" => 1, "yuksek" => 3, "dusuk" => 14, _ => 7 };
                b["termin"] = TextFormat.TarihEkle(BiocideVisitHelper.Tarih(b["tarih"]), sure);
            }
            // Only the transition into "kapali" is checked, so re-saving an already closed finding
            // skips the permission test and keeps its closer; the closing date is set to today
            // only if left empty.
            if (b.Metin("durum") == "kapali" && (eski?.Metin("durum") ?? "") != "kapali")
            {
                // Düzeltici faaliyetin kapanışını mesul müdür doğrular
                if (!BiocideVisitHelper.CanManageMm(app))
                    throw new Hata("Düzeltici faaliyetin kapanışını (doğrulamasını) yalnızca mesul müdür ya da yönetici yapabilir.");
                if (b["kapanis_tarihi"].Bos()) b["kapanis_tarihi"] = TextFormat.Bugun();
                b["kapatan"] = BiocideVisitHelper.KullaniciAdi(app);
            }
            // A finding linked to both a visit and a facility must use the facility that visit
            // belongs to.
            if (!b["ziyaret_id"].Bos() && !b["tesis_id"].Bos()
                && app.Db.DegerTam("SELECT `tesis_id` FROM `ziyaret` WHERE `id` = ?", b.Tam("ziyaret_id")) != b.Tam("tesis_id"))
                throw new Hata("Seçilen ziyaret bu tesise ait değil.");
            return b;
        });
        // Open findings past their deadline are red; closed or cancelled ones grey.
        d.SatirRengi("bulgu", (k, app) => BiocideVisitHelper.AcikBulgu.Contains(k.Metin("durum")) && !k["termin"].Bos()
            && string.CompareOrdinal(BiocideVisitHelper.Tarih(k["termin"]), TextFormat.Bugun()) < 0 ? "kirmizi"
            : k.Metin("durum") is "kapali" or "iptal" ? "gri" : null);

        // ---------------------------------------------------- personel ve depo
        d.KaydetOnce("personel", (p, eski, app, kalemler) =>
        {
            // Next due dates are recomputed on every save: the last exam plus saglik_periyot_gun
            // (default 365) and the last test plus kolinesteraz_periyot_gun (default 180); an
            // empty base date clears the due date to null.
            p["sonraki_saglik"] = p["saglik_muayene"].Bos() ? null : TextFormat.TarihEkle(BiocideVisitHelper.Tarih(p["saglik_muayene"]), (int)app.SektorAyarTam("saglik_periyot_gun", 365));
            p["sonraki_kolinesteraz"] = p["kolinesteraz_test"].Bos() ? null : TextFormat.TarihEkle(BiocideVisitHelper.Tarih(p["kolinesteraz_test"]), (int)app.SektorAyarTam("kolinesteraz_periyot_gun", 180));
            return p;
        });
        // Red only when a certificate validity date exists and lies before today; otherwise an
        // inactive employee is grey.
        d.SatirRengi("personel", (k, app) => k["uygulayici_belge_gecerlilik"].Bos()
            || string.CompareOrdinal(BiocideVisitHelper.Tarih(k["uygulayici_belge_gecerlilik"]), TextFormat.Bugun()) >= 0 ? (k.Bool("aktif") ? null : "gri") : "kirmizi");
        d.DetayEk("depo", (k, app) => BkArayuz.DepoOzeti(k, app));
        d.SilOnce("depo", (k, app) =>
        {
            // A depot used as either source or target of any stock slip cannot be deleted.
            if (app.Db.DegerTam("SELECT `id` FROM `stok_fis` WHERE `kaynak_depo_id` = ? OR `hedef_depo_id` = ? LIMIT 1", k.Id, k.Id) != 0)
                throw new Hata("Stok hareketi olan depo silinemez; pasife alın.");
        });
        d.ListeKosul("depo", app => BiocideVisitHelper.DepoKosul(app));

        // -------------------------------------------------------- stok_fis
        d.KaydetOnce("stok_fis", (f, eski, app, kalemler) => BiocideVisitHelper.StokOnce(f, eski, app, kalemler));
        d.KaydetSonra("stok_fis", (f, eski, app, kalemler) => BiocideVisitHelper.StokSonra(f, eski, app));
        d.SilOnce("stok_fis", (f, app) => BiocideVisitHelper.StokSilOnce(f, app));

        // ----------------------------------------------------- cari_hareket
        d.Varsayilan("cari_hareket", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => BiocideVisitHelper.CariOnce(h, eski, app));
        // Rows with no positive debit amount, such as payments, are shown green.
        d.SatirRengi("cari_hareket", (k, app) => k.Ondalik("borc") > 0 ? null : "yesil");

        // ----------------------------------------------------------- panolar
        d.PanoOzel(6, BkArayuz.BugunkuRota);
        d.PanoOzel(7, BkArayuz.PanoUyarilari);

        // ------------------------------------ hazır ekranlar ve uzmanlık
        d.Rapor("aktivite-trend", BkRaporlar.AktiviteTrend);
        d.Rapor("urun-kullanim", BkRaporlar.UrunKullanim);
        d.Rapor("lot-izlenebilirlik", BkRaporlar.LotIzlenebilirlik);
        d.Rapor("karlilik", BkRaporlar.Karlilik);
        // Both form-based documents require a non-empty form number, and the service report needs
        // a started or completed visit; denetim-dosyasi has a writer but no condition registered
        // here.
        d.BelgeKosulu("uygulama-formu", (k, app) => BiocideVisitHelper.Metin(k["form_no"]).Length > 0);
        d.BelgeKosulu("servis-raporu", (k, app) => k.Metin("durum") is "tamamlandi" or "basladi");
        d.BelgeKosulu("uyari-karti", (k, app) => BiocideVisitHelper.Metin(k["form_no"]).Length > 0);
        d.BelgeYaz("uygulama-formu", BkBelgeler.UygulamaFormu);
        d.BelgeYaz("servis-raporu", BkBelgeler.ServisRaporu);
        d.BelgeYaz("uyari-karti", BkBelgeler.UyariKarti);
        d.BelgeYaz("denetim-dosyasi", BkBelgeler.DenetimDosyasi);
        d.Sayfa("saha", SahaSayfasi.Render);
        d.Sayfa("kroki", KrokiSayfasi.Ciz);
        d.Sayfa("plan", PlanSayfasi.Ciz);
        d.Sayfa("mm-masasi", MmMasasiSayfasi.Ciz);
        d.Sayfa("tahakkuk", TahakkukSayfasi.Ciz);

        // Demo data loading and the sector's test registrations are attached last.
        d.Demo(BkDemo.LoadDemo);
        BkTestler.Kaydet(d);
    }

    /// <summary>
    /// Written as a lazy iterator, so each query runs only as the caller enumerates, and every
    /// scenario is skipped when its data is missing.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        var basladi = app.Listele("ziyaret", new Kosul { ["durum"] = "basladi" }, "id DESC", 1).FirstOrDefault();
        if (basladi is not null) yield return new EkranSenaryosu("sayfa-saha-ziyaret", "s:saha", new { id = basladi.Id });
        // The key carries its operator, asking for completed visits whose form number is not null;
        // the newest one is used.
        var tamam = app.Listele("ziyaret", new Kosul { ["durum"] = "tamamlandi", ["form_no !="] = null }, "id DESC", 1).FirstOrDefault();
        if (tamam is not null) yield return new EkranSenaryosu("sayfa-saha-tamamlandi", "s:saha", new { id = tamam.Id });
        // Picks the facility with the most active stations; 0 means no active station exists and
        // the sketch and trend scenarios are omitted.
        var tesis = app.Db.DegerTam("SELECT `tesis_id` FROM `istasyon` WHERE `durum` = 'aktif' GROUP BY `tesis_id` ORDER BY COUNT(*) DESC LIMIT 1");
        if (tesis != 0)
        {
            yield return new EkranSenaryosu("sayfa-kroki-tesis", "s:kroki", new { tesis });
            yield return new EkranSenaryosu("sayfa-kroki-isi", "s:kroki", new { tesis, mod = "isi" });
            yield return new EkranSenaryosu("rapor-aktivite-trend-tesis", "r:aktivite-trend", new { tesis });
        }
        // Chooses the lot number used most often on consumption ("sarf") slips, ignoring lines
        // without a lot.
        var lot = app.Db.DegerMetin("SELECT `lot_no` FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE f.`tur` = 'sarf' AND k.`lot_no` IS NOT NULL GROUP BY `lot_no` ORDER BY COUNT(*) DESC LIMIT 1");
        if (!string.IsNullOrEmpty(lot)) yield return new EkranSenaryosu("rapor-lot-izlenebilirlik-lot", "r:lot-izlenebilirlik", new { lot });
        // The oldest active contract, by ascending id, drives the plan page scenario.
        var aktif = app.Listele("sozlesme", new Kosul { ["durum"] = "aktif" }, "id ASC", 1).FirstOrDefault();
        if (aktif is not null) yield return new EkranSenaryosu("sayfa-plan-sozlesme", "s:plan", new { sozlesme = aktif.Id });
    }
}
