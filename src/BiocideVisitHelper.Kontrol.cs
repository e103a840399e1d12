/*
 * Checks and enriches station inspection records before they are saved. After saving, it updates
 * the station's lamp and pheromone dates, its consecutive-activity counters and chronic flag, and
 * the visit's coverage and activity ratios. It also opens automatic findings through OpenFinding,
 * which returns an already open finding for the same facility, type and station or visit instead
 * of creating another. Thresholds come from SozlesmeEsikleri, which prefers the visit's contract,
 * then the facility's newest active contract, then sector settings. KontrolSonra reads stored
 * inspection rows, so it only reflects a record once that record is in the table. The stock
 * helpers derive balances from stock slip lines, where a slip adds to its target depot and
 * subtracts from its source depot.
 */
using CY.Veri;

namespace BiyoKroki;

/// <summary>
/// Biyosidal stok/KKD/ruhsat, istasyon kroki, kronik aktivite ve sözleşme eşik izleme sektör kuralları.
/// </summary>
public static partial class BiocideVisitHelper
{
    // ----------------------------------------------------------------- KONTROL

    /// <summary>İstasyon kontrolü: bağlam doğrulama, varsayılanlar ve sayaç gösterge değerleri.</summary>
    public static Kayit KontrolOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Visit and station are loaded from the IDs in the incoming record; an empty ID or a
        // missing row leaves null, which the next check rejects.
        var z = Cevir.Bos(k["ziyaret_id"]) ? null : app.Db.Satir("SELECT * FROM `ziyaret` WHERE `id` = ?", k.Tam("ziyaret_id"));
        var ist = Cevir.Bos(k["istasyon_id"]) ? null : app.Db.Satir("SELECT * FROM `istasyon` WHERE `id` = ?", k.Tam("istasyon_id"));
        if (z is null || ist is null) throw new Hata("Ziyaret ve istasyon seçilmelidir.");
        // The station must belong to the same facility as the visit.
        if (ist.Tam("tesis_id") != z.Tam("tesis_id")) throw new Hata(ist.Metin("no") + " istasyonu bu ziyaretin tesisine ait değil.");
        if (z.Metin("durum") == "iptal") throw new Hata("İptal edilmiş ziyarete istasyon kontrolü girilemez.");
        // On a locked visit, only existing inspections can be saved, and only if none of the
        // listed result fields differ from the stored row; other fields may still change.
        if (z.Bool("kilitli"))
        {
            if (eski is null) throw new Hata("Ziyaret tamamlandı ve form kilitlendi; yeni istasyon kontrolü eklenemez.");
            foreach (var c in new[] { "istasyon_id", "sonuc", "tuketim_yuzde", "yakalanan_adet", "yem_islem", "urun_id", "yem_g", "kemirgen_izi" })
                if (Farkli(eski[c], k[c])) throw new Hata("Kilitli ziyaretin kontrol sonuçları değiştirilemez; yalnızca not ve fotoğraf eklenebilir.");
        }
        // Allows one inspection per station per visit. The record's own id is excluded on edit,
        // and 0 is used on insert; a nonzero result means another row already exists.
        if (app.Db.DegerTam("SELECT `id` FROM `istasyon_kontrol` WHERE `ziyaret_id` = ? AND `istasyon_id` = ? AND `id` <> ?",
            z.Id, ist.Id, eski?.Id ?? 0) != 0)
            throw new Hata(ist.Metin("no") + " istasyonu bu ziyarette zaten kontrol edildi; mevcut kaydı düzenleyin.");

        // Defaults the time to now, because the weekly catch rate below depends on it.
        if (Cevir.Bos(k["kontrol_zamani"])) k["kontrol_zamani"] = TextFormat.Simdi();
        var sonuc = k.MetinVeyaNull("sonuc") ?? "temiz";
        var izler = Coklu(k["kemirgen_izi"]);
        // Cleared first so that station types without counters store null.
        k["haftalik_yakalama"] = null;

