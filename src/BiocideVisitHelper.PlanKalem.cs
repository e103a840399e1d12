/*
 * Turns active contracts' periodic service items into proposed visits for a date range, and
 * PlanOlustur saves the chosen proposals, matched by their Anahtar key, as planned visit rows.
 * PanoUyarilari builds dashboard warnings from sector settings and database counts. KalemHesapla
 * checks one application item against product license, dose rule and food-area rules; it also
 * computes quantities, active substance and cost, using DozKurali to find the dose rule.
 * ZiyaretOnce enforces visit rules before a save and uses KalemImza to detect item changes on
 * locked forms.
 */
using CY.Veri;
using static CY.Veri.Cevir;

namespace BiyoKroki;

public static partial class BiocideVisitHelper
{
    #region Plan

    /// <summary>Aktif sözleşme kalemlerinden verilen tarih aralığı için ziyaret önerisi (tesis+tarih başına bir öneri).</summary>
    public static List<PlanOnerisi> PlanOnerileri(Uygulama app, string bas, string bit, long? sozlesmeId = null)
    {
        // The holiday set is passed to IsGunu, which maps each candidate date onto the day
        // actually proposed.
        var tatil = Tatiller(app);
        var sql = "SELECT * FROM `sozlesme` WHERE `durum` = 'aktif'";
        var parametreler = new List<object?>();
        // The pattern `is > 0` is false for null, zero and negatives, so any of these selects
        // every active contract.
        if (sozlesmeId is > 0)
        {
            sql += " AND `id` = ?";
            parametreler.Add(sozlesmeId.Value);
        }
        // The key is "siteId|date", so items from one or several contracts of the same site on the
        // same day merge into one proposal.
        var oneriler = new Dictionary<string, PlanOnerisi>(StringComparer.Ordinal);
        foreach (var s in app.Db.Satirlar(sql + " ORDER BY `id`", parametreler))
        {
            // All non-cancelled visits of the site, from any contract, are loaded once per
            // contract and reused for each item; dates are compared as strings with ordinal order.
            var ziyaretler = app.Db.Satirlar("SELECT `planlanan_tarih`, `hizmetler` FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` <> 'iptal'", s.Tam("tesis_id"))
                .Select(z => (Tarih: Tarih(z["planlanan_tarih"]), Hizmetler: Coklu(z["hizmetler"]))).ToList();
            // Items with periyot_gun <= 0 are excluded, so the step in the loop below always moves
            // the date forward.
            foreach (var k in app.Db.Satirlar("SELECT * FROM `sozlesme_kalem` WHERE `sozlesme_id` = ? AND `periyot_gun` > 0 ORDER BY `id`", s.Id))
            {
                var periyot = (int)k.Tam("periyot_gun");
                var hz = k.Metin("hizmet");
                // This finds the latest existing visit date that included this service, using
                // ordinal string comparison.
                string? son = null;
                foreach (var (zt, zh) in ziyaretler)
                    if (zh.Contains(hz) && (son is null || string.CompareOrdinal(zt, son) > 0))
                        son = zt;
                // The first candidate falls back in order: one period after that visit, the item's
                // first-visit date, the contract start, then the range start. For example, with a
                // 30-day period it is the last matching visit plus 30 days.
                var siradaki = son is not null ? TextFormat.TarihEkle(son, periyot, "day")
                    : Tarih(k["ilk_ziyaret"]) is { Length: > 0 } a ? a
                    : Tarih(s["baslangic"]) is { Length: > 0 } b ? b
                    : bas;
                // Overdue items are clamped to the range start instead of proposing dates before
                // it.
                if (string.CompareOrdinal(siradaki, bas) < 0)
                    siradaki = bas;
                var bitis = Tarih(s["bitis"]);
                // The loop stops at the range end, at the contract end when one is set, or after
                // 400 steps.
                for (var sayi = 0; sayi < 400 && string.CompareOrdinal(siradaki, bit) <= 0 && (bitis.Length == 0 || string.CompareOrdinal(siradaki, bitis) <= 0); sayi++)
                {
                    var gun = IsGunu(siradaki, tatil);
                    // A date is skipped when an existing visit with this service lies within 2
                    // days either side. The day check is repeated because the working-day shift
                    // can move it past the range end.
                    if (!ziyaretler.Any(z => z.Hizmetler.Contains(hz) && Math.Abs(GunFark(gun, z.Tarih)) <= 2) && string.CompareOrdinal(gun, bit) <= 0)
                    {
                        var anah = s.Tam("tesis_id").ToString(Inv) + "|" + gun;
                        // Only the first item on a site and date creates the proposal, so a later
                        // item from another contract keeps the first contract's id, technician and
                        // price type.
                        if (!oneriler.TryGetValue(anah, out var oneri))
                            oneriler[anah] = oneri = new PlanOnerisi
                            {
                                Anahtar = anah,
                                SozlesmeId = s.Id,
                                SozlesmeNo = s.Metin("sozlesme_no"),
                                TesisId = s.Tam("tesis_id"),
                                Tarih = gun,
                                TeknisyenId = Bos(s["teknisyen_id"]) ? null : s.Tam("teknisyen_id"),
                                FiyatTipi = s.Metin("fiyat_tipi"),
                            };
                        // A service already on the proposal is not added again, so its duration
                        // and fee are counted once per day.
                        if (!oneri.Hizmetler.Contains(hz))
                        {
                            oneri.Hizmetler.Add(hz);
                            oneri.SureDk += k.Tam("ziyaret_suresi_dk");
                            oneri.Ucret += k.Ondalik("ziyaret_basi_ucret");
                        }
                    }
                    // The next date is stepped from siradaki rather than the shifted gun, so
                    // working-day shifts do not accumulate drift.
                    siradaki = TextFormat.TarihEkle(siradaki, periyot, "day");
                }
            }
        }

        // Results are sorted by date (ordinal), then by site id.
        return oneriler.Values.OrderBy(o => o.Tarih, StringComparer.Ordinal).ThenBy(o => o.TesisId).ToList();
    }

