/*
 * Builds the printable documents for pest-control visits and facilities by writing headings,
 * definition tables, tables, notes and signature blocks into a document writer. UygulamaFormu,
 * ServisRaporu and UyariKarti fill a writer the caller passes in, using one visit record and its
 * related rows. DenetimDosyasi does the same from a facility record and covers the 365 days up to
 * today. KrokiPdf and EtiketPdf create their own writer through BelgeServisi.Yazici and finish by
 * exporting it with DisaAktar.Pdf. Every method reads its rows through parameterized
 * app.Db.Satirlar queries and shares the small helpers K, Bos, SaatMetni, Uzem and Tablo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace BiyoKroki;

public static class BkBelgeler
{
    /// <summary>
    /// Invariant culture keeps the HH:mm times and the integer counts from changing with the
    /// machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Turns null into an empty string before calling BelgeBicim.Kacis. Record values go through K,
    /// but the ** emphasis markers are concatenated outside the call.
    /// </summary>
    static string K(string s) => BelgeBicim.Kacis(s ?? string.Empty);
    /// <summary>
    /// Only a value that Cevir.Tarih turns into a DateTime is printed, as a 24-hour hour:minute
    /// time. Anything else, including an empty field, prints an em dash.
    /// </summary>
    static string SaatMetni(object zaman) => Cevir.Tarih(zaman) is DateTime d ? d.ToString("HH:mm", Inv) : "—";

    /// <summary>
    /// The poison-centre number comes from the sector setting uzem_tel with "114" as its default.
    /// If the stored value is blank after Metin, "114" is used again, so the form never prints an
    /// empty number.
    /// </summary>
    static string Uzem(Uygulama app) { var t = BiocideVisitHelper.Metin(app.SektorAyar("uzem_tel", "114")); return t.Length > 0 ? t : "114"; }
    /// <summary>
    /// Null, empty and whitespace-only strings are all replaced by the fallback. For example, "   "
    /// becomes "—", and Bos(x, "") can turn blank text into an empty cell.
    /// </summary>
    static string Bos(string s, string yedek = "—") => string.IsNullOrWhiteSpace(s) ? yedek : s;

    // ---- Mesul müdür biyosidal uygulama formu (uygulama sonrası) ----
    public static void UygulamaFormu(BelgeYazici b, Kayit z, Uygulama app)
    {
        // A missing facility or customer becomes an empty Kayit, so the field reads further down
        // work on an empty record instead of a null one.
        var t = app.Bul("tesis", z.Tam("tesis_id")) ?? new Kayit();
        var m = app.Bul("musteri", z.Tam("musteri_id")) ?? new Kayit();
        // The technician stays null when teknisyen_id is empty. Later code checks for this with
        // tek == null and tek?.
        var tek = Cevir.Bos(z["teknisyen_id"]) ? null : app.Bul("personel", z.Tam("teknisyen_id"));
        // The finish time is used when it is set; otherwise the planned date stands in. An empty
        // result makes the next line fall back to today.
        var tarih = BiocideVisitHelper.Tarih(Cevir.Bos(z["bitis_zamani"]) ? z["planlanan_tarih"] : z["bitis_zamani"]);
        // The responsible manager is the one valid on the application date. The result may be
        // null, which the manager cell and the signature both handle.
        var mm = BiocideVisitHelper.GecerliMm(app, tarih.Length > 0 ? tarih : TextFormat.Bugun());
        // The LEFT JOIN keeps an application line even when its product row is missing; the
        // product columns then come back null. Ordering by k.id keeps the lines in the order they
        // were entered.
        var urunler = app.Db.Satirlar(
            "SELECT k.*, u.`ticari_ad`, u.`urun_tipi`, u.`formulasyon` FROM `ziyaret_uygulama` k LEFT JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ? ORDER BY k.`id`", z.Id);

        // A pending approval stamps a watermark across the form. Approved and other states leave
        // the page plain.
        if (z.Metin("mm_onay_durum") == "bekliyor") b.Filigran = "ONAY BEKLİYOR";
        b.TanimTablosu(new[]
        {
            ("Form no", $"**{K(Bos(z.Metin("form_no")))}** · Ziyaret {K(z.Metin("ziyaret_no"))}"),
            ("Uygulama tarihi", TextFormat.TarihBicim(tarih) + $" · Başlama {SaatMetni(z["baslangic_zamani"])} · Bitiş {SaatMetni(z["bitis_zamani"])}"),
        });
        // The first lambda fills the left column with the applying company and its staff. The
        // second fills the right column with the customer's site.
        b.IkiSutun(sol =>
        {
            sol.Kutu("Uygulamayı yapan", k => k.TanimTablosu(new[]
            {
                ("Firma", K(BiocideVisitHelper.Metin(app.Ayar("firma_adi")))),
                ("Adres / telefon", K((BiocideVisitHelper.Metin(app.Ayar("firma_adres")) + " " +
                    TextFormat.TelefonBicim(BiocideVisitHelper.Metin(app.Ayar("firma_telefon")))).Trim())),
                ("Uygulama izin belgesi", K(Bos(BiocideVisitHelper.Metin(app.SektorAyar("izin_belge_no", ""))))),
                ("Mesul müdür", mm == null ? "—" : K($"{mm.Metin("ad_soyad")} · Belge {mm.Metin("mesul_mudur_belge_no")}")),
                ("Uygulayıcı", tek == null ? "—" : K($"{tek.Metin("ad_soyad")} · Belge {Bos(tek.Metin("uygulayici_belge_no"))}")),
            }));
        }, sag =>
        {
            sag.Kutu("Uygulama yapılan yer", k => k.TanimTablosu(new[]
            {
                ("Müşteri", K(m.Metin("unvan"))),
                ("Tesis", K(t.Metin("ad") + " · " + app.Goster("tesis", "alan_tipi", t["alan_tipi"]) +
                    (t.Bool("gida_alani") ? " · Gıda alanı" : string.Empty))),
                ("Adres", K((t.Metin("adres") + " " + t.Metin("ilce") + " / " + t.Metin("il")).Trim())),
                ("Hassasiyetler", K(Bos(string.Join(", ",
                    BiocideVisitHelper.Coklu(t["hassasiyetler"]).Select(x => app.Goster("tesis", "hassasiyetler", x))), "—"))),
                ("Yetkili", K(BiocideVisitHelper.Metin(z["musteri_yetkili_ad"]).Length > 0
                    ? z.Metin("musteri_yetkili_ad") : t.Metin("yetkili_ad"))),
            }));
        });

        // Each product line adds one eight-cell row that matches the eight headers passed to the
        // table below.
        b.Bolum("Kullanılan ürünler");
        // The dictionary is keyed by trade name, so a product used on several lines appears once.
        // A later value replaces the text but keeps the key's first position.
        var antidotlar = new OrderedDictionary<string, string>();
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var k in urunler)
        {
            var ozet = new List<string>();
            // Only measures greater than zero are listed. For example, area 120, volume 0 and 8
            // stations give two parts joined by " · ". If none is positive, Bos prints "—".
            if (k.Ondalik("alan_m2") > 0) ozet.Add($"{BiocideVisitHelper.FormatNumber(k["alan_m2"], 1)} m²");
            if (k.Ondalik("hacim_m3") > 0) ozet.Add($"{BiocideVisitHelper.FormatNumber(k["hacim_m3"], 1)} m³");
            if (k.Tam("istasyon_sayisi") > 0) ozet.Add($"{k.Tam("istasyon_sayisi")} istasyon/nokta");
            // The licence text is the number plus " · date" when a licence date exists. Trim
            // removes the outer spaces, and when both parts are empty, Bos shows "—".
            var ruhsat = (k.Metin("ruhsat_no") + (Cevir.Bos(k["ruhsat_tarihi"]) ? string.Empty
                : " · " + TextFormat.TarihBicim(k["ruhsat_tarihi"]))).Trim();
            satirlar.Add(new[]
            {
                $"**{K(k.Metin("ticari_ad"))}**\nRuhsat: {K(Bos(ruhsat))}",
                K(Bos(k.Metin("aktif_madde"))),
                Cevir.Bos(k["zararli_id"]) ? "—" : K(app.GorunumAdi("zararli", k.Tam("zararli_id"))),
                K(BiocideVisitHelper.YontemAdi(k["yontem"]) + (BiocideVisitHelper.Metin(k["uygulama_yeri"]).Length > 0
                    ? "\n" + k.Metin("uygulama_yeri") : string.Empty)),
                K(Bos(string.Join(" · ", ozet))),
                K(BiocideVisitHelper.FormatNumber(k["doz"], 3) + " " + BiocideVisitHelper.DozBirimAdi(k["doz_birim"])),
                BiocideVisitHelper.FormatNumber(k["preparat_miktar"], 1) + (k.Ondalik("su_l") > 0 ? "\n" + BiocideVisitHelper.FormatNumber(k["su_l"], 1) + " L su" : string.Empty),
                K(Bos(k.Metin("lot_bilgi"))),
            });
            // Only products with a non-blank antidot text enter the first-aid line.
            if (BiocideVisitHelper.Metin(k["antidot"]).Length > 0) antidotlar[k.Metin("ticari_ad")] = k.Metin("antidot");
        }
        // With no lines a sentence replaces the table. The indexes 5 and 6 are the positions of
        // the Doz and Preparat columns.
        if (satirlar.Count == 0) b.Paragraf("Uygulama kalemi yok.");
        else b.Tablo(new[]
        {
            "Ürün / ruhsat", "Aktif madde", "Hedef zararlı", "Yöntem / yer", "Uygulama alanı",
            "Doz", "Preparat (ml/g)", "Lot",
        }, satirlar, new[] { 5, 6 });

        // The emphasized first-aid paragraph is written only when at least one product carried an
        // antidot text.
        if (antidotlar.Count > 0)
            b.Paragraf("**Antidot / ilk yardım:** " + string.Join(" · ",
                antidotlar.Select(kv => $"**{K(kv.Key)}:** {K(kv.Value)}")), vurgulu: true);

        // Each stored precaution code is shown by its label from BiocideVisitHelper.Onlemler. A
        // code missing from that dictionary is printed as stored.
        var onlem = BiocideVisitHelper.Coklu(z["alinan_onlemler"]).Select(x => BiocideVisitHelper.Onlemler.TryGetValue(x, out var n) ? n : x).ToList();
        // The channel is shown in brackets only when customer briefing is recorded as done and the
        // channel is not blank.
        var kanal = BiocideVisitHelper.Metin(z["bilgilendirme_kanali"]);
        b.Kutu("Güvenlik önlemleri", k =>
        {
            k.TanimTablosu(new[]
            {
                ("Alınan önlemler", onlem.Count > 0 ? K(string.Join(", ", onlem)) : "—"),
                ("Alana giriş serbest", Cevir.Bos(z["giris_serbest"]) ? "Uygulama bitiminden sonra"
                    : TextFormat.TarihSaatBicim(z["giris_serbest"])),
                ("Bilgilendirme", z.Bool("musteri_bilgilendirme")
                    ? "Yapıldı" + (kanal.Length > 0 ? $" ({app.Goster("ziyaret", "bilgilendirme_kanali", kanal)})" : string.Empty)
                    : "Yapılmadı"),
            });
            // The note inside the safety box puts the Uzem number in bold.
            k.Not($"Zehirlenme şüphesinde Ulusal Zehir Danışma Merkezi (UZEM): **{K(Uzem(app))}**. Uygulanan yüzeylere çocukların ve evcil hayvanların temasını önleyin; gıdaları kapalı saklayın.");
        });
        // Free-text notes are added only when they are not blank.
        if (BiocideVisitHelper.Metin(z["notlar"]).Length > 0) b.Not(K(z.Metin("notlar")));

        // Only the "onaylandi" state builds "Onaylandı · approver" plus the approval time when one
        // is set. Any other state shows its display label, or "—" when the label is blank.
        var onay = z.Metin("mm_onay_durum") == "onaylandi"
            ? "Onaylandı · " + z.Metin("mm_onaylayan") + (Cevir.Bos(z["mm_onay_zamani"]) ? string.Empty
                : " · " + TextFormat.TarihSaatBicim(z["mm_onay_zamani"]))
            : Bos(app.Goster("ziyaret", "mm_onay_durum", z["mm_onay_durum"]));
        // The customer signature image goes in before the signature block, so it sits directly
        // above it.
        ImzaGorseli(b, app, z);
        // Each name may be null or empty. Mesul müdür also carries the approval text built above.
        b.Imzalar(new[]
        {
            new Imza("Uygulayıcı", tek?.Metin("ad_soyad")),
            new Imza("Mesul müdür", mm?.Metin("ad_soyad"), onay),
            new Imza("Müşteri yetkilisi", BiocideVisitHelper.Metin(z["musteri_yetkili_ad"])),
        });
    }

    /// <summary>
    /// Resolves the stored relative path with app.DosyaYolu. It writes the right-aligned label and
    /// the image only when the file exists, and a blank path returns at once.
    /// </summary>
    static void ImzaGorseli(BelgeYazici b, Uygulama app, Kayit z)
    {
        var rel = BiocideVisitHelper.Metin(z["musteri_imza"]);
        if (rel.Length == 0) return;
        // Any exception from resolving or drawing is caught here, so the rest of the form is still
        // written.
        try { var yol = app.DosyaYolu(rel); if (File.Exists(yol)) { b.Paragraf("Müşteri imzası", Hiza.Sag, true); b.Gorsel(yol, maxYukseklik: 60, hiza: Hiza.Sag); } }
        catch (Exception) { /* imza görseli bozuksa belge akışına devam */ }
    }

    // ---- Servis raporu ----
    public static void ServisRaporu(BelgeYazici b, Kayit z, Uygulama app)
    {
        // As in the application form, a missing facility becomes an empty record.
        var t = app.Bul("tesis", z.Tam("tesis_id")) ?? new Kayit();
        // The thresholds come from the contract matched to this visit. Aktivite is the
        // rodent-activity limit compared below.
        var esik = BiocideVisitHelper.SozlesmeEsikleri(app, z);
        // The inner JOIN drops checks whose station row no longer exists. Rows are ordered by
        // station number.
        var kontroller = app.Db.Satirlar(
            "SELECT k.*, i.`no`, i.`tip`, i.`bolum` FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id` WHERE k.`ziyaret_id` = ? ORDER BY i.`no`", z.Id);
        // Counts the checks per result code. For example, five checks with codes a, a, b, a, c
        // give a=3, b=1, c=1.
        var ozet = kontroller.GroupBy(k => k.Metin("sonuc")).ToDictionary(g => g.Key, g => g.Count());
        // The order of BiocideVisitHelper.Sonuclar decides the summary order. A code that is not
        // in Sonuclar is counted but not shown.
        var sonucOzet = BiocideVisitHelper.Sonuclar.Where(kv => ozet.ContainsKey(kv.Key)).Select(kv => kv.Value + ": " + ozet[kv.Key]).ToList();
        var aktivite = z["aktivite_orani"];

        b.TanimTablosu(new[]
        {
            ("Müşteri / tesis", K(app.GorunumAdi("musteri", z.Tam("musteri_id")) + " — " + t.Metin("ad"))),
            ("Ziyaret", K(z.Metin("ziyaret_no") + " · " + TextFormat.TarihBicim(z["planlanan_tarih"]) + " · " +
                app.Goster("ziyaret", "kaynak", z["kaynak"]) + (BiocideVisitHelper.Metin(z["form_no"]).Length > 0 ? " · Form " + z.Metin("form_no") : string.Empty))),
            ("Hizmetler", K(Bos(BiocideVisitHelper.HizmetAdlari(z["hizmetler"])))),
            ("Uygulayıcı / süre", K((Cevir.Bos(z["teknisyen_id"]) ? "—" : app.GorunumAdi("personel", z.Tam("teknisyen_id"))) +
                (z.Tam("sure_dk") > 0 ? " · " + z.Tam("sure_dk") + " dk" : string.Empty))),
            ("Kontrol kapsamı", BiocideVisitHelper.FormatPercent(z["kontrol_kapsami"], 1) + (sonucOzet.Count > 0 ? " · " + string.Join(", ", sonucOzet) : string.Empty)),
            ("Kemirgen aktivite oranı", $"**{BiocideVisitHelper.FormatPercent(aktivite, 1)}** (sözleşme eşiği %{BiocideVisitHelper.FormatNumber(esik.Aktivite, 1)})" +
                (!Cevir.NullVeyaBos(aktivite) && Cevir.Ondalik(aktivite) > esik.Aktivite ? " — **EŞİK AŞILDI**" : string.Empty)),
        });

        // The heading shows the number of checks, including zero.
        b.Bolum($"İstasyon kontrolleri ({kontroller.Count})");
        if (kontroller.Count == 0) b.Paragraf("Bu ziyarette istasyon kontrolü yok.");
        else b.Tablo(new[]
        {
            "No", "Tip", "Bölüm", "Sonuç", "Tüketim", "Yakalanan", "Yem / sarf", "Not",
        }, kontroller.Select(k => new[]
        {
            $"**{K(k.Metin("no"))}**",
            K(BiocideVisitHelper.StationTypeName(k["tip"])),
            K(k.Metin("bolum")),
            K(BiocideVisitHelper.SonucAdi(k["sonuc"])),
            Cevir.NullVeyaBos(k["tuketim_yuzde"]) ? "—" : "%" + k.Tam("tuketim_yuzde"),
            Cevir.NullVeyaBos(k["yakalanan_adet"]) ? "—" : k.Tam("yakalanan_adet").ToString(Inv),
            K((k.Metin("yem_islem") is "" or "yok" ? "—"
                : app.Goster("istasyon_kontrol", "yem_islem", k["yem_islem"]) + (k.Ondalik("yem_g") > 0 ? $" {BiocideVisitHelper.FormatNumber(k["yem_g"], 0)} g" : string.Empty)) +
                (k.Bool("lamba_degisti") ? " · lamba" : string.Empty) + (k.Bool("feromon_degisti") ? " · kapsül" : string.Empty)),
            K(k.Metin("not")),
        }), new[] { 4, 5 });

        var urunler = app.Db.Satirlar(
            "SELECT k.*, u.`ticari_ad` FROM `ziyaret_uygulama` k LEFT JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ? ORDER BY k.`id`", z.Id);
        // The products section, heading included, is left out entirely when the visit used no
        // product.
        if (urunler.Count > 0)
        {
            b.Bolum("Uygulanan ürünler");
            b.Tablo(new[] { "Ürün", "Hedef zararlı", "Yöntem", "Yer", "Preparat (ml/g)" },
                urunler.Select(k => new[]
                {
                    K(k.Metin("ticari_ad")),
                    Cevir.Bos(k["zararli_id"]) ? "—" : K(app.GorunumAdi("zararli", k.Tam("zararli_id"))),
                    K(BiocideVisitHelper.YontemAdi(k["yontem"])), K(k.Metin("uygulama_yeri")), BiocideVisitHelper.FormatNumber(k["preparat_miktar"], 1),
                }), new[] { 4 });
        }

        b.Bolum("Bulgular ve düzeltici faaliyetler");
        // Findings are listed in id order for this visit only.
        var bulgular = app.Db.Satirlar("SELECT * FROM `bulgu` WHERE `ziyaret_id` = ? ORDER BY `id`", z.Id);
        if (bulgular.Count == 0) b.Paragraf("Bu ziyarette bulgu kaydedilmedi.");
        else b.Tablo(new[] { "No", "Tür", "Risk", "Bulgu / öneri", "Sorumlu", "Termin" },
            bulgular.Select(r => new[]
            {
                K(r.Metin("bulgu_no")), K(app.Goster("bulgu", "tur", r["tur"])), K(app.Goster("bulgu", "risk", r["risk"])),
                K(r.Metin("aciklama")) + (BiocideVisitHelper.Metin(r["oneri"]).Length > 0 ? "\n**Öneri:** " + K(r.Metin("oneri")) : string.Empty),
                K(app.Goster("bulgu", "sorumlu", r["sorumlu"])), TextFormat.TarihBicim(r["termin"]),
            }));

        if (BiocideVisitHelper.Metin(z["notlar"]).Length > 0) b.Not(K(z.Metin("notlar")));
        // Unlike the application form, there is no manager signature and no approval text here.
        b.Imzalar(new[]
        {
            new Imza("Uygulayıcı", Cevir.Bos(z["teknisyen_id"]) ? null : app.GorunumAdi("personel", z.Tam("teknisyen_id"))),
            new Imza("Müşteri yetkilisi", BiocideVisitHelper.Metin(z["musteri_yetkili_ad"])),
        });
    }

    // ---- Büyük uyarı kartı ----
    public static void UyariKarti(BelgeYazici b, Kayit z, Uygulama app)
    {
        // Only products of type biyosidal are listed. DISTINCT collapses repeated lines of the
        // same product, and the inner JOIN skips lines without a product row.
        var urunler = app.Db.Satirlar(
            "SELECT DISTINCT u.`ticari_ad`, u.`aktif_madde` FROM `ziyaret_uygulama` k JOIN `urun` u ON u.`id` = k.`urun_id` WHERE k.`ziyaret_id` = ? AND u.`tur` = 'biyosidal'", z.Id);
        var firma = BiocideVisitHelper.Metin(app.Ayar("firma_adi"));
        var tel = BiocideVisitHelper.Metin(app.Ayar("firma_telefon"));
        // A finished visit shows its finish date and time. Otherwise only the planned date is
        // shown.
        var tarih = Cevir.Bos(z["bitis_zamani"]) ? TextFormat.TarihBicim(z["planlanan_tarih"]) : TextFormat.TarihSaatBicim(z["bitis_zamani"]);
        // Each product appears as "name (active substance)". The brackets are left off when the
        // active substance is blank, and with no products the cell shows "—".
        var ad = urunler.Count > 0 ? string.Join(", ", urunler.Select(u => u.Metin("ticari_ad") + (BiocideVisitHelper.Metin(u["aktif_madde"]).Length > 0 ? " (" + u.Metin("aktif_madde") + ")" : string.Empty))) : "—";
        var giris = Cevir.Bos(z["giris_serbest"]) ? "Uygulama bitiminden sonra, alanı havalandırarak"
            : TextFormat.TarihSaatBicim(z["giris_serbest"]) + " sonrasında serbesttir";

        // Aynı uyarı iki kez.
        for (var kopya = 0; kopya < 2; kopya++)
        {
            // Only the second copy is preceded by spacing, a rule and more spacing, which
            // separates the two warnings on the page.
            if (kopya == 1) { b.Bosluk(10); b.Cizgi(); b.Bosluk(10); }
            b.Paragraf("DİKKAT! İLAÇLAMA YAPILMIŞTIR", Hiza.Orta, boyut: 24);
            b.Paragraf("Biyosidal ürün uygulaması · " + K(app.GorunumAdi("tesis", z.Tam("tesis_id"))), Hiza.Orta);
            b.TanimTablosu(new[]
            {
                ("Uygulama", tarih + " · Form " + K(BiocideVisitHelper.Metin(z["form_no"]).Length > 0 ? z.Metin("form_no") : z.Metin("ziyaret_no"))),
                ("Kullanılan ürün", K(ad)),
                ("Alana giriş", $"**{K(giris)}**"),
            }, 1);
            b.Paragraf("Çocukları ve evcil hayvanları uygulama alanından uzak tutunuz. Uygulanan yüzeylere dokunmayınız; gıdaları açıkta bırakmayınız.", Hiza.Orta);
            b.Paragraf($"**Zehirlenme şüphesinde: Ulusal Zehir Danışma Merkezi {K(Uzem(app))} · Acil 112**", Hiza.Orta, boyut: 14);
            b.Paragraf(K((firma + (tel.Length > 0 ? " · " + TextFormat.TelefonBicim(tel) : string.Empty)).Trim()) +
                " · Uygulama izin belgesi " + K(Bos(BiocideVisitHelper.Metin(app.SektorAyar("izin_belge_no", "")))), Hiza.Orta, vurgulu: true);
        }
    }

    // ---- Denetim dosyası ----
    public static void DenetimDosyasi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // Here t is the facility record, and its id filters every query below.
        var tid = t.Id;
        var m = app.Bul("musteri", t.Tam("musteri_id")) ?? new Kayit();
        var bit = TextFormat.Bugun();
        // The period runs from 365 days before today up to today. Every date filter below compares
        // against bas with >=.
        var bas = TextFormat.TarihEkle(bit, -365, "day");
        // The thresholds are looked up through a temporary record that carries only tesis_id,
        // because there is no visit here.
        var esik = BiocideVisitHelper.SozlesmeEsikleri(app, new Kayit { ["tesis_id"] = tid });
        // s is the facility's contract. It may be null, which leads to the "no active contract"
        // branch below.
        var s = esik.Sozlesme;
        var standartlar = string.Join(", ", BiocideVisitHelper.Coklu(m["standartlar"]).Select(x => app.Goster("musteri", "standartlar", x)));

        b.TanimTablosu(new[]
        {
            ("Müşteri / tesis", "**" + K(m.Metin("unvan") + " — " + t.Metin("ad")) + "**"),
            ("Adres", K((t.Metin("adres") + " " + t.Metin("ilce") + " / " + t.Metin("il")).Trim())),
            ("Denetim standartları", K(Bos(standartlar))),
            ("Kapsanan dönem", $"{TextFormat.TarihBicim(bas)} – {TextFormat.TarihBicim(bit)}"),
            ("Alan tipi / risk", K(app.Goster("tesis", "alan_tipi", t["alan_tipi"]) + (t.Bool("gida_alani") ? " · Gıda alanı" : string.Empty) +
                " · Risk: " + app.Goster("tesis", "risk_seviyesi", t["risk_seviyesi"]))),
        });

        // The manager is the one valid as of today, not as of any single visit.
        var mm = BiocideVisitHelper.GecerliMm(app, bit);
        b.Bolum("1. Firma yetki belgeleri");
        // Both dates are empty text when the settings are blank, which suppresses the validity
        // suffix and prints "—" for insurance.
        var izinBit = BiocideVisitHelper.Tarih(app.SektorAyar("izin_belge_bitis", ""));
        var sigorta = BiocideVisitHelper.Tarih(app.SektorAyar("sigorta_bitis", ""));
        b.TanimTablosu(new[]
        {
            ("Uygulayıcı firma", K(BiocideVisitHelper.Metin(app.Ayar("firma_adi")))),
            ("Biyosidal ürün uygulama izin belgesi", K(Bos(BiocideVisitHelper.Metin(app.SektorAyar("izin_belge_no", "")))) +
                (izinBit.Length > 0 ? " · geçerlilik " + TextFormat.TarihBicim(izinBit) : string.Empty)),
            ("Mesleki sorumluluk sigortası", sigorta.Length > 0 ? "Bitiş " + TextFormat.TarihBicim(sigorta) : "—"),
            ("Mesul müdür", mm == null ? "Tanımlı değil" : K(mm.Metin("ad_soyad") + " · " + app.Goster("personel", "meslek", mm["meslek"]) +
                " · Belge " + mm.Metin("mesul_mudur_belge_no") + (Cevir.Bos(mm["mesul_mudur_belge_gecerlilik"]) ? string.Empty : " (" + TextFormat.TarihBicim(mm["mesul_mudur_belge_gecerlilik"]) + ")"))),
        });
        b.Paragraf("**Bu tesiste uygulama yapan personel**");
        // Lists each technician once who completed at least one visit at this facility within the
        // period, sorted by name.
        var personel = app.Db.Satirlar(
            "SELECT DISTINCT p.* FROM `personel` p JOIN `ziyaret` z ON z.`teknisyen_id` = p.`id` WHERE z.`tesis_id` = ? AND z.`durum` = 'tamamlandi' AND z.`planlanan_tarih` >= ? ORDER BY p.`ad_soyad`", tid, bas);
        Tablo(b, new[] { "Ad soyad", "Görev", "Uygulayıcı belge no", "Geçerlilik", "Son sağlık muayenesi" },
            personel.Select(p => new[]
            {
                K(p.Metin("ad_soyad")), K(app.Goster("personel", "gorev", p["gorev"])), K(Bos(p.Metin("uygulayici_belge_no"))),
                Cevir.Bos(p["uygulayici_belge_gecerlilik"]) ? "Süresiz" : TextFormat.TarihBicim(p["uygulayici_belge_gecerlilik"]),
                Cevir.Bos(p["saglik_muayene"]) ? "—" : TextFormat.TarihBicim(p["saglik_muayene"]),
            }), "Dönemde uygulama yok.");

        b.Bolum("2. Hizmet kapsamı ve eşikler");
        if (s != null)
        {
            b.Paragraf("Sözleşme " + K(s.Metin("sozlesme_no")) + " · " + TextFormat.TarihBicim(s["baslangic"]) +
                (Cevir.Bos(s["bitis"]) ? string.Empty : $" – {TextFormat.TarihBicim(s["bitis"])}") +
                $" · Acil müdahale {s.Tam("acil_mudahale_saat")} saat");
            // Contract lines show their period in days. A period of zero or less reads "Tek
            // uygulama", and a non-positive station count shows "—".
            Tablo(b, new[] { "Hizmet", "Sıklık", "İstasyon" },
                app.Db.Satirlar("SELECT * FROM `sozlesme_kalem` WHERE `sozlesme_id` = ? ORDER BY `id`", s.Id).Select(k => new[]
                {
                    K(BiocideVisitHelper.HizmetAdlari(k["hizmet"])), k.Tam("periyot_gun") > 0 ? k.Tam("periyot_gun") + " günde bir" : "Tek uygulama",
                    k.Tam("istasyon_adedi") > 0 ? k.Tam("istasyon_adedi").ToString(Inv) : "—",
                }), "Kalem yok.");
        }
        else b.Paragraf("Aktif sözleşme yok.");
        // Prints all three thresholds from the same esik lookup. Only Aktivite is used for the
        // monthly evaluation below.
        b.Paragraf($"Eşikler: kemirgen aktivite %{BiocideVisitHelper.FormatNumber(esik.Aktivite, 1)} · EFK haftalık {BiocideVisitHelper.FormatNumber(esik.Efk, 0)} · feromon tuzağı {BiocideVisitHelper.FormatNumber(esik.Feromon, 0)} adet. Eşik aşımında düzeltici faaliyet kaydı otomatik açılır.");

        b.Bolum("3. İstasyon krokisi — Rev. " + t.Tam("kroki_revizyon"));
        b.Paragraf(K((Cevir.Bos(t["kroki_revizyon_tarihi"]) ? string.Empty : TextFormat.TarihBicim(t["kroki_revizyon_tarihi"]) + " · ") +
            app.Goster("tesis", "kroki_onay", t["kroki_onay"]) + (BiocideVisitHelper.Metin(t["kroki_onaylayan"]).Length > 0 ? " · " + t.Metin("kroki_onaylayan") : string.Empty)));
        // The pending-approval note appears only for the onay_bekliyor state.
        if (t.Metin("kroki_onay") == "onay_bekliyor")
            b.Not($"Son revizyon mesul müdür onayı bekliyor (neden: {K(t.Metin("kroki_revizyon_nedeni"))}).");
        // The plain sketch uses the default mode. The heat map below repeats the same three steps
        // with mode "isi".
        var kroki = BiocideVisitHelper.KrokiHesapla(app, t);
        b.Svg(BiocideVisitHelper.RenderSketchSvg(kroki));
        b.Paragraf(K(BiocideVisitHelper.KrokiLejanti(kroki)), vurgulu: true);

        b.Bolum("Aktivite ısı haritası (son 90 gün)");
        var isi = BiocideVisitHelper.KrokiHesapla(app, t, "isi");
        b.Svg(BiocideVisitHelper.RenderSketchSvg(isi));
        b.Paragraf(K(BiocideVisitHelper.KrokiLejanti(isi)), vurgulu: true);

        // Only active stations are listed, ordered by number. The count in the heading includes
        // zero.
        var istasyonlar = app.Db.Satirlar("SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `no`", tid);
        b.Bolum($"4. İstasyon listesi ({istasyonlar.Count})");
        Tablo(b, new[] { "No", "Tip", "Bölüm", "Yem", "Kurulum", "Son kontrol", "" },
            istasyonlar.Select(i => new[]
            {
                $"**{K(i.Metin("no"))}**", K(BiocideVisitHelper.StationTypeName(i["tip"])), K(i.Metin("bolum")), K(app.Goster("istasyon", "yem_tipi", i["yem_tipi"])),
                TextFormat.TarihBicim(i["kurulum_tarihi"]), K((Cevir.Bos(i["son_durum"]) ? "—" : BiocideVisitHelper.SonucAdi(i["son_durum"])) + (Cevir.Bos(i["son_kontrol"]) ? string.Empty : " · " + TextFormat.TarihBicim(i["son_kontrol"]))),
                i.Bool("kronik") ? "Kronik" : string.Empty,
            }), "İstasyon yok.");

        // Ziyaret sonuçları ve aylık trend
        var aylik = new OrderedDictionary<string, List<decimal>>();
        var satirlar = new List<string[]>();
        // A single pass over the completed visits both builds the table rows and groups the
        // activity rates by month.
        foreach (var z in app.Db.Satirlar("SELECT * FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi' AND `planlanan_tarih` >= ? ORDER BY `planlanan_tarih`, `id`", tid, bas))
        {
            satirlar.Add(new[]
            {
                TextFormat.TarihBicim(z["planlanan_tarih"]), K(z.Metin("ziyaret_no")), K(Bos(z.Metin("form_no"))),
                Cevir.Bos(z["teknisyen_id"]) ? "—" : K(app.GorunumAdi("personel", z.Tam("teknisyen_id"))),
                BiocideVisitHelper.FormatPercent(z["kontrol_kapsami"], 0), BiocideVisitHelper.FormatPercent(z["aktivite_orani"], 1), K(app.Goster("ziyaret", "mm_onay_durum", z["mm_onay_durum"])),
            });
            // Visits with no recorded activity rate still get a table row but are left out of the
            // monthly averages.
            if (!Cevir.NullVeyaBos(z["aktivite_orani"]))
            {
                // The first seven characters of the date text serve as the month key. Because the
                // query orders by planned date, months enter the ordered dictionary
                // chronologically.
                var ay = BiocideVisitHelper.Tarih(z["planlanan_tarih"])[..7];
                // A month's list is created the first time that month appears.
                if (!aylik.TryGetValue(ay, out var liste)) aylik[ay] = liste = new List<decimal>();
                liste.Add(z.Ondalik("aktivite_orani"));
            }
        }

        b.Bolum("5. Ziyaret ve uygulama işlem formu kayıtları");
        Tablo(b, new[] { "Tarih", "Ziyaret", "Form no", "Uygulayıcı", "Kapsam", "Aktivite", "MM onayı" }, satirlar, "Dönemde tamamlanan ziyaret yok.");

        b.Bolum("6. Aylık kemirgen aktivite trendi");
        Tablo(b, new[] { "Ay", "Ziyaret", "Ortalama", "En yüksek", "Değerlendirme" },
            aylik.Select(kv =>
            {
                // The evaluation compares the monthly average, not the peak. For example, rates 4
                // and 18 against a limit of 10 average 11, which is "Eşik üstü".
                var ort = kv.Value.Average();
                return new[] { BiocideVisitHelper.DonemAdi(kv.Key), kv.Value.Count.ToString(Inv), "%" + BiocideVisitHelper.FormatNumber(ort, 1), "%" + BiocideVisitHelper.FormatNumber(kv.Value.Max(), 1),
                    ort > esik.Aktivite ? "Eşik üstü" : "Eşik altı" };
            }), "Aktivite verisi yok.");
        // A null trend prints "Yeterli veri yok" instead of a trend name.
        var trend = BiocideVisitHelper.TesisTrend(app, tid);
        b.Paragraf("Son üç ziyaret eğilimi: **" + (trend == null ? "Yeterli veri yok" : BiocideVisitHelper.TrendAdi(trend)) + "**.");

        b.Bolum("7. Kullanılan biyosidal ürünler");
        // Groups the period's biosidal lines by product. n counts the lines, and prep sums the
        // amounts, with COALESCE turning an all-null sum into 0.
        var urunler = app.Db.Satirlar(
            "SELECT u.*, COALESCE(SUM(k.`preparat_miktar`), 0) AS prep, COUNT(*) AS n FROM `ziyaret_uygulama` k JOIN `ziyaret` z ON z.`id` = k.`ziyaret_id` JOIN `urun` u ON u.`id` = k.`urun_id` WHERE z.`tesis_id` = ? AND z.`durum` = 'tamamlandi' AND z.`planlanan_tarih` >= ? AND u.`tur` = 'biyosidal' GROUP BY u.`id` ORDER BY u.`ticari_ad`", tid, bas);
        Tablo(b, new[] { "Ürün", "Ruhsat no / geçerlilik", "Aktif madde", "PT", "Gıda alanına uygun", "SDS", "Kullanım" },
            urunler.Select(u => new[]
            {
                K(u.Metin("ticari_ad")), K((u.Metin("ruhsat_no") + (Cevir.Bos(u["ruhsat_bitis"]) ? string.Empty : " · " + TextFormat.TarihBicim(u["ruhsat_bitis"]))).Trim()),
                K((u.Metin("aktif_madde") + " " + u.Metin("aktif_madde_orani")).Trim()), K(u.Metin("urun_tipi")),
                u.Bool("gida_alanina_uygun") ? "Evet" : "Hayır",
                BiocideVisitHelper.Metin(u["sds_dosya"]).Length > 0 ? "Ekli" : "Firmada", u.Tam("n") + " kalem · " + BiocideVisitHelper.FormatNumber(u["prep"], 0) + " ml/g",
            }), "Dönemde biyosidal ürün kullanılmadı.");

        b.Bolum("8. Bulgu ve düzeltici faaliyet kayıtları");
        // Cancelled findings are left out; every other state within the period is listed.
        var bulgular = app.Db.Satirlar("SELECT * FROM `bulgu` WHERE `tesis_id` = ? AND `tarih` >= ? AND `durum` <> 'iptal' ORDER BY `tarih`, `id`", tid, bas);
        Tablo(b, new[] { "No", "Tarih", "Tür", "Risk", "Bulgu", "Sorumlu", "Durum", "Açık kalma" },
            bulgular.Select(r =>
            {
                // Open days run from the finding date to its closing date, or to today when it is
                // still open. Math.Max clamps a negative difference to 0.
                var gun = Math.Max(0, BiocideVisitHelper.GunFark(r["tarih"], Cevir.Bos(r["kapanis_tarihi"]) ? bit : BiocideVisitHelper.Tarih(r["kapanis_tarihi"])));
                return new[] { K(r.Metin("bulgu_no")), TextFormat.TarihBicim(r["tarih"]), K(app.Goster("bulgu", "tur", r["tur"])),
                    K(app.Goster("bulgu", "risk", r["risk"])), K(TextFormat.Kisalt(r.Metin("aciklama"), 120)), K(app.Goster("bulgu", "sorumlu", r["sorumlu"])),
                    K(app.Goster("bulgu", "durum", r["durum"]) + (Cevir.Bos(r["kapanis_tarihi"]) ? string.Empty : " · " + TextFormat.TarihBicim(r["kapanis_tarihi"]))), gun + " gün" };
            }), "Dönemde bulgu yok.");

        b.Not($"Bu dosya {TextFormat.TarihBicim(bit)} tarihinde {K(BiocideVisitHelper.Metin(app.Ayar("firma_adi")))} kayıtlarından üretilmiştir. Ziyaret ve form kayıtları tamamlandıktan sonra kilitlenir; değişiklikler işlem kaydında tutulur.");
        b.Imzalar(new[] { new Imza("Mesul müdür", mm?.Metin("ad_soyad")), new Imza("Tesis yetkilisi", t.Metin("yetkili_ad")) });
    }

    /// <summary>
    /// Materializes the rows once. An empty sequence writes the given message as an emphasized
    /// paragraph; otherwise the table is written.
    /// </summary>
    static void Tablo(BelgeIcerigi b, IReadOnlyList<string> basliklar, IEnumerable<string[]> satirlar, string bos)
    {
        var liste = satirlar.ToList();
        if (liste.Count == 0) b.Paragraf(bos, vurgulu: true);
        else b.Tablo(basliklar, liste);
    }

    // ---- Krokiyi doğrudan PDF yap ----
    public static void KrokiPdf(Uygulama app, Kayit t, string mod, string bas, string bit)
    {
        var rev = KrokiSayfasi.RevizyonMetni(app, t);
        // The title gets the heat-map suffix only for mode "isi". The revision text is used both
        // in the subtitle and in the box below.
        var b = BelgeServisi.Yazici(app, "Tesis krokisi" + (mod == "isi" ? " — ısı haritası" : string.Empty),
            t.Metin("ad") + " · " + rev, null, Saat.Bugun, true);
        // Unlike the audit file, the sketch here is computed for the caller's bas–bit range.
        var kroki = BiocideVisitHelper.KrokiHesapla(app, t, mod, bas, bit);
        b.Kutu(t.Metin("ad") + " — " + app.GorunumAdi("musteri", t.Tam("musteri_id")),
            new[] { K(rev) + (BiocideVisitHelper.Metin(t["kroki_onaylayan"]).Length > 0 ? " · Onaylayan: " + K(t.Metin("kroki_onaylayan")) : string.Empty) });
        b.Svg(BiocideVisitHelper.RenderSketchSvg(kroki), 430);
        b.Paragraf(K(BiocideVisitHelper.KrokiLejanti(kroki)), vurgulu: true);
        // Stations without a position on the sketch are named in a separate emphasized line, and
        // only when there are any.
        if (kroki.Konumsuz.Count > 0) b.Paragraf("Krokide konumu girilmemiş istasyonlar: " + K(string.Join(", ", kroki.Konumsuz)), vurgulu: true);
        var istasyonlar = app.Db.Satirlar("SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `no`", t.Id);
        b.Bolum($"İstasyon listesi ({istasyonlar.Count})");
        Tablo(b, new[] { "No", "Tip", "Bölüm", "Yem", "Son durum", "Son kontrol", "" },
            istasyonlar.Select(i => new[]
            {
                $"**{K(i.Metin("no"))}**", K(BiocideVisitHelper.StationTypeName(i["tip"])), K(i.Metin("bolum")),
                i.Metin("yem_tipi") == "toksik" ? "Toksik" : i.Metin("yem_tipi") == "monitor" ? "Monitör" : "—",
                Cevir.Bos(i["son_durum"]) ? "—" : K(BiocideVisitHelper.SonucAdi(i["son_durum"])), TextFormat.TarihBicim(i["son_kontrol"]),
                i.Bool("kronik") ? "Kronik" : string.Empty,
            }), "İstasyon yok.");
        // The facility name is passed through BelgeBicim.GuvenliDosyaAdi before it becomes part of
        // the file name.
        DisaAktar.Pdf(app, b, "kroki-" + BelgeBicim.GuvenliDosyaAdi(t.Metin("ad")));
    }

    // ---- Numaralı istasyon etiketleri ----
    public static void EtiketPdf(Uygulama app, Kayit t)
    {
        var b = BelgeServisi.Yazici(app, "İstasyon etiketleri", t.Metin("ad"), null, Saat.Bugun, false);
        var firma = (BiocideVisitHelper.Metin(app.Ayar("firma_adi")) + " " + TextFormat.TelefonBicim(BiocideVisitHelper.Metin(app.Ayar("firma_telefon")))).Trim();
        b.Not("Etiketteki kod saha ekranında \"İstasyon etiket kodu\" alanına yazılınca istasyonun kontrol kartı açılır.");
        var istasyonlar = app.Db.Satirlar("SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `no`", t.Id);
        if (istasyonlar.Count == 0) b.Paragraf("İstasyon yok.");
        else
        {
            // Each label is one multi-line cell: number, type, facility, code and the hazard line.
            // Toxic bait gets the poison warning, and every other type gets the monitoring-point
            // text.
            var hucreler = istasyonlar.Select(i => $"**{K(i.Metin("no"))}**\n{K(BiocideVisitHelper.StationTypeName(i["tip"]))}\n{K(t.Metin("ad"))}\nKod: **{K(i.Metin("qr_kod"))}**\n" +
                (i.Metin("yem_tipi") == "toksik" ? "**DİKKAT ZEHİRLİ YEM — DOKUNMAYINIZ**" : "**İZLEME NOKTASI — DOKUNMAYINIZ**") + $"\n{K(firma)} · Zehir Danışma {K(Uzem(app))}").ToList();
            var satirlar = new List<IReadOnlyList<string>>();
            // Cells are split into rows of four, and the last row is padded with empty strings.
            // For example, 10 stations give three rows, the last holding two labels and two
            // blanks.
            for (var i = 0; i < hucreler.Count; i += 4)
                satirlar.Add([.. Enumerable.Range(i, 4).Select(j => j < hucreler.Count ? hucreler[j] : string.Empty)]);
            // The four equal relative widths keep every label column the same width.
            b.Tablo(new[] { "Etiket", "Etiket", "Etiket", "Etiket" }, satirlar, null, null, new float[] { 1, 1, 1, 1 }, 110);
        }
        DisaAktar.Pdf(app, b, "istasyon-etiketleri-" + BelgeBicim.GuvenliDosyaAdi(t.Metin("ad")));
    }
}