        var ist_tip = ist.Metin("tip");
        decimal hafta = 0;
        // For counter stations, the catch count is normalised to a weekly rate using the gap since
        // the station's previous inspection. Example: 14 caught 3.5 days after the last check
        // gives 14*7/3.5 = 28.0. With no earlier inspection the gap is 7, so the rate equals the
        // count. Gaps under one day are clamped to 1, so 3 caught after 12 hours gives 21.0.
        if (SayacTipleri.Contains(ist_tip))
        {
            // The 'T' separator is replaced with a space so the time compares as a string against
            // stored times.
            var zamanStr = k.Metin("kontrol_zamani").Replace('T', ' ');
            var r = app.Db.DegerMetin("SELECT `kontrol_zamani` FROM `istasyon_kontrol` WHERE `istasyon_id` = ? AND `kontrol_zamani` < ? AND `id` <> ? ORDER BY `kontrol_zamani` DESC LIMIT 1",
                ist.Id, zamanStr, eski?.Id ?? 0);
            var gun = 7m;
            if (!string.IsNullOrEmpty(r) && Cevir.Tarih(zamanStr).HasValue && Cevir.Tarih(r).HasValue)
                gun = Math.Max(1, (decimal)(Cevir.Tarih(zamanStr)!.Value - Cevir.Tarih(r)!.Value).TotalSeconds / 86400);
            hafta = RoundHalfAway((decimal)k.Tam("yakalanan_adet") * 7 / gun, 1);
            k["haftalik_yakalama"] = hafta;
        }

        // EFK stations are active when the weekly rate exceeds the contract's EFK threshold.
        // Pheromone stations compare the raw count with the pheromone threshold. Other stations
        // are active on any consumption, catch or trace.
        bool aktif;
        if (ist_tip == "efk" || ist_tip == "feromon")
        {
            var es = SozlesmeEsikleri(app, z);
            aktif = sonuc == "aktivite" || (ist_tip == "efk" ? hafta > es.Efk : k.Tam("yakalanan_adet") > es.Feromon);
        }
        else
            aktif = sonuc == "aktivite" || k.Ondalik("tuketim_yuzde") > 0 || k.Tam("yakalanan_adet") > 0 || izler.Count > 0;
        // The result is only upgraded from clean or empty. Results such as "kayip" keep their
        // value even when aktivite_var is set.
        if (aktif && (sonuc == "temiz" || sonuc == "" )) k["sonuc"] = "aktivite";
        k["aktivite_var"] = aktif ? 1 : 0;