    /// <summary>Onaylanan öneriler uygulama iş emri (ziyaret) olarak açılır.</summary>
    public static int PlanOlustur(Uygulama app, IEnumerable<PlanOnerisi> oneriler, ISet<string>? secili = null)
    {
        var olusan = 0;
        // The sequence is materialised once before the callback runs.
        var liste = oneriler.ToList();
        app.Db.Islem(() =>
        {
            foreach (var oneri in liste)
            {
                // A null secili saves every proposal; otherwise only proposals whose Anahtar is in
                // the set are saved.
                if (secili is not null && !secili.Contains(oneri.Anahtar))
                    continue;
                // Duration is stored only when positive, and the fee only for the "ziyaret_basi"
                // price type. Every saved visit starts unpaid, in planned status and with source
                // "periyodik".
                app.Kaydet("ziyaret", new Kayit
                {
                    ["tesis_id"] = oneri.TesisId,
                    ["sozlesme_id"] = oneri.SozlesmeId,
                    ["hizmetler"] = string.Join(",", oneri.Hizmetler),
                    ["kaynak"] = "periyodik",
                    ["planlanan_tarih"] = oneri.Tarih,
                    ["teknisyen_id"] = oneri.TeknisyenId,
                    ["durum"] = "planlandi",
                    ["planlanan_sure_dk"] = oneri.SureDk > 0 ? oneri.SureDk : null,
                    ["ucret"] = oneri.FiyatTipi == "ziyaret_basi" ? oneri.Ucret : null,
                    ["ucretli"] = 0,
                }, null, null, KaydetSecenek.SessizSecenek);
                // The count covers only proposals actually passed to Kaydet.
                olusan++;
            }
        });
        return olusan;
    }

    #endregion

    #region Pano

    /// <summary>Belgeler, sigorta, mesul müdür masası, ruhsat yaşlandırması, kritik stok, lot SKT, boş ambalaj.</summary>
    public static List<PanoUyarisi> PanoUyarilari(Uygulama app)
    {
        // The single "today" value is used in every date comparison below.
        var bugun = TextFormat.Bugun();
        var u = new List<PanoUyarisi>();
        // For each of the two settings, a past date gives a red warning and a date within 60 days
        // gives a yellow one; an empty setting gives none.
        foreach (var (anahtar, ad) in new[] { ("izin_belge_bitis", "Biyosidal ürün uygulama izin belgesi"), ("sigorta_bitis", "Mesleki sorumluluk sigortası") })
        {
            var t = Tarih(app.SektorAyar(anahtar, ""));
            if (t.Length > 0 && string.CompareOrdinal(t, bugun) < 0)
                u.Add(new PanoUyarisi("kirmizi", ad + " süresi doldu (" + TextFormat.TarihBicim(t) + ").", "__ayarlar"));
            else if (t.Length > 0 && string.CompareOrdinal(t, TextFormat.TarihEkle(bugun, 60, "day")) <= 0)
                u.Add(new PanoUyarisi("sari", ad + " " + TextFormat.TarihBicim(t) + " tarihinde bitiyor.", "__ayarlar"));
        }
        if (GecerliMm(app, bugun) is null)
            u.Add(new PanoUyarisi("kirmizi", "Belgesi geçerli aktif mesul müdür yok: uygulama işlem formu üretilemez.", "liste:personel"));
        // The threshold is at least 1 hour. With 48, forms finished more than 48 hours before now
        // and still awaiting approval are counted.
        var esikSaat = Math.Max(1, app.SektorAyarTam("mm_onay_saat", 48));
        // The `is > 0 and var` pattern binds the count only when it is positive.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `ziyaret` WHERE `mm_onay_durum` = 'bekliyor' AND `bitis_zamani` IS NOT NULL AND `bitis_zamani` < ?", Saat.Simdi.AddHours(-esikSaat).ToString("yyyy-MM-dd HH:mm:ss", Inv)) is > 0 and var mm)
            u.Add(new PanoUyarisi("kirmizi", mm + " uygulama formu " + esikSaat + " saatten uzun süredir mesul müdür onayı bekliyor.", "sayfa:mm-masasi"));
        // This counts active biocides whose license is not valid or whose license end is on or
        // before 90 days from today, including already expired ones.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `tur` = 'biyosidal' AND `aktif` = 1 AND (`ruhsat_durum` <> 'gecerli' OR (`ruhsat_bitis` IS NOT NULL AND `ruhsat_bitis` <= ?))", TextFormat.TarihEkle(bugun, 90, "day")) is > 0 and var rk)
            u.Add(new PanoUyarisi("sari", rk + " biyosidal ürünün ruhsatı 90 gün içinde bitiyor, bitmiş ya da askıda.", "liste:urun"));
        var eksik = new List<string>();
        // Stock is computed per product through UrunStok and compared with its critical level.
        foreach (var r in app.Db.Satirlar("SELECT `id`, `ticari_ad`, `kritik_stok` FROM `urun` WHERE `aktif` = 1 AND `kritik_stok` > 0"))
            if (UrunStok(app, r.Id) < r.Ondalik("kritik_stok"))
                eksik.Add(r.Metin("ticari_ad"));
        // At most five product names are listed, with an ellipsis when there are more.
        if (eksik.Count > 0)
            u.Add(new PanoUyarisi("sari", "Kritik stok altında: " + string.Join(", ", eksik.Take(5)) + (eksik.Count > 5 ? " …" : ""), "liste:urun"));
        // This counts distinct lot numbers on purchase slips whose expiry lies between 30 days ago
        // and 60 days ahead.
        if (app.Db.DegerTam("SELECT COUNT(DISTINCT k.`lot_no`) FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE f.`tur` = 'alis' AND k.`skt` IS NOT NULL AND k.`skt` <= ? AND k.`skt` >= ?", TextFormat.TarihEkle(bugun, 60, "day"), TextFormat.TarihEkle(bugun, -30, "day")) is > 0 and var yakin)
            u.Add(new PanoUyarisi("sari", yakin + " lotun son kullanma tarihi 60 gün içinde doluyor ya da yeni doldu.", "rapor:lot-izlenebilirlik"));
        // Empty packaging is summed over every biocide product, active or not; the threshold is at
        // least 1 and defaults to 50.
        var bos = app.Db.KolonTam("SELECT `id` FROM `urun` WHERE `tur` = 'biyosidal'").Sum(uid => BosAmbalaj(app, uid));
        if (bos >= Math.Max(1, app.SektorAyarTam("bos_ambalaj_esik", 50)))
            u.Add(new PanoUyarisi("sari", "Biriken kontamine boş ambalaj " + bos + " adet: lisanslı firmaya tehlikeli atık (15 01 10*) teslimi yapın.", "yeni:stok_fis:bos_ambalaj_teslim"));
        return u;
    }