        var islem = k.MetinVeyaNull("yem_islem") ?? "yok";
        // When bait was added or replaced, the product used must be given.
        if ((islem == "eklendi" || islem == "degistirildi") && Cevir.Bos(k["urun_id"]))
            throw new Hata(ist.Metin("no") + ": yem eklendiyse kullanılan ürünü seçin.");
        return k;
    }

    /// <summary>İstasyon kronik rozetini, lamba/feromon ömrünü, kapsam/aktivite oranlarını ve otomatik bulguları yönetir.</summary>
    public static void KontrolSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Both rows are reloaded; if either no longer exists, nothing is updated.
        var ist = app.Db.Satir("SELECT * FROM `istasyon` WHERE `id` = ?", k.Tam("istasyon_id"));
        var z = app.Db.Satir("SELECT * FROM `ziyaret` WHERE `id` = ?", k.Tam("ziyaret_id"));
        if (ist is null || z is null) return;
        var gun = Tarih(k["kontrol_zamani"]);
        // Temel reads the variable gun when it is called, so the fallback to today a few lines
        // below also applies to the finding dates.
        Kayit Temel(Kayit ek)
        {
            var r = new Kayit { ["tesis_id"] = z.Tam("tesis_id"), ["ziyaret_id"] = z.Id, ["istasyon_id"] = ist.Id, ["tarih"] = gun };
            foreach (var kp in ek) r[kp.Key] = kp.Value;
            return r;
        }
        if (gun == "") gun = TextFormat.Bugun();

        // EFK lambası / feromon ömrü
        var d = new Kayit();
        if (k.Bool("lamba_degisti"))
        {
            d["efk_lamba_degisim"] = gun;
            // Next replacement date is the change date plus the configured lifetime: 365 days by
            // default for lamps and 42 for pheromones.
            d["sonraki_lamba"] = TextFormat.TarihEkle(gun, (int)app.SektorAyarTam("efk_lamba_omur_gun", 365), "day");
        }
        if (k.Bool("feromon_degisti"))
        {
            d["feromon_degisim"] = gun;
            d["sonraki_feromon"] = TextFormat.TarihEkle(gun, (int)app.SektorAyarTam("feromon_omur_gun", 42), "day");
        }
        // The station row is only updated when at least one date changed.
        if (d.Count > 0) app.Db.Guncelle("istasyon", d, ist.Id);

        IstasyonYenile(app, ist.Id, z.Id);          // kronik bayrağı ve son değerler
        // When an edit moved the inspection to another station, the previous station's counters
        // are recomputed too.
        if (eski is not null && eski.Tam("istasyon_id") != ist.Id) IstasyonYenile(app, eski.Tam("istasyon_id"), z.Id);
        // Ratios are only recomputed while the visit is unlocked.
        if (!z.Bool("kilitli")) ZiyaretIstatistik(app, z.Id);   // kapsam ve aktivite oranları
        var ad = ist.Metin("no");

        // Kayıp istasyon bulgusu
        if (k.Metin("sonuc") == "kayip" && (eski is null || eski.Metin("sonuc") != "kayip"))
            OpenFinding(app, Temel(new Kayit {
                ["tur"] = "kayip_istasyon", ["risk"] = "orta", ["sorumlu"] = "firma",
                ["aciklama"] = ad + " istasyonu yerinde bulunamadı.",
                ["oneri"] = "İstasyon yenisiyle değiştirilip sabitlenmeli; krokide konum kontrol edilmeli."
            }));

        // Yakalama eşiği aşımı (istasyon bazlı)
        var es = SozlesmeEsikleri(app, z);
        // A null weekly rate (non-counter types) never raises this finding.
        if (ist.Metin("tip") == "efk" && !Cevir.NullVeyaBos(k["haftalik_yakalama"]) && k.Ondalik("haftalik_yakalama") > es.Efk)
            OpenFinding(app, Temel(new Kayit {
                ["tur"] = "esik_asimi", ["risk"] = "yuksek", ["sorumlu"] = "ortak",
                ["aciklama"] = ad + ": haftalık yakalama " + FormatNumber(k["haftalik_yakalama"], 1) + " (sözleşme eşiği " + FormatNumber(es.Efk, 0) + ") aşıldı.",
                ["oneri"] = "Kapı ve pencere sinekliklerini, atık alanını ve hava perdesini kontrol edin; EFK lambasının ömrünü doğrulayın."
            }));
        // Pheromone traps compare the raw count, not a weekly rate.
        if (ist.Metin("tip") == "feromon" && k.Tam("yakalanan_adet") > es.Feromon)
            OpenFinding(app, Temel(new Kayit {
                ["tur"] = "esik_asimi", ["risk"] = "yuksek", ["sorumlu"] = "ortak",
                ["aciklama"] = ad + ": feromon tuzağında " + k.Tam("yakalanan_adet") + " yakalama (eşik " + FormatNumber(es.Feromon, 0) + ").",
                ["oneri"] = "Hammadde partilerini kontrol edin, FIFO uygulayın, bulaşık partiyi ayırın."
            }));
    }

    /// <summary>İstasyonun son ardışık değerlerini + kronik bayrağını tabloya yazar.</summary>
    public static void IstasyonYenile(Uygulama app, long istId, long? ziyaretId = null)
    {
        var ist = app.Db.Satir("SELECT * FROM `istasyon` WHERE `id` = ?", istId);
        if (ist is null) return;
        // Newest first, with id breaking ties between equal times, so the runs below start at the
        // latest inspection.
        var son = app.Db.Satirlar("SELECT `sonuc`, `aktivite_var`, `kontrol_zamani` FROM `istasyon_kontrol` WHERE `istasyon_id` = ? ORDER BY `kontrol_zamani` DESC, `id` DESC", istId);
        int ardis = 0;
        // Counts the unbroken run of active inspections from the newest one.
        foreach (var s in son) { if (s.Tam("aktivite_var") != 1) break; ardis++; }
        int toksBos = 0;
        if (ist.Metin("yem_tipi") == "toksik")
            foreach (var s in son) { if (s.Tam("aktivite_var") != 0 || s.Metin("sonuc") != "temiz") break; toksBos++; }
        // The threshold is never below 2, whatever the setting says; the default is 3. Example:
        // activity flags 1,1,1,0 from newest give ardis 3, which is chronic under the default.
        var kronik = ardis >= Math.Max(2L, app.SektorAyarTam("kronik_esik", 3)) ? 1 : 0;
        app.Db.Guncelle("istasyon", new Kayit {
            ["son_durum"] = son.Count > 0 ? son[0].MetinVeyaNull("sonuc") : null,
            ["son_kontrol"] = son.Count > 0 ? Tarih(son[0]["kontrol_zamani"]) : null,
            ["ardisik_aktivite"] = ardis, ["ardisik_toksik_bos"] = toksBos, ["kronik"] = kronik
        }, istId);
        // The station row was read before the update, so the finding opens only when the flag
        // changes from 0 to 1.
        if (kronik == 1 && !ist.Bool("kronik"))
            OpenFinding(app, new Kayit {
                ["tesis_id"] = ist.Tam("tesis_id"), ["ziyaret_id"] = ziyaretId, ["istasyon_id"] = istId,
                ["tarih"] = son.Count > 0 ? Tarih(son[0]["kontrol_zamani"]) : TextFormat.Bugun(),
                ["tur"] = "kronik_aktivite", ["risk"] = "yuksek", ["sorumlu"] = "ortak",
                ["aciklama"] = ist.Metin("no") + " istasyonunda art arda " + ardis + " kontrolde aktivite görüldü (kronik aktivite).",
                ["oneri"] = "Aktivitenin kaynağı (yuva, giriş noktası, gıda artığı) araştırılmalı; çevreye ek istasyon ya da canlı yakalama konulmalı, kontrol sıklığı artırılmalı."
            });
    }

    /// <summary>Tesis + tür + açık durum için otomatik bulgu açar; zaten varsa açmaz.</summary>
    public static long? OpenFinding(Uygulama app, Kayit v)
    {
        // Without a facility no finding is opened, and null is returned.
        if (Cevir.Bos(v["tesis_id"])) return null;
        // Kimlik anahtarı: tesis + tür + istasyon/ziyaret.
        var w = "SELECT `id` FROM `bulgu` WHERE `tesis_id` = ? AND `tur` = ? AND `durum` IN (?, ?, ?)";
        // A finding counts as open if its status is one of the first three AcikBulgu values.
        var args = new List<object?> { v.Tam("tesis_id"), v.Metin("tur"), AcikBulgu[0], AcikBulgu[1], AcikBulgu[2] };
        // Station scope takes precedence over visit scope. If neither is given, any open finding
        // of that type at the facility matches.
        if (!Cevir.Bos(v["istasyon_id"])) { w += " AND `istasyon_id` = ?"; args.Add(v.Tam("istasyon_id")); }
        else if (!Cevir.Bos(v["ziyaret_id"])) { w += " AND `ziyaret_id` = ?"; args.Add(v.Tam("ziyaret_id")); }
        var mevcut = app.Db.DegerTam(w, args);
        // Returns the existing id and leaves that finding unchanged.
        if (mevcut != 0) return mevcut;
        var sessiz = v.Bool("sessiz");
        // sessiz is removed so it is not saved as a field; it is passed to Kaydet as an option
        // instead.
        v.Remove("sessiz");
        // Defaults are only filled in where the caller supplied no value.
        if (!v.ContainsKey("kaynak")) v["kaynak"] = "otomatik";
        if (!v.ContainsKey("durum")) v["durum"] = "acik";
        if (!v.ContainsKey("tarih")) v["tarih"] = TextFormat.Bugun();
        return app.Kaydet("bulgu", v, null, null, new KaydetSecenek { Sessiz = sessiz });
    }

    /// <summary>Ziyaretin sözleşmesi: önce ziyaretin, yoksa tesisin aktif sözleşmesi.</summary>
    public static Kayit? Sozlesme(Uygulama app, Kayit z)
    {
        if (!Cevir.Bos(z["sozlesme_id"]))
        {
            // A contract id that no longer resolves falls through to the facility lookup.
            var s = app.Db.Satir("SELECT * FROM `sozlesme` WHERE `id` = ?", z.Tam("sozlesme_id"));
            if (s is not null) return s;
        }
        // Returns the highest-id active contract of the facility, or null.
        return app.Db.Satir("SELECT * FROM `sozlesme` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `id` DESC LIMIT 1", z.Tam("tesis_id"));
    }

    /// <summary>Sözleşme eşikleri (boşsa sektör varsayılanı).</summary>
    public static Esikler SozlesmeEsikleri(Uygulama app, Kayit z)
    {
        var s = Sozlesme(app, z);
        // Each threshold falls back on its own. Example: a contract with an EFK threshold of 40
        // and an empty pheromone field gives Efk 40, with Feromon taken from the sector setting
        // (default 10).
        decimal Al(string a, string ayar, decimal v) => s is null || Cevir.NullVeyaBos(s[a]) ? app.SektorAyarOndalik(ayar, v) : s.Ondalik(a);
        return new Esikler(Al("aktivite_esigi_yuzde", "aktivite_esigi", 10),
                           Al("efk_haftalik_esik", "efk_esik", 25),
                           Al("feromon_esik", "feromon_esik", 10),
                           s);
    }

    /// <summary>Ziyarette bakılması gereken istasyonlar (hizmet türlerinden veya tüm aktifler).</summary>
    public static List<Kayit> ZiyaretIstasyonlari(Uygulama app, Kayit z)
    {
        var r = app.Db.Satirlar("SELECT * FROM `istasyon` WHERE `tesis_id` = ? AND `durum` = 'aktif' ORDER BY `no`", z.Tam("tesis_id"));
        var hiz = Coklu(z["hizmetler"]);
        // A visit with no services checks every active station of the facility.
        if (hiz.Count == 0) return r;
        var tipler = new HashSet<string>();
        // Services missing from HizmetIstasyon add no types. If none of them map, the list comes
        // back empty.
        foreach (var h in hiz) if (HizmetIstasyon.TryGetValue(h, out var ts)) tipler.UnionWith(ts);
        return r.Where(i => tipler.Contains(i.Metin("tip"))).ToList();
    }

    /// <summary>Ziyaret tamamlanma kartı için kapsam ve aktivite oranları — yalnızca gerçekten kontrol edilen istasyonlar.</summary>
    public static ZiyaretIstatistigi ZiyaretIstatistik(Uygulama app, long zid)
    {
        var z = app.Db.Satir("SELECT * FROM `ziyaret` WHERE `id` = ?", zid);
        // A missing visit returns empty sets and null ratios without updating anything.
        if (z is null) return new([], [], null, null);
        var gerekli = ZiyaretIstasyonlari(app, z);
        var kontrol = app.Db.Satirlar("SELECT k.`istasyon_id`, k.`aktivite_var`, k.`sonuc`, i.`tip` FROM `istasyon_kontrol` k JOIN `istasyon` i ON i.`id` = k.`istasyon_id` WHERE k.`ziyaret_id` = ?", zid);
        var edilen = kontrol.Select(r => r.Tam("istasyon_id")).ToHashSet();
        // Coverage counts only required stations that were inspected, so checks of other stations
        // do not raise it. Example: 8 of 10 gives 80.
        decimal? kapsam = gerekli.Count > 0 ? (decimal)gerekli.Count(i => edilen.Contains(i.Id)) / gerekli.Count * 100m : null;
        // Rodent inspections that were unreachable, not permitted or lost are left out of the
        // activity denominator. Example: 2 active out of 5 remaining gives 40.
        var kem = kontrol.Where(r => Kemirgen.Contains(r.Metin("tip")) && r.Metin("sonuc") is not ("erisilemedi" or "izin_yok" or "kayip")).ToList();
        decimal? aktif = kem.Count > 0 ? (decimal)kem.Count(r => r.Tam("aktivite_var") == 1) / kem.Count * 100m : null;
        app.Db.Guncelle("ziyaret", new Kayit
        {
            ["kontrol_kapsami"] = kapsam is { } a ? RoundHalfAway(a, 1) : null,
            ["aktivite_orani"] = aktif is { } b ? RoundHalfAway(b, 1) : null
        }, zid);
        return new(gerekli, edilen, kapsam, aktif);
    }

    /// <summary>Tesisin son üç kontrolünden trend: yukselen / dusen / sabit; değilse null.</summary>
    public static string? TesisTrend(Uygulama app, long tesisId)
    {
        // Takes the three latest completed visits by planned date; d[0] is the newest.
        var d = app.Db.Kolon("SELECT `aktivite_orani` FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi' AND `aktivite_orani` IS NOT NULL ORDER BY `planlanan_tarih` DESC, `id` DESC LIMIT 3", tesisId).Select(Cevir.Ondalik).ToList();
        if (d.Count < 3) return null;
        // Strictly rising toward the newest is "yukselen", e.g. 30, 20, 10. Any equal neighbours
        // give "sabit".
        return d[0] > d[1] && d[1] > d[2] ? "yukselen" : d[0] < d[1] && d[1] < d[2] ? "dusen" : "sabit";
    }

    /// <summary>
    /// kucuk selects lowercase labels; an unknown or null trend shows a dash.
    /// </summary>
    public static string TrendAdi(string? trend, bool kucuk = false) =>
        trend == "yukselen" ? (kucuk ? "yükselen" : "Yükselen") :
        trend == "dusen" ? (kucuk ? "düşen" : "Düşen") :
        trend == "sabit" ? (kucuk ? "sabit" : "Sabit") : "—";

    // ------------------------------------------------------------------- STOK

    /// <summary>Depo+ürün için lot/son kullanma tarihi bakiyesi (sıfırdan büyükler).</summary>
    public static List<LotBakiye> StokBakiye(Uygulama app, long depoId, long? urunId = null)
    {
        // Per product and lot, lines of slips targeting the depot add and lines of slips sourced
        // from it subtract. A slip with the depot on both sides nets zero. Lots without a number
        // group under an empty string, and the earliest expiry is kept.
        var w = "SELECT k.`urun_id` AS urun_id, COALESCE(k.`lot_no`, '') AS lot_no, MIN(k.`skt`) AS skt, " +
                "SUM(CASE WHEN f.`hedef_depo_id` = ? THEN k.`miktar` ELSE 0 END) - SUM(CASE WHEN f.`kaynak_depo_id` = ? THEN k.`miktar` ELSE 0 END) AS miktar " +
                "FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE (f.`hedef_depo_id` = ? OR f.`kaynak_depo_id` = ?)";
        var args = new List<object?> { depoId, depoId, depoId, depoId };
        // A null or non-positive product id lists all products.
        if (urunId is > 0) { w += " AND k.`urun_id` = ?"; args.Add(urunId.Value); }
        w += " GROUP BY k.`urun_id`, COALESCE(k.`lot_no`, '')";
        // Sorted by product, then dated lots before undated ones, earliest expiry first, then lot
        // number. Quantities are rounded to 4 decimals.
        return app.Db.Satirlar(w, args).Select(r => new LotBakiye(r.Tam("urun_id"), r.Metin("lot_no"), Cevir.Bos(r["skt"]) ? null : Tarih(r["skt"]), RoundHalfAway(r.Ondalik("miktar"), 4))).OrderBy(l => l.UrunId).ThenBy(l => l.Skt is null ? 1 : 0).ThenBy(l => l.Skt, StringComparer.Ordinal).ThenBy(l => l.LotNo, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Summed across all depots: a transfer with both a target and a source counts once in and once
    /// out, so it leaves the total unchanged.
    /// </summary>
    public static decimal UrunStok(Uygulama app, long urunId) =>
        RoundHalfAway(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN f.`hedef_depo_id` IS NOT NULL THEN k.`miktar` ELSE 0 END), 0) - COALESCE(SUM(CASE WHEN f.`kaynak_depo_id` IS NOT NULL THEN k.`miktar` ELSE 0 END), 0) " +
          "FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE k.`urun_id` = ?", urunId), 4);

    /// <summary>İadesi beklenen (boşaltılmış, henüz bos_ambalaj_teslim ile iade edilmemiş) ambalaj sayısı.</summary>
    public static long BosAmbalaj(Uygulama app, long urunId)
    {
        var u = app.Db.Satir("SELECT `ambalaj_miktari`, `tur` FROM `urun` WHERE `id` = ?", urunId);
        // Returns 0 for missing products, non-biocides, or products without a positive package
        // size.
        if (u is null || u.Ondalik("ambalaj_miktari") <= 0 || u.Metin("tur") != "biyosidal") return 0;
        var sarf = app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`miktar`), 0) FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE k.`urun_id` = ? AND f.`tur` = 'sarf'", urunId);
        var iade = app.Db.DegerTam("SELECT COALESCE(SUM(k.`ambalaj_adet`), 0) FROM `stok_fis_kalem` k JOIN `stok_fis` f ON f.`id` = k.`stok_fis_id` WHERE k.`urun_id` = ? AND f.`tur` = 'bos_ambalaj_teslim'", urunId);
        // Example: 5 units consumed with a package size of 1 give 5 packages; with 3 returned, 2
        // remain. The small epsilon keeps a quotient like 4.9999999999 from flooring to 4, and the
        // result never goes below 0.
        return Math.Max(0, (long)Math.Floor(sarf / u.Ondalik("ambalaj_miktari") + 0.000000001m) - iade);
    }
}