    #endregion

    #region Kritik hesaplar

    /// <summary>Ürünün hedef zararlı ve yönteme ait etiket doz kuralı.</summary>
    public static Kayit? DozKurali(Uygulama app, long urunId, long zararliId, string yontem)
        => app.Db.Satir("SELECT * FROM `urun_doz` WHERE `urun_id` = ? AND `zararli_id` = ? AND `yontem` = ? ORDER BY `id` LIMIT 1", urunId, zararliId, yontem);

    /// <summary>Bir uygulama kalemini etiket/ruhsat/gıda-alanı/doz kurallarından geçirip hesaplar.</summary>
    public static KalemSonucu KalemHesapla(Uygulama app, Kayit k, Kayit? tesis, string tarih, bool mmYetkili)
    {
        // Engel holds blocking messages and Uyari informational ones; Kalem stays unset when the
        // product is missing.
        var s = new KalemSonucu();
        var urun = Bos(k["urun_id"]) ? null : app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", k.Tam("urun_id"));
        if (urun is null)
        {
            s.Engel.Add("Uygulama kaleminde ürün seçilmedi.");
            return s;
        }
        var ad = urun.Metin("ticari_ad");
        // The computed item starts with a snapshot of the product's license data; text fields are
        // cut to 250 characters.
        var kalem = new Kayit
        {
            ["ruhsat_no"] = urun["ruhsat_no"],
            ["ruhsat_tarihi"] = Bos(urun["ruhsat_tarihi"]) ? null : Tarih(urun["ruhsat_tarihi"]),
            ["aktif_madde"] = TextFormat.AltMetin((urun.Metin("aktif_madde") + " " + urun.Metin("aktif_madde_orani")).Trim(), 0, 250),
            ["antidot"] = TextFormat.AltMetin(urun.Metin("antidot"), 0, 250),
        };
        var bio = urun.Metin("tur") == "biyosidal";
        s.Biyosidal = bio;
        // A dose rule is looked up only when both the target pest and the method are given.
        var dozKural = !Bos(k["zararli_id"]) && !Bos(k["yontem"]) ? DozKurali(app, urun.Id, k.Tam("zararli_id"), k.Metin("yontem")) : null;
        // This list collects problems that a responsible-manager reason can override; they are
        // resolved after all checks run.
        var uyari = new List<string>();
        if (bio)
        {
            // A missing license status counts as valid.
            var ruhsat = urun.MetinVeyaNull("ruhsat_durum") ?? "gecerli";
            if (ruhsat != "gecerli")
                s.Engel.Add(ad + ": ruhsat durumu " + (ruhsat == "iptal" ? "iptal" : "askıda") + "; ürün kullanılamaz.");
            // The license end is compared with the application date, not today.
            if (!Bos(urun["ruhsat_bitis"]) && string.CompareOrdinal(Tarih(urun["ruhsat_bitis"]), tarih) < 0)
                s.Engel.Add(ad + ": ruhsat süresi " + TextFormat.TarihBicim(urun["ruhsat_bitis"]) + " tarihinde dolmuş; ürün kullanılamaz.");
            if (urun.Metin("kullanici_grubu") == "genel")
                s.Uyari.Add(ad + ": genel kullanıcı grubu ürünü (profesyonel ürün değil).");
            // The last license check is compared with today: older than 180 days gives a warning.
            if (!Bos(urun["ruhsat_son_kontrol"]) && string.CompareOrdinal(TextFormat.TarihEkle(Tarih(urun["ruhsat_son_kontrol"]), 180, "day"), TextFormat.Bugun()) < 0)
                s.Uyari.Add(ad + ": ruhsat bilgisi 180 günden uzun süredir Bakanlık kaydıyla karşılaştırılmadı.");
            // A missing dose rule is an overridable problem, not a hard block.
            if (dozKural is null)
                uyari.Add(ad + ": etikette bu hedef zararlı ve yöntem için doz kuralı yok");
            if (urun.Bool("kolinesteraz_riski"))
                s.Kolinesteraz = true;
        }
        // The unit comes from the dose rule first, then from the item; if neither gives one, the
        // default branch is used.
        var birim = dozKural?.MetinVeyaNull("doz_birim") ?? (Metin(k["doz_birim"]).Length > 0 ? Metin(k["doz_birim"]) : null);
        var doz = k.Ondalik("doz");
        var alan = k.Ondalik("alan_m2");
        var hacim = k.Ondalik("hacim_m3");
        var istasyon = k.Tam("istasyon_sayisi");
        var su = k.Ondalik("su_l");
        decimal prep;
        // For station entries the entered total is divided across stations. For example, 150 over
        // 6 stations gives a dose of 25.
        if (k.Metin("kaynak") == "istasyon" && istasyon > 0)
        {
            prep = k.Ondalik("preparat_miktar");
            doz = RoundHalfAway(prep / istasyon, 3);
            kalem["doz"] = doz;
        }
        else switch (birim)
        {
            // The area dose is per 100 m²: 250 m² at 40 gives 100. Water is scaled the same way
            // when the rule defines it.
            case "ml_100m2" or "g_100m2":
                prep = alan * doz / 100m;
                if (dozKural is not null && dozKural.Ondalik("su_l_100m2") > 0m)
                    su = alan * dozKural.Ondalik("su_l_100m2") / 100m;
                break;
            case "g_nokta" or "g_istasyon" or "adet_istasyon":
                prep = istasyon * doz;
                break;
            case "ml_m3":
                prep = hacim * doz;
                break;
            case "ml_l_su":
                prep = su * doz;
                break;
            // With an unknown or missing unit, the entered quantity is taken as it is.
            default:
                prep = k.Ondalik("preparat_miktar");
                break;
        }
        // Dose limits are checked only for biocides with a rule, using a tiny tolerance so a value
        // equal to a limit passes. Exceeding the maximum is overridable; falling below the minimum
        // is only a warning.
        if (dozKural is not null && bio)
        {
            if (doz <= 0m)
                s.Engel.Add(ad + ": doz girilmedi.");
            else if (dozKural.Ondalik("doz_max") > 0m && doz > dozKural.Ondalik("doz_max") + 0.000000001m)
                uyari.Add(ad + ": doz " + FormatNumber(doz, 3) + " " + DozBirimAdi(birim) + ", etiket üst sınırı " + FormatNumber(dozKural["doz_max"], 3) + " — doz üstü uygulama");
            else if (dozKural.Ondalik("doz_min") > 0m && doz < dozKural.Ondalik("doz_min") - 0.000000001m)
                s.Uyari.Add(ad + ": doz etiket alt sınırının (" + FormatNumber(dozKural["doz_min"], 3) + ") altında; etkisizlik ve direnç riski.");
            // A positive dose with a zero quantity means an input is missing; the message names it
            // by unit.
            if (prep <= 0m && doz > 0m)
                s.Engel.Add(ad + ": uygulama miktarı hesaplanamadı (" + (birim is "g_istasyon" or "g_nokta" or "adet_istasyon" ? "istasyon / nokta sayısını" : birim == "ml_m3" ? "hacmi" : birim == "ml_l_su" ? "su miktarını" : "alanı") + " girin).");
        }
        // On a food-area site an unsuitable product is an overridable problem, while
        // "yalniz_bos_alan" only sets the empty-area flag.
        if (tesis is not null && tesis.Bool("gida_alani") && bio)
        {
            if (!urun.Bool("gida_alanina_uygun") || dozKural?.Metin("gida_kosulu") == "uygun_degil")
                uyari.Add(ad + ": gıda alanında kullanıma uygun değil");
            else if (dozKural?.Metin("gida_kosulu") == "yalniz_bos_alan")
                s.BosAlan = true;
        }
        s.Havalandirma = dozKural is not null ? (int)dozKural.Tam("havalandirma_saat") : 0;
        s.Sisleme = Sisleme.Contains(k.Metin("yontem"));
        // With a reason and manager rights, overridable problems become one informational line.
        // Otherwise each becomes a block whose wording depends on whether a reason was written.
        if (uyari.Count > 0)
        {
            var gerekce = Metin(k["override_gerekce"]);
            if (gerekce.Length > 0 && mmYetkili)
            {
                s.Override = true;
                s.Uyari.Add("Mesul müdür gerekçesiyle geçildi: " + string.Join("; ", uyari) + " (gerekçe: " + gerekce + ").");
            }
            else
                foreach (var u in uyari)
                    s.Engel.Add(u + (gerekce.Length > 0 ? ". Bu engeli yalnızca mesul müdür geçebilir." : ". Kaydedilemez (mesul müdür gerekçe yazarak geçebilir)."));
        }
        kalem["doz_birim"] = birim;
        kalem["preparat_miktar"] = RoundHalfAway(prep, 3);
        if (su > 0m)
            kalem["su_l"] = RoundHalfAway(su, 2);
        // Active substance is the quantity times the percent / 100. For example, 100 at 2.5 gives
        // 2.5.
        kalem["aktif_madde_g"] = RoundHalfAway(prep * urun.Ondalik("aktif_madde_yuzde") / 100m, 4);
        // For "adet" products the quantity is used directly; otherwise it is divided by 1000, so
        // 1500 becomes 1.5. Cost is this amount times the unit cost.
        var miktarBirim = urun.Metin("birim") == "adet" ? RoundHalfAway(prep, 3) : RoundHalfAway(prep / 1000m, 4);
        kalem["miktar_birim"] = miktarBirim;
        kalem["maliyet"] = RoundHalfAway(miktarBirim * urun.Ondalik("birim_maliyet"), 2);
        kalem["havalandirma_saat"] = s.Havalandirma;
        // Warnings are joined and cut to 250 characters; the field is null when there are none.
        kalem["uyari"] = s.Uyari.Count > 0 ? TextFormat.AltMetin(string.Join(" ", s.Uyari), 0, 250) : null;
        s.Kalem = kalem;
        return s;
    }

    /// <summary>Uygulama kalemlerinin sıralı imzası (ürün, zararlı, yöntem, alan, hacim, istasyon, doz).</summary>
    public static string KalemImza(IEnumerable<Kayit> rows)
    {
        // Fixed rounding and formats make equal values such as 10.5 and 10.50 produce identical
        // text.
        var e = rows.Select(r => string.Join("|",
            r.Tam("urun_id").ToString(Inv), r.Tam("zararli_id").ToString(Inv), r.Metin("yontem"),
            RoundHalfAway(r.Ondalik("alan_m2"), 2).ToString("0.##", Inv),
            RoundHalfAway(r.Ondalik("hacim_m3"), 2).ToString("0.##", Inv),
            r.Tam("istasyon_sayisi").ToString(Inv),
            RoundHalfAway(r.Ondalik("doz"), 3).ToString("0.###", Inv))).ToList();
        // Sorting makes the signature independent of row order; duplicate rows are kept.
        e.Sort(StringComparer.Ordinal);
        return string.Join(";", e);
    }

    #endregion

    /// <summary>Uygulama işlem formu iş kuralları:
    /// müşteri tesisten, sözleşme o tesise ait, kilitli formun çekirdeği değiştirilemez, MM onayı
    /// yalnız mesul müdürle, başlayan/tamamlanan iş teknisyene bağlı, süre (başlangıç/bitiş) hesabı,
    /// sözleşme dışı çağrı "garanti" kaynağına düşebilir (garanti süresiyle otomatik), garanti
    /// kaynağı her zaman ücretsiz.</summary>
    public static Kayit ZiyaretOnce(Kayit z, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // The customer is always taken from the site, replacing any value on the record.
        var tesis = Bos(z["tesis_id"]) ? null : app.Db.Satir("SELECT * FROM `tesis` WHERE `id` = ?", z.Tam("tesis_id"));
        if (tesis is not null)
            z["musteri_id"] = tesis.Tam("musteri_id");
        if (!Bos(z["sozlesme_id"]))
        {
            // A contract of another site throws; a contract id with no matching row passes.
            var sz = app.Db.Satir("SELECT `tesis_id` FROM `sozlesme` WHERE `id` = ?", z.Tam("sozlesme_id"));
            if (sz is not null && tesis is not null && sz.Tam("tesis_id") != tesis.Id)
                throw new Hata("Seçilen sözleşme bu tesise ait değil.");
        }
        // New records start unlocked, with no approval needed and with derived fields cleared, so
        // input cannot preset them.
        if (eski is null)
        {
            z["kilitli"] = 0;
            z["mm_onay_durum"] = "gerekmez";
            foreach (var alan in new[] { "form_no", "mm_onaylayan", "mm_onay_zamani", "kontrol_kapsami", "aktivite_orani", "uyarilar", "garanti_bitis", "garanti_arama", "ikinci_uygulama", "giris_serbest", "sarf_maliyeti", "iscilik_maliyeti", "baslangic_mesafe_m", "sure_dk" })
                z[alan] = null;
        }

        // A missing status counts as planned.
        var durum = z.MetinVeyaNull("durum") ?? "planlandi";
        // On a locked form any change to a core field throws, naming the form number or, if that
        // is empty, the visit number.
        if (eski is not null && eski.Bool("kilitli"))
        {
            foreach (var (alan, etiket) in new[] { ("tesis_id", "tesis"), ("sozlesme_id", "sözleşme"), ("teknisyen_id", "uygulayıcı"), ("planlanan_tarih", "tarih"), ("baslangic_zamani", "başlangıç"), ("bitis_zamani", "bitiş"), ("alinan_onlemler", "alınan önlemler"), ("hizmetler", "hizmetler"), ("musteri_imza", "müşteri imzası"), ("musteri_yetkili_ad", "müşteri yetkilisi") })
                if (Farkli(eski[alan], z[alan]))
                    throw new Hata("Uygulama işlem formu kilitli (" + (eski.Metin("form_no").Length > 0 ? eski.Metin("form_no") : eski.Metin("ziyaret_no")) + "); " + etiket + " değiştirilemez. Düzeltme için yönetici formu gerekçe yazarak iptal eder ve yeni ziyaret açılır.");
            // Items are compared by signature only when they are supplied.
            if (kalemler is not null && KalemImza(kalemler) != KalemImza(app.Kalemler("ziyaret", eski.Id)))
                throw new Hata("Kilitli formun uygulama kalemleri değiştirilemez.");
            // A locked form's status may only change to cancelled, by an admin or with no user
            // signed in, and only with a reason.
            if (durum != eski.Metin("durum"))
            {
                if (durum != "iptal")
                    throw new Hata("Tamamlanmış ziyaretin durumu yalnızca \"İptal\" yapılabilir.");
                if (app.Kimlik.Kullanici is not null && !app.Kimlik.Yonetici)
                    throw new Hata("Kilitli formu yalnızca yönetici iptal edebilir.");
                if (Metin(z["iptal_gerekce"]).Length == 0)
                    throw new Hata("İptal gerekçesini yazın (işlem kaydına geçer).");
            }
        }
        var mm = z.MetinVeyaNull("mm_onay_durum") ?? "gerekmez";
        var mmEski = eski?.MetinVeyaNull("mm_onay_durum") ?? "gerekmez";
        // Approval or rejection needs manager rights and a previous "bekliyor" status; the
        // approver and time are then recorded.
        if (mm != mmEski && (mm == "onaylandi" || mm == "reddedildi"))
        {
            if (!CanManageMm(app))
                throw new Hata("Uygulama işlem formunu yalnızca mesul müdür onaylayabilir ya da reddedebilir.");
            if (mmEski != "bekliyor")
                throw new Hata("Bu form mesul müdür onayı beklemiyor.");
            z["mm_onaylayan"] = KullaniciAdi(app);
            z["mm_onay_zamani"] = TextFormat.Simdi();
        }
        if ((durum == "basladi" || durum == "tamamlandi") && Bos(z["teknisyen_id"]))
            throw new Hata("Başlayan ya da tamamlanan ziyarette uygulayıcı (teknisyen) seçilmelidir.");
        // On the first transition to completed, a missing end becomes now and a missing start
        // becomes the end minus 1800 seconds (30 minutes).
        if (durum == "tamamlandi" && (eski is null || eski.Metin("durum") != "tamamlandi"))
        {
            if (Bos(z["bitis_zamani"]))
                z["bitis_zamani"] = TextFormat.Simdi();
            if (Bos(z["baslangic_zamani"]) && Cevir.Tarih(z["bitis_zamani"]) is { } bz)
                z["baslangic_zamani"] = bz.AddSeconds(-1800).ToString("yyyy-MM-dd HH:mm:ss", Inv);
        }
        if (!Bos(z["baslangic_zamani"]) && !Bos(z["bitis_zamani"])
            && Cevir.Tarih(z["baslangic_zamani"]) is { } baslangic && Cevir.Tarih(z["bitis_zamani"]) is { } bitis)
        {
            // Minutes are rounded away from zero, so 90 seconds (1.5) gives 2; a negative span
            // throws.
            var sure = (bitis - baslangic).TotalSeconds / 60.0;
            if (sure < 0)
                throw new Hata("Bitiş zamanı başlangıçtan önce olamaz.");
            z["sure_dk"] = (long)Math.Round(sure, MidpointRounding.AwayFromZero);
        }
        // A new complaint, emergency or extra-work visit becomes a guarantee visit when a
        // completed visit of the site has a guarantee end on or after the planned date, or today
        // if no date is set.
        if (eski is null && tesis is not null && z.Metin("kaynak") is "sikayet" or "acil" or "ek_is")
        {
            var plan = Tarih(z["planlanan_tarih"]);
            var altinda = app.Db.DegerMetin("SELECT `ziyaret_no` FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi' AND `garanti_bitis` IS NOT NULL AND `garanti_bitis` >= ? ORDER BY `garanti_bitis` DESC LIMIT 1", tesis.Id, plan.Length > 0 ? plan : TextFormat.Bugun());
            if (!string.IsNullOrEmpty(altinda))
            {
                z["kaynak"] = "garanti";
                z["notlar"] = (z.Metin("notlar") + "\nGaranti süresi içinde gelen çağrı (" + altinda + " garantisi) — ücretsiz.").Trim();
            }
        }
        // Guarantee visits are always set unpaid, including those marked as guarantee directly.
        if (z.Metin("kaynak") == "garanti")
            z["ucretli"] = 0;
        return z;
    }
}
